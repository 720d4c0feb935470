/*
 * Plays the kraken and the sand hazards of the aqua maps frame by frame and checks who is grabbed,
 * freed, thrown, stunned or killed. Each fact loads either the kraken's nest or a deep map without
 * a kraken, and places players by setting both the slime body and the player position. It then
 * steps time with Frames, Secs or Until and reads the simulation's static state: arms, live
 * hazards and debug counters. The cancer-beam PlayerLocks are the shared sign that a player is
 * held. The engine error count taken at construction is compared again in Dispose, so an exception
 * from any per-frame view fails the fact that caused it.
 */
using System;
using System.Linq;
using BoplFixedMath;
using MiraVia.Maps.Aqua;
using MiraVia.Shared;
using UnityEngine;
using Xunit;
using Locks = MiraVia.Abilities.CancerBeam.PlayerLocks;
using static MiraVia.Tests.PluginHost;

namespace MiraVia.Tests
{
    [Collection("game")]
    public class KrakenHazardTests : IDisposable
    {
        // The views of the kraken and the hazards draw every frame: none of them may throw.
        readonly int errors = EngineLoop.Errors.Count;
        /// <summary>
        /// xUnit builds a new instance for each fact, so the count is taken fresh before each one
        /// and checked after it.
        /// </summary>
        public void Dispose() => Assert.Equal(errors, EngineLoop.Errors.Count);

        static SlimeController S(int id) => PlayerKill.SlimeOf(P(id));
        static Vec2 V(float x, float y) => new Vec2((Fix)x, (Fix)y);

        /// <summary>
        /// The slime is ungrounded before the move. Then the body and the player get the same
        /// position, so the two agree after the teleport.
        /// </summary>
        static void Place(int id, float x, float y)
        {
            SlimeController s = S(id);
            s.playerPhysics.UnGround(false, false);
            s.body.position = V(x, y);
            P(id).Position = s.body.position;
        }

        /// <summary>
        /// Converts seconds to frames at 60 per second and drops any fraction of a frame: 1.5 s is
        /// 90 frames and 2.5 s is 150.
        /// </summary>
        static void Secs(double s) => PluginHost.Frames((int)(s * 60));

        // The kraken's nest with player 1 on the sand in reach of the arms; player 2 stays out of reach.
        static void Nest(float x = -8f)
        {
            PluginHost.LoadMap("kraken_nest");
            // Only player 1 is moved; player 2 keeps its spawn.
            Place(1, x, -16f);
        }

        // A deep map without a kraken; the players stand on the sand floor, tile centres at 3.5 + 7k.
        static void Sand(float x1, float x2)
        {
            PluginHost.LoadMap("whale_fall");
            // With DebugNoDirector set, the facts below spawn their hazards by hand through Spawn.
            SandHazards.DebugNoDirector = true;
            Place(1, x1, -16f);
            Place(2, x2, -16f);
            // Waits 96 frames before the fact spawns anything.
            Secs(1.6);
        }

        /// <summary>
        /// Lets a fact see a hazard push or fling a player it cannot kill.
        /// </summary>
        static void Immune(int id) => S(id).GetPlayerCollision().IsInvulnerable = true;

        [Fact]
        public void KrakenWakesThenGrabsLiftsDragsToTheMawAndBites()
        {
            Nest();
            Secs(2.3);
            Assert.True(KrakenSim.Active);
            Assert.All(KrakenSim.Arms, a => Assert.True(a.State == KrakenSim.State.Rest || a.State == KrakenSim.State.Idle));
            Assert.NotNull(KrakenVisual.Instance);
            // Each Until carries its own frame limit, and the fact fails if the condition is not
            // met within it: here 120 frames.
            Assert.True(Until(() => Locks.Locked(1), 120));
            Assert.True(KrakenSim.Holding(1));
            Fix grabbedAt = P(1).Position.y;
            Assert.True(Until(() => KrakenSim.Arms.Any(a => a.State == KrakenSim.State.Act), 60));
            Assert.True(P(1).Position.y > grabbedAt + Fix.One);
            Assert.True(Until(() => !P(1).IsAlive, 300));
            // The bite point sits 1.2 units above KrakenSim.Mouth. The player must die within 1.5
            // units of it, so a death anywhere else on the way fails the fact.
            Vec2 maw = KrakenSim.Mouth + new Vec2(Fix.Zero, (Fix)1.2);
            Assert.True(Vec2.Magnitude(P(1).Position - maw) < (Fix)1.5);
            Assert.False(Locks.Locked(1));
            Assert.True(P(2).IsAlive);
        }

