using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using BoplFixedMath;
using MiraVia.Core;
using MiraVia.Shared;
using MiraVia.Maps.Aqua;

namespace MiraVia.Maps.Aqua
{
    /// <summary>
    /// Destructible debris: the blocks the author painted to be broken.
    ///
    /// WOOD (Wreck blocks: the ship, the wreck, the surface planks) is HIT POINTS scaled by the
    /// block's area. It is worn down by thrown items and rocks, by spells and projectiles, by mine
    /// beams and by explosions; at zero it breaks and disappears.
    ///
    /// BONES (the whale's ribs and spine) release on the FIRST hit: the bind slide stops and they
    /// tumble free with a tuned drag, still taking damage until they break.
    ///
    /// DRIFT (the sub's rusted iron) starts loose, takes pushes and never breaks.
    ///
    /// Every change to a piece's physics body goes through PhysicsUtil.EditBody. Damage is queued by
    /// the collision, ray, blast and beam readers and applied once per sim tick.
    /// </summary>
    internal static class AquaDebris
    {
        internal enum Kind { Wood, Bone, Drift }

        internal sealed class Piece
        {
            public int       Index;
            public Kind      Kind;
            public StickyRoundedRectangle Platform;
            public GameObject Go;
            public DPhysicsRoundedRect        Rr;
            public AnimateVelocity            Av;       // bind slide
            public AquaBlock  Block;
            public BoplFixedMath.Fix       HalfW, HalfH, Radius;  // the block's half-extents and corner radius
            public BoplFixedMath.Fix       Hp, MaxHp;
            public BoplFixedMath.Fix       Pending;                 // damage queued until the next tick
            public Vec2    PendingPush;
            public bool       Loose;        // released: Av no longer steers it
            public bool       Broken;
            public int        Hits;
            public Vec2    LastHit;
        }

        public static readonly List<Piece> Pieces = new List<Piece>();
        static readonly Dictionary<int, Piece> byPhysics = new Dictionary<int, Piece>();  // parent.instanceId -> piece
        static readonly Dictionary<int, Piece> byGo      = new Dictionary<int, Piece>();  // GameObject.instanceId -> piece
        // Item cooldown keyed by the OTHER body's physics id: a thrown ball hits once per swing, not
        // once per physics step. Cleared with everything else in Clear.
        static readonly Dictionary<int, int> itemCooldown = new Dictionary<int, int>();
        static readonly Dictionary<int, bool> isRock = new Dictionary<int, bool>();
        static readonly HashSet<int> seenBlasts = new HashSet<int>();
        /// <summary>
        /// -2 means the layers have not been looked up yet. It is kept apart from the -1 that
        /// NameToLayer returns for an unknown name.
        /// </summary>
        static int item = -2, projectile = -2, spell = -2, blast = -2;

        // BoPL private state the beam damage reads: the last frame's rays and their count.
        static readonly AccessTools.FieldRef<DetPhysics, FixTransform[]> hitRRs =
            AccessTools.FieldRefAccess<DetPhysics, FixTransform[]>("beamRaycastHitRRs");
        static readonly AccessTools.FieldRef<DetPhysics, int> beamCount =
            AccessTools.FieldRefAccess<DetPhysics, int>("totalBeamsLastFrame");

        internal static int DebugBreaks, DebugLoosened, DebugBeamHits, DebugBlastHits, DebugItemHits;
        public static bool Any => Pieces.Count > 0;

        public static void Clear()
        {
            Pieces.Clear();
            byPhysics.Clear();
            byGo.Clear();
            itemCooldown.Clear();
            isRock.Clear();
            seenBlasts.Clear();
        }

        static bool KindOf(AquaMapDef map, AquaBlock b, out Kind kind)
        {
            kind = Kind.Wood;
            if (b.Style == AquaStyle.Wreck || b.Style == AquaStyle.GhostWreck) return true;
            if (b.Style == AquaStyle.Bone && map.Theme == DeepTheme.Whale) { kind = Kind.Bone; return true; }
            if (b.Style == AquaStyle.Rust && map.Theme == DeepTheme.Sub)   { kind = Kind.Drift; return true; }
            return false;
        }

