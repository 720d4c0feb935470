/*
 * Runs a CPU particle system for underwater effects, with a pool of up to 3200 particle structs.
 * Each particle is drawn into one of six dynamic meshes chosen by its Kind, and each mesh has its
 * own material and sorting layer. Create makes the single Instance and builds the layers;
 * SandBurst, Bubbles and InkCloud spawn groups of particles through Emit. Each LateUpdate ages,
 * moves and removes particles. Grains land on ground probed through AquaGroundFx, and water is
 * judged against AquaWater.Surface. Draw then rebuilds every mesh from scratch.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    internal sealed class AquaParticles : MonoBehaviour
    {
        public static AquaParticles Instance { get; private set; }
        public int Count => count;

        /// <summary>
        /// The enum order is also the index into layers, so its six members must match the array
        /// size and the slots that Build fills.
        /// </summary>
        internal enum Kind { Grain, Dust, Bubble, Glow, Ink, Drop }

        struct P
        {
            public Vector2 Pos, Vel;
            public float Life, Max, Size, Grow, Rot, Spin;
            public float Ground;
            public Color Col;
            public Kind Kind;
            public bool Settled;
        }

        const int Max = 3200;

        /// <summary>
        /// Live particles fill ps[0..count). Removal copies the last live particle into the freed
        /// slot, so order is not kept.
        /// </summary>
        readonly P[] ps = new P[Max];
        readonly Layer[] layers = new Layer[6];
        int count;

        sealed class Layer
        {
            public Mesh Mesh;
            public MeshRenderer Ren;
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Color> C = new List<Color>();
            public readonly List<Vector2> Uv = new List<Vector2>();
            public readonly List<int> Tri = new List<int>();
        }

        public static AquaParticles Create(Transform parent)
        {
            var go = new GameObject("MitarelMod_AquaParticles");
            go.transform.SetParent(parent, false);
            // Each Create overwrites Instance, and OnDestroy clears it only while it still points
            // at this object.
            Instance = go.AddComponent<AquaParticles>();
            Instance.Build();
            return Instance;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Each layer owns the material made in NewLayer, so the materials are destroyed along
            // with the component.
            foreach (var lay in layers)
                if (lay != null && lay.Ren != null && lay.Ren.sharedMaterial != null)
                    Destroy(lay.Ren.sharedMaterial);
        }

        void Build()
        {
            layers[(int)Kind.Grain] = NewLayer("Grains", AquaSprites.Grain.texture, "background", 8);
            layers[(int)Kind.Dust] = NewLayer("Dust", AquaSprites.Puff(0).texture, "background", 9);
            layers[(int)Kind.Ink] = NewLayer("Ink", AquaSprites.Puff(1).texture, "background", 10);
            layers[(int)Kind.Bubble] = NewLayer("Bubbles", AquaSprites.Bubble.texture, "effect", -3);
            layers[(int)Kind.Glow] = NewLayer("Glow", AquaSprites.Dot.texture, "effect", -2);
            layers[(int)Kind.Drop] = NewLayer("Drops", AquaSprites.Dot.texture, "Water", 6);
        }

        Layer NewLayer(string name, Texture tex, string sorting, int order)
        {
            var go = new GameObject("MitarelMod_Particles_" + name);
            go.transform.SetParent(transform, false);
            var filter = go.AddComponent<MeshFilter>();
            var ren = go.AddComponent<MeshRenderer>();
            ren.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = tex };
            ren.sortingLayerName = sorting;
            ren.sortingOrder = order;
            var mesh = new Mesh();
            mesh.MarkDynamic();
            filter.sharedMesh = mesh;
            return new Layer { Mesh = mesh, Ren = ren };
        }

        internal static int DebugGrains, DebugDust;
        internal static int DebugFellOff;

        public void Emit(Kind kind, Vector2 pos, Vector2 vel, float size, float life, Color col, float ground = float.NegativeInfinity, float grow = 0f)
        {
            // When the pool is full, a random particle is dropped by moving the last one over it,
            // which frees the end slot for the new particle.
            if (count >= Max)
            {
                int j = Random.Range(0, Max);
                ps[j] = ps[--count];
            }
            if (kind == Kind.Grain) DebugGrains++;
            else if (kind == Kind.Dust) DebugDust++;
            // Lifetime is floored at 0.05 seconds, so the Life / Max ratio in Draw never divides
            // by zero. Only dust and ink spin, at up to 20 degrees a second either way.
            ps[count++] = new P
            {
                Pos = pos, Vel = vel, Max = Mathf.Max(0.05f, life),
                Size = size, Grow = grow,
                Rot = Random.value * 360f,
                Spin = (Random.value - 0.5f) * (kind == Kind.Dust || kind == Kind.Ink ? 40f : 0f),
                Ground = ground, Col = col, Kind = kind
            };
        }

        /// <summary>
        /// Counts settled grains with no solid ground under them, using the same probe as the
        /// landing test in LateUpdate. It returns 0 when no AquaGroundFx exists.
        /// </summary>
        internal int DebugFloating()
        {
            int n = 0;
            var t = AquaGroundFx.Instance;
            for (int i = 0; i < count; i++)
                if (ps[i].Kind == Kind.Grain && ps[i].Settled && t != null
                    && !t.SolidAt(new Vector2(ps[i].Pos.x, ps[i].Pos.y - 0.12f), 0.3f))
                    n++;
            return n;
        }

        public void SandBurst(Vector2 at, Vector2 normal, float strength, Color sand, float ground, Vector2 push = default(Vector2))
        {
            // Strength is clamped to 0.1–4 and scales counts and speeds. Strength 1 gives round(6
            // + 22) = 28 grains and 4 dust puffs; strength 4 gives 94 grains and 13 puffs.
            strength = Mathf.Clamp(strength, 0.1f, 4f);
            int grains = Mathf.RoundToInt(6 + 22 * strength);
            // side is normal turned a quarter turn clockwise; grains are thrown along normal and
            // fanned out along side.
            Vector2 side = new Vector2(normal.y, -normal.x);
            for (int i = 0; i < grains; i++)
            {
                float along = Random.Range(-1f, 1f);
                float up = Random.Range(0.4f, 1f) * (2.2f + 4.5f * strength);
                Vector2 vel = normal * up + side * along * (1.4f + 3.2f * strength)
                    + push * Random.Range(0.3f, 1f);
                // Grains are tinted up to 18 percent toward white and scaled in brightness, with
                // alpha reset to 1. Dust gets no ground, so it never lands.
                var col = Color.Lerp(sand, Color.white, Random.value * 0.18f) * Random.Range(0.82f, 1.05f);
                col.a = 1f;
                Emit(Kind.Grain, at + side * along * 0.35f * strength, vel,
                    Random.Range(0.05f, 0.11f) * (0.8f + 0.25f * strength), Random.Range(1.6f, 2.8f), col, ground);
            }
            int puffs = Mathf.RoundToInt(1 + 3 * strength);
            for (int i = 0; i < puffs; i++)
            {
                var col = new Color(sand.r * 0.95f, sand.g * 0.95f, sand.b * 0.92f, Random.Range(0.18f, 0.3f));
                Vector2 vel = normal * Random.Range(0.4f, 1.4f) * strength + side * Random.Range(-1.4f, 1.4f) * strength + push * 0.3f;
                Emit(Kind.Dust, at + side * Random.Range(-0.6f, 0.6f) * strength, vel,
                    Random.Range(0.7f, 1.2f) * (0.7f + 0.5f * strength), Random.Range(1.8f, 3.4f), col,
                    float.NegativeInfinity, Random.Range(0.5f, 1.1f));
            }
        }

        public void Bubbles(Vector2 at, int n, float spread, float speed, float size = 0.25f)
        {
            for (int i = 0; i < n; i++)
            {
                Vector2 p = at + Random.insideUnitCircle * spread;
                Vector2 v = Random.insideUnitCircle * speed + Vector2.up * speed * 0.4f;
                Emit(Kind.Bubble, p, v, Random.Range(0.6f, 1.4f) * size, Random.Range(1.6f, 3.2f),
                    new Color(1f, 1f, 1f, Random.Range(0.6f, 0.9f)));
            }
        }

        public void InkCloud(Vector2 at, Vector2 dir, float strength)
        {
            // Strength is not clamped here; strength 1 gives round(5 + 7) = 12 ink particles.
            int n = Mathf.RoundToInt(5 + 7 * strength);
            for (int i = 0; i < n; i++)
            {
                Vector2 v = dir * Random.Range(1.5f, 5f) * strength + Random.insideUnitCircle * 1.6f;
                Emit(Kind.Ink, at + Random.insideUnitCircle * 0.6f, v,
                    Random.Range(1f, 1.8f) * (0.6f + 0.5f * strength),
                    Random.Range(3f, 5.5f),
                    new Color(0.03f, 0.02f, 0.05f, Random.Range(0.55f, 0.8f)), float.NegativeInfinity, Random.Range(0.8f, 1.6f));
            }
        }

        void LateUpdate()
        {
            // The step is capped at 0.05 seconds so a long frame cannot fling particles far.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            float surf = (float)MiraVia.Shared.AquaWater.Surface;
            // Walking backward makes swap-removal sound, because the particle moved into slot i
            // comes from a higher index and was already updated this frame. Life advances before
            // the switch, so settled grains keep ageing.
            for (int i = count - 1; i >= 0; i--)
            {
                ref P p = ref ps[i];
                p.Life += dt;
                if (p.Life >= p.Max) { ps[i] = ps[--count]; continue; }
                bool inWater = p.Pos.y < surf;
                switch (p.Kind)
                {
                    case Kind.Grain:
                        if (p.Settled) continue;
                        // Grains feel gravity of 7 in water and 32 in air, with much stronger
                        // exponential drag under water.
                        p.Vel.y -= (inWater ? 7f : 32f) * dt;
                        p.Vel *= Mathf.Exp(-(inWater ? 2.4f : 0.25f) * dt);
                        p.Pos += p.Vel * dt;
                        if (p.Vel.y < 0f && p.Pos.y < p.Ground)
                        {
                            var tr = AquaGroundFx.Instance;
                            // With nothing solid under the probe, the grain loses its ground and
                            // keeps falling. Otherwise a grain falling faster than 3 has an even
                            // chance to bounce at half its sideways speed and a quarter of its
                            // speed upward. If it does not bounce, it settles with at most 1.2
                            // seconds of life left, the span over which Draw fades settled grains.
                            if (tr != null && !tr.SolidAt(new Vector2(p.Pos.x, p.Ground - 0.12f), 0.3f))
                            { p.Ground = float.NegativeInfinity; DebugFellOff++; break; }
                            p.Pos.y = p.Ground;
                            if (p.Vel.y < -3f && Random.value < 0.5f)
                                p.Vel = new Vector2(p.Vel.x * 0.5f, -p.Vel.y * 0.25f);
                            else { p.Settled = true; p.Vel = Vector2.zero; p.Life = Mathf.Max(p.Life, p.Max - 1.2f); }
                        }
                        break;
                    case Kind.Dust:
                    case Kind.Ink:
                        // Dust and ink drift up in water and sink in air, while their growth rate
                        // decays.
                        p.Vel.y += (inWater ? 0.18f : -0.5f) * dt;
                        p.Vel *= Mathf.Exp(-1.5f * dt);
                        p.Pos += p.Vel * dt;
                        p.Size += p.Grow * dt;
                        p.Grow *= Mathf.Exp(-0.5f * dt);
                        p.Rot += p.Spin * dt;
                        break;
                    case Kind.Bubble:
                        // A bubble that leaves the water is set to expire: its alpha in Draw
                        // becomes 0 and it is removed on the next update.
                        if (!inWater) { p.Life = p.Max; break; }
                        // Upward speed grows by 5 per second up to 6. The sine wobble is phased by
                        // Rot so bubbles do not sway in step.
                        p.Vel.y = Mathf.Min(p.Vel.y + 5f * dt, 6f);
                        p.Vel.x *= Mathf.Exp(-2f * dt);
                        p.Pos += p.Vel * dt;
                        p.Pos.x += Mathf.Sin(p.Life * 7f + p.Rot) * 0.5f * dt;
                        break;
                    case Kind.Glow:
                        p.Vel *= Mathf.Exp(-2.6f * dt);
                        p.Pos += p.Vel * dt;
                        p.Size += p.Grow * dt;
                        break;
                    case Kind.Drop:
                        p.Vel.y -= 30f * dt;
                        p.Pos += p.Vel * dt;
                        // Drops fall under gravity of 30 and vanish once they are falling inside
                        // the water.
                        if (p.Vel.y < 0f && inWater) p.Life = p.Max;
                        break;
                }
            }
            Draw();
        }

        void Draw()
        {
            foreach (var lay in layers) { lay.V.Clear(); lay.C.Clear(); lay.Uv.Clear(); lay.Tri.Clear(); }
            for (int k = 0; k < count; k++)
            {
                ref P p = ref ps[k];
                var lay = layers[(int)p.Kind];
                float f = p.Life / p.Max;
                Color col = p.Col;
                if (p.Kind == Kind.Dust || p.Kind == Kind.Ink)
                    col.a *= Mathf.Clamp01(f * 6f) * (1f - f) * (1f - f * 0.3f);
                else if (p.Kind == Kind.Grain)
                    col.a *= Mathf.Clamp01((p.Max - p.Life) / (p.Settled ? 1.2f : 0.5f));
                else if (p.Kind == Kind.Glow)
                    col.a *= (1f - f) * (1f - f);
                else
                    col.a *= 1f - f * f;
                if (col.a <= 0.003f) continue;

                float s = p.Size;
                Vector2 x, y;
                // Drops, and flying grains faster than 4 units a second, are stretched along their
                // velocity by 1 + 0.05 × speed, capped at 2.2. At speed 10 the quad is 1.5 times
                // longer.
                if (p.Kind == Kind.Drop || (p.Kind == Kind.Grain && !p.Settled && p.Vel.sqrMagnitude > 16f))
                {
                    Vector2 d = p.Vel.normalized;
                    float stretch = 1f + Mathf.Min(p.Vel.magnitude * 0.05f, 1.2f);
                    x = d * s * stretch;
                    y = new Vector2(-d.y, d.x) * s;
                }
                else
                {
                    float rot = p.Rot * Mathf.Deg2Rad;
                    x = new Vector2(Mathf.Cos(rot), Mathf.Sin(rot)) * s;
                    y = new Vector2(-x.y, x.x);
                }

                // Each particle adds a four-vertex quad made of two triangles that share the b to
                // b+2 diagonal.
                int b = lay.V.Count;
                lay.V.Add(p.Pos - x - y);
                lay.V.Add(p.Pos + x - y);
                lay.V.Add(p.Pos + x + y);
                lay.V.Add(p.Pos - x + y);
                lay.Uv.Add(new Vector2(0, 0));
                lay.Uv.Add(new Vector2(1, 0));
                lay.Uv.Add(new Vector2(1, 1));
                lay.Uv.Add(new Vector2(0, 1));
                for (int j = 0; j < 4; j++) lay.C.Add(col);
                lay.Tri.Add(b); lay.Tri.Add(b + 2); lay.Tri.Add(b + 1);
                lay.Tri.Add(b); lay.Tri.Add(b + 3); lay.Tri.Add(b + 2);
            }
            foreach (var lay in layers)
            {
                // Clearing before the empty check means a layer with no particles draws nothing
                // this frame.
                lay.Mesh.Clear();
                if (lay.V.Count == 0) continue;
                lay.Mesh.SetVertices(lay.V);
                lay.Mesh.SetColors(lay.C);
                lay.Mesh.SetUVs(0, lay.Uv);
                lay.Mesh.SetTriangles(lay.Tri, 0, false);
                // Bounds are set by hand because SetTriangles is told not to compute them. The
                // large box keeps renderer culling from hiding particles anywhere in the level.
                lay.Mesh.bounds = new Bounds(Vector3.zero, new Vector3(10000, 10000, 10));
            }
        }
    }
}
