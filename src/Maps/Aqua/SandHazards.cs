/*
 * Runs the timed sand hazards of an Aqua map as a fixed-step simulation. Each Tick first updates
 * how long each combatant has stood on sand. It then advances every live hazard through its phases
 * and drops the ones marked Done. Last, it lets the director spawn the next hazard beside
 * whichever player has stood on sand longest. Setup must be given a map before Tick does anything,
 * and Clear resets the shared static state (Live, stay, timers, map). Crab carries and bad-chest
 * swallows pin players through CancerBeam.PlayerLocks Hold and must Release them when they finish
 * or when sudden death ends everything.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BoplFixedMath;
using HarmonyLib;
using CancerBeam = MiraVia.Abilities.CancerBeam;
using MiraVia.Abilities.Possession;
using MiraVia.Shared;
using UnityEngine;
using Fix = BoplFixedMath.Fix;

namespace MiraVia.Maps.Aqua
{
    /// <summary>
    /// Kumdaki tehlikeler. Oyuncu kumda uzun durunca tetiklenir: yengeç, müren, gaz ve bir kez
    /// sandık (sağlamsa yetenek verir, değilse ısırır). Deep'te solucan, gayzer (kaynar kimyasal),
    /// oyuncuyu kendine çeken göz ve Kraken kolu.
    /// </summary>
    internal static class SandHazards
    {
        /// <summary>
        /// One running hazard; its handler reads and writes these fields each tick and sets Phase
        /// to Done to have Tick remove it.
        /// </summary>
        internal sealed class Hazard
        {
            /// <summary>
            /// Taken from nextId, which only increases and is not reset by Clear, so ids stay
            /// distinct across setups.
            /// </summary>
            public int Id;
            public HazardKind Kind;
            public HazardPhase Phase;
            /// <summary>
            /// Horizontal centre of the hazard; crabs and worms move it, and bite boxes, mouths and
            /// the eye are placed from it.
            /// </summary>
            public Fix X;
            /// <summary>
            /// Y of the sand top under X, taken from the chunk SandAt found; every kill box and
            /// mouth height is measured from it.
            /// </summary>
            public Fix Top;
            /// <summary>
            /// Time in the current phase; Tick adds the step before Run, and Next (or opening a
            /// chest) sets it back to zero.
            /// </summary>
            public Fix T;
            public Fix Hit;      // yengeç: itişler arası bekleme
            public bool Spent;   // bu tetiklenmedeki ısırık/basınç bir kez işlensin diye
            public bool Good;    // sandık: sağlam mı taş mı
            public bool Opened;  // sandık: açıldıktan sonraki tepki aşaması
            public bool Spat;    // sandık: korunan oyuncuyu tükürdü
            public int Presses;  // yengeç: kurtulmak için basılan zıplama sayısı
            public Fix Dir;      // yengeç: taşıma yönü
            public Fix Haul;     // yengeç: taşıma süresi
            public Vec2 Look;    // sandık: açıldığı yer, oradan süzülür
            /// <summary>
            /// -1 means no player; Spawn sets it to the director's pick and Chest replaces it with
            /// whoever opens the chest.
            /// </summary>
            public int Target = -1; // sandık/solucan/gözün hesaba kattığı oyuncu
            public int Carried = -1; // yengeç: şu an kimi sırtında taşıyor
        }

        // --- debug sayaçları ---
        internal static bool DebugNoDirector;
        internal static bool DebugDirectorOn;
        /// <summary>
        /// The debug counters only ever increase here; neither Clear nor Setup resets them.
        /// </summary>
        internal static int DebugSpawned;
        internal static int DebugKills;
        internal static int DebugShielded;
        internal static int DebugPushes;
        internal static int DebugLaunches;
        internal static int DebugGifts;
        internal static int DebugBites;
        internal static int DebugPulled;      // gözün çektiği/ittiği tik sayısı
        internal static int DebugSwallowTicks; // sandığın "ısırma" menziline aldığı tik sayısı
        internal static int DebugCarries;     // yengeç kaç kez birini yukarı aldı (olay başına 1)
        internal static int DebugCarryTicks;  // yukarıda bekletildiği fixed tik sayısı
        internal static int DebugCarryBreaks; // kurtulma ya da duvara takılarak bırakılma
        internal static float DebugCarryFar;  // en uzun taşıma mesafesi

        /// <summary>
        /// Hazards in spawn order; Tick walks it backwards so RemoveAt on a finished hazard does
        /// not skip the next one.
        /// </summary>
        public static readonly List<Hazard> Live = new List<Hazard>();
        /// <summary>
        /// Seconds each player id has spent on sand, decaying off sand; entries are only dropped by
        /// Clear.
        /// </summary>
        private static readonly Dictionary<int, Fix> stay = new Dictionary<int, Fix>();
        /// <summary>
        /// Reads the private abilityPickupPrefab field of a SlimeController, which Gift uses as the
        /// prototype pickup to clone.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, DynamicAbilityPickup> pickupRef =
            AccessTools.FieldRefAccess<SlimeController, DynamicAbilityPickup>("abilityPickupPrefab");
        /// <summary>
        /// Director countdown: FirstDelay after Clear, Retry when no player qualifies, and a random
        /// gap after each spawn.
        /// </summary>
        private static Fix timer;
        /// <summary>
        /// Grows only on non-deep maps until the single chest has been chosen.
        /// </summary>
        private static Fix chestTimer;
        private static int nextId;
        /// <summary>
        /// Null means no map is set up, and Tick then returns at once.
        /// </summary>
        private static AquaMapDef map;
        /// <summary>
        /// Limits each setup to at most one chest from the director.
        /// </summary>
        private static bool chestDone;

        public static void Clear()
        {
            // Clearing Live here drops hazards without running their end logic, so no Release
            // happens for them.
            Live.Clear();
            stay.Clear();
            timer = HazardTuning.FirstDelay;
            chestTimer = Fix.Zero;
            chestDone = false;
            map = null;
        }

        public static void Setup(AquaMapDef m)
        {
            // Clear first so hazards and stay times from the previous map do not carry over.
            Clear();
            map = m;
            DebugNoDirector = false;
        }

        // Deterministik fixed RNG.
        private static Fix Rand(Fix a, Fix b) => Updater.RandomFix(a, b);

        /// <summary>
        /// Order matters: stay clocks first, then every hazard advances, then the director, so a
        /// hazard that ends this tick already empties the Live.Count gate for the director.
        /// </summary>
        public static void Tick(Fix step)
        {
            if (map == null || !DeepSim.HasSand) return;
            // Ani ölümde tüm tehlikeler kapanır.
            if (GameSessionHandler.SuddenDeathInProgress) { EndAllForSuddenDeath(); return; }
            // A zero or negative step advances nothing, not even the sand clocks.
            if (step <= Fix.Zero) return;
            Clocks(step);
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                Hazard h = Live[i];
                // T grows before Run, so on the first tick after a spawn or phase change the
                // handler already sees T equal to the step.
                h.T = h.T + step;
                Run(h, step);
                if (h.Phase == HazardPhase.Done) Live.RemoveAt(i);
            }
            if (!DebugNoDirector) Director(step);
        }

        /// <summary>
        /// Clears every hazard at once, first letting go of any player a crab is carrying or a bad
        /// opened chest is still pulling in.
        /// </summary>
        private static void EndAllForSuddenDeath()
        {
            foreach (Hazard h in Live)
            {
                // Tutulan oyuncu bırakılır.
                if (h.Carried >= 0) CancerBeam.PlayerLocks.Release(h.Carried);
                else if (h.Kind == HazardKind.Chest && h.Opened && !h.Good && !h.Spent && h.Target >= 0)
                    CancerBeam.PlayerLocks.Release(h.Target);
                // Reset before End so no later code treats this hazard as still carrying.
                h.Carried = -1;
                End(h);
            }
            Live.Clear();
            // Also calls KrakenSim.EndLone with true; Arm makes the same call with false when its
            // time runs out.
            KrakenSim.EndLone(true);
        }

        private static void End(Hazard h)
        {
            h.Phase = HazardPhase.Done;
        }

        // Kumda geçen süre; kumdan çıkınca iki kat hızla azalır.
        private static void Clocks(Fix step)
        {
            // Example: with stay 1.0 and a step of 0.1 off sand, the value becomes max(1.0 - 0.2,
            // 0) = 0.8; on sand it would become 1.1.
            foreach (Player p in ShadowClones.Combatants())
            {
                if (p == null) continue;
                // A player seen for the first time reads as zero, because TryGetValue leaves s at
                // its default.
                stay.TryGetValue(p.Id, out Fix s);
                bool onSand = OnSand(p, out _);
                stay[p.Id] = onSand ? s + step : Fix.Max(s - step * (Fix)2L, Fix.Zero);
            }
        }

        /// <summary>
        /// True only for a living, placed player whose slime is active and grounded on a DeepSim
        /// sand chunk. When the slime is found but not grounded on sand, s still holds it on a
        /// false return, and Eye relies on this for airborne players.
        /// </summary>
        private static bool OnSand(Player p, out SlimeController s)
        {
            s = null;
            // A position of exactly zero is treated throughout as a player who is not in play.
            if (p == null || !p.IsAlive || p.Position == Vec2.zero) return false;
            s = PlayerKill.SlimeOf(p);
            if (s == null || s.IsDestroyed || !s.gameObject.activeInHierarchy) return false;
            if (s.playerPhysics == null || !s.playerPhysics.IsGrounded()) return false;
            return DeepSim.ChunkOf(s.playerPhysics.getAttachedGround()) != null;
        }

        /// <summary>
        /// Only players with stay at or above need qualify, because bestS starts at need. On ties
        /// the later player wins because of &gt;=. Example: need 3 and stays A 2, B 4, C 4 give C.
        /// With need zero, any eligible player qualifies even with no sand time.
        /// </summary>
        private static Player LongestOnSand(Fix need)
        {
            Player best = null;
            Fix bestS = need;
            foreach (Player p in ShadowClones.Combatants())
            {
                if (p == null || !p.IsAlive || p.Position == Vec2.zero) continue;
                // Players already held, or graced by KrakenSim, are never picked.
                if (CancerBeam.PlayerLocks.Locked(p.Id) || KrakenSim.Graced(p.Id)) continue; // zaten el/sandık işinde
                stay.TryGetValue(p.Id, out Fix s);
                if (s >= bestS) { bestS = s; best = p; }
            }
            return best;
        }

        // --- bekçi: sıradaki tehlikeyi kimin başına düşüreceğine karar verir ---

        private static void Director(Fix step)
        {
            // The countdown keeps running while hazards are live, so the gap can already be used
            // up when the last one ends.
            timer -= step;
            if (!map.Deep && !chestDone) chestTimer += step;
            // The director keeps at most one of its own hazards alive at a time; hazards spawned
            // through Spawn by other callers also block it.
            if (timer > Fix.Zero || Live.Count > 0) return;
            HazardKind kind = PickKind(out Fix need);
            Player w = LongestOnSand(need);
            // No qualifying player: wait the shorter Retry time and roll the kind again then.
            if (w == null) { timer = HazardTuning.Retry; return; }
            // Hedefin soluna ya da sağına rastgele.
            Fix side = Updater.RandomFix(Fix.Zero, Fix.One) < (Fix)0.5 ? -Fix.One : Fix.One;
            // Offset the spawn to one side of the target by a kind-specific distance; Spawn falls
            // back to the target's own x if there is no sand there.
            Spawn(kind, w.Position.x + side * Spread(kind), w.Id);
            // The random gap is set even when Spawn returned null for lack of sand.
            timer = Rand(HazardTuning.GapMin, HazardTuning.GapMax);
        }

        // Doğuş uzaklığı: hedef oyuncudan bu kadar yana.
        private static Fix Spread(HazardKind kind)
        {
            // Crabs, chests and eyes appear several units away, gas and geysers close by, and the
            // worm at a fixed WormStart because it then burrows toward its target.
            switch (kind)
            {
                case HazardKind.Crabs: return Rand((Fix)7L, (Fix)11L);
                case HazardKind.Gas:   return Rand(Fix.Zero, (Fix)5L);
                case HazardKind.Chest: return Rand((Fix)6L, (Fix)14L);
                case HazardKind.Worm:  return HazardTuning.WormStart;
                case HazardKind.Geyser: return Rand(Fix.Zero, (Fix)2L);
                case HazardKind.Eye:   return Rand((Fix)8L, (Fix)13L);
                case HazardKind.Arm:   return Rand((Fix)4L, (Fix)8L);
                default:               return Fix.Zero;
            }
        }

        private static HazardKind PickKind(out Fix need)
        {
            int roll = (int)(long)Rand(Fix.Zero, (Fix)4L);
            if (roll > 3) roll = 3;
            // On non-deep maps, roll 0 gives crabs, 1 gives moray and 2 or 3 give gas, so gas
            // comes up about twice as often.
            if (!map.Deep)
            {
                // Deep olmayan haritada 20 saniyeden sonra bir kez sandık.
                if (!chestDone && chestTimer > (Fix)20L) { chestDone = true; need = Fix.Zero; return HazardKind.Chest; }
                // Stay requirements per kind: crabs need ShortStay, moray LongStay, gas none.
                switch (roll)
                {
                    case 0: need = HazardTuning.ShortStay; return HazardKind.Crabs;
                    case 1: need = HazardTuning.LongStay;  return HazardKind.Moray;
                    default: need = Fix.Zero; return HazardKind.Gas;
                }
            }
            // On deep maps, 0 gives worm, 1 geyser, 2 eye and 3 either a second worm chance or a
            // Kraken arm. Every kind but the geyser needs LongStay.
            switch (roll)
            {
                case 0: need = HazardTuning.LongStay;  return HazardKind.Worm;
                case 1: need = HazardTuning.ShortStay; return HazardKind.Geyser;
                case 2: need = HazardTuning.LongStay;  return HazardKind.Eye;
                default:
                    need = HazardTuning.LongStay;
                    // Kraken'ı olmayan haritada kol.
                    return map.HasKraken ? HazardKind.Worm : HazardKind.Arm;
            }
        }

        /// <summary>
        /// Returns the top of the first solid, active chunk whose centre lies within HalfWidth +
        /// 0.3 of x. Example: Home.x 5 and HalfWidth 1 accept x from 3.7 to 6.3.
        /// </summary>
        private static bool SandAt(Fix x, out Fix top)
        {
            top = Fix.Zero;
            foreach (DeepSim.Chunk c in DeepSim.Chunks)
            {
                if (Fix.Abs(x - c.Home.x) > c.HalfWidth + (Fix)0.25f + (Fix)0.05) continue;
                if (c.State != DeepSim.SandState.Solid || !c.Go.activeSelf) continue;
                top = c.Top;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Places a hazard on sand at x, or under the target if x has none, and returns null when
        /// neither point has solid sand.
        /// </summary>
        internal static Hazard Spawn(HazardKind kind, Fix x, int target)
        {
            if (!SandAt(x, out Fix top))
            {
                Player ta = target >= 0 ? PlayerHandler.Get().GetPlayer(target) : null;
                // x'te kum yoksa hedefin altında doğar.
                if (ta == null || !SandAt(ta.Position.x, out top)) return null;
                x = ta.Position.x;
            }
            var h = new Hazard { Id = nextId++, Kind = kind, X = x, Top = top, Target = target };
            // Only chests roll Good; the chance is HazardTuning.ChestGood.
            if (kind == HazardKind.Chest) h.Good = Updater.RandomFix(Fix.Zero, Fix.One) < HazardTuning.ChestGood;
            Live.Add(h);
            DebugSpawned++;
            return h;
        }

        /// <summary>
        /// Moray, gas, chest, geyser and arm work only from h.T, so only the moving kinds take dt.
        /// </summary>
        private static void Run(Hazard h, Fix dt)
        {
            switch (h.Kind)
            {
                case HazardKind.Crabs: Crabs(h, dt); break;
                case HazardKind.Moray: Moray(h); break;
                case HazardKind.Gas: Gas(h); break;
                case HazardKind.Chest: Chest(h); break;
                case HazardKind.Worm: Worm(h, dt); break;
                case HazardKind.Geyser: Geyser(h); break;
                case HazardKind.Eye: Eye(h, dt); break;
                case HazardKind.Arm: Arm(h); break;
            }
        }

        /// <summary>
        /// Every phase starts its timings from zero, so thresholds such as MorayFrom are measured
        /// from the start of Strike.
        /// </summary>
        private static void Next(Hazard h, HazardPhase phase) { h.Phase = phase; h.T = Fix.Zero; }

        /// <summary>
        /// Returns null for no target, a missing or dead player, or one at position zero.
        /// </summary>
        private static Player TargetOf(Hazard h)
        {
            Player p = h.Target >= 0 ? PlayerHandler.Get().GetPlayer(h.Target) : null;
            return p != null && p.IsAlive && p.Position != Vec2.zero ? p : null;
        }

        // h.X çevresinde `wide` genişliğinde, kumdan `high` yüksekliğe kadar olanları ısırır.
        private static void KillIn(Hazard h, Fix wide, Fix high, CauseOfDeath cause)
        {
            foreach (Player p in ShadowClones.Combatants())
            {
                // Dead players and those at position zero are skipped before the kill box check.
                if (p == null || !p.IsAlive || p.Position == Vec2.zero) continue;
                Vec2 pos = p.Position;
                Fix r = DeepTuning.PlayerRadius * p.Scale;
                if (Fix.Abs(pos.x - h.X) > wide + r) continue;
                // Kill box: x within wide + r of X; y from Top - 2 up to Top + high + r. Example:
                // Top 0, high 1 and r 0.5 give y from -2 to 1.5.
                if (pos.y > h.Top + high + r || pos.y < h.Top - (Fix)2L) continue;
                Bite(p, h, cause);
            }
        }

        /// <summary>
        /// A missing or destroyed slime also counts as immune, so Bite then does nothing to it.
        /// </summary>
        private static bool Immune(Player p)
        {
            SlimeController s = PlayerKill.SlimeOf(p);
            if (s == null || s.IsDestroyed) return true;
            AbilityMonoBehaviour form = PlayerKill.ActiveForm(s);
            if (form != null && form.GetComponent<BounceBall>() != null) return true;
            // Çarpışması yoksa ya da yenilmezse ısırılmaz.
            PlayerCollision col = s.GetActivePlayerCollision();
            return col == null || col.IsInvulnerable;
        }

        private static void Bite(Player p, Hazard h, CauseOfDeath cause)
        {
            SlimeController s = PlayerKill.SlimeOf(p);
            if (s == null || s.IsDestroyed) return;
            if (Immune(p))
            {
                // Immune players are thrown away from the hazard at speed 26 instead of being
                // killed. The +0.01 keeps the x part non-zero, so a player exactly above still
                // leans slightly right: (0.01, 2) is almost straight up.
                Launch(s, (Vec2.NormalizedSafe(new Vec2(p.Position.x - h.X + (Fix)0.01, (Fix)2L))) * (Fix)26L);
                DebugShielded++;
                return;
            }
            // The kill is credited to the environmental player id with the hazard's cause of
            // death.
            s.GetActivePlayerCollision().killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID, true, false, cause);
            DebugKills++;
        }

        /// <summary>
        /// A player in an ability form gets its velocity set directly on the form's BoplBody. A
        /// plain slime is ungrounded first and then given selfImposedVelocity.
        /// </summary>
        private static void Launch(SlimeController s, Vec2 velocity)
        {
            if (s == null || s.IsDestroyed) return;
            AbilityMonoBehaviour form = PlayerKill.ActiveForm(s);
            if (form != null)
            {
                BoplBody fb = form.GetComponent<BoplBody>();
                if (fb != null) fb.velocity = velocity;
                return;
            }
            if (s.body == null || !s.gameObject.activeInHierarchy) return;
            if (s.playerPhysics != null && s.playerPhysics.IsGrounded()) s.playerPhysics.UnGround(true, true);
            s.body.selfImposedVelocity = velocity;
        }

        // --- YENGEÇ: hedefi kovalar, değdiğini sırtında taşıyıp fırlatır ---

        private static void Crabs(Hazard h, Fix dt)
        {
            // Crabs wait CrabWarn before moving, then chase, push and possibly carry until
            // CrabTime.
            if (h.Phase == HazardPhase.Windup)
            {
                if (h.T >= HazardTuning.CrabWarn) Next(h, HazardPhase.Strike);
                return;
            }
            // While carrying, Carry runs instead, so the CrabTime check below is skipped and the
            // carry ends only on its own conditions.
            if (h.Carried >= 0) { Carry(h, dt); return; }
            Player t = TargetOf(h);
            if (t != null)
            {
                // Moves toward the target by at most CrabSpeed * dt and snaps exactly onto it when
                // closer. Example: speed 4 and dt 0.02 give 0.08, so a gap of 0.05 closes in one
                // tick.
                Fix dx = t.Position.x - h.X;
                Fix rem = HazardTuning.CrabSpeed * dt;
                h.X += Fix.Abs(dx) <= rem ? dx : (Fix)Fix.Sign(dx) * rem;
            }
            h.Hit -= dt;
            // Contact is checked only when the Hit cooldown has run out, and any contact restarts
            // it at CrabGap.
            if (h.Hit <= Fix.Zero)
            {
                foreach (Player p in ShadowClones.Combatants())
                {
                    if (!OnSand(p, out SlimeController s)) continue;
                    Fix dx = p.Position.x - h.X;
                    if (Fix.Abs(dx) > HazardTuning.CrabReach) continue;
                    Fix side = dx >= Fix.Zero ? Fix.One : -Fix.One;
                    h.Hit = HazardTuning.CrabGap;
                    DebugPushes++;
                    // Korunan ya da zaten tutulan oyuncu yalnızca itilir.
                    if (Immune(p) || CancerBeam.PlayerLocks.Locked(p.Id))
                    {
                        Launch(s, new Vec2(side * HazardTuning.CrabPush, (Fix)11L));
                        continue;
                    }
                    Lift(h, p, s, side);
                    break;
                }
            }
            // Measured from the start of Strike.
            if (h.T >= HazardTuning.CrabTime) End(h);
        }

        // Oyuncuyu sırtına alır; en yakın iniş yerine doğru taşır.
        private static void Lift(Hazard h, Player p, SlimeController s, Fix dir)
        {
            // Lift only records the carry; Carry calls Hold every tick to keep the player on the
            // crab.
            h.Carried = p.Id;
            h.Presses = 0;
            h.Haul = Fix.Zero;
            // The push side is only the fallback direction when NearestDrop finds no candidate.
            h.Dir = NearestDrop(h.X, dir);
            if (s.playerPhysics != null) s.playerPhysics.UnGround(true, true);
            DebugCarries++;
        }

        // Taşıma yönü: en yakın yerleşmemiş parça ya da kumun bittiği kenar.
        private static Fix NearestDrop(Fix x, Fix fallback)
        {
            // Only the sign of the direction is returned. The 10000 start means any candidate
            // beats the fallback. Example: from x 0, a non-solid chunk at -3 beats a free edge at
            // 3.4, giving -1.
            Fix best = (Fix)10000L; Fix dir = fallback;
            foreach (DeepSim.Chunk c in DeepSim.Chunks)
            {
                if (c.State == DeepSim.SandState.Solid) continue;
                Fix d = c.Home.x - x;
                if (Fix.Abs(d) < best) { best = Fix.Abs(d); dir = d >= Fix.Zero ? Fix.One : -Fix.One; }
            }
            // Yanında kum olmayan kenarlar da iniş yeridir.
            foreach (DeepSim.Chunk c in DeepSim.Chunks)
            {
                if (c.State != DeepSim.SandState.Solid) continue;
                for (int side = -1; side <= 1; side += 2)
                {
                    // Tests the point 0.4 past each side of a solid chunk's half width; it counts
                    // only if SandAt finds no other chunk there.
                    Fix nx = c.Home.x + (Fix)(long)side * (c.HalfWidth + (Fix)0.25f + (Fix)0.15);
                    if (SandAt(nx, out _)) continue;
                    Fix d = nx - x;
                    if (Fix.Abs(d) < best) { best = Fix.Abs(d); dir = d >= Fix.Zero ? Fix.One : -Fix.One; }
                }
            }
            return dir;
        }

        /// <summary>
        /// Shared result buffer for every cast; only the returned hit count is read.
        /// </summary>
        private static PhysicsParent[] carryHits = new PhysicsParent[32];

        // Taşıma yolu duvara ya da öldürücü zemine çarpıyor mu.
        internal static bool CarryClear(Vec2 from, Vec2 to, Fix radius)
        {
            DetPhysics phys = DetPhysics.Get();
            Vec2 d = to - from;
            // Samples about every 0.2 units, skipping the start point and including the end.
            // Example: a length of 1 gives 1/0.2 + 1 = 6 casts.
            int n = Math.Max(1, (int)(long)(Vec2.Magnitude(d) / (Fix)0.2) + 1);
            // Only the wall and LethalTerrain layers block a carry.
            int mask = (1 << LayerMask.NameToLayer("wall")) | (1 << LayerMask.NameToLayer("LethalTerrain"));
            for (int i = 1; i <= n; i++)
                if (phys.CircleCastAll(from + d * ((Fix)i / (Fix)n), radius, mask, ref carryHits) > 0) return false;
            return true;
        }

        private static void Carry(Hazard h, Fix dt)
        {
            Player p = PlayerHandler.Get().GetPlayer(h.Carried);
            SlimeController s = p != null && p.IsAlive ? PlayerKill.SlimeOf(p) : null;
            // If the carried slime is gone, the lock is freed and the crab finishes without a
            // throw.
            if (s == null || s.IsDestroyed || !s.gameObject.activeInHierarchy)
            { CancerBeam.PlayerLocks.Release(h.Carried); h.Carried = -1; End(h); return; }
            h.Haul += dt;
            // Three jump presses during the carry free the player.
            if (p.jumpButton_PressedThisFrame()) h.Presses++;
            Fix nx = h.X + h.Dir * HazardTuning.CrabCarry * dt;
            bool gone = !SandAt(nx, out Fix top);
            Fix r = s.playerPhysics != null ? s.playerPhysics.radius : DeepTuning.PlayerRadius * p.Scale;
            // The carry height is at least CrabLift and always clears the player's radius by 0.3.
            Fix up = Fix.Max(HazardTuning.CrabLift, r + (Fix)0.3);
            var to = new Vec2(nx, top + up);
            // The path is only tested where sand still exists; running off the sand already ends
            // the carry.
            bool blocked = !gone && !CarryClear(s.body.position, to, r);
            // The crab advances only on a clear step, so X and Top keep their last valid values
            // otherwise.
            if (!gone && !blocked) { h.X = nx; h.Top = top; }
            DebugCarryTicks++;
            // Distance is estimated as haul time times carry speed, not measured from positions.
            DebugCarryFar = Mathf.Max(DebugCarryFar, (float)h.Haul * (float)HazardTuning.CrabCarry);
            bool shake = h.Presses >= 3;
            if (gone || blocked || shake || h.Haul >= HazardTuning.CrabHaul)
            {
                CancerBeam.PlayerLocks.Release(p.Id);
                h.Carried = -1;
                // Breaking free or hitting a wall throws the player back against Dir; reaching the
                // edge or the full CrabHaul time throws them forward with CrabThrow.
                if (shake || blocked)
                {
                    // Kurtulan ya da duvara takılan geri savrulur.
                    DebugCarryBreaks++;
                    Launch(s, new Vec2(-h.Dir * (Fix)8L, (Fix)16L)); // ileriden geri savrulur
                }
                else Launch(s, new Vec2(h.Dir * HazardTuning.CrabThrow, (Fix)15L));
            }
            else
                CancerBeam.PlayerLocks.Hold(p.Id, s, new Vec2(h.X, h.Top + up), false);
            // The same conditions that released the player end the crab, so each crab carries at
            // most once.
            if (gone || blocked || shake || h.Haul >= HazardTuning.CrabHaul) End(h);
        }

        // --- MORAY: uyarıdan sonra ısırır ---

        private static void Moray(Hazard h)
        {
            // After MorayWarn, the strike kills anyone in the box on every tick from MorayFrom up
            // to MorayBite, so entering late in the window still kills.
            if (h.Phase == HazardPhase.Windup) { if (h.T >= HazardTuning.MorayWarn) Next(h, HazardPhase.Strike); return; }
            if (h.T >= HazardTuning.MorayFrom && h.T < HazardTuning.MorayBite)
                KillIn(h, HazardTuning.MorayWide, HazardTuning.MorayHigh, CauseOfDeath.MINE);
            if (h.T >= HazardTuning.MorayTime) End(h);
        }

        // --- GAZ: bir kez yakındakileri fırlatır ---

        private static void Gas(Hazard h)
        {
            if (h.Phase == HazardPhase.Windup) { if (h.T >= HazardTuning.GasWarn) Next(h, HazardPhase.Strike); return; }
            // Spent makes the launch happen only on the first Strike tick; the hazard then idles
            // until GasTime.
            if (!h.Spent)
            {
                h.Spent = true;
                foreach (Player p in ShadowClones.Combatants())
                {
                    if (p == null || !p.IsAlive || p.Position == Vec2.zero) continue;
                    Fix dx = p.Position.x - h.X;
                    // Only the upper height is limited; there is no lower bound on y.
                    if (Fix.Abs(dx) > HazardTuning.GasWide || p.Position.y > h.Top + HazardTuning.GasHigh) continue;
                    // Sideways speed grows with distance from the centre. Example: dx -3 gives x
                    // velocity -6 and GasLaunch upward.
                    Launch(PlayerKill.SlimeOf(p), new Vec2(dx * (Fix)2L, HazardTuning.GasLaunch));
                    DebugLaunches++;
                }
            }
            if (h.T >= HazardTuning.GasTime) End(h);
        }

        // --- SANDIK: yaklaşan açar; sağlamsa yetenek verir, değilse açanı yutup ısırır ---

        private static void Chest(Hazard h)
        {
            // After ChestRise, an unopened chest lasts until ChestStay; once opened, ChestOpen is
            // counted from the moment of opening.
            if (h.Phase == HazardPhase.Windup) { if (h.T >= HazardTuning.ChestRise) Next(h, HazardPhase.Strike); return; }
            if (h.Opened)
            {
                // A bad chest keeps pulling in its opener every tick until Swallow marks it Spent;
                // this starts on the tick after opening.
                if (!h.Good && !h.Spent) Swallow(h);
                if (h.T >= HazardTuning.ChestOpen) End(h);
                return;
            }
            // Kimse açmazsa süre dolunca kaybolur.
            if (h.T >= HazardTuning.ChestStay) { End(h); return; }
            foreach (Player p in ShadowClones.Combatants())
            {
                if (p == null || !p.IsAlive || p.Position == Vec2.zero) continue;
                // The first combatant within ChestReach of the point one unit above the sand opens
                // it.
                if (Vec2.SqrMagnitude(p.Position - new Vec2(h.X, h.Top + Fix.One)) > HazardTuning.ChestReach * HazardTuning.ChestReach) continue;
                h.Opened = true;
                // The timer restarts so ChestOpen and ChestLunge count from the opening.
                h.T = Fix.Zero;
                h.Target = p.Id;   // açan hedef olur
                h.Look = p.Position; // ısırma o noktadan süzülür
                if (h.Good) Gift(p, h);
                else if (Immune(p)) { h.Spat = true; h.Spent = true; Bite(p, h, CauseOfDeath.MINE); } // korunan fırlatılır
                break;
            }
        }

        // Açanı ağza çekip süre dolunca ısırır.
        private static void Swallow(Hazard h)
        {
            Player p = TargetOf(h);
            SlimeController s = p != null ? PlayerKill.SlimeOf(p) : null;
            // If the opener vanishes, the chest stops trying; nothing was held that tick, so there
            // is nothing to release.
            if (p == null || s == null || s.IsDestroyed) { h.Spent = true; return; }
            Vec2 mouth = new Vec2(h.X, h.Top + (Fix)1.5);
            // u runs from 0 to 1 over ChestLunge, and u² eases the pull. Example: halfway through,
            // u 0.5 has moved the player a quarter of the way to the mouth.
            Fix u = Fix.Min(h.T / HazardTuning.ChestLunge, Fix.One);
            if (s.gameObject.activeInHierarchy)
            {
                // Açıldığı yerden ağıza doğru süzülür.
                CancerBeam.PlayerLocks.Hold(p.Id, s, h.Look + (mouth - h.Look) * (u * u), false);
                DebugSwallowTicks++;
            }
            // The bite happens once, on the first tick with T at or past ChestLunge, after the
            // lock is released.
            if (h.T < HazardTuning.ChestLunge) return;
            h.Spent = true;
            CancerBeam.PlayerLocks.Release(p.Id);
            Bite(p, h, CauseOfDeath.MINE);
            DebugBites++;
        }

        // Sandığın üstüne rastgele bir yetenek topu bırakır.
        private static void Gift(Player p, Hazard h)
        {
            SlimeController s = PlayerKill.SlimeOf(p);
            NamedSpriteList icons = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
            DynamicAbilityPickup proto = s != null ? pickupRef(s) : null;
            // The opener's slime supplies the pickup prototype; without it, or with no icons
            // loaded, nothing is given and a warning is logged.
            if (proto == null || icons == null || icons.sprites.Count == 0)
            {
                Plugin.Log.LogWarning($"Sandik yetenek veremedi: top {proto != null}, simgeler {(icons != null ? icons.sprites.Count : -1)}");
                return;
            }
            NamedSprite pick = RandomAbility.GetRandomAbilityPrefab(proto.abilityIcons, proto.abilityIcons_demo);
            if (pick.associatedGameObject == null || pick.sprite == null) return;
            // The pickup appears 1.5 above the sand, at the chest's mouth height, and is started
            // with an upward direction.
            DynamicAbilityPickup p2 = FixTransform.InstantiateFixed(proto, new Vec2(h.X, h.Top + (Fix)1.5));
            p2.InitPickup(pick.associatedGameObject, pick.sprite, Vec2.up);
            DebugGifts++;
        }

        // --- SOLUCAN: kum altından hedefe sokulur, nişan alıp ısırır ---

        private static void Worm(Hazard h, Fix dt)
        {
            if (h.Phase == HazardPhase.Windup)
            {
                // Burrows toward the target at WormSpeed, but only onto points that have sand.
                // Without a target dx is zero, so the next check goes straight to Aim.
                Player t = TargetOf(h);
                Fix dx = t != null ? t.Position.x - h.X : Fix.Zero;
                Fix rem = HazardTuning.WormSpeed * dt;
                Fix nx = h.X + (Fix.Abs(dx) <= rem ? dx : (Fix)Fix.Sign(dx) * rem);
                if (SandAt(nx, out Fix top)) { h.X = nx; h.Top = top; } // sokulurken tabanı kumun profilini izler
                // Aiming starts either at WormWarn or once within one unit of the target.
                if (h.T >= HazardTuning.WormWarn || Fix.Abs(dx) < Fix.One) Next(h, HazardPhase.Aim);
                return;
            }
            if (h.Phase == HazardPhase.Aim) { if (h.T >= HazardTuning.WormAim) Next(h, HazardPhase.Strike); return; }
            // Kills on every tick from WormFrom up to WormTo of Strike, then lingers until
            // WormTime.
            if (h.T >= HazardTuning.WormFrom && h.T < HazardTuning.WormTo)
                KillIn(h, HazardTuning.WormWide, HazardTuning.WormHigh, CauseOfDeath.MINE);
            if (h.T >= HazardTuning.WormTime) End(h);
        }

        // --- YANARDÖNİŞ: görünür karıncalanma, ardından kimyasal havuz ---

        private static void Geyser(Hazard h)
        {
            if (h.Phase == HazardPhase.Windup) { if (h.T >= HazardTuning.GeyserWarn) Next(h, HazardPhase.Strike); return; }
            // The acid box is deadly from the start of Strike until GeyserHot; the hazard stays
            // until GeyserTime.
            if (h.T < HazardTuning.GeyserHot)
                KillIn(h, HazardTuning.GeyserWide, HazardTuning.GeyserHigh, CauseOfDeath.ACID);
            if (h.T >= HazardTuning.GeyserTime) End(h);
        }

        // --- GÖZ: yakındakileri kendine çeker, altına gireni ısırır ---

        private static void Eye(Hazard h, Fix dt)
        {
            if (h.Phase == HazardPhase.Windup) { if (h.T >= HazardTuning.EyeWarn) Next(h, HazardPhase.Strike); return; }
            // Pull, bite range and Look are all measured from the eye point 1.5 above the sand.
            var ep = new Vec2(h.X, h.Top + (Fix)1.5);
            Fix best = Fix.MaxValue;
            foreach (Player p in ShadowClones.Combatants())
            {
                if (p == null || !p.IsAlive || p.Position == Vec2.zero) continue;
                if (CancerBeam.PlayerLocks.Locked(p.Id)) continue; // zaten tutuluyor
                Vec2 to = ep - p.Position;
                Fix d = Vec2.SqrMagnitude(to);
                // Look follows the nearest unheld player even beyond EyeReach.
                if (d < best) { best = d; h.Look = p.Position; }
                if (d > HazardTuning.EyeReach * HazardTuning.EyeReach) continue;
                if (OnSand(p, out SlimeController s))
                {
                    Fix r = DeepTuning.PlayerRadius * p.Scale;
                    // Kumdaki oyuncu göze doğru kum üstünde kaydırılır.
                    Fix dir = (Fix)Fix.Sign(to.x);
                    Fix nx = p.Position.x + dir * HazardTuning.EyePull * dt;
                    DeepSim.Chunk gen = DeepSim.ChunkUnderX(nx);
                    // The player is moved only onto solid sand and is re-attached to that chunk's
                    // platform at surface height plus their radius.
                    if (gen != null && gen.State == DeepSim.SandState.Solid)
                    {
                        // AttachToGround may change groundedSpeed, so it is restored afterwards.
                        Fix keep = s.playerPhysics.groundedSpeed;
                        s.playerPhysics.AttachToGround(gen.Platform, new Vec2(nx, gen.Top + r));
                        s.playerPhysics.groundedSpeed = keep;
                        DebugPulled++;
                    }
                }
                // Havadaki oyuncu göze doğru itilir.
                else if (s != null && !s.IsDestroyed && s.body != null && s.gameObject.activeInHierarchy)
                {
                    // Adds to the existing velocity, so the pull builds up over the ticks a player
                    // stays airborne in reach.
                    s.body.selfImposedVelocity += Vec2.NormalizedSafe(to) * HazardTuning.EyeFloatPull;
                    DebugPulled++;
                }
                // Only players within EyeReach get here; anyone horizontally within EyeSwallow and
                // below Top + 3 is bitten, pulled or not.
                if (Fix.Abs(to.x) < HazardTuning.EyeSwallow && p.Position.y < h.Top + (Fix)3L)
                    Bite(p, h, CauseOfDeath.MINE);
            }
            if (h.T >= HazardTuning.EyeTime) End(h);
        }

        // --- KOL: uyarıdan sonra Kraken kolu çağrılır, süre dolunca çekilir ---

        private static void Arm(Hazard h)
        {
            if (h.Phase == HazardPhase.Windup)
            {
                // The arm is summoned once, at the switch to Strike, 0.2 below the sand top.
                if (h.T >= HazardTuning.ArmWarn)
                {
                    Next(h, HazardPhase.Strike);
                    KrakenSim.SummonArm(new Vec2(h.X, h.Top - (Fix)0.2));
                }
                return;
            }
            // The hazard ends as soon as KrakenSim.Lone reads false. Past ArmTime it calls
            // EndLone(false) on every tick until then.
            if (!KrakenSim.Lone) { End(h); return; }
            if (h.T >= HazardTuning.ArmTime) KrakenSim.EndLone(false);
        }
    }
}