        [Fact]
        public void StrugglesFreeAHeldPlayerAndAnInvulnerablePlayerIsFlungFromTheBite()
        {
            Nest();
            Assert.True(Until(() => Locks.Locked(1), 300));
            // Five jump presses, 4 frames apart. The lock is checked before every press, so the
            // hold must last through all five and end only after the last one.
            for (int i = 0; i < 5; i++)
            {
                Assert.True(Locks.Locked(1));
                P(1).JumpPressed = true;
                PluginHost.Frames(4);
            }
            Assert.False(Locks.Locked(1));
            Assert.True(P(1).IsAlive);
            Assert.True(KrakenSim.Graced(1));
            // A freed player is graced and kicked upward through its own selfImposedVelocity.
            Assert.True(S(1).body.selfImposedVelocity.y > Fix.Zero);
            // The bite count is taken so the immune player's escape can be shown to add no bite.
            int bites = KrakenSim.DebugBites;

            // Player 2 is immune and moved into reach at x 8. It is grabbed, then released alive,
            // flung upward through externalVelocity rather than selfImposedVelocity, and climbs
            // more than one unit in 10 frames.
            Immune(2);
            Place(2, 8f, -16f);
            Assert.True(Until(() => Locks.Locked(2), 120));
            Assert.True(Until(() => !Locks.Locked(2), 360));
            Assert.True(P(2).IsAlive);
            Assert.Equal(bites, KrakenSim.DebugBites);
            Assert.True(KrakenSim.Graced(2));
            Assert.True(S(2).body.externalVelocity.y > Fix.Zero);
            Fix y = S(2).body.position.y;
            PluginHost.Frames(10);
            Assert.True(S(2).body.position.y > y + Fix.One);
        }

        [Fact]
        public void KrakenThrowsAGrabbedItemAtTheNearestPlayer()
        {
            PluginHost.LoadMap("kraken_nest");
            Secs(2.8);
            // Reads the slime's private pickup prefab through a Harmony field accessor and spawns
            // a copy at (-6, -12) for an arm to grab.
            var proto = HarmonyLib.AccessTools.FieldRefAccess<SlimeController, DynamicAbilityPickup>("abilityPickupPrefab")(S(1));
            BoplBody item = FixTransform.InstantiateFixed(proto, V(-6f, -12f)).GetComponent<BoplBody>();
            int throws = KrakenSim.DebugThrows;
            Assert.True(Until(() => KrakenSim.Arms.Any(a => a.Body == item && a.State == KrakenSim.State.Hold), 60));
            Assert.True(Until(() => KrakenSim.DebugThrows > throws, 120));
            Assert.Same(item, KrakenSim.DebugLastThrown);
            Vec2 from = item.position;
            // The nearest player is found by squared distance from the throw point.
            Player near = PlayerHandler.Get().PlayerList().OrderBy(p => (float)Vec2.SqrMagnitude(p.Position - from)).First();
            // A cosine above 0.95 keeps the throw within about 18 degrees of that player. Ten
            // frames later, the item must be at least 5 units nearer to them.
            Assert.True(Vec2.Dot(Vec2.NormalizedSafe(item.velocity), Vec2.NormalizedSafe(near.Position - from)) > (Fix)0.95);
            PluginHost.Frames(10);
            Assert.True(Vec2.Magnitude(near.Position - item.position) < Vec2.Magnitude(near.Position - from) - (Fix)5L);
        }

