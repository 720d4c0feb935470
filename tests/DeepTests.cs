/*
 * Tests the deep Aqua maps' sand tiles, sea mines, wreck debris and city gate by driving the game
 * a frame at a time. Each test loads a map through PluginHost, places players with Stand or Put,
 * starts abilities through Fire or spawns balls through Rock, then runs Frames or Until and checks
 * the state that DeepSim, AquaDebris and CityGate expose. All tests share one world and one
 * plug-in and run one at a time, so global debug counters carry over between tests; the tests read
 * them before acting and compare afterwards. Seconds from the tuning classes become frames by
 * multiplying by 60.
 */
using System;
using BoplFixedMath;
using MiraVia.Maps.Aqua;
using MiraVia.Shared;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static MiraVia.Tests.PluginHost;

namespace MiraVia.Tests
{
    /// <summary>
    /// Joins the shared game collection, so PluginHost's static constructor starts the plug-in once
    /// and these tests never run alongside the others.
    /// </summary>
    [Collection("game")]
    public class DeepTests
    {
        static void Load(string id)
        {
            PluginHost.LoadMap(id);
            // Eighty frames, about 1.3 seconds at 60 frames a second, pass before a test acts, so
            // it starts on a map that has already been running.
            PluginHost.Frames(80);
        }

        /// <summary>
        /// Sets the player's circle on top of the rounded rect: ground centre y plus half height,
        /// plus corner radius, plus player radius. For example, y 0, extent 1, radius 0.5 and
        /// player radius 1 give a height of 2.5. The slime is then attached and the player moved to
        /// the same point.
        /// </summary>
        static void Stand(int id, StickyRoundedRectangle ground, Fix x)
        {
            var rr = ground.GetComponent<DPhysicsRoundedRect>();
            var at = new Vec2(x, ground.GetComponent<FixTransform>().position.y + rr.CalcExtents().y + rr.radius + Slime(id).playerPhysics.radius);
            Slime(id).playerPhysics.AttachToGround(ground, at);
            P(id).Position = at;
        }

        static void Put(int id, Vec2 at)
        {
            // Ungrounding comes first so the slime is not held to a platform. Body and player
            // positions are then both set, so they agree.
            Slime(id).playerPhysics.UnGround(false, false);
            Slime(id).body.position = at;
            P(id).Position = at;
        }

        // Fires a player's ability from `at` along `aim`, as the ability's own start does.
        static T Fire<T>(int id, Vec2 at, Vec2 aim, T ability = null) where T : AbilityMonoBehaviour
        {
            // A passed ability is reused, so Ray can fire several shots from one gun; otherwise a
            // new one is added to the slime.
            ability ??= Slime(id).AddAbility<T>();
            Put(id, at);
            // The aim goes in through MoveInput only for the length of the OnEnterAbility call,
            // and is cleared afterwards so the player is not left walking.
            P(id).MoveInput = aim;
            ability.OnEnterAbility();
            P(id).MoveInput = Vec2.zero;
            return ability;
        }

        // The game's rock: a heavy ball on the player layer; a thrown item is a ball on the item layer.
        static BoplBody Rock(Vec2 at, Vec2 velocity, string layer = "Player")
        {
            var go = new GameObject(layer == "Player" ? "Rock" : "Item") { layer = LayerMask.NameToLayer(layer) };
            // The object stays inactive while its parts are added, so their Awake and OnEnable run
            // at SetActive(true), after position and radius are set.
            go.SetActive(false);
            go.AddComponent<FixTransform>().position = at;
            var body = go.AddComponent<BoplBody>();
            go.AddComponent<DPhysicsCircle>().radius = (Fix)0.8;
            go.AddComponent<BounceBall>();
            go.SetActive(true);
            body.velocity = velocity;
            return body;
        }

        /// <summary>
        /// Shorthand that turns doubles into a fixed-point vector.
        /// </summary>
        static Vec2 V(double x, double y) => new Vec2((Fix)x, (Fix)y);

        static DeepSim.Chunk ChunkAt(double x) => DeepSim.ChunkUnderX((Fix)x);