        public static void Setup(AquaMapDef map, List<StickyRoundedRectangle> blocks)
        {
            Clear();
            if (map == null) return;
            if (item == -2)
            {
                item       = LayerMask.NameToLayer("item");
                projectile = LayerMask.NameToLayer("Projectile");
                spell      = LayerMask.NameToLayer("spell");
                blast      = LayerMask.NameToLayer("Explosion");
            }
            // Scene blocks and map blocks are paired by index. The shorter list sets the count.
            for (int i = 0; i < blocks.Count && i < map.Blocks.Length; i++)
            {
                AquaBlock b = map.Blocks[i];
                if (blocks[i] == null || !KindOf(map, b, out Kind kind)) continue;
                // The floor keeps the area, and so the HP, from reaching zero on a degenerate
                // block.
                float w = Mathf.Max(b.W, 0.01f), h = Mathf.Max(b.H, 0.01f);
                // This is the full block size including rounded corners. For example, w = 1, h =
                // 0.5, R = 0.25 gives (2 + 0.5) * (1 + 0.5) = 3.75 before the HP clamp.
                BoplFixedMath.Fix area = (Fix)((2f * w + 2f * b.R) * (2f * h + 2f * b.R));
                BoplFixedMath.Fix hp   = kind == Kind.Wood
                    ? BoplFixedMath.Fix.Clamp(area * DebrisTuning.WoodHpPerArea, DebrisTuning.WoodHpMin, DebrisTuning.WoodHpMax)
                    : BoplFixedMath.Fix.Clamp(area * DebrisTuning.BoneHpPerArea, DebrisTuning.BoneHpMin, DebrisTuning.BoneHpMax);
                Piece p = new Piece
                {
                    Index = i, Kind = kind, Platform = blocks[i], Go = blocks[i].gameObject,
                    Rr = blocks[i].GetComponent<DPhysicsRoundedRect>(),
                    Av = blocks[i].GetComponent<AnimateVelocity>(),
                    Block = b, HalfW = (Fix)w, HalfH = (Fix)h, Radius = (Fix)b.R, Hp = hp, MaxHp = hp,
                };
                Pieces.Add(p);
                byGo[p.Go.GetInstanceID()] = p;
                // Loosen does not count Drift pieces, so DebugLoosened reflects only released wood
                // and bone.
                if (kind == Kind.Drift) Loosen(p);   // drifting iron starts loose
            }
        }

        /// <summary>Lets a bound piece go: the bind slide stops and the drag values take over, so the
        /// body simulates freely.</summary>
        static void Loosen(Piece p)
        {
            if (p.Loose) return;
            p.Loose = true;
            if (p.Av != null)
            {
                p.Av.speed = Fix.Zero;
                p.Av.mu = DebrisTuning.FloatDrag;
                p.Av.rotationSpeed = Fix.Zero;
                p.Av.rotationMu = DebrisTuning.SpinDrag;
            }
            if (p.Kind != Kind.Drift) DebugLoosened++;
        }

        static Piece Get(int physicsId)
        {
            // The physics-id map is filled once, on the first lookup that finds it empty. A piece
            // whose body was not yet initialised at that moment is not added.
            if (byPhysics.Count == 0 && Pieces.Count > 0)
            {
                foreach (Piece p in Pieces)
                    if (p.Rr != null && p.Rr.initHasBeenCalled) byPhysics[p.Rr.GetPhysicsParent().instanceId] = p;
            }
            return byPhysics.TryGetValue(physicsId, out Piece found) ? found : null;
        }

        // ---------------------------------------------------------------- hits

        public static void OnContact(PhysicsParent a, PhysicsParent b, Vec2 velA, Vec2 velB, Vec2 point)
        {
            Piece pa = Get(a.instanceId);
            Piece pb = Get(b.instanceId);
            // Exactly one side is debris: feel the other body crash into it.
            if (pa != null && pb == null) Struck(pa, b, velB - velA, point);
            if (pb != null && pa == null) Struck(pb, a, velA - velB, point);
        }

