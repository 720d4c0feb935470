using System;
using BoplFixedMath;
using MiraVia.Maps.Aqua;
using MiraVia.Shared;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MiraVia.Tests
{
    [Collection("game")]
    public class DeepTests
    {
        static void Load(string id)
        {
            PluginHost.LoadMap(id);
            PluginHost.Frames(80);
        }

        static bool Until(Func<bool> done, int frames)
        {
            for (int i = 0; i < frames && !done(); i++) PluginHost.Frames(1);
            return done();
        }

        static Player P(int id) => PlayerHandler.Get().GetPlayer(id);

        static SlimeController Slime(int id) =>
            Array.Find(Object.FindObjectsOfType<SlimeController>(), s => s.playerNumber == id);

        static void Stand(int id, StickyRoundedRectangle ground, Fix x)
        {
            var rr = ground.GetComponent<DPhysicsRoundedRect>();
            var at = new Vec2(x, ground.GetComponent<FixTransform>().position.y + rr.CalcExtents().y + rr.radius + Slime(id).playerPhysics.radius);
            Slime(id).playerPhysics.AttachToGround(ground, at);
            P(id).Position = at;
        }

        static void Put(int id, Vec2 at)
        {
            Slime(id).playerPhysics.UnGround(false, false);
            Slime(id).body.position = at;
            P(id).Position = at;
        }

        // Fires a player's ability from `at` along `aim`, as the ability's own start does.
        static T Fire<T>(int id, Vec2 at, Vec2 aim, T ability = null) where T : AbilityMonoBehaviour
        {
            ability ??= Slime(id).AddAbility<T>();
            Put(id, at);
            P(id).MoveInput = aim;
            ability.OnEnterAbility();
            P(id).MoveInput = Vec2.zero;
            return ability;
        }

        // The game's rock: a heavy ball on the player layer.
        static BoplBody Rock(Vec2 at, Vec2 velocity)
        {
            var go = new GameObject("Rock") { layer = LayerMask.NameToLayer("Player") };
            go.SetActive(false);
            go.AddComponent<FixTransform>().position = at;
            var body = go.AddComponent<BoplBody>();
            go.AddComponent<DPhysicsCircle>().radius = (Fix)0.8;
            go.AddComponent<BounceBall>();
            go.SetActive(true);
            body.velocity = velocity;
            return body;
        }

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
            PluginHost.Frames((int)((float)DeepTuning.SandRefill * 60) + 30);
            Assert.Equal(DeepSim.SandState.Gone, c.State);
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
                Assert.Equal(i == DeepTuning.DigsToOpen - 1 ? 0 : i + 1, c.Digs);
                PluginHost.Frames(31);
            }
            Assert.NotEqual(DeepSim.SandState.Solid, c.State);
            Assert.Equal(Fix.One, c.Rr.Scale);
        }

        [Fact]
        public void PlayersWalkAcrossTileSeams()
        {
            Load("mine_field");
            DeepSim.Chunk a = ChunkAt(-59.5), b = DeepSim.Neighbour(a, 1);
            Stand(1, a.Platform, a.Home.x + a.HalfWidth - (Fix)0.5);
            P(1).MoveInput = V(1, 0);
            Assert.True(Until(() => P(1).Position.x > b.Home.x - b.HalfWidth + Fix.One, 20));
            P(1).MoveInput = Vec2.zero;
            Assert.Same(b.Platform, Slime(1).playerPhysics.getAttachedGround());
            // Along the top, the seam does not stop a move from one tile into the next.
            var from = new Vec2(a.Home.x + a.HalfWidth, a.Top + (Fix)0.5);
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
            Fix drop = c.Av.HomePosition.y - c.Home0.y;
            Assert.True(drop < -(Fix)0.5);
            Assert.Equal(c.Home0.y + drop, c.Home.y);
            Assert.Equal(c.Top0 + drop, c.Top);
            Assert.True(c.Body.position.y < start.y + drop + (Fix)0.1);
        }
    }
}