        [Fact]
        public void AnExplosionStunsTheArmsNearItAndTheyDropTheirPrey()
        {
            Nest();
            Assert.True(Until(() => Locks.Locked(1), 300));
            // The first arm whose prey is a player is the one holding player 1; the arm with index
            // 7 serves as the far arm.
            KrakenSim.Arm arm = KrakenSim.Arms.First(a => a.Prey == KrakenSim.Prey.Player);
            KrakenSim.Arm far = KrakenSim.Arms.First(a => a.Index == 7);
            int stuns = KrakenSim.DebugStuns;
            // Behind the arm's root, out of the blast's killing reach of the held player.
            Explosion.Create(arm.Root - Vec2.NormalizedSafe(arm.Tip - arm.Root) * (Fix)1.5, 0);
            // Two frames after the blast, the holding arm is stunned and has dropped its prey.
            // Player 1 is free, alive and graced, while the far arm is not stunned.
            PluginHost.Frames(2);
            Assert.Equal(KrakenSim.State.Stunned, arm.State);
            Assert.Equal(KrakenSim.Prey.None, arm.Prey);
            Assert.NotEqual(KrakenSim.State.Stunned, far.State);
            Assert.True(KrakenSim.DebugStuns > stuns);
            Assert.False(Locks.Locked(1));
            Assert.True(P(1).IsAlive);
            Assert.True(KrakenSim.Graced(1));
            // One blast stuns once: the arm wakes after its stun although the blast was still there.
            Secs(4);
            Assert.NotEqual(KrakenSim.State.Stunned, arm.State);
        }

        [Fact]
        public void DirectorWaitsThenTargetsThePlayerLongestOnSandOneHazardAtATime()
        {
            PluginHost.LoadMap("whale_fall");
            // Player 1 has been on sand 6 s before player 2 arrives, so player 1 has been there
            // longest.
            Place(1, -3.5f, -16f);
            Secs(6);
            Place(2, 10.5f, -16f);
            Secs(7.5);
            // After 13.5 s in all, the director has still spawned nothing.
            Assert.Empty(SandHazards.Live);
            SandHazards.Hazard chest = SandHazards.Spawn(HazardKind.Chest, (Fix)(-38L), -1);
            Secs(1.5);
            // With the hand-spawned chest live, the director adds nothing for 1.5 s.
            Assert.Equal(new[] { chest }, SandHazards.Live);
            // Emptying the live list frees the director: within 3 frames it spawns one hazard, of
            // one of four kinds, aimed at player 1.
            SandHazards.Live.Clear();
            PluginHost.Frames(3);
            SandHazards.Hazard h = Assert.Single(SandHazards.Live);
            Assert.Equal(1, h.Target);
            Assert.Contains(h.Kind, new[] { HazardKind.Worm, HazardKind.Geyser, HazardKind.Eye, HazardKind.Arm });
        }

        [Fact]
        public void CrabsPushAnImmunePlayerAndCarryAnotherOffTheSand()
        {
            // The players stand a unit apart, and the crabs are spawned at x -3 for player 2.
            Sand(-3.5f, -2.5f);
            Immune(1);
            SandHazards.Hazard h = SandHazards.Spawn(HazardKind.Crabs, (Fix)(-3L), 2);
            Assert.True(Until(() => h.Carried == 2, 200));
            Assert.True(S(1).body.selfImposedVelocity.y > Fix.Zero);
            Assert.False(Locks.Locked(1));
            Fix startX = P(2).Position.x;
            PluginHost.Frames(30);
            Assert.True(Locks.Locked(2));
            // The carried player is held at least CrabLift above the hazard's top, less 0.01 of
            // slack, while being moved more than 4 units sideways.
            Assert.True(P(2).Position.y >= h.Top + HazardTuning.CrabLift - (Fix)0.01);
            Assert.True(Fix.Abs(P(2).Position.x - startX) > (Fix)4L);
            // When the hazard is done, the carried player is released with an upward kick, and
            // both players live.
            Assert.True(Until(() => h.Phase == HazardPhase.Done, 200));
            Assert.False(Locks.Locked(2));
            Assert.True(S(2).body.selfImposedVelocity.y > Fix.Zero);
            Assert.True(P(1).IsAlive && P(2).IsAlive);
        }

