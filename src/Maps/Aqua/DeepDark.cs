/*
 * Draws a darkness overlay whose transparency varies per vertex of a fixed grid. Create builds the
 * single instance under a parent, and Build sets the theme's base darkness and builds the mesh.
 * Each LateUpdate scales the grid to the camera view, and on every other frame Collect gathers
 * light sources. Each vertex's darkness then comes from the base, a slow flicker, height, and the
 * summed falloff of nearby lights. AddFlash queues short lights that fade across those updates.
 */
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // Darkness overlay for the deep sea maps: one low resolution mesh over the view whose
    // cells are lifted near players, live mines, vents, the kraken's mouth and short flashes.
    internal sealed class DeepDark : MonoBehaviour
    {
        /// <summary>
        /// 44 by 25 cells, giving 45 by 26 vertices.
        /// </summary>
        private const int Cols = 44;
        private const int Rows = 25;

        public static DeepDark Instance { get; private set; }

        /// <summary>
        /// Sets the static Instance before Build, replacing any earlier one.
        /// </summary>
        public static void Create(AquaMapDef map, Transform parent, string layer)
        {
            GameObject go = new GameObject("MitarelMod_DeepDark");
            go.transform.SetParent(parent, false);
            Instance = go.AddComponent<DeepDark>();
            Instance.Build(map, layer);
        }

        private float baseDark = 0.52f;
        private Mesh mesh;
        private Color32[] colors;
        private Vector2[] world;
        private Camera cam;
        private int frame;

        /// <summary>
        /// Clears Instance only if it still points here, so destroying an older overlay leaves a
        /// newer one registered.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Build(AquaMapDef map, string layer)
        {
            switch (map.Theme)
            {
                case DeepTheme.Angler:
                case DeepTheme.Abyss:
                    baseDark = 0.68f;
                    break;
                case DeepTheme.Station:
                    baseDark = 0.46f;
                    break;
                case DeepTheme.City:
                    baseDark = 0.36f;
                    break;
                default:
                    baseDark = 0.52f;
                    break;
            }

            // Vertices form a unit grid centred on the origin; the transform's scale later
            // stretches it to the view.
            int n = (Cols + 1) * (Rows + 1);
            colors = new Color32[n];
            world = new Vector2[n];
            Vector3[] verts = new Vector3[n];
            int[] tris = new int[Cols * Rows * 6];
            int t = 0;
            for (int yy = 0; yy <= Rows; yy++)
            {
                for (int xx = 0; xx <= Cols; xx++)
                {
                    int idx = yy * (Cols + 1) + xx;
                    verts[idx] = new Vector3(xx / (float)Cols - 0.5f, yy / (float)Rows - 0.5f, 0f);
                    // The colour stays a fixed dark blue; only alpha changes, and it starts fully
                    // clear.
                    colors[idx] = new Color32(2, 5, 12, 0);
                    if (xx < Cols && yy < Rows)
                    {
                        // Two triangles per cell, built from idx, its right neighbour and the two
                        // vertices one row up (idx + Cols + 1).
                        tris[t++] = idx;
                        tris[t++] = idx + Cols + 1;
                        tris[t++] = idx + 1;
                        tris[t++] = idx + 1;
                        tris[t++] = idx + Cols + 1;
                        tris[t++] = idx + Cols + 2;
                    }
                }
            }

            mesh = new Mesh();
            mesh.MarkDynamic();
            mesh.vertices = verts;
            mesh.triangles = tris;
            mesh.colors32 = colors;
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(4f, 4f, 10f));
            MeshFilter mf = gameObject.AddComponent<MeshFilter>();
            MeshRenderer mr = gameObject.AddComponent<MeshRenderer>();
            mf.sharedMesh = mesh;
            // Sprites/Default blends by vertex alpha, so each vertex's alpha sets how much of the
            // scene it hides.
            mr.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            mr.sortingLayerName = layer;
            mr.sortingOrder = 85;
            transform.localPosition = Vector3.zero;
            cam = Camera.main;
        }

        public void AddFlash(Vector2 at, float radius, float life = 0.9f)
        {
            // Max keeps the starting life, so Collect can fade power by Life / Max.
            flashes.Add(new Flash { Pos = at, Radius = radius, Life = life, Max = life });
        }

        private readonly List<Light> lights = new List<Light>();
        private readonly List<Flash> flashes = new List<Flash>();

        private struct Light
        {
            public Vector2 Pos;
            public float Radius;
            public float Power;
        }

        /// <summary>
        /// A class rather than a struct, so the Life decrement in Collect changes the stored flash
        /// instead of a copy.
        /// </summary>
        private sealed class Flash
        {
            public Vector2 Pos;
            public float Radius;
            public float Life;
            public float Max;
        }

        /// <summary>
        /// Rebuilds the light list from scratch on each call; dt only ages the flashes.
        /// </summary>
        private void Collect(float dt)
        {
            lights.Clear();
            List<Player> players = PlayerHandler.Get()?.PlayerList();
            if (players != null)
            {
                foreach (Player p in players)
                {
                    // Dead players, null entries and players exactly at the origin give no light.
                    if (p != null && p.IsAlive && p.Position != Vec2.zero)
                    {
                        lights.Add(new Light { Pos = (Vector2)p.Position, Radius = 23f, Power = 1.15f });
                    }
                }
            }

            foreach (DeepSim.Mine m in DeepSim.Mines)
            {
                if (m.State == DeepSim.MineState.Gone || m.State == DeepSim.MineState.Phased)
                {
                    continue;
                }

                // Scale is clamped to 0.6–1.8, so mine radii range from 3.9 to 11.7 units.
                lights.Add(new Light { Pos = (Vector2)m.At, Radius = 6.5f * Mathf.Clamp((float)m.Scale, 0.6f, 1.8f), Power = 0.5f });
            }

            AquaMapDef map = AquaMaps.Current;
            if (map != null)
            {
                for (int i = 0; i < map.Vents.Length; i++)
                {
                    if (AquaVents.VisualBase(i, out Vector2 b))
                    {
                        lights.Add(new Light { Pos = b, Radius = 13f, Power = 0.8f });
                    }
                }
            }

            if (KrakenVisual.Instance != null)
            {
                lights.Add(new Light { Pos = (Vector2)KrakenSim.Mouth + new Vector2(0f, 6f), Radius = 15f, Power = 0.6f });
            }

            // Walks backwards so RemoveAt skips nothing; flash power falls linearly from 1.6 to 0
            // over its life.
            for (int i = flashes.Count - 1; i >= 0; i--)
            {
                Flash f = flashes[i];
                f.Life -= dt;
                if (f.Life <= 0f)
                {
                    flashes.RemoveAt(i);
                    continue;
                }

                lights.Add(new Light { Pos = f.Pos, Radius = f.Radius, Power = 1.6f * (f.Life / f.Max) });
            }
        }

        internal float DebugAverage;

        internal float DebugAtPlayer;

        private void LateUpdate()
        {
            if (cam == null)
            {
                cam = Camera.main;
            }

            if (cam == null || mesh == null)
            {
                return;
            }

            frame++;
            // The 0.05 cap keeps a long frame hitch from ageing flashes by a large step at once.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            // View height and width in world units come from the orthographic size, plus one unit
            // of slack on each side.
            float vh = cam.orthographicSize * 2f + 2f;
            float vw = vh * cam.aspect + 2f;
            // Scaling runs every frame so the overlay keeps covering the view; recolouring runs
            // only on even frames.
            transform.localScale = new Vector3(vw, vh, 1f);
            if ((frame & 1) != 0)
            {
                return;
            }

            // Doubled because Collect runs only every other frame.
            Collect(dt * 2f);
            Vector2 cp = cam.transform.position;
            float time = Time.time;
            // The flicker moves the base by at most about 0.055.
            float baseHere = baseDark + 0.035f * Mathf.Sin(time * 0.41f) + 0.02f * Mathf.Sin(time * 1.07f);
            float sum = 0f;
            int k = 0;
            float bestDist = 1e9f;
            float bestCell = 0f;
            bool hasLight = lights.Count > 0;
            Vector2 refLight = hasLight ? lights[0].Pos : Vector2.zero;
            for (int yy = 0; yy <= Rows; yy++)
            {
                float y = cp.y + (yy / (float)Rows - 0.5f) * vh;
                // Depth is 0 at y -17 and 1 at y 25, scaling the base from 1.08 down to 0.9 times.
                // With base 0.52 at y -17, that gives about 0.56.
                float depth = Mathf.Clamp01((y + 17f) / 42f);
                float baseHere2 = baseHere * Mathf.Lerp(1.08f, 0.9f, depth);
                for (int xx = 0; xx <= Cols; xx++)
                {
                    float x = cp.x + (xx / (float)Cols - 0.5f) * vw;
                    float lum = 0f;
                    for (int i = 0; i < lights.Count; i++)
                    {
                        Light l = lights[i];
                        float dx = x - l.Pos.x;
                        float dy = y - l.Pos.y;
                        float d2 = dx * dx + dy * dy;
                        float r2 = l.Radius * l.Radius;
                        if (d2 >= r2)
                        {
                            continue;
                        }

                        // Each light adds power times (1 - d²/r²)². A player 11.5 units away gives
                        // 1.15 * 0.5625 ≈ 0.65, so base 0.52 becomes about 0.18; at the player
                        // itself, lum is capped at 1 and darkness is 0.
                        float f = 1f - d2 / r2;
                        lum += l.Power * f * f;
                    }

                    float dark = Mathf.Clamp01(baseHere2 * (1f - Mathf.Min(1f, lum)));
                    // k follows Build's row-major vertex order, so each alpha lands on its own
                    // vertex.
                    colors[k].a = (byte)(dark * 255f);
                    sum += dark;
                    // Tracks the darkness at the vertex nearest lights[0], which is the first
                    // living player when there is one.
                    if (hasLight)
                    {
                        float pdx = x - refLight.x;
                        float pdy = y - refLight.y;
                        float pd2 = pdx * pdx + pdy * pdy;
                        if (pd2 < bestDist)
                        {
                            bestDist = pd2;
                            bestCell = dark;
                        }
                    }

                    k++;
                }
            }

            DebugAverage = sum / colors.Length;
            DebugAtPlayer = bestCell;
            // Assigning the array again uploads the new alphas to the mesh.
            mesh.colors32 = colors;
        }
    }
}
