/*
 * Builds and animates an underwater look around the water level from AquaWater.Surface. It draws a
 * sky, reefs, light rays, a wavy surface line and mesh, plankton, bubbles and splashes, plus a
 * camera-attached tint, vignette and lens drops, and it muffles audio when local players are
 * submerged. Create makes the component and stores the map. Start then builds either the full
 * shallow scene or the deep variant, followed by audio. Each LateUpdate places everything relative
 * to the camera and surface, detects players, bodies, boulders and explosions crossing the
 * surface, and turns those crossings into splashes and wave impulses. A smoothed 0..1 submerged
 * fraction drives the vignette, tint, low-pass cutoff, reverb and ambience volume.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // Su alti atmosferi: gokyuzu, isik huzmeleri, resifler, katmanli su yuzeyi, plankton
    // ve baloncuklar. Fizik govdelerine, collider'lara ve spawn'lara dokunulmaz.
    internal sealed class AquaScene : MonoBehaviour
    {
        /// <summary>
        /// Set by Create and cleared in OnDestroy, but only while it still points at this
        /// component.
        /// </summary>
        public static AquaScene Instance { get; private set; }

        /// <summary>
        /// Assigned by Create before Start runs, so Build can read Seed, Deep, Id and Vents from
        /// it.
        /// </summary>
        private AquaMapDef map;
        private Camera cam;

        /// <summary>
        /// The sky, reef, ray and surface renderers are made only by BuildShallow and stay null on
        /// deep maps. On deep maps, tint is instead created in BuildScreen.
        /// </summary>
        private SpriteRenderer skyFill, sun;
        private SpriteRenderer backdrop, reefFar, reefNear, caustA, caustB, wreckHull;
        private SpriteRenderer tint, band, shimmer;
        private LineRenderer surfLine, surfGlow;
        /// <summary>
        /// Samples across the visible width for the surface line, its glow and the mesh. The mesh
        /// gets two vertices per sample: 840 vertices and 419 quads.
        /// </summary>
        private const int SurfPoints = 420;

        /// <summary>
        /// Persistent sky objects, each with its own horizontal offset that the sky update advances
        /// and wraps.
        /// </summary>
        private readonly List<SkyThing> clouds = new List<SkyThing>();
        private readonly List<SkyThing> islands = new List<SkyThing>();
        private readonly List<SkyThing> gulls = new List<SkyThing>();
        private readonly List<SpriteRenderer> rays = new List<SpriteRenderer>();
        /// <summary>
        /// Parallel to rays: one phase in 0..6.28 radians per ray, taken from the seed hash so the
        /// layout repeats for a given seed.
        /// </summary>
        private readonly List<float> rayPhase = new List<float>();

        /// <summary>
        /// Rebuilt every frame from the three lists, which are cleared and refilled rather than
        /// reallocated.
        /// </summary>
        private Mesh sheet;
        private readonly List<Vector3> sheetV = new List<Vector3>();
        private readonly List<Color> sheetC = new List<Color>();
        private readonly List<int> sheetT = new List<int>();
        /// <summary>
        /// Static counters shared by every instance: the last speed that passed the Splash
        /// threshold, and the number of item and boulder crossings.
        /// </summary>
        internal static float DebugLastSplash;
        internal static int DebugItemSplashes;
        /// <summary>
        /// Instance ids of explosion boxes already turned into blasts. It is emptied once it holds
        /// more than 300 entries.
        /// </summary>
        private readonly HashSet<int> seenBlasts = new HashSet<int>();
        /// <summary>
        /// Reads 0 while there is no wave simulation, which is always the case on deep maps.
        /// </summary>
        public float MaxWave => waves == null ? 0f : waves.MaxAbs();
        private AquaWaves waves;

        /// <summary>
        /// Motes are the fixed plankton set and never go through the pool. Live holds active pooled
        /// particles, and pool holds deactivated renderers waiting for reuse.
        /// </summary>
        private readonly List<Particle> motes = new List<Particle>();
        private readonly List<Particle> live = new List<Particle>();
        private readonly Stack<SpriteRenderer> pool = new Stack<SpriteRenderer>();

        // Kamera ekrani: vinyet, renk ortusu ve cam damlalari
        private Transform screenRoot;
        private SpriteRenderer vignette, screenTint;
        private readonly List<Drop> drops = new List<Drop>();
        /// <summary>
        /// These point at the static shared filters on the audio listener, not at filters owned by
        /// this scene.
        /// </summary>
        private AudioLowPassFilter low;
        private AudioReverbFilter reverb;
        private AudioSource ambience;
        /// <summary>
        /// Smoothed fraction of local players under the surface, in 0..1.
        /// </summary>
        private float under;
        public float Under => under;
        /// <summary>
        /// Reports 22000, the pass-through value, when no filter could be set up.
        /// </summary>
        public float Cutoff => low != null ? low.cutoffFrequency : 22000f;
        public int DropCount => drops.Count;
        private float ventTimer;
        private float ambientBubbleTimer;
        /// <summary>
        /// Defaults used only until the first LateUpdate overwrites them from the camera.
        /// </summary>
        private float viewW = 110f, viewH = 60f;
        /// <summary>
        /// Keyed by instance id. The x component holds the body's last y, and the y component its
        /// last speed, for crossing detection.
        /// </summary>
        private readonly Dictionary<int, Vector2> itemY = new Dictionary<int, Vector2>();
        /// <summary>
        /// Overwritten in Start with the name of the last sorting layer.
        /// </summary>
        private string topLayer = "Water";
        private bool deep;
        /// <summary>
        /// Per-player tracking keyed by player id: last position, estimated velocity, wet state and
        /// bubble timer.
        /// </summary>
        private readonly Dictionary<int, Swimmer> swimmers = new Dictionary<int, Swimmer>();

        /// <summary>
        /// Creates the host object and overwrites Instance with the new component. Start runs on a
        /// later frame, so map is already set when Build reads it.
        /// </summary>
        public static void Create(AquaMapDef map)
        {
            GameObject go = new GameObject("MitarelMod_AquaScene");
            Instance = go.AddComponent<AquaScene>();
            Instance.map = map;
        }

        /// <summary>
        /// Converts the fixed-point surface height to float on every read, so a moving surface is
        /// followed each frame.
        /// </summary>
        private static float Surface { get { return (float)AquaWater.Surface; } }

        /// <summary>
        /// Creates a named child renderer under parent, or under this object if parent is null. The
        /// local transform is kept, so callers set positions afterwards.
        /// </summary>
        private SpriteRenderer Ren(string name, Sprite sprite, string layer, int order, Color color,
            Transform parent = null)
        {
            GameObject go = new GameObject("MitarelMod_Aqua_" + name);
            go.transform.SetParent(parent != null ? parent : transform, false);
            SpriteRenderer r = go.AddComponent<SpriteRenderer>();
            r.sprite = sprite;
            r.sortingLayerName = layer;
            r.sortingOrder = order;
            r.color = color;
            return r;
        }

        /// <summary>
        /// If there is no main camera here, BuildScreen skips the screen layer entirely. LateUpdate
        /// later retries the camera but never builds the screen.
        /// </summary>
        private void Start()
        {
            cam = Camera.main;
            // Ekran katmani: en ustteki sorting layer
            foreach (SortingLayer l in SortingLayer.layers) topLayer = l.name;
            Build();
            SetupAudio();
        }

        /// <summary>
        /// The particle, ground and ray effects are attached for both map kinds. Shallow maps get
        /// the full scene plus fauna, while deep maps get fauna only. The screen is built last
        /// because it depends on deep and cam.
        /// </summary>
        private void Build()
        {
            int seed = map.Seed;
            deep = map.Deep;
            AquaParticles.Create(transform);
            AquaGroundFx.Attach(gameObject, map);
            AquaRayFx.Attach(gameObject);
            if (!deep)
            {
                BuildShallow(seed);
            }
            else
            {
                gameObject.AddComponent<AquaFauna>().Init(map);
            }
            BuildScreen();
        }

        // Sig haritanin tum sahnesi
        private void BuildShallow(int seed)
        {
            // Background orders run from the sky at -1015 up to the ambient bubbles at -945, so
            // later scenery draws over the sky. The wreck hull at order 1 sits above all of them.
            skyFill = Ren("SkyFill", AquaSprites.SkyFill, "background", -1015, Color.white);
            if (map.Id == "shipwreck")
            {
                // The seed is captured in a local so the sprite factory lambda can build the hull
                // when Piece needs it.
                int sd = map.Seed;
                wreckHull = Ren("WreckHull",
                    AquaSprites.Piece("wreck_hull", () => DeepHulls.Wreck(sd), TextureWrapMode.Clamp),
                    "background", 1, Color.white);
                wreckHull.transform.position = DeepHulls.WreckPivot;
                // Gives the hull a fixed 4 degree tilt.
                wreckHull.transform.rotation = Quaternion.Euler(0f, 0f, 4f);
            }
            BuildSky(seed);
            backdrop = Ren("Backdrop", AquaSprites.WaterGradient, "background", -990, Color.white);
            reefFar = Ren("ReefFar", AquaSprites.Reef(seed, false), "background", -985,
                new Color(0.20f, 0.56f, 0.68f, 0.5f));
            for (int i = 0; i < 8; i++)
            {
                SpriteRenderer r = Ren("Ray" + i, AquaSprites.LightRay, "background", -980,
                    new Color(1f, 1f, 1f, 0.10f));
                rays.Add(r);
                rayPhase.Add(AquaArt.Hash01(i, 1, seed) * 6.28f);
            }
            reefNear = Ren("ReefNear", AquaSprites.Reef(seed, true), "background", -975,
                new Color(0.10f, 0.37f, 0.50f, 0.72f));
            gameObject.AddComponent<AquaFauna>().Init(map);
            caustA = Ren("CausticsA", AquaSprites.Caustics, "background", -960, new Color(0.8f, 1f, 1f, 0.09f));
            caustB = Ren("CausticsB", AquaSprites.Caustics, "background", -959, new Color(0.8f, 1f, 1f, 0.07f));
            // Tiled mode lets PlaceTiled set the drawn size directly instead of stretching the
            // sprite through its scale.
            foreach (SpriteRenderer c in new SpriteRenderer[] { caustA, caustB })
            {
                c.drawMode = SpriteDrawMode.Tiled;
                c.tileMode = SpriteTileMode.Continuous;
            }
            // The 46 motes spread across ±60 units around x = 0, up to 30 below the surface. They
            // drift upward at 0.15 to 0.45 units per second and have alpha 0.25 to 0.5.
            for (int i = 0; i < 46; i++)
            {
                Particle p = new Particle
                {
                    Ren = Ren("Mote", AquaSprites.Dot, "background", -950, new Color(0.85f, 1f, 1f, 0.25f + 0.25f * AquaArt.Hash01(i, 12, seed))),
                    Pos = new Vector2((AquaArt.Hash01(i, 13, seed) - 0.5f) * 120f, Surface - AquaArt.Hash01(i, 14, seed) * 30f),
                    Vel = new Vector2((AquaArt.Hash01(i, 15, seed) - 0.5f) * 0.6f, 0.15f + AquaArt.Hash01(i, 16, seed) * 0.3f),
                    Size = 0.12f + AquaArt.Hash01(i, 17, seed) * 0.2f,
                    Wobble = AquaArt.Hash01(i, 18, seed) * 6.28f
                };
                // The scale is twice the size, giving 0.24 to 0.64 units.
                p.Ren.transform.localScale = Vector3.one * p.Size * 2f;
                motes.Add(p);
            }
            for (int i = 0; i < map.Vents.Length; i++)
            {
                AquaVent v = map.Vents[i];
                // When the vent has a host transform, the rock is parented to it and follows the
                // host. Otherwise it is placed once in world space at the vent bottom. Either way
                // it sits 0.25 below the base.
                Transform host = AquaVents.HostOf(i, out Vector2 localBase);
                SpriteRenderer r = Ren("VentRock", AquaSprites.VentRock, "background", 4, Color.white, host);
                if (host != null) { r.transform.localPosition = new Vector3(localBase.x, localBase.y - 0.25f, 0f); r.transform.localRotation = Quaternion.identity; }
                else r.transform.position = new Vector3(v.X, v.Bottom - 0.25f, 0f);
                r.transform.localScale = Vector3.one * 1.25f;
            }

            tint = Ren("Tint", AquaSprites.TintGradient, "Water", 0, Color.white);
            shimmer = Ren("Shimmer", AquaSprites.Caustics, "Water", 1, new Color(0.85f, 1f, 1f, 0.05f));
            shimmer.drawMode = SpriteDrawMode.Tiled;
            band = Ren("Band", AquaSprites.SurfaceBand, "Water", 2, new Color(1f, 1f, 1f, 0.55f));
            // The band is still positioned every frame, but it stays hidden.
            band.enabled = false;
            surfGlow = Line("SurfaceGlow", 0.7f, new Color(0.65f, 0.95f, 1f, 0.28f), 4);
            surfLine = Line("SurfaceLine", 0.17f, new Color(0.92f, 1f, 1f, 0.95f), 5);

            // Yuzey agi: ustu dalgalari izler, alti yuzeyin biraz altina iner.
            waves = new AquaWaves(210f);
            GameObject sheetGo = new GameObject("MitarelMod_Aqua_SurfaceSheet");
            sheetGo.transform.SetParent(transform, false);
            MeshFilter mf = sheetGo.AddComponent<MeshFilter>();
            MeshRenderer mr = sheetGo.AddComponent<MeshRenderer>();
            // Sprites/Default renders the per-vertex colours that the mesh relies on for its
            // top-to-bottom fade.
            mr.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            mr.sortingLayerName = "Water"; mr.sortingOrder = 2;
            sheet = new Mesh();
            // Marked dynamic because the geometry is replaced every frame.
            sheet.MarkDynamic();
            mf.sharedMesh = sheet;
        }

        private void BuildSky(int seed)
        {
            sun = Ren("Sun", AquaSprites.SkySun, "background", -1013, new Color(1f, 1f, 1f, 0.95f));
            for (int i = 0; i < 7; i++)
            {
                float h = AquaArt.Hash01(i, 21, seed);
                // The first three clouds are far clouds: dimmer, smaller, slower, and following
                // the camera more closely (0.8) than near ones (0.65).
                bool far = i < 3;
                SpriteRenderer r = Ren("Cloud" + i, AquaSprites.SkyCloud(i % 4), "background",
                    far ? -1012 : -1010, new Color(1f, 1f, 1f, far ? 0.72f : 0.95f));
                // Example with h = 0.5: a far cloud gets Y 13, Drift 0.28 and Scale 0.62, while a
                // near cloud gets Y 22.5, Drift 0.5 and Scale 0.82.
                clouds.Add(new SkyThing
                {
                    Ren = r,
                    X = (AquaArt.Hash01(i, 22, seed) - 0.5f) * 170f,
                    Y = (far ? 9f : 13f) + h * (far ? 8f : 19f),
                    Follow = far ? 0.8f : 0.65f,
                    Drift = (far ? 0.28f : 0.5f) * (0.7f + h * 0.6f),
                    Scale = (far ? 0.42f : 0.62f) + h * 0.4f
                });
            }
            for (int i = 0; i < 2; i++)
            {
                SpriteRenderer r = Ren("Island" + i, AquaSprites.SkyIsland(i), "background",
                    -1006 - i, new Color(1f, 1f, 1f, i == 0 ? 0.82f : 0.62f));
                // Islands sit near x = -32 and x = 44 with ±9 units of seeded jitter, and do not
                // drift.
                islands.Add(new SkyThing { Ren = r, X = (i == 0 ? -32f : 44f) + (AquaArt.Hash01(i, 24, seed) - 0.5f) * 18f, Follow = i == 0 ? 0.9f : 0.94f, Scale = i == 0 ? 0.8f : 0.7f });
            }
            for (int i = 0; i < 4; i++)
            {
                SpriteRenderer r = Ren("Gull" + i, AquaSprites.SkyGull, "background", -1004,
                    new Color(1f, 1f, 1f, 0.9f));
                // Gulls alternate direction by index and fly at 3 to 5 units per second. Their
                // phases are spaced 1.9 radians apart so they flap out of step.
                gulls.Add(new SkyThing
                {
                    Ren = r,
                    X = (AquaArt.Hash01(i, 25, seed) - 0.5f) * 120f,
                    Y = 6f + AquaArt.Hash01(i, 26, seed) * 15f,
                    Follow = 0.5f,
                    Drift = (i % 2 == 0 ? 1f : -1f) * (3f + AquaArt.Hash01(i, 27, seed) * 2f),
                    Scale = 0.55f + AquaArt.Hash01(i, 28, seed) * 0.4f,
                    Phase = i * 1.9f
                });
            }
        }

        /// <summary>
        /// c is the camera position, s the surface, top the view top plus margin, wide the width to
        /// cover, dt the capped step and t the time.
        /// </summary>
        private void UpdateSky(Vector3 c, float s, float top, float wide, float dt, float t)
        {
            Place(skyFill, c.x, s, top + 10f, wide);
            // The sun rises to 72% of the gap between the surface and the view top, but at least
            // 16 above the surface. Example: s = 0 and top = 40 puts it at 28.8.
            float range = 0.72f * (top - s);
            // The sun follows the camera at 0.86 of its x, so it slides slowly, and sits 16% of
            // the width to the right.
            sun.transform.position = new Vector3(c.x * 0.86f + wide * 0.16f, s + Mathf.Max(16f, range), 0f);
            sun.transform.localScale = Vector3.one * 1.3f;

            // The wrap span is at least 170, so narrow views don't squeeze the clouds together.
            float span = Mathf.Max(wide, 170f);
            foreach (SkyThing cl in clouds)
            {
                cl.X += cl.Drift * dt;
                // This wraps the drifting X into -span/2..span/2. Example: span 170 and X 100
                // gives Repeat(185, 170) = 15, so local = -70, and an object leaving on the right
                // comes back on the left.
                float local = Mathf.Repeat(cl.X + span * 0.5f, span) - span * 0.5f;
                cl.Ren.transform.position = new Vector3(c.x * cl.Follow + local, s + cl.Y, 0f);
                cl.Ren.transform.localScale = Vector3.one * cl.Scale;
            }
            foreach (SkyThing isl in islands)
            {
                // Islands sit just under the surface line and only move through parallax.
                isl.Ren.transform.position = new Vector3(c.x * isl.Follow + isl.X, s - 0.25f, 0f);
                isl.Ren.transform.localScale = Vector3.one * isl.Scale;
            }
            foreach (SkyThing g in gulls)
            {
                g.X += g.Drift * dt;
                float local = Mathf.Repeat(g.X + span * 0.5f, span) - span * 0.5f;
                // Kanat cirpma: dikey olcek salinir
                float w = Mathf.Sin(t * 5.5f + g.Phase);
                g.Ren.transform.position = new Vector3(c.x * g.Follow + local,
                    s + g.Y + Mathf.Sin(t * 0.7f + g.Phase) * 1.1f, 0f);
                g.Ren.transform.localScale = new Vector3(g.Scale, g.Scale * (0.55f + 0.5f * w), 1f);
            }
        }

        // ---- Kamera ekrani: vinyet, cam damlaları ----

        private void BuildScreen()
        {
            // Deep maps skip BuildShallow, so their tint is created here.
            if (deep)
            {
                tint = Ren("DeepTint", AquaSprites.DeepTint, "Water", 0, Color.white);
            }
            if (cam == null) return;
            screenRoot = new GameObject("MitarelMod_AquaScreen").transform;
            screenRoot.SetParent(cam.transform, false);
            // The root is a child of the camera, 20 units ahead on its local z, so it moves with
            // the view.
            screenRoot.localPosition = new Vector3(0f, 0f, 20f);
            // Starts fully transparent. ScreenAndSound sets the alpha from under.
            screenTint = Ren("ScreenTint", AquaSprites.Dot, topLayer, 90,
                new Color(0.08f, 0.42f, 0.58f, 0f), screenRoot);
            vignette = Ren("Vignette", deep ? AquaSprites.DeepVignette : AquaSprites.Vignette, topLayer, 91,
                new Color(1f, 1f, 1f, 0f), screenRoot);
            if (deep) DeepDark.Create(map, screenRoot, topLayer);
        }

        /// <summary>
        /// Creates a world-space line with SurfPoints positions on the Water layer, filled in by
        /// LateUpdate each frame.
        /// </summary>
        private LineRenderer Line(string name, float width, Color color, int order)
        {
            GameObject go = new GameObject("MitarelMod_Aqua_" + name);
            go.transform.SetParent(transform, false);
            LineRenderer l = go.AddComponent<LineRenderer>();
            l.useWorldSpace = true;
            l.positionCount = SurfPoints;
            l.widthMultiplier = width;
            l.material = new Material(Shader.Find("Sprites/Default"));
            l.startColor = l.endColor = color;
            l.sortingLayerName = "Water";
            l.sortingOrder = order;
            l.numCapVertices = 2;
            return l;
        }

        /// <summary>
        /// Finds the listener, attaches the filters once and keeps them in statics across scenes,
        /// then resets them to pass-through. Any exception is logged, which can leave audio partly
        /// set up, for example filters but no ambience.
        /// </summary>
        private void SetupAudio()
        {
            try
            {
                // Filtreler dinleyicide tek kez kurulur, tum sahneler paylasir
                if (sharedLow == null || sharedReverb == null)
                {
                    AudioListener listener = null;

                    foreach (AudioListener l in UnityEngine.Object.FindObjectsOfType<AudioListener>(true))
                    {
                        if (l == null) continue;

                        // The first listener found is kept unless a later one is active and
                        // enabled. In that case the last active one wins.
                        if (listener == null || l.isActiveAndEnabled)
                        {
                            listener = l;
                        }
                    }

                    if (listener != null)
                    {
                        sharedLow = listener.GetComponent<AudioLowPassFilter>();

                        if (sharedLow == null)
                        {
                            sharedLow = listener.gameObject.AddComponent<AudioLowPassFilter>();
                        }

                        sharedReverb = listener.GetComponent<AudioReverbFilter>();

                        if (sharedReverb == null)
                        {
                            sharedReverb = listener.gameObject.AddComponent<AudioReverbFilter>();
                        }
                    }
                }

                low = sharedLow;
                reverb = sharedReverb;

                if (low != null)
                {
                    low.enabled = true;
                    // A 22000 Hz cutoff and -10000 room and reverb levels leave the sound
                    // unchanged until ApplySound moves them.
                    low.cutoffFrequency = 22000f;
                    low.lowpassResonanceQ = 1f;
                }

                if (reverb != null)
                {
                    reverb.enabled = true;
                    reverb.reverbPreset = AudioReverbPreset.User;
                    reverb.dryLevel = 0f;
                    reverb.room = -10000f;
                    reverb.roomHF = -4000f;
                    reverb.decayTime = 1.49f;
                    reverb.decayHFRatio = 0.1f;
                    reverb.reflectionsLevel = -449f;
                    reverb.reflectionsDelay = 0.007f;
                    reverb.reverbLevel = -10000f;  // baslangic: duz ses
                    reverb.reverbDelay = 0.011f;
                    reverb.diffusion = 100f;
                    reverb.density = 100f;
                }

                // The loop starts silent and ScreenAndSound raises its volume with under.
                ambience = gameObject.AddComponent<AudioSource>();
                ambience.clip = deep ? DeepSounds.Ambience : AquaSounds.Ambience;
                ambience.loop = true;
                ambience.volume = 0f;
                ambience.spatialBlend = 0f;
                ambience.Play();
                AquaLoops.Attach(gameObject, map);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Aqua sesi kurulamadi: " + e);
            }
        }

        // Sahne kapaninca dinleyici filtrelerini yine duz birakir
        private void OnDestroy()
        {
            // The shared filters are disabled rather than removed, so the next scene's SetupAudio
            // finds and re-enables them.
            if (low != null) { low.cutoffFrequency = 22000f; low.enabled = false; }
            if (reverb != null) { reverb.enabled = false; }
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// dt is capped at 0.05, so after a hitch particles and timers advance at most 50 ms.
        /// Example: orthographic size 30 at 16:9 gives viewH 60, viewW about 106.7 and wide 160.
        /// </summary>
        private void LateUpdate()
        {
            if (cam == null) cam = Camera.main;
            if (cam == null) return;
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            float t = Time.time;
            viewH = cam.orthographicSize * 2f;
            viewW = viewH * cam.aspect;

            Vector3 c = cam.transform.position;
            float s = Surface;
            // A 6-unit margin above and below keeps stretched sprites covering the edges while the
            // camera moves.
            float vBottom = c.y - viewH * 0.5f - 6f;
            float vTop = c.y + viewH * 0.5f + 6f;
            float wide = viewW * 1.5f;

            // Deep maps update only the tint, splashes, pooled particles, screen and sound. They
            // have no sky, waves, blasts or vent bubbles.
            if (deep)
            {
                // The deep tint runs from below the view up to the surface, clamped to 10 above
                // the view top and kept at least 1 unit tall. Example: s = 50 and vTop = 30 gives
                // a top of 40.
                Place(tint, c.x, vBottom - 10f, Mathf.Max(vBottom - 9f, Mathf.Min(vTop + 10f, s)), wide);
                Splashes(s, dt);
                UpdateParticles(dt, s);
                ScreenAndSound(dt, s);
                return;
            }

            // Batik gemi gelis ofsetiyle birlikte iner/cikar
            float arrival = AquaArrival.VisualOffset();
            if (wreckHull != null) wreckHull.transform.position = DeepHulls.WreckPivot + new Vector2(0f, arrival);

            UpdateSky(c, s, vTop, wide, dt, t);

            // Iki parallax resif + 8 isik huzmesi
            Place(backdrop, c.x, vBottom - 10f, s, wide);
            // Reefs scroll at 0.55 and 0.30 of the camera x for parallax, and sit at most at -24
            // and -24.5, or 1 below the surface if that is lower.
            reefFar.transform.position = new Vector3(c.x * 0.55f,
                Mathf.Min(s - 1f, -24f) + arrival, 0f);
            reefNear.transform.position = new Vector3(c.x * 0.30f,
                Mathf.Min(s - 1f, -24.5f) + arrival, 0f);
            // Yuzey cok alcalinca resifler gizlenir
            reefFar.enabled = reefNear.enabled = s > -22f;
            for (int i = 0; i < rays.Count; i++)
            {
                SpriteRenderer r = rays[i];
                // Rays are spread evenly across 1.1 times the view width around 0.8 of the camera
                // x, then swayed by up to ±3. Example with 8 rays: ray 0 sits 3.5 slots left of
                // centre.
                float px = c.x * 0.8f + (i - rays.Count * 0.5f + 0.5f) * (viewW / rays.Count) * 1.1f
                    + Mathf.Sin(t * 0.25f + rayPhase[i]) * 3f;
                r.transform.position = new Vector3(px, s, 0f);
                r.transform.rotation = Quaternion.Euler(0f, 0f, 14f + Mathf.Sin(t * 0.3f + rayPhase[i]) * 4f);
                // The height follows how much water is visible, divided by 16 and clamped to
                // 0.5..2.2. Example: 32 units between surface and view bottom gives 2.
                r.transform.localScale = new Vector3(2.6f + Mathf.Sin(t * 0.7f + i) * 0.6f,
                    Mathf.Clamp((s - vBottom) / 16f, 0.5f, 2.2f), 1f);
                Color col = r.color;
                // The alpha pulses between 0.07 and 0.12.
                col.a = 0.07f + 0.05f * (0.5f + 0.5f * Mathf.Sin(t * 0.9f + rayPhase[i] * 2f));
                r.color = col;
            }

            // Kostik desen yuzeyin altinda kalir
            float ch = Mathf.Min(14f, s - vBottom);
            // The two layers scroll in opposite directions. Their offsets restart every 4 units,
            // which keeps them near the camera.
            PlaceTiled(caustA, c.x + Mathf.Repeat(t * 0.6f, 4f), s - ch * 0.5f, wide, ch);
            PlaceTiled(caustB, c.x - Mathf.Repeat(t * 0.45f, 4f) + 2f, s - ch * 0.5f - 0.7f, wide, ch);

            // Plankton
            foreach (Particle m in motes)
            {
                m.Pos += m.Vel * dt;
                m.Pos.x += Mathf.Sin(t * 0.8f + m.Wobble) * 0.15f * dt;
                float dx = m.Pos.x - c.x;
                // Motes wrap horizontally inside the covered width around the camera, so the field
                // never runs out.
                if (dx > wide * 0.5f) m.Pos.x -= wide; else if (dx < -wide * 0.5f) m.Pos.x += wide;
                // A mote reaching 0.4 below the surface is sent back to 30 below it, or to 6 above
                // the view bottom if that is higher.
                if (m.Pos.y > s - 0.4f) m.Pos.y = Mathf.Max(vBottom + 6f, s - 30f);
                m.Ren.transform.position = m.Pos;
                // Motes above the surface are hidden.
                m.Ren.enabled = m.Pos.y < s;
            }

            // Katmanli su: hafif ust bant + kaustik parilti (her ikisi de kamerayi takip eder)
            Place(tint, c.x, vBottom - 10f, s, wide);
            PlaceTiled(shimmer, c.x + Mathf.Repeat(t * 0.8f, 4f), s - 4f, wide, 8f);

            // Parlayan yuzey sheridi
            band.transform.position = new Vector3(c.x, s + 0.05f, 0f);
            band.transform.localScale = new Vector3(wide / 0.125f, 1.4f, 1f);

            // Dalga simulasyonu kamerayi izler
            waves.Follow(c.x);
            waves.Step(dt);

            // Yuzey cizgisi ve agi
            float xLeft = c.x - wide * 0.5f;
            // Example: wide 160 gives a step of about 0.382 units between samples.
            float step = wide / (SurfPoints - 1);
            sheetV.Clear(); sheetC.Clear(); sheetT.Clear();
            Color topCol = new Color(0.62f, 0.93f, 1f, 0.32f);
            Color botCol = new Color(0.25f, 0.66f, 0.82f, 0f);
            for (int i = 0; i < SurfPoints; i++)
            {
                float x = xLeft + i * step;
                // The height is the surface plus 0.75 of the analytic swell plus the simulated
                // impulse waves.
                float y = s + Wave(x, t) * 0.75f + waves.Height(x);
                surfLine.SetPosition(i, new Vector3(x, y, 0f));
                surfGlow.SetPosition(i, new Vector3(x, y - 0.12f, 0f));

                sheetV.Add(new Vector3(x, y, 0f));
                // The lower edge stays at a fixed 1.7 below the resting surface, so the sheet
                // stretches with the crests.
                sheetV.Add(new Vector3(x, s - 1.7f, 0f));
                // Crests above the surface brighten toward a paler colour. Example: y - s = 0.3
                // gives h = 0.48.
                float h = Mathf.Clamp01((y - s) * 1.6f);
                sheetC.Add(Color.Lerp(topCol, new Color(0.9f, 1f, 1f, 0.5f), h)); sheetC.Add(botCol);
                if (i > 0)
                {
                    // Even vertices are on the surface and odd vertices at the bottom. Example: i
                    // = 1 adds triangles 0,2,1 and 1,2,3, forming one quad.
                    int b = (i - 1) * 2;
                    sheetT.Add(b); sheetT.Add(b + 2); sheetT.Add(b + 1);
                    sheetT.Add(b + 1); sheetT.Add(b + 2); sheetT.Add(b + 3);
                }
            }
            // Clearing first drops the old triangles before the vertex data is replaced.
            sheet.Clear();
            sheet.SetVertices(sheetV);
            sheet.SetColors(sheetC);
            // Bounds are not recalculated here, because they are assigned by hand just below.
            sheet.SetTriangles(sheetT, 0, false);
            // Bounds elle verilir: ag kameranin etrafindaki tum genisligi kapsar
            sheet.bounds = new Bounds(new Vector3(c.x, s, 0f), new Vector3(wide * 2f, 20f, 10f));

            // Splashes and blasts spawn particles before UpdateParticles runs, so new particles
            // are placed in the same frame.
            Splashes(s, dt);
            SurfaceBlasts(s);
            Bubbles(s, vBottom, dt);
            UpdateParticles(dt, s);
            ScreenAndSound(dt, s);
        }

        /// <summary>
        /// Two travelling sines with a combined amplitude of at most 0.2 units, which becomes 0.15
        /// after the 0.75 factor in the surface line.
        /// </summary>
        public static float Wave(float x, float t)
        {
            return 0.130f * Mathf.Sin(x * 0.45f + t * 1.7f) + 0.070f * Mathf.Sin(x * 1.25f - t * 2.4f);
        }

        /// <summary>
        /// Stretches a sprite to the given width and to the span from y0 to y1, centred between
        /// them. The height has a floor of 0.01 to avoid a zero scale.
        /// </summary>
        private static void Place(SpriteRenderer r, float cx, float y0, float y1, float width)
        {
            Vector3 size = r.sprite.bounds.size;
            r.transform.position = new Vector3(cx, (y0 + y1) * 0.5f, 0f);
            r.transform.localScale = new Vector3(width / size.x, Mathf.Max(0.01f, y1 - y0) / size.y, 1f);
        }

        /// <summary>
        /// Only meaningful for renderers in Tiled draw mode, where size sets the drawn area.
        /// </summary>
        private static void PlaceTiled(SpriteRenderer r, float cx, float cy, float w, float h)
        {
            r.transform.position = new Vector3(cx, cy, 0f);
            r.size = new Vector2(w, Mathf.Max(0.1f, h));
        }

        // ---- Parcacik sistemi (baloncuk / su damlasi / sıçrama) ----

        private Particle Spawn(int kind, Vector2 pos, Vector2 vel, float size, float life, Color color, string layer, int order)
        {
            // A pooled renderer is reused when available. Otherwise a new one is created, and its
            // layer, order and colour are overwritten just below either way.
            SpriteRenderer r = pool.Count > 0 ? pool.Pop() : Ren("P", AquaSprites.Dot, layer, order, color);
            r.gameObject.SetActive(true);
            // Kinds 1 (bubble) and 3 (ring) use the bubble sprite, and kind 2 (drop) uses the dot.
            r.sprite = (kind == 1 || kind == 3) ? AquaSprites.Bubble : AquaSprites.Dot;
            r.sortingLayerName = layer;
            r.sortingOrder = order;
            r.color = color;
            Particle p = new Particle { Ren = r, Pos = pos, Vel = vel, Size = size, Life = 0f, MaxLife = life, Kind = kind,
                Wobble = UnityEngine.Random.value * 6.28f };
            live.Add(p);
            return p;
        }

        private void UpdateParticles(float dt, float s)
        {
            // Iterating backwards lets RemoveAt drop finished particles without skipping the next
            // one.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Particle p = live[i];
                p.Life += dt;
                bool dead = p.Life >= p.MaxLife;
                switch (p.Kind)
                {
                    case 1: // baloncuk: yukari cikar, yuzeye ulasinca kaybolur
                        // Bubbles accelerate upward at 3 per second squared up to 6.5, then pop
                        // just below the surface.
                        p.Vel.y = Mathf.Min(p.Vel.y + 3f * dt, 6.5f);
                        p.Pos += p.Vel * dt;
                        p.Pos.x += Mathf.Sin(p.Life * 7f + p.Wobble) * 0.6f * dt;
                        if (p.Pos.y > s - 0.1f) dead = true;
                        // Bubbles grow 15% per second of age.
                        p.Ren.transform.localScale = Vector3.one * p.Size * (1f + p.Life * 0.15f);
                        break;
                    case 2: // su damlasi: balistik, suya dusunce siner
                        // Drops fall under a gravity of 30 and die once they are descending below
                        // the surface.
                        p.Vel.y -= 30f * dt;
                        p.Pos += p.Vel * dt;
                        if (p.Vel.y < 0 && p.Pos.y < s) dead = true;
                        p.Ren.transform.localScale = Vector3.one * p.Size;
                        break;
                    case 3: // yayilan dalga halkasi
                        // Rings widen from 0.6 to 2.8 times Size, stay 22% as tall as wide, fade
                        // from 0.8 alpha to 0, and stay pinned to the surface.
                        float a = p.Life / p.MaxLife;
                        p.Ren.transform.localScale = new Vector3(p.Size * (0.6f + a * 2.2f), p.Size * (0.6f + a * 2.2f) * 0.22f, 1f);
                        Color col = p.Ren.color;
                        col.a = (1f - a) * 0.8f;
                        p.Ren.color = col;
                        p.Pos.y = s;
                        break;
                }
                if (dead)
                {
                    // Finished particles are deactivated and returned to the pool instead of
                    // destroyed.
                    p.Ren.gameObject.SetActive(false);
                    pool.Push(p.Ren);
                    live.RemoveAt(i);
                }
                else
                {
                    p.Ren.transform.position = p.Pos;
                }
            }
        }

        /// <summary>
        /// Speeds under 1.5 are ignored. Entering pushes the surface by -0.34 times the speed and
        /// exiting lifts it by 0.16 times the speed, with the width growing with k. Example:
        /// entering at 20 gives k 0.5, amount -6.8 and width 0.95.
        /// </summary>
        internal void Splash(Vector2 at, float speed, bool exit, bool sound)
        {
            if (speed < 1.5f) return;
            DebugLastSplash = speed;
            float k = Mathf.Clamp01(speed / 40f);
            waves?.Impulse(at.x, (exit ? 0.16f : -0.34f) * speed, 0.4f + 1.1f * k);
            // Hard entries above 15 also emit side droplets through AquaParticles: n = min(26,
            // round((speed - 15) * 1.2)), so 20 gives 6.
            if (!exit && speed > 15f && AquaParticles.Instance != null)
            {
                int n = Mathf.Min(26, Mathf.RoundToInt((speed - 15f) * 1.2f));
                for (int i = 0; i < n; i++)
                {
                    float side = i % 2 == 0 ? 1f : -1f;
                    Vector2 v = new Vector2(side * UnityEngine.Random.Range(1.5f, 4.5f), UnityEngine.Random.Range(0.3f, 0.6f) * speed);
                    AquaParticles.Instance.Emit(AquaParticles.Kind.Drop, at + new Vector2(side * UnityEngine.Random.Range(0.4f, 1.1f), 0.1f),
                        v, UnityEngine.Random.Range(0.08f, 0.16f), 2f, new Color(0.88f, 0.98f, 1f, 0.95f), float.NegativeInfinity, 0f);
                }
            }
            // The drop count grows with the square of the speed and is capped at 24. Example: 20
            // gives 14, and 5 gives 1.
            int drp = Mathf.Clamp(Mathf.RoundToInt(speed * speed * 0.035f), 0, 24);
            for (int i = 0; i < drp; i++)
            {
                // Angles from 0.35 to 2.8 radians all have a positive sine, so drops fan upward.
                float a = Mathf.Lerp(0.35f, 2.8f, UnityEngine.Random.value);
                float sp = (0.25f + UnityEngine.Random.value * 0.45f) * speed;
                Spawn(2, at + new Vector2((UnityEngine.Random.value - 0.5f) * 0.8f, 0.1f),
                    new Vector2(Mathf.Cos(a) * sp, Mathf.Sin(a) * sp), 0.16f + UnityEngine.Random.value * 0.2f + k * 0.1f, 2f,
                    new Color(0.85f, 0.97f, 1f, 0.9f), "Water", 6);
            }
            if (speed > 3f)
            {
                Spawn(3, at, Vector2.zero, 0.7f + speed * 0.07f, 0.9f,
                    new Color(1f, 1f, 1f, 0.8f), "Water", 6).Pos = at;
            }
            if (!exit)
            {
                // Only entries trail bubbles below the hit point: round(0.3 × speed) of them, at
                // most 10, so 20 gives 6.
                int bub = Mathf.Clamp(Mathf.RoundToInt(speed * 0.3f), 0, 10);
                for (int i = 0; i < bub; i++)
                {
                    Spawn(1, at + new Vector2((UnityEngine.Random.value - 0.5f) * 1.2f, -0.6f - UnityEngine.Random.value * (0.6f + 2f * k)),
                        new Vector2(0f, 1f), 0.2f + UnityEngine.Random.value * 0.35f, 4f, new Color(1f, 1f, 1f, 0.85f), "effect", -4);
                }
            }
            if (sound && speed > 3.5f)
            {
                // Volume is speed/36 clamped to 0.06..0.8. Exits play at pitch 1, while entries
                // drop from about 1.2 toward 0.85 as k rises, plus up to 0.1 of randomness.
                float v = Mathf.Clamp(speed / 36f, 0.06f, 0.8f);
                ModAudio.Play(exit ? AquaSounds.SplashOut : AquaSounds.SplashIn, v,
                    exit ? 1f : 1.2f - 0.35f * k + UnityEngine.Random.value * 0.1f);
                // Very hard entries above 16 also trigger the game's own splash sound.
                if (!exit && speed > 16f) AudioManager.Get()?.Play("waterSplash");
            }
        }

        // ---- Sicrama: yuzeyi gecen oyuncular ve cisimler ----

        private void Splashes(float s, float dt)
        {
            // Players are tracked between frames so a change of side against the surface can be
            // detected.
            List<Player> players = PlayerHandler.Get()?.PlayerList();
            if (players != null)
            {
                foreach (Player pl in players)
                {
                    if (pl == null) continue;
                    // A player who is dead or exactly at the origin is untracked, so its next
                    // sighting starts a fresh record with no splash.
                    if (!pl.IsAlive || pl.Position == Vec2.zero) { swimmers.Remove(pl.Id); continue; }

                    Vector2 now = (Vector2)pl.Position;
                    bool under = now.y < s;
                    if (!swimmers.TryGetValue(pl.Id, out Swimmer m))
                    {
                        // The first sighting only records the state, because there is no previous
                        // side to compare with.
                        swimmers[pl.Id] = new Swimmer { Last = now, Seen = true, Wet = under };
                        continue;
                    }

                    m.Wait += dt;
                    // Velocity is the change since the last distinct position over the time waited
                    // for it. Example: 0.5 units after 0.05 s gives 10. If the player stays still
                    // over 0.1 s, velocity is zero.
                    if ((now - m.Last).sqrMagnitude > 1e-08f) { m.Vel = (now - m.Last) / m.Wait; m.Wait = 0f; m.Last = now; }
                    else if (m.Wait > 0.1f) m.Vel = Vector2.zero; // durdu
                    Vector2 vel = m.Vel;

                    // A player skimming within 1.1 of the surface at horizontal speeds of 2..80
                    // presses a wake just behind them each frame.
                    if (!deep && waves != null && Mathf.Abs(now.y - s) < 1.1f && Mathf.Abs(vel.x) > 2f
                        && Mathf.Abs(vel.x) < 80f)
                        waves.Impulse(now.x - Mathf.Sign(vel.x) * 0.6f, -Mathf.Abs(vel.x) * 0.9f * dt, 0.7f);

                    if (m.Wet != under)
                    {
                        // Horizontal motion counts at 8% of its square. Example: vy -10 and vx 10
                        // gives sqrt(108), about 10.4.
                        float speed = Mathf.Sqrt(vel.y * vel.y + 0.08f * vel.x * vel.x);
                        // Only crossings within 4 units of the surface splash, and the speed is
                        // capped at 70. A player now above the surface counts as an exit.
                        if (Mathf.Abs(now.y - s) < 4f)
                            Splash(new Vector2(now.x, s), Mathf.Min(speed, 70f), !under, true);
                        // Lens drops appear only for a local player leaving the water faster than
                        // 8.
                        if (!under && pl.IsLocalPlayer && speed > 8f) LensDrops();
                        m.Wet = under;
                    }
                    if (under)
                    {
                        // Submerged players release 1 to 3 bubbles every 0.35 to 0.95 seconds.
                        m.Bubble -= dt;
                        if (m.Bubble <= 0f)
                        {
                            m.Bubble = 0.35f + UnityEngine.Random.value * 0.6f;
                            for (int i = 1 + (int)(UnityEngine.Random.value * 2.5f); i > 0; i--)
                            {
                                Spawn(1, now + new Vector2((UnityEngine.Random.value - 0.5f) * 0.6f, 0.5f + UnityEngine.Random.value * 0.4f),
                                    new Vector2(0f, 1.5f), 0.2f + UnityEngine.Random.value * 0.25f, 5f, new Color(1f, 1f, 1f, 0.75f), "effect", -4);
                            }
                        }
                    }
                }
            }

            DetPhysics phys = DetPhysics.Get();
            if (phys == null) return;
            ItemSplashes(phys.circles, s);
            ItemSplashes(phys.boxes, s);
            BoulderSplashes(s);
        }

        // Kayalar da yuzeyi gecince sicratir
        private void BoulderSplashes(float s)
        {
            // A crossing needs the previous y on the other side and a jump of under 5, so
            // teleports don't splash. The speed used is the larger of now and last frame, times
            // 1.1, and boulders always play sound.
            foreach (Boulder b in AquaHeavy.Boulders)
            {
                if (b == null || b.IsDestroyed || b.body == null) continue;
                float y = (float)b.body.position.y;
                float speed = ((Vector2)b.body.velocity).magnitude;
                int id = b.GetInstanceID();
                if (itemY.TryGetValue(id, out Vector2 prev) && (prev.x < s) != (y < s) && Mathf.Abs(y - prev.x) < 5f)
                {
                    Splash(new Vector2((float)b.body.position.x, s), Mathf.Max(speed, prev.y) * 1.1f, y >= s, true);
                    DebugItemSplashes++;
                }
                itemY[id] = new Vector2(y, speed);
            }
        }

        private void ItemSplashes<T>(PhysicsBodyList<T> l, float s)
        {
            // Only bodies on the item, projectile and spell layers are considered.
            int item = LayerMask.NameToLayer("item"), bullet = LayerMask.NameToLayer("Projectile"), spell = LayerMask.NameToLayer("spell");
            for (int i = 0; i < l.Length; i++)
            {
                PhysicsParent p = l.physicsParents[i];
                if (p.fixTrans == null || p.fixTrans.IsDestroyed) continue;
                int layer = p.fixTrans.gameObject.layer;
                if (layer != item && layer != bullet && layer != spell) continue;
                float y = (float)p.fixTrans.position.y;
                // Govdenin fizik hizi
                float speed = ((Vector2)l.physicsBodies[i].velocity).magnitude;
                int id = p.instanceId;
                if (itemY.TryGetValue(id, out Vector2 prev) && (prev.x < s) != (y < s) && Mathf.Abs(y - prev.x) < 5f)
                {
                    // Items splash at 0.6 of their speed and play sound only above 18.
                    Splash(new Vector2((float)p.fixTrans.position.x, s),
                        Mathf.Max(speed, prev.y) * 0.6f, y >= s, Mathf.Max(speed, prev.y) > 18f);
                    DebugItemSplashes++;
                }
                itemY[id] = new Vector2(y, speed);
            }
        }

        // Yuzeye yakin patlamalar dalga ve sicrama uretir
        private void SurfaceBlasts(float s)
        {
            // Handles boxes on the Explosion layer, each instance id only once.
            DetPhysics phys = DetPhysics.Get();
            if (phys == null || waves == null) return;
            int expl = LayerMask.NameToLayer("Explosion");
            PhysicsBodyList<Box> l = phys.boxes;
            for (int i = 0; i < l.Length; i++)
            {
                PhysicsParent p = l.physicsParents[i];
                if (p.fixTrans == null || p.fixTrans.IsDestroyed) continue;
                // Yalnizca Explosion katmani, her patlama bir kez
                if (p.fixTrans.gameObject.layer != expl) continue;
                if (!seenBlasts.Add(p.instanceId)) continue;

                Box b = l.colliders[i];
                Vector2 c = (Vector2)b.center;
                // rr is the length of the longer of the box's right and up vectors.
                float rr = Mathf.Max(((Vector2)b.right).magnitude, ((Vector2)b.up).magnitude);
                float d = s - c.y;
                // d is positive when the centre is below the surface. Blasts count from rr + 1
                // above it down to rr + 4 below it.
                if (d < -rr - 1f || d > rr + 4f) continue;
                // Full strength at or above the surface, fading linearly to 0 at rr + 4 below.
                // Example: rr 2 and d 3 give k 0.5, a wave of 3.2 and a silent splash speed of 20.
                float k = Mathf.Clamp01(1f - Mathf.Max(0f, d) / (rr + 4f));
                waves.Impulse(c.x, rr * 3.2f * k, rr * 0.9f);
                Splash(new Vector2(c.x, s), 14f + rr * 6f * k, true, false);
            }
            if (seenBlasts.Count > 300) seenBlasts.Clear();
        }

        /// <summary>
        /// Vent columns emit every 0.07 s, and ambient bubbles every 0.4 to 1.2 s.
        /// </summary>
        private void Bubbles(float s, float bottom, float dt)
        {
            ventTimer -= dt;
            if (ventTimer <= 0f)
            {
                ventTimer = 0.07f;
                for (int v = 0; v < map.Vents.Length; v++)
                {
                    AquaVent vent = map.Vents[v];
                    // Vents without a visual base, or with one at or above the surface, emit
                    // nothing.
                    if (!AquaVents.VisualBase(v, out Vector2 vb) || vb.y >= s) continue;
                    Vector2 basePos = new Vector2(vb.x + (UnityEngine.Random.value - 0.5f) * vent.HalfWidth * 1.2f, vb.y + 0.6f);
                    Spawn(1, basePos, new Vector2(0f, 2.5f + UnityEngine.Random.value * 2f),
                        0.25f + UnityEngine.Random.value * 0.45f, 8f, new Color(1f, 1f, 1f, 0.8f), "effect", -5);
                }
            }
            ambientBubbleTimer -= dt;
            if (ambientBubbleTimer <= 0f)
            {
                ambientBubbleTimer = 0.4f + UnityEngine.Random.value * 0.8f;
                float ex = cam.transform.position.x + (UnityEngine.Random.value - 0.5f) * viewW;
                // Ambient bubbles start 22 below the surface, or 6 above the view bottom if that
                // is higher, plus up to 4. They spawn only when that point is at least 1 under the
                // surface.
                float ey = Mathf.Max(bottom + 6f, s - 22f) + UnityEngine.Random.value * 4f;
                if (ey < s - 1f)
                {
                    Spawn(1, new Vector2(ex, ey), new Vector2(0f, 1f), 0.15f + UnityEngine.Random.value * 0.2f,
                        9f, new Color(1f, 1f, 1f, 0.55f), "background", -945);
                }
            }
        }

        // Yerel, canli oyunculardan su altinda olanlarin payi
        private float LocalUnderFraction(float s)
        {
            // Example: two local players with one submerged gives 0.5. With no countable local
            // players the result is 0.
            List<Player> players = PlayerHandler.Get()?.PlayerList();
            if (players == null) return 0f;
            int n = 0, under = 0;
            foreach (Player pl in players)
            {
                if (pl == null || !pl.IsLocalPlayer || !pl.IsAlive || pl.Position == Vec2.zero) continue;
                n++;
                if ((float)pl.Position.y < s) under++;
            }
            if (n != 0) return (float)under / n;
            return 0f;
        }

        // Sudan hizla cikinca ekrana damlalar
        private void LensDrops()
        {
            // Adds 9 to 14 drops in screen-root coordinates. Their heights run from -0.09 to 0.36
            // of the view height, so most land above centre.
            if (screenRoot == null) return;
            int n = 9 + UnityEngine.Random.Range(0, 6);
            for (int i = 0; i < n; i++)
            {
                Drop d = new Drop
                {
                    Ren = Ren("Drop", AquaSprites.Droplet, topLayer, 92,
                        new Color(1f, 1f, 1f, 0.9f), screenRoot),
                    Pos = new Vector2((UnityEngine.Random.value - 0.5f) * viewW * 0.9f,
                        (UnityEngine.Random.value - 0.2f) * viewH * 0.45f),
                    Speed = 0.5f + UnityEngine.Random.value * 1.5f,
                    MaxLife = 1.6f + UnityEngine.Random.value * 1.4f,
                    Size = 1.4f + UnityEngine.Random.value * 2.2f
                };
                drops.Add(d);
            }
        }

        private void ScreenAndSound(float dt, float s)
        {
            // under moves at 4 per second toward a higher target and 2.5 per second toward a lower
            // one, so a full change takes 0.25 s going in and 0.4 s coming out.
            float target = LocalUnderFraction(s);
            under = Mathf.MoveTowards(under, target, dt * (target > under ? 4f : 2.5f));

            if (screenRoot != null)
            {
                // The vignette is scaled from the view width over 16 and the height over 9, with
                // 2% overfill so its edges stay off screen.
                float aspectFix = viewH / 9f;
                vignette.transform.localScale = new Vector3(viewW / 16f * 1.02f, aspectFix * 1.02f, 1f);
                // The vignette sway grows with under and stops when fully dry.
                vignette.transform.localPosition = new Vector3(
                    Mathf.Sin(Time.time * 1.3f) * 0.3f * under, Mathf.Cos(Time.time * 1.1f) * 0.2f * under, 0f);
                vignette.color = new Color(1f, 1f, 1f, under);
                screenTint.transform.localScale = new Vector3(viewW / 0.5f, viewH / 0.5f, 1f);
                screenTint.color = deep ? new Color(0.02f, 0.12f, 0.20f, 0.12f * under)
                                        : new Color(0.08f, 0.42f, 0.58f, 0.16f * under);

                for (int i = drops.Count - 1; i >= 0; i--)
                {
                    Drop d = drops[i];
                    d.Life += dt;
                    d.Speed += dt * 1.5f; // damlalar hizlanarak akar
                    d.Pos.y -= d.Speed * dt;
                    float a = d.Life / d.MaxLife;
                    // Drops are destroyed when their life ends or as soon as more than half of the
                    // local players are under water.
                    if (a >= 1f || target > 0.5f)
                    {
                        UnityEngine.Object.Destroy(d.Ren.gameObject);
                        drops.RemoveAt(i);
                        continue;
                    }
                    d.Ren.transform.localPosition = new Vector3(d.Pos.x, d.Pos.y, 0f);
                    // Drops stretch vertically as they speed up and fade as 0.85 × (1 - a²).
                    d.Ren.transform.localScale = new Vector3(d.Size, d.Size * (1f + d.Speed * 0.08f), 1f);
                    d.Ren.color = new Color(1f, 1f, 1f, 0.85f * (1f - a * a));
                }
            }

            ApplySound();
            if (ambience != null)
            {
                // Volume is 0.55 × under × game volume. It is written only when it changes by more
                // than 0.004, or when it reaches exactly 0.
                float want = under * 0.55f * ModAudio.GameVolume();
                if (Mathf.Abs(want - lastAmbience) > 0.004f || (want == 0f && lastAmbience != 0f))
                {
                    ambience.volume = want;
                    lastAmbience = want;
                }
            }
        }

        // Filtreler ara degerlerde en fazla ~15 Hz ile guncellenir
        private float lastSoundUnder = -1f;
        /// <summary>
        /// Starting at -1 forces the first ambience write.
        /// </summary>
        private float lastAmbience = -1f;
        private float nextSoundAt;
        /// <summary>
        /// Static, so every scene reuses the filters found on the listener.
        /// </summary>
        private static AudioLowPassFilter sharedLow;
        private static AudioReverbFilter sharedReverb;
        /// <summary>
        /// Skips when under is unchanged. In-between values are applied at most once per 0.066
        /// unscaled seconds, while 0 and 1 apply at once so fully dry or wet is never left stale.
        /// Example: under 0.5 on a shallow map gives a cutoff of about 7900 Hz.
        /// </summary>
        private void ApplySound()
        {
            bool uy = under <= 0f || under >= 1f;
            if (under == lastSoundUnder || (!uy && Time.unscaledTime < nextSoundAt)) return;
            lastSoundUnder = under;
            nextSoundAt = Time.unscaledTime + 0.066f;
            if (low != null)
            {
                low.cutoffFrequency = Mathf.Lerp(22000f, deep ? 1100f : 650f, Mathf.Pow(under, 0.6f));
            }
            if (reverb != null)
            {
                // Room and reverb levels rise from -10000, which is silent, as under grows. Deep
                // maps get a longer decay.
                reverb.room = Mathf.Lerp(-10000f, deep ? -700f : -1000f, under);
                reverb.reverbLevel = Mathf.Lerp(-10000f, deep ? 1500f : 1200f, under);
                reverb.decayTime = deep ? 2.6f : 1.49f;
            }
        }

        /// <summary>
        /// Follow is the fraction of the camera x added for parallax, X the drifting offset, Drift
        /// the speed per second, and Phase the bob and flap offset.
        /// </summary>
        private sealed class SkyThing
        {
            public SpriteRenderer Ren;
            public float X;
            public float Y;
            public float Follow;
            public float Drift;
            public float Scale;
            public float Phase;
        }

        /// <summary>
        /// Kind 1 is a bubble, 2 a drop and 3 a ring. Motes use only Ren, Pos, Vel, Size and
        /// Wobble.
        /// </summary>
        private sealed class Particle
        {
            public SpriteRenderer Ren;
            public Vector2 Pos;
            public Vector2 Vel;
            public float Life;
            public float MaxLife;
            public float Size;
            public float Wobble;
            public int Kind;
        }

        /// <summary>
        /// A lens drop in screen-root local coordinates. It accelerates downward until Life reaches
        /// MaxLife.
        /// </summary>
        private sealed class Drop
        {
            public SpriteRenderer Ren;
            public Vector2 Pos;
            public float Speed;
            public float Life;
            public float MaxLife;
            public float Size;
        }

        /// <summary>
        /// Last is the last distinct position, Wait the time since it changed, Wet the side at the
        /// last check, and Bubble the countdown to the next bubbles.
        /// </summary>
        private sealed class Swimmer
        {
            public Vector2 Last;
            public Vector2 Vel;
            public float Wait;
            public float Bubble;
            public bool Seen;
            public bool Wet;
        }
    }
}
