using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // Sand as a height field: one height for every column of the floor,
    // diffused each frame so piles and holes even out on their own.
    //
    // The height lives in a plain array. The visible surface is one mesh per
    // chunk, built once and rewritten only where the height actually moved.
    internal sealed class SandField : MonoBehaviour
    {
        public static SandField Instance { get; private set; }

        // One grid across the whole map, so two chunks that share an x read
        // the same height there.
        private const float X0 = -116f, Cell = 0.25f;
        private const int Count = 116 * 8;
        private readonly float[] h = new float[Count];
        private readonly float[] next = new float[Count];
        private int lo = Count, hi = -1;

        // The span of the map the last step changed.
        public float DirtyMin { get; private set; } = 1f;
        public float DirtyMax { get; private set; } = -1f;

        private const float Flow = 0.55f, Refill = 0.16f;
        private const float EdgeRadius = 0.25f, EdgeDepth = 0.25f;
        private AquaMapDef map;

        private readonly List<Edge> edges = new List<Edge>();
        private readonly List<Skin> skins = new List<Skin>();
        private readonly Dictionary<Texture, Material> mats = new Dictionary<Texture, Material>();

        // Scripted depressions, each easing the height toward its own shape.
        // Keyed so a caller can resize its hole instead of stacking another one.
        private readonly List<Pit> pits = new List<Pit>();
        private const float PitRate = 0.7f; // metres per second toward its target

        // Props standing on the chunks, moved with the sand under them.
        private readonly List<Rider> riders = new List<Rider>();

        private readonly List<Sinking> sinks = new List<Sinking>();

        // A rounded hole with a raised rim pressed into the field.
        public void Dent(float x, float radius, float depth)
        {
            // A near-zero depth changes nothing and marks nothing dirty.
            if (Mathf.Abs(depth) <= 0.001f) return;
            DebugDents++;
            // Reaches 2.4 radii each side, so radius 1 spans 10 columns each way.
            int reach = Mathf.CeilToInt(radius * 2.4f / Cell);
            // x = 0 lands on column 464.
            int c = Mathf.RoundToInt((x - X0) / Cell);
            float sigma2 = radius * radius;
            for (int i = c - reach; i <= c + reach; i++)
            {
                if (i < 1 || i >= Count - 1) continue;
                float wx = (i - c) * Cell;
                float d = Mathf.Exp(-(wx * wx) / sigma2);
                // The rim crest sits at 1.45 radii and is raised by 0.42 of the depth. At the
                // crest the hole still takes e^−2.1 ≈ 0.12, so the net is about +0.30 × depth.
                float rim = Mathf.Abs(wx) - radius * 1.45f;
                float r = Mathf.Exp(-(rim * rim) / (sigma2 * 0.22f));
                h[i] = Mathf.Clamp(h[i] - depth * d + depth * 0.42f * r, -MaxDent, MaxPile);
            }
            Touch(c - reach, c + reach);
        }

        // Instrumentation.
        internal static int DebugDents;
        internal static float DebugDeepest, DebugHighest;

        internal int DebugOpenAprons
        {
            get
            {
                int open = 0;
                foreach (var e in edges)
                    if (e.Open > 0.5f) open++;
                return open;
            }
        }

        public static void Create(AquaMapDef map, Transform parent)
        {
            var go = new GameObject("MitarelMod_SandField");
            go.transform.SetParent(parent, false);
            Instance = go.AddComponent<SandField>();
            // Set right after AddComponent, before Start or LateUpdate can read it.
            Instance.map = map;
        }

        private void OnDestroy()
        {
            // Clears Instance only when it points here, so an older field's teardown does not null
            // a newer one.
            if (Instance == this) Instance = null;
            foreach (var m in mats.Values) if (m != null) Destroy(m);
        }

        // What something is standing on this second.
        public static float HeightAt(float x) => Instance != null ? Instance.Height(x) : 0f;
        public float Height(float x)
        {
            float t = (x - X0) / Cell;
            int i = Mathf.Clamp(Mathf.FloorToInt(t), 0, Count - 2);
            float f = Mathf.Clamp01(t - i);
            // Linear between columns. Left of the grid this reads column 0, right of it the last
            // column.
            return h[i] * (1f - f) + h[i + 1] * f;
        }

        private void Touch(int a, int b)
        {
            // Columns 0 and Count-1 are never written and stay at the floor, so the stencil in
            // Step can always read i-1 and i+1.
            lo = Mathf.Min(lo, Mathf.Max(1, a));
            hi = Mathf.Max(hi, Mathf.Min(Count - 2, b));
        }

        // Lowest and highest the surface may go.
        private const float MaxDent = 1.25f;
        private const float MaxPile = 0.8f;

        // Resizes a pit in place, inserting it on first use. Depth zero takes it
        // back out again.
        public void SetPit(int key, float x, float radius, float depth)
        {
            for (int i = 0; i < pits.Count; i++)
                if (pits[i].Key == key)
                {
                    // Removing the entry leaves the sand as it is, and diffusion and refill then
                    // level it.
                    if (depth == 0f) { pits.RemoveAt(i); return; }
                    pits[i].X = x; pits[i].Radius = radius; pits[i].Depth = depth;
                    return;
                }
            // A new key with depth zero adds nothing.
            if (depth != 0f) pits.Add(new Pit { Key = key, X = x, Radius = radius, Depth = depth });
        }
        internal int DebugPits => pits.Count;

        // Lets the pits close on their target depth, one bounded step a frame.
        private void TickPits(float dt)
        {
            // Diffusion and refill pull pit columns back every frame, and this pulls them toward
            // the shape again, so a pit holds while its entry exists.
            foreach (var p in pits)
            {
                int reach = Mathf.CeilToInt(p.Radius * 2.2f / Cell);
                int c = Mathf.RoundToInt((p.X - X0) / Cell);
                float sigma2 = p.Radius * p.Radius;
                bool moved = false;
                for (int i = c - reach; i <= c + reach; i++)
                {
                    if (i < 1 || i >= Count - 1) continue;
                    float wx = (i - c) * Cell;
                    float rim = Mathf.Abs(wx) - p.Radius * 1.45f;
                    float target = -p.Depth * Mathf.Exp(-(wx * wx) / sigma2)
                                   + p.Depth * 0.42f * Mathf.Exp(-(rim * rim) / (sigma2 * 0.22f));
                    target = Mathf.Clamp(target, -MaxDent, MaxPile);
                    float cur = h[i];
                    // Columns within 0.012 of target are left alone and not marked dirty. The step
                    // is 0.7 per second, about 0.012 per frame at 60 fps.
                    if (Mathf.Abs(cur - target) < 0.012f) continue;
                    h[i] = Mathf.MoveTowards(cur, target, PitRate * dt);
                    moved = true;
                }
                if (moved) Touch(c - reach, c + reach);
            }
        }

        // Collects the props standing on each chunk so they can follow the sand.
        private void CollectRiders()
        {
            foreach (var s in skins)
            {
                var go = s.Sim.Go;
                if (go == null) continue;
                var tr = go.transform;
                for (int i = 0; i < tr.childCount; i++)
                {
                    var child = tr.GetChild(i);
                    // Standing props only.
                    if (!child.name.StartsWith("MitarelMod_AquaDecor_") && !child.name.StartsWith("MitarelMod_DeepProp_")) continue;
                    // X and BaseY are read once here, and the rider keeps that X. Props added
                    // later are not tracked.
                    riders.Add(new Rider { T = child, BaseY = child.localPosition.y, X = s.Sim.Home.x + child.localPosition.x, Skin = s });
                }
            }
        }

        private void MoveRiders()
        {
            // DirtyMax below DirtyMin means nothing changed this frame.
            if (DirtyMax < DirtyMin) return;
            foreach (var r in riders)
                if (r.X >= DirtyMin && r.X <= DirtyMax) Ride(r);
        }

        /// <summary>
        /// Called when an edge moves, since edge drops are not part of the height field's dirty
        /// span.
        /// </summary>
        private void MoveRiders(Skin s)
        {
            foreach (var r in riders)
                if (r.Skin == s) Ride(r);
        }

        private void Ride(Rider r)
        {
            if (r.T == null) return;
            // Edge drop is included, so riders sink with an opening edge.
            var p = r.T.localPosition; p.y = r.BaseY + Height(r.X) - EdgeDrop(r.Skin, r.X, out _);
            r.T.localPosition = p;
        }

        internal float DebugRiderGap()
        {
            float worst = 0f;
            foreach (var r in riders)
                if (r.T != null)
                    worst = Mathf.Max(worst, Mathf.Abs(r.T.localPosition.y - r.BaseY - Height(r.X) + EdgeDrop(r.Skin, r.X, out _)));
            return worst;
        }

        internal int DebugRiders => riders.Count;

        // Lowers the field around x by depth, spread over the given seconds.
        public void Sink(float x, float radius, float depth, float seconds)
        {
            // Rate is per second at the centre. Sinking 0.5 over 2 s lowers the centre 0.25 per
            // second.
            sinks.Add(new Sinking { X = x, Radius = radius, Left = seconds, Rate = depth / Mathf.Max(0.05f, seconds) });
        }

        private void TickSinks(float dt)
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int s = sinks.Count - 1; s >= 0; s--)
            {
                var p = sinks[s];
                p.Left -= dt;
                int reach = Mathf.CeilToInt(p.Radius * 2f / Cell);
                int c = Mathf.RoundToInt((p.X - X0) / Cell);
                float sigma2 = p.Radius * p.Radius;
                for (int i = c - reach; i <= c + reach; i++)
                {
                    if (i < 1 || i >= Count - 1) continue;
                    float wx = (i - c) * Cell;
                    h[i] = Mathf.Max(-MaxDent, h[i] - p.Rate * dt * Mathf.Exp(-(wx * wx) / sigma2));
                }
                Touch(c - reach, c + reach);
                if (p.Left <= 0f) sinks.RemoveAt(s);
            }
        }

        public void Pile(float x, float radius, float rate, float dt)
        {
            int reach = Mathf.CeilToInt(radius * 1.8f / Cell);
            int c = Mathf.RoundToInt((x - X0) / Cell);
            float sigma2 = radius * radius;
            for (int i = c - reach; i <= c + reach; i++)
            {
                if (i < 1 || i >= Count - 1) continue;
                float wx = (i - c) * Cell;
                float add = rate * dt * Mathf.Exp(-(wx * wx) / sigma2);
                h[i] = Mathf.Min(MaxPile, h[i] + add);
            }
            Touch(c - reach, c + reach);
        }

        // One diffusion step: a column higher than its neighbours gives some of
        // its height to them, so the sand settles.
        private void Step(float dt)
        {
            DirtyMin = 1; DirtyMax = -1;
            if (hi < lo) return;

            // Widened by two columns because diffusion pushes height into neighbours that no
            // modifier touched this frame.
            int a = Mathf.Max(1, lo - 2), b = Mathf.Min(Count - 2, hi + 2);
            // Explicit diffusion stays stable only while k is at most 0.5, and the cap holds it at
            // 0.24. At 60 fps k is 0.55 × 0.0167 / 0.0625 ≈ 0.15. At the 0.05 s frame cap it would
            // be 0.44, so it is clamped.
            float k = Mathf.Min(0.24f, Flow * dt / (Cell * Cell));

            // Every column also decays back toward the flat floor.
            float refill = Mathf.Max(0f, 1f - Refill * dt);
            for (int i = a; i <= b; i++)
                next[i] = (h[i] + k * (h[i - 1] + h[i + 1] - 2f * h[i])) * refill;
            // The range is rebuilt from the columns still off the floor, so a settled field costs
            // nothing next frame.
            lo = Count; hi = -1;
            for (int i = a; i <= b; i++)
            {
                float v = next[i];
                // Refill decay only approaches zero. Without this snap a settled column would stay
                // non-zero and the dirty range would never empty.
                if (v > -0.001f && v < 0.001f) v = 0f;   // the exact floor, so it fades and stops
                h[i] = v;
                if (v != 0f) { if (i < lo) lo = i; if (i > hi) hi = i; }
                DebugDeepest = Mathf.Min(DebugDeepest, v);
                DebugHighest = Mathf.Max(DebugHighest, v);
            }
            DirtyMin = X0 + (a - 1) * Cell;
            DirtyMax = X0 + (b + 1) * Cell;
        }

        // --- surface ---------------------------------------------------------
        // Each chunk's sprite is replaced by a skin mesh whose top row follows
        // the height field.
        private void Start()
        {
            // Skins come first because riders and edges point at them. Skins without a mesh get no
            // edges.
            foreach (var c in DeepSim.Chunks) skins.Add(NewSkin(c));
            CollectRiders();
            foreach (var s in skins)
            {
                if (s.Mesh == null) continue;
                AddEdge(s, -1);
                AddEdge(s, 1);
            }
        }

        // The nearest chunk on this side, and the gap to it.
        private static DeepSim.Chunk NearChunk(DeepSim.Chunk c, int side, out float gap)
        {
            float edge = c.Home.x + side * (c.HalfWidth + 0.25f);
            gap = float.MaxValue;
            DeepSim.Chunk best = null;
            foreach (var n in DeepSim.Chunks)
            {
                if (n == c) continue;
                float e = n.HalfWidth + 0.25f;
                float g = side > 0 ? n.Home.x - e - edge : edge - (n.Home.x + e);
                // Overlaps of up to 0.4 still count, and the smallest gap wins. With no chunk on
                // that side, gap stays float.MaxValue and null is returned.
                if (g > -0.4f && g < gap) { gap = g; best = n; }
            }
            return best;
        }

        private void AddEdge(Skin s, int side)
        {
            var c = s.Sim;
            float edge = c.HalfWidth + 0.25f;
            var beside = NearChunk(c, side, out float gap);
            float depth = EdgeDepth;
            DeepSim.Chunk near = null;
            if (beside != null && gap < 0.4f)
            {
                float diff = c.Top - beside.Top;
                if (diff < -0.05f) return;          // that side sits higher, its own cliff faces this one
                // A drop to a lower neighbour is no deeper than the step itself. It gets no
                // Beside, so it stays open for good.
                if (diff > 0.05f) depth = Mathf.Min(depth, diff);
                else near = beside;
            }
            // Only an edge onto a neighbour of the same height is tied to it, and it starts
            // closed.
            var e = new Edge { Owner = s, Beside = near, Side = side, X = c.Home.x + side * edge, Radius = EdgeRadius, Depth = depth,
                               Open = near == null ? 1f : 0f, Seed = c.Home.x * 0.37f + side };
            edges.Add(e);
            s.Edges.Add(e);
        }

        // How far a column is pulled down near an open edge, and how dark it
        // gets there.
        private static float EdgeDrop(Skin s, float wx, out float dark)
        {
            float drop = 0f; dark = 0f;
            foreach (var e in s.Edges)
            {
                if (e.Open <= 0f) continue;
                float d = (e.X - wx) * e.Side;      // how far into this chunk the column sits
                if (d >= e.Radius) continue;
                // Columns past the edge, where d is below zero, get the full drop.
                float u = 1f - Mathf.Max(0f, d) / e.Radius;   // 1 at the edge, 0 at the far end
                // Circular profile: 0 at the far end and 1 at the edge. At u = 0.5 the drop is 1 −
                // √0.75 ≈ 0.13 of Depth.
                float dent = 1f - Mathf.Sqrt(Mathf.Max(0f, 1f - u * u));
                // Max rather than sum, so two edges reaching one column do not stack.
                drop = Mathf.Max(drop, e.Open * e.Depth * dent);
                dark = Mathf.Max(dark, e.Open * u * u);
            }
            return drop;
        }

        // Rewrites one skin's top row from the height field, clamped just above
        // the middle row. With colors, the open edges are darkened as well.
        private void Reshape(Skin s, bool colors)
        {
            float wx = s.CenterX + s.Left;
            for (int i = 0; i <= s.Columns; i++)
            {
                float x = wx + s.Step * i;
                float drop = EdgeDrop(s, x, out float dark);
                // Kept 0.06 above the middle row so the upper band's triangles never fold over.
                s.Verts[i * 3].y = Mathf.Max(s.RowMid + 0.06f, s.RowTop + Height(x) - drop);
                if (colors)
                {
                    // Up to half darker, with blue kept slightly higher. All three rows of the
                    // column get the same colour.
                    var r = new Color(1f - 0.5f * dark, 1f - 0.5f * dark, 1f - 0.46f * dark, 1f);
                    s.Cols[i * 3] = s.Cols[i * 3 + 1] = s.Cols[i * 3 + 2] = r;
                }
            }
            s.Mesh.vertices = s.Verts;
            if (colors) s.Mesh.colors = s.Cols;
        }

        // An edge onto a neighbour opens while that neighbour's sand is gone and
        // not about to refill, and closes again otherwise.
        private void UpdateEdges(float dt)
        {
            foreach (var e in edges)
            {
                if (e.Beside != null)
                {
                    bool open = e.Beside.State == DeepSim.SandState.Gone && DeepSim.RefillIn(e.Beside) > 0.5f;
                    // Opens fully in about 0.6 s and closes in about 0.4 s.
                    e.Open = Mathf.MoveTowards(e.Open, open ? 1f : 0f, dt * (open ? 1.6f : 2.4f));
                }
                // Shown starts at -1, so every edge reshapes once on the first frame. Edges
                // without a neighbour are drawn open only through this.
                if (e.Open == e.Shown) continue;
                e.Shown = e.Open;
                Reshape(e.Owner, true);
                MoveRiders(e.Owner);
            }
        }

        // A chunk's sand, as a skin over its sprite. A chunk without a sprite
        // gets a skin without a mesh.
        private Skin NewSkin(DeepSim.Chunk c)
        {
            var sr = c.Go.GetComponent<SpriteRenderer>();
            if (sr == null || sr.sprite == null) return new Skin { Sim = c };

            var sp = sr.sprite;
            var spb = sp.bounds;
            float w = spb.size.x;
            // Columns are at most 0.28 wide and at least four. A 3-wide sprite gets 11 columns of
            // about 0.27.
            int n = Mathf.Max(4, Mathf.CeilToInt(w / 0.28f));

            // Cross-section of the sprite: top row, the row below which the
            // skin stays fixed, and the bottom of the quad.
            float rt = spb.max.y;
            float rb = spb.min.y;
            // The middle row sits 2.8 below the top, but at least 0.10 above the bottom on short
            // sprites.
            float rm = Mathf.Max(rb + 0.10f, rt - 2.8f);

            var go = new GameObject("MitarelMod_SandSkin");
            go.transform.SetParent(c.Go.transform, false);
            go.AddComponent<MeshFilter>();
            var ren = go.AddComponent<MeshRenderer>();
            // One material per texture, shared by all skins using it and destroyed in OnDestroy.
            if (!mats.TryGetValue(sp.texture, out var mat))
                mats[sp.texture] = mat = new Material(Shader.Find("Sprites/Default")) { mainTexture = sp.texture };
            ren.sharedMaterial = mat;
            // Same layer and order as the sprite it stands in for.
            ren.sortingLayerID = sr.sortingLayerID;
            ren.sortingOrder = sr.sortingOrder;

            var s = new Skin
            {
                Sim = c, Ren = ren, Columns = n,
                Left = spb.min.x, Step = w / n,
                RowTop = rt, RowMid = rm, RowBottom = rb,
                CenterX = c.Go.transform.position.x,
                Verts = new Vector3[(n + 1) * 3],
                Mesh = new Mesh(),
            };
            s.Mesh.MarkDynamic();

            // The middle row's v matches its height share of the sprite, so the texture is not
            // stretched between the bands.
            float vMid = (rm - rb) / Mathf.Max(0.01f, rt - rb);
            var uv = new Vector2[s.Verts.Length];
            var cols = new Color[s.Verts.Length];
            s.Cols = cols;
            var tri = new int[n * 6 * 2];

            // Where a neighbour is close, the end columns reach a little into
            // the gap.
            NearChunk(c, -1, out float ngl);
            NearChunk(c, 1, out float ngr);
            float under = ngl < 0.4f ? 0.14f : 0f;
            float above = ngr < 0.4f ? 0.14f : 0f;
            for (int i = 0; i <= n; i++)
            {
                float u = (float)i / n;
                uv[i * 3] = new Vector2(u, 1f); uv[i * 3 + 1] = new Vector2(u, vMid); uv[i * 3 + 2] = new Vector2(u, 0f);
                cols[i * 3] = cols[i * 3 + 1] = cols[i * 3 + 2] = Color.white;
                // Only the end vertices shift into the gap. Their uv and the heights Reshape
                // samples still use the unshifted x.
                float x = s.Left + s.Step * i + (i == 0 ? -under : i == n ? above : 0f);
                s.Verts[i * 3] = new Vector3(x, rt, 0); s.Verts[i * 3 + 1] = new Vector3(x, rm, 0); s.Verts[i * 3 + 2] = new Vector3(x, rb, 0);
                if (i < n)
                {
                    // Three vertices per column: top, middle, bottom. Each column strip is four
                    // triangles, two per band.
                    int t = i * 12, v = i * 3, b = (i + 1) * 3;
                    tri[t + 0] = v; tri[t + 1] = b; tri[t + 2] = v + 1;
                    tri[t + 3] = v + 1; tri[t + 4] = b; tri[t + 5] = b + 1;
                    tri[t + 6] = v + 1; tri[t + 7] = b + 1; tri[t + 8] = v + 2;
                    tri[t + 9] = v + 2; tri[t + 10] = b + 1; tri[t + 11] = b + 2;
                }
            }
            s.Mesh.vertices = s.Verts; s.Mesh.uv = uv; s.Mesh.colors = cols; s.Mesh.triangles = tri;
            s.Mesh.RecalculateBounds();
            // Bounds are not recomputed after reshaping, so they are padded by 2 up and down to
            // keep a moved top row from being culled.
            s.Mesh.bounds = new Bounds(s.Mesh.bounds.center, s.Mesh.bounds.size + new Vector3(0f, 4f, 0f));
            go.GetComponent<MeshFilter>().sharedMesh = s.Mesh;

            // The sprite stays in the scene, switched off.
            sr.enabled = false;
            return s;
        }

        // Shows or hides the skin of one chunk.
        internal void ShowSkin(DeepSim.Chunk c, bool on)
        {
            foreach (var s in skins)
                if (s.Sim == c && s.Ren != null) s.Ren.enabled = on;
        }

        private void Rebuild()
        {
            if (DirtyMax < DirtyMin) return;
            foreach (var s in skins)
            {
                if (s.Mesh == null) continue;
                float wx = s.CenterX + s.Left;
                // Skips skins wholly outside the dirty span. Colours are left as they are, since
                // only edges change them.
                if (wx + s.Step * s.Columns < DirtyMin || wx > DirtyMax) continue;
                Reshape(s, false);
            }
        }

        // --- intrusion: blocks sunk into the sand ----------------------------
        // A block whose bottom sits below the sand's top pushes sand up into
        // piles on both of its sides, with the odd grain thrown out.
        private int intrusionTick;

        private void Intrusions(float dt)
        {
            var blocks = AquaBuilder.Blocks;
            var particles = AquaParticles.Instance;
            // AquaBuilder.Blocks and map.Blocks are read by the same index, and the loop stops at
            // the shorter.
            for (int i = 0; i < blocks.Count && i < map.Blocks.Length; i++)
            {
                var blk = blocks[i];
                if (blk == null || map.Blocks[i].Style == AquaStyle.DeepSand || !blk.gameObject.activeInHierarchy) continue;
                var sr = blk.GetComponent<SpriteRenderer>();
                if (sr == null) continue;
                var b = sr.bounds;
                float top = TopAt(b.center.x);
                // Only blocks whose bottom is at least 0.05 below the sand top and whose top is
                // within 3 of it.
                if (float.IsNaN(top) || b.min.y > top - 0.05f || b.max.y < top - 3f) continue;

                // Burial is capped at 2.4, which gives a pile rate between 0.5 and 1.7 per second.
                float over = Mathf.Min(2.4f, top - b.min.y);
                float rate = 0.5f + 0.5f * over;
                float l = b.min.x + 0.3f, r = b.max.x - 0.3f;
                // Each pile is centred 0.3 outside the block's side.
                Pile(l - 0.6f, 0.75f, rate, dt);
                Pile(r + 0.6f, 0.75f, rate, dt);

                // A few grains thrown out now and then.
                if (particles != null && Random.value < dt * 7f)
                {
                    float x = Random.value < 0.5f ? l : r;
                    Color tint = AquaGroundFx.Debris(AquaStyle.DeepSand);
                    particles.SandBurst(new Vector2(x, top), Vector2.up, 0.18f, tint, top - 0.05f, default);
                }
            }
        }

        // The top of whichever chunk carries this column now.
        private static float TopAt(float x)
        {
            foreach (var c in DeepSim.Chunks)
                if (Mathf.Abs(c.Home.x - x) <= c.HalfWidth + 0.25f + 0.10f) return c.Top;
            return float.NaN;
        }

        private void LateUpdate()
        {
            // Capped so a long frame cannot overshoot pit targets. A paused frame does nothing.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f) return;
            // Intrusions only while something can be sitting in the sand, and
            // only every fourth frame.
            if (DeepSim.SandIsGhost || AquaDebris.Any)
            {
                intrusionTick++;
                // Runs every fourth frame with four frames' worth of time, so piling keeps the
                // same rate per second.
                if ((intrusionTick & 3) == 0) Intrusions(dt * 4f);
            }
            TickSinks(dt);
            TickPits(dt);
            // Modifiers mark columns before Step turns them into DirtyMin/DirtyMax. Step resets
            // that span, so Rebuild and MoveRiders must run after it in the same frame.
            // UpdateEdges comes last so its reshape with colours lands over the plain one.
            Step(dt);
            Rebuild();
            MoveRiders();
            UpdateEdges(dt);
        }

        // Colours ride along so opening the edges can darken them in the same
        // rebuild.
        private sealed class Skin
        {
            public DeepSim.Chunk Sim;
            public Mesh Mesh;
            public MeshRenderer Ren;
            public int Columns;
            public float Left, Step, RowTop, RowMid, RowBottom, VMid, CenterX;
            public Vector3[] Verts;
            public Color[] Cols;
            public readonly List<Edge> Edges = new List<Edge>();
        }

        private struct Rider { public Transform T; public float BaseY, X; public Skin Skin; }

        // An open end of a skin. `Side` is -1 on the chunk's left end and 1 on
        // its right. `Beside` is the neighbour whose missing sand opens it;
        // without one the edge stays open. `Shown` is the last value pushed to
        // the mesh, so the bend is not rewritten while the opening holds still.
        private sealed class Edge
        {
            public Skin Owner;
            public DeepSim.Chunk Beside;
            public int Side;
            public float X, Radius, Depth, Open, Seed;
            public float Shown = -1f;
        }

        private sealed class Pit
        {
            public int Key;
            public float X, Radius, Depth;
        }

        private sealed class Sinking
        {
            public float X, Radius, Left, Rate;
        }
    }
}