        [Fact]
        public void RockCracksSandWhichFallsAwayAndRefillsOnceTheHoleIsEmpty()
        {
            Load("mine_field");
            DeepSim.Chunk c = ChunkAt(-59.5), next = DeepSim.Neighbour(c, 1);
            Rock(new Vec2(c.Home.x, c.Top + (Fix)2), V(0, -20));
            Assert.True(Until(() => c.State != DeepSim.SandState.Solid, 30));
            Assert.Equal(DeepSim.SandState.Cracking, c.State);
            Assert.Equal(DeepSim.SandState.Solid, next.State);
            Assert.True(Until(() => c.State == DeepSim.SandState.Gone, 50));
            Assert.False(c.Go.activeSelf);
            // A player at the hole's edge keeps it open past the refill time.
            Stand(1, next.Platform, next.Home.x - next.HalfWidth + (Fix)0.5);
            // Waits the whole refill time plus 30 frames. If SandRefill were 3 seconds, that would
            // be 210 frames, and the hole must still be gone because player 1 stands at its edge.
            PluginHost.Frames((int)((float)DeepTuning.SandRefill * 60) + 30);
            Assert.Equal(DeepSim.SandState.Gone, c.State);
            // Moving the player two tiles away frees the hole, so it refills once.
            Stand(1, DeepSim.Neighbour(next, 1).Platform, DeepSim.Neighbour(next, 1).Home.x);
            Assert.True(Until(() => c.State == DeepSim.SandState.Solid, 40));
            Assert.True(c.Go.activeSelf);
            Assert.Equal(1, c.Refills);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ASlowRockLeavesTheSandWhole()
        {
            Load("mine_field");
            DeepSim.Chunk c = ChunkAt(-59.5);
            Rock(new Vec2(c.Home.x, c.Top + (Fix)1), Vec2.zero);
            // The counter is global, so the test reads it first and waits for this rock's own hit.
            // It then checks that a rock falling from 1 unit with no speed does not crack the
            // sand.
            int hits = DeepSim.DebugRockHits;
            Assert.True(Until(() => DeepSim.DebugRockHits > hits, 30));
            PluginHost.Frames(5);
            Assert.Equal(DeepSim.SandState.Solid, c.State);
        }

        [Fact]
        public void ThreeShrinkThrowsDigTheSandInsteadOfShrinkingIt()
        {
            Load("mine_field");
            DeepSim.Chunk c = ChunkAt(-59.5);
            var macho = Slime(1).AddAbility<MachoThrow2>();
            for (int i = 0; i < DeepTuning.DigsToOpen; i++)
            {
                Assert.Equal(DeepSim.SandState.Solid, c.State);
                Stand(1, c.Platform, c.Home.x);
                macho.OnEnterAbility();
                // Each throw adds a dig, and the last one opens the tile and resets the count.
                // With DigsToOpen 3 the counts are 1, 2, 0.
                Assert.Equal(i == DeepTuning.DigsToOpen - 1 ? 0 : i + 1, c.Digs);
                PluginHost.Frames(31);
            }
            Assert.NotEqual(DeepSim.SandState.Solid, c.State);
            // The shrink was spent on digging, so the sand's scale is still one.
            Assert.Equal(Fix.One, c.Rr.Scale);
        }

        [Fact]
        public void PlayersWalkAcrossTileSeams()
        {
            Load("mine_field");
            DeepSim.Chunk a = ChunkAt(-59.5), b = DeepSim.Neighbour(a, 1);
            Stand(1, a.Platform, a.Home.x + a.HalfWidth - (Fix)0.5);
            P(1).MoveInput = V(1, 0);
            // Without the mod's sand walk the next tile stops the player at the seam.
            Assert.True(Until(() => P(1).Position.x > b.Home.x - b.HalfWidth + Fix.One, 20));
            P(1).MoveInput = Vec2.zero;
            Assert.Same(b.Platform, Slime(1).playerPhysics.getAttachedGround());
            // Along the top, the seam does not stop a move from one tile into the next.
            var from = new Vec2(a.Home.x + a.HalfWidth, a.Top + (Fix)0.5);
            // Getting back the full 3 requested means the seam cuts nothing from the move.
            Assert.Equal((Fix)3, a.Platform.maxMovementAllowed(from, Vec2.right, (Fix)3, (Fix)0.5));
            Assert.True(b.Rr.enabled);
        }

        [Fact]
        public void APlayerDoesNotStepOntoAHole()
        {
            Load("mine_field");
            DeepSim.Chunk a = ChunkAt(-59.5), b = DeepSim.Neighbour(a, 1);
            DeepSim.DebugCrack(b);
            Assert.True(Until(() => b.State == DeepSim.SandState.Gone, 50));
            Stand(1, a.Platform, a.Home.x + a.HalfWidth - (Fix)0.5);
            P(1).MoveInput = V(1, 0);
            PluginHost.Frames(20);
            P(1).MoveInput = Vec2.zero;
            // Walking off tile a onto the cracked-away tile b leaves the player not attached to b
            // and below a's top, so they fell into the hole.
            Assert.NotSame(b.Platform, Slime(1).playerPhysics.getAttachedGround());
            Assert.True(P(1).Position.y < a.Top);
        }

        [Fact]
        public void InSuddenDeathDeepSandTurnsGhostly()
        {
            Load("mine_field");
            DeepSim.Chunk c = ChunkAt(-59.5);
            Boulder solid = Boulder.Create(new Vec2(c.Home.x, c.Top + (Fix)2), null);
            solid.Drop();
            PluginHost.Frames(40);
            // The boulder rests on solid sand before sudden death. Afterwards, ghostly sand lets
            // it fall more than 3 below the top, while the tile's home does not move.
            Assert.True(solid.body.position.y > c.Top);
            GameSessionHandler.SuddenDeathInProgress = true;
            PluginHost.Frames(40);
            Assert.True(DeepSim.SandIsGhost);
            Assert.True(solid.body.position.y < c.Top - (Fix)3);
            Assert.Equal(c.Home0, c.Home);
        }

        [Fact]
        public void InSuddenDeathShallowSandSinks()
        {
            Load("rocky_cove");
            DeepSim.Chunk c = DeepSim.Chunks[0];
            Vec2 start = c.Body.position;
            GameSessionHandler.SuddenDeathInProgress = true;
            PluginHost.Frames(120);
            Assert.False(DeepSim.SandIsGhost);
            // The drop is how far the tile's moving part has shifted its home from the start. If
            // Home0.y is -5 and HomePosition.y is -7, the drop is -2, and Home and Top must both
            // move down by 2.
            Fix drop = c.Av.HomePosition.y - c.Home0.y;
            Assert.Equal(c.Home0.y + drop, c.Home.y);
            Assert.Equal(c.Top0 + drop, c.Top);
            Assert.True(c.Body.position.y < start.y + drop + (Fix)0.1);
        }

        static FixTransform Ft(DeepSim.Mine m) => m.Go.GetComponent<FixTransform>();

        [Fact]
        public void MinesAreHeldBySpringAndChain()
        {
            Load("mine_field");
            DeepSim.Mine m = DeepSim.Mines[3];
            m.Body.position = m.Pos + V(30, 0);
            PluginHost.Frames(1);
            // One frame after the mine is pushed 30 away, the chain holds it at its reach from the
            // anchor, within 0.05. After 240 more frames the spring has brought it back within 0.5
            // of its rest position.
            Assert.True(Fix.Abs(Vec2.Magnitude(m.At - m.Anchor) - m.Reach) < (Fix)0.05);
            PluginHost.Frames(240);
            Assert.True(Vec2.Magnitude(m.At - m.Pos) < (Fix)0.5);
            Assert.Equal(DeepSim.MineState.Armed, m.State);
        }

        [Fact]
        public void MinesGoOffByRayRockItemBeamAndPlayerThroughTheGamesExplosion()
        {
            Load("mine_field");
            var mines = DeepSim.Mines;
            Assert.True(AquaWater.RayHitHook(Ft(mines[6])));
            Assert.Equal(DeepSim.MineState.Gone, mines[6].State);
            // Finds the blast by exact fixed-point equality, so the explosion must be placed
            // exactly at the mine.
            Explosion blast = Array.Find(Object.FindObjectsOfType<Explosion>(),
                e => e.GetComponent<FixTransform>().position == mines[6].At);
            Assert.Equal(DeepTuning.MineBlastScale, blast.GetComponent<IPhysicsCollider>().Scale);

            int rock = DeepSim.DebugRockMine;
            Rock(mines[10].At + V(0, 3), V(0, -15));
            Assert.True(Until(() => !mines[10].Live, 30));
            Assert.Equal(rock + 1, DeepSim.DebugRockMine);

            int item = DeepSim.DebugItemTriggers;
            // Uses the same ball on the item layer, moving sideways into the mine, which counts as
            // an item trigger.
            Rock(mines[9].At + V(-3, 0), V(8, 0), "item");
            Assert.True(Until(() => !mines[9].Live, 30));
            Assert.Equal(item + 1, DeepSim.DebugItemTriggers);

            Fire<Beam>(1, mines[0].At + V(-6, 0), V(1, 0));
            Assert.True(Until(() => !mines[0].Live, 60));
            // The firing player survives the mine their beam set off.
            Assert.True(P(1).IsAlive);

            // A player put 1.5 beside a mine sets it off within two frames and dies in the blast.
            Put(2, mines[7].At + V(1.5, 0));
            PluginHost.Frames(2);
            Assert.Equal(1, mines[7].Booms);
            Assert.False(P(2).IsAlive);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void AMineLightsItsNeighboursAndRisesAgainLater()
        {
            Load("mine_field");
            DeepSim.Mine m = DeepSim.Mines[3], left = DeepSim.Mines[2], right = DeepSim.Mines[4], far = DeepSim.Mines[0];
            int chained = DeepSim.DebugChainBooms;
            AquaWater.RayHitHook(Ft(m));
            // The ray sets the two neighbours' fuses at once. Within 60 frames each goes off once,
            // while mine 0, further away, stays armed.
            Assert.Equal(DeepSim.MineState.Fuse, left.State);
            Assert.Equal(DeepSim.MineState.Fuse, right.State);
            PluginHost.Frames(60);
            Assert.Equal(1, left.Booms);
            Assert.Equal(1, right.Booms);
            Assert.True(DeepSim.DebugChainBooms >= chained + 2);
            Assert.Equal(DeepSim.MineState.Armed, far.State);
            Assert.False(m.Go.activeSelf);
            // Counting from the hit, the mine is not yet armed at N minus 30 frames, where N is
            // respawn plus rise time in frames, but is armed by N plus 10. With N at 300, it is
            // still down at 270 and armed by 310.
            PluginHost.Frames((int)((float)(DeepTuning.MineRespawn + DeepTuning.MineRise) * 60) - 90);
            Assert.NotEqual(DeepSim.MineState.Armed, m.State);
            PluginHost.Frames(40);
            Assert.Equal(DeepSim.MineState.Armed, m.State);
            Assert.True(m.Go.activeSelf);
            PluginHost.Frames(2);
            Assert.Equal(m.Pos, m.At);
        }

        /// <summary>
        /// Mines take the multiplier's sign and not its size: -0.2 grows a mine by GrowBy and 0.2
        /// shrinks it by ShrinkBy.
        /// </summary>
        static ShootScaleChange ScaleGun(int id, double multiplier)
        {
            var gun = Slime(id).AddAbility<ShootScaleChange>();
            gun.ScaleChangerPrefab = new GameObject("ScaleChanger").AddComponent<ScaleChanger>();
            gun.ScaleChangerPrefab.multiplier = (Fix)multiplier;
            return gun;
        }

        [Fact]
        public void RayGunsGrowShrinkCloneAndPhaseMinesAndABlackHoleSwallowsOne()
        {
            Load("mine_field");
            var mines = DeepSim.Mines;
            DeepSim.Mine sized = mines[7], cloned = mines[8], phased = mines[9], eaten = mines[10];
            Fire(1, sized.At + V(-5, 0), V(1, 0), ScaleGun(1, -0.2));
            Assert.Equal(DeepTuning.GrowBy, sized.ScaleTo);
            PluginHost.Frames(30);
            Assert.Equal(DeepTuning.GrowBy, sized.Rr.Scale);
            Fire(1, sized.At + V(-6, 0), V(1, 0), ScaleGun(1, 0.2));
            // A second scale shot multiplies onto the first, so the target becomes GrowBy times
            // ShrinkBy.
            Assert.Equal(DeepTuning.GrowBy * DeepTuning.ShrinkBy, sized.ScaleTo);
            Assert.True(sized.Live);

            int count = mines.Count;
            Fire<ShootDuplicator>(1, cloned.At + V(5, 0), V(-1, 0));
            // Clones are added at the end of the mine list, each with its own object, free and
            // live, and the original is kept.
            Assert.Equal(count + DeepTuning.CloneCount, mines.Count);
            Assert.All(mines.GetRange(count, DeepTuning.CloneCount), c => Assert.True(c.Free && c.Live && c.Go != cloned.Go));
            Assert.True(cloned.Live);

            Fire<ShootQuantum>(1, phased.At + V(-5, 0), V(1, 0));
            Assert.Equal(DeepSim.MineState.Phased, phased.State);
            Assert.False(phased.Go.activeSelf);
            // A phased mine stays hidden for PhaseTime, plus a 5-frame margin, then comes back
            // armed and can be set off again.
            PluginHost.Frames((int)((float)DeepTuning.PhaseTime * 60) + 5);
            Assert.Equal(DeepSim.MineState.Armed, phased.State);
            Assert.True(phased.Go.activeSelf);
            Put(2, phased.At + V(1.5, 0));
            PluginHost.Frames(30);
            Assert.Equal(1, phased.Booms);

            BlackHole hole = BlackHole.Create(eaten.At + V(1.5, 0));
            Fix mass = hole.GetMass();
            PluginHost.Frames(2);
            Assert.Equal(1, eaten.Eats);
            Assert.Equal(DeepSim.MineState.Gone, eaten.State);
            // A black hole 1.5 away eats the mine within two frames and gains mass.
            Assert.True(hole.GetMass() > mass);
        }

        [Fact]
        public void ARayThatHitsSandIsUsedUp()
        {
            Load("mine_field");
            DeepSim.Chunk c = ChunkAt(-59.5);
            int sand = DeepSim.DebugRaySand;
            var gun = ScaleGun(1, 0.2);
            Stand(1, c.Platform, c.Home.x);
            P(1).MoveInput = V(0, -1);
            gun.OnEnterAbility();
            P(1).MoveInput = Vec2.zero;
            Assert.Equal(sand + 1, DeepSim.DebugRaySand);
            // A ray aimed straight down from a player standing on the tile hits the sand, counts
            // once, and leaves the tile's scale unchanged.
            Assert.Equal(Fix.One, c.Rr.Scale);
        }

        static AquaDebris.Piece Piece(AquaDebris.Kind kind) => AquaDebris.Pieces.Find(p => p.Kind == kind);

        /// <summary>
        /// Fires one phase gun straight down from 3 above the piece, the given number of times,
        /// then runs one frame.
        /// </summary>
        static void Ray(AquaDebris.Piece p, int shots)
        {
            var gun = Slime(1).AddAbility<ShootQuantum>();
            Vec2 at = p.Go.GetComponent<FixTransform>().position;
            for (int i = 0; i < shots; i++) Fire(1, at + V(0, 3), V(0, -1), gun);
            PluginHost.Frames(1);
        }

        [Fact]
        public void WreckWoodBreaksAfterEnoughDamage()
        {
            Load("ghost_ship");
            AquaDebris.Piece wood = AquaDebris.Pieces.Find(p => p.Kind == AquaDebris.Kind.Wood && p.Block.Y > 12);
            // The number of shots needed is MaxHp divided by RayDamage, rounded up. MaxHp 10 and
            // RayDamage 3 give 4: three leave the wood standing and the fourth breaks it.
            int shots = (int)Math.Ceiling((float)(wood.MaxHp / DebrisTuning.RayDamage));
            Ray(wood, shots - 1);
            // The first volley counts as a single hit, however many shots it holds.
            Assert.Equal(1, wood.Hits);
            Assert.False(wood.Broken);
            Assert.False(wood.Loose);
            Assert.True(wood.Go.activeSelf);
            Ray(wood, 1);
            Assert.True(wood.Broken);
            Assert.False(wood.Go.activeSelf);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void WhaleBonesComeLooseOnTheFirstHit()
        {
            Load("whale_fall");
            AquaDebris.Piece bone = Piece(AquaDebris.Kind.Bone);
            Assert.False(bone.Loose);
            Ray(bone, 1);
            Assert.True(bone.Loose);
            Assert.Equal(Fix.Zero, bone.Av.speed);
            Assert.False(bone.Broken);
            // Only the piece that was hit comes loose, and it starts at rest.
            Assert.Single(AquaDebris.Pieces.FindAll(p => p.Loose));
        }

        [Fact]
        public void SubRustDriftsAndNeverBreaks()
        {
            Load("sunken_sub");
            AquaDebris.Piece rust = Piece(AquaDebris.Kind.Drift);
            Assert.True(rust.Loose);
            Ray(rust, 20);
            Assert.False(rust.Broken);
            // Rays do no damage to drifting rust, and a 6 units per second push moves it more than
            // 2 units in 90 frames.
            Assert.Equal(rust.MaxHp, rust.Hp);
            var ft = rust.Go.GetComponent<FixTransform>();
            Vec2 home = ft.position;
            rust.Go.GetComponent<BoplBody>().velocity = V(6, 0);
            PluginHost.Frames(90);
            Assert.True(ft.position.x > home.x + (Fix)2);
        }

        [Fact]
        public void TheCityGateOpensDrainsTheWaterPullsAndSwallows()
        {
            Load("lost_city");
            Assert.True(CityGate.Active);
            Assert.Equal(GateState.Sealed, CityGate.State);
            // Each wait is the state's time converted to frames, so the gate must reach Omen and
            // then Drain within those limits.
            Assert.True(Until(() => CityGate.State == GateState.Omen, (int)((float)CityGateTuning.StartMax * 60)));
            Assert.True(Until(() => CityGate.State == GateState.Drain, (int)((float)CityGateTuning.OmenTime * 60) + 5));
            Assert.Equal(2, CityGate.ColumnsBroken);
            // The rush fades in at any frame rate.
            AudioSource rush = Assert.Single(Object.FindObjectsOfType<AudioSource>(), a => a.clip == DeepSounds.Rush && a.loop);
            float quiet = rush.volume;
            // Ten short frames of 1/250 second must already raise the volume.
            for (int i = 0; i < 10; i++) EngineLoop.Frame(1f / 250f);
            Assert.True(rush.volume > quiet);
            BoplBody item = Rock(V(30, 0), Vec2.zero, "item");
            Put(1, V(-20, 0));
            // Held at the door for 20 frames, player 2 survives, while player 1, put at -20, is
            // pulled more than 0.1 towards positive x.
            for (int i = 0; i < 20; i++) { Put(2, CityGateTuning.Door); PluginHost.Frames(1); }
            Assert.True(P(2).IsAlive);
            Assert.True(P(1).Position.x > (Fix)(-19.9));
            // Player 2 is put back at the door each frame until swallowed, within 60 frames, and
            // the item at 30 has been drawn below 29.
            Assert.True(Until(() => { if (P(2).IsAlive) Put(2, CityGateTuning.Door); return !P(2).IsAlive; }, 60));
            Assert.True(CityGate.LastSwallow > 0);
            Assert.True(item.position.x < (Fix)29);
            Assert.True(AquaWater.Surface < CityGateTuning.WaterStart);
            Assert.True(Until(() => CityGate.State == GateState.Dry, (int)((float)CityGateTuning.DrainTime * 60)));
            PluginHost.Frames(1);
            // Once the water is dry and a frame has run, both the mod's surface and the game's
            // water height sit at the abyss level.
            Assert.Equal(AquaWater.Abyss, AquaWater.Surface);
            Assert.Equal(AquaWater.Abyss, Constants.WATER_HEIGHT);
            Assert.Empty(EngineLoop.Errors);
        }
    }
}