        [Fact]
        public void MorayBitesAndAnImmunePlayerIsLaunchedInstead()
        {
            Sand(-3.5f, -2.5f);
            Immune(2);
            // The moray is spawned at x -3 for player 1.
            SandHazards.Spawn(HazardKind.Moray, (Fix)(-3L), 1);
            Secs(2.7);
            Assert.True(P(1).IsAlive);
            Secs(0.5);
            // Player 1 is alive at 2.7 s and dead by 3.2 s, so the bite falls in that half second.
            Assert.False(P(1).IsAlive);
            Assert.True(P(2).IsAlive);
            // Immune player 2 beside player 1 is launched to above y -15, a unit over where it was
            // placed.
            Assert.True(S(2).body.position.y > (Fix)(-15L));
        }

        [Fact]
        public void GasLaunchesOnlyThePlayersOverIt()
        {
            // Tile centres at 3.5 + 7k put player 1 on the tile centred at -3.5 (k = -1) and
            // player 2 on the one at 10.5 (k = 1), two tiles apart.
            Sand(-3.5f, 10.5f);
            SandHazards.Spawn(HazardKind.Gas, (Fix)(-3L), 1);
            Fix y1 = P(1).Position.y, y2 = P(2).Position.y;
            Secs(2.5);
            Assert.Equal(y1, P(1).Position.y);
            Secs(0.5);
            // Player 1's height holds at 2.5 s and is more than 5 higher by 3 s, while player 2's
            // never changes.
            Assert.True(P(1).Position.y > y1 + (Fix)5L);
            Assert.Equal(y2, P(2).Position.y);
        }

        [Fact]
        public void ChestGivesAnAbilityPickupOrIsAMimicThatBites()
        {
            Sand(-3.5f, 10.5f);
            SandHazards.Hazard good = SandHazards.Spawn(HazardKind.Chest, (Fix)(-3.5), -1);
            // Good is set right after Spawn, before any frame runs, so the fact fixes which branch
            // the chest takes.
            good.Good = true;
            int gifts = SandHazards.DebugGifts;
            Secs(1.3);
            Assert.True(good.Opened);
            Assert.Equal(gifts + 1, SandHazards.DebugGifts);
            // Exactly one pickup exists, and it carries an ability and a sprite. The chest then
            // leaves the live list within 200 frames.
            DynamicAbilityPickup gift = Assert.Single(UnityEngine.Object.FindObjectsOfType<DynamicAbilityPickup>());
            Assert.NotNull(gift.ability);
            Assert.NotNull(gift.GetComponent<SpriteRenderer>().sprite);
            Assert.True(Until(() => SandHazards.Live.Count == 0, 200));
            Assert.True(P(1).IsAlive);

            SandHazards.Hazard mimic = SandHazards.Spawn(HazardKind.Chest, (Fix)(-3.5), -1);
            // On the same spot with Good false, the chest becomes a mimic. It takes player 1 as
            // its target, locks it within 100 frames, kills it within 60 more, and the lock is
            // gone afterward.
            mimic.Good = false;
            Assert.True(Until(() => Locks.Locked(1), 100));
            Assert.Equal(1, mimic.Target);
            Assert.True(Until(() => !P(1).IsAlive, 60));
            Assert.False(Locks.Locked(1));
        }