        // What identifies a rock is the BounceBall component; the answer is cached per physics id.
        static void Struck(Piece piece, PhysicsParent other, Vec2 rel, Vec2 at)
        {
            if (piece.Broken) return;
            FixTransform ft = other.fixTrans;
            if (ft == null || ft.IsDestroyed) return;
            int layer = ft.gameObject.layer;
            // The BounceBall check runs once per physics id.
            if (!isRock.TryGetValue(other.instanceId, out bool rock))
                isRock[other.instanceId] = rock = ft.GetComponent<BounceBall>() != null;
            // Bodies that are neither rocks nor on the item, projectile or spell layers do no
            // damage.
            if (!rock && layer != item && layer != projectile && layer != spell) return;   // mates are platforms
            Fix speed = Vec2.Magnitude(rel);
            if (speed < DebrisTuning.ItemMinSpeed) return;
            // Cooldown keyed by the OTHER body, counted in sim ticks.
            int tick = Updater.SimulationTicks;
            if (itemCooldown.TryGetValue(other.instanceId, out int readyAt) && tick < readyAt) return;
            // The cooldown starts only on a counted hit. Slow contacts and non-items never start
            // it. Another hit from the same body is ignored for 12 ticks.
            itemCooldown[other.instanceId] = tick + 12;
            Fix dmg = speed * DebrisTuning.ItemDamage * (rock ? DebrisTuning.RockFactor : Fix.One);
            DebugItemHits++;
            Hurt(piece, dmg, at, rel * (Fix)0.12);
        }

        static void Hurt(Piece p, BoplFixedMath.Fix dmg, Vec2 at, Vec2 push)
        {
            // Hits within one tick add up. Only the latest contact point is kept.
            p.Pending     += dmg;
            p.PendingPush += push;
            p.LastHit      = at;
        }

        /// <summary>Ray hit (the ray-hit hook): a fixed amount of damage, no push.</summary>
        public static void RayHit(FixTransform ft)
        {
            // Rays are matched by GameObject id, so this works before the physics-id map exists.
            if (ft == null || !byGo.TryGetValue(ft.gameObject.GetInstanceID(), out Piece p) || p.Broken) return;
            Hurt(p, DebrisTuning.RayDamage, ft.position, Vec2.zero);
        }

        // ---------------------------------------------------- explosions + beams + settle

        /// <summary>Before the physics step, unless time is stopped: read the explosion boxes and hurt
        /// and push every piece within their reach, weaker toward the edge. Distance is computed
        /// against the piece's actual oriented rectangle.</summary>
        public static void BeforePhysics(DetPhysics det)
        {
            if (Pieces.Count > 0 && !GameTime.IsTimeStopped()) Blasts(det);
        }

        /// <summary>Once per sim tick: beams on the wreck, then apply queued damage and keep loose
        /// pieces near the arena.</summary>
        public static void Tick(Fix step)
        {
            // A zero or negative step means nothing advanced, so nothing is applied.
            if (Pieces.Count == 0 || step <= Fix.Zero) return;
            DetPhysics det = DetPhysics.Get();
            // Beams queue their damage first, so it is applied in this same tick.
            if (det != null) Beams(det, step);
            foreach (Piece p in Pieces)
            {
                // Damage queued on a skipped piece stays queued.
                if (p.Broken || p.Platform == null || p.Platform.IsDestroyed || !p.Go.activeSelf) continue;
                if (p.Pending > Fix.Zero) Apply(p);
                if (p.Loose) KeepNear(p);
            }
        }

        static void Apply(Piece p)
        {
            Fix dmg = p.Pending;
            Vec2 push = p.PendingPush;
            // Zeroing before use means each queued amount is applied exactly once.
            p.Pending = Fix.Zero;
            p.PendingPush = Vec2.zero;
            // This counts ticks that carried damage, not single hits. The look component watches
            // it for changes.
            p.Hits++;
            // The rib is released before the push below, so its first hit already moves it.
            if (p.Kind == Kind.Bone) Loosen(p);  // any contact at all releases a rib
            // The motion is an edit of the physics body, and only for pieces that are loose.
            if (p.Loose && p.Rr != null && PhysicsUtil.IsAlive(p.Rr))
                PhysicsUtil.EditBody(p.Rr, (ref PhysicsBody body) =>
                {
                    // inverseMass makes the same push move a heavier body less.
                    body.velocity        += push * body.inverseMass * (Fix)2L;
                    // For example, push (0.5, 0.1) adds 0.4 * 0.02 = 0.008 of spin.
                    body.angularVelocity += (push.x - push.y) * (Fix)0.02;
                });
            // Drift pieces still take the push above; only their HP is left untouched.
            if (p.Kind == Kind.Drift) return;    // drifting iron shows damage, never breaks (scenery)
            p.Hp -= dmg;
            // Exactly zero HP also breaks the piece.
            if (p.Hp > Fix.Zero) return;
            p.Broken = true;
            DebugBreaks++;
            // The crunch/shatter/feedback is LOOK: it lives in AquaDebrisLook.
            p.Go.SetActive(false);
        }

