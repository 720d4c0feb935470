using System;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Abilities.CancerBeam;
using MiraVia.Maps.Aqua;
using MiraVia.Shared;
using UnityEngine;
using Xunit;

namespace MiraVia.Tests
{
    [Collection("game")]
    public class WaterTests
    {
        // Coral Garden: the surface at 2, the sand floor at -17, vents at x = -9 and 9; x = -45 is open water.
        static void Load()
        {
            PluginHost.LoadMap("coral_garden");
            PluginHost.Frames(90);
            EngineLoop.Errors.Clear();
        }

        static SlimeController Slime(int id = 1) => Array.Find(UnityEngine.Object.FindObjectsOfType<SlimeController>(), c => c.playerNumber == id);

        static void Place(SlimeController s, Fix x, Fix y)
        {
            s.playerPhysics.UnGround(false, false);
            s.body.position = new Vec2(x, y);
            s.body.selfImposedVelocity = s.body.externalVelocity = Vec2.zero;
        }

        static void Ticks(int n)
        {
            for (int i = 0; i < n; i++) Updater.TickSimulation(GameTime.FixedTimeStep);
        }

        static BoplBody Item(Fix x, Fix y)
        {
            var go = new GameObject("Item") { layer = LayerMask.NameToLayer("item") };
            go.AddComponent<FixTransform>().position = new Vec2(x, y);
            var b = go.AddComponent<BoplBody>();
            go.AddComponent<DPhysicsCircle>();
            return b;
        }

        static T Ability<T>(SlimeController s, Vec2 aim) where T : AbilityMonoBehaviour
        {
            PlayerHandler.Get().GetPlayer(s.playerNumber).MoveInput = aim;
            return s.AddAbility<T>();
        }

        [Fact]
        public void PlayerFallsSlowerBelowTheSurfaceAndAVentLiftsPlayersAndItems()
        {
            Load();
            SlimeController s = Slime();
            Place(s, (Fix)(-45L), (Fix)20L);
            Ticks(20);
            Fix dryDrop = (Fix)20L - s.body.position.y;
            Place(s, (Fix)(-45L), (Fix)(-3L));
            Ticks(20);
            Fix wetDrop = (Fix)(-3L) - s.body.position.y;
            Assert.True(wetDrop > Fix.Zero && wetDrop * (Fix)4L < dryDrop * (Fix)3L, $"{wetDrop} {dryDrop}");
            Assert.Equal(Fix.One, s.playerPhysics.gravity_modifier);

            Place(s, (Fix)(-9L), (Fix)(-12L));
            BoplBody item = Item((Fix)9L, (Fix)(-12L));
            Ticks(30);
            Assert.True(s.body.position.y > (Fix)(-11L), s.body.position.ToString());
            Assert.True(item.position.y > (Fix)(-11L), item.position.ToString());
            Assert.Empty(EngineLoop.Errors);
        }
    }
}
