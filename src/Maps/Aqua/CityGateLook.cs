/*
 * Plays the look and sound of a gate sequence driven by an external state machine, whose
 * `CityGate.State`, `CityGate.T` and `CityGate.LastSwallow` it only reads. `Attach` builds every
 * child renderer, the water mesh, the surface line and the looping audio sources once, then
 * publishes the component as `Instance`. Each `LateUpdate` fires a one-shot handler when the state
 * changes, then runs `Runes`, `Statue`, `Door`, `Water` and `Sound` in that order. Fields such as
 * `runeLit`/`runesFired`, `open` and `Dryness` carry progress between frames and between those
 * steps. `Dryness`, advanced in `Water`, tints the runes and the statue's eyes from cold to gold.
 */
using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    /// <summary>
    /// The sealed door at the city's heart. During the omen its runes light one
    /// by one. Then it bursts, the leaves part, and the water drains away down a
    /// vortex while the statue above watches.
    /// </summary>
    internal sealed class CityGateLook : MonoBehaviour
    {
        /// <summary>
        /// Set by `Attach`. `OnDestroy` clears it only while it still points at the destroyed look,
        /// so destroying an older look cannot wipe out a newer one.
        /// </summary>
        public static CityGateLook Instance { get; private set; }

        /// <summary>
        /// The fields are assigned before `Build` because `Build` reads `map.Seed` and `scene`.
        /// `statueRen` may be null: `statue` then stays null, `BuildHead` returns early, and
        /// `Statue()` skips every frame because `head` is null.
        /// </summary>
        public static void Attach(GameObject host, AquaMapDef map, DeepScene scene, SpriteRenderer statueRen)
        {
            var look = host.AddComponent<CityGateLook>();
            look.map = map; look.scene = scene;
            look.statue = statueRen != null ? statueRen.transform : null;
            Instance = look;
            look.Build(statueRen);
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        // How far the water has drained, 0 to 1.
        public float Dryness { get; private set; }
        /// <summary>
        /// Read-only views of the animation state; nothing in this class reads them.
        /// </summary>
        internal float DebugHeadAngle { get { return headAngle; } }
        internal float DebugGlow { get { return glow; } }
        internal float DebugOpen { get { return open; } }
        internal int DebugRunesLit { get { return runesFired; } }
        internal int DebugHorns { get { return hornsFired; } }
        internal Vector2 DebugGaze { get { return gaze; } }

        private AquaMapDef map;
        private DeepScene scene;
        private Camera cam;
        private ShakableCamera shake;
        private AudioSource rush, gurgle, wind;
        private readonly List<SpriteRenderer> runes = new List<SpriteRenderer>();
        /// <summary>
        /// `runeLit` is indexed by arch position (0 at the left end through 8 at the right).
        /// `runesFired` counts how many entries of `RuneOrder` have been used so far.
        /// </summary>
        private readonly float[] runeLit = new float[9];
        /// <summary>
        /// `swallowSeen` starts at -1, so any other `LastSwallow` value seen while the vortex is
        /// visible counts as a new gulp.
        /// </summary>
        private int runesFired, hornsFired, swallowSeen = -1;
        /// <summary>
        /// A negative value means `Set` has not yet run for that source, so its first fade starts
        /// from the source's own volume.
        /// </summary>
        private float rushSet = -1f, gurgleSet = -1f, windSet = -1f;

        private Transform root;
        private SpriteRenderer frame, leafL, leafR, voidRen, seal, flash;
        /// <summary>
        /// `sealSpin` accumulates degrees. `open` runs from 0 (shut) to 1 (parted). `drip` counts
        /// down the seconds to the next drip during Dry.
        /// </summary>
        private float sealSpin, open, drip;

        // The waterline is one strip mesh, one submitted draw however many streaks
        // run across it.
        private LineRenderer line;
        /// <summary>
        /// One count shared by three things: the line's positions, the mesh columns (two vertices
        /// each) and the size of the streak pool.
        /// </summary>
        private const int LinePoints = 90;
        private Mesh water;
        private MeshRenderer waterRen;
        private Vector3[] waterV;
        private Color[] waterC;

        // The vortex that swallows the water at the end.
        private SpriteRenderer vortexA, vortexB, vortexCore;
        /// <summary>
        /// `swirl` accumulates degrees of rotation; `vortexShow` is a 0 to 1 fade.
        /// </summary>
        private float swirl, vortexShow;

        private readonly List<Streak> streaks = new List<Streak>();

        // The statue's head and eyes.
        private Transform statue, head;
        private SpriteRenderer eyeL, eyeR, dotL, dotR;
        private Vector2 headLocal;
        /// <summary>
        /// `glowClock` counts down. The eyes glint while it is below `GlowTime`, so starting at 5
        /// puts the first glint 2.4 s in.
        /// </summary>
        private float headAngle, headShift, glow, glowClock = 5f, lookX;
        private Vector2 gaze;
        private static readonly Color Cold = new Color(0.45f, 0.95f, 0.9f);
        private static readonly Color Gold = new Color(1f, 0.78f, 0.36f);

        // The order the runes light in: outward from the middle.
        private static readonly int[] RuneOrder = { 4, 3, 5, 2, 6, 1, 7, 0, 8 };
        private const float GlowEvery = 11f, GlowTime = 2.6f;

        /// <summary>
        /// Returns null for a missing clip; `Set` tolerates null. The source starts playing at
        /// volume 0 and 2D, and only `Set` makes it audible.
        /// </summary>
        private AudioSource Loop(AudioClip clip, float pitch = 1f)
        {
            if (clip == null) return null;
            var s = gameObject.AddComponent<AudioSource>();
            s.clip = clip; s.loop = true; s.volume = 0; s.pitch = pitch; s.spatialBlend = 0;
            s.playOnAwake = false; s.Play();
            return s;
        }

        /// <summary>
        /// Passing `false` to `SetParent` keeps the local transform as given, so positions set
        /// afterwards are relative to the parent. The parent defaults to this component's
        /// transform.
        /// </summary>
        private SpriteRenderer Ren(string name, Sprite sprite, int order, Color color,
            Transform parent = null, string layer = "background")
        {
            var g = new GameObject("MitarelMod_Gate_" + name);
            g.transform.SetParent(parent != null ? parent : transform, false);
            var r = g.AddComponent<SpriteRenderer>();
            r.sprite = sprite; r.sortingLayerName = layer; r.sortingOrder = order; r.color = color;
            return r;
        }

        private void Build(SpriteRenderer statueRen)
        {
            // Either result may be null: `LateUpdate` retries the camera each frame, and every use
            // of `shake` is null-conditional.
            cam = Camera.main;
            shake = Object.FindObjectOfType<ShakableCamera>();
            int seed = map.Seed;

            var rootG = new GameObject("MitarelMod_GateRoot");
            root = rootG.transform;
            root.SetParent(transform, false);
            // All door pieces are positioned locally to this root, which sits at a fixed world
            // height.
            root.position = new Vector3(0, -15.72f, 0);

            // Back to front: the void, then the leaves over it, then the frame.
            voidRen = Ren("Void", AquaSprites.Piece("gate_void", () => CityGateArt.Void(seed), TextureWrapMode.Clamp),
                2, Color.white, root);
            leafL = Ren("LeafL", AquaSprites.Piece("gate_leaf_l", () => CityGateArt.Leaf(true, seed), TextureWrapMode.Clamp),
                2, Color.white, root);
            leafR = Ren("LeafR", AquaSprites.Piece("gate_leaf_r", () => CityGateArt.Leaf(false, seed), TextureWrapMode.Clamp),
                2, Color.white, root);
            // The leaves pivot at their outer edges, either side of the seam.
            leafL.transform.localPosition = new Vector3(-3.3f, 0, 0);
            // `Door` scales the leaves in x only. Each one narrows toward its own origin, 3.3
            // units either side of the seam.
            leafR.transform.localPosition = new Vector3(3.3f, 0, 0);
            frame = Ren("Frame", AquaSprites.Piece("gate_frame", () => CityGateArt.Frame(seed), TextureWrapMode.Clamp),
                2, Color.white, root);

            seal = Ren("Seal", AquaSprites.Piece("gate_seal", () => CityGateArt.SealGlow(seed), TextureWrapMode.Clamp),
                2, new Color(Cold.r, Cold.g, Cold.b, 0f), root);
            // The seal sits 6.1 units up the door, just above the flash's centre.
            seal.transform.localPosition = new Vector3(0, 6.1f, 0);

            // Blown open from within.
            flash = Ren("Flash", AquaSprites.Dot, 8, new Color(0.8f, 1f, 1f, 0f),
                root);
            // The flash starts transparent. `Burst` sets its alpha to 1 and `Door` fades it.
            flash.transform.localPosition = new Vector3(0, 6, 0);

            // Nine runes on an arch over the door.
            for (int i = 0; i < 9; i++)
            {
                // The local copy matters: a lambda capturing `i` would see the loop's final value
                // if the sprite is built later.
                int k = i;
                var r = Ren("Rune", AquaSprites.Piece("gate_rune" + k, () => CityGateArt.Rune(k), TextureWrapMode.Clamp),
                    2, new Color(Cold.r, Cold.g, Cold.b, 0.05f), root);
                // The angle runs from 180° at i=0 to 0° at i=8, in 22.5° steps. For example, i=4
                // gives 90°, placing that rune at (0, 11.92), the top of the arch; i=0 gives
                // (-3.92, 8).
                float a = Mathf.Lerp(180f, 0f, i / 8f) * Mathf.Deg2Rad;
                const float radius = 3.92f;
                r.transform.localPosition = new Vector3(Mathf.Cos(a) * radius, 8f + Mathf.Sin(a) * radius, 0);
                runes.Add(r);
            }

            scene.KeepFixed(root);
            BuildHead(statueRen, seed);
            BuildWater();

            // The gurgle loop reuses the bubble clip pitched down to 0.55.
            rush = Loop(DeepSounds.Rush); gurgle = Loop(AquaSounds.Bubble, 0.55f); wind = Loop(DeepSounds.Wind);
        }

        // The head over the shoulders. See DeepStatue for why two pieces rather
        // than one: the eyes have to be answerable-to.
        private void BuildHead(SpriteRenderer statueRen, int seed)
        {
            if (statue == null) return;
            var headRen = Ren("Head", AquaSprites.Piece("city_statue_head", () => DeepStatue.Head(seed), TextureWrapMode.Clamp),
                -972, statueRen.color, statue);
            head = headRen.transform;
            headLocal = DeepStatue.NeckAt;
            head.localPosition = headLocal;

            Color glintOff = new Color(Cold.r, Cold.g, Cold.b, 0f);
            eyeL = Ren("EyeHalo", AquaSprites.Dot, -971, glintOff, head);
            eyeR = Ren("EyeHalo", AquaSprites.Dot, -971, glintOff, head);
            dotL = Ren("EyeDot", AquaSprites.Dot, -970, new Color(0.9f, 1f, 1f, 0f), head);
            dotR = Ren("EyeDot", AquaSprites.Dot, -970, new Color(0.9f, 1f, 1f, 0f), head);
            eyeL.transform.localPosition = DeepStatue.EyeFromNeck(-1);
            eyeR.transform.localPosition = DeepStatue.EyeFromNeck(1);
            // The halos are drawn at 1.5 scale and the pupils at 0.42, over the same dot sprite.
            eyeL.transform.localScale = eyeR.transform.localScale = Vector3.one * 1.5f;
            dotL.transform.localScale = dotR.transform.localScale = Vector3.one * 0.42f;
        }

        private void BuildWater()
        {
            var g = new GameObject("MitarelMod_Gate_Water");
            g.transform.SetParent(transform, false);
            var mf = g.AddComponent<MeshFilter>();
            waterRen = g.AddComponent<MeshRenderer>();
            // Vertex colours carry the depth; Sprites/Default draws them as written.
            waterRen.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            waterRen.sortingLayerName = "Water"; waterRen.sortingOrder = 1;
            // Hidden until the drain; `Water` enables it only in that state.
            waterRen.enabled = false;

            // One fixed topology: LinePoints columns, a ribbon under each.
            water = new Mesh(); water.MarkDynamic();
            // Vertex 2i is the surface point of column i and 2i+1 its floor point. The colours
            // fade from a lighter, thinner top to a darker, more opaque bottom.
            waterV = new Vector3[LinePoints * 2];
            waterC = new Color[LinePoints * 2];
            var tri = new int[(LinePoints - 1) * 6];
            for (int i = 0; i < LinePoints; i++)
            {
                waterC[i * 2] = new Color(0.10f, 0.38f, 0.50f, 0.46f);
                waterC[i * 2 + 1] = new Color(0.02f, 0.10f, 0.20f, 0.70f);
                // The last column has vertices but no quad to its right, giving 89 quads, 178
                // triangles and 534 indices.
                if (i == LinePoints - 1) break;
                int t = i * 6, v = i * 2;
                // Two triangles per quad. For example, column 0 gives (0, 2, 1) and (1, 2, 3),
                // joining this column's pair to the next one's.
                tri[t] = v; tri[t + 1] = v + 2; tri[t + 2] = v + 1;
                tri[t + 3] = v + 1; tri[t + 4] = v + 2; tri[t + 5] = v + 3;
            }
            water.vertices = waterV; water.colors = waterC; water.triangles = tri;
            // The vertices move every frame without `RecalculateBounds`, so a fixed 400-unit box
            // keeps the mesh from being culled.
            water.bounds = new Bounds(Vector3.zero, new Vector3(400, 400, 10));
            mf.sharedMesh = water;

            // The vortex that swallows it: two swirls over a dark core.
            int seed = map.Seed;
            var vSprite = AquaSprites.Piece("gate_vortex", () => CityGateArt.Vortex(seed), TextureWrapMode.Clamp);
            // These sprites hang off this transform on the Water layer. `Vortex` places them in
            // world space each frame.
            vortexA = Ren("VortexA", vSprite, 2, new Color(0.72f, 0.95f, 1f, 0f), layer: "Water");
            vortexB = Ren("VortexB", vSprite, 2, new Color(0.50f, 0.80f, 0.95f, 0f), layer: "Water");
            vortexCore = Ren("VortexCore", AquaSprites.Dot, 3, new Color(0, 0.02f, 0.05f, 0f), layer: "Water");
            vortexA.enabled = vortexB.enabled = vortexCore.enabled = false;

            var sg = new GameObject("MitarelMod_Gate_Surface");
            sg.transform.SetParent(transform, false);
            // The surface line is one polyline.
            line = sg.AddComponent<LineRenderer>();
            // World-space positions, so `Water` can write camera-relative coordinates directly.
            line.useWorldSpace = true; line.positionCount = LinePoints;
            line.widthMultiplier = 0.26f;
            line.material = new Material(Shader.Find("Sprites/Default"));
            line.startColor = line.endColor = new Color(0.72f, 0.95f, 1f, 0.92f);
            line.sortingLayerName = "Water"; line.sortingOrder = 3;
            line.enabled = false;

            // The streaks in the drawdown: pooled, and shown only while the water is going.
            for (int i = 0; i < LinePoints; i++)
            {
                var s = Ren("Streak", AquaSprites.Dot, 5, new Color(0.7f, 0.92f, 1f, 0f),
                    null, "background");
                // A `Life` below 0 marks a pooled streak as idle; `Streaks` respawns idle ones.
                streaks.Add(new Streak { Ren = s, Life = -1f });
            }
        }

        private void LateUpdate()
        {
            if (cam == null) cam = Camera.main;
            // Capping `dt` at 0.05 stops a frame hitch from jumping fades and springs. A zero `dt`
            // (paused time) freezes everything by returning early.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0) return;

            var state = CityGate.State;
            float t = (float)CityGate.T;
            // Each handler runs once per change. If the state skips ahead, only the handler for
            // the state arrived at runs.
            if (state != seen)
            {
                if (state == GateState.Omen) BeginOmen();
                else if (state == GateState.Drain) Burst();
                else if (state == GateState.Dry) Finished();
                seen = state;
            }

            // Order matters. `Runes` reads the `Dryness` that `Water` advanced the frame before,
            // and `Door` fades a flash that `Burst` may have just set this frame.
            Runes(state, t, dt);
            Statue(state, dt);
            Door(state, t, dt);
            Water(state, t, dt);
            Sound(state, dt);
        }

        private GateState seen;

        // ---- the omen ----

        private void BeginOmen()
        {
            // This is horn number one. The later horns in `Runes` key off `hornsFired`, so they
            // depend on it.
            Horn(0.85f, 0.8f);
            ModAudio.Play(DeepSounds.Collapse, 0.5f, 0.55f);
            shake?.AddTrauma(0.25f);
        }

        private void Horn(float vol, float pitch) { hornsFired++; ModAudio.Play(DeepSounds.Horn, vol, pitch); }

        private void Runes(GateState state, float t, float dt)
        {
            // A slow 0 to 1 wave shared by every unlit rune.
            float breathe = 0.5f + 0.5f * Mathf.Sin(Time.time * 1.1f);

            if (state == GateState.Omen)
            {
                // One rune every 1.25 seconds.
                int want = Mathf.Min(9, Mathf.FloorToInt((t - 0.6f) / 1.25f) + 1);
                // `want` is floor((t-0.6)/1.25)+1, capped at 9. At t=0 it is floor(-0.48)+1 = 0;
                // at 0.6 it is 1; at 1.85 it is 2; the ninth rune arrives at t=10.6. The while
                // loop catches up if several come due in one frame.
                while (runesFired < want)
                {
                    int i = RuneOrder[runesFired];
                    runesFired++;
                    runeLit[i] = 1f;
                    // The pitch climbs with each rune: 1.35 for the first, 1.75 for the ninth.
                    ModAudio.Play(DeepSounds.Crack, 0.4f, 1.3f + runesFired * 0.05f);
                    ModAudio.Play(DeepSounds.Sonar, 0.26f, 0.4f + runesFired * 0.05f);
                    DeepDark.Instance?.AddFlash(runes[i].transform.position, 8f, 0.6f);
                }
                // Two more horns while it wakes.
                if (hornsFired == 1 && t > 4.6f) Horn(0.95f, 0.72f);
                // Each horn is gated on the running count, so each fires once and only after the
                // one before it.
                if (hornsFired == 2 && t > 9.6f) Horn(1f, 1.0f);

                // The rumble builds through the omen.
                float k = t / (float)CityGateTuning.OmenTime;
                // `k` is the fraction of the omen elapsed. The minimum trauma grows quadratically
                // from 0.06 to 0.32; at k=0.5 it is 0.125.
                shake?.AddMinTrauma(0.06f + 0.26f * k * k);
                var parts = AquaParticles.Instance;
                // An emission chance of `dt*(8+26k)` per frame gives about 8 puffs a second at the
                // start of the omen and 34 at the end.
                if (parts != null && Random.value < dt * (8f + k * 26f))
                {
                    var pos = new Vector2(Random.Range(-7f, 7f), Random.Range(-3f, 1f));
                    parts.Emit(AquaParticles.Kind.Dust, pos, new Vector2(Random.Range(-0.4f, 0.4f), -Random.Range(2f, 5f)),
                        Random.Range(0.3f, 0.7f), Random.Range(1.2f, 2f), new Color(0.72f, 0.7f, 0.6f, 0.3f),
                        float.NegativeInfinity, 1f);
                }
            }

            // Lit runes hold; the rest breathe. Once the door has burst they warm
            // toward gold as it dries.
            bool gold = state == GateState.Drain || state == GateState.Dry;
            for (int i = 0; i < runes.Count; i++)
            {
                float lit = runeLit[i];
                // Once the door has burst, every rune shares the same cold-to-gold blend, set by
                // `Dryness`.
                var c = gold ? Color.Lerp(Cold, Gold, Dryness) : Cold;
                // Lit runes flicker between alpha 0.44 and 1.0, each one out of phase by its
                // index. Unlit runes breathe between 0.04 and 0.10.
                c.a = lit > 0 ? 0.72f + 0.28f * Mathf.Sin(Time.time * 9f + i) : 0.04f + 0.06f * breathe;
                runes[i].color = c;
                runes[i].transform.localScale = Vector3.one * (lit > 0 ? 1.25f : 1f);
            }
        }

        // ---- the door ----

        private void Door(GateState state, float t, float dt)
        {
            float k = state == GateState.Omen ? t / (float)CityGateTuning.OmenTime : 0f;

            // The seal spins up and brightens.
            if (state == GateState.Omen)
            {
                // The spin rate rises from 8°/s to 308°/s as `k` goes from 0 to 1.
                sealSpin += dt * (8f + k * k * 300f);
                seal.transform.localRotation = Quaternion.Euler(0, 0, -sealSpin);
                seal.color = new Color(Cold.r, Cold.g, Cold.b, 0.16f + 0.84f * k * k);
            }
            else if (state == GateState.Sealed) seal.color = new Color(Cold.r, Cold.g, Cold.b, 0.05f);
            else seal.color = new Color(Cold.r, Cold.g, Cold.b, 0f);

            // The leaves part once the door has burst.
            bool moving = state == GateState.Drain || state == GateState.Dry;
            // `open` takes 0.2 s to travel fully either way. `part` eases with `open` squared: at
            // open=0.5 the width is 1-0.88×0.25 = 0.78, and fully open leaves sit at 12% width.
            open = Mathf.MoveTowards(open, moving ? 1f : 0f, dt / 0.2f);
            float part = Mathf.Lerp(1f, 0.12f, open * open);
            leafL.transform.localScale = new Vector3(part, 1f, 1f);
            leafR.transform.localScale = new Vector3(part, 1f, 1f);

            // The burst: a white flash that fades.
            var c = flash.color;
            // From full alpha the flash fades out in about 0.9 s, growing from scale 26 to 38 as
            // it goes. Below 0.01 alpha it is switched off.
            c.a = Mathf.MoveTowards(c.a, 0, dt * 1.1f);
            flash.color = c;
            flash.transform.localScale = Vector3.one * (26f + (1f - c.a) * 12f);
            flash.enabled = c.a > 0.01f;
        }

        private void Burst()
        {
            // Lighting every rune and setting the count to 9 covers a drain that begins before the
            // omen has lit all nine, and keeps the omen loop from firing more.
            for (int i = 0; i < runeLit.Length; i++) runeLit[i] = 1f;
            runesFired = runeLit.Length;
            flash.color = new Color(0.85f, 1f, 1f, 1f);
            DeepDark.Instance?.AddFlash(new Vector2(0, -10f), 70f, 1.9f);

            // Rubble thrown off both sides of the door.
            if (scene != null)
                foreach (float side in new[] { -6f, 6f })
                {
                    // 26 shards per side. With velocity x = -side × 0.6..2.4, shards starting on
                    // the left move right and those on the right move left.
                    for (int i = 0; i < 26; i++)
                    {
                        var at = new Vector2(side + Random.Range(-1f, 1f), Random.Range(-16f, -2.5f));
                        scene.Shard(at,
                            new Vector2(-side * Random.Range(0.6f, 2.4f), Random.Range(-3f, 6f)),
                            Random.Range(0.3f, 0.9f),
                            new Color(0.66f, 0.66f, 0.6f, 1f), false);
                    }
                }

            shake?.AddTrauma(1f);
            AudioManager.Get()?.Play("explosion");
            ModAudio.Play(DeepSounds.Boom, 1f, 0.6f);
            ModAudio.Play(DeepSounds.Monster, 0.85f, 0.55f);
            ModAudio.Play(DeepSounds.Roar, 0.7f, 0.6f);

            // Rubble blown out from the door's heart.
            if (scene != null)
                for (int i = 0; i < 46; i++)
                {
                    // Shards start within a 3-by-4 ellipse around (0, -10) and fly outward along
                    // their offset at 8 to 26 units per second, plus an upward 3.
                    var p = Random.insideUnitCircle;
                    scene.Shard(new Vector2(p.x * 3f, -10f + p.y * 4f),
                        p * Random.Range(8f, 26f) + Vector2.up * 3f, Random.Range(0.25f, 0.8f),
                        new Color(0.42f, 0.42f, 0.36f, 1f), false);
                }
            AquaParticles.Instance?.Bubbles(new Vector2(0, -9f), 80, 4f, 9f, 0.42f);
        }

        private void Finished()
        {
            Horn(0.7f, 0.6f);
            shake?.AddTrauma(0.3f);
            ModAudio.Play(DeepSounds.Collapse, 0.5f, 0.5f);
        }

        // ---- the water ----

        private void Water(GateState state, float t, float dt)
        {
            float level = (float)AquaWater.Surface;
            bool draining = state == GateState.Drain;
            if (draining || state == GateState.Dry)
                Dryness = Mathf.MoveTowards(Dryness, 1f, dt * 0.28f);

            waterRen.enabled = draining;
            line.enabled = draining;

            Vortex(draining, t, dt);

            // Without a camera the visible span cannot be computed, so the streaks are hidden and
            // the mesh is left as it stands.
            if (!draining || cam == null)
            {
                HideStreaks();
                return;
            }

            var c = cam.transform.position;
            float viewH = cam.orthographicSize * 2f;
            float viewW = viewH * cam.aspect;
            // The ribbon runs 6 units below the bottom of the view and spans 1.5 times the view's
            // width, centred on the camera, so its ends stay off screen.
            float bottom = c.y - viewH * 0.5f - 6f;
            float width = viewW * 1.5f;
            float left = c.x - width * 0.5f;

            float step = width / (LinePoints - 1);
            float now = Time.time;
            // The drawdown: the line falls away toward the column it empties into,
            // and two detuned ripples run along it.
            float well = Mathf.Min(24f, Mathf.Max(0, level + 10f) * 0.7f);
            // The dip depth is (level+10)×0.7, floored at 0 and capped at 24: a level of 5 gives
            // 10.5, and a level at or below -10 gives a flat line. `sag` is a bell around x=0 that
            // falls to about 37% at |x|≈20.5.
            for (int i = 0; i < LinePoints; i++)
            {
                float x = left + i * step;
                float sag = -well * Mathf.Exp(-(x * x) / 420f);
                float ripple = 0.32f * Mathf.Sin(x * 0.4f + now * 2.6f) + 0.14f * Mathf.Sin(x * 1.1f - now * 3.7f);
                // Keeping each surface point at least 1 unit above the floor row stops a ribbon
                // quad from folding over.
                float y = Mathf.Max(bottom + 1f, level + sag + ripple);
                line.SetPosition(i, new Vector3(x, y, 0));

                // The same line under a water-coloured ribbon down to the floor.
                waterV[i * 2] = new Vector3(x, y, 0);
                waterV[i * 2 + 1] = new Vector3(x, bottom, 0);
            }
            // One mesh, one submitted draw, whatever is under the ribbon.
            water.vertices = waterV;

            Streaks(level, c, viewW, viewH, dt);

            // Bubbles breaking at the surface.
            var parts = AquaParticles.Instance;
            // About 34 chances a second for a small bubble burst just under the surface, somewhere
            // across the view.
            if (parts != null && Random.value < dt * 34f)
                parts.Bubbles(new Vector2(c.x + Random.Range(-viewW, viewW) * 0.5f, level - 0.5f), 2, 0.5f, 1f, 0.22f);
        }

        // The vortex opens while the water goes and closes just before the end.
        private void Vortex(bool going, float t, float dt)
        {
            // `vortexShow` heads for 1 while draining with more than 1.5 s left before
            // `DrainTime`, otherwise for 0. It opens in about 0.7 s and closes in about 1.25 s.
            vortexShow = Mathf.MoveTowards(vortexShow,
                going && t < (float)CityGateTuning.DrainTime - 1.5f ? 1f : 0f,
                dt * (going ? 1.4f : 0.8f));
            bool vis = vortexShow > 0.01f;
            vortexA.enabled = vortexB.enabled = vortexCore.enabled = vis;
            if (!vis) return;

            // The spin rate goes from 150°/s to 330°/s as the vortex fills in. The second swirl
            // turns at 0.62 times the rate, offset by 40°, so the two layers never lock together.
            swirl += dt * (150f + 180f * vortexShow);
            var at = new Vector3(0, -10f, 0);
            vortexA.transform.position = vortexB.transform.position = vortexCore.transform.position = at;
            vortexA.transform.rotation = Quaternion.Euler(0, 0, swirl);
            vortexB.transform.rotation = Quaternion.Euler(0, 0, swirl * 0.62f + 40f);
            float pulse = 1f + 0.05f * Mathf.Sin(Time.time * 5f);
            vortexA.transform.localScale = Vector3.one * (1.15f * pulse);
            vortexB.transform.localScale = Vector3.one * (0.74f * pulse);
            vortexCore.transform.localScale = Vector3.one * (10f * pulse);
            vortexA.color = new Color(0.72f, 0.95f, 1f, 0.5f * vortexShow);
            vortexB.color = new Color(0.50f, 0.80f, 0.95f, 0.62f * vortexShow);
            vortexCore.color = new Color(0, 0.02f, 0.05f, 0.7f * vortexShow);

            // Each swallow is a gulp: a jolt and a dull roar, not a faster drain.
            if (CityGate.LastSwallow != swallowSeen)
            {
                swallowSeen = CityGate.LastSwallow;
                ModAudio.Play(DeepSounds.Chomp, 0.9f, 0.7f);
                ModAudio.Play(DeepSounds.Monster, 0.5f, 0.8f);
                shake?.AddTrauma(0.5f);
            }
        }

        private void HideStreaks()
        {
            foreach (var s in streaks)
            {
                // Only active streaks are touched, so calling this every frame outside the drain
                // costs little.
                if (s.Life >= 0)
                {
                    s.Life = -1f; s.Ren.enabled = false;
                }
            }
        }

        // Streaks spiral in toward the vortex.
        private void Streaks(float level, Vector3 c, float viewW, float viewH, float dt)
        {
            var target = new Vector2(0, -10f);
            foreach (var s in streaks)
            {
                if (s.Life < 0)
                {
                    // Respawned streaks start below the surface and the top of the view, within
                    // ±0.55 of the view width around the camera.
                    float y = Random.Range(-16f, Mathf.Min(level - 1f, c.y + viewH * 0.5f));
                    s.Pos = new Vector2(c.x + Random.Range(-viewW, viewW) * 0.55f, y);
                    s.Spin = Random.value < 0.5f ? -1f : 1f;
                    s.Life = Random.Range(0.5f, 1.5f);
                    s.Ren.enabled = true;
                }
                var to = target - s.Pos;
                float d = to.magnitude;
                // The distance is floored at 0.1 before dividing, so a streak sitting on the
                // target gets no runaway direction.
                var dir = to / Mathf.Max(0.1f, d);
                var tangent = new Vector2(-dir.y, dir.x) * s.Spin;
                // The heading mixes the inward direction with 0.7 of the tangent, set by `Spin`,
                // which makes the streak spiral. Speed runs from 18 at 60+ units away up to 52 at
                // the centre; at d=30 it is 35.
                var velocity = (dir + tangent * 0.7f).normalized * Mathf.Lerp(52f, 18f, Mathf.Clamp01(d / 60f));
                s.Pos += velocity * dt;
                s.Life -= dt;
                // A streak retires when it comes within 3 units of the centre, rises above the
                // surface, or runs out of life.
                if (d < 3f || s.Pos.y > level) s.Life = -1f;

                s.Ren.transform.position = s.Pos;
                s.Ren.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg);
                // The length grows with speed: 3.9 units at 52 per second.
                s.Ren.transform.localScale = new Vector3(1.3f + velocity.magnitude * 0.05f, 0.09f, 1); // flat capsule along motion
                // Alpha is 0.4 until the last ~0.42 s of life, then fades to 0.
                s.Ren.color = new Color(0.72f, 0.94f, 1f, Mathf.Clamp01(s.Life * 2.4f) * 0.4f);
                if (s.Life < 0) s.Ren.enabled = false;
            }
        }

        private void Sound(GateState state, float dt)
        {
            // Every loop's target is scaled by the game's volume setting.
            float g = ModAudio.GameVolume();
            bool draining = state == GateState.Drain;
            Set(rush, draining ? 0.8f * g : 0f, ref rushSet, dt);
            Set(gurgle, draining ? 0.55f * g : 0f, ref gurgleSet, dt);
            Set(wind, state == GateState.Dry ? 0.34f * g : 0f, ref windSet, dt);

            if (state == GateState.Dry)
            {
                drip -= dt;
                if (drip <= 0f)
                {
                    drip = Random.Range(1.2f, 4.2f);
                    // During Dry only, a faint high-pitched drip plays at random gaps of 1.2 to
                    // 4.2 seconds.
                    ModAudio.Play(AquaSounds.SplashOut, Random.Range(0.06f, 0.12f), Random.Range(2f, 2.8f));

                    // The last of the water going down the gate's walls.
                    var parts = AquaParticles.Instance;
                    if (parts != null)
                        parts.Emit(AquaParticles.Kind.Dust, new Vector2(Random.Range(-22f, 22f), Random.Range(-2f, 12f)),
                            new Vector2(0, -3f), 0.2f, 1.6f, new Color(0.76f, 0.72f, 0.6f, 0.3f), float.NegativeInfinity, 1f);
                }
            }
        }

        private static void Set(AudioSource s, float target, ref float set, float dt)
        {
            if (s == null) return;
            // The volume moves toward the target at 0.8 per second, starting from the source's own
            // volume on the first call.
            float v = Mathf.MoveTowards(set < 0f ? s.volume : set, target, dt * 0.8f);
            // `set` keeps the exact faded value while the source is written only when the change
            // reaches 0.004 or the target is hit. Small steps therefore still add up, and the
            // final value always lands.
            bool skip = set >= 0f && Mathf.Abs(v - s.volume) < 0.004f && v != target;
            set = v;
            if (skip) return;
            s.volume = v;
        }

        // ---- watching ----

        // During the omen it looks down at the door; otherwise at the nearest
        // player, or on along its last heading when there is none.
        private void Statue(GateState state, float dt)
        {
            if (head == null) return;
            // The neck anchor in world space, taken from the resting `headLocal` rather than the
            // slid head, so the head's own motion does not feed back into its aim.
            var at = (Vector2)head.parent.TransformPoint(headLocal);
            bool omen = state == GateState.Omen;
            Vector2 to;
            // In the omen it stares at the door. Otherwise it looks at the nearest player, or,
            // when `Nearest` finds none, 6 units down and `lookX` across.
            if (omen) to = new Vector2(0, -8f);
            else if (!Nearest(at, out to))
                to = at + new Vector2(lookX, -6f);

            var dir = to - at;
            gaze = dir;
            // How far over it will lean for a target across the room.
            float shift = Mathf.Clamp(dir.x / 24f, -1f, 1f);
            // For example, a target 12 right and 20 below gives shift 0.5 and lean -5.5 +
            // (-0.5×0.5×-3) = -4.75°, with a slide of 0.21.
            float lean = -shift * 11f
                       + Mathf.Clamp(dir.y / 40f, -0.5f, 0.5f) * shift * -3f;
            // How far along the neck it slides.
            float shift2 = shift * 0.42f;

            // The tilt moves at 26°/s in the omen and 42°/s otherwise. The slide moves at 0.04 of
            // that in units per second.
            float spring = omen ? 26f : 42f;
            headAngle = Mathf.MoveTowards(headAngle, lean, dt * spring);
            headShift = Mathf.MoveTowards(headShift, shift2, dt * spring * 0.04f);
            head.localRotation = Quaternion.Euler(0, 0, headAngle);
            // The head dips by 0.1 of however far it has slid, either way.
            head.localPosition = headLocal + new Vector2(headShift, -Mathf.Abs(headShift) * 0.1f);

            // A watcher is not a star: it shines now and again.
            glowClock -= dt;
            if (glowClock <= 0f) glowClock = Random.Range(7.7f, 15.4f);
            bool pinging = glowClock < GlowTime || omen
                || state == GateState.Drain || state == GateState.Dry;
            // Glow rises in about 0.42 s and falls in about 0.9 s. It stays on throughout the
            // omen, drain and dry states.
            glow = Mathf.MoveTowards(glow, pinging ? 1f : 0f, dt * (pinging ? 2.4f : 1.1f));

            float life = 0.82f + 0.18f * Mathf.Sin(Time.time * 7f);
            var glintCol = Color.Lerp(Cold, Gold, Dryness);
            eyeL.color = eyeR.color = new Color(glintCol.r, glintCol.g, glintCol.b, 0.5f * glow * life);
            dotL.color = dotR.color = new Color(1f, 1f, 0.95f, glow);
            // The pupil sits a little the way it is looking, centred where the eye is at rest.
            var p = dir.normalized * 0.13f;
            // The pupils sit 0.13 units toward the target from each eye's rest point. A zero `dir`
            // normalizes to zero and leaves them centred.
            dotL.transform.localPosition = (Vector2)DeepStatue.EyeFromNeck(-1) + p;
            dotR.transform.localPosition = (Vector2)DeepStatue.EyeFromNeck(1) + p;
        }

        // The statue answers to the living player nearest it.
        private bool Nearest(Vector2 from, out Vector2 at)
        {
            // `at` defaults to `from`. If there is a list but no usable player, `lookX` becomes 0;
            // only when there is no list does it keep its previous value.
            at = from;
            float best = float.MaxValue;
            var players = PlayerHandler.Get()?.PlayerList();
            if (players == null) return false;
            foreach (Player p in players)
            {
                // Casting to `object` makes this a plain reference test, bypassing any overloaded
                // `==`. Players sitting exactly at the fixed-point origin are skipped.
                if ((object)p == null || !p.IsAlive || p.Position == Vec2.zero) continue;
                // Squared distance ranks the players the same as true distance without a square
                // root.
                var q = (Vector2)p.Position; float d = (q - from).sqrMagnitude;
                if (d < best) { best = d; at = q; }
            }
            lookX = at.x - from.x;
            return best < float.MaxValue;
        }

        /// <summary>
        /// A class, not a struct, so `Streaks` can change pool entries through the `foreach`
        /// variable.
        /// </summary>
        private sealed class Streak
        {
            public SpriteRenderer Ren;
            public Vector2 Pos;
            public float Spin;
            public float Life;
        }
    }
}