        static void Blasts(DetPhysics det)
        {
            PhysicsBodyList<Box> bodies = det.boxes;
            for (int i = 0; i < bodies.Length; i++)
            {
                PhysicsParent pp = bodies.physicsParents[i];
                if (pp.fixTrans == null || pp.fixTrans.IsDestroyed || pp.fixTrans.gameObject.layer != blast) continue;
                // A blast box that persists over several steps hurts only once. Ids stay recorded
                // until Clear. While time is stopped nothing is recorded, so a blast is still
                // counted after time resumes.
                if (!seenBlasts.Add(pp.instanceId)) continue;    // each blast counts once
                Box box = bodies.colliders[i];
                // The reach is the longer of the box's right and up vectors.
                Fix scanR = Fix.Max(Vec2.Magnitude(box.right), Vec2.Magnitude(box.up));
                foreach (Piece p in Pieces)
                {
                    if (p.Broken || !p.Go.activeSelf) continue;
                    if (p.Rr == null || !PhysicsUtil.IsAlive(p.Rr)) continue;
                    FixTransform ft = p.Go.GetComponent<FixTransform>();
                    if (ft == null) continue;
                    Fix sdf = Distance(p, ft, box.center);
                    if (sdf > scanR) continue;
                    // NormalizedSafe covers a blast centred exactly on the piece.
                    Vec2 away = Vec2.NormalizedSafe(ft.position - box.center);
                    DebugBlastHits++;
                    // Falloff runs from 1 at the piece's edge down to 0.35 at scanR. For example,
                    // sdf = scanR / 2 gives 1 - 0.65 * 0.5 = 0.675. A blast centre inside the
                    // piece has negative sdf, which clamps to full strength.
                    Fix f = Fix.One - (Fix)0.65 * Fix.Clamp01(sdf / scanR);
                    Hurt(p, DebrisTuning.BlastDamage * f, box.center, away * DebrisTuning.BlastPush * f);
                }
            }
        }

        /// <summary>Signed distance from a world point to the piece's oriented ROUNDED rectangle
        /// (outside = positive); the corners are rounded by the piece's radius. Fix/Vec2 only — no
        /// Mathf in the per-tick path.</summary>
        static Fix Distance(Piece p, FixTransform ft, Vec2 at)
        {
            Vec2 d = at - ft.position;
            Vec2 r = ft.right;
            Fix lx = Fix.Abs(Vec2.Dot(d, r));
            // This is the cross product: the offset along the axis perpendicular to right. It and
            // lx are true lengths only while ft.right is unit length.
            Fix ly = Fix.Abs(d.y * r.x - d.x * r.y);
            Fix qx = Fix.Max(lx - p.HalfW, Fix.Zero);
            Fix qy = Fix.Max(ly - p.HalfH, Fix.Zero);
            // The result is exact only outside the core rectangle. Every point inside it reads
            // -Radius, so depth inside is not measured.
            return Fix.Sqrt(qx * qx + qy * qy) - p.Radius;
        }

        /// <summary>Beams: BoPL's own ray hit list from the last frame. Damage and push per second,
        /// scaled by the beam's size.</summary>
        static void Beams(DetPhysics det, Fix step)
        {
            FixTransform[] hits = hitRRs(det);
            // The count is bounded by both arrays, so indexing with i never runs past either.
            int n = Mathf.Min(beamCount(det), Mathf.Min(hits.Length, det.beamBodies.Length));
            for (int i = 0; i < n; i++)
            {
                FixTransform ft = hits[i];
                if (ft == null || ft.IsDestroyed) continue;
                if (!byGo.TryGetValue(ft.gameObject.GetInstanceID(), out Piece p) || p.Broken) continue;
                // This relies on hit slot i and beam slot i belonging to the same beam.
                ref DetPhysics.BeamBody beam = ref det.beamBodies[i];    // slot i: the beam that made hit i
                // Beam size is held to 0.2 to 2 times the base damage and push.
                Fix s = Fix.Clamp(beam.scale, (Fix)0.2, (Fix)2L);
                DebugBeamHits++;
                // Damage and push are per second times step, giving a per-tick amount. For
                // example, s = 1 and step = 0.02 deals BeamDps * 0.02.
                Hurt(p, DebrisTuning.BeamDps * s * step, beam.position + beam.direction * beam.distance,
                    beam.direction * DebrisTuning.BeamPush * s * step);
            }
        }

