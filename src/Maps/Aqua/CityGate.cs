using BoplFixedMath;
using UnityEngine;
using Possession = MiraVia.Abilities.Possession;
using MiraVia.Shared;

namespace MiraVia.Maps.Aqua
{
    // City's streets: a gate that, on a rolled chance, drains the map and
    // draws the players toward its door.
    internal static class CityGateTuning
    {
        public static readonly Fix Chance=(Fix)0.2;
        public static readonly Fix StartMin=(Fix)14;  // delay before the omen,
        public static readonly Fix StartMax=(Fix)34;  // drawn between these
        public static readonly Fix OmenTime=(Fix)13;  // warning before the drain
        public static readonly Fix DrainTime=(Fix)16; // seabed -> field level
        public static readonly Fix WaterStart=(Fix)42;

        public static readonly Vec2 Door=new Vec2((Fix)0,(Fix)(-10));

        public static readonly Fix PullItem=(Fix)0.5;
        public static readonly Fix PullReach=(Fix)90;

        public static readonly Fix PullNear=(Fix)24;
        public static readonly Fix PullMax=(Fix)2.0;    // cap on the player pull
        public static readonly Fix PullTear=(Fix)30;    // closer than this a grounded player is lifted
        public static readonly Fix MouthHalf=(Fix)3;    // the wall's opening works as a mouth
        public static readonly Fix MouthBottom=(Fix)(-17.6);
        public static readonly Fix MouthTop=(Fix)(-4.4);
        public static readonly Fix MouthGrace=(Fix)0.8; // drain time before the mouth kills
    }

    internal static class CityGate
    {
        private static bool rolled;
        private static bool fires;
        private static Fix wait;
        public static bool AlwaysOpen; // offline only

        public static bool Active { get; private set; }
        public static GateState State { get; private set; }
        public static Fix T { get; private set; }
        public static Fix Surface { get; private set; }

        internal static int ColumnsBroken;
        internal static bool DebugNoPull;
        internal static int DebugOpened, DebugPullTicks, DebugSwallowed;
        // Set once the chance has been drawn, whether or not the gate fires.
        internal static bool DebugRolled;
        // -1: roll normally. >=0: fire after that many seconds.
        internal static float DebugStartIn = -1f;

        // Simulation tick of the last swallow, -1 if none.
        internal static int LastSwallow = -1;

        public static bool Dry { get { return Active&&State==GateState.Dry; } }
        public static bool Draining { get { return Active&&State==GateState.Drain; } }

        public static bool HoldsSurface
        { get { return Active&&(State==GateState.Drain||State==GateState.Dry); } }

        public static void Clear()
        {
            Active=false; State=GateState.Sealed; T=Fix.Zero;
            rolled=false; fires=false; wait=Fix.Zero; ColumnsBroken=0; LastSwallow=-1;
        }

        public static void Setup(AquaMapDef map)
        {
            Clear();
            // Only deep City-themed maps get a gate; with no map the gate is inactive and Surface
            // is zero.
            Active=map!=null&&map.Deep&&map.Theme==DeepTheme.City;
            Surface=map!=null?(Fix)map.Surface:Fix.Zero;
        }

        // Pulls every living combatant toward the door: PullNear/(dist+4),
        // capped at PullMax, ramping in over the drain.
        private static void PullPlayers()
        {
            // Full strength until the last three seconds of the drain, then falling to 0.2 at
            // T=DrainTime: T=14.5 gives 1.5/3+0.2=0.7.
            var ramp=Fix.Min(Fix.One,(CityGateTuning.DrainTime-T)/(Fix)3+(Fix)0.2);
            foreach(var p in Possession.ShadowClones.Combatants())
            {
                if(p==null||!p.IsAlive||p.Position==Vec2.zero) continue;

                var s=PlayerKill.SlimeOf(p);
                if(s==null||s.IsDestroyed) continue;

                // Into the mouth and the round is over.
                if(T>=CityGateTuning.MouthGrace&&InMouth(p.Position))
                { Swallow(p,s); continue; }

                var to=CityGateTuning.Door-p.Position;
                var dist=Vec2.Magnitude(to); if(dist<(Fix)0.2) continue;

                // Strength is PullNear/(dist+4): 24/(20+4)=1 at distance 20, and from distance 8
                // inward it sits at the PullMax cap of 2.
                var pull=to/dist*(Fix.Min(CityGateTuning.PullMax,
                                  CityGateTuning.PullNear/(dist+(Fix)4))*ramp);

                var form=PlayerKill.ActiveForm(s);
                if(form!=null)
                {
                    // Possession clones: only their BoplBody is simulated;
                    // the SlimeController under them does not move them at all.
                    var b=form.GetComponent<BoplBody>();
                    // Continue here so a clone does not also receive the slime's pull below.
                    if(b!=null) b.velocity+=pull;
                    continue;
                }

                if(!s.gameObject.activeInHierarchy||s.body==null) continue;

                // Close to the mouth a grounded player is lifted off the floor
                // so the pull is not lost against it.
                if(dist<CityGateTuning.PullTear&&s.playerPhysics!=null
                   &&s.playerPhysics.IsGrounded())
                    s.playerPhysics.UnGround(true,true);

                s.body.externalVelocity+=pull;
                DebugPullTicks++;
            }
        }