        [Fact]
        public void WormKillsOnlyInItsColumnAndGeyserAcidKills()
        {
            Sand(-3.5f, 10.5f);
            // The worm is spawned at x 2 but must reach its Aim phase within one unit of player 1
            // at -3.5, so it follows its target before striking.
            SandHazards.Hazard worm = SandHazards.Spawn(HazardKind.Worm, (Fix)2L, 1);
            Assert.True(Until(() => worm.Phase == HazardPhase.Aim, 120));
            Assert.True(Fix.Abs(worm.X - P(1).Position.x) < Fix.One);
            Assert.True(Until(() => !P(1).IsAlive, 200));
            Assert.True(Until(() => worm.Phase == HazardPhase.Done, 120));
            Assert.True(P(2).IsAlive);

            // The geyser at x 10 for player 2 kills between 2.7 s and 3 s.
            SandHazards.Spawn(HazardKind.Geyser, (Fix)10L, 2);
            Secs(2.7);
            Assert.True(P(2).IsAlive);
            Secs(0.3);
            Assert.False(P(2).IsAlive);
        }

        [Fact]
        public void EyePullsAPlayerOnSandInAndBites()
        {
            // The eye sits at x -1, with player 1 at -6 and player 2 far off at 38.5.
            Sand(-6f, 38.5f);
            SandHazards.Spawn(HazardKind.Eye, -Fix.One, 1);
            Secs(2.7);
            Fix x0 = P(1).Position.x;
            Secs(1);
            // Between 2.7 s and 3.7 s, player 1 is pulled toward the eye (x grows) by more than
            // one unit.
            Assert.True(P(1).Position.x > x0 + Fix.One);
            Assert.True(Until(() => !P(1).IsAlive, 200));
            // Abs(x + 1) is the distance from the eye at x -1; the kill must land within
            // EyeSwallow of it.
            Assert.True(Fix.Abs(P(1).Position.x + Fix.One) < HazardTuning.EyeSwallow);
            Assert.True(P(2).IsAlive);
        }

        [Fact]
        public void LoneArmRisesOnADeepMapWithoutAKrakenAndSuddenDeathEndsAll()
        {
            Sand(-3.5f, 10.5f);
            // On a map without a kraken, an Arm hazard makes the kraken simulation run one lone
            // arm. The arm grabs like the nest's arms and brings up the kraken view.
            SandHazards.Spawn(HazardKind.Arm, (Fix)2L, 1);
            Secs(2.5);
            Assert.True(KrakenSim.Lone);
            KrakenSim.Arm arm = Assert.Single(KrakenSim.Arms);
            Assert.True(Until(() => Locks.Locked(1), 120));
            Assert.NotNull(KrakenVisual.Instance);
            SandHazards.Spawn(HazardKind.Geyser, (Fix)10L, 2);
            try
            {
                // Sudden death, set while the lone arm and a geyser are live, clears every hazard,
                // ends the arm and the kraken, and releases the lock. No one dies in the 3 s
                // after. The finally resets the static flag so later facts in the collection start
                // outside sudden death.
                GameSessionHandler.SuddenDeathInProgress = true;
                PluginHost.Frames(2);
                Assert.Empty(SandHazards.Live);
                Assert.False(KrakenSim.Lone);
                Assert.False(KrakenSim.Active);
                Assert.False(Locks.Locked(1));
                Secs(3);
                Assert.True(P(1).IsAlive && P(2).IsAlive);
            }
            finally { GameSessionHandler.SuddenDeathInProgress = false; }
        }

        [Fact]
        public void NoLoneArmRisesWhereTheKrakenLives()
        {
            Nest();
            SandHazards.DebugNoDirector = true;
            // On the nest, an Arm hazard adds no lone arm: after 2.6 s the kraken still has
            // exactly its eight arms.
            SandHazards.Spawn(HazardKind.Arm, (Fix)(-8L), 1);
            Secs(2.6);
            Assert.False(KrakenSim.Lone);
            Assert.Equal(8, KrakenSim.Arms.Count);
        }
    }
}
