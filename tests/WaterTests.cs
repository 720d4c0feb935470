/*
 * Loads coral_garden and drives the physics tick by tick to check how the water changes play. It
 * covers slower falls below the surface; vents that lift players, items and dropped boulders; an
 * entry hit on falling bodies; a kill line only at the abyss; and short, fizzling rays and beams.
 * Further tests cover wet missiles and engines, sand dents, sea rocks, player locks, and what
 * remains of the water line once a plain level loads. Helpers place slimes and bare bodies, run
 * simulation ticks without frames, and fire abilities with a given aim.
 */
using System;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Abilities.CancerBeam;
using MiraVia.Maps.Aqua;
using MiraVia.Shared;
using UnityEngine;
using Xunit;
using static MiraVia.Tests.PluginHost;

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
            // Errors are cleared after the 90 arrival frames, so only what a test itself triggers
            // can fail it.
            EngineLoop.Errors.Clear();
        }

        static void Place(SlimeController s, Fix x, Fix y)
        {
            s.playerPhysics.UnGround(false, false);
            s.body.position = new Vec2(x, y);
            // Both velocities are zeroed so the body starts at rest, and any drift comes from the
            // ticks that follow.
            s.body.selfImposedVelocity = s.body.externalVelocity = Vec2.zero;
        }

        static void Ticks(int n)
        {
            // Only the simulation steps, at the fixed time step; no rendered frame runs, so
            // frame-driven effects do not advance.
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

        // Enters the ability aimed with the stick, then lets go of the stick.
        static T Use<T>(SlimeController s, T ability, Vec2 aim) where T : AbilityMonoBehaviour
        {
            Player p = PlayerHandler.Get().GetPlayer(s.playerNumber);
            // Aim is read while the ability is entered; clearing it afterwards keeps the stick
            // from steering later ticks.
            p.MoveInput = aim;
            ability.OnEnterAbility();
            p.MoveInput = Vec2.zero;
            return ability;
        }

        [Fact]
        public void PlayerFallsSlowerBelowTheSurfaceAndAVentLiftsPlayersAndItems()
        {
            Load();
            SlimeController s = Slime();
            // x = -45 is open water, so both falls start clear of the vents; the dry one starts
            // high in the air, the wet one 5 below the surface.
            Place(s, (Fix)(-45L), (Fix)20L);
            Ticks(20);
            Fix dryDrop = (Fix)20L - s.body.position.y;
            Place(s, (Fix)(-45L), (Fix)(-3L));
            Ticks(20);
            Fix wetDrop = (Fix)(-3L) - s.body.position.y;
            // The wet fall must be under three quarters of the dry one: if the dry drop is 12, the
            // wet drop must be above 0 and below 9.
            Assert.True(wetDrop > Fix.Zero && wetDrop * (Fix)4L < dryDrop * (Fix)3L, $"{wetDrop} {dryDrop}");
            // The player's gravity modifier stays 1, so the slowing is not done through it.
            Assert.Equal(Fix.One, s.playerPhysics.gravity_modifier);

            // The player goes over the vent at x = -9 and the item over the one at x = 9, both at
            // y = -12.
            Place(s, (Fix)(-9L), (Fix)(-12L));
            BoplBody item = Item((Fix)9L, (Fix)(-12L));
            Ticks(30);
            // Rising above -11 within 30 ticks shows the vent pushed each of them up by more than
            // one unit.
            Assert.True(s.body.position.y > (Fix)(-11L), s.body.position.ToString());
            Assert.True(item.position.y > (Fix)(-11L), item.position.ToString());
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void LooseBodiesUnderWaterTakeTheEntryHitDragAndLiftAndDroppedBouldersCountAsHeavy()
        {
            Load();
            BoplBody dry = Item((Fix)(-50L), (Fix)20L), wet = Item((Fix)(-40L), (Fix)(-3L));
            // The diving item starts 0.1 above the surface at 2, moving down at 12, so it crosses
            // within the first ticks.
            BoplBody diving = Item((Fix)(-60L), (Fix)2.1);
            diving.velocity = new Vec2(Fix.Zero, (Fix)(-12L));
            int entries = Patch_DetPhysics_Simulate_Aqua.DebugEntries;
            Ticks(2);
            // Exactly one entry is counted for the crossing.
            Assert.Equal(entries + 1, Patch_DetPhysics_Simulate_Aqua.DebugEntries);
            // The entry hit must take more than 2 off the downward speed of 12.
            Assert.True(diving.velocity.y > (Fix)(-10L), diving.velocity.ToString());
            Ticks(18);
            // The same three-quarter rule as for the player: the wet item's drop is below 0.75 of
            // the dry one's.
            Assert.True((Fix)(-3L) - wet.position.y < ((Fix)20L - dry.position.y) * (Fix)0.75);
            Assert.Equal(Fix.One, wet.gravityScale);

            Boulder b = Boulder.Create(new Vec2((Fix)(-9L), (Fix)(-12L)), null);
            Ticks(1);
            // A boulder that is still held is not heavy; Drop registers it.
            Assert.DoesNotContain(b, AquaHeavy.Boulders);
            b.Drop();
            Assert.Contains(b, AquaHeavy.Boulders);
            Fix y0 = b.body.position.y;
            Ticks(20);
            // Dropped over the vent at x = -9, the boulder rises within 20 ticks without its
            // gravity scale changing.
            Assert.True(b.body.position.y > y0, $"{y0} {b.body.position.y}");
            Assert.Equal(Fix.One, b.body.gravityScale);
            Assert.Empty(EngineLoop.Errors);
        }

        static FixTransform Thing<T>(string name, Fix x, Fix y) where T : Component
        {
            var go = new GameObject(name);
            var ft = go.AddComponent<FixTransform>();
            ft.position = new Vec2(x, y);
            go.AddComponent<T>();
            return ft;
        }

        [Fact]
        public void OnlyTheAbyssKillsOrDestroysAndTheWaterLineMakesNoSplash()
        {
            Load();
            // Wet sits under water above the sand at -17 and Deep below the sand at -28; the
            // marker is under water as well.
            FixTransform wet = Thing<DestroyIfOutsideSceneBounds>("Wet", (Fix)(-45L), (Fix)(-10L));
            FixTransform deep = Thing<DestroyIfOutsideSceneBounds>("Deep", (Fix)(-45L), (Fix)(-28L));
            FixTransform marker = Thing<RevivePositionIndicator>("Marker", (Fix)(-45L), (Fix)(-10L));
            var arrows = new GameObject("Arrows").AddComponent<SceneBoundArrowController>();
            SlimeController s = Slime();
            Place(s, (Fix)(-45L), (Fix)(-10L));
            PluginHost.Frames(1);
            Assert.False(wet.IsDestroyed);
            // After one frame only the object below the floor is destroyed; the marker keeps its
            // height, no player counts as outside, and player 1 lives.
            Assert.True(deep.IsDestroyed);
            Assert.Equal((Fix)(-10L), marker.position.y);
            Assert.Equal(0, arrows.playersOutside);
            Assert.True(PlayerHandler.Get().GetPlayer(1).IsAlive);
            Assert.Equal(AquaWater.Surface, AquaMaps.SceneWater);

            Use(s, s.AddAbility<Dash>(), Vec2.right);
            Ticks(3);
            // A dash under water still gives more than 20 sideways after 3 ticks.
            Assert.True(s.body.selfImposedVelocity.x > (Fix)20L, s.body.selfImposedVelocity.ToString());
            Place(s, (Fix)(-45L), (Fix)(-10L));
            Use(s, s.AddAbility<QuantumTunnel>(), Vec2.right);
            Ticks(31);
            // After 31 ticks the tunnel has moved the player at least 5 to the right and left it
            // below 0, under water.
            Assert.True(s.body.position.y < Fix.Zero && s.body.position.x > (Fix)(-40L), s.body.position.ToString());

            // Counts the water-line splashes that the patch held back.
            int blocked = Patch_KillZone_NoSplash_Aqua.DebugBlocked;
            BoplBody item = Item((Fix)(-55L), (Fix)4L);
            Ticks(30);
            Assert.True(item.position.y < AquaWater.Surface);
            Assert.True(Patch_KillZone_NoSplash_Aqua.DebugBlocked > blocked);
            // No splash object exists, active or not, after the item sank through the line.
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Transform>(true), t => t.name == "WaterSplash(Clone)");
            Place(s, (Fix)(-45L), (Fix)(-28L));
            // At -28, below the floor, one tick is enough to kill.
            Ticks(1);
            Assert.False(P(1).IsAlive);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void MeteorSmashDivesThroughTheWaterToTheFloor()
        {
            Load();
            SlimeController s = Slime();
            Place(s, (Fix)(-45L), (Fix)10L);
            MeteorSmash smash = Use(s, s.AddAbility<MeteorSmash>(), Vec2.zero);
            // The smash's raycast mask must include the Water layer bit.
            Assert.NotEqual(0, smash.raycastMask & (1 << LayerMask.NameToLayer("Water")));
            // Up to 120 ticks are run, stopping as soon as an explosion appears.
            for (int i = 0; i < 120 && UnityEngine.Object.FindObjectOfType<Explosion>() == null; i++) Ticks(1);
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<Explosion>());
            // The player ends below -15, near the floor at -17 rather than at the surface.
            Assert.True(s.body.position.y < (Fix)(-15L), s.body.position.ToString());
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ARayGunFiredUnderWaterHasAShortRangeAndFizzles()
        {
            Load();
            SlimeController s = Slime();
            var range = AccessTools.FieldRefAccess<ShootScaleChange, Fix>("maxDistance");
            var mask = AccessTools.FieldRefAccess<ShootScaleChange, LayerMask>("collisionMask");
            // The gun is fired once at 15, above the surface at 2, and once at -5 below it, each
            // time at a 1-by-1 target 10 to the right.
            foreach (long y in new[] { 15L, -5L })
            {
                IPhysicsCollider target = LevelScenes.Platform("Target", null, new Vec2((Fix)(-35L), (Fix)y), new Vec2(Fix.One, Fix.One))
                    .GetComponent<IPhysicsCollider>();
                Place(s, (Fix)(-45L), (Fix)y);
                int fizzles = AquaRayFx.DebugFizzles;
                ShootScaleChange gun = s.AddAbility<ShootScaleChange>();
                LayerMask before = mask(gun);
                Use(s, gun, Vec2.right);
                // Above water the target shrinks to 0.8; under water it keeps scale 1 and one
                // fizzle is counted.
                Assert.Equal(y > 0 ? (Fix)0.8 : Fix.One, target.Scale);
                Assert.Equal(y > 0 ? fizzles : fizzles + 1, AquaRayFx.DebugFizzles);
                // The range field reads 30 after either shot and the mask is as before, so the
                // gun's fields are not left changed.
                Assert.Equal((Fix)30L, range(gun));
                Assert.Equal(before, mask(gun));
            }
            int n = AquaRayFx.DebugFizzles;
            // The player is still at -5 from the last pass, so both shots go off under water and
            // each one fizzles.
            Use(s, s.AddAbility<ShootDuplicator>(), -Vec2.right);
            Use(s, s.AddAbility<ShootQuantum>(), -Vec2.right);
            Assert.Equal(n + 2, AquaRayFx.DebugFizzles);
            Assert.Equal(AquaWater.Surface, AquaMaps.SceneWater);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ABeamUnderWaterIsShortDrawnByTheModThinsAndStops()
        {
            Load();
            var index = AccessTools.FieldRefAccess<Beam, int>("beamIndex");
            var reflection = AccessTools.FieldRefAccess<Beam, SpriteRenderer>("preGlowRen_refl");
            SlimeController low = Slime(1), high = Slime(2);
            // One beam is fired under water at -10 and one in the air at 15 on the far side, both
            // aimed left.
            Place(low, (Fix)(-45L), (Fix)(-10L));
            Place(high, (Fix)45L, (Fix)15L);
            Beam wet = low.AddAbility<Beam>(), dry = high.AddAbility<Beam>();
            int tapers = AquaRayFx.DebugTapers, stopped = Patch_Beam_UpdateBeam_Aqua.DebugFizzled;
            Use(low, wet, -Vec2.right);
            Use(high, dry, -Vec2.right);
            PluginHost.Frames(30);
            DetPhysics det = DetPhysics.Get();
            // The beam index picks out each beam's physics body; the wet beam must reach no
            // further than BeamRange, while the dry one goes beyond it.
            Fix wetDist = det.beamBodies[index(wet)].distance, dryDist = det.beamBodies[index(dry)].distance;
            Assert.True(wetDist > Fix.Zero && wetDist <= AquaWater.BeamRange && dryDist > AquaWater.BeamRange, $"{wetDist} {dryDist}");
            BeamObject wetLook = wet.GetComponentInChildren<BeamObject>(), dryLook = dry.GetComponentInChildren<BeamObject>();
            // Under water the white core and the reflection glow are hidden, and the hide patch
            // tracks the beam's width.
            Assert.False(wetLook.beamEffect.white.enabled);
            Assert.True(dryLook.beamEffect.white.enabled);
            Assert.True(Patch_BeamObject_Hide_Aqua.Widths.ContainsKey(wetLook.beamId));
            Assert.False(reflection(wet).gameObject.activeSelf);
            Assert.True(reflection(dry).gameObject.activeSelf);
            Assert.True(AquaRayFx.DebugTapers > tapers);

            // After 84 more frames the wet beam has thinned; ten frames later its index is -1 and
            // one stop is counted.
            PluginHost.Frames(84);
            Assert.True(det.beamBodies[index(wet)].scale < Fix.One);
            PluginHost.Frames(10);
            Assert.Equal(-1, index(wet));
            Assert.Equal(stopped + 1, Patch_Beam_UpdateBeam_Aqua.DebugFizzled);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void AWetMissileIsADudAWetEngineHissesAndRocksAndHolesTakeTheWatersLook()
        {
            Load();
            LevelScenes.Platform("Target", null, new Vec2((Fix)(-35L), (Fix)15L), new Vec2(Fix.One, Fix.One));
            // The live missile falls from 20 onto the target at 15 in the air; the dud starts just
            // above the surface at x = -55 and enters the water.
            Missile live = Missile.Fire(new Vec2((Fix)(-35L), (Fix)20L), new Vec2(Fix.Zero, (Fix)(-10L)), 1);
            Missile dud = Missile.Fire(new Vec2((Fix)(-55L), (Fix)3L), new Vec2(Fix.Zero, (Fix)(-10L)), 1);
            Ticks(15);
            // After 15 ticks only the live missile has exploded; the wet one is marked a dud and
            // still exists.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<Explosion>());
            Assert.True(live.IsDestroyed);
            Assert.True(AquaFire.IsDud(dud) && !dud.IsDestroyed);
            Fix y = dud.GetComponent<BoplBody>().position.y;
            Ticks(10);
            Fix sunk = y - dud.GetComponent<BoplBody>().position.y;
            // Over 10 ticks the dud sinks, but by less than one unit.
            Assert.True(sunk > Fix.Zero && sunk < Fix.One, sunk.ToString());
            // It settles on a floor without going off.
            LevelScenes.Platform("Seabed", null, new Vec2((Fix)(-55L), y - (Fix)3L), new Vec2(Fix.One, Fix.One));
            Ticks(120);
            Assert.False(dud.IsDestroyed);

            int hisses = AquaFire.DebugEngines, onSand = Patch_RocketEngine_Sand.DebugOnSand;
            // One engine is mounted on a pad under water at -10 and one in the air at 15; only the
            // wet one should count as hissing.
            foreach (long at in new[] { -10L, 15L })
            {
                StickyRoundedRectangle pad = LevelScenes.Platform("Pad", null, new Vec2((Fix)45L, (Fix)at), new Vec2(Fix.One, Fix.One));
                var go = new GameObject("Engine");
                go.AddComponent<FixTransform>();
                RocketEngine engine = go.AddComponent<RocketEngine>();
                engine.burnTime = (Fix)0.1;
                engine.RocketEngineInit(pad, new Vec2((Fix)45L, (Fix)(at + 2)), Vec2.up);
            }
            Ticks(10);
            Assert.Equal(hisses + 1, AquaFire.DebugEngines);

            // A downward ray from (-25, -12) on the wall layer finds the sand floor below.
            RaycastInformation sand = DetPhysics.Get().RaycastToClosest(new Vec2((Fix)(-25L), (Fix)(-12L)), new Vec2(Fix.Zero, -Fix.One), (Fix)10L, (LayerMask)(1 << LayerMask.NameToLayer("wall")));
            StickyRoundedRectangle floor = sand.pp.fixTrans.GetComponent<StickyRoundedRectangle>();
            // The floor that was hit belongs to a sand chunk, so a rocket mounted on it is counted
            // as on sand.
            Assert.NotNull(DeepSim.ChunkOf(floor));
            var rocket = new GameObject("Rocket");
            rocket.AddComponent<FixTransform>();
            rocket.AddComponent<RocketEngine>().RocketEngineInit(floor, sand.nearPos, Vec2.up);
            Assert.Equal(onSand + 1, Patch_RocketEngine_Sand.DebugOnSand);
            float before = SandField.Instance.Height((float)sand.nearPos.x);
            PluginHost.Frames(60);
            // Sixty frames of thrust must lower the sand at the mount's x by more than 0.1.
            Assert.True(SandField.Instance.Height((float)sand.nearPos.x) < before - 0.1f);

            // A black hole is drawn at sorting order 100.
            Assert.Equal(100, BlackHole.Create(new Vec2((Fix)(-45L), (Fix)(-5L))).spriteRen.sortingOrder);

            SlimeController s = Slime();
            Assert.True(s.playerPhysics.IsGrounded());
            // Player 1 must stand on ground, and that ground's type picks the thrown rock: coral
            // here, with a texture that is not 64 wide and a smoke colour that is not white.
            MachoThrow2 thrower = Use(s, s.AddAbility<MachoThrow2>(), Vec2.up);
            Assert.Equal("Coral", Patch_MachoThrow_AquaRock.DebugLast);
            Assert.NotEqual(64, thrower.GetComponentInChildren<SpriteRenderer>().sprite.texture.width);
            Assert.NotEqual(Color.white, thrower.boulderSmokeColors[(int)s.playerPhysics.getAttachedGround().platformType]);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ALockedPlayerIsPinnedUntilItLapsesOrTheNextLevelLoads()
        {
            Load();
            SlimeController s = Slime();
            Player p = PlayerHandler.Get().GetPlayer(1);
            Assert.True(s.playerPhysics.IsGrounded());
            Vec2 at = s.body.position;
            // The player is pinned at its spot, then pushed one unit right with jump pressed.
            PlayerLocks.Hold(1, s, at);
            s.body.position = at + Vec2.right;
            p.JumpPressed = true;
            Ticks(1);
            // One tick later it is back where it was held, for both body and player, and still
            // grounded.
            Assert.Equal(at, s.body.position);
            Assert.Equal(at, p.Position);
            Assert.True(s.playerPhysics.IsGrounded());
            Ticks(1);
            // After the second tick the lock has lapsed, and a new jump lifts the player.
            Assert.False(PlayerLocks.Locked(1));
            p.JumpPressed = true;
            Ticks(2);
            Assert.True(s.body.position.y > at.y);

            PlayerLocks.Hold(1, s, at);
            // Loading the next level drops every lock.
            GameHost.NextLevel();
            Assert.False(PlayerLocks.Any);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void OnAPlainLevelAfterAnAquaMapTheWaterLineKillsSplashesAndFoulsNothing()
        {
            Load();
            // The base scene loads after the aqua map; the water is no longer active, but the
            // scene water line still gives a height.
            AquaMaps.LoadLevelScene(AquaMaps.BaseScene);
            PluginHost.Frames(90);
            Assert.False(AquaWater.Active);
            Fix line = AquaMaps.SceneWater;
            FixTransform wet = Thing<DestroyIfOutsideSceneBounds>("Wet", (Fix)(-45L), line - Fix.One);
            Missile m = Missile.Fire(new Vec2((Fix)(-55L), line + Fix.One), new Vec2(Fix.Zero, (Fix)(-10L)), 1);
            Place(Slime(), (Fix)(-45L), line - (Fix)2L);
            // Below that line the player dies, the marked object is destroyed, and the missile is
            // destroyed rather than made a dud, with a splash object made.
            Ticks(20);
            Assert.False(P(1).IsAlive);
            Assert.True(wet.IsDestroyed);
            Assert.True(m.IsDestroyed);
            Assert.False(AquaFire.IsDud(m));
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(true), t => t.name == "WaterSplash(Clone)");
            Assert.Empty(EngineLoop.Errors);
        }
    }
}