        // Player position is the rigidbody's centre.
        private static bool InMouth(Vec2 at)
        {
            // Strict bounds: a box 6 wide from y=-17.6 to y=-4.4, with its edges counted as
            // outside.
            return Fix.Abs(at.x)<CityGateTuning.MouthHalf
                   &&at.y>CityGateTuning.MouthBottom
                   &&at.y<CityGateTuning.MouthTop;
        }

        // Kills through the active PlayerCollision as an environmental death;
        // without one, the clone's form carries it.
        private static void Swallow(Player p,SlimeController s)
        {
            DebugSwallowed++;
            LastSwallow=Updater.SimulationTicks;
            var pc=s.GetActivePlayerCollision();
            // Return after this kill so the fallback below cannot kill the same player again.
            if(pc!=null&&!pc.IsDestroyed)
            { pc.killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID,true,true,CauseOfDeath.Exploded); return; }
            if(PlayerKill.CanKillNow(s))
                PlayerKill.Kill(s,p,Constants.ENVIRONMENTAL_PLAYER_ID,true);
        }

        // The two columns either side of the door: ruins style, at least 3 high, x=±6.
        // The builder's index order is the placement order.
        private static void BreakColumns()
        {
            var map=AquaMaps.Current; var list=AquaBuilder.Blocks;
            if(map==null) return;
            // Map definitions and built blocks share an index, so the loop stops at the shorter of
            // the two.
            for(var i=0;i<list.Count&&i<map.Blocks.Length;i++)
            {
                var d=map.Blocks[i];
                if(d.Style!=AquaStyle.Ruins
                   ||Mathf.Abs(Mathf.Abs(d.X)-6)>0.1f||d.H<3) continue;
                // Columns already destroyed are skipped, so ColumnsBroken counts only the ones
                // this call removes.
                if(list[i]==null||list[i].IsDestroyed) continue;
                ColumnsBroken++;
                Updater.DestroyFix(list[i].gameObject);
            }
        }

        // The pull for a point below the surface while draining; zero outside
        // 1..PullReach from the door.
        public static Vec2 Pull(Vec2 at,Fix strength)
        {
            if(!Draining||at.y>=Surface) return Vec2.zero;
            var to=CityGateTuning.Door-at;
            var d=Vec2.Magnitude(to);
            if(d<Fix.One||d>CityGateTuning.PullReach) return Vec2.zero;
            // Falls off linearly with distance but never below 0.2: at d=45 the factor is 0.5, at
            // d=80 it is 0.2 rather than 0.11.
            return to/d*(strength*Fix.Clamp(Fix.One-d/CityGateTuning.PullReach,(Fix)0.2,Fix.One));
        }

        public static void Tick(Fix step)
        {
            // A zero or negative step does nothing, so the chance is only rolled on the first real
            // tick of an active gate.
            if(!Active||step<=Fix.Zero) return;

            if(!rolled)
            {
                rolled=true; DebugRolled=true;
                // Both the chance and the delay are drawn on every roll, so the number of random
                // draws is the same whether or not the gate fires.
                var r=Updater.RandomFix(Fix.Zero,Fix.One);
                wait=Updater.RandomFix(CityGateTuning.StartMin,CityGateTuning.StartMax);
                fires=r<CityGateTuning.Chance||(AlwaysOpen&&!GameLobby.isOnlineGame);
                if(DebugStartIn>=0)
                { fires=true; wait=(Fix)DebugStartIn; DebugStartIn=-1f; }
            }

            switch(State)
            {
            case GateState.Sealed:
                // The countdown stops while the gate is not going to fire and during sudden death,
                // so the gate stays sealed.
                if(!fires||GameSessionHandler.SuddenDeathInProgress) return;
                wait-=step;
                if(wait<=Fix.Zero)
                {
                    State=GateState.Omen; T=Fix.Zero;
                }
                break;

            case GateState.Omen:
                T+=step;
                if(T>=CityGateTuning.OmenTime)
                {
                    // Each drain starts the water from WaterStart, whatever the map's own surface
                    // was.
                    State=GateState.Drain; T=Fix.Zero; Surface=CityGateTuning.WaterStart;
                    DebugOpened++;
                    BreakColumns();
                }
                break;

            case GateState.Drain:
                T+=step;
                if(!DebugNoPull) PullPlayers();
                var a=Fix.Min(T/CityGateTuning.DrainTime,Fix.One);
                // Ease-out: a=0.5 already gives 0.75 of the drop, so the water falls fastest at
                // the start.
                var ease=Fix.One-(Fix.One-a)*(Fix.One-a);
                Surface=CityGateTuning.WaterStart+
                        (AquaWater.Abyss-CityGateTuning.WaterStart)*ease;
                if(a>=Fix.One)
                {
                    State=GateState.Dry; T=Fix.Zero;
                    Surface=AquaWater.Abyss;
                }
                break;

            case GateState.Dry:
                T+=step;
                break;
            }
        }
    }
}