        static void KeepNear(Piece p)
        {
            FixTransform ft = p.Go.GetComponent<FixTransform>();
            if (ft == null || p.Rr == null || !PhysicsUtil.IsAlive(p.Rr)) return;
            Vec2 at = ft.position;
            // Only the sides and the top are bounded. A piece sinking below the arena gets no
            // push.
            if (Fix.Abs(at.x) <= DebrisTuning.FarX && at.y <= DebrisTuning.FarY) return;
            Fix push = (Fix)0.25;
            PhysicsUtil.EditBody(p.Rr, (ref PhysicsBody body) =>
            {
                if (Fix.Abs(at.x) > DebrisTuning.FarX)
                    body.velocity = new Vec2(body.velocity.x - (Fix)(long)Fix.Sign(at.x) * push, body.velocity.y);
                if (at.y > DebrisTuning.FarY)
                    body.velocity = new Vec2(body.velocity.x, body.velocity.y - push);
            });
        }
    }



    /// <summary>Item hits are read from BoPL's own collision callbacks, on the simulation step,
    /// rather than from a MonoBehaviour with OnCollisionEnter2D.</summary>
    [HarmonyPatch(typeof(DetPhysics), "PrepareCollisionCallBacks")]
    static class Patch_DetPhysics_Contacts_Debris
    {
        /// <summary>
        /// The prefix only reads the contact; it leaves the game's own callback handling unchanged.
        /// </summary>
        static void Prefix(CollisionManifold manifold, PhysicsParent p1, PhysicsParent p2, Vec2 velA, Vec2 velB)
        {
            if (AquaDebris.Any) AquaDebris.OnContact(p1, p2, velA, velB, manifold.contactPoint);
        }
    }

    /// <summary>LOOK only. Shows what happened to the DEBRIS - cracks, chips, release, shatter -
    /// from the state it already keeps, read every frame. It changes no gameplay.</summary>
    internal sealed class AquaDebrisLook : MonoBehaviour
    {
        sealed class View
        {
            public AquaDebris.Piece Sim;
            public SpriteRenderer Cracks;
            public int Hits;
            public bool Loose;
            public bool Broken;
            public float Half;
        }
        readonly List<View> views = new List<View>();

        public static void Attach(GameObject host)
        {
            // Attach finds nothing to show unless Setup has already filled Pieces.
            if (AquaDebris.Any) host.AddComponent<AquaDebrisLook>();
        }

        void Start()
        {
            foreach (AquaDebris.Piece p in AquaDebris.Pieces)
            {
                // Half is the larger half-extent plus the corner radius.
                float half = Mathf.Max(p.Block.W, p.Block.H) + p.Block.R;
                // Loose is copied from the piece, so Drift pieces that start loose never play the
                // release crack.
                views.Add(new View { Sim = p, Half = half, Loose = p.Loose });
            }
        }

        void LateUpdate()
        {
            foreach (View v in views)
            {
                AquaDebris.Piece p = v.Sim;
                // Only a change in hits, release or breakage triggers effects. Untouched pieces
                // cost one comparison per frame.
                if (p.Hits == v.Hits && p.Loose == v.Loose && p.Broken == v.Broken) continue;
                v.Hits = p.Hits;
                // A broken piece gets the shatter only, with no scar or chips.
                if (p.Broken && !v.Broken) { v.Broken = true; Shatter(v); continue; }
                if (p.Loose && !v.Loose)
                {
                    v.Loose = true;
                    ModAudio.Play(DeepSounds.Crack, 0.4f, UnityEngine.Random.Range(1.3f, 1.6f));
                }
                // Drift pieces get the release sound only, with no scars or chips.
                if (p.Kind != AquaDebris.Kind.Drift) { Scar(v); Chips(v, (Vector2)p.LastHit, 6); }
            }
        }

