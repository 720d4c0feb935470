/*
 * Checks how the aqua maps join the game's level rotation and how a map is built into the scene.
 * Aqua levels are numbered after the vanilla ones, so level L maps to AquaMaps.All[L - 14]. The
 * facts drive the session through GameHost and GameSession, then compare what the scene holds with
 * each AquaMapDef: blocks, spawns, props, mines, water height and the water hit box. Static
 * settings (only-aqua, only-depths, the replay flag) are put back in finally blocks, since the
 * shared game state outlives each fact.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Threading;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Maps.Aqua;
using MiraVia.Shared;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MiraVia.Tests
{
    [Collection("game")]
    public class LevelTests
    {
        /// <summary>
        /// First throws when no map has the id, so a missing map fails the fact at once.
        /// </summary>
        static AquaMapDef Map(string id) => AquaMaps.All.First(m => m.Id == id);
        /// <summary>
        /// Transform.Find returns null for a missing path, so reading gameObject off it then
        /// throws.
        /// </summary>
        static GameObject Bg(string path) => SceneManager.GetActiveScene().GetRootGameObjects().First(g => g.name == "BG").transform.Find(path).gameObject;
        /// <summary>
        /// The hit box's y shows where the water's collider sits relative to the surface.
        /// </summary>
        static float WaterBoxY() => Bg("LevelWater/WaterHitBox").GetComponent<FixTransform>().position.y;

        static void Only(bool aqua, bool deep)
        {
            AquaMaps.OnlyAquaMaps = aqua;
            AquaMaps.OnlyDepthsMaps = deep;
        }

        [Fact]
        public void AquaLevelsFollowTheVanillaOnesInTheBagAndLoadOnSceneSix()
        {
            PluginHost.LoadMap("lagoon");
            GameSession.Init();
            // The played-levels bag holds one flag per level: 14 vanilla plus 25 aqua, 39 in all.
            Assert.Equal(14 + 25, AccessTools.StaticFieldRefAccess<bool[]>(AccessTools.Field(typeof(GameSession), "playedLevelsBag"))().Length);

            while (GameSession.CurrentLevel() < AquaMaps.VanillaCount) GameHost.NextLevel();
            AssertAquaLoaded();
            // The online start runs at least once and repeats until it lands on an aqua level.
            do CharacterSelectHandler_online.ForceStartGame();
            while (GameSession.CurrentLevel() < AquaMaps.VanillaCount);
            AssertAquaLoaded();
            Assert.Empty(EngineLoop.Errors);
        }

        /// <summary>
        /// Every aqua level loads build index 6, sets Current to the matching def, clears Pending
        /// and logs the map name with its level number.
        /// </summary>
        static void AssertAquaLoaded()
        {
            int level = GameSession.CurrentLevel();
            var map = AquaMaps.All[level - 14];
            Assert.Equal(6, SceneManager.GetActiveScene().buildIndex);
            Assert.Same(map, AquaMaps.Current);
            Assert.Null(AquaMaps.Pending);
            Assert.Contains($"Aqua haritasi aciliyor: {map.Name} (bolum {level})", PluginHost.Log.ToString());
        }

        [Fact]
        public void DeepMapIsBuiltInPlaceOfThePlatformsAndVanillaWaterReturnsAfter()
        {
            var map = Map("sunken_sub");
            PluginHost.LoadMap(map.Id);
            // The blocks rise into place from below as the level arrives.
            for (int f = 0; f < 300 && GameSessionHandler.Arriving; f++) PluginHost.Frames(1);
            var gsh = GameHost.Session();
            var left = gsh.Level.GetComponentsInChildren<StickyRoundedRectangle>();
            // Every rounded rectangle left in the level is a builder-made block or mine, so none
            // of the vanilla platforms remain.
            Assert.Equal(map.Blocks.Length + map.Mines.Length, left.Length);
            Assert.All(left, p => Assert.StartsWith("MitarelMod_", p.name));
            for (int i = 0; i < map.Blocks.Length; i++)
            {
                var b = map.Blocks[i];
                var part = AquaBuilder.Blocks[i];
                Assert.Equal("MitarelMod_Aqua_" + i + "_" + b.Style, part.name);
                Assert.Equal(new Vec2((Fix)b.X, (Fix)b.Y), part.GetComponent<FixTransform>().position);
                var box = part.GetComponent<DPhysicsRoundedRect>();
                // Widths and heights below 0.01 are raised to 0.01 before they reach the collider.
                Assert.Equal(new Vec2((Fix)Math.Max(b.W, 0.01f), (Fix)Math.Max(b.H, 0.01f)), box.CalcExtents());
                Assert.Equal((Fix)b.R, box.radius);
                Assert.Same(AquaSprites.Block(map, i), part.GetComponent<SpriteRenderer>().sprite);
            }
            for (int t = 0; t < map.Spawns.Length; t++)
                Assert.Equal(new Vec2((Fix)map.Spawns[t].x, (Fix)map.Spawns[t].y), gsh.teamSpawns[t]);
            Assert.All(left.Where(p => p.name.StartsWith("MitarelMod_DeepMine_")), m => Assert.Equal("boulder", m.gameObject.tag));
            Assert.Equal(map.Props.Length, UnityEngine.Object.FindObjectsOfType<SpriteRenderer>().Count(r => r.name.StartsWith("MitarelMod_DeepProp_")));

            Fix surface = (Fix)map.Surface;
            Assert.True(AquaWater.Active);
            Assert.Equal(surface, AquaWater.Surface);
            Assert.Equal(surface, Constants.WATER_HEIGHT);
            Assert.Equal(surface, AquaMaps.SceneWater);
            // The hit box sits 60 below the surface: vanilla water at -11 puts it at -21.
            Assert.Equal((float)(surface - (Fix)60L), WaterBoxY());
            Assert.False(Bg("LevelWater/ReflectiveWater").GetComponent<SpriteRenderer>().enabled);
            Assert.False(Bg("WaveEffects").activeSelf);
            Assert.NotNull(AquaScene.Instance);
            Assert.NotNull(DeepScene.Instance);
            Assert.NotNull(SandField.Instance);
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<SandHazardLook>());
            Assert.Contains($"Aqua haritasi kuruldu: {map.Name} ({map.Id}), {map.Blocks.Length} blok", PluginHost.Log.ToString());

            // Loading a vanilla scene (BaseScene + 2) tears the aqua state down and brings back
            // the vanilla water and its reflection.
            AquaMaps.LoadLevelScene(AquaMaps.BaseScene + 2);
            Assert.False(AquaWater.Active);
            Assert.Null(AquaScene.Instance);
            Assert.Equal((Fix)(-11L), Constants.WATER_HEIGHT);
            Assert.Equal((Fix)(-11L), AquaMaps.SceneWater);
            Assert.Equal(-21f, WaterBoxY());
            Assert.True(Bg("LevelWater/ReflectiveWater").GetComponent<SpriteRenderer>().enabled);
            Assert.Empty(EngineLoop.Errors);
        }

        /// <summary>
        /// Draws 39 random bag levels, as many as the bag has slots.
        /// </summary>
        static int[] Picks() => Enumerable.Range(0, 39).Select(_ => GameSession.RandomBagLevel()).ToArray();

        [Fact]
        public void OnlyAquaAndOnlyDepthsSettingsPickEveryLevelIncludingTheFirst()
        {
            PluginHost.LoadMap("pier");
            try
            {
                Only(true, false);
                // With only-aqua set, every draw is an aqua level. NextLevel must then build the
                // def of the level it picked.
                Assert.All(Picks(), l => Assert.True(AquaMaps.IsAquaLevel(l)));
                GameHost.NextLevel();
                Assert.Same(AquaMaps.All[GameSession.CurrentLevel() - 14], AquaMaps.Current);
                Only(false, true);
                Assert.All(Picks(), l => Assert.True(AquaMaps.All[l - 14].Deep));
                GameHost.NextLevel();
                Assert.True(AquaMaps.Current.Deep);
                Assert.Same(AquaMaps.All[GameSession.CurrentLevel() - 14], AquaMaps.Current);
                // Offline the first level of a match is forced too (the session starts at level 0).
                GameHost.StartLocalMatch(2);
                Assert.True(AquaMaps.Current.Deep);
                Assert.Same(AquaMaps.All[GameSession.CurrentLevel() - 14], AquaMaps.Current);
                // A replay keeps its own first level.
                GameLobby.isPlayingAReplay = true;
                GameHost.StartLocalMatch(2);
                Assert.Null(AquaMaps.Current);
                Assert.Equal(0, GameSession.CurrentLevel());
            }
            finally
            {
                // Both settings and the replay flag are static, so they are reset even when an
                // assertion fails.
                GameLobby.isPlayingAReplay = false;
                Only(false, false);
            }
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void PendingMapIsDroppedWhenAnotherSceneLoads()
        {
            PluginHost.LoadMap("pier");
            // Setting Pending and then loading a scene straight through SceneManager must drop it
            // and leave no aqua map or water active.
            AquaMaps.Pending = Map("lagoon");
            SceneManager.LoadScene(AquaMaps.BaseScene + 1);
            Assert.Null(AquaMaps.Pending);
            Assert.Null(AquaMaps.Current);
            Assert.False(AquaWater.Active);
        }

        [Fact]
        public void TideSurfaceFollowsItsSineAndTheWaterBoxFollowsIt()
        {
            var map = Map("tide");
            PluginHost.LoadMap(map.Id);
            float last = float.NaN;
            for (int step = 0; step < 2; step++)
            {
                PluginHost.Frames(150);
                // The surface is Surface + Tide * sin(2 * pi * t / TidePeriod), with t taken one
                // fixed step before SimTimeSinceLevelLoaded. At t = TidePeriod / 4 this gives
                // Surface + Tide.
                double t = (double)(Updater.SimTimeSinceLevelLoaded - GameTime.FixedTimeStep);
                float want = (float)(map.Surface + map.Tide * Math.Sin(t * 2 * Math.PI / map.TidePeriod));
                Assert.Equal(want, (float)AquaWater.Surface, 2);
                Assert.Equal(AquaWater.Surface, Constants.WATER_HEIGHT);
                Assert.Equal(AquaWater.Surface, AquaMaps.SceneWater);
                Assert.Equal((float)(AquaWater.Surface - (Fix)60L), WaterBoxY());
                // Samples 150 frames apart must differ, so the tide is moving.
                if (step > 0) Assert.NotEqual(last, (float)AquaWater.Surface);
                last = AquaWater.Surface;
            }
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ArtIsDrawnAheadOnAWorkerAfterThePickAndIsTheFreshlyDrawnArt()
        {
            // Reads the private static ready and blocks dictionaries of AquaSprites by reflection.
            var ready = (IDictionary)typeof(AquaSprites).GetField("ready", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var cached = (IDictionary)typeof(AquaSprites).GetField("blocks", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The key joins the map id with the index of its first block whose style is not
            // DeepSand; FindIndex gives -1 when every block is sand.
            Func<AquaMapDef, string> key = m => m.Id + "_" + Array.FindIndex(m.Blocks, b => b.Style != AquaStyle.DeepSand);
            // The first map whose art is not cached yet, so its art has to be drawn during this
            // fact.
            int index = Array.FindIndex(AquaMaps.All, m => !cached.Contains(key(m)));
            var map = AquaMaps.All[index];
            // Setting the current level is the pick; the art is then polled for every 25 ms, up to
            // 400 times (10 s).
            GameSession.SetCurrentLevel((byte)AquaMaps.LevelOf(index));
            for (int i = 0; i < 400 && !ready.Contains(key(map)); i++) Thread.Sleep(25);
            Assert.True(ready.Contains(key(map)));

            PluginHost.LoadMap(map.Id);
            Assert.Same(map, AquaMaps.Current);
            for (int i = 0; i < map.Blocks.Length; i++)
            {
                // After loading, no block's art is left in ready.
                Assert.False(ready.Contains(map.Id + "_" + i));
                var px = AquaBuilder.Blocks[i].GetComponent<SpriteRenderer>().sprite.texture.GetPixels32();
                Assert.Contains(px, c => c.a > 0);
                // Each block must show pixels, and they must equal a fresh DeepArt drawing at
                // BlockPpu.
                Assert.True(DeepArt.Block(map, i, AquaSprites.BlockPpu).Px.SequenceEqual(px), "block " + i);
            }
        }
    }
}
