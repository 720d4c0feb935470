/*
 * Drives the plug-in's ability grid and its shared water mirror through the game host, in facts
 * that share the "game" collection so they never run alongside the other game tests. A module
 * initializer emits two dynamic assemblies, each holding a static class with the shared water
 * class's full name. The mirror fact then loads maps and reads those copies back by reflection.
 * The grid facts build a grid over a throwaway SteamManager with a chosen number of ability icons,
 * feed the mouse wheel through the input system, and step frames with PluginHost.Frames.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using MiraVia.Maps.Aqua;
using MiraVia.Shared;
using MiraVia.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace MiraVia.Tests
{
    [Collection("game")]
    public class GridAndSharedTests
    {
        // Another mod's copy of the shared water class, loaded before the plug-in starts; the odd one has an
        // Active of another type and a readonly Surface.
        static Type copy, odd;

        /// <summary>
        /// A module initializer runs before any other code in this test assembly, so both copies
        /// already exist when the first map is loaded.
        /// </summary>
        [ModuleInitializer]
        internal static void LoadOtherMods()
        {
            copy = EmitAquaWater("OtherMod", false);
            odd = EmitAquaWater("OddMod", true);
        }

        /// <summary>
        /// A public abstract sealed type is how C# encodes a static class; it gets the shared
        /// type's full name and four public static fields. With oddFields set, Active becomes an
        /// int instead of a bool and Surface is marked InitOnly (readonly).
        /// </summary>
        static Type EmitAquaWater(string name, bool oddFields)
        {
            // The two calls pass different names, giving two distinct assemblies that hold a type
            // of the same full name; Run keeps them in memory only.
            var ab = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Run);
            var tb = ab.DefineDynamicModule(name).DefineType("MiraVia.Shared.AquaWater",
                TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            const FieldAttributes S = FieldAttributes.Public | FieldAttributes.Static;
            tb.DefineField("Active", oddFields ? typeof(int) : typeof(bool), S);
            tb.DefineField("Surface", typeof(Fix), oddFields ? S | FieldAttributes.InitOnly : S);
            tb.DefineField("Abyss", typeof(Fix), S);
            tb.DefineField("RayHitHook", typeof(Func<FixTransform, bool>), S);
            return tb.CreateType();
        }

        /// <summary>
        /// Reads a public static field by name; reflection takes a null target for statics.
        /// </summary>
        static object Get(Type t, string field) => t.GetField(field).GetValue(null);

        /// <summary>
        /// The icons must be in place before the AbilityGrid is added: the grid has already read
        /// them by the time this returns, as the first fact's child count shows. The previous
        /// SteamManager.instance is restored so later facts see the old one. The 800 by 600 size
        /// sets the viewport height that the row counts depend on.
        /// </summary>
        static AbilityGrid NewGrid(int icons)
        {
            SteamManager before = SteamManager.instance;
            var steam = new GameObject("SteamManager").AddComponent<SteamManager>();
            for (int i = 0; i < icons; i++) steam.abilityIcons.sprites.Add(new NamedSprite { name = "ability" + i });
            var go = new GameObject("AbilityGrid", typeof(RectTransform));
            ((RectTransform)go.transform).sizeDelta = new Vector2(800f, 600f);
            var grid = go.AddComponent<AbilityGrid>();
            UnityEngine.Object.Destroy(steam.gameObject);
            SteamManager.instance = before;
            return grid;
        }

        /// <summary>
        /// Holds the wheel at y for the given number of frames, then releases it. Positive y moves
        /// toward row 0 and negative y moves down: from first row 2, Wheel(1, 1) gives 1, and
        /// Wheel(-1, 5) goes back only to 2, the deepest row allowed.
        /// </summary>
        static void Wheel(float y, int frames)
        {
            Mouse.current.scroll.value = new Vector2(0f, y);
            PluginHost.Frames(frames);
            Mouse.current.scroll.value = Vector2.zero;
        }

        [Fact]
        public void GridWithMoreRowsShowsTenFollowsTheSelectionScrollsAndSnapsOnInit()
        {
            Mouse.current = new Mouse();
            EngineLoop.Errors.Clear();
            AbilityGrid grid = NewGrid(48);
            var scroll = grid.GetComponent<AbilityGridScroll>();
            // The 49 children are the 48 icons plus the selection circle. If a row holds four
            // icons, the 48 icons make 12 rows; with 10 to 11 rows in view, the first row can go
            // no lower than 2.
            Assert.Equal(2, scroll.MaxFirstRow);
            var viewport = (RectTransform)grid.transform.Find("MitarelMod_GridViewport");
            var content = (RectTransform)viewport.Find("MitarelMod_GridContent");
            Assert.Equal(49, content.childCount);
            Assert.Same(content, grid.selectionCircle.parent);
            Assert.NotNull(grid.transform.Find("MitarelMod_GridScrollbar"));
            // Children 1 and 5 are taken as one row apart, so this is the vertical distance
            // between rows.
            float rowStep = ((RectTransform)content.GetChild(1)).anchoredPosition.y - ((RectTransform)content.GetChild(5)).anchoredPosition.y;
            Vector4 pad = viewport.GetComponent<RectMask2D>().padding;
            // RectMask2D padding is (left, bottom, right, top), so y and w are taken off the
            // height before dividing by the row step.
            float shown = (viewport.rect.height - pad.y - pad.w) / rowStep;
            Assert.InRange(shown, 10f, 11f);

            grid.Init(true);
            PluginHost.Frames(1);
            // This move lands the selection on a row that needs first row 2 to stay in view, the
            // deepest the view can go.
            grid.Move(0, 11);
            PluginHost.Frames(1);
            Assert.Equal(2, scroll.FirstRow);
            // The view glides to the selection's row.
            Assert.InRange(content.anchoredPosition.y, 1f, 2f * rowStep - 1f);
            PluginHost.Frames(60);
            // After 60 more frames the glide has settled: the content has moved up by exactly two
            // row steps, to two decimals.
            Assert.Equal(2f * rowStep, content.anchoredPosition.y, 2);

            Wheel(1f, 1);
            Assert.Equal(1, scroll.FirstRow);
            Wheel(-1f, 5);
            Assert.Equal(2, scroll.FirstRow);

            // Init goes back to the first icon at once, without the glide.
            grid.Init(false);
            PluginHost.Frames(1);
            Assert.Equal(0, scroll.FirstRow);
            Assert.Equal(0f, content.anchoredPosition.y, 2);
            // Without keyboard and mouse the wheel does nothing.
            Wheel(-1f, 3);
            Assert.Equal(0, scroll.FirstRow);
            UnityEngine.Object.Destroy(grid.gameObject);
            // Exceptions from the grid's per-frame code are collected in EngineLoop.Errors, which
            // was cleared at the start.
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void GridWithEveryRowInViewDoesNotScroll()
        {
            Mouse.current = new Mouse();
            AbilityGrid grid = NewGrid(12);
            var scroll = grid.GetComponent<AbilityGridScroll>();
            var content = (RectTransform)grid.transform.Find("MitarelMod_GridViewport/MitarelMod_GridContent");
            Assert.Null(grid.transform.Find("MitarelMod_GridScrollbar"));
            grid.Init(true);
            grid.Move(0, 2);
            Wheel(-1f, 3);
            Assert.Equal(0, scroll.FirstRow);
            Assert.Equal(0f, content.anchoredPosition.y, 2);
            UnityEngine.Object.Destroy(grid.gameObject);
        }

        [Fact]
        public void MirrorCopiesTheWaterStateIntoAnotherModsAquaWater()
        {
            PluginHost.LoadMap("lost_city");
            Assert.Equal(true, Get(copy, "Active"));
            Assert.Equal(AquaWater.Surface, (Fix)Get(copy, "Surface"));
            Assert.Equal(AquaWater.Abyss, (Fix)Get(copy, "Abyss"));
            Assert.NotNull(AquaWater.RayHitHook);
            Assert.Equal(AquaWater.RayHitHook, Get(copy, "RayHitHook"));
            PluginHost.LoadMap("coral_garden");
            Assert.Equal((Fix)2, (Fix)Get(copy, "Surface"));
            // Fields of another type or readonly are left alone; the rest are still written.
            Assert.Equal(0, Get(odd, "Active"));
            Assert.Equal(Fix.Zero, (Fix)Get(odd, "Surface"));
            Assert.Equal(AquaWater.Abyss, (Fix)Get(odd, "Abyss"));
        }

        [Fact]
        public void GateKillsAPlayerInAnAbilityFormThroughItsCollisionAfterEndingTheForm()
        {
            PluginHost.LoadMap("lost_city");
            CityGate.DebugStartIn = 0f;
            Player p = PlayerHandler.Get().PlayerList()[0];
            SlimeController slime = PlayerKill.SlimeOf(p);
            p.Position = slime.body.position = CityGateTuning.Door;
            var tunnel = slime.AddAbility<QuantumTunnel>();
            tunnel.tunnelTime = (Fix)60L;
            tunnel.OnEnterAbility();
            int swallowed = CityGate.DebugSwallowed;
            // Gives the gate up to 1200 frames to kill the player.
            Assert.True(PluginHost.Until(() => !p.IsAlive, 1200));
            Assert.Equal(swallowed + 1, CityGate.DebugSwallowed);
            Assert.True(slime.IsDestroyed);
        }
    }
}