        /// <summary>Damage reads in the WOOD the second it lands: a crack overlay, more opaque as
        /// the piece nears collapse.</summary>
        void Scar(View v)
        {
            AquaDebris.Piece p = v.Sim;
            if (p.Go == null) return;
            if (v.Cracks == null)
            {
                GameObject g = new GameObject("MitarelMod_DebrisCracks");
                g.transform.SetParent(p.Go.transform, false);
                v.Cracks = g.AddComponent<SpriteRenderer>();
                // Choosing the variant by Index keeps the same crack art on a given block every
                // round.
                v.Cracks.sprite = p.Kind == AquaDebris.Kind.Bone
                    ? AquaSprites.SandCracks(p.Index % 4) : AquaSprites.WoodSplits(p.Index % 3);
                v.Cracks.sortingLayerName = "background";
                v.Cracks.sortingOrder = 4;   // over the plank art
                float w = p.Block.W + p.Block.R, h = p.Block.H + p.Block.R;
                bool vertical = h > w;
                Vector2 native = v.Cracks.sprite.bounds.size;
                g.transform.localPosition = Vector3.zero;
                g.transform.localRotation = Quaternion.Euler(0f, 0f, vertical ? 90f : 0f);
                // Wide and THIN: cracks run along the long side.
                g.transform.localScale = new Vector3(2f * Mathf.Max(w, h) / native.x,
                    Mathf.Max(1.2f * Mathf.Min(w, h), 0.5f) * 2f / native.y, 1f);
            }
            // 0 when untouched, 1 at zero HP. The 0.01 floor avoids dividing by zero.
            float dmg = 1f - Mathf.Clamp01((float)p.Hp / Mathf.Max(0.01f, (float)p.MaxHp));
            v.Cracks.color = p.Kind == AquaDebris.Kind.Bone
                ? new Color(0.06f, 0.04f, 0.03f, Mathf.Clamp01(0.25f + dmg))
                : new Color(1f, 1f, 1f, Mathf.Clamp01(0.30f + dmg * 1.1f));
        }

        static Color Tint(AquaDebris.Piece s)
        {
            if (s.Kind == AquaDebris.Kind.Bone) return new Color(0.90f, 0.86f, 0.76f);
            return s.Block.Style == AquaStyle.GhostWreck ? new Color(0.32f, 0.30f, 0.24f) : new Color(0.46f, 0.33f, 0.20f);
        }

        void Chips(View v, Vector2 at, int n)
        {
            DeepScene s = DeepScene.Instance;
            if (s == null) return;
            Color c = Tint(v.Sim);
            for (int i = 0; i < n; i++)
            {
                Vector2 o = UnityEngine.Random.insideUnitCircle;
                s.Shard(at + o * 0.5f, o * UnityEngine.Random.Range(2f, 6f),
                    UnityEngine.Random.Range(0.14f, 0.30f), c, v.Sim.Kind == AquaDebris.Kind.Bone);
            }
        }

        void Shatter(View v)
        {
            AquaDebris.Piece p = v.Sim;
            DeepScene s = DeepScene.Instance;
            Transform t = p.Go != null ? p.Go.transform : null;
            if (s == null || t == null) return;
            bool bone = p.Kind == AquaDebris.Kind.Bone;
            ModAudio.Play(DeepSounds.Crack, 0.7f, bone ? UnityEngine.Random.Range(1.2f, 1.4f) : UnityEngine.Random.Range(0.7f, 0.9f));
            AudioManager.Get()?.Play("rockBounce");   // the game's own world sound
            Color col = Tint(p);
            // Spawn points spread over the actual plank extent.
            int n = Mathf.Clamp(Mathf.RoundToInt(v.Half * 7f), 12, 42);
            float hw = p.Block.W + p.Block.R, hh = p.Block.H + p.Block.R;
            for (int i = 0; i < n; i++)
            {
                Vector2 off = new Vector2(UnityEngine.Random.Range(-hw, hw), UnityEngine.Random.Range(-hh, hh));
                Vector2 w = (Vector2)t.TransformPoint(off);
                Vector2 dir = off.normalized * UnityEngine.Random.Range(1f, 7f) + UnityEngine.Random.insideUnitCircle * 2f;
                s.Shard(w, dir, UnityEngine.Random.Range(0.20f, 0.62f), col, bone);
            }
            AquaParticles.Instance?.Bubbles((Vector2)t.position, 10, Mathf.Max(0.6f, v.Half * 0.5f), 2.5f, 0.28f);
        }
    }
}
