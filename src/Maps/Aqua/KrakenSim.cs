/*
 * Simulates, in fixed-point math, a tentacled sea creature whose arms idle, pick players or loose
 * physics items in front of them, grab them, and then either drag a player to the mouth to kill it
 * or throw an item at the nearest player. Setup builds one arm per Layout row around a mouth point
 * from the map, while SummonArm builds a single lone arm that can later be sent fleeing.
 * Everything advances through Tick, which runs timers, drifts the body toward players, checks
 * explosions for stuns and then steps each arm's state machine (Rest or Stunned, Idle, Coil,
 * Reach, Hold, Act, Retract). Arms share static bookkeeping: claimed bodies, grace timers and
 * three parallel lists for recently thrown bodies. Free is the one exit that releases prey and
 * undoes what a grab changed, and Clear resets all shared state.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using CancerBeam = MiraVia.Abilities.CancerBeam;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    internal static class KrakenSim
    {
        /// <summary>
        /// All live arms; Setup fills it with one arm per Layout row, SummonArm adds one, and Clear
        /// empties it.
        /// </summary>
        public static readonly List<KrakenSim.Arm> Arms = new List<KrakenSim.Arm>();
        /// <summary>
        /// Current centre of the body; Shift moves it each step, and the point players are dragged
        /// to is derived from it.
        /// </summary>
        public static Vec2 Mouth;
        /// <summary>
        /// Seconds of simulated time, driving the idle sway; FindPrey ignores everything until Age
        /// reaches KrakenTuning.FirstDelay.
        /// </summary>
        public static Fix Age;
        /// <summary>
        /// Tick does nothing while this is false.
        /// </summary>
        public static bool Active { get; private set; }
        /// <summary>
        /// Set only by SummonArm; switches IdleTip to the lone sway, skips Shift and widens item
        /// grab range.
        /// </summary>
        public static bool Lone { get; private set; }

        /// <summary>
        /// Does nothing if a simulation is already running. Age is set one second past FirstDelay
        /// so the new arm can hunt on its first Idle step.
        /// </summary>
        internal static void SummonArm(Vec2 root)
        {
            if (Active) return;
            InitLayers();
            Active = true;
            Lone = true;
            loneFleeing = false;
            Age = KrakenTuning.FirstDelay + Fix.One;
            // The mouth sits LoneMouth below the root; Shift is skipped in lone mode, so home is
            // not used to drift the body here.
            Mouth = root - new Vec2(Fix.Zero, LoneMouth);
            home = Mouth;
            // Index 3 also sets the rest stagger: after a normal Rest the arm waits
            // KrakenTuning.Rest plus 0.3 seconds.
            KrakenSim.Arm arm = new KrakenSim.Arm
            {
                Index = 3,
                Root = root,
                Out = Vec2.up,
                Length = LoneLength,
                Phase = (Fix)1.37,
                State = KrakenSim.State.Idle,
                Tip = root + new Vec2(Fix.Zero, (Fix)2)
            };
            Arms.Add(arm);
        }

        /// <summary>
        /// Has no effect outside lone mode. With now false the arm is left to retreat through
        /// TickFleeing, which clears everything once the tip is home.
        /// </summary>
        internal static void EndLone(bool now)
        {
            if (!Lone) return;
            if (!now)
            {
                loneFleeing = true;
                return;
            }
            Clear();
        }

        /// <summary>
        /// Each arm drops its prey and pulls its tip toward a point 1.5 below the root at speed 20.
        /// Once the tip is within the square root of 3 (about 1.73) of the root, the whole
        /// simulation is cleared.
        /// </summary>
        private static void TickFleeing(Fix dt)
        {
            foreach (KrakenSim.Arm a in Arms)
            {
                if (a.Prey != KrakenSim.Prey.None) Free(a);
                MoveTip(a, a.Root - new Vec2(Fix.Zero, (Fix)1.5f), (Fix)20, dt);
                // Returning right after Clear is required: Clear empties Arms while this foreach
                // is still enumerating it, and continuing would make the enumerator throw.
                if (Vec2.SqrMagnitude(a.Tip - a.Root) < (Fix)3L) { Clear(); return; }
            }
        }

        /// <summary>
        /// Frees every arm before dropping it, so held players are released from their lock and
        /// held items get their colliders back. Mouth, home, the cached layers and the Debug
        /// counters are not reset here.
        /// </summary>
        public static void Clear()
        {
            foreach (KrakenSim.Arm a in Arms) Free(a);
            Lone = false;
            loneFleeing = false;
            Arms.Clear();
            claimed.Clear();
            cooldownBodies.Clear();
            cooldownTimes.Clear();
            seenBlasts.Clear();
            graceIds.Clear();
            graceLeft.Clear();
            thrownIds.Clear();
            Active = false;
            Age = Fix.Zero;
        }

        /// <summary>
        /// Always clears first, so calling it with a null map or one without a kraken leaves the
        /// simulation inactive and empty. Each Layout row gives an arm's x and y offset from the
        /// mouth, outward angle in degrees and length. For row 3 that is root Mouth + (-0.6, 1.7),
        /// an angle of 101 degrees and length 18.
        /// </summary>
        public static void Setup(AquaMapDef map)
        {
            KrakenSim.Clear();
            if (map == null || !map.HasKraken) return;
            KrakenSim.InitLayers();
            KrakenSim.Active = true;
            KrakenSim.Mouth = new Vec2((Fix)map.KrakenX, (Fix)map.KrakenY);
            KrakenSim.home = KrakenSim.Mouth;
            for (int i = 0; i < KrakenSim.Layout.GetLength(0); i++)
            {
                // Degrees to radians.
                Fix angle = (Fix)KrakenSim.Layout[i, 2] * Fix.Pi / (Fix)180;
                // Phase i*1.37 keeps neighbouring arms out of step. RestFor FirstDelay + 0.15*i
                // wakes arms in turn: arm 3 leaves Rest at FirstDelay + 0.45.
                KrakenSim.Arm a = new KrakenSim.Arm
                {
                    Index = i,
                    Root = KrakenSim.Mouth + new Vec2((Fix)KrakenSim.Layout[i, 0], (Fix)KrakenSim.Layout[i, 1]),
                    Out = new Vec2(Fix.Cos(angle), Fix.Sin(angle)),
                    Length = (Fix)KrakenSim.Layout[i, 3],
                    Phase = (Fix)i * (Fix)1.37,
                    State = KrakenSim.State.Rest,
                    RestFor = KrakenTuning.FirstDelay + (Fix)i * (Fix)0.15
                };
                // Starting at the idle pose means the first MoveTip has nothing to catch up on.
                a.Tip = KrakenSim.IdleTip(a);
                KrakenSim.Arms.Add(a);
            }
        }

        /// <summary>
        /// item stays -1 until the first lookup, so the four layer numbers are resolved once and
        /// then kept, because Clear does not reset them.
        /// </summary>
        private static void InitLayers()
        {
            if (KrakenSim.item != -1) return;
            KrakenSim.item = LayerMask.NameToLayer("item");
            KrakenSim.projectile = LayerMask.NameToLayer("Projectile");
            KrakenSim.spell = LayerMask.NameToLayer("spell");
            KrakenSim.blast = LayerMask.NameToLayer("Explosion");
        }

        /// <summary>
        /// True only once the grab has landed (Hold or Act); during Coil and Reach Prey is already
        /// Player but this still returns false.
        /// </summary>
        public static bool Holding(int playerId)
        {
            foreach (KrakenSim.Arm a in KrakenSim.Arms)
            {
                if (a.Prey == KrakenSim.Prey.Player && a.Player == playerId &&
                    (a.State == KrakenSim.State.Hold || a.State == KrakenSim.State.Act))
                {
                    return true;
                }
            }
            return false;
        }

        // Writhe, not parade: a few overtones of the age so the arms read
        // organic instead of marching in lockstep.
        internal static Vec2 IdleTip(KrakenSim.Arm a)
        {
            // The lone arm ignores Out and Length here: it sways around a point 6.5 above the
            // root, up to 5 to each side at 1.3 rad/s and 1.5 up or down at 2.21 rad/s. MoveTip
            // later clamps the result to the arm's length.
            if (KrakenSim.Lone)
            {
                Fix lw = KrakenSim.Age * (Fix)1.3;
                return a.Root + new Vec2(Fix.Sin(lw) * (Fix)5L, (Fix)6.5f + Fix.Sin(lw * (Fix)1.7) * (Fix)1.5f);
            }
            // The three sine terms bound the angle offset to 0.34 + 0.11 + 0.22 = 0.67 rad either
            // way. The slow turn term also feeds the length, so bending and stretching drift
            // together.
            Fix w = KrakenSim.Age * (Fix)0.55 + a.Phase;
            Fix turn = Fix.Sin(KrakenSim.Age * (Fix)0.21 + a.Phase * (Fix)0.7);
            Fix angle = Fix.Sin(w) * (Fix)0.34 + Fix.Sin(w * (Fix)2.3 + a.Phase) * (Fix)0.11 + turn * (Fix)0.22;
            // Combines the outward direction with the angle offset through complex multiplication.
            Vec2 dir = Vec2.ComplexMul(a.Out, new Vec2(angle));
            // The length factor ranges from 0.56 - 0.1 - 0.12 = 0.34 to 0.78, so an 18-long arm
            // idles between about 6.1 and 14.0 from its root.
            Fix len = a.Length * ((Fix)0.56 + (Fix)0.1 * Fix.Sin(w * (Fix)1.7) + (Fix)0.12 * turn);
            return a.Root + dir * len;
        }

        /// <summary>
        /// Order matters: cooldowns and grace expire first, the body shifts, and blasts are checked
        /// before any arm acts, so an arm stunned this step does not also run its old state.
        /// </summary>
        public static void Tick(Fix step)
        {
            if (!KrakenSim.Active) return;
            // Cooldowns are ticked even on a pin-only step.
            KrakenSim.TickCooldowns(step);
            // A step of zero or less only re-pins held prey to the tips, without advancing time,
            // timers or states.
            bool pinOnly = step <= Fix.Zero;
            if (!pinOnly)
            {
                KrakenSim.Age += step;
                KrakenSim.TickGrace(step);
                if (!KrakenSim.Lone) KrakenSim.Shift(step);
                KrakenSim.CheckBlasts();
                // While fleeing, the retreat replaces the whole arm state machine.
                if (loneFleeing) { KrakenSim.TickFleeing(step); return; }
            }
            foreach (KrakenSim.Arm a in KrakenSim.Arms)
            {
                if (pinOnly)
                {
                    KrakenSim.Pin(a);
                    continue;
                }
                // T is time spent in the current state; Set puts it back to zero on every change.
                a.T += step;
                KrakenSim.TickArm(a, step);
            }
        }

        private static void TickArm(KrakenSim.Arm a, Fix dt)
        {
            // Each case either moves the tip or hands off to the state's own method. Rest and
            // Stunned are one branch: both go to Idle once T reaches RestFor, and a stunned arm
            // drifts slower (speed 4 instead of 7).
            switch (a.State)
            {
                case KrakenSim.State.Rest:
                case KrakenSim.State.Stunned:
                {
                    KrakenSim.MoveTip(a, KrakenSim.IdleTip(a), a.State == KrakenSim.State.Stunned ? (Fix)4 : (Fix)7, dt);
                    if (a.T >= a.RestFor)
                    {
                        KrakenSim.Set(a, KrakenSim.State.Idle);
                    }
                    return;
                }
                case KrakenSim.State.Idle:
                    KrakenSim.MoveTip(a, KrakenSim.IdleTip(a), (Fix)8, dt);
                    // Idle is the only state that looks for new prey.
                    KrakenSim.FindPrey(a);
                    return;
                case KrakenSim.State.Coil:
                    KrakenSim.CoilUp(a, dt);
                    return;
                case KrakenSim.State.Reach:
                    KrakenSim.Reach(a, dt);
                    return;
                case KrakenSim.State.Hold:
                    KrakenSim.Hold(a, dt);
                    return;
                case KrakenSim.State.Act:
                    KrakenSim.Act(a, dt);
                    return;
                case KrakenSim.State.Retract:
                {
                    KrakenSim.MoveTip(a, KrakenSim.IdleTip(a), (Fix)14, dt);
                    // Retract lasts a fixed 0.4 seconds whether or not the tip has reached its
                    // idle pose.
                    if (a.T >= (Fix)0.4) KrakenSim.Rest(a, KrakenTuning.Rest);
                    return;
                }
                default:
                    return;
            }
        }

        // The whole body drifts toward the nearest player within a range.
        // Every arm root slides with it; tips that reach or hold stay put.
        private static void Shift(Fix dt)
        {
            // Picks the player with the smallest horizontal distance to the current mouth. Null,
            // dead or exactly-at-origin players are skipped; with none left, lead stays home.x and
            // the body drifts back home.
            Fix best = Fix.MaxValue;
            Fix lead = KrakenSim.home.x;
            foreach (Player player in PlayerHandler.Get().PlayerList())
            {
                if (player == null || !player.IsAlive || player.Position == Vec2.zero) continue;
                Fix d = Fix.Abs(player.Position.x - KrakenSim.Mouth.x);
                if (d >= best) continue;
                best = d;
                lead = player.Position.x;
            }
            Fix limit = KrakenTuning.ShiftRange;
            // Target x is home plus 40% of the way toward the lead, clamped to ShiftRange either
            // side. With home.x 0, lead 10 and ShiftRange 3, 4 is clamped to 3. Y bobs 0.5 around
            // home at 0.4 rad/s. The result is the offset from the current mouth.
            Vec2 target = new Vec2(Fix.Clamp(KrakenSim.home.x + (lead - KrakenSim.home.x) * (Fix)0.4, KrakenSim.home.x - limit, KrakenSim.home.x + limit), KrakenSim.home.y + (Fix)0.5f * Fix.Sin(KrakenSim.Age * (Fix)0.4)) - KrakenSim.Mouth;
            Fix gap = Vec2.Magnitude(target);
            Fix max = KrakenTuning.ShiftSpeed * dt;
            // Limits the move to ShiftSpeed*dt and snaps when close; the 0.0001 floor avoids
            // dividing by a near-zero gap.
            Vec2 move = gap <= max || gap < (Fix)0.0001 ? target : target / gap * max;
            KrakenSim.Mouth += move;
            // Records the largest horizontal drift from home seen so far.
            KrakenSim.DebugMaxShift = Mathf.Max(KrakenSim.DebugMaxShift, (float)Fix.Abs(KrakenSim.Mouth.x - KrakenSim.home.x));
            foreach (KrakenSim.Arm a in KrakenSim.Arms)
            {
                a.Root += move;
                // Tips that are reaching or holding keep their world position, because they follow
                // prey rather than the body.
                if (a.State != KrakenSim.State.Hold && a.State != KrakenSim.State.Act && a.State != KrakenSim.State.Reach)
                {
                    a.Tip += move;
                }
            }
        }

        /// <summary>
        /// A graced player is skipped by FindPrey and makes Coil and Reach give up on them.
        /// </summary>
        public static bool Graced(int playerId)
        {
            return KrakenSim.graceIds.Contains(playerId);
        }

        /// <summary>
        /// graceIds and graceLeft are parallel lists. A player already present has their timer
        /// refreshed to EscapeGrace instead of getting a second entry.
        /// </summary>
        private static void Grace(int playerId)
        {
            int i = KrakenSim.graceIds.IndexOf(playerId);
            if (i >= 0)
            {
                KrakenSim.graceLeft[i] = KrakenTuning.EscapeGrace;
                return;
            }
            KrakenSim.graceIds.Add(playerId);
            KrakenSim.graceLeft.Add(KrakenTuning.EscapeGrace);
        }

        private static void TickGrace(Fix dt)
        {
            // Walking backwards keeps RemoveAt from skipping the entry that slides into the
            // removed slot.
            for (int i = KrakenSim.graceIds.Count - 1; i >= 0; i--)
            {
                KrakenSim.graceLeft[i] -= dt;
                if (KrakenSim.graceLeft[i] <= Fix.Zero)
                {
                    KrakenSim.graceIds.RemoveAt(i);
                    KrakenSim.graceLeft.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// True for the physics parent instance id of a body thrown less than ThrowFree ago, and
        /// false whenever the simulation is inactive.
        /// </summary>
        public static bool FreshThrow(int instanceId)
        {
            return KrakenSim.Active && KrakenSim.thrownIds.Contains(instanceId);
        }

        /// <summary>
        /// Every state change goes through here, so all time-based exits measure from the moment
        /// the state was entered.
        /// </summary>
        private static void Set(KrakenSim.Arm a, KrakenSim.State s)
        {
            a.State = s;
            a.T = Fix.Zero;
        }

        private static void Rest(KrakenSim.Arm a, Fix time)
        {
            KrakenSim.Set(a, KrakenSim.State.Rest);
            // Staggered by index: with time 2, arm 5 rests 2.5 seconds.
            a.RestFor = time + (Fix)a.Index * (Fix)0.1;
        }

        private static void Retract(KrakenSim.Arm a)
        {
            // Frees first, so the prey is released before the tip starts pulling back.
            KrakenSim.Free(a);
            KrakenSim.Set(a, KrakenSim.State.Retract);
        }

        /// <summary>
        /// Moves the tip at most speed*dt toward the target and snaps onto it when closer, then
        /// clamps it to Length from the root. With root (0,0), Length 10, tip (0,0), target (20,0)
        /// and speed*dt 100, the tip snaps to (20,0) and is clamped to (10,0).
        /// </summary>
        private static void MoveTip(KrakenSim.Arm a, Vec2 to, Fix speed, Fix dt)
        {
            Vec2 delta = to - a.Tip;
            Fix gap = Vec2.Magnitude(delta);
            Fix max = speed * dt;
            a.Tip = gap <= max || gap < (Fix)0.0001 ? to : a.Tip + delta / gap * max;
            Vec2 reach = a.Tip - a.Root;
            Fix len = Vec2.Magnitude(reach);
            if (len > a.Length)
            {
                a.Tip = a.Root + reach / len * a.Length;
            }
        }

        /// <summary>
        /// Counts arms whose prey is a player in any state from Coil onward; FindPrey stops
        /// choosing players once three are taken.
        /// </summary>
        private static int PlayerArms()
        {
            int n = 0;
            foreach (KrakenSim.Arm a in KrakenSim.Arms)
            {
                if (a.Prey == KrakenSim.Prey.Player) n++;
            }
            return n;
        }

        /// <summary>
        /// Keeps two arms from going after the same player.
        /// </summary>
        private static bool Targeted(int playerId)
        {
            foreach (KrakenSim.Arm a in KrakenSim.Arms)
            {
                if (a.Prey == KrakenSim.Prey.Player && a.Player == playerId) return true;
            }
            return false;
        }

        // Forward cone off the arm: in front, or hugging the flank (-0.3 dot).
        private static bool InFront(KrakenSim.Arm a, Vec2 at, Fix reach, out Fix d2)
        {
            Vec2 to = at - a.Root;
            d2 = Vec2.SqrMagnitude(to);
            if (d2 > reach * reach) return false;
            Fix dist = Fix.Sqrt(d2);
            return dist < (Fix)1.5f || Vec2.Dot(to, a.Out) > -(Fix)0.3 * dist;
        }

        /// <summary>
        /// Players and items compete on squared distance from the root. A player's score is
        /// multiplied by 0.7, so a player beats an item that is up to about 1.2 times closer. A
        /// player goes to Coil first; an item is claimed and goes straight to Reach.
        /// </summary>
        private static void FindPrey(KrakenSim.Arm a)
        {
            if (KrakenSim.Age < KrakenTuning.FirstDelay) return;
            Fix best = Fix.MaxValue;
            Player foundPlayer = null;
            BoplBody foundBody = null;
            // At most three arms may hold player prey at once.
            if (!KrakenSim.DebugIgnorePlayers && PlayerArms() < 3)
            {
                foreach (Player player in PlayerHandler.Get().PlayerList())
                {
                    if (player == null || !player.IsAlive || player.Position == Vec2.zero) continue;
                    if (KrakenSim.Targeted(player.Id) || CancerBeam.PlayerLocks.Locked(player.Id) || KrakenSim.Graced(player.Id)) continue;
                    SlimeController slime = PlayerKill.SlimeOf(player);
                    // Only a live slime that is active in the scene and has a body can be chosen.
                    if (slime == null || slime.IsDestroyed || !slime.gameObject.activeInHierarchy || slime.body == null) continue;
                    Fix d2;
                    if (!KrakenSim.InFront(a, slime.body.position, a.Length * (Fix)0.95, out d2)) continue;
                    // Weighting that favours players over items.
                    d2 *= (Fix)0.7;
                    if (d2 >= best) continue;
                    best = d2;
                    foundPlayer = player;
                }
            }
            if (!KrakenSim.DebugIgnoreItems)
            {
                DetPhysics physics = DetPhysics.Get();
                if (physics != null)
                {
                    for (int i = 0; i < physics.circles.Length; i++)
                    {
                        // Both circle and box colliders are scanned; Consider decides what is
                        // acceptable.
                        KrakenSim.Consider(physics.circles.colliders[i].layer, physics.circles.physicsParents[i].fixTrans, a, ref best, ref foundBody, ref foundPlayer);
                    }
                    for (int i = 0; i < physics.boxes.Length; i++)
                    {
                        KrakenSim.Consider(physics.boxes.colliders[i].layer, physics.boxes.physicsParents[i].fixTrans, a, ref best, ref foundBody, ref foundPlayer);
                    }
                }
            }
            if (foundPlayer != null)
            {
                a.Prey = KrakenSim.Prey.Player;
                a.Player = foundPlayer.Id;
                a.Aim = foundPlayer.Position;
                KrakenSim.Set(a, KrakenSim.State.Coil);
                return;
            }
            if (foundBody != null)
            {
                a.Prey = KrakenSim.Prey.Item;
                a.Body = foundBody;
                // Claiming keeps other arms from choosing the same body until Free removes it.
                KrakenSim.claimed.Add(foundBody);
                KrakenSim.Set(a, KrakenSim.State.Reach);
            }
        }

        /// <summary>
        /// Accepts only bodies on the item, projectile or spell layer. The cheap position test runs
        /// before any component lookups. A winning item clears bestPlayer, so it overrides a player
        /// found earlier.
        /// </summary>
        private static void Consider(int layer, FixTransform ft, KrakenSim.Arm a, ref Fix best, ref BoplBody bestBody, ref Player bestPlayer)
        {
            if (layer != KrakenSim.item && layer != KrakenSim.projectile && layer != KrakenSim.spell) return;
            if (ft == null || ft.IsDestroyed || !ft.gameObject.activeInHierarchy) return;
            Fix d2;
            if (!KrakenSim.InFront(a, ft.position, a.Length * (Fix)0.9, out d2) || d2 >= best) return;
            BoplBody body = ft.GetComponent<BoplBody>();
            if (body == null || body.IsDestroyed || !body.HasBeenInitialized) return;
            // Skips bodies another arm has claimed and bodies this creature threw within
            // ThrowFree.
            if (KrakenSim.claimed.Contains(body) || KrakenSim.cooldownBodies.Contains(body)) return;
            if (body.IsBeingHeld() && body.magnetGunHolder != null) return;
            Arrow arrow = ft.GetComponent<Arrow>();
            // hasLanded is a private Arrow field read through the Harmony field reference.
            if (arrow != null && KrakenSim.landedRef(arrow)) return;
            best = d2;
            bestBody = body;
            bestPlayer = null;
        }

        /// <summary>
        /// Returns the prey position with ok true, or the zero vector with ok false when the prey
        /// is gone.
        /// </summary>
        private static Vec2 PreyPos(KrakenSim.Arm a, out bool ok)
        {
            ok = false;
            if (a.Prey == KrakenSim.Prey.Player)
            {
                Player player = PlayerHandler.Get().GetPlayer(a.Player);
                // After a grab the stored slime is preferred while it exists; before that it is
                // looked up from the player. Being active in the scene is only required when no
                // slime has been stored yet.
                SlimeController slime = a.Slime != null && !a.Slime.IsDestroyed ? a.Slime : (player != null ? PlayerKill.SlimeOf(player) : null);
                if (player == null || !player.IsAlive || slime == null || slime.IsDestroyed || slime.body == null || (a.Slime == null && !slime.gameObject.activeInHierarchy)) return Vec2.zero;
                ok = true;
                return slime.body.position;
            }
            if (a.Body == null || a.Body.IsDestroyed || !a.Body.gameObject.activeInHierarchy) return Vec2.zero;
            ok = true;
            return a.Body.position;
        }

        /// <summary>
        /// Only player prey reaches Coil. The tip winds back to 1.5 behind the root, away from the
        /// prey, and 3.5 up, then switches to Reach after KrakenTuning.Coil seconds.
        /// </summary>
        private static void CoilUp(KrakenSim.Arm a, Fix dt)
        {
            bool ok;
            Vec2 prey = KrakenSim.PreyPos(a, out ok);
            if (!ok || CancerBeam.PlayerLocks.Locked(a.Player) || KrakenSim.Graced(a.Player))
            {
                KrakenSim.Retract(a);
                return;
            }
            // Keeping Aim on the prey means Reach starts chasing from where the prey is now.
            a.Aim = prey;
            Vec2 coil = a.Root + Vec2.NormalizedSafe(a.Root - prey) * (Fix)1.5f + new Vec2(Fix.Zero, (Fix)3.5f);
            KrakenSim.MoveTip(a, coil, (Fix)22, dt);
            if (a.T >= KrakenTuning.Coil)
            {
                KrakenSim.Set(a, KrakenSim.State.Reach);
            }
        }

        /// <summary>
        /// Gives up, counting a miss, if the prey is lost, the reach has taken longer than
        /// ReachMax, the prey is farther than 1.08 Length from the root, or a player became locked
        /// or graced.
        /// </summary>
        private static void Reach(KrakenSim.Arm a, Fix dt)
        {
            bool ok;
            Vec2 prey = KrakenSim.PreyPos(a, out ok);
            Fix max = a.Length * (Fix)1.08;
            bool player = a.Prey == KrakenSim.Prey.Player;
            if (!ok || a.T > KrakenTuning.ReachMax || Vec2.SqrMagnitude(prey - a.Root) > max * max ||
                (player && (CancerBeam.PlayerLocks.Locked(a.Player) || KrakenSim.Graced(a.Player))))
            {
                KrakenSim.DebugMisses++;
                KrakenSim.Retract(a);
                return;
            }
            // For a player the tip chases Aim, and Aim chases the player at AimTurn per second, so
            // a player who moves fast enough can outrun the arm. Items are chased directly.
            if (player)
            {
                Vec2 delta = prey - a.Aim;
                Fix gap = Vec2.Magnitude(delta);
                Fix turn = KrakenTuning.AimTurn * dt;
                a.Aim = gap <= turn || gap < (Fix)0.0001 ? prey : a.Aim + delta / gap * turn;
                KrakenSim.MoveTip(a, a.Aim, KrakenTuning.ReachSpeed, dt);
            }
            else KrakenSim.MoveTip(a, prey, KrakenTuning.ItemReachSpeed, dt);
            // Grab radius: players use GrabPlayer, and a lone arm grabs items from 2.2 times the
            // usual distance.
            Fix grab = a.Prey == KrakenSim.Prey.Player ? KrakenTuning.GrabPlayer :
                KrakenSim.Lone ? KrakenTuning.GrabItem * (Fix)2.2 : KrakenTuning.GrabItem;
            if (Vec2.SqrMagnitude(prey - a.Tip) > grab * grab) return;
            // The tip snaps onto the prey once it is within grab range.
            a.Tip = prey;
            a.Grabs++;
            if (a.Prey == KrakenSim.Prey.Player)
            {
                Player who = PlayerHandler.Get().GetPlayer(a.Player);
                a.Slime = PlayerKill.SlimeOf(who);
                // Resets the struggle state for this new hold.
                a.Struggle = 0;
                a.Flips = 0;
                a.Stall = Fix.Zero;
                a.TugAt = Vec2.zero;
                a.LastInput = Vec2.zero;
                // Un-grounds the player before locking them to the tip.
                if (a.Slime != null && a.Slime.playerPhysics != null && a.Slime.playerPhysics.IsGrounded())
                {
                    a.Slime.playerPhysics.UnGround(true, true);
                }
                CancerBeam.PlayerLocks.Hold(a.Player, a.Slime, a.Tip, false);
                KrakenSim.DebugGrabs++;
            }
            else
            {
                // A held item has its collider switched off until the arm
                // lets go; Pin keeps the body at the tip.
                a.BodyCollider = a.Body.GetComponent<IPhysicsCollider>() as MonoBehaviour;
                if (a.BodyCollider != null) a.BodyCollider.enabled = false;
                KrakenSim.DebugItemGrabs++;
            }
            KrakenSim.Set(a, KrakenSim.State.Hold);
        }

        // A held player is lifted toward the bite point unless struggling;
        // a held item is waved and spun before the throw.
        private static void Hold(KrakenSim.Arm a, Fix dt)
        {
            bool ok;
            // Only the ok flag is used here; the position is not.
            KrakenSim.PreyPos(a, out ok);
            if (!ok)
            {
                KrakenSim.Retract(a);
                return;
            }
            if (a.Prey == KrakenSim.Prey.Player)
            {
                // Struggling returns true only when the rider broke free, and by then the arm is
                // already resting.
                if (Struggling(a, dt)) return;
                // During a stall the tip stays still and T is wound back, so stalled time does not
                // count toward Lift.
                if (a.Stall <= Fix.Zero)
                {
                    // The lift target lies 0.42 of the arm's length along Out and 2 above that.
                    Vec2 bite = a.Root + a.Out * a.Length * (Fix)0.42 + new Vec2(Fix.Zero, (Fix)2);
                    MoveTip(a, bite, (Fix)9, dt);
                }
                else a.T -= dt;
                KrakenSim.Pin(a);
                if (a.T >= KrakenTuning.Lift) KrakenSim.Set(a, KrakenSim.State.Act);
                return;
            }
            // Items bob 0.8 to either side at 6 rad/s and spin at 6 rad/s until Examine has
            // passed.
            Vec2 perp = new Vec2(-a.Out.y, a.Out.x);
            Vec2 bob = a.Root + a.Out * a.Length * (Fix)0.5f + perp * Fix.Sin(a.T * (Fix)6) * (Fix)0.8;
            KrakenSim.MoveTip(a, bob, (Fix)11, dt);
            KrakenSim.Pin(a);
            a.Body.rotation += (Fix)6 * dt;
            if (a.T >= KrakenTuning.Examine)
            {
                // For items Aim holds a unit throw direction from here on.
                a.Aim = KrakenSim.AimAtBopl(a);
                KrakenSim.Set(a, KrakenSim.State.Act);
            }
        }

        private static void Act(KrakenSim.Arm a, Fix dt)
        {
            bool ok;
            KrakenSim.PreyPos(a, out ok);
            if (!ok)
            {
                KrakenSim.Retract(a);
                return;
            }
            if (a.Prey == KrakenSim.Prey.Player)
            {
                // A struggling rider can still break free during the drag.
                if (Struggling(a, dt)) return;
                // Players are dragged to 1.2 above the mouth.
                Vec2 maw = KrakenSim.Mouth + new Vec2(Fix.Zero, (Fix)1.2);
                if (a.Stall <= Fix.Zero)
                {
                    Vec2 away = Vec2.NormalizedSafe(a.Tip - maw);
                    // If the rider's last firm input points away from the maw with a dot product
                    // above 0.4, the drag runs at half speed.
                    Fix pace = Vec2.Dot(a.LastInput, away) > (Fix)0.4 ? (Fix)0.5f : (Fix)1;
                    KrakenSim.MoveTip(a, maw, KrakenTuning.DragSpeed * pace, dt);
                }
                else a.T -= dt;
                KrakenSim.Pin(a);
                // The bite comes either on arrival within 0.6 (0.36 squared) or after Drag
                // seconds, whichever is first.
                if (Vec2.SqrMagnitude(a.Tip - maw) < (Fix)0.36 || a.T >= KrakenTuning.Drag)
                {
                    KrakenSim.Bite(a);
                }
                return;
            }
            // Wind-up pulls the tip to 0.4 of the arm's length along Out and 1.6 back against the
            // throw direction before the throw.
            if (a.T < KrakenTuning.Windup)
            {
                Vec2 back = a.Root + a.Out * a.Length * (Fix)0.4 - a.Aim * (Fix)1.6;
                KrakenSim.MoveTip(a, back, (Fix)9, dt);
                KrakenSim.Pin(a);
                return;
            }
            // ThrowBody aims again at release, so the throw follows where players are now.
            KrakenSim.ThrowBody(a);
            KrakenSim.Set(a, KrakenSim.State.Retract);
        }

        // A player dragged to the mouth is killed. An invulnerable player is
        // flung away instead and gets a breather before the next grab.
        private static void Bite(KrakenSim.Arm a)
        {
            // Slime and player id are read before Free clears them from the arm.
            SlimeController slime = a.Slime;
            int who = a.Player;
            PlayerCollision alive = slime != null && !slime.IsDestroyed ? slime.GetPlayerCollision() : null;
            KrakenSim.Free(a);
            CancerBeam.PlayerLocks.Release(who);
            // Kills only a live, vulnerable player. Otherwise a slime still in the scene is
            // ragdolled along Fling at speed 24 and graced. The arm rests in both cases.
            if (alive != null && !alive.IsInvulnerable)
            {
                a.Bites++;
                KrakenSim.DebugBites++;
                alive.killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID, true, false, CauseOfDeath.MAP);
            }
            else if (slime != null && !slime.IsDestroyed && slime.gameObject.activeInHierarchy)
            {
                a.Throws++;
                KrakenSim.DebugBiteShielded++;
                slime.ApplyRagDoll((Fix)0.6, KrakenSim.Fling(slime.body.position) * (Fix)24, true, true);
                KrakenSim.Grace(who);
            }
            KrakenSim.Rest(a, KrakenTuning.Rest);
        }

        // Away from the mouth, angled upward.
        private static Vec2 Fling(Vec2 from)
        {
            // The x sign depends on which side of the mouth the point lies, so (±1, 1.1)
            // normalises to about (±0.67, 0.74).
            return Vec2.NormalizedSafe(new Vec2(from.x < KrakenSim.Mouth.x ? -Fix.One : Fix.One, (Fix)1.1));
        }

        // The live rider fights: direction flips and jump presses tire the
        // arm, and a tired arm lets go of the feet. Stall windows pause the
        // whole arm (Hold/Act consume stall before real motion).
        private static bool Struggling(KrakenSim.Arm a, Fix dt)
        {
            // Runs each Hold and Act step. The stall decays by dt toward zero before new input is
            // read.
            Player player = PlayerHandler.Get().GetPlayer(a.Player);
            if (player == null) return false;
            a.Stall = Fix.Max(a.Stall - dt, Fix.Zero);
            Vec2 input = player.InputVector();
            // A flip is a firm input (squared size above 0.2) that points against the last firm
            // input, with a dot product below -0.2.
            bool snap = Vec2.Dot(input, a.LastInput) < -(Fix)0.2 && Vec2.SqrMagnitude(input) > (Fix)0.2;
            if (Vec2.SqrMagnitude(input) > (Fix)0.2) a.LastInput = input;
            if (snap) a.Flips++;
            Vec2 side = new Vec2(-a.Out.y, a.Out.x);
            // The tug eases 25% per step toward the input times Tug, plus a sideways shake that
            // fades with the stall.
            Vec2 want = input * KrakenTuning.Tug + side * Fix.Sin(a.Stall * (Fix)30) * a.Stall * (Fix)3;
            a.TugAt += (want - a.TugAt) * (Fix)0.25f;
            bool press = player.jumpButton_PressedThisFrame();
            // A struggle counts on a jump press or once two flips have built up. Each one restarts
            // the stall at Wiggle.
            if (!press && a.Flips < 2) return false;
            if (!press) a.Flips = 0; // flips alone spend; a press keeps theirs
            a.Struggle++;
            a.Struggles++;
            a.Stall = KrakenTuning.Wiggle;
            // The fifth struggle breaks free: five jump presses are enough on their own.
            if (a.Struggle < 5) return false;
            SlimeController slime = a.Slime;
            int who = a.Player;
            KrakenSim.Free(a);
            CancerBeam.PlayerLocks.Release(who);
            if (slime != null && !slime.IsDestroyed && slime.body != null)
            {
                if (slime.playerPhysics != null && slime.playerPhysics.IsGrounded())
                {
                    slime.playerPhysics.UnGround(true, true);
                }
                // Launches the freed player away from the mouth at speed 21, then grace and a
                // longer RestAfterEscape keep this arm off them for a while.
                slime.body.selfImposedVelocity = KrakenSim.Fling(slime.body.position) * (Fix)21;
            }
            KrakenSim.Grace(who);
            a.Escapes++;
            KrakenSim.DebugEscapes++;
            KrakenSim.Rest(a, KrakenTuning.RestAfterEscape);
            return true;
        }

        /// <summary>
        /// Returns the unit direction from the tip to the nearest living player, or straight up
        /// when no player qualifies or the direction comes out zero.
        /// </summary>
        private static Vec2 AimAtBopl(KrakenSim.Arm a)
        {
            Fix best = Fix.MaxValue;
            Vec2 away = Vec2.up;
            foreach (Player player in PlayerHandler.Get().PlayerList())
            {
                if (player == null || !player.IsAlive || player.Position == Vec2.zero) continue;
                Fix d = Vec2.SqrMagnitude(player.Position - a.Tip);
                if (d >= best) continue;
                best = d;
                away = Vec2.NormalizedSafe(player.Position - a.Tip);
            }
            return away != Vec2.zero ? away : Vec2.up;
        }

        private static void ThrowBody(KrakenSim.Arm a)
        {
            // The body is read before Free clears it from the arm.
            BoplBody body = a.Body;
            Vec2 to = KrakenSim.AimAtBopl(a);
            // Freeing first turns the item's collider back on before it is launched.
            KrakenSim.Free(a);
            if (body == null || body.IsDestroyed) return;
            // Launched from 0.8 ahead of the tip; a missile is also turned to face the throw.
            body.position = a.Tip + to * (Fix)0.8;
            if (body.GetComponent<Missile>() != null) body.up = to;
            body.velocity = to * KrakenTuning.ThrowSpeed;
            KrakenSim.DebugLastThrown = body;
            // These three lists stay index-aligned: TickCooldowns removes the same index from all
            // three. A 0 id is pushed when there is no collider so the lists stay aligned.
            KrakenSim.cooldownBodies.Add(body);
            KrakenSim.cooldownTimes.Add(KrakenTuning.ThrowFree);
            IPhysicsCollider col = body.GetComponent<IPhysicsCollider>();
            KrakenSim.thrownIds.Add(col != null && !col.IsDestroyed ? col.GetPhysicsParent().instanceId : 0);
            a.Throws++;
            KrakenSim.DebugThrows++;
        }

        // Keeps held prey at the tip: players through the lock, offset by
        // their tug; items by position with their motion stopped.
        private static void Pin(KrakenSim.Arm a)
        {
            // Acts only in Hold and Act; in other states the prey is not attached.
            if (a.State != KrakenSim.State.Hold && a.State != KrakenSim.State.Act) return;
            if (a.Prey == KrakenSim.Prey.Player)
            {
                // The player is locked at the tip shifted by the struggle tug.
                if (a.Slime != null && !a.Slime.IsDestroyed) CancerBeam.PlayerLocks.Hold(a.Player, a.Slime, a.Tip + a.TugAt, false);
                return;
            }
            if (a.Body == null || a.Body.IsDestroyed) return;
            // Items are placed at the tip with velocity zeroed and held again on every call.
            a.Body.position = a.Tip;
            a.Body.velocity = Vec2.zero;
            a.Body.Hold(2L, null, true);
        }

        private static void Free(KrakenSim.Arm a)
        {
            // Releases the player lock only when a grab had landed.
            if (a.Prey == KrakenSim.Prey.Player && a.Player >= 0 && (a.State == KrakenSim.State.Hold || a.State == KrakenSim.State.Act))
            {
                CancerBeam.PlayerLocks.Release(a.Player);
            }
            if (a.Body != null) KrakenSim.claimed.Remove(a.Body);
            // The second test uses Unity's check for a destroyed object, so a collider that no
            // longer exists is not touched.
            if (a.BodyCollider != null && a.BodyCollider) a.BodyCollider.enabled = true;
            a.BodyCollider = null;
            // State is left unchanged; callers set it. Flips, TugAt, LastInput and Stall are reset
            // at the next grab instead.
            a.Prey = KrakenSim.Prey.None;
            a.Player = -1;
            a.Slime = null;
            a.Body = null;
            a.Struggle = 0;
        }

        // An explosion close to any point along an arm stuns that arm.
        // Each blast is handled once, by instance id.
        private static void CheckBlasts()
        {
            // Explosions are box colliders on the Explosion layer. seenBlasts is only emptied by
            // Clear, so each blast id stuns at most once per session.
            DetPhysics physics = DetPhysics.Get();
            if (physics == null) return;
            PhysicsBodyList<Box> boxes = physics.boxes;
            for (int i = 0; i < boxes.Length; i++)
            {
                PhysicsParent parent = boxes.physicsParents[i];
                if (parent.fixTrans == null || parent.fixTrans.IsDestroyed) continue;
                if (parent.fixTrans.gameObject.layer != KrakenSim.blast) continue;
                if (!KrakenSim.seenBlasts.Add(parent.instanceId)) continue;
                Box ast = boxes.colliders[i];
                // The blast radius is taken as the larger of the box's two axis lengths.
                Fix radius = Fix.Max(Vec2.Magnitude(ast.right), Vec2.Magnitude(ast.up));
                foreach (KrakenSim.Arm a in KrakenSim.Arms)
                {
                    if (a.State == KrakenSim.State.Stunned) continue;
                    Vec2 seg = a.Tip - a.Root;
                    // Projects the blast centre onto the root-to-tip segment; the 0.01 floor
                    // avoids dividing by zero when the tip sits on the root. With root (0,0), tip
                    // (10,0), centre (4,3), radius 1 and StunReach 2: t is 0.4, the nearest point
                    // is (4,0), and a distance of 3 is within 3, so the arm is stunned.
                    Fix len2 = Fix.Max(Vec2.SqrMagnitude(seg), (Fix)0.01);
                    Fix t = Fix.Clamp01(Vec2.Dot(ast.center - a.Root, seg) / len2);
                    Vec2 nearest = a.Root + seg * t;
                    Fix reach = KrakenTuning.StunReach + radius;
                    if (Vec2.SqrMagnitude(ast.center - nearest) > reach * reach) continue;
                    KrakenSim.StunArm(a);
                }
            }
        }

        private static void StunArm(KrakenSim.Arm a)
        {
            // A held player is graced and flung away from the mouth at speed 12. In every case the
            // prey is freed first.
            if (a.Prey == KrakenSim.Prey.Player)
            {
                if (a.State == KrakenSim.State.Hold || a.State == KrakenSim.State.Act)
                {
                    SlimeController slime = a.Slime;
                    KrakenSim.Grace(a.Player);
                    KrakenSim.Free(a);
                    if (slime != null && !slime.IsDestroyed && slime.body != null && slime.gameObject.activeInHierarchy)
                        slime.body.selfImposedVelocity = KrakenSim.Fling(slime.body.position) * (Fix)12L;
                }
                else KrakenSim.Free(a);
            }
            else KrakenSim.Free(a);
            a.Stuns++;
            KrakenSim.DebugStuns++;
            KrakenSim.Set(a, KrakenSim.State.Stunned);
            // RestFor is set after Set so the stun lasts Stun seconds from now, not the stagger a
            // normal Rest would add.
            a.RestFor = KrakenTuning.Stun;
            // A stunned lone arm makes the creature flee.
            if (KrakenSim.Lone) loneFleeing = true;
        }

        private static void TickCooldowns(Fix dt)
        {
            for (int i = KrakenSim.cooldownTimes.Count - 1; i >= 0; i--)
            {
                KrakenSim.cooldownTimes[i] -= dt;
                // Bodies that were destroyed leave their cooldown early.
                if (KrakenSim.cooldownTimes[i] <= Fix.Zero || KrakenSim.cooldownBodies[i] == null || KrakenSim.cooldownBodies[i].IsDestroyed)
                {
                    KrakenSim.cooldownTimes.RemoveAt(i);
                    KrakenSim.cooldownBodies.RemoveAt(i);
                    // Index-aligned with the cooldown lists, so the ids expire together with their
                    // bodies.
                    KrakenSim.thrownIds.RemoveAt(i);
                }
            }
        }

        // Harness only: skip warmup and stun cooldown so an arm cycle needs
        // a handful of steps instead of wall time.
        internal static void DebugWake()
        {
            Age = KrakenTuning.FirstDelay + Fix.One;
            graceIds.Clear();
            graceLeft.Clear();
            // Every arm drops its prey and goes straight to Idle.
            foreach (Arm a in Arms)
            {
                Free(a);
                Set(a, State.Idle);
            }
        }

        /// <summary>
        /// Per-arm state. Geometry is fixed at creation, Root moves with Shift, and everything from
        /// State down is changed by the state machine.
        /// </summary>
        internal sealed class Arm
        {
            /// <summary>
            /// Staggers rest times by 0.1 second per index.
            /// </summary>
            public int Index;
            public Vec2 Root;
            /// <summary>
            /// Unit direction the arm points when relaxed; it also sets the forward cone and the
            /// lift, bob and wind-up points.
            /// </summary>
            public Vec2 Out;
            public Fix Length;
            public Fix Phase;
            public KrakenSim.State State;
            /// <summary>
            /// Seconds in the current state.
            /// </summary>
            public Fix T;
            /// <summary>
            /// Rest and Stunned both end when T reaches this.
            /// </summary>
            public Fix RestFor;
            public KrakenSim.Prey Prey;
            /// <summary>
            /// -1 means no player; Free puts it back.
            /// </summary>
            public int Player = -1;
            /// <summary>
            /// Captured at grab time and used for pinning and the bite.
            /// </summary>
            public SlimeController Slime;
            public BoplBody Body;
            /// <summary>
            /// Collider switched off while an item is held, kept so Free can switch it back on.
            /// </summary>
            public MonoBehaviour BodyCollider;
            public Vec2 Tip;
            /// <summary>
            /// Player prey: the lagging point the tip chases in Coil and Reach. Item prey: the
            /// throw direction used during wind-up.
            /// </summary>
            public Vec2 Aim;
            /// <summary>
            /// Struggles in the current hold; the fifth one frees the rider.
            /// </summary>
            public int Struggle;
            // Rider fight: direction flips, the tug offset, the last firm
            // input and the stall left after a struggle.
            public int Flips;
            public Vec2 TugAt;
            public Vec2 LastInput;
            public Fix Stall;
            /// <summary>
            /// Per-arm totals that are only counted up.
            /// </summary>
            public int Grabs;
            public int Bites;
            public int Throws;
            public int Escapes;
            public int Stuns;
            public int Struggles;
        }

        internal enum Prey
        {
            None,
            Player,
            Item,
        }

        /// <summary>
        /// Listed in the usual cycle order; Stunned behaves like Rest.
        /// </summary>
        internal enum State
        {
            Idle,
            Coil,
            Reach,
            Hold,
            Act,
            Retract,
            Rest,
            Stunned,
        }

        /// <summary>
        /// One row per arm: x and y offset from the mouth, outward angle in degrees and length.
        /// Rows mirror each other across the mouth.
        /// </summary>
        private static readonly float[,] Layout = new float[,]
        {
            {-3.4f, 0.2f, 190f, 17f},
            {-2.6f, 0.9f, 152f, 16.5f},
            {-1.7f, 1.4f, 126f, 17.5f},
            {-0.6f, 1.7f, 101f, 18f},
            {0.6f, 1.7f, 79f, 18f},
            {1.7f, 1.4f, 54f, 17.5f},
            {2.6f, 0.9f, 28f, 16.5f},
            {3.4f, 0.2f, -10f, 17f}
        };

        // Arm length and mouth depth of a lone summoned arm.
        static readonly Fix LoneLength = (Fix)14;
        static readonly Fix LoneMouth = (Fix)3;

        /// <summary>
        /// Parallel with graceLeft, index for index.
        /// </summary>
        private static readonly List<int> graceIds = new List<int>();
        private static readonly List<Fix> graceLeft = new List<Fix>();
        /// <summary>
        /// Parallel with cooldownBodies and cooldownTimes.
        /// </summary>
        private static readonly List<int> thrownIds = new List<int>();
        private static readonly HashSet<BoplBody> claimed = new HashSet<BoplBody>();
        private static readonly List<BoplBody> cooldownBodies = new List<BoplBody>();
        private static readonly List<Fix> cooldownTimes = new List<Fix>();
        private static readonly HashSet<int> seenBlasts = new HashSet<int>();
        /// <summary>
        /// Reads the private hasLanded field of Arrow.
        /// </summary>
        private static readonly AccessTools.FieldRef<Arrow, bool> landedRef = AccessTools.FieldRefAccess<Arrow, bool>("hasLanded");
        /// <summary>
        /// -1 until InitLayers has run.
        /// </summary>
        private static int item = -1;
        private static int projectile;
        private static int spell;
        private static int blast;
        /// <summary>
        /// Resting point the body drifts around; Shift never moves it.
        /// </summary>
        private static Vec2 home;
        /// <summary>
        /// Debug values are kept across Clear and Setup.
        /// </summary>
        internal static BoplBody DebugLastThrown;
        internal static float DebugMaxShift;
        internal static int DebugGrabs;
        internal static int DebugItemGrabs;
        internal static int DebugBites;
        internal static int DebugBiteShielded;
        internal static int DebugThrows;
        internal static int DebugEscapes;
        internal static int DebugStuns;
        internal static int DebugMisses;
        /// <summary>
        /// These skip players or items in FindPrey.
        /// </summary>
        internal static bool DebugIgnorePlayers;
        internal static bool DebugIgnoreItems;
        /// <summary>
        /// Set by EndLone or by a stun on the lone arm; Tick then runs TickFleeing instead of the
        /// arms.
        /// </summary>
        private static bool loneFleeing;
    }
}
