/*
 * Simulates breakable sand blocks and explosive mines on an aqua map, in fixed-point steps that
 * run alongside the game's deterministic physics. Setup rebuilds every static list from the map
 * definition and the matching platform objects, and indexes chunks and mines by GameObject
 * instance id so that collision and ray callbacks can find them. BeforePhysics runs before each
 * physics step: it pins sand in place, pulls tethered mines back toward their anchors, floats free
 * mines, and records rock velocities. RockCollided, RayHit, Swallow and Dig change chunk and mine
 * states, and Tick advances their timers once per simulation tick before handing on to the kraken,
 * hazard, debris and gate simulations. All state is static, so Clear must run between maps; Setup
 * calls it first.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using MiraVia.Core;
using MiraVia.Shared;

namespace MiraVia.Maps.Aqua
{
    internal static class DeepSim
    {
        /// <summary>
        /// Set by Setup when a map is given, and turned off again there when the map has no sand,
        /// no mines and no kraken. RayHit ignores every hit while this is false.
        /// </summary>
        public static bool Active { get; private set; }
        /// <summary>
        /// True once at least one DeepSand block has been matched to a live platform in Setup.
        /// </summary>
        public static bool HasSand { get { return Chunks.Count > 0; } }
        /// <summary>
        /// Kept in map block order; each Chunk.Index equals its position here, and Neighbour relies
        /// on that to step left or right.
        /// </summary>
        public static readonly List<Chunk> Chunks = new List<Chunk>();
        /// <summary>
        /// Map mines come first, with Index equal to their map slot; free clones are appended with
        /// Index 1000 + serial and removed by TickMines once finished.
        /// </summary>
        public static readonly List<Mine> Mines = new List<Mine>();

        /// <summary>
        /// Both maps are keyed by GameObject instance id, so a collider's object leads straight to
        /// its record; entries for free mines are dropped when the mine is removed.
        /// </summary>
        private static readonly Dictionary<int, Chunk> chunkByGo = new Dictionary<int, Chunk>();
        private static readonly Dictionary<int, Mine> mineByGo = new Dictionary<int, Mine>();
        /// <summary>
        /// Rebuilt at the end of every BeforePhysics, so RockCollided judges impact by the rock's
        /// velocity before the step that produced the contact.
        /// </summary>
        private static readonly Dictionary<int, Vec2> rockVelocity = new Dictionary<int, Vec2>();
        /// <summary>
        /// Caches, per physics-parent id, whether a circle carries BounceBall, so GetComponent runs
        /// once per body rather than every tick.
        /// </summary>
        private static readonly Dictionary<int, bool> isRock = new Dictionary<int, bool>();
        /// <summary>
        /// Explosion colliders already handled by CheckBlasts; each blast can fuse mines only on
        /// the first tick it is seen. Emptied only by Clear.
        /// </summary>
        private static readonly HashSet<int> seenBlasts = new HashSet<int>();
        /// <summary>
        /// Neighbour platforms whose colliders MuteNeighbours switched off, waiting for Unmute to
        /// switch them back on.
        /// </summary>
        private static readonly List<StickyRoundedRectangle> muted = new List<StickyRoundedRectangle>();
        /// <summary>
        /// Free mines due for removal are collected here so that Mines is not modified while
        /// TickMines is still looping over it.
        /// </summary>
        private static readonly List<Mine> finished = new List<Mine>();
        /// <summary>
        /// -1 after Clear, so the first Tick of a map always runs.
        /// </summary>
        private static int lastTick = -1;
        /// <summary>
        /// -2 marks "layers not looked up yet"; Unity returns -1 for a missing layer name, so -2
        /// cannot be mistaken for a real result.
        /// </summary>
        private static int itemLayer = -2;
        /// <summary>
        /// Becomes true once any mine is rescaled, or cloned at a non-unit scale, which turns on
        /// the size-range test in OddMine.
        /// </summary>
        private static bool oddMines;
        /// <summary>
        /// Number of free clones currently in Mines; Clone never lets it go above 20.
        /// </summary>
        private static int freeCount;
        /// <summary>
        /// Never reset, so clone names and Index values stay distinct across maps.
        /// </summary>
        private static int freeSerial;

        /// <summary>
        /// Multiplies both the sand refill wait and the mine respawn wait.
        /// </summary>
        internal static Fix DebugWaitScale = Fix.One;

        /// <summary>
        /// Sand goes Solid, then Cracking after Crack, then Gone after CrackTime, then Solid again
        /// after SandRefill.
        /// </summary>
        internal enum SandState { Solid, Cracking, Gone }
        /// <summary>
        /// Armed and Fuse count as live. Explode and Swallow lead to Gone; Phased returns to Armed;
        /// map mines go from Gone through Rising back to Armed, while free mines are removed.
        /// </summary>
        internal enum MineState { Armed, Fuse, Gone, Rising, Phased }
        /// <summary>
        /// Chooses RayHit's effect; Other, and anything not listed in its switch, sets the mine
        /// off.
        /// </summary>
        internal enum Ray { Other, Grow, Shrink, Clone, Quantum }

        /// <summary>
        /// Runtime record for one DeepSand block and the components of its platform.
        /// </summary>
        internal sealed class Chunk
        {
            public int Index;
            public StickyRoundedRectangle Platform;
            public GameObject Go;
            public DPhysicsRoundedRect Rr;
            public BoplBody Body;
            public AnimateVelocity Av;
            /// <summary>
            /// Home is the current rest position and Home0 the position from the map; SinkSand
            /// moves Home (and Top) down relative to Home0 and Top0.
            /// </summary>
            public Vec2 Home;
            public Vec2 Home0;
            public Fix HalfWidth;
            /// <summary>
            /// Surface height, Y + H + R from the map. For example Y = -5, H = 1, R = 0.5 gives Top
            /// = -3.5; it is used by rock contacts, hops, refill checks and keep-on-sand.
            /// </summary>
            public Fix Top;
            public Fix Top0;
            public SandState State;
            /// <summary>
            /// Counts up from zero in each state: the time spent cracking, then the time spent
            /// gone.
            /// </summary>
            public Fix T;
            /// <summary>
            /// Set on refill so that BeforePhysics snaps the body back to Home once its collider is
            /// initialised.
            /// </summary>
            public bool Reset;
            public int Cracks;
            public int Collapses;
            public int Refills;
            /// <summary>
            /// Dig count toward a crack; TickSand removes one each time DigAge reaches DigHeal.
            /// </summary>
            public int Digs;
            public Fix DigX;
            public Fix DigAge;
        }

        /// <summary>
        /// Runtime record for one mine: a map mine tethered to an anchor, or a free clone that
        /// floats.
        /// </summary>
        internal sealed class Mine
        {
            public int Index;
            /// <summary>
            /// Rest and respawn position; the tether spring pulls toward it.
            /// </summary>
            public Vec2 Pos;
            /// <summary>
            /// The tether point sits at Pos.x and this height.
            /// </summary>
            public Fix AnchorY;
            public MineState State;
            /// <summary>
            /// Counts down in Fuse, Phased and Rising, and counts up in Gone.
            /// </summary>
            public Fix T;
            public int Booms;
            public StickyRoundedRectangle Platform;
            public GameObject Go;
            public DPhysicsRoundedRect Rr;
            public BoplBody Body;
            public AnimateVelocity Av;
            public bool Reset;
            /// <summary>
            /// Last position seen in BeforePhysics; touches, blasts, chain range, clones and the
            /// explosion all use this value instead of reading the body again.
            /// </summary>
            public Vec2 At;
            /// <summary>
            /// Greatest distance the body may move from Anchor before Tether clamps it.
            /// </summary>
            public Fix Reach;
            /// <summary>
            /// Player id holding the mine with a magnet gun, or -1; once the mine is let go,
            /// Thrower and Grace spare that player from a touch for MineThrowGrace.
            /// </summary>
            public int Holder = -1;
            public int Thrower = -1;
            public Fix Grace;
            /// <summary>
            /// Scale eases toward ScaleTo in BeforePhysics at ScaleSpeed per 60 ticks.
            /// </summary>
            public Fix Scale = Fix.One;
            public Fix ScaleTo = Fix.One;
            /// <summary>
            /// Free clones float instead of being tethered, burn down Life, and are removed once
            /// FreeGone has passed after they go off.
            /// </summary>
            public bool Free;
            /// <summary>
            /// Set whenever the record leaves Mines, through Clear or removal, so holders of the
            /// reference can tell it is dead.
            /// </summary>
            public bool Removed;
            public Fix Life;
            /// <summary>
            /// Touches are ignored until this has counted down to zero.
            /// </summary>
            public Fix ArmIn;
            public int Eats;
            public int Clones;
            public int Rescales;
            public int Phases;
            public Vec2 EatAt;
            /// <summary>
            /// True while the platform exists and has not been destroyed.
            /// </summary>
            public bool HasBody { get { return Platform != null && !Platform.IsDestroyed && Go != null; } }
            public bool Live { get { return State == MineState.Armed || State == MineState.Fuse; } }
            public Vec2 Anchor { get { return new Vec2(Pos.x, AnchorY); } }
        }

        /// <summary>
        /// Diagnostic counters and maxima that are incremented as events happen; Clear resets
        /// DebugMineFarthest and none of the others.
        /// </summary>
        internal static int DebugKeptOnSand;
        internal static int DebugCompositePins;
        internal static int DebugRockHits;
        internal static int DebugCollapses;
        internal static int DebugRefills;
        internal static int DebugMineBooms;
        internal static int DebugChainBooms;
        internal static int DebugMineRespawns;
        internal static int DebugHops;
        internal static int DebugItemTriggers;
        internal static int DebugRayTriggers;
        internal static int DebugRockMine;
        internal static int DebugDigs;
        internal static int DebugMineThrows;
        internal static int DebugRaySand;
        internal static int DebugMineEaten;
        internal static int DebugMineClones;
        internal static int DebugMineScales;
        internal static int DebugMinePhases;
        internal static int DebugFreeRemoved;
        internal static float DebugMineFarthest;
        internal static float DebugMaxImpact;

        /// <summary>
        /// Looks up the layer indices on the first call only, guarded by the -2 sentinel in
        /// itemLayer.
        /// </summary>
        private static void Layers()
        {
            if (itemLayer != -2) return;
            itemLayer = LayerMask.NameToLayer("item");
            projLayer = LayerMask.NameToLayer("Projectile");
            blastLayer = LayerMask.NameToLayer("Explosion");
            wallLayer = LayerMask.NameToLayer("wall");
            spellLayer = LayerMask.NameToLayer("spell");
            lethalLayer = LayerMask.NameToLayer("LethalTerrain");
        }

        /// <summary>
        /// Flags every mine as Removed before the list is emptied, resets the dependent
        /// simulations, and returns all per-map state to its start. freeSerial, the layer ids and
        /// the cached explosion prefab survive.
        /// </summary>
        public static void Clear()
        {
            Active = false;
            Chunks.Clear();
            foreach (Mine m in Mines) m.Removed = true;
            Mines.Clear();
            oddMines = false; freeCount = 0; DebugMineFarthest = 0;
            chunkByGo.Clear();
            mineByGo.Clear();
            KrakenSim.Clear();
            SandHazards.Clear();
            CityGate.Clear();
            AquaHeavy.Clear();
            AquaFire.Clear();
            AquaDebris.Clear();
            sandSinking = false;
            SandIsGhost = false;
            setupMap = null;
            rockVelocity.Clear();
            isRock.Clear();
            seenBlasts.Clear();
            muted.Clear();
            lastTick = -1;
        }

        /// <summary>
        /// blocks must line up with map.Blocks by index, and mineBodies with map.Mines; a null
        /// entry in either leaves a chunk out, or leaves a mine without a body.
        /// </summary>
        public static void Setup(AquaMapDef map, List<StickyRoundedRectangle> blocks,
            List<StickyRoundedRectangle> mineBodies = null)
        {
            Clear();
            if (map == null) return;
            Layers();
            Active = true;
            setupMap = map;
            // Routes water ray hits on the map to TryRayHit.
            AquaWater.RayHitHook = TryRayHit;
            AquaWater.Mirror();

            // Bounded by both lists, so extra blocks on either side are ignored.
            for (int i = 0; i < blocks.Count && i < map.Blocks.Length; i++)
            {
                AquaBlock b = map.Blocks[i];
                if (b.Style != AquaStyle.DeepSand || blocks[i] == null) continue;
                var c = new Chunk
                {
                    Index = Chunks.Count,
                    Platform = blocks[i],
                    Go = blocks[i].gameObject,
                    Rr = blocks[i].GetComponent<DPhysicsRoundedRect>(),
                    Body = blocks[i].GetComponent<BoplBody>(),
                    Av = blocks[i].GetComponent<AnimateVelocity>(),
                    Home = new Vec2((Fix)b.X, (Fix)b.Y),
                    HalfWidth = (Fix)b.W,
                    Top = (Fix)(b.Y + b.H + b.R),
                };
                c.Home0 = c.Home;
                c.Top0 = c.Top;
                Chunks.Add(c);
                chunkByGo[c.Go.GetInstanceID()] = c;
            }

            for (int i = 0; i < map.Mines.Length; i++)
            {
                AquaMine am = map.Mines[i];
                var m = new Mine
                {
                    Index = i, Pos = new Vec2((Fix)am.X, (Fix)am.Y),
                    AnchorY = (Fix)am.AnchorY, State = MineState.Armed,
                };
                m.At = m.Pos;
                // Tether length plus slack. For example Pos.y = -8 and AnchorY = -12 give Reach =
                // 4 + MineSlack.
                m.Reach = Fix.Abs(m.Pos.y - m.AnchorY) + DeepTuning.MineSlack;
                StickyRoundedRectangle srr = mineBodies != null && i < mineBodies.Count ? mineBodies[i] : null;
                if (srr != null)
                {
                    m.Platform = srr;
                    m.Go = srr.gameObject;
                    m.Rr = srr.GetComponent<DPhysicsRoundedRect>();
                    m.Body = srr.GetComponent<BoplBody>();
                    m.Av = srr.GetComponent<AnimateVelocity>();
                    if (m.Av != null) { m.Av.speed = (Fix)0.0001; m.Av.mu = Fix.Zero; }
                    mineByGo[m.Go.GetInstanceID()] = m;
                }
                Mines.Add(m);
            }
            // GhostRect compares small rounded rects against the height of the first chunk.
            if (Chunks.Count > 0) sandCenterY = Chunks[0].Home.y;
            // Active is turned off when there is nothing to simulate, but the three
            // sub-simulations below are still set up.
            if (Chunks.Count == 0 && Mines.Count == 0 && !map.HasKraken) Active = false;
            KrakenSim.Setup(map);
            SandHazards.Setup(map);
            CityGate.Setup(map);
        }

        public static Chunk ChunkOf(GameObject go)
        { Chunk c; return go != null && chunkByGo.TryGetValue(go.GetInstanceID(), out c) ? c : null; }
        public static Mine MineOf(GameObject go)
        { Mine m; return go != null && mineByGo.TryGetValue(go.GetInstanceID(), out m) ? m : null; }

        /// <summary>
        /// Hook handed to AquaWater. It treats every hit as Ray.Other with no direction, so a live
        /// mine that is hit goes off.
        /// </summary>
        public static bool TryRayHit(FixTransform ft) { return RayHit(ft, Ray.Other, Vec2.zero); }

        /// <summary>
        /// Returns true when the object is sand or a mine, meaning the hit is consumed, and false
        /// otherwise. Sand absorbs the ray with no change, and a mine that is not live still
        /// absorbs it. single chooses one clone instead of five.
        /// </summary>
        public static bool RayHit(FixTransform ft, Ray ray, Vec2 dir, bool single = false)
        {
            if (!Active || ft == null) return false;
            AquaDebris.RayHit(ft);
            if (ChunkOf(ft.gameObject) != null)
            {
                DebugRaySand++;
                return true;
            }
            Mine m = MineOf(ft.gameObject);
            if (m == null) return false;
            if (!m.Live) return true;
            switch (ray)
            {
                case Ray.Grow: case Ray.Shrink: Rescale(m, ray == Ray.Grow); break;
                case Ray.Clone: Clone(m, dir, single ? 1 : 5); break;
                case Ray.Quantum: Phase(m); break;
                default: DebugRayTriggers++; Explode(m, false); break;
            }
            return true;
        }

        /// <summary>
        /// Scales the target rather than the current size, so repeated hits compound: two grow hits
        /// give GrowBy squared times the old target, clamped to the ScaleMin..ScaleMax range.
        /// </summary>
        private static void Rescale(Mine m, bool grow)
        {
            Fix t = m.ScaleTo * (grow ? DeepTuning.GrowBy : DeepTuning.ShrinkBy);
            m.ScaleTo = Fix.Clamp(t, DeepTuning.ScaleMin, DeepTuning.ScaleMax);
            m.Rescales++;
            oddMines = true;
            DebugMineScales++;
        }

        /// <summary>
        /// Drops the mine from any magnet gun and hides it; TickMines counts T down and re-arms it
        /// with a 0.25 arming delay.
        /// </summary>
        private static void Phase(Mine m)
        {
            if (m.Holder >= 0) { Release(m); m.Holder = -1; }
            m.State = MineState.Phased;
            m.T = DeepTuning.PhaseTime;
            m.Phases++;
            DebugMinePhases++;
            if (m.HasBody) m.Go.SetActive(false);
        }

        /// <summary>
        /// Spreads up to count free copies evenly around the mine. The cap keeps freeCount at 20 or
        /// below: with 17 free mines and a count of 5, only 3 are made.
        /// </summary>
        private static void Clone(Mine src, Vec2 dir, int count)
        {
            int n = Mathf.Min(count, 20 - freeCount);
            if (n <= 0 || !src.HasBody || src.Rr == null) return;
            src.Clones++;
            // A zero direction falls back to up.
            Vec2 aim = Vec2.SqrMagnitude(dir) > Fix.Zero ? Vec2.NormalizedSafe(dir) : Vec2.up;
            // Two scaled mine radii plus 0.6, so each copy spawns clear of the source.
            Fix offset = DeepTuning.MineRadius * src.Scale * (Fix)2 + (Fix)0.6;
            // The source's slime-trail camera has its target texture detached while copying; the
            // finally block restores it even if duplication throws.
            var trail = src.Go.GetComponentInChildren<PlatformSlimeTrailCamera>(true);
            Camera cam = trail != null ? trail.GetComponent<Camera>() : null;
            RenderTexture held = cam != null ? cam.targetTexture : null;
            if (cam != null) cam.targetTexture = null;
            // Copies are initialised by the explicit Initialize call below, after their radius and
            // extents have been set; the flag is cleared again in finally.
            src.Rr.manuallyCallInit = true;
            try
            {
                for (int i = 0; i < n; i++)
                {
                    // Angles sit at half-step offsets from aim. With n = 5 they are 36, 108, 180,
                    // 252 and 324 degrees, so none points straight along the ray; with n = 1 the
                    // single copy goes opposite to it.
                    Fix a = Fix.PiTimes2 * ((Fix)i + (Fix)0.5) / (Fix)n;
                    Vec2 d = Vec2.ComplexMul(aim, new Vec2(a));
                    Vec2 p = src.At + d * offset;
                    GameObject go = ShootDuplicator.DuplicateObject(
                        p, src.Go, 36000, false, -1);
                    if (go == null) continue;
                    go.transform.SetParent(src.Go.transform.parent, true);
                    go.name = string.Format("MitarelMod_DeepMine_Free_{0}", freeSerial);
                    var rr = go.GetComponent<DPhysicsRoundedRect>();
                    rr.radius = DeepTuning.MineRadius;
                    rr.SetExtents(new Vec2((Fix)0.01, (Fix)0.01));
                    rr.Initialize();
                    // Scaled copies switch on the OddMine size test so that GhostRect still
                    // recognises them.
                    if (src.Scale != Fix.One) { rr.Scale = src.Scale; oddMines = true; }
                    BoplBody body = go.GetComponent<BoplBody>();
                    var srr = go.GetComponent<StickyRoundedRectangle>();
                    var mm = new Mine
                    {
                        Index = 1000 + freeSerial++, Pos = p, AnchorY = p.y,
                        At = p, State = MineState.Armed, Free = true,
                        Life = DeepTuning.FreeLife, ArmIn = DeepTuning.FreeArm,
                        Scale = src.Scale, ScaleTo = src.ScaleTo,
                        Platform = srr, Go = go, Rr = rr, Body = body,
                        Av = go.GetComponent<AnimateVelocity>(),
                    };
                    // Sends each copy outward along its own spawn direction.
                    if (body != null) body.velocity = d * DeepTuning.CloneKick;
                    // Every camera on the copy is switched off.
                    foreach (Camera camera in go.GetComponentsInChildren<Camera>(true))
                        camera.enabled = false;
                    mineByGo[go.GetInstanceID()] = mm;
                    Mines.Add(mm);
                    freeCount++;
                    DebugMineClones++;
                }
            }
            finally
            {
                src.Rr.manuallyCallInit = false;
                if (cam != null) cam.targetTexture = held;
            }
        }

        /// <summary>
        /// Returns false for a missing hole or one with negative mass, leaving the caller's normal
        /// handling in place, and true otherwise, including for a mine that is not live. The hole
        /// grows by inverseMass, or by 1 when that is not positive, and EatAt records the hole's
        /// centre.
        /// </summary>
        public static bool Swallow(Mine m, BlackHole hole, Fix inverseMass)
        {
            if (hole == null || hole.GetMass() < Fix.Zero) return false;
            if (!m.Live) return true;
            if (m.Holder >= 0) { Release(m); m.Holder = -1; }
            hole.Grow(inverseMass > Fix.Zero ? inverseMass : Fix.One, Fix.Zero);
            m.State = MineState.Gone;
            m.T = Fix.Zero;
            m.Eats++;
            m.EatAt = hole.dCircle != null ? hole.dCircle.position : m.At;
            DebugMineEaten++;
            if (m.HasBody) m.Go.SetActive(false);
            return true;
        }

        /// <summary>
        /// Recognises rescaled mine colliders: inverse x extent above 20 (the clones' 0.01 extent
        /// gives 100) and a radius inside the scaled range, with 0.05 of tolerance at each end.
        /// </summary>
        private static bool OddMine(RoundedRect r)
        {
            return oddMines
                && r.box.inverseExtents.x > (Fix)20
                && r.radius >= DeepTuning.MineRadius * DeepTuning.ScaleMin - (Fix)0.05
                && r.radius <= DeepTuning.MineRadius * DeepTuning.ScaleMax + (Fix)0.05;
        }

        public static Chunk ChunkOf(StickyRoundedRectangle p) { return p == null ? null : ChunkOf(p.gameObject); }

        // ---------------------------------------------------------------- helpers

        internal static Chunk Neighbour(Chunk c, int dir)
        {
            // Only the adjacent list entry is considered, so chunks need to be listed left to
            // right for joins to be found.
            int i = c.Index + dir;
            if (i < 0 || i >= Chunks.Count) return null;
            Chunk n = Chunks[i];
            // Require the same surface level too.
            bool joined = Fix.Abs(n.Home.x - c.Home.x) - n.HalfWidth - c.HalfWidth
                          - (Fix)0.5f < (Fix)0.3;
            return joined && n.Top == c.Top ? n : null;
        }

        /// <summary>
        /// True for rects with the mine radius, for any rescaled mine size, or for radius-0.25
        /// rects centred within 0.05 of the sand row's height.
        /// </summary>
        internal static bool GhostRect(RoundedRect r)
        {
            return r.radius == DeepTuning.MineRadius || OddMine(r)
                || (r.radius == (Fix)0.25f
                    && Fix.Abs(r.box.center.y - sandCenterY) < (Fix)0.05);
        }

        /// <summary>
        /// Gone chunks are deactivated, so this is false for them as well as for destroyed ones.
        /// </summary>
        private static bool Present(Chunk c)
        {
            return c != null && c.Platform != null && !c.Platform.IsDestroyed
                && c.Go.activeSelf;
        }

        // ---------------------------------------------------------------- physics tick

        public static void BeforePhysics(DetPhysics det)
        {
            // Sand is handled first, then mines, then the rock velocities that RockCollided will
            // read after the step.
            for (int i = 0; i < Chunks.Count; i++)
            {
                Chunk c = Chunks[i];
                if (!Present(c) || c.Rr == null) continue;
                // While sand is sinking, the snap happens on every tick so that bodies follow the
                // lowered Home; a throw from the body setter is swallowed and the flag stays set
                // for another try.
                if ((c.Reset || sandSinking) && c.Body != null && c.Rr.initHasBeenCalled)
                {
                    try { c.Body.position = c.Home; c.Reset = false; }
                    catch (System.Exception) { }
                }
                PinSand(c, det);
            }
            for (int i = 0; i < Mines.Count; i++)
            {
                Mine m = Mines[i];
                if (!m.HasBody || !m.Go.activeSelf || m.Rr == null) continue;
                if (m.Reset && m.Body != null && m.Rr.initHasBeenCalled)
                {
                    try
                    {
                        m.Body.position = m.Pos; m.Body.velocity = Vec2.zero;
                        // A respawned mine comes back at unit scale; TickMines has already set
                        // Scale and ScaleTo to one.
                        if (m.Rr.Scale != Fix.One) m.Rr.Scale = Fix.One;
                        m.At = m.Pos; m.Reset = false;
                    }
                    catch (System.Exception) { }
                }
                if (m.Scale != m.ScaleTo && m.Rr.initHasBeenCalled)
                {
                    // ScaleSpeed is applied per 60 calls. For example, with a ScaleSpeed of 3, a
                    // mine eases from 1 toward 1.5 in 0.05 steps, reaching it after 10 ticks.
                    Fix step = DeepTuning.ScaleSpeed / (Fix)60;
                    m.Scale = m.Scale < m.ScaleTo ? Fix.Min(m.Scale + step, m.ScaleTo)
                                                  : Fix.Max(m.Scale - step, m.ScaleTo);
                    try { m.Rr.Scale = m.Scale; } catch (System.Exception) { }
                }
                // Free mines float; every other mine with an active body is tethered.
                if (m.Free) { Float(m); continue; }
                Tether(m);
            }

            // Rock velocities are recorded each tick so a hit on the sand can be judged by them.
            rockVelocity.Clear();
            // Only sand hits use the recorded velocities, so the scan is skipped when there is no
            // sand.
            if (!HasSand) return;
            var circles = det.circles;
            for (int i = 0; i < circles.Length; i++)
            {
                var pp = circles.physicsParents[i];
                bool rock;
                if (!isRock.TryGetValue(pp.instanceId, out rock))
                {
                    rock = pp.fixTrans != null && pp.fixTrans.GetComponent<BounceBall>() != null;
                    isRock[pp.instanceId] = rock;
                }
                if (!rock) continue;
                rockVelocity[pp.instanceId] = circles.physicsBodies[i].velocity;
            }
        }

        /// <summary>
        /// Zeroes the motion and gives the body pinned mass on every tick. A composite collider has
        /// no body of its own, so its composite parent's combined body, found through the collider
        /// index, is pinned instead.
        /// </summary>
        private static void PinSand(Chunk c, DetPhysics det)
        {
            if (!c.Rr.IsComposite()) { PhysicsUtil.EditBody(c.Rr, delegate (ref PhysicsBody body)
            {
                body.velocity = Vec2.zero; body.angularVelocity = Fix.Zero; body.force = Vec2.zero;
                body.inverseMass = PhysicsUtil.PinnedInverseMass;
                body.inverseMomentOfInertia = PhysicsUtil.PinnedInverseMass;
            }); return; }
            int id = c.Rr.GetPhysicsParent().instanceId;
            CompositeBody comp = det.roundedRects.physicsBodies[det.roundedRects.ColliderIndex(id)].compositeParent;
            if (comp == null) return;
            comp.combinedBody.velocity = Vec2.zero;
            comp.combinedBody.angularVelocity = Fix.Zero;
            comp.combinedBody.force = Vec2.zero;
            comp.combinedBody.inverseMass = PhysicsUtil.PinnedInverseMass;
            comp.combinedBody.inverseMomentOfInertia = PhysicsUtil.PinnedInverseMass;
            DebugCompositePins++;
        }

        /// <summary>
        /// Skips mines whose collider or animator is off. A held mine is only tracked, and released
        /// if it is pulled more than 1.5 beyond Reach; otherwise a spring toward Pos with damping
        /// is applied and the body is clamped to the tether length.
        /// </summary>
        private static void Tether(Mine m)
        {
            if (m.Body == null || !m.Rr.initHasBeenCalled || !m.Rr.enabled
                || (m.Av != null && !m.Av.enabled)) return;
            MagnetGun hold = m.Body.IsBeingHeld() ? m.Body.magnetGunHolder : null;
            Vec2 p = m.Body.position;
            Vec2 anchor = m.Anchor;
            Vec2 off = p - anchor;
            Fix dist = Vec2.Magnitude(off);

            if (hold != null && !hold.IsDestroyed)
            {
                m.Holder = magnetInfoRef(hold).playerId;
                // Releasing here makes the next non-held tick record the holder as Thrower.
                if (dist > m.Reach + (Fix)1.5) Release(m);     // ripped free
                m.At = p; return;
            }
            if (m.Holder >= 0)
            {
                m.Thrower = m.Holder; m.Grace = DeepTuning.MineThrowGrace;
                m.Holder = -1; DebugMineThrows++;
            }
            // New velocity is (old velocity + (Pos - position) * MineSpring) * MineDamp, worked
            // out before the clamp.
            Vec2 v = (m.Body.velocity + (m.Pos - p) * DeepTuning.MineSpring) * DeepTuning.MineDamp;
            // Clamp example: anchor (0, -10), Reach 4, body at (0, -5). The distance of 5 exceeds
            // 4, so n = (0, 1) and the body moves to (0, -6); a velocity of (1, 2) loses its
            // outward 2 and becomes (1, 0).
            if (dist > m.Reach && dist > Fix.Zero)
            {
                Vec2 n = off / dist;
                p = anchor + n * m.Reach;
                m.Body.position = p;
                Fix into = Vec2.Dot(v, n);
                if (into > Fix.Zero) v -= n * into;
            }
            m.Body.velocity = v;
            m.Body.angularVelocity = Fix.Zero;
            m.At = p;
            DebugMineFarthest = Mathf.Max(DebugMineFarthest, (float)Vec2.Magnitude(p - m.Pos));
        }

        /// <summary>
        /// Like Tether, but with no spring or clamp: velocity is damped every tick, and FreeFall is
        /// taken off only while the mine is above the water surface.
        /// </summary>
        private static void Float(Mine m)
        {
            if (m.Body == null || !m.Rr.initHasBeenCalled || !m.Rr.enabled) return;
            MagnetGun hold = m.Body.IsBeingHeld() ? m.Body.magnetGunHolder : null;
            Vec2 p = m.Body.position;
            if (hold != null && !hold.IsDestroyed)
            {
                m.Holder = magnetInfoRef(hold).playerId;
                m.At = p; return;
            }
            if (m.Holder >= 0)
            {
                m.Thrower = m.Holder; m.Grace = DeepTuning.MineThrowGrace;
                m.Holder = -1; DebugMineThrows++;
            }
            Vec2 v = m.Body.velocity * DeepTuning.FreeDamp;
            if (AquaWater.Active && p.y > AquaWater.Surface) { v.y -= DeepTuning.FreeFall; }
            m.Body.velocity = v;
            m.Body.angularVelocity = Fix.Zero;
            m.At = p;
        }

        /// <summary>
        /// Tells the gun the item was taken before dropping it, so both the gun and the body let
        /// go.
        /// </summary>
        private static void Release(Mine m)
        {
            MagnetGun hold = m.Body != null ? m.Body.magnetGunHolder : null;
            if (hold != null && !hold.IsDestroyed) hold.OnItemWasStolen();
            m.Body?.Drop();
        }

        // ---------------------------------------------------------------- rock hit

        public static void RockCollided(CollisionInformation col)
        {
            FixTransform ft = col.colliderPP.fixTrans;
            if (ft == null) return;

            Mine m = MineOf(ft.gameObject);
            if (m != null)
            {
                // A mine blows when a rock reaches it.
                if (m.State == MineState.Armed || m.State == MineState.Fuse)
                { DebugRockMine++; Explode(m, false); }
                return;
            }

            Chunk c = ChunkOf(ft.gameObject);
            if (c == null || c.State != SandState.Solid) return;
            if (col.contactPoint.y < c.Top - (Fix)0.6) return;

            Vec2 vel;
            // Impact is the pre-step downward speed: a rock moving at (2, -9) gives 9. A rock with
            // no recorded velocity gives zero and never breaks sand.
            Fix impact = rockVelocity.TryGetValue(col.pp.instanceId, out vel) ? -vel.y : Fix.Zero;
            DebugRockHits++;
            DebugMaxImpact = Mathf.Max(DebugMaxImpact, (float)impact);
            if (impact < DeepTuning.RockBreakSpeed) return;

            Crack(c);
            Fix cx = col.contactPoint.x;
            Fix left = c.Home.x - c.HalfWidth, right = c.Home.x + c.HalfWidth;
            // With SeamReach 1 and a chunk spanning x = 3..7, a contact at x = 3.5 also cracks the
            // left neighbour.
            if (cx - left < DeepTuning.SeamReach) CrackIfSolid(Neighbour(c, -1));
            if (right - cx < DeepTuning.SeamReach) CrackIfSolid(Neighbour(c, 1));
        }

        private static void CrackIfSolid(Chunk c)
        {
            if (c != null && c.State == SandState.Solid && Present(c)) Crack(c);
        }

        /// <summary>
        /// Starts the crack timer and shakes the platform for CrackTime; TickSand removes the chunk
        /// once that time is up.
        /// </summary>
        private static void Crack(Chunk c)
        {
            c.State = SandState.Cracking; c.T = Fix.Zero; c.Cracks++;
            c.Platform.GetComponent<ShakablePlatform>()?.AddShake(
                DeepTuning.CrackTime, (Fix)0.07, 3, null, null);
        }

        internal static void DebugCrack(Chunk c) { Crack(c); }

        // Already-cracking or gone sand is left alone.
        public static void Dig(Chunk c, Fix x)
        {
            if (c == null || c.State != SandState.Solid || !Present(c)) return;
            c.Digs++; c.DigX = x; c.DigAge = Fix.Zero;
            DebugDigs++;
            if (c.Digs >= 3) { c.Digs = 0; Crack(c); }
        }

        // ---------------------------------------------------------------- time

        public static void Tick(Fix dt)
        {
            // Runs at most once per simulation tick, however many times it is called; while time
            // is stopped the step is zero, yet refill and trigger checks still run.
            int ticks = Updater.SimulationTicks;
            if (ticks == lastTick) return;
            lastTick = ticks;
            Fix step = GameTime.IsTimeStopped() ? Fix.Zero : dt;
            TickSand(step);
            // In sudden death, Deep maps make sand ghostly and pull grounded players onto it;
            // other maps sink the sand with its animation.
            if (GameSessionHandler.SuddenDeathInProgress && HasSand)
            {
                if (setupMap != null && setupMap.Deep) { SandIsGhost = true; KeepOnSand(); }
                else SinkSand();
            }
            if (Mines.Count > 0) TickMines(step);
            SandHazards.Tick(step);
            KrakenSim.Tick(step);
            AquaDebris.Tick(step);
            CityGate.Tick(step);
        }

        /// <summary>
        /// Looks at every combatant that is grounded on something other than sand. A player whose
        /// feet are no higher than the surface of a present chunk underneath is reattached to that
        /// chunk, one player radius above its Top.
        /// </summary>
        private static void KeepOnSand()
        {
            foreach (Player p in Abilities.Possession.ShadowClones.Combatants())
            {
                if (p == null || !p.IsAlive || p.Position == Vec2.zero) continue;
                SlimeController slime = Shared.PlayerKill.SlimeOf(p);
                if (slime == null || slime.IsDestroyed || slime.body == null
                    || slime.playerPhysics == null || !slime.playerPhysics.IsGrounded()) continue;
                StickyRoundedRectangle ground = slime.playerPhysics.getAttachedGround();
                if (ground == null || ChunkOf(ground) != null) continue;		// already on the sand
                Vec2 pos = slime.body.position;
                Chunk under = ChunkUnder(pos.x);
                Fix rowRadius = DeepTuning.PlayerRadius * p.Scale;
                if (!Present(under) || under.State == SandState.Gone
                    || pos.y - rowRadius > under.Top) continue;
                slime.playerPhysics.AttachToGround(under.Platform, new Vec2(pos.x, under.Top + rowRadius));
                DebugKeptOnSand++;
            }
        }

        internal static Chunk ChunkUnderX(Fix x) { return ChunkUnder(x); }

        /// <summary>
        /// The first chunk in list order whose half-width plus 0.3 covers x wins. A chunk at x = 10
        /// with half-width 2 covers 7.7 to 12.3.
        /// </summary>
        private static Chunk ChunkUnder(Fix x)
        {
            for (int i = 0; i < Chunks.Count; i++)
            {
                Chunk c = Chunks[i];
                if (Fix.Abs(x - c.Home.x) <= c.HalfWidth + (Fix)0.25f + (Fix)0.05) return c;
            }
            return null;
        }

        /// <summary>
        /// Takes the deepest drop of any present chunk's animated home below its start, and moves
        /// every chunk down by that amount. An animated home at y -6 against a Home0.y of -5 gives
        /// a drop of -1, so Top0 = -3 becomes Top = -4.
        /// </summary>
        private static void SinkSand()
        {
            Fix drop = Fix.Zero;
            for (int i = 0; i < Chunks.Count; i++)
            {
                Chunk c = Chunks[i];
                if (!Present(c) || c.Av == null) continue;
                drop = Fix.Min(drop, c.Av.HomePosition.y - c.Home0.y);
            }
            if (drop >= Fix.Zero) return;
            // Stays true until Clear, so BeforePhysics keeps snapping bodies to Home.
            sandSinking = true;
            for (int i = 0; i < Chunks.Count; i++)
            {
                Chunk c = Chunks[i];
                c.Home = new Vec2(c.Home0.x, c.Home0.y + drop);
                c.Top = c.Top0 + drop;
            }
        }

        /// <summary>
        /// Heals digs on solid chunks, turns a cracking chunk into Gone and deactivates it once
        /// CrackTime has passed, and counts Gone chunks toward a refill; solid chunks skip the
        /// timer section.
        /// </summary>
        private static void TickSand(Fix step)
        {
            for (int i = 0; i < Chunks.Count; i++)
            {
                Chunk c = Chunks[i];
                if (c.Platform == null || c.Platform.IsDestroyed) continue;
                if (c.Digs > 0 && c.State == SandState.Solid)
                {
                    c.DigAge += step;
                    if (c.DigAge >= DeepTuning.DigHeal) { c.Digs--; c.DigAge = Fix.Zero; }
                }
                switch (c.State)
                {
                    case SandState.Cracking:
                        c.T += step;
                        if (c.T < DeepTuning.CrackTime) continue;
                        c.State = SandState.Gone; c.T = Fix.Zero; c.Collapses++; DebugCollapses++;
                        c.Go.SetActive(false);
                        continue;
                    case SandState.Gone:
                        break;
                    default:
                        continue;
                }
                c.T += step;
                if (c.T < DeepTuning.SandRefill * DebugWaitScale) continue;
                // When someone is in the hole, T is set back by SandRetry, so the refill is tried
                // again SandRetry later rather than after a full wait.
                if (SomeoneInHole(c)) { c.T = DeepTuning.SandRefill * DebugWaitScale - DeepTuning.SandRetry; continue; }
                c.State = SandState.Solid; c.T = Fix.Zero; c.Reset = true;
                c.Refills++; DebugRefills++;
                c.Go.SetActive(true);
            }
        }

        /// <summary>
        /// The region is HalfWidth + 1.25 on each side of Home.x, from 12 below Top to 1.6 above
        /// it. Players at the exact origin are treated as absent.
        /// </summary>
        private static bool SomeoneInHole(Chunk c)
        {
            Fix width = c.HalfWidth + (Fix)0.25f + Fix.One;
            var players = PlayerHandler.Get().PlayerList();
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null || !p.IsAlive || p.Position == Vec2.zero) continue;
                Vec2 pos = p.Position;
                if (Fix.Abs(pos.x - c.Home.x) >= width) continue;
                if (pos.y < c.Top + (Fix)1.6 && pos.y > c.Top - (Fix)12) return true;
            }
            return false;
        }

        /// <summary>
        /// Seconds left until a refill, never below zero, or -1 when the chunk is not Gone.
        /// </summary>
        internal static float RefillIn(Chunk c)
        {
            return c.State == SandState.Gone
                ? Mathf.Max(0f, (float)(DeepTuning.SandRefill * DebugWaitScale - c.T)) : -1f;
        }

        // ---------------------------------------------------------------- neighbours

        public static bool MuteNeighbours(StickyRoundedRectangle current)
        {
            Chunk c = ChunkOf(current);
            if (c == null) return false;
            muted.Clear();
            for (int dir = -1; dir <= 1; dir += 2)
            {
                Chunk n = Neighbour(c, dir);
                if (!Present(n) || n.Rr == null || !n.Rr.enabled) continue;
                n.Rr.enabled = false;
                muted.Add(n.Platform);
            }
            return muted.Count > 0;
        }

        /// <summary>
        /// Re-enables every platform that the last MuteNeighbours call switched off and forgets
        /// them.
        /// </summary>
        public static void Unmute()
        {
            for (int i = 0; i < muted.Count; i++)
            {
                StickyRoundedRectangle s = muted[i];
                if (s != null && !s.IsDestroyed) s.GetComponent<DPhysicsRoundedRect>().enabled = true;
            }
            muted.Clear();
        }

        // ---------------------------------------------------------------- hopping

        public static void Hop(PlayerPhysics physics, PlayerBody body)
        {
            Chunk here = ChunkOf(physics.getAttachedGround());
            if (here == null || body == null) return;
            Vec2 pos = body.position;
            if (pos.y < here.Top) return;
            Fix edge = here.HalfWidth + (Fix)0.125f;
            Chunk land = null;
            if (pos.x > here.Home.x + edge) land = Neighbour(here, 1);
            else if (pos.x < here.Home.x - edge) land = Neighbour(here, -1);
            if (!Present(land) || land.State == SandState.Gone) return;
            Fix speed = physics.groundedSpeed;
            physics.AttachToGround(land.Platform, pos);
            physics.groundedSpeed = speed;
            DebugHops++;
        }

        // ---------------------------------------------------------------- mines

        private static void TickMines(Fix step)
        {
            DetPhysics det = DetPhysics.Get();
            for (int i = 0; i < Mines.Count; i++)
            {
                Mine m = Mines[i];
                if (m.Grace > Fix.Zero) m.Grace -= step;
                if (m.ArmIn > Fix.Zero) m.ArmIn -= step;
                if (m.Free)
                {
                    if (m.Live)
                    {
                        m.Life -= step;
                        // A free mine also goes off when it leaves the area, beyond |x| = 160 or
                        // below y = -70.
                        if (m.Life <= Fix.Zero || Fix.Abs(m.At.x) > (Fix)160
                            || m.At.y < (Fix)(-70)) { Explode(m, false); continue; }
                    }
                }
                switch (m.State)
                {
                    case MineState.Armed:
                        if (m.ArmIn <= Fix.Zero && Touched(m, det)) Explode(m, false);
                        break;
                    case MineState.Fuse:
                        m.T -= step;
                        if (m.T <= Fix.Zero) Explode(m, true);
                        break;
                    case MineState.Phased:
                        m.T -= step;
                        if (m.T <= Fix.Zero)
                        {
                            m.State = MineState.Armed;
                            m.ArmIn = (Fix)0.25f;
                            if (m.HasBody) m.Go.SetActive(true);
                        }
                        break;
                    case MineState.Gone:
                        m.T += step;
                        if (m.Free)
                        {
                            if (m.T >= DeepTuning.FreeGone) finished.Add(m);
                            break;
                        }
                        if (m.T < DeepTuning.MineRespawn * DebugWaitScale) break;
                        // Respawn waits while a living player is within 3 units, checking again
                        // every 0.5.
                        if (PlayerNear(m.Pos, (Fix)3)) { m.T = DeepTuning.MineRespawn * DebugWaitScale - (Fix)0.5f; break; }
                        // Rising lasts MineRise before the mine is armed again at unit scale;
                        // BeforePhysics then puts its body back at Pos.
                        m.State = MineState.Rising; m.T = DeepTuning.MineRise;
                        break;
                    case MineState.Rising:
                        m.T -= step;
                        if (m.T > Fix.Zero) break;
                        m.State = MineState.Armed;
                        m.Scale = m.ScaleTo = Fix.One;
                        DebugMineRespawns++;
                        if (m.HasBody) { m.Reset = true; m.Go.SetActive(true); }
                        break;
                }
            }
            if (det != null) CheckBlasts(det);
            if (finished.Count == 0) return;
            for (int i = 0; i < finished.Count; i++)
            {
                Mine m = finished[i];
                Mines.Remove(m);
                m.Removed = true;
                freeCount--; DebugFreeRemoved++;
                if (m.Go != null)
                {
                    mineByGo.Remove(m.Go.GetInstanceID());
                    if (m.HasBody) Updater.DestroyFix(m.Go);
                }
            }
            finished.Clear();
        }

        private static bool PlayerNear(Vec2 at, Fix range)
        {
            var players = PlayerHandler.Get().PlayerList();
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p != null && p.IsAlive && p.Position != Vec2.zero
                    && Vec2.SqrMagnitude(p.Position - at) < range * range) return true;
            }
            return false;
        }

        /// <summary>
        /// Players count as touching when they are within the sum of both scaled radii plus
        /// MineTouch, except the holder, and the thrower during grace. After that, trigger-layer
        /// circles and boxes are tested, then beams. For example, mine radius 0.5, player radius 1
        /// and MineTouch 0.2 give a reach of 1.7.
        /// </summary>
        private static bool Touched(Mine m, DetPhysics det)
        {
            var players = PlayerHandler.Get().PlayerList();
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null || !p.IsAlive || p.Position == Vec2.zero) continue;
                if (p.Id == m.Holder) continue;
                if (m.Grace > Fix.Zero && p.Id == m.Thrower) continue;
                Fix reach = DeepTuning.MineRadius * m.Scale + DeepTuning.PlayerRadius * p.Scale + DeepTuning.MineTouch;
                if (Vec2.SqrMagnitude(p.Position - m.At) < reach * reach) return true;
            }
            if (det == null) return false;
            Fix hit = DeepTuning.MineRadius * m.Scale + DeepTuning.MineItemTouch;
            if (CirclesNear(det.circles, m.At, hit) || BoxesNear(det.boxes, m.At, hit))
            { DebugItemTriggers++; return true; }
            return BeamTouches(det, m.At, DeepTuning.MineRadius * m.Scale);
        }

        /// <summary>
        /// Counts bodies on the item, projectile, spell or lethal terrain layers, and only while
        /// active.
        /// </summary>
        private static bool Trigger(PhysicsParent pp)
        {
            if (pp.fixTrans == null || pp.fixTrans.IsDestroyed) return false;
            int l = pp.fixTrans.gameObject.layer;
            if (l != itemLayer && l != projLayer && l != spellLayer && l != lethalLayer) return false;
            return DetPhysics.IsActive(pp);
        }

        /// <summary>
        /// Circle test: the distance between centres is compared with reach plus the circle's
        /// radius, using squares.
        /// </summary>
        private static bool CirclesNear(PhysicsBodyList<Circle> list, Vec2 at, Fix reach)
        {
            for (int i = 0; i < list.Length; i++)
            {
                if (!Trigger(list.physicsParents[i])) continue;
                Circle c = list.colliders[i];
                Fix r = reach + c.radius;
                if (Vec2.SqrMagnitude(c.center - at) < r * r) return true;
            }
            return false;
        }

        // Distance to the box's shape, not its corner.
        private static bool BoxesNear(PhysicsBodyList<Box> list, Vec2 at, Fix reach)
        {
            for (int i = 0; i < list.Length; i++)
            {
                if (!Trigger(list.physicsParents[i])) continue;
                Box b = list.colliders[i];
                Fix hx = Vec2.Magnitude(b.right), hy = Vec2.Magnitude(b.up);
                if (hx <= Fix.Zero || hy <= Fix.Zero) continue;
                Vec2 rel = at - b.center;
                Fix max = reach + hx + hy;
                if (Vec2.SqrMagnitude(rel) > max * max) continue;
                Fix ox = Fix.Abs(Vec2.Dot(rel, b.right) / hx) - hx;
                Fix oy = Fix.Abs(Vec2.Dot(rel, b.up) / hy) - hy;
                Fix ex = Fix.Max(ox, Fix.Zero), ey = Fix.Max(oy, Fix.Zero);
                if (ex * ex + ey * ey < reach * reach) return true;
            }
            return false;
        }

        /// <summary>
        /// Beam count is read from a private DetPhysics field and capped by the array length. Each
        /// beam is a segment from position along direction for distance, with half its scaled width
        /// added to the mine radius.
        /// </summary>
        private static bool BeamTouches(DetPhysics det, Vec2 at, Fix radius)
        {
            int n = Mathf.Min(beamCountRef(det), det.beamBodies.Length);
            for (int i = 0; i < n; i++)
            {
                ref DetPhysics.BeamBody b = ref det.beamBodies[i];
                if (b.distance <= Fix.Zero) continue;
                Fix along = Fix.Clamp(Vec2.Dot(at - b.position, b.direction), Fix.Zero, b.distance);
                Vec2 q = b.position + b.direction * along;
                Fix lim = radius + det.beamWidth * b.scale * (Fix)0.5f;
                if (Vec2.SqrMagnitude(at - q) < lim * lim) return true;
            }
            return false;
        }

        /// <summary>
        /// Each explosion box, on the first tick it is seen, fuses every armed mine whose scaled
        /// radius overlaps the box's world-aligned bounds; the half-sizes are |right| + |up| per
        /// axis.
        /// </summary>
        private static void CheckBlasts(DetPhysics det)
        {
            var list = det.boxes;
            for (int i = 0; i < list.Length; i++)
            {
                var pp = list.physicsParents[i];
                if (pp.fixTrans == null || pp.fixTrans.IsDestroyed) continue;
                if (pp.fixTrans.gameObject.layer != blastLayer) continue;
                if (!seenBlasts.Add(pp.instanceId)) continue;
                Box b = list.colliders[i];
                Vec2 pos = b.center;
                Vec2 ext = new Vec2(Fix.Abs(b.right.x) + Fix.Abs(b.up.x), Fix.Abs(b.right.y) + Fix.Abs(b.up.y));
                for (int j = 0; j < Mines.Count; j++)
                {
                    Mine m = Mines[j];
                    if (m.State != MineState.Armed) continue;
                    Fix rad = DeepTuning.MineRadius * m.Scale;
                    if (Fix.Abs(m.At.x - pos.x) < ext.x + rad && Fix.Abs(m.At.y - pos.y) < ext.y + rad)
                    { m.State = MineState.Fuse; m.T = DeepTuning.MineChainDelay; }
                }
            }
        }

        /// <summary>
        /// Hides and releases the mine, spawns an explosion scaled by the clamped mine size and
        /// owned by player 0, and sets fuses on armed mines within chain range. A mine 5 units away
        /// gets MineChainDelay + 0.1, so nearer mines go first.
        /// </summary>
        private static void Explode(Mine m, bool chained)
        {
            m.State = MineState.Gone; m.T = Fix.Zero; m.Booms++;
            DebugMineBooms++;
            if (m.Holder >= 0) { Release(m); m.Holder = -1; }
            if (m.HasBody) m.Go.SetActive(false);
            if (chained) DebugChainBooms++;

            Explosion prefab = ExplosionPrefab();
            // With no prefab found, no blast appears, but chain fuses are still set.
            if (prefab != null)
            {
                Explosion e = FixTransform.InstantiateFixed(prefab, m.At);
                IPhysicsCollider geom = e.GetComponent<IPhysicsCollider>();
                if (geom != null) geom.Scale = DeepTuning.MineBlastScale * Fix.Clamp(m.Scale, (Fix)0.5f, (Fix)1.8);
                e.PlayerOwnerId = 0;
            }
            Fix range = DeepTuning.MineChainRadius * Fix.Clamp(m.Scale, (Fix)0.6, (Fix)1.3);
            for (int i = 0; i < Mines.Count; i++)
            {
                Mine n = Mines[i];
                if (n == m || n.State != MineState.Armed) continue;
                Fix gap = Vec2.SqrMagnitude(n.At - m.At);
                if (gap >= range * range) continue;
                n.State = MineState.Fuse;
                n.T = DeepTuning.MineChainDelay + Fix.Sqrt(gap) * (Fix)0.02;
            }
        }

        internal static void DebugBlast(Vec2 at)
        {
            Explosion prefab = ExplosionPrefab();
            if (prefab == null) return;
            FixTransform.InstantiateFixed(prefab, at).PlayerOwnerId = 0;
        }

        internal static void DebugExplode(Mine m) { Explode(m, false); }

        /// <summary>
        /// Found once by scanning the ability icons for a thrown item whose prefab has a grenade
        /// explosion, then cached; it returns null until that scan succeeds.
        /// </summary>
        private static Explosion ExplosionPrefab()
        {
            if (explosionPrefab != null) return explosionPrefab;
            var spriteList = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
            if (spriteList == null) return null;
            foreach (NamedSprite sprite in spriteList.sprites)
            {
                var item = sprite.associatedGameObject != null ? sprite.associatedGameObject.GetComponent<ThrowItem2>() : null;
                var gr = item != null && item.ItemPrefab != null ? item.ItemPrefab.GetComponent<GrenadeExplode>() : null;
                if (gr != null && gr.explosion != null) return explosionPrefab = gr.explosion;
            }
            return null;
        }

        private static Explosion explosionPrefab;
        private static int projLayer, blastLayer, wallLayer, spellLayer, lethalLayer;
        /// <summary>
        /// Harmony field accessors for private DetPhysics and MagnetGun fields: the beam count of
        /// the last frame, and the holder's player info.
        /// </summary>
        private static readonly AccessTools.FieldRef<DetPhysics, int> beamCountRef =
            AccessTools.FieldRefAccess<DetPhysics, int>("totalBeamsLastFrame");
        private static readonly AccessTools.FieldRef<MagnetGun, PlayerInfo> magnetInfoRef =
            AccessTools.FieldRefAccess<MagnetGun, PlayerInfo>("playerInfo");

        /// <summary>
        /// Set by SinkSand and cleared only by Clear.
        /// </summary>
        private static bool sandSinking;

        /// <summary>
        /// True on Deep maps once sudden death starts, until Clear.
        /// </summary>
        public static bool SandIsGhost { get; private set; }

        private static AquaMapDef setupMap;
        /// <summary>
        /// Height of the first chunk's Home, stored by Setup for GhostRect.
        /// </summary>
        private static Fix sandCenterY;
    }
}
