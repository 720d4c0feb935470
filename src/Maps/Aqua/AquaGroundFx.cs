/*
 * Turns motion on the aqua map into ground effects once per LateUpdate. Player velocity is derived
 * from displacement and drives dust trails, landing bursts and glow sparks. Bodies in the
 * deterministic physics lists are remembered frame to frame so that impacts can be detected, new
 * explosion boxes and beam endpoints throw debris, and resting boulders hold pits in the sand
 * field. Start builds per-block lookups aligned with AquaBuilder.Blocks and map.Blocks, and every
 * surface query walks those lists using a distance function whose gradient gives the normal.
 * Attach sets map before Unity calls Start.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    /// <summary>
    /// Ground contact effects: walking players leave dust trails in the floor's material
    /// color, hard landings and falling bodies throw impact bursts, blasts scatter debris
    /// and flash, and beams and resting boulders dent deep sand.
    /// </summary>
    internal sealed class AquaGroundFx : MonoBehaviour
    {
        /// <summary>
        /// Set by Attach and cleared only by the same component's OnDestroy, so it points at the
        /// most recently attached instance.
        /// </summary>
        public static AquaGroundFx Instance { get; private set; }
        AquaMapDef map;
        AquaParticles fx;
        // Block world reach (center + diagonal half) aligned with AquaBuilder.Blocks/map.Blocks
        // order; used to prefilter SolidAt.
        float[] blockReach = new float[0];
        // Block instance id -> block index (floor material lookup)
        readonly Dictionary<int, int> blockOf = new Dictionary<int, int>();
        /// <summary>
        /// frame counts LateUpdate calls; it paces Prune and TrailCams and stamps each Mover. The
        /// three layer ids are resolved in Start.
        /// </summary>
        int frame, projLayer, blastLayer, spellLayer;
        /// <summary>
        /// Starts at -2 so it matches no GameObject layer until Start overwrites it.
        /// </summary>
        int itemLayer = -2;
        /// <summary>
        /// Cooldown in seconds shared by landing and impact sounds; each LateUpdate lowers it by
        /// dt, and a sound plays only once it has reached zero.
        /// </summary>
        float soundGap;
        readonly List<TrailCam> trailCams = new List<TrailCam>();
        // pit entries currently asserted (keys offset by 400000)
        readonly HashSet<int> pressed = new HashSet<int>();
        /// <summary>
        /// Rebuilt on every Boulders call with the keys that are pressing this frame, then compared
        /// against pressed.
        /// </summary>
        readonly List<int> pressedNow = new List<int>();

        /// <summary>
        /// Per-player state, keyed by p.Id and kept for the component's lifetime.
        /// </summary>
        sealed class Walker
        {
            /// <summary>
            /// Last is the position at its most recent change; Vel is displacement divided by the
            /// time that change took.
            /// </summary>
            public Vector2 Last, Vel;
            /// <summary>
            /// Grounded is the previous frame's contact; Seen turns false while the player is dead,
            /// so a respawn starts a fresh baseline.
            /// </summary>
            public bool Grounded, Seen;
            /// <summary>
            /// AirVy holds the last airborne vertical speed, and Step, Glow and Wait are countdowns
            /// or timers advanced by dt.
            /// </summary>
            public float AirVy, Step, Glow, Wait;
        }
        /// <summary>
        /// Last position and velocity of a tracked physics body; Frame lets Prune drop bodies that
        /// are no longer reported.
        /// </summary>
        struct Mover
        {
            public Vector2 Pos, Vel;
            public int Frame;
        }
        /// <summary>
        /// A block's slime-trail camera and the distance within which a living player keeps it
        /// rendering.
        /// </summary>
        struct TrailCam
        {
            public Camera Cam;
            public Transform Block;
            public float Reach;
        }
        readonly Dictionary<int, Walker> walkers = new Dictionary<int, Walker>();
        readonly Dictionary<int, Mover> movers = new Dictionary<int, Mover>();
        readonly HashSet<int> seenBlasts = new HashSet<int>();

        /// <summary>
        /// Unity runs Start after this returns, so map is already set when Start reads it.
        /// </summary>
        public static AquaGroundFx Attach(GameObject host, AquaMapDef map)
        {
            var f = host.AddComponent<AquaGroundFx>();
            f.map = map;
            Instance = f;
            return f;
        }

        void OnDestroy()
        {
            // Skips the reset when a newer component has already replaced Instance.
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        /// <summary>True if a world point sits within reach of real map blocks.</summary>
        internal bool SolidAt(Vector2 p, float reach)
        {
            // blockReach was sized to the shorter of both block lists, so map.Blocks[i] stays in
            // range. Before Start it is empty and the method returns false.
            var blocks = AquaBuilder.Blocks;
            for (int i = 0; i < blocks.Count && i < blockReach.Length; i++)
            {
                var r = blocks[i];
                if (r == null || !r.gameObject.activeInHierarchy) continue;
                var t = r.transform;
                float rch = blockReach[i] + reach;
                // Cheap circle test against the block's bounding radius plus the query reach, done
                // before the transform and distance work.
                if ((((Vector2)t.position) - p).sqrMagnitude > rch * rch) continue; // prefilter
                var b = map.Blocks[i];
                // Converting to local space lets the block's rotation and position be ignored; the
                // .01 floors keep degenerate zero-size blocks measurable.
                var local = (Vector2)t.InverseTransformPoint(p);
                if (AquaArt.RoundRectSd(local.x, local.y, Mathf.Max(b.W, .01f),
                    Mathf.Max(b.H, .01f), b.R) < reach) return true;
            }
            return false;
        }

        void Start()
        {
            fx = AquaParticles.Instance;
            var blocks = AquaBuilder.Blocks;
            // Sized to the shorter list so that any index is valid in both.
            blockReach = new float[Mathf.Min(blocks.Count, map.Blocks.Length)];
            for (int i = 0; i < blockReach.Length; i++)
            {
                var b = map.Blocks[i];
                // Half-diagonal of the block grown by its corner radius, plus 0.1 margin. For
                // example, W=2, H=1, R=0.5 gives sqrt(2.5²+1.5²)≈2.92, so the reach is about 3.02.
                blockReach[i] = new Vector2(b.W + b.R, b.H + b.R).magnitude + 0.1f;
            }
            for (int i = 0; i < blocks.Count && i < map.Blocks.Length; i++)
            {
                if (blocks[i] == null) continue;
                // Lets StyleOf map the ground a player is attached to back to its block index and
                // material.
                blockOf[blocks[i].gameObject.GetInstanceID()] = i;
                var trailCam = blocks[i].GetComponentInChildren<PlatformSlimeTrailCamera>(true);
                var sr = blocks[i].GetComponent<SpriteRenderer>();
                if (trailCam != null && map.Blocks[i].Style == AquaStyle.DeepSand)
                {
                    // Deep sand gets no trail camera.
                    if (trailCam.GetComponent<Camera>() != null)
                        trailCam.GetComponent<Camera>().enabled = false;
                }
                else if (trailCam != null && trailCam.GetComponent<Camera>() != null
                    && sr != null && sr.sprite != null)
                    trailCams.Add(new TrailCam {
                        Cam = trailCam.GetComponent<Camera>(), Block = blocks[i].transform,
                        Reach = sr.sprite.bounds.extents.magnitude + 7f
                    });
            }
            // NameToLayer returns -1 for an unknown name, which then matches no object.
            itemLayer = LayerMask.NameToLayer("item");
            projLayer = LayerMask.NameToLayer("Projectile");
            blastLayer = LayerMask.NameToLayer("Explosion");
            spellLayer = LayerMask.NameToLayer("spell");
        }

        /// <summary>
        /// Sand-type floors get full effect strength; callers scale every other floor down.
        /// </summary>
        static bool IsSand(AquaStyle s) => s == AquaStyle.Sand || s == AquaStyle.Seabed
                                        || s == AquaStyle.DeepSand;

        /// <summary>Debris-cloud color per floor material (terrain art + big objects).</summary>
        internal static Color Debris(AquaStyle s)
        {
            // Abyss and any style without a case fall through to the dark default.
            switch (s)
            {
                case AquaStyle.DeepSand: return new Color(0.64f, .60f, .52f, 1);
                case AquaStyle.Sand:     return new Color(0.94f, .85f, .64f, 1);
                case AquaStyle.Seabed:   return new Color(0.88f, .80f, .62f, 1);
                case AquaStyle.Coral:    return new Color(0.96f, .74f, .72f, 1);
                case AquaStyle.Moss:     return new Color(0.36f, .52f, .38f, 1);
                case AquaStyle.Bone:     return new Color(0.90f, .88f, .80f, 1);
                case AquaStyle.Ruins:    return new Color(0.82f, .80f, .74f, 1);
                case AquaStyle.Wreck:
                case AquaStyle.GhostWreck: return new Color(0.42f, .31f, .21f, 1);
                case AquaStyle.Rust:
                case AquaStyle.Metal:    return new Color(0.50f, .32f, .22f, 1);
                default:                 return new Color(0.27f, .28f, .32f, 1);
            }
        }

        bool StyleOf(GameObject go, out AquaStyle style)
        {
            // A body that is not a known block reports false, with Abyss as the placeholder style.
            style = AquaStyle.Abyss;
            int i;
            if (go == null || !blockOf.TryGetValue(go.GetInstanceID(), out i)) return false;
            style = map.Blocks[i].Style;
            return true;
        }

        /// <summary>Surface under a point: distance to nearest block edge within reach.</summary>
        bool SurfaceNear(Vector2 p, float reach, out Vector2 at, out Vector2 normal,
                         out AquaStyle style)
        {
            at = p; normal = Vector2.up; style = AquaStyle.Abyss;
            // best starts at reach and drops to each accepted distance, so only the closest block
            // within reach ends up in the outputs.
            float best = reach; bool found = false;
            var blocks = AquaBuilder.Blocks;
            for (int i = 0; i < blocks.Count && i < map.Blocks.Length; i++)
            {
                var r = blocks[i];
                if (r == null || !r.gameObject.activeInHierarchy) continue;
                var b = map.Blocks[i];
                var t = r.transform;
                Vector2 local = (Vector2)t.InverseTransformPoint(p);
                float sd = AquaArt.RoundRectSd(local.x, local.y, Mathf.Max(b.W, .01f),
                                               Mathf.Max(b.H, .01f), b.R);
                if (sd >= best) continue;
                // local normal via gradient
                float e = 0.05f;
                float dx = AquaArt.RoundRectSd(local.x + e, local.y, Mathf.Max(b.W, .01f),
                        Mathf.Max(b.H, .01f), b.R)
                         - AquaArt.RoundRectSd(local.x - e, local.y, Mathf.Max(b.W, .01f),
                        Mathf.Max(b.H, .01f), b.R);
                float dy = AquaArt.RoundRectSd(local.x, local.y + e, Mathf.Max(b.W, .01f),
                        Mathf.Max(b.H, .01f), b.R)
                         - AquaArt.RoundRectSd(local.x, local.y - e, Mathf.Max(b.W, .01f),
                        Mathf.Max(b.H, .01f), b.R);
                var lg = new Vector2(dx, dy);
                // Where the gradient vanishes, such as a point symmetric between edges, up is used
                // so that Normalize has a direction.
                if (lg.sqrMagnitude < 1e-8f) lg = Vector2.up;
                lg.Normalize();
                // TransformDirection applies only rotation, so the world normal stays unit length
                // regardless of block scale.
                var n = (Vector2)t.TransformDirection(lg);
                best = sd; found = true;
                normal = n;
                // Steps back along the normal by the distance. A point 0.3 above a flat top lands
                // 0.3 lower, on the edge; a negative distance (inside) moves the point outward.
                at = p - n * sd;
                style = b.Style;
            }
            return found;
        }

        void LateUpdate()
        {
            if (fx == null) fx = AquaParticles.Instance;
            if (fx == null) return;
            // Capping dt keeps one long frame from draining the countdowns at once. A zero dt
            // returns early, so Walkers never divides by a zero Wait.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f) return;
            frame++; soundGap -= dt;
            // Walkers runs first and needs no physics; the rest runs only when the deterministic
            // physics instance exists.
            Walkers(dt);
            var det = DetPhysics.Get();
            if (det != null)
            {
                // Circle bodies use their collider radius as size.
                for (int i = 0; i < det.circles.Length; i++)
                    TrackMover(det.circles.physicsParents[i], det.circles.physicsBodies[i].velocity,
                               (float)det.circles.colliders[i].radius);
                for (int i = 0; i < det.boxes.Length; i++)
                {
                    var box = det.boxes.colliders[i];
                    // Box size is the longer of the lengths of its right and up vectors.
                    TrackMover(det.boxes.physicsParents[i], det.boxes.physicsBodies[i].velocity,
                               Mathf.Max(((Vector2)box.right).magnitude, ((Vector2)box.up).magnitude));
                }
                // Blasts, beams and boulders each read det on their own; Boulders also feeds
                // boulders through TrackMover.
                Blasts(det);
                BeamOnSand(det, dt);
                Boulders(det);
            }
            // Every 64th frame, stale movers and the blast-id set are trimmed.
            if ((frame & 63) == 0) Prune();
            // Every 8th frame, trail cameras are switched on or off.
            if ((frame & 7) == 0) TrailCams();
        }

        /// <summary>Trail cameras only render while a living player is near their block.</summary>
        void TrailCams()
        {
            // With no player list, no player counts as near, and each trail camera is disabled.
            var ps = PlayerHandler.Get()?.PlayerList();
            foreach (var tc in trailCams)
            {
                if (tc.Cam == null || tc.Block == null) continue;
                bool near = false;
                Vector2 bp = tc.Block.position;
                if (ps != null) foreach (var p in ps)
                    if (p != null && p.IsAlive && ((Vector2)p.Position - bp).sqrMagnitude
                        < tc.Reach * tc.Reach) { near = true; break; }
                // Writes enabled only on a change.
                if (tc.Cam.enabled != near) tc.Cam.enabled = near;
            }
        }

        /// <summary>Players carry no velocity property: derive it from displacement. Walking
        /// on a block leaves a dust trail in its material color; a hard fall shows an
        /// impact burst.</summary>
        void Walkers(float dt)
        {
            var ph = PlayerHandler.Get();
            var ps = ph?.PlayerList();
            if (ps == null) return;
            foreach (var p in ps)
            {
                if (p == null) continue;
                if (!walkers.TryGetValue(p.Id, out var w)) walkers[p.Id] = w = new Walker();
                // Dead players and ones sitting at the origin lose Seen, so a later reappearance
                // is not measured as a jump from the old spot.
                if (!p.IsAlive || p.Position == Vec2.zero) { w.Seen = false; continue; }
                Vector2 pos = p.Position;
                // The first visible frame only records a baseline.
                if (!w.Seen) { w.Seen = true; w.Last = pos; continue; }
                // Velocity = displacement over time since it last changed (e.g. landings
                // settle over a frame or two): keeps the impact speed intact.
                w.Wait += dt;
                // Dividing by the accumulated Wait spreads a move over the frames it waited. With
                // three 1/60 s frames and then a 0.1 move, Wait is 0.05 and Vel is 2. After 0.1 s
                // without motion, Vel resets to zero.
                if ((pos - w.Last).sqrMagnitude > 1e-8f)
                { w.Vel = (pos - w.Last) / w.Wait; w.Wait = 0f; w.Last = pos; }
                else if (w.Wait > 0.1f) w.Vel = Vector2.zero;
                Vector2 vel = w.Vel;
                // Skip implausible jumps such as respawns: the displacement would read as
                // thousands of units/s.
                if (vel.sqrMagnitude > 60f * 60f) { w.Vel = Vector2.zero; continue; }
                var slime = global::MiraVia.Shared.PlayerKill.SlimeOf(p);
                bool grounded = false;
                StickyRoundedRectangle ground = null;
                if (slime != null && !slime.IsDestroyed && slime.gameObject.activeInHierarchy
                    && slime.playerPhysics != null)
                {
                    grounded = slime.playerPhysics.IsGrounded();
                    // The attached ground is queried only while grounded; only a block known to
                    // blockOf gives a style below.
                    ground = grounded ? slime.playerPhysics.getAttachedGround() : null;
                }
                // Player radius scales with size, with scale floored at 0.3: scale 1 gives 0.76
                // and scale 0.2 gives 0.228.
                float radius = 0.76f * Mathf.Max(0.3f, (float)p.Scale);
                if (grounded && ground != null && StyleOf(ground.gameObject, out var st))
                {
                    Vector2 n = Vector2.up;
                    // Uses the nearest surface's normal within radius+0.8; otherwise the normal
                    // stays up.
                    if (SurfaceNear(pos, radius + 0.8f, out _, out var sn, out _)) n = sn;
                    // Foot point, one radius from the center against the normal.
                    Vector2 at = pos - n * radius;
                    float amt = IsSand(st) ? 1f : 0.3f;
                    Color dc = Debris(st);
                    // Fresh touchdown: impact burst scaled by fall speed, sand dents
                    if (!w.Grounded && w.AirVy < -2.5f)
                    {
                        // For example, AirVy -18 gives 2.0 on sand and 0.6 elsewhere. AirVy -3 is
                        // clamped up to 0.3 before scaling.
                        float m = Mathf.Clamp(-w.AirVy / 9f, 0.3f, 2.6f) * amt;
                        fx.SandBurst(at, n, m, dc, at.y - .05f, new Vector2(vel.x * .15f, 0f));
                        DebugLandings++;
                        if (st == AquaStyle.DeepSand)
                            SandField.Instance?.Dent(at.x, 0.75f + 0.35f * m, 0.1f + 0.17f * m);
                        if (IsSand(st) && soundGap <= 0f)
                        {
                            MiraVia.Shared.ModAudio.Play(DeepSounds.SandStep,
                                Mathf.Clamp(0.15f + m * 0.12f, 0.15f, 0.5f), Random.Range(0.85f, 1.1f));
                            // Blocks further sand sounds for 0.12 s, across both landings and
                            // impacts.
                            soundGap = 0.12f;
                        }
                    }
                    // Trail: dust puffs kicked back against the walking direction (material color)
                    var tangent = new Vector2(n.y, -n.x);
                    float speed = Vector2.Dot(vel, tangent);
                    if (Mathf.Abs(speed) > 1.6f)
                    {
                        // The countdown drains faster with speed: rate 1 at 7 units/s and 2 at 14
                        // or more, so puffs come every 0.16 s at rate 1.
                        w.Step -= dt * Mathf.Clamp(Mathf.Abs(speed) / 7f, 0.4f, 2f);
                        if (w.Step <= 0f)
                        {
                            w.Step = 0.16f;
                            // Puff size grows with speed, from 0.08 to 0.35 (reached at 10.5
                            // units/s), then scaled by material.
                            float m = Mathf.Clamp(Mathf.Abs(speed) / 30f, 0.08f, 0.35f) * amt;
                            fx.SandBurst(at, n, m, dc, at.y - .05f,
                                -tangent * Mathf.Sign(speed) * 2.2f);
                            DebugSteps++;
                            if (st == AquaStyle.DeepSand)
                                SandField.Instance?.Dent(at.x, 0.42f, 0.05f);
                        }
                    }
                }
                // Updated only while airborne, so at touchdown it still holds the fall speed from
                // the last airborne frame.
                if (!grounded) w.AirVy = vel.y;
                DebugLastAirVy = w.AirVy;
                w.Grounded = grounded;
                // Fast walkers glow in the deep
                if (map.Deep && vel.sqrMagnitude > 7f * 7f)
                {
                    // The countdown drops by distance travelled, so sparks appear about every 0.7
                    // units along the path.
                    w.Glow -= dt * vel.magnitude;
                    if (w.Glow <= 0f)
                    {
                        w.Glow = 0.7f;
                        // Spawns behind the player, against the velocity, with random spread
                        // inside the radius.
                        GlowSpark(pos - vel.normalized * radius + Random.insideUnitCircle * radius * 0.7f,
                                  vel * -0.05f);
                    }
                }
            }
        }

        void GlowSpark(Vector2 at, Vector2 vel)
        {
            // Roughly 60% cyan, 25% blue and 15% green.
            float r = Random.value;
            var col = r < 0.6f ? new Color(0.4f, 0.95f, 1.0f, .85f)
                    : r < 0.85f ? new Color(0.35f, 0.6f, 1.0f, .8f)
                    : new Color(0.6f, 1.0f, 0.7f, .8f);
            fx.Emit(AquaParticles.Kind.Glow, at, vel + Random.insideUnitCircle * 0.6f,
                    Random.Range(0.1f, 0.2f), Random.Range(0.7f, 1.4f), col);
            DebugGlows++;
        }

        internal int DebugPressed => pressed.Count;

        /// <summary>Boulders resting still on deep sand press a pit into it. Keyed and
        /// diffed per frame: lifted boulders release their pit.</summary>
        void Boulders(DetPhysics det)
        {
            // Boulder hitboxes are looked up in the rounded-rectangle list by physics parent id.
            var rects = det.roundedRects;
            pressedNow.Clear();
            foreach (var b in AquaHeavy.Boulders)
            {
                if (b == null || b.IsDestroyed || b.hitbox == null || b.hitbox.IsDestroyed
                    || !b.isActiveAndEnabled) continue;
                int id = b.hitbox.GetPhysicsParent().instanceId;
                if (!rects.ContainsParent(id)) continue;
                int i = rects.ColliderIndex(id);
                var box = rects.colliders[i];
                // Size is the corner radius plus the longer half-axis length.
                float size = (float)box.radius
                    + Mathf.Max(((Vector2)box.box.right).magnitude, ((Vector2)box.box.up).magnitude);
                // boulder:true makes TrackMover treat it as a ball regardless of layer or
                // BounceBall.
                TrackMover(rects.physicsParents[i], rects.physicsBodies[i].velocity, size, boulder: true);
                // Only dropped boulders can press pits, and only when a sand field exists.
                if (SandField.Instance == null || !b.HasBeenDropped()) continue;
                var pos = (Vector2)b.body.position;
                // Pits are pressed only when the sand chunk under the boulder exists and is Solid.
                var chunk = DeepSim.ChunkUnderX((BoplFixedMath.Fix)pos.x);
                if (chunk == null || chunk.State != DeepSim.SandState.Solid) continue;
                // For example, a boulder at y=5 with size 1.5 over a Top of 3.3 gives gap 0.2,
                // which is close enough; pressing beyond -1 is also accepted.
                float gap = pos.y - size - (float)chunk.Top; // bottom above the sand surface
                if (gap > 0.4f || gap < -1f) continue;
                // Squared speed over 16 means faster than 4 units/s.
                if (((Vector2)b.body.velocity).sqrMagnitude > 16f) continue; // rolling
                // Keys sit above 400000, built from the low 16 bits of the parent id.
                int key = 400000 + (id & 0xFFFF);
                pressedNow.Add(key);
                // HashSet.Add returns false for a key already present, so a pit is set only when
                // pressing starts.
                if (!pressed.Add(key)) continue; // already pressing
                // Pit width is 0.72 of size, and depth scales with size / 1.6 clamped to 0.6..1.5,
                // so size 1.6 gives -0.5.
                SandField.Instance.SetPit(key, pos.x, size * 0.72f, -0.5f
                    * Mathf.Clamp(size / 1.6f, 0.6f, 1.5f));
            }
            // Keys pressing this frame were added to pressed above, so a larger pressed count
            // means some boulder stopped pressing.
            if (pressed.Count > pressedNow.Count) // lifted boulders shed their pit
                pressed.RemoveWhere(key =>
                {
                    if (pressedNow.Contains(key)) return false;
                    // Resets that key's pit with zero depth.
                    SandField.Instance?.SetPit(key, 0f, 1f, 0f);
                    return true;
                });
        }

        /// <summary>
        /// Reads DetPhysics's non-public totalBeamsLastFrame field through a Harmony field
        /// reference.
        /// </summary>
        static readonly AccessTools.FieldRef<DetPhysics, int> beamCountRef =
            AccessTools.FieldRefAccess<DetPhysics, int>("totalBeamsLastFrame");

        void TrackMover(PhysicsParent pp, Vec2 velFix, float size, bool boulder = false)
        {
            if (pp.fixTrans == null || pp.fixTrans.IsDestroyed
                || !pp.fixTrans.gameObject.activeInHierarchy) return;
            int layer = pp.fixTrans.gameObject.layer;
            // Only balls, boulders, items, projectiles and spells are tracked.
            bool ball = boulder || pp.fixTrans.GetComponent<BounceBall>() != null;
            if (!ball && layer != itemLayer && layer != projLayer && layer != spellLayer) return;
            Vector2 pos = pp.fixTrans.position, v = velFix;
            int id = pp.instanceId;
            // A body's first sighting only records it; impacts need the previous frame's velocity.
            if (movers.TryGetValue(id, out var m))
            {
                // Two triggers: a falling body hitting the ground, and a fast body that
                // slams to a stop.
                bool hit = m.Vel.y < -2.5f && v.y > m.Vel.y * 0.35f;
                // A stop is a body faster than 8 units/s dropping under 1 unit/s.
                bool stop = m.Vel.sqrMagnitude > 8f * 8f && v.sqrMagnitude < 1f;
                if ((hit || stop) && SurfaceNear(pos, size + 1f, out var at, out var sn, out var st))
                {
                    // Fall speed is the larger of the downward speed and 60% of the total speed. A
                    // sideways slam at 20 counts as 12.
                    float fall = Mathf.Max(-m.Vel.y, m.Vel.magnitude * 0.6f);
                    float amt = IsSand(st) ? 1f : 0.35f;
                    // For example, fall 28 gives 2.0, which a ball keeps and any other body caps
                    // at 1.6, then material scaling applies.
                    float mag = Mathf.Clamp(fall / 14f, 0.2f, ball ? 3.2f : 1.6f) * amt;
                    fx.SandBurst(at, sn, mag, Debris(st), at.y - .05f,
                                 new Vector2(m.Vel.x * .12f, 0f));
                    DebugImpacts++;
                    // Deep sand dents; balls dig wider and deeper.
                    if (st == AquaStyle.DeepSand && sn.y > .5f)
                        SandField.Instance?.Dent(at.x, (ball ? 1.5f : 0.6f) + Mathf.Min(size, 1.4f) * 0.7f,
                            Mathf.Clamp(fall / (ball ? 24f : 46f), 0.08f, ball ? 1.15f : 0.55f));
                    if (IsSand(st) && soundGap <= 0f && mag > .30f)
                    {
                        MiraVia.Shared.ModAudio.Play(DeepSounds.SandStep,
                            Mathf.Clamp(0.12f + mag * 0.12f, 0.12f, 0.55f), Random.Range(0.75f, 1f));
                        soundGap = 0.1f;
                    }
                }
                // Fast movers glow in the deep too
                if (map.Deep && v.sqrMagnitude > 10f * 10f && Random.value < 0.5f)
                    GlowSpark(pos + Random.insideUnitCircle * 0.3f, v * -0.03f);
            }
            // Refreshed every call, so Frame marks the last frame the body was reported.
            movers[id] = new Mover { Pos = pos, Vel = v, Frame = frame };
        }

        /// <summary>Beam endpoints landing on deep sand throw a small burst and dent it.</summary>
        void BeamOnSand(DetPhysics det, float dt)
        {
            // Cooldown shared across all beams; while it runs, no beam is checked.
            beamGapLeft -= dt;
            if (beamGapLeft > 0f || SandField.Instance == null) return;
            // Bounded by both the reported beam count and the array length.
            int n = Mathf.Min(BeamCount(det), det.beamBodies.Length);
            for (int i = 0; i < n; i++)
            {
                ref var b = ref det.beamBodies[i];
                // Zero-length beams have no endpoint on a surface.
                if (b.distance <= BoplFixedMath.Fix.Zero) continue;
                var end = (Vector2)b.position + (Vector2)b.direction * (float)b.distance;
                if (!SurfaceNear(end, 1.2f, out var at, out var n2, out var st)
                    || st != AquaStyle.DeepSand) continue;
                // Each hit restarts the cooldown, but later beams in the same loop still hit this
                // frame.
                beamGapLeft = 0.05f; // at most 20 Hz while beams keep firing
                fx.SandBurst(at, n2, 0.3f, Debris(st), at.y - .05f, (Vector2)b.direction * 2f);
                SandField.Instance.Dent(at.x, 0.8f, 0.08f);
            }
        }
        float beamGapLeft;

        static int BeamCount(DetPhysics det) => beamCountRef(det);

        /// <summary>Each new blast (box with a fresh instance id): a flash, debris off the
        /// nearest surface, side dust along it, and a floor dent right under it.</summary>
        void Blasts(DetPhysics det)
        {
            var bl = det.boxes;
            for (int i = 0; i < bl.Length; i++)
            {
                var pp = bl.physicsParents[i];
                if (pp.fixTrans == null || pp.fixTrans.IsDestroyed) continue;
                if (pp.fixTrans.gameObject.layer != blastLayer) continue;
                // HashSet.Add filters out blasts already handled in earlier frames.
                if (!seenBlasts.Add(pp.instanceId)) continue;
                var box = bl.colliders[i];
                Vector2 c = box.center;
                // Box size is the longer of its axis vector lengths.
                float size = Mathf.Max(((Vector2)box.right).magnitude, ((Vector2)box.up).magnitude);
                // Flash lighting up the dark around the blast
                DeepDark.Instance?.AddFlash(c, 12f + size * 4f, 0.8f);
                // In the deep, blasts scatter glowing sparks around them
                if (map.Deep)
                    for (int k = 0; k < 26; k++)
                        GlowSpark(c + Random.insideUnitCircle.normalized * size * Random.Range(0.6f, 1.2f),
                                  Random.insideUnitCircle * 4f);
                // Debris needs a surface within size+1.5 of the blast center; otherwise only the
                // flash and sparks remain.
                if (!SurfaceNear(c, size + 1.5f, out var at, out var n, out var st)) continue;
                float amt = IsSand(st) ? 1f : 0.5f;
                Color col = Debris(st);
                // For example, size 4 gives 4/2.2≈1.82, times 1.3 is about 2.36 on sand and 1.18
                // elsewhere.
                fx.SandBurst(at, n, Mathf.Clamp(size / 2.2f, 0.8f, 3.5f) * amt * 1.3f,
                             col, at.y - .05f);
                // The floor dent is wider for bigger blasts, at least 1.3, with its second
                // argument clamped to 0.35..1.1.
                if (st == AquaStyle.DeepSand && n.y > 0.5f)
                    SandField.Instance?.Dent(at.x, Mathf.Max(1.3f, size * .9f),
                        Mathf.Clamp(0.35f + size * .18f, 0.35f, 1.1f));
                // Side dust along the surface, alternating sides
                var tan = new Vector2(n.y, -n.x);
                // Ten dust puffs alternate sides along the surface tangent.
                for (int k = 0; k < 10; k++)
                {
                    float side = k % 2 == 0 ? 1f : -1f;
                    // Puff offset and spread grow with blast size.
                    float m = Random.Range(0.5f, 1f) * size * 1.4f;
                    var dcol = new Color(col.r, col.g, col.b, Random.Range(0.18f, 0.30f));
                    fx.Emit(AquaParticles.Kind.Dust, at + tan * side * m * 0.4f + n * 0.4f,
                            tan * side * Random.Range(3f, 7f) + n * Random.Range(0.3f, 1.2f),
                            Random.Range(0.9f, 1.5f), Random.Range(2.5f, 4f), dcol,
                            float.NegativeInfinity, Random.Range(0.6f, 1.2f));
                }
                // Counts only blasts that found a surface.
                DebugBlasts++;
            }
        }

        /// <summary>Counters of emitted effects, for diagnostics.</summary>
        internal static int DebugSteps, DebugLandings, DebugImpacts, DebugBlasts,
                            DebugGlows;
        internal static float DebugLastAirVy;

        void Prune()
        {
            // Bodies unreported for more than 120 frames are forgotten, so a reappearing id starts
            // fresh.
            var dead = new List<int>();
            foreach (var kv in movers)
                if (frame - kv.Value.Frame > 120) dead.Add(kv.Key);
            foreach (int k in dead) movers.Remove(k);
            // The set is emptied past 400 ids so that reused pool ids can trigger blasts again.
            if (seenBlasts.Count > 400) seenBlasts.Clear(); // ids get reused by pools
        }

    }
}
