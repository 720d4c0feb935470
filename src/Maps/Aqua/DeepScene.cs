/*
 * Draws the deep-sea floor as a single MonoBehaviour that copies state from DeepSim and never
 * changes it. Create makes the GameObject and stores the map and seed before Unity calls Start, so
 * Build can read the map when it creates every renderer in one pass. LateUpdate then runs the
 * per-frame steps in a fixed order. On a deep floor it places the backdrop and parallax layers
 * around the camera, moves the ambient life, and reads DeepSim's mines and sand chunks. A plain
 * floor gets only its sand looks, falling sheets and particles. Short-lived particles ("bits")
 * share one pool of sprite renderers, and the mine and chunk looks keep copies of the sim's event
 * counters so each new event triggers a one-shot effect.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using BoplFixedMath;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    /// <summary>The visuals of the deep-sea floors. A mirror of <see cref="DeepSim" />: it only ever COPIES the sim's positions and
    /// states, and everything gameplay lives there or in <see cref="DeepDark" />.</summary>
    internal sealed class DeepScene : MonoBehaviour
    {
        /// <summary>
        /// Create sets this, and OnDestroy clears it only when it still points at the object being
        /// destroyed.
        /// </summary>
        public static DeepScene Instance { get; private set; }

        /// <summary>
        /// AddComponent runs Awake at once but Start only later, so map and seed are already set
        /// when Build reads them. A second call replaces Instance without destroying the earlier
        /// object.
        /// </summary>
        public static void Create(AquaMapDef map)
        {
            Instance = new GameObject("MitarelMod_DeepScene").AddComponent<DeepScene>();
            Instance.map = map;
            Instance.seed = map.Seed;
        }

        private void OnDestroy()
        {
            // Without this check, an older scene destroyed after a newer one was created would
            // null out the newer scene's Instance.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Stays null until Create assigns it, and LateUpdate does nothing while it is null.
        /// </summary>
        private AquaMapDef map;
        private Camera cam;
        private int seed;
        /// <summary>
        /// Starting view size in world units, used until LateUpdate recomputes it from the
        /// orthographic camera. DebugSpawnAll can read these defaults if it runs before the first
        /// frame.
        /// </summary>
        private float viewW = 110f;
        private float viewH = 60f;

        // Parallax pieces that follow the camera at a rate
        private readonly List<KeyValuePair<SpriteRenderer, float>> setParallax = new List<KeyValuePair<SpriteRenderer, float>>();

        // ------------------------------------------------------------------ build

        private SpriteRenderer backdrop;
        /// <summary>
        /// The spire, haze and shaft renderers exist only on a deep floor. On a plain floor they
        /// stay null, and LateUpdate returns before it would touch them.
        /// </summary>
        private SpriteRenderer spiresFar;
        private SpriteRenderer spiresNear;
        private SpriteRenderer haze;
        /// <summary>
        /// Four god-ray sprites. Build gives them placeholder colours, and LateUpdate overwrites
        /// position, rotation, scale and colour every frame.
        /// </summary>
        private readonly List<SpriteRenderer> shafts = new List<SpriteRenderer>();

        // ---------------------------------------------------------------- motes

        private readonly List<Mote> motes = new List<Mote>();

        // --------------------------------------------------------------- beasts

        private readonly List<Beast> beasts = new List<Beast>();
        /// <summary>
        /// Countdown to the next ordinary beast, so the first one can appear three seconds into a
        /// deep floor.
        /// </summary>
        private float beastTimer = 3f;
        /// <summary>
        /// Countdown to the next giant whale. It runs separately from beastTimer and ignores the
        /// beast cap.
        /// </summary>
        private float leviathanTimer = 26f;

        // -------------------------------------------------------------- serpent

        private readonly List<SpriteRenderer> serpSegs = new List<SpriteRenderer>();
        /// <summary>
        /// The serpent's root, 30 segments, head and eye are created on its first appearance and
        /// then reused. Between passes the root is only deactivated.
        /// </summary>
        private Transform serpRoot;
        private SpriteRenderer serpHead;
        private SpriteRenderer serpEye;
        /// <summary>
        /// The head's horizontal offset from the serpent's parallax centre, which is half the
        /// camera's x. The segments are placed from this value and HeadY.
        /// </summary>
        private float serpX;
        private float serpDir;
        private float serpBaseY;
        private float serpTime;
        /// <summary>
        /// Seconds until the next pass. Build sets the first value, and the end of each pass sets
        /// the next one.
        /// </summary>
        private float serpTimer;
        private bool serpActive;

        // ------------------------------------------------------------- eyes, lights

        private readonly List<Eyes> eyes = new List<Eyes>();
        /// <summary>
        /// Countdown to the next pair of glowing eyes. The first pair can come nine seconds in.
        /// </summary>
        private float eyeTimer = 9f;

        // ----------------------------------------------------------------- kraken

        private SpriteRenderer kraken;
        /// <summary>
        /// Seconds before the kraken eye next opens. It is only counted down while krakenT is
        /// negative.
        /// </summary>
        private float krakenTimer = 6f;
        /// <summary>
        /// A negative value means the eye is closed and waiting. Zero or more is the time since it
        /// began opening.
        /// </summary>
        private float krakenT = -1f;
        /// <summary>
        /// How long the eye stays fully open, chosen again at each opening.
        /// </summary>
        private float krakenHold;
        /// <summary>
        /// The eye's fixed side offset of ±16, picked from a seed hash in Build.
        /// </summary>
        private float krakenX;

        // ----------------------------------------------------------------- bits

        private readonly List<Jelly> jellies = new List<Jelly>();
        private readonly List<Bit> bits = new List<Bit>();
        /// <summary>
        /// Renderers of expired bits, deactivated rather than destroyed. SpawnBit pops from here
        /// before it makes a new GameObject.
        /// </summary>
        private readonly Stack<SpriteRenderer> bitPool = new Stack<SpriteRenderer>();
        /// <summary>
        /// One glow per entry in map.Vents, with the same index, so Smoke can pair glow i with vent
        /// i.
        /// </summary>
        private readonly List<SpriteRenderer> ventGlows = new List<SpriteRenderer>();
        /// <summary>
        /// Starts at zero, so smoke is emitted on the first deep frame.
        /// </summary>
        private float smokeTimer;

        // ------------------------------------------------------------------ mines

        private readonly List<MineLook> mines = new List<MineLook>();
        /// <summary>
        /// Sim mines that already have a look. HashSet.Add returning true is what tells SyncMines
        /// to build a new one.
        /// </summary>
        private readonly HashSet<DeepSim.Mine> mineKnown = new HashSet<DeepSim.Mine>();

        // ----------------------------------------------------------------- sand

        private readonly List<ChunkLook> chunks = new List<ChunkLook>();
        private readonly List<Faller> fallers = new List<Faller>();
        /// <summary>
        /// Glows keyed by player Id. They are reused and hidden instead of destroyed when a player
        /// is dead or absent.
        /// </summary>
        private readonly Dictionary<int, SpriteRenderer> playerGlow = new Dictionary<int, SpriteRenderer>();

        // --------------------------------------------------------------- ghost

        private readonly List<Wisp> wisps = new List<Wisp>();

        // --------------------------------------------------------------- station

        private readonly List<Beacon> beacons = new List<Beacon>();
        private readonly List<SpriteRenderer> searchlights = new List<SpriteRenderer>();
        /// <summary>
        /// Up to five station metal blocks chosen in ThemeLights, from which Sparks randomly picks
        /// a host.
        /// </summary>
        private readonly List<Transform> sparkHosts = new List<Transform>();
        /// <summary>
        /// Countdown between spark bursts. Sparks decrements it by the raw frame time.
        /// </summary>
        private float sparkTimer = 3f;
        /// <summary>
        /// Countdown between ambient sounds, starting at six seconds.
        /// </summary>
        private float soundTimer = 6f;

        // ------------------------------------------------ the derelict city

        // Extra copies of the city wall, and the pieces that stay where they were built.
        private readonly List<KeyValuePair<SpriteRenderer, float>> midExtra = new List<KeyValuePair<SpriteRenderer, float>>();
        /// <summary>
        /// Each entry pairs a transform with the world position it had when it was registered.
        /// LateUpdate writes that position plus the arrival offset back every frame.
        /// </summary>
        private readonly List<KeyValuePair<Transform, Vector3>> fixedPieces = new List<KeyValuePair<Transform, Vector3>>();

        /// <summary>
        /// Records the transform's current position, so callers must place the piece before
        /// registering it.
        /// </summary>
        private void Fixed(Transform t) { fixedPieces.Add(new KeyValuePair<Transform, Vector3>(t, t.position)); }

        // ----------------------------------------------------------------- dread

        private float screamTimer = 26f;
        /// <summary>
        /// Independent countdowns for the two dread sounds, starting at 26 and 40 seconds.
        /// </summary>
        private float dreadTimer = 40f;

        // ---------------------------------------------------------------- build

        private SpriteRenderer Ren(string name, Sprite sprite, int order, Color color, Transform parent = null, string layer = "background")
        {
            // Every visual in the class is made here. Parenting with worldPositionStays false puts
            // the child under the given parent or this object, so destroying DeepScene also
            // destroys its children. Sorting order sets the depth: the backdrop sits at -995, far
            // layers and beasts in the -990 to -958 range, and mines and particles at small
            // positive orders.
            GameObject go = new GameObject("MitarelMod_Deep_" + name);
            go.transform.SetParent(parent != null ? parent : transform, false);
            SpriteRenderer r = go.AddComponent<SpriteRenderer>();
            r.sprite = sprite;
            r.sortingLayerName = layer;
            r.sortingOrder = order;
            r.color = color;
            return r;
        }

        /// <summary>
        /// Unity's float Random.Range, which can return either bound.
        /// </summary>
        private static float Rand(float a, float b) { return UnityEngine.Random.Range(a, b); }

        /// <summary>
        /// Stretches a sprite to fill a box centred at cx that spans y0 to y1 vertically and the
        /// given width horizontally. For example, a sprite with bounds 2×4, width 165, y0 -40 and
        /// y1 40 gets scale (82.5, 20). The 0.01 floor keeps the y scale positive when y1 is not
        /// above y0.
        /// </summary>
        private static void Place(SpriteRenderer r, float cx, float y0, float y1, float width)
        {
            Vector3 s = r.sprite.bounds.size;
            r.transform.position = new Vector3(cx, (y0 + y1) * 0.5f, 0f);
            r.transform.localScale = new Vector3(width / s.x, Mathf.Max(0.01f, y1 - y0) / s.y, 1f);
        }

        private void Start()
        {
            // The main camera can be missing here. LateUpdate looks it up again every frame while
            // it is null.
            cam = Camera.main;
            // A failure is logged instead of thrown, and any renderers made before it stay. On a
            // deep floor LateUpdate skips everything if the backdrop was never made.
            try
            {
                Build();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Derinler goruntusu kurulamadi: " + e);
            }
        }

        // How dark the room is: Abyss and Angler are darker, the other floors are not dimmed.
        private float Darkness { get { return (map.Theme == DeepTheme.Abyss || map.Theme == DeepTheme.Angler) ? 0.72f : 1f; } }

        /// <summary>
        /// Build runs once from Start. It builds the background layers, ambient life, vent glows,
        /// mine and sand looks, then the theme's set pieces, theme tweaks, lights and the first
        /// serpent delay.
        /// </summary>
        private void Build()
        {
            // Only the chunk looks are made, and LateUpdate's plain path runs just the chunk,
            // faller and bit updates.
            if (!map.Deep)
            {
                // A plain floor only shows its sand.
                foreach (DeepSim.Chunk c in DeepSim.Chunks)
                {
                    chunks.Add(NewChunk(c));
                }
                return;
            }

            // d is 0.72 on Abyss and Angler floors and 1 otherwise. It scales the RGB of the
            // backdrop, spires and beast bodies to darken them.
            float d = Darkness;

            // The backdrop is the furthest-back sprite. LateUpdate stretches it with Place to
            // cover the whole view.
            backdrop = Ren("Backdrop", AquaSprites.DeepGradient, -995, new Color(d, d, d, 1f), null, "background");

            for (int i = 0; i < 4; i++)
            {
                SpriteRenderer ray = Ren("Shaft" + i, AquaSprites.LightRay, -990, new Color(0.55f, 0.8f, 1f, 0.04f), null, "background");
                shafts.Add(ray);
            }

            // Both spire layers use seeded sprites, so one map seed always gets the same
            // silhouettes. The near layer is darker and more opaque than the far one.
            spiresFar = Ren("SpiresFar", AquaSprites.Spires(seed, false), -988, new Color(0.025f * d + 0.005f, 0.07f * d, 0.115f * d, 0.9f), null, "background");
            spiresNear = Ren("SpiresNear", AquaSprites.Spires(seed, true), -976, new Color(0.01f, 0.03f * d, 0.055f * d, 0.96f), null, "background");
            haze = Ren("Haze", AquaSprites.Haze, -972, new Color(0.4f, 0.6f, 0.7f, 0.11f), null, "background");

            // Mote kinds are 0 (far snow), 1 (plankton) and 2 (near snow). There are 118 far
            // flakes, 34 plankton (50 on Angler) and 22 near flakes, so 174 or 190 motes in total.
            for (int i = 0; i < 118; i++)
            {
                motes.Add(NewMote(0));
            }
            for (int i = 0; i < (map.Theme == DeepTheme.Angler ? 50 : 34); i++)
            {
                motes.Add(NewMote(1));
            }
            for (int i = 0; i < 22; i++)
            {
                motes.Add(NewMote(2));
            }

            // City and Angler get four jellies, Smokers one, and every other deep theme three.
            int jc = (map.Theme == DeepTheme.City || map.Theme == DeepTheme.Angler) ? 4 : map.Theme == DeepTheme.Smokers ? 1 : 3;
            for (int i = 0; i < jc; i++)
            {
                // The tint is fixed per index and seed. A hash below 0.4 gives pink, anything else
                // cyan.
                Color tint = AquaArt.Hash01(i, 3, seed) < 0.4f ? new Color(1f, 0.62f, 0.86f, 0.42f) : new Color(0.55f, 0.95f, 1f, 0.42f);
                Jelly jelly = new Jelly
                {
                    Glow = Ren("JellyGlow", AquaSprites.Dot, -967, new Color(tint.r, tint.g, tint.b, 0.16f), null, "background"),
                    Ren = Ren("Jelly", AquaSprites.Jelly(seed + i), -966, tint, null, "background"),
                    Pos = new Vector2(Rand(-45f, 45f), Rand(-8f, 28f)),
                    Phase = Rand(0f, 6.28f),
                    Speed = Rand(0.15f, 0.35f),
                    Scale = Rand(0.7f, 1.1f),
                };
                jellies.Add(jelly);
            }

            // Only the count matters here. Smoke sets each glow's position and colour every frame.
            foreach (AquaVent v in map.Vents)
            {
                SpriteRenderer g = Ren("VentGlow", AquaSprites.Dot, 5, new Color(1f, 0.45f, 0.15f, 0.25f), null, "background");
                ventGlows.Add(g);
            }

            // Makes looks for the mines that already exist. MinesUpdate calls SyncMines again each
            // frame to pick up later ones.
            SyncMines();

            foreach (DeepSim.Chunk c in DeepSim.Chunks)
            {
                chunks.Add(NewChunk(c));
            }

            // The lone kraken eye only appears on a Kraken floor that has no full kraken. When
            // HasKraken is true, KrakenVisual is created instead.
            if (map.Theme == DeepTheme.Kraken && !map.HasKraken)
            {
                // The side comes from a seed hash, so a given seed always puts the eye at -16 or
                // always at +16.
                krakenX = AquaArt.Hash01(seed, 5, 9) < 0.5f ? -16f : 16f;
                // Starts fully transparent. Kraken fades it in when its timer runs out.
                kraken = Ren("KrakenEye", AquaSprites.KrakenEye, -982, new Color(0.72f, 0.58f, 0.52f, 0f), null, "background");
            }

            if (map.HasKraken)
            {
                KrakenVisual.Create(map, transform);
            }

            // The theme's own set pieces.
            BuildSetPieces();

            // Runs after BuildSetPieces. The City floor hides the near spires and halves the far
            // ones so its own walls stand out.
            if (map.Theme == DeepTheme.City)
            {
                spiresNear.enabled = false;
                spiresFar.color = new Color(spiresFar.color.r, spiresFar.color.g, spiresFar.color.b, 0.45f);
            }
            // Five wisps on a Ghost floor, animated by Wisps.
            if (map.Theme == DeepTheme.Ghost)
            {
                for (int i = 0; i < 5; i++)
                {
                    wisps.Add(NewWisp(i));
                }
            }
            ThemeLights();
            // Delay before the first serpent: 10–16 seconds on Abyss, 40–70 seconds elsewhere.
            serpTimer = map.Theme == DeepTheme.Abyss ? Rand(10f, 16f) : Rand(40f, 70f);
        }

        // -------------------------------------------------------------------------- the floor's set pieces

        private void BuildSetPieces()
        {
            // The generator lambdas passed to AquaSprites.Piece capture this seed.
            int sd = map.Seed;

            if (map.Theme == DeepTheme.Ghost)
            {
                // The hull sits at DeepSetPieces.ShipC, tilted 4° clockwise, and is then
                // registered as a fixed piece.
                SpriteRenderer hull = Ren("ShipHull", AquaSprites.Piece("ship_hull", () => DeepSetPieces.ShipHull(sd), TextureWrapMode.Clamp),
                                          1, Color.white, null, "background");
                hull.transform.position = (Vector3)DeepSetPieces.ShipC;
                hull.transform.rotation = Quaternion.Euler(0f, 0f, -4f);

                SpriteRenderer rigging = Ren("ShipRigging", AquaSprites.Piece("ship_rigging", () => DeepSetPieces.ShipRigging(sd), TextureWrapMode.Clamp),
                                             0, Color.white, null, "background");
                // The rigging is placed at the world origin and fixed there.
                rigging.transform.position = Vector3.zero;
                Fixed(hull.transform);
                Fixed(rigging.transform);
            }

            if (map.Theme == DeepTheme.Sub)
            {
                // One propeller at the stern, on the first flat, wide rust block.
                for (int i = 0; i < map.Blocks.Length && i < AquaBuilder.Blocks.Count; i++)
                {
                    AquaBlock b = map.Blocks[i];
                    // A block qualifies only if it is Rust style, has H of at most 0.02 and W of
                    // at least 8, and its built object exists.
                    if (b.Style != AquaStyle.Rust || b.H > 0.02f || b.W < 8f || AquaBuilder.Blocks[i] == null)
                    {
                        continue;
                    }
                    // The propeller is a child of the block, so it moves and rotates with it.
                    Component pr = Ren("SubPropeller", AquaSprites.Piece("sub_propeller", () => DeepSetPieces.SubPropeller(sd), TextureWrapMode.Clamp),
                                       2, Color.white, AquaBuilder.Blocks[i].transform, "background");
                    // For example, W 10 and R 1 put it at local x -11.5. The break stops the
                    // search after the first match.
                    pr.transform.localPosition = new Vector3(-(b.W + b.R) - 0.5f, 0f, 0f);
                    pr.transform.localRotation = Quaternion.identity;
                    break;
                }
            }

            if (map.Theme == DeepTheme.Station)
            {
                // The station backdrop is at order -970, just in front of the haze at -972. It is
                // fixed at the origin, and the near spires are hidden.
                SpriteRenderer back = Ren("StationBack", AquaSprites.Piece("station_back", () => DeepHulls.StationBack(sd), TextureWrapMode.Clamp),
                                          -970, new Color(0.9f, 0.94f, 1f, 1f), null, "background");
                back.transform.position = Vector3.zero;
                Fixed(back.transform);
                spiresNear.enabled = false;
            }

            if (map.Theme == DeepTheme.City)
            {
                // The far wall follows the camera at 0.62 of its x and the mid wall at 0.36, both
                // positioned in LateUpdate.
                SpriteRenderer far = Ren("CityFar", AquaSprites.Piece("city_far", () => DeepSetPieces.CityFar(sd), TextureWrapMode.Clamp),
                                         -984, new Color(1f, 1f, 1f, 0.85f), null, "background");
                setParallax.Add(new KeyValuePair<SpriteRenderer, float>(far, 0.62f));

                SpriteRenderer mid = Ren("CityMid", AquaSprites.Piece("city_mid", () => DeepSetPieces.CityMid(sd), TextureWrapMode.Clamp),
                                         -974, Color.white, null, "background");
                setParallax.Add(new KeyValuePair<SpriteRenderer, float>(mid, 0.36f));

                // The statue stands near the shore as its own piece.
                statue = Ren("CityStatue", AquaSprites.Piece("city_statue", () => DeepStatue.Poseidon(sd), TextureWrapMode.Clamp),
                             -973, new Color(0.72f, 0.84f, 0.88f, 1f), null, "background");

                // The acropolis, fixed where it was built.
                SpriteRenderer acro = Ren("CityAcropolis", AquaSprites.Piece("city_acropolis", () => DeepSetPieces.Acropolis(sd), TextureWrapMode.Clamp),
                                          1, Color.white, null, "background");
                // Fixed at the origin, like the street below it.
                acro.transform.position = Vector3.zero;
                Fixed(acro.transform);

                // The submerged street.
                SpriteRenderer street = Ren("CityStreet", AquaSprites.Piece("city_street", () => DeepSetPieces.CityStreet(sd), TextureWrapMode.Clamp),
                                            0, Color.white, null, "background");
                street.transform.position = Vector3.zero;
                Fixed(street.transform);
                // Kept so DryTint can warm the street's colour.
                cityStreet = street;

                // Two more copies of the wall: one west, one east, mirrored.
                foreach (float side in new[] { -158f, 158f })
                {
                    // These copies reuse the mid wall's sprite, mirrored. LateUpdate keeps them at
                    // ±158 from the mid wall's parallax position.
                    SpriteRenderer more = Ren("CityMidMore", mid.sprite, -974, Color.white, null, "background");
                    more.flipX = true;
                    midExtra.Add(new KeyValuePair<SpriteRenderer, float>(more, side));
                }

                // The gate room's look.
                CityGateLook.Attach(gameObject, map, this, statue);
            }

        }

        private SpriteRenderer cityStreet;

        /// <summary>A piece that stays where it was built.</summary>
        internal void KeepFixed(Transform t) { Fixed(t); }

        /// <summary>Warms the city floor's pictures by <see cref="CityGateLook" />'s dryness while it is dry.</summary>
        private void DryTint()
        {
            // Runs at the end of every LateUpdate. It does nothing unless a CityGateLook exists
            // with dryness above zero.
            CityGateLook g = CityGateLook.Instance;
            if (g == null || g.Dryness <= 0f)
            {
                return;
            }
            float t = g.Dryness;
            // The dry gradient is created the first time it is needed, at order -994 just in front
            // of the backdrop. It copies the backdrop's transform each frame, and its alpha equals
            // the dryness.
            if (dryBack == null)
            {
                dryBack = Ren("DryBack", AquaSprites.DryGradient, -994, new Color(1f, 1f, 1f, 0f), null, "background");
            }
            dryBack.transform.position = backdrop.transform.position;
            dryBack.transform.localScale = backdrop.transform.localScale;
            dryBack.color = new Color(1f, 1f, 1f, t);

            Color warm = new Color(1f, 0.84f, 0.64f, 1f);
            // setParallax[0] is the far city wall, which keeps alpha 0.85 while its RGB moves
            // toward the warm colour. At t 0.5, a white wall becomes (1, 0.92, 0.82).
            foreach (KeyValuePair<SpriteRenderer, float> kv in setParallax)
            {
                if (kv.Key != null)
                {
                    Color wet = kv.Key == setParallax[0].Key ? new Color(1f, 1f, 1f, 0.85f) : Color.white;   // the far wall keeps its own tint
                    kv.Key.color = Color.Lerp(wet, kv.Key == setParallax[0].Key ? new Color(warm.r, warm.g, warm.b, 0.85f) : warm, t);
                }
            }
            foreach (KeyValuePair<SpriteRenderer, float> kv in midExtra)
            {
                kv.Key.color = Color.Lerp(Color.white, warm, t);
            }
            if (cityStreet != null)
            {
                cityStreet.color = Color.Lerp(Color.white, warm, t);
            }
            if (statue != null)
            {
                statue.color = Color.Lerp(new Color(0.72f, 0.84f, 0.88f, 1f), new Color(0.96f, 0.86f, 0.72f, 1f), t);
            }
            // LateUpdate only moves the haze and never recolours it, so this lerp sets its colour
            // outright from the dryness.
            haze.color = Color.Lerp(new Color(0.4f, 0.6f, 0.7f, 0.11f), new Color(0.74f, 0.62f, 0.44f, 0.14f), t);
            // Moves only 10% of t toward the dusty colour per frame, starting from the current
            // colour, so the far spires change gradually over many frames.
            spiresFar.color = Color.Lerp(spiresFar.color, new Color(0.10f, 0.08f, 0.07f, 0.45f), t * 0.1f);
            for (int i = 0; i < shafts.Count; i++)
            {
                // LateUpdate recomputes shaft alpha earlier in the same frame, so this 0.05×t
                // bonus is added once per frame and does not build up.
                shafts[i].color = new Color(1f, 0.82f, 0.5f, shafts[i].color.a + 0.05f * t);
            }
        }

        private SpriteRenderer statue;

        private SpriteRenderer dryBack;

        /// <summary>
        /// Kind 1 is plankton at order -958 with one of three colours: teal with 50% odds, blue
        /// 30%, green 20%. Kinds 0 and 2 are pale snow, with kind 2 drawn at order 7 in front of
        /// the play area.
        /// </summary>
        private Mote NewMote(int kind)
        {
            Color col;
            int order;
            float scale;
            if (kind == 1)  // dinoflagellates
            {
                float r = UnityEngine.Random.value;
                col = r < 0.5f ? new Color(0.45f, 1f, 0.95f) : (r < 0.8f ? new Color(0.4f, 0.7f, 1f) : new Color(0.7f, 1f, 0.55f));
                order = -958;
                scale = Rand(0.12f, 0.24f);
            }
            else
            {
                col = new Color(0.85f, 0.92f, 0.95f);
                order = kind == 2 ? 7 : -960;
                scale = kind == 2 ? Rand(0.10f, 0.20f) : Rand(0.07f, 0.16f);
            }

            Mote m = new Mote { Kind = kind };
            m.Ren = Ren(kind == 1 ? "Plankton" : "Snow", AquaSprites.Dot, order, col, null, "background");
            // Motes start anywhere in a 120×55 box. Motes wraps them around the camera afterwards.
            m.Pos = new Vector2(Rand(-60f, 60f), Rand(-17f, 38f));
            // Snow always sinks at 0.25–0.75 units per second, while plankton drifts slowly either
            // way.
            m.Vel = kind == 1 ? new Vector2(Rand(-0.25f, 0.25f), Rand(-0.10f, 0.15f)) : new Vector2(Rand(-0.15f, 0.15f), -Rand(0.25f, 0.75f));
            m.Phase = Rand(0f, 6.28f);
            m.Size = scale;
            // Only snow uses Alpha. Plankton alpha is recomputed each frame as a blink.
            m.Alpha = kind == 2 ? Rand(0.10f, 0.20f) : (kind == 1 ? 1f : Rand(0.15f, 0.42f));
            m.Rate = Rand(0.6f, 2.2f);
            // The dot sprite is drawn at twice the stored size.
            m.Ren.transform.localScale = Vector3.one * scale * 2f;
            return m;
        }

        /// <summary>
        /// Copies the sim's event counters, so events counted before this look existed are not
        /// replayed by MinesUpdate.
        /// </summary>
        private MineLook NewMine(DeepSim.Mine m)
        {
            MineLook look = new MineLook
            {
                Sim = m,
                Phase = Rand(0f, 6.28f),
                Booms = m.Booms,
                Eats = m.Eats,
                Clones = m.Clones,
                Rescales = m.Rescales,
                Phases = m.Phases,
            };
            // Tiled, continuous drawing lets MinesUpdate set the chain's length through its size
            // without stretching the texture.
            look.Chain = Ren("MineChain", AquaSprites.Chain, 6, Color.white, null, "background");
            look.Chain.drawMode = SpriteDrawMode.Tiled;
            look.Chain.tileMode = SpriteTileMode.Continuous;
            look.Body = Ren("Mine", AquaSprites.Mine, 8, Color.white, null, "background");
            // The halo and lamp are children of the body, 1.04 above its centre, so they share its
            // movement, rotation and scale.
            look.Halo = Ren("MineHalo", AquaSprites.Dot, 9, new Color(1f, 0.15f, 0.1f, 0f), look.Body.transform, "background");
            look.Halo.transform.localPosition = new Vector3(0f, 1.04f, 0f);
            look.Halo.transform.localScale = Vector3.one * 2.6f;
            look.Lamp = Ren("MineLamp", AquaSprites.Dot, 10, new Color(1f, 0.25f, 0.18f, 0f), look.Body.transform, "background");
            look.Lamp.transform.localPosition = new Vector3(0f, 1.04f, 0f);
            look.Lamp.transform.localScale = Vector3.one * 0.7f;

            // The sim stores positions as fixed-point values, so they are cast to float for
            // drawing.
            float anchorY = (float)m.AnchorY;
            // A free mine only gets an arrival ring and six bubbles. A mine anchored within 0.05
            // of the sand top gets a sinker weight.
            if (m.Free)
            {
                // A free mine appears with a soft ring and a few bubbles.
                Ring((Vector2)m.At, (float)m.Scale * 1.1f, new Color(0.7f, 1f, 0.85f, 0.65f), 7f, 0.35f);
                Bubbles((Vector2)m.At, 6, (float)m.Scale);
            }
            else if (Mathf.Abs(anchorY - DeepMapData.SandTop) < 0.05f)
            {
                // The sinker is parented to the chunk under the mine, so it moves with that chunk.
                // With no chunk nearby it hangs under this object. Its world position is set after
                // parenting.
                DeepSim.Chunk c = ChunkAt((float)m.Pos.x);
                look.Sinker = Ren("MineSinker", AquaSprites.Sinker, 7, Color.white, c != null ? c.Go.transform : null, "background");
                look.Sinker.transform.position = new Vector3((float)m.Pos.x, -17.12f, 0f);
            }
            return look;
        }

        /// <summary>
        /// Returns the first chunk whose home x is within 3.5 units of x, or null if none is that
        /// close.
        /// </summary>
        private static DeepSim.Chunk ChunkAt(float x)
        {
            foreach (DeepSim.Chunk c in DeepSim.Chunks)
            {
                if (Mathf.Abs((float)c.Home.x - x) <= 3.5f)
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// The cracks overlay is a child of the chunk and sits 0.05 above its top. Renderers holds
        /// every sprite under the chunk, including inactive ones and the cracks, but not the
        /// chunk's own body. StartRise and Rise hide and show these.
        /// </summary>
        private ChunkLook NewChunk(DeepSim.Chunk c)
        {
            ChunkLook look = new ChunkLook
            {
                Sim = c,
                Cracks0 = c.Cracks,
                Collapses = c.Collapses,
                Refills = c.Refills,
                Cracks = Ren("Cracks", AquaSprites.SandCracks(c.Index % 4), 7, new Color(0.1f, 0.08f, 0.06f, 0f), c.Go.transform, "background"),
            };
            look.Cracks.transform.position = new Vector3((float)c.Home.x, (float)c.Top + 0.05f, 0f);
            SpriteRenderer body = c.Go.GetComponent<SpriteRenderer>();
            List<SpriteRenderer> rs = new List<SpriteRenderer>(c.Go.GetComponentsInChildren<SpriteRenderer>(true));
            rs.Remove(body);
            look.Renderers = rs.ToArray();
            return look;
        }

        /// <summary>
        /// A wisp is a core dot, a large halo and a four-dot trail. Each trail dot has 0.07 less
        /// alpha than the one before: 0.35, 0.28, 0.21 and 0.14.
        /// </summary>
        private Wisp NewWisp(int i)
        {
            Wisp w = new Wisp
            {
                Halo = Ren("WispHalo", AquaSprites.Dot, 6, new Color(0.6f, 1f, 0.7f, 0.18f), null, "background"),
                Ren = Ren("Wisp", AquaSprites.Dot, 7, new Color(0.75f, 1f, 0.8f, 0.7f), null, "background"),
                Trail = new SpriteRenderer[4],
                Past = new Vector2[4],
                Pos = new Vector2(Rand(-28f, 28f), Rand(-12f, 14f)),
                Phase = Rand(0f, 100f),
            };
            for (int t = 0; t < w.Trail.Length; t++)
            {
                w.Trail[t] = Ren("WispTrail", AquaSprites.Dot, 6, new Color(0.6f, 1f, 0.7f, 0.35f - t * 0.07f), null, "background");
            }
            // Seeding the trail with the start position makes it begin on the wisp instead of
            // sweeping in from the origin.
            for (int t = 0; t < w.Past.Length; t++)
            {
                w.Past[t] = w.Pos;
            }
            w.Ren.transform.localScale = Vector3.one * 0.9f;
            w.Halo.transform.localScale = Vector3.one * 4f;
            return w;
        }

        /// <summary>Spark hosts on the station's metal blocks and rune glows on the city's ruins.</summary>
        private void ThemeLights()
        {
            IReadOnlyList<StickyRoundedRectangle> blocks = AquaBuilder.Blocks;
            for (int i = 0; i < blocks.Count && i < map.Blocks.Length; i++)
            {
                AquaBlock b = map.Blocks[i];
                Transform t = blocks[i] != null ? blocks[i].transform : null;
                // Blocks that were never built are skipped.
                if (t == null)
                {
                    continue;
                }
                if (map.Theme == DeepTheme.Station && b.Style == AquaStyle.Metal && b.R >= 1.5f && sparkHosts.Count < 5)
                {
                    sparkHosts.Add(t);
                }
                if (map.Theme == DeepTheme.City && b.Style == AquaStyle.Ruins)
                {
                    for (int g = 0; g < 2; g++)
                    {
                        SpriteRenderer glow = Ren("RuneGlow", AquaSprites.Dot, 6, new Color(0.4f, 1f, 0.9f, 0.2f), t, "background");
                        // Each hash minus 0.5, times 1.6, places a glow within ±0.8×(W+R)
                        // horizontally and ±0.8×(H+R) vertically of the block's centre, at the
                        // same spot for a given seed.
                        glow.transform.localPosition = new Vector3((AquaArt.Hash01(i, g, seed) - 0.5f) * (b.W + b.R) * 1.6f,
                                                                   (AquaArt.Hash01(i, g + 5, seed) - 0.5f) * (b.H + b.R) * 1.6f, 0f);
                        glow.transform.localScale = Vector3.one * Rand(2f, 3.4f);
                        // Beacon alpha 0.3 is below 0.5, so Lights gives these a soft pulse rather
                        // than a flash.
                        beacons.Add(new Beacon { Ren = glow, Phase = Rand(0f, 6f), Period = Rand(3f, 5f), Col = new Color(0.4f, 1f, 0.9f, 0.3f) });
                    }
                }
            }
        }

        // ---------------------------------------------------------------- update

        private void LateUpdate()
        {
            // Retries the camera lookup every frame until one exists.
            if (cam == null)
            {
                cam = Camera.main;
            }
            if (map == null)
            {
                return;
            }

            // Capping the step at 0.05 seconds means a long hitch moves everything by at most one
            // 20 fps step. A 0.2-second frame advances only 0.05.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            // The plain path runs only the sand updates and bits. It skips every deep layer, which
            // was never built.
            if (!map.Deep)
            {
                ChunksUpdate(dt);
                Fallers(dt);
                Bits(dt);
                return;
            }

            // The backdrop is still null if Build failed before making it, so nothing deep is
            // updated.
            if (cam == null || backdrop == null)
            {
                return;
            }

            float t = Time.time;
            // The orthographic size is half the view height. Size 15 at a 16:9 aspect gives viewH
            // 30 and viewW about 53.3.
            viewH = cam.orthographicSize * 2f;
            viewW = viewH * cam.aspect;
            Vector3 c = cam.transform.position;

            // wide, 1.5 view widths, is the band where ambient life is spawned and wrapped, so it
            // comes and goes off-screen.
            float wide = viewW * 1.5f;
            float top = c.y + viewH * 0.5f;

            // The backdrop extends 8 units beyond the top and bottom of the view.
            Place(backdrop, c.x, c.y - viewH * 0.5f - 8f, top + 8f, wide);

            // god rays: slow pans, each on its own breath
            for (int i = 0; i < shafts.Count; i++)
            {
                SpriteRenderer r = shafts[i];
                // Shafts follow 70% of the camera's x. The four are spread at -0.42, -0.14, 0.14
                // and 0.42 view widths, with a slow ±4 sway.
                float bx = c.x * 0.7f + (i - 1.5f) * viewW * 0.28f + Mathf.Sin(t * 0.17f + i * 2f) * 4f;
                r.transform.position = new Vector3(bx, top + 3f, 0f);
                r.transform.rotation = Quaternion.Euler(0f, 0f, 10f + Mathf.Sin(t * 0.21f + i) * 4f);
                r.transform.localScale = new Vector3(3.4f + Mathf.Sin(t * 0.5f + i) * 0.8f, 3f, 1f);
                // Alpha breathes between 0.012 and 0.022, scaled by Darkness.
                r.color = new Color(0.55f, 0.8f, 1f, (0.012f + 0.01f * (0.5f + 0.5f * Mathf.Sin(t * 0.7f + i * 1.7f))) * Darkness);
            }

            // the spires and the set pieces follow the arrival offset
            float sink = AquaArrival.VisualOffset();
            spiresFar.transform.position = new Vector3(c.x * 0.60f, -20.5f + sink, 0f);
            spiresNear.transform.position = new Vector3(c.x * 0.35f, -20f + sink, 0f);

            foreach (KeyValuePair<SpriteRenderer, float> pr in setParallax)
            {
                if (pr.Key != null)
                {
                    // x is the camera x times the piece's rate, so a smaller rate looks further
                    // away.
                    pr.Key.transform.position = new Vector3(c.x * pr.Value, -18.2f + sink, 0f);
                }
            }
            foreach (KeyValuePair<SpriteRenderer, float> pr in midExtra)
            {
                // The extra walls use the mid wall's 0.36 rate plus their ±158 offset, so they
                // stay aligned with it.
                pr.Key.transform.position = new Vector3(c.x * 0.36f + pr.Value, -18.2f + sink, 0f);
            }
            if (statue != null)
            {
                // The statue uses the same 0.36 rate, 18 units to the left.
                statue.transform.position = new Vector3(c.x * 0.36f - 18f, -18.4f + sink, 0f);
            }
            foreach (KeyValuePair<Transform, Vector3> p in fixedPieces)
            {
                if (p.Key != null)
                {
                    // Each piece is restored every frame to its registered position plus the
                    // offset, so moving it anywhere else does not persist.
                    p.Key.position = p.Value + new Vector3(0f, sink, 0f);
                }
            }
            if (KrakenVisual.Instance != null)
            {
                KrakenVisual.Instance.transform.position = new Vector3(0f, sink, 0f);     // fixed pieces fly in with the build
            }

            // The haze fills a band from -17.5 to -9 across the whole spawn width.
            Place(haze, c.x, -17.5f, -9f, wide);

            Motes(c, wide, dt, t);
            Jellies(c, wide, dt, t);
            // While the surface is held dry, beasts, the serpent and the eyes are not updated, so
            // their timers pause. HideBeasts hides what is on screen instead.
            if (!CityGate.HoldsSurface)
            {
                Beasts(c, wide, dt, t);
                Serpent(c, wide, dt);
                EyesInTheDark(c, dt);
            }
            else
            {
                HideBeasts();
            }
            Kraken(c, dt);
            Smoke(dt, t);
            MinesUpdate(dt, t);
            ChunksUpdate(dt);
            Fallers(dt);
            Bits(dt);
            PlayerGlows();
            Wisps(dt, t);
            Lights(t);
            Sounds(dt);
            Dread(dt);
            // DryTint runs last because it overrides colours set earlier in the frame, such as the
            // shaft alpha.
            DryTint();
        }

        private void Motes(Vector3 c, float wide, float dt, float t)
        {
            // Motes live between a fixed floor at -17.5 and 2 units above the top of the view.
            float bottom = -17.5f;
            float top = c.y + viewH * 0.5f + 2f;
            float surface = (float)MiraVia.Shared.AquaWater.Surface;
            bool dryNight = CityGate.HoldsSurface;
            foreach (Mote m in motes)
            {
                m.Pos += m.Vel * dt;
                m.Pos.x += Mathf.Sin(t * 0.6f + m.Phase) * 0.12f * dt;

                // wrap around the camera
                float dx = m.Pos.x - c.x;
                // Wraps by one full wide band. With wide 80 and the camera at x 0, a mote at x 41
                // jumps to -39.
                if (dx > wide * 0.5f)
                {
                    m.Pos.x -= wide;
                }
                else if (dx < -wide * 0.5f)
                {
                    m.Pos.x += wide;
                }

                // A flake falling below the floor reappears at the top, and one rising past the
                // top reappears just above the floor.
                if (m.Pos.y < bottom)
                {
                    m.Pos.y = top;
                }
                else if (m.Pos.y > top)
                {
                    m.Pos.y = bottom + 1f;
                }

                m.Ren.transform.position = m.Pos;
                // Plankton blink between 0.08 and 0.58 alpha. The Max with zero clips the negative
                // half of the sine, so they sit dim for half of each cycle.
                float a = m.Kind == 1 ? 0.08f + 0.5f * Mathf.Max(0f, Mathf.Sin(t * m.Rate + m.Phase)) : m.Alpha;
                Color col = m.Ren.color;
                col.a = a;
                if (dryNight && m.Pos.y > surface)
                {
                    // Above the surface while dry: plankton vanish, snow becomes dust.
                    if (m.Kind == 1)
                    {
                        col.a = 0f;
                    }
                    else
                    {
                        col = new Color(0.8f, 0.72f, 0.58f, a * 0.7f);
                    }
                }
                m.Ren.color = col;
            }
        }

        /// <summary>
        /// Jellies rise at 0.4 to 1.4 times their Speed, fastest on each pulse, and sway up to
        /// ±0.25 units per second.
        /// </summary>
        private void Jellies(Vector3 c, float wide, float dt, float t)
        {
            foreach (Jelly j in jellies)
            {
                float pulse = Mathf.Sin(t * 2.1f + j.Phase);
                j.Pos += new Vector2(Mathf.Sin(t * 0.13f + j.Phase) * 0.25f, j.Speed * (0.4f + Mathf.Max(0f, pulse))) * dt;
                // Past 4 units above the view, a jelly restarts at y -15 somewhere across the
                // visible width.
                if (j.Pos.y > c.y + viewH * 0.5f + 4f)
                {
                    j.Pos.y = -15f;
                    j.Pos.x = c.x + Rand(-viewW * 0.5f, viewW * 0.5f);
                }
                float dx = j.Pos.x - c.x;
                if (Mathf.Abs(dx) > wide * 0.55f)
                {
                    // A jelly that drifts more than 0.55 of wide from the camera is moved to half
                    // of wide on the other side.
                    j.Pos.x = c.x - Mathf.Sign(dx) * wide * 0.5f;
                }

                j.Ren.transform.position = j.Pos;
                // A squash and stretch of ±7%, opposite in x and y, in time with the pulse.
                j.Ren.transform.localScale = new Vector3(j.Scale * (1f + 0.07f * pulse), j.Scale * (1f - 0.07f * pulse), 1f);
                j.Ren.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 0.4f + j.Phase) * 8f);
                j.Glow.transform.position = j.Pos + new Vector2(0f, 0.2f);
                j.Glow.transform.localScale = Vector3.one * j.Scale * (3f + 0.4f * pulse);
            }
        }

        // -------------------------------------------------------------- beasts

        private enum BeastKind { Angler, Squid, Shark, Whale, Gulper, }

        /// <summary>
        /// Roulette-wheel choice with default weights of 1 for angler, squid and shark, 0.6 for
        /// whale and 0.8 for gulper. Some themes override weights. On Angler the total is 6.6, so a
        /// roll of 4.0 passes angler (leaving 0.8) and lands on squid.
        /// </summary>
        private BeastKind PickBeast()
        {
            float[] w = { 1f, 1f, 1f, 0.6f, 0.8f };   // angler, squid, shark, whale, gulper
            switch (map.Theme)
            {
                case DeepTheme.Angler: w[0] = 3.2f; break;
                case DeepTheme.Kraken: w[1] = 3.0f; break;
                case DeepTheme.Whale: w[3] = 2.6f; break;
                case DeepTheme.Mines: case DeepTheme.Sub: w[2] = 1.6f; w[3] = 1.1f; break;
                case DeepTheme.Smokers: w[4] = 1.8f; break;
                case DeepTheme.City: w[1] = 1.6f; w[2] = 1.2f; break;
                case DeepTheme.Ghost: w[0] = 1.6f; w[4] = 1.6f; break;
                case DeepTheme.Station: w[2] = 1.6f; w[3] = 1.4f; break;
                case DeepTheme.Abyss: w[0] = 1.6f; w[4] = 1.6f; break;
            }
            float total = 0f;
            foreach (float x in w)
            {
                total += x;
            }
            float roll = UnityEngine.Random.value * total;
            for (int i = 0; i < w.Length; i++)
            {
                roll -= w[i];
                if (roll <= 0f)
                {
                    return (BeastKind)i;
                }
            }
            // Reached only if float rounding leaves the roll above zero after the last weight.
            return BeastKind.Shark;
        }

        /// <summary>
        /// Giant spawns are always whales. The front flag, true 55% of the time, sets order -985
        /// instead of -980, parallax follow of 0.55 instead of 0.45, a smaller scale and a slower
        /// speed.
        /// </summary>
        private void SpawnBeast(Vector3 c, float wide, bool giant = false)
        {
            BeastKind kind = giant ? BeastKind.Whale : PickBeast();
            bool front = UnityEngine.Random.value < 0.55f;

            Sprite sprite;
            Vector2[] glowPts;
            Color[] glowCols;
            float scaleDefault;
            switch (kind)
            {
                case BeastKind.Angler:
                    sprite = AquaSprites.Angler;
                    glowPts = new[] { SeaLifeArt.AnglerLure, SeaLifeArt.AnglerEye };
                    glowCols = new[] { new Color(0.55f, 1f, 0.9f, 0.85f), new Color(0.9f, 1f, 0.7f, 0.5f) };
                    scaleDefault = front ? Rand(0.7f, 0.9f) : Rand(1.0f, 1.3f);
                    break;
                case BeastKind.Squid:
                    sprite = AquaSprites.Squid;
                    glowPts = new[] { SeaLifeArt.SquidEye };
                    glowCols = new[] { new Color(1f, 0.95f, 0.7f, 0.55f) };
                    scaleDefault = front ? Rand(0.8f, 1.0f) : Rand(1.1f, 1.4f);
                    break;
                case BeastKind.Whale:
                    sprite = AquaSprites.Whale;
                    glowPts = new[] { SeaLifeArt.WhaleEye };
                    glowCols = new[] { new Color(0.8f, 0.9f, 1f, 0.3f) };
                    front = true;   // always a deep one
                    scaleDefault = Rand(0.9f, 1.2f);
                    break;
                case BeastKind.Gulper:
                    sprite = AquaSprites.Gulper;
                    glowPts = new[] { SeaLifeArt.GulperEye, SeaLifeArt.GulperTip };
                    glowCols = new[] { new Color(0.9f, 1f, 0.8f, 0.45f), new Color(1f, 0.35f, 0.45f, 0.8f) };
                    scaleDefault = front ? Rand(0.8f, 1.0f) : Rand(1.1f, 1.4f);
                    break;
                default:
                    sprite = AquaSprites.Shark;
                    glowPts = new[] { SeaLifeArt.SharkEye };
                    glowCols = new[] { new Color(0.9f, 1f, 0.8f, 0.45f) };
                    scaleDefault = front ? Rand(0.8f, 1.0f) : Rand(1.1f, 1.5f);
                    break;
            }

            Beast b = new Beast
            {
                Kind = kind,
                Dir = UnityEngine.Random.value < 0.5f ? -1f : 1f,
                Follow = front ? 0.55f : 0.45f,
                Scale = scaleDefault,
                Phase = Rand(0f, 6.28f),
                Speed = (front ? Rand(1.2f, 2.2f) : Rand(2.0f, 3.4f)) * (kind == BeastKind.Whale ? 0.7f : 1f),
            };
            // Giants are 4.4–5.6 times larger, swim at 4–5.5 units per second, and follow the
            // camera at 0.7.
            if (giant)
            {
                b.Scale = scaleDefault = Rand(4.4f, 5.6f);
                b.Speed = Rand(4.0f, 5.5f);
                b.Follow = 0.7f;
            }

            // Body and glows share this root, so one scale, position and rotation moves the whole
            // beast.
            b.Root = new GameObject("MitarelMod_DeepBeast_" + kind).transform;
            b.Root.SetParent(transform, false);
            float d = Darkness;
            Color bodyCol = front ? new Color(0.02f * d, 0.055f * d, 0.09f * d, 0.85f) : new Color(0.008f, 0.025f * d, 0.045f * d, 0.9f);
            b.Body = Ren("BeastBody", sprite, front ? -985 : -980, bodyCol, b.Root, "background");
            b.Body.flipX = b.Dir < 0f;
            // Half is the scaled half-width. It keeps spawn and despawn fully off-screen whatever
            // the beast's size.
            b.Half = sprite.bounds.extents.x * scaleDefault;

            b.Glows = new SpriteRenderer[glowPts.Length];
            b.GlowBase = new float[glowPts.Length];
            for (int i = 0; i < glowPts.Length; i++)
            {
                SpriteRenderer g = Ren("BeastGlow", AquaSprites.Dot, front ? -984 : -979, glowCols[i], b.Root, "background");
                // Glow offsets are mirrored by Dir, so they stay on the same feature when the body
                // flips.
                g.transform.localPosition = new Vector3(glowPts[i].x * b.Dir, glowPts[i].y, 0f);
                // The angler's lure and the gulper's tip are the large lights at 1.1. Every other
                // glow is 0.45.
                bool major = (kind == BeastKind.Angler && i == 0) || (kind == BeastKind.Gulper && i == 1);
                g.transform.localScale = Vector3.one * (major ? 1.1f : 0.45f);
                b.Glows[i] = g;
                // Front beasts get 75% of each glow's colour alpha.
                b.GlowBase[i] = glowCols[i].a * (front ? 0.75f : 1f);
            }
            b.Root.localScale = Vector3.one * scaleDefault;

            // Starts off-screen on the side opposite its heading. With Dir 1, wide 80 and Half 5,
            // X is -49.
            b.X = -b.Dir * (wide * 0.5f + b.Half + 4f);
            // Ordinary beasts appear anywhere from y -11 to 30. Giants stay between 8 and 22.
            b.Y = giant ? Rand(8f, 22f) : Rand(-11f, 30f);
            beasts.Add(b);
        }

        /// <summary>Hides the deep life while the surface is held dry.</summary>
        private void HideBeasts()
        {
            // Only deactivates beast roots. While the surface is held, Beasts does not run, so
            // they neither move nor despawn.
            foreach (Beast b in beasts)
            {
                if (b.Root != null && b.Root.gameObject.activeSelf)
                {
                    b.Root.gameObject.SetActive(false);
                }
            }
            foreach (Jelly j in jellies)
            {
                if (j.Ren.enabled && j.Pos.y > (float)Shared.AquaWater.Surface)
                {
                    j.Ren.enabled = false;           // only the ones above the surface
                    j.Glow.enabled = false;
                }
            }
        }

        /// <summary>
        /// The giant timer fires every 48–85 seconds regardless of the cap. Ordinary spawns come
        /// every 7–15 seconds, but only below the cap.
        /// </summary>
        private void Beasts(Vector3 c, float wide, float dt, float t)
        {
            beastTimer -= dt;
            leviathanTimer -= dt;

            if (leviathanTimer <= 0f)
            {
                leviathanTimer = Rand(48f, 85f);
                SpawnBeast(c, wide, true);
                ModAudio.Play(DeepSounds.Monster, 0.62f, 0.62f);
                ModAudio.Play(DeepSounds.Whale, 0.4f, 0.5f);
            }

            // The cap is four beasts on Abyss and Angler floors and three elsewhere. Giants count
            // toward it.
            int cap = (map.Theme == DeepTheme.Abyss || map.Theme == DeepTheme.Angler) ? 4 : 3;
            if (beastTimer <= 0f)
            {
                beastTimer = Rand(7f, 15f);
                if (beasts.Count < cap)
                {
                    SpawnBeast(c, wide);
                }
            }

            // Iterates backwards, so RemoveAt does not skip the next beast.
            for (int i = beasts.Count - 1; i >= 0; i--)
            {
                Beast b = beasts[i];
                b.Age += dt;
                float sp = b.Speed;
                if (b.Kind == BeastKind.Squid)
                {
                    // slow drift with bursts of jet
                    sp *= 0.5f + 1.1f * Mathf.Max(0f, Mathf.Sin(b.Age * 1.3f + b.Phase));
                }
                b.X += b.Dir * sp * dt;
                float dy = b.Y + Mathf.Sin(b.Age * 0.3f + b.Phase) * 1.2f;

                // The world x adds a share of the camera x, so beasts drift with the view by their
                // Follow factor.
                Vector3 pos = new Vector3(c.x * b.Follow + b.X, dy, 0f);
                b.Root.position = pos;
                b.Root.rotation = Quaternion.Euler(0f, 0f, Mathf.Cos(b.Age * 0.3f + b.Phase) * 4f * b.Dir);
                if (b.Kind == BeastKind.Squid)
                {
                    b.Root.localScale = new Vector3(b.Scale * (1f + 0.05f * Mathf.Sin(b.Age * 1.3f + b.Phase)), b.Scale, 1f);
                }

                // Each beast fades in over its first three seconds, for both body and glows.
                float fade = Mathf.Clamp01(b.Age / 3f);
                for (int i2 = 0; i2 < b.Glows.Length; i2++)
                {
                    float flicker = 0.7f + 0.3f * Mathf.Sin(t * 2.3f + i2 * 1.7f + b.Phase);
                    if (i2 > 0 || b.Kind != BeastKind.Angler)
                    {
                        // The angler's lure is exempt. For every other glow the blackout lasts
                        // 0.15 seconds of each six-second cycle.
                        flicker *= Mathf.Repeat(b.Age + b.Phase, 6f) < 0.15f ? 0f : 1f;   // one little light that goes out now and then
                    }
                    Color col = b.Glows[i2].color;
                    col.a = b.GlowBase[i2] * flicker * fade;
                    b.Glows[i2].color = col;
                }

                Color bc = b.Body.color;
                bc.a = (b.Follow > 0.5f ? 0.85f : 0.9f) * fade;
                b.Body.color = bc;

                // The despawn margin is two units wider than the spawn margin, so a new beast is
                // never removed on its first frame. With the same numbers it leaves at X above 51.
                if (b.X * b.Dir > wide * 0.5f + b.Half + 6f)
                {
                    Destroy(b.Root.gameObject);
                    beasts.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// While idle, only the timer runs. When it expires, the serpent starts off-screen on a
        /// random side at a base height of 4–20 and plays a growl.
        /// </summary>
        private void Serpent(Vector3 c, float wide, float dt)
        {
            if (!serpActive)
            {
                serpTimer -= dt;
                if (serpTimer > 0f)
                {
                    return;
                }
                serpActive = true;
                serpDir = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                serpX = -serpDir * (wide * 0.5f + 6f);
                serpBaseY = Rand(4f, 20f);
                serpTime = 0f;

                if (serpRoot == null)
                {
                    serpRoot = new GameObject("MitarelMod_DeepSerpent").transform;
                    serpRoot.SetParent(transform, false);
                    Color col = new Color(0.006f, 0.02f, 0.034f, 0.86f);
                    for (int i = 0; i < 30; i++)
                    {
                        serpSegs.Add(Ren("SerpentSeg", AquaSprites.SerpentSegment, -981, col, serpRoot, "background"));
                    }
                    serpHead = Ren("SerpentHead", AquaSprites.SerpentHead, -980, col, serpRoot, "background");
                    serpEye = Ren("SerpentEye", AquaSprites.Dot, -979, new Color(1f, 0.4f, 0.2f, 0.7f), serpHead.transform, "background");
                    serpEye.transform.localScale = Vector3.one * 0.5f;
                }
                serpRoot.gameObject.SetActive(true);
                ModAudio.Play(DeepSounds.Monster, 0.55f, 0.85f);
            }

            serpTime += dt;
            serpX += serpDir * 4.2f * dt;

            // The serpent follows half of the camera's x.
            float cx = c.x * 0.5f;

            // The single curve shared by head and segments: a slow wave over x plus a small ripple
            // over time. Each part samples it at its own x, so the body trails along the head's
            // path.
            float HeadY(float x)
            {
                return serpBaseY + 2.6f * Mathf.Sin(x * 0.11f) + 0.5f * Mathf.Sin(serpTime * 1.1f + x * 0.3f);
            }

            float hx = serpX;
            float hy = HeadY(hx);
            // The slope comes from a central difference over ±0.1, and its arctangent becomes the
            // rotation. A slope of 1 gives 45°.
            float dyDx = (HeadY(hx + 0.1f) - HeadY(hx - 0.1f)) / 0.2f;
            serpHead.transform.position = new Vector3(cx + hx, hy, 0f);
            serpHead.flipX = serpDir < 0f;
            serpHead.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan(dyDx) * Mathf.Rad2Deg);
            serpEye.transform.localPosition = new Vector3(SeaLifeArt.SerpentEye.x * serpDir, SeaLifeArt.SerpentEye.y, 0f);
            serpEye.color = new Color(1f, 0.4f, 0.2f, 0.45f + 0.3f * Mathf.Sin(serpTime * 3f));

            for (int i = 0; i < serpSegs.Count; i++)
            {
                // Segment i sits 2.6 + 1.55i units behind the head. Its scale shrinks from 1.15 to
                // about 0.43 at the last of 30.
                float sx = hx - serpDir * (2.6f + i * 1.55f);
                float s = 1.15f - (float)i / serpSegs.Count * 0.75f;
                Component seg = serpSegs[i];
                seg.transform.position = new Vector3(cx + sx, HeadY(sx), 0f);
                seg.transform.localScale = Vector3.one * s;
                float dx2 = (HeadY(sx + 0.1f) - HeadY(sx - 0.1f)) / 0.2f;
                seg.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan(dx2) * Mathf.Rad2Deg);
            }

            // The tail is 49.1 units behind the head. The pass ends once the tail crosses wide/2 +
            // 4 on the far side, then the next delay is set: 22–38 seconds on Abyss, 55–90
            // elsewhere.
            float tailX = hx - serpDir * (2.6f + serpSegs.Count * 1.55f);
            if (tailX * serpDir > wide * 0.5f + 4f)
            {
                serpActive = false;
                serpRoot.gameObject.SetActive(false);
                serpTimer = map.Theme == DeepTheme.Abyss ? Rand(22f, 38f) : Rand(55f, 90f);
            }
        }

        private void EyesInTheDark(Vector3 c, float dt)
        {
            eyeTimer -= dt;
            if (eyeTimer <= 0f)
            {
                // Abyss and Angler floors get eyes every 8–16 seconds, other floors every 14–28.
                // Each pair has a 40% chance of a high-pitched growl.
                eyeTimer = (map.Theme == DeepTheme.Abyss || map.Theme == DeepTheme.Angler) ? Rand(8f, 16f) : Rand(14f, 28f);
                float scale = Rand(0.45f, 0.95f);
                Eyes e = new Eyes
                {
                    A = Ren("EyeA", AquaSprites.GlowEye, -983, new Color(0.85f, 1f, 0.6f, 0f), null, "background"),
                    B = Ren("EyeB", AquaSprites.GlowEye, -983, new Color(0.85f, 1f, 0.6f, 0f), null, "background"),
                    Pos = new Vector2(Rand(-42f, 42f), Rand(-6f, 28f)),
                    Max = Rand(4f, 6.5f),
                    BlinkAt = Rand(1.8f, 3.2f),
                    Scale = scale,
                };
                e.B.flipX = true;
                eyes.Add(e);

                if (UnityEngine.Random.value < 0.4f)
                {
                    ModAudio.Play(DeepSounds.Monster, 0.22f, Rand(1.2f, 1.6f));
                }
            }

            for (int i = eyes.Count - 1; i >= 0; i--)
            {
                Eyes e = eyes[i];
                e.Life += dt;
                // Alpha ramps up over 1.5 seconds and down over the last second, capped at 0.55.
                // With Max 5 and Life 4.5 it is 1 × 0.5 × 0.55 = 0.275.
                float born = Mathf.Clamp01(e.Life / 1.5f);
                float die = Mathf.Clamp01((e.Max - e.Life) / 1f);
                float alpha = born * die * 0.55f;
                // Within 0.12 seconds of BlinkAt, the eyes squash to 12% height.
                bool blink = Mathf.Abs(e.Life - e.BlinkAt) < 0.12f;

                // Eyes follow 60% of the camera's x and sit 1.5×Scale apart.
                Vector2 p = new Vector2(c.x * 0.6f + e.Pos.x, e.Pos.y);
                float dx = 0.75f * e.Scale;
                e.A.transform.position = p - new Vector2(dx, 0f);
                e.B.transform.position = p + new Vector2(dx, 0f);
                Vector3 s = new Vector3(e.Scale, e.Scale * (blink ? 0.12f : 1f), 1f);
                e.A.transform.localScale = s;
                e.B.transform.localScale = s;
                Color col = new Color(0.85f, 1f, 0.6f, alpha);
                e.A.color = col;
                e.B.color = col;

                // Both renderers are destroyed, not pooled, once the pair's life is over.
                if (e.Life >= e.Max)
                {
                    Destroy(e.A.gameObject);
                    Destroy(e.B.gameObject);
                    eyes.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// The eye opens over 2 seconds, holds for krakenHold, and closes over 1.3 seconds. It
        /// resets 0.1 seconds after closing and waits 16–28 seconds.
        /// </summary>
        private void Kraken(Vector3 c, float dt)
        {
            if (kraken == null)
            {
                return;
            }
            if (krakenT < 0f)
            {
                krakenTimer -= dt;
                if (krakenTimer > 0f)
                {
                    return;
                }
                krakenT = 0f;
                krakenHold = Rand(5f, 7.5f);
                ModAudio.Play(DeepSounds.Monster, 0.5f, 0.75f);
            }

            krakenT += dt;
            float grow = krakenT < 2f
                ? AquaArt.Smooth(0f, 2f, krakenT)
                : (krakenT < 2f + krakenHold ? 1f : 1f - AquaArt.Smooth(2f + krakenHold, 3.3f + krakenHold, krakenT));

            // the glare turns a little toward a living player
            float look = 0f;
            // The eye shifts toward the first living, placed player, 0.06 units per unit of
            // distance, clamped to ±2.5. A player 20 units right of the camera shifts it 1.2.
            System.Collections.Generic.List<Player> list = PlayerHandler.Get()?.PlayerList();
            if (list != null)
            {
                foreach (Player p in list)
                {
                    if (p != null && p.IsAlive && p.Position != Vec2.zero)
                    {
                        look = Mathf.Clamp(((float)p.Position.x - c.x) * 0.06f, -2.5f, 2.5f);
                        break;
                    }
                }
            }

            kraken.transform.position = new Vector3(c.x * 0.55f + krakenX + look, 17f + Mathf.Sin(Time.time * 0.4f) * 0.4f, 0f);
            // The y scale never drops below 0.03, so a closed eye is a thin slit. Alpha reaches
            // full at a third of the way open.
            kraken.transform.localScale = new Vector3(1.4f, 1.4f * Mathf.Max(0.03f, grow), 1f);
            kraken.color = new Color(0.72f, 0.58f, 0.52f, 0.62f * Mathf.Clamp01(grow * 3f));

            if (krakenT > 3.4f + krakenHold)
            {
                krakenT = -1f;
                krakenTimer = Rand(16f, 28f);
            }
        }

        // --------------------------------------------------------------- bits

        internal void Shard(Vector2 at, Vector2 vel, float size, Color col, bool bone)
        {
            // Uses one of three shard variants (the int Range excludes 3). Shards live 1.2–2.6
            // seconds, fall at 2.6, slow with drag 1.6, and spin up to 260° per second either way.
            Bit b = SpawnBit(AquaSprites.Shard(bone, UnityEngine.Random.Range(0, 3)), at, vel, size, UnityEngine.Random.Range(1.2f, 2.6f), col, 9, 2.6f, 0f, 1.6f);
            b.Spin = Rand(-260f, 260f);
            b.Ren.transform.rotation = Quaternion.Euler(0f, 0f, Rand(0f, 360f));
        }

        /// <summary>
        /// Takes a pooled renderer when one exists. Sprite, order, colour, position and scale are
        /// reset here, but rotation is not, which is why Ring and the explosion flash set identity
        /// rotation after spawning.
        /// </summary>
        private Bit SpawnBit(Sprite sprite, Vector2 pos, Vector2 vel, float size, float life, Color col, int order, float gravity = 0f, float grow = 0f, float drag = 0f)
        {
            SpriteRenderer r = bitPool.Count > 0 ? bitPool.Pop() : Ren("Bit", sprite, order, col, null, "background");
            r.gameObject.SetActive(true);
            r.sprite = sprite;
            r.sortingOrder = order;
            r.color = col;
            // Every bit starts with Fade on and Spin at zero. Callers set Spin afterwards if they
            // want rotation.
            Bit b = new Bit { Ren = r, Pos = pos, Vel = vel, Size = size, Max = life, Col = col, Gravity = gravity, Grow = grow, Drag = drag, Fade = true };
            r.transform.position = pos;
            r.transform.localScale = Vector3.one * size;
            bits.Add(b);
            return b;
        }

        /// <summary>
        /// Expired bits are deactivated and pushed to the pool. Positive Gravity pulls down and
        /// negative Gravity makes bits rise, as bubbles do.
        /// </summary>
        private void Bits(float dt)
        {
            for (int i = bits.Count - 1; i >= 0; i--)
            {
                Bit b = bits[i];
                b.Life += dt;
                if (b.Life >= b.Max)
                {
                    b.Ren.gameObject.SetActive(false);
                    bitPool.Push(b.Ren);
                    bits.RemoveAt(i);
                    continue;
                }
                b.Vel.y -= b.Gravity * dt;
                if (b.Drag > 0f)
                {
                    // Drag removes Drag×dt of the velocity each frame, floored at zero so a large
                    // step cannot reverse it.
                    b.Vel *= Mathf.Max(0f, 1f - b.Drag * dt);
                }
                b.Pos += b.Vel * dt;
                b.Size += b.Grow * dt;
                b.Ren.transform.position = b.Pos;
                b.Ren.transform.localScale = Vector3.one * b.Size;
                if (b.Spin != 0f)
                {
                    b.Ren.transform.Rotate(0f, 0f, b.Spin * dt);
                }
                float t = b.Life / b.Max;
                Color col = b.Col;
                // Alpha fades as 1 − t². Halfway through its life a bit keeps 75% of its colour
                // alpha.
                col.a *= b.Fade ? 1f - t * t : 1f;
                b.Ren.color = col;
            }
        }

        // --------------------------------------------------------------- smoke

        private void Smoke(float dt, float t)
        {
            if (map.Vents.Length == 0)
            {
                return;
            }

            for (int i = 0; i < ventGlows.Count && i < map.Vents.Length; i++)
            {
                Vector2 baseAt;
                // VisualBase reports whether vent i is open and where its base is drawn. A closed
                // vent's glow is hidden.
                bool open = AquaVents.VisualBase(i, out baseAt);
                ventGlows[i].enabled = open;
                ventGlows[i].transform.position = (Vector3)baseAt + new Vector3(0f, 0.1f, 0f);
                ventGlows[i].transform.localScale = Vector3.one * (4.2f + 0.5f * Mathf.Sin(t * 3f + i));
                ventGlows[i].color = new Color(1f, 0.45f, 0.15f, 0.2f + 0.08f * Mathf.Sin(t * 5f + i * 2f));
            }

            smokeTimer -= dt;
            if (smokeTimer > 0f)
            {
                return;
            }
            // Each open vent emits one smoke puff every 0.11 seconds, plus an ember 25% of the
            // time.
            smokeTimer = 0.11f;

            for (int i = 0; i < map.Vents.Length; i++)
            {
                AquaVent v = map.Vents[i];
                // Smoke leaves the vent's visual base and lives as long as its column is tall.
                Vector2 ventAt;
                if (!AquaVents.VisualBase(i, out ventAt))
                {
                    continue;
                }
                // A NaN Top stands for 30 − Bottom. The puff's life is the column height over 4.2,
                // clamped to 2–6 seconds, times 0.85–1.1. Top 20 and Bottom -10 give 7.1, clamped
                // to 6.
                float top = float.IsNaN(v.Top) ? 30f - v.Bottom : v.Top - v.Bottom;
                float height = Mathf.Clamp(top / 4.2f, 2f, 6f) * Rand(0.85f, 1.1f);

                SpawnBit(AquaSprites.Puff(UnityEngine.Random.Range(0, 3)),
                         new Vector2(ventAt.x + Rand(-0.4f, 0.4f) * v.HalfWidth, ventAt.y + 0.3f),
                         new Vector2(Rand(-0.35f, 0.35f), Rand(3.6f, 5.2f)), Rand(1.1f, 1.6f), height,
                         new Color(0.06f, 0.045f, 0.045f, 0.62f), 6, 0f, 0.85f, 0.15f)
                    .Ren.transform.rotation = Quaternion.Euler(0f, 0f, Rand(0f, 360f));

                if (UnityEngine.Random.value < 0.25f)
                {
                    SpawnBit(AquaSprites.Dot, new Vector2(ventAt.x + Rand(-0.5f, 0.5f), ventAt.y + 0.4f),
                             new Vector2(Rand(-0.6f, 0.6f), Rand(4f, 7f)), Rand(0.12f, 0.2f), Rand(0.8f, 1.6f),
                             new Color(1f, 0.55f, 0.2f, 0.9f), 7, 0f, 0f, 0f);
                }
            }
        }

        // --------------------------------------------------------------- mines

        private float NearestPlayer(Vector2 at)
        {
            // Returns 1e9 when there is no player, and skips dead players and players at the zero
            // position.
            float best = 1e9f;
            System.Collections.Generic.List<Player> list = PlayerHandler.Get()?.PlayerList();
            if (list == null)
            {
                return best;
            }
            foreach (Player p in list)
            {
                if (p != null && p.IsAlive && p.Position != Vec2.zero)
                {
                    best = Mathf.Min(best, ((Vector2)p.Position - at).magnitude);
                }
            }
            return best;
        }

        /// <summary>Keeps a look for every mine the simulation has, and drops the look of one it has removed.</summary>
        private void SyncMines()
        {
            // A look is removed only after the sim marks the mine removed and no eat animation is
            // running. The lamp and halo are children of the body, so they go with it.
            for (int i = mines.Count - 1; i >= 0; i--)
            {
                MineLook m = mines[i];
                if (m.Sim.Removed && m.EatT < 0f)     // an eaten mine finishes its animation first
                {
                    if (m.Body != null)
                    {
                        Destroy(m.Body.gameObject);
                    }
                    if (m.Chain != null)
                    {
                        Destroy(m.Chain.gameObject);
                    }
                    if (m.Sinker != null)
                    {
                        Destroy(m.Sinker.gameObject);
                    }
                    mineKnown.Remove(m.Sim);
                    mines.RemoveAt(i);
                }
            }
            // Any sim mine not yet in mineKnown gets a new look. Removal takes its sim mine out of
            // the set as well.
            foreach (DeepSim.Mine m in DeepSim.Mines)
            {
                if (mineKnown.Add(m))
                {
                    mines.Add(NewMine(m));
                }
            }
        }

        /// <summary>
        /// A bubble sprite that scales at the grow rate. Negative grow shrinks it into an inward
        /// pulse. Rotation is reset because the renderer may come from the pool.
        /// </summary>
        private void Ring(Vector2 at, float size, Color col, float grow, float life)
        {
            Bit b = SpawnBit(AquaSprites.Bubble, at, Vector2.zero, size, life, col, 9, 0f, grow, 0f);
            b.Ren.transform.rotation = Quaternion.identity;
        }

        /// <summary>
        /// Bubbles burst outward from around the point with an extra 1.5 upward push. Gravity -4
        /// makes them rise, and drag 2.2 slows them.
        /// </summary>
        private void Bubbles(Vector2 at, int n, float scale)
        {
            for (int i = 0; i < n; i++)
            {
                float a = Rand(0f, 6.28f);
                float sp = Rand(1.5f, 4f);
                SpawnBit(AquaSprites.Bubble, at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Rand(0.3f, 1f) * scale,
                         new Vector2(Mathf.Cos(a) * sp, Mathf.Sin(a) * sp + 1.5f), Rand(0.18f, 0.4f), Rand(0.8f, 1.6f),
                         new Color(1f, 1f, 1f, 0.75f), 9, -4f, 0.05f, 2.2f);
            }
        }

        /// <summary>A mine that was eaten is pulled toward the eater, spinning and shrinking, then hidden.</summary>
        private void EatAnim(MineLook m, float dt)
        {
            // The animation takes 0.5 seconds. k runs linearly, while ease = k² makes the pull,
            // shrink and colour change speed up toward the end.
            m.EatT += dt;
            float k = Mathf.Clamp01(m.EatT / 0.5f);
            float ease = k * k;                 // it speeds up as it is taken

            // The spin rate climbs from 90 to 900° per second over the animation.
            m.EatSpin += dt * Mathf.Lerp(90f, 900f, k);
            m.Body.enabled = true;
            m.Chain.enabled = false;
            m.Lamp.color = m.Halo.color = Color.clear;

            Vector2 at = Vector2.Lerp(m.EatFrom, m.EatTo, ease);
            // A sideways offset that is zero at both ends and peaks at a quarter of the travel
            // distance halfway, so the mine follows an arc.
            Vector2 side = Vector2.Perpendicular(m.EatTo - m.EatFrom) * Mathf.Sin(k * Mathf.PI) * 0.25f;
            m.Body.transform.position = at + side;
            m.Body.transform.rotation = Quaternion.Euler(0f, 0f, m.EatSpin);
            m.Body.transform.localScale = Vector3.one * Mathf.Max(0.01f, (1f - ease) * (float)m.Sim.Scale);
            m.Body.color = Color.Lerp(Color.white, new Color(0.35f, 0.15f, 0.5f, 0.4f), ease);

            // When finished, EatT goes back to -1 and the body is hidden. SyncMines can then
            // destroy a removed mine.
            if (k >= 1f)
            {
                m.EatT = -1f;
                m.Body.enabled = false;
                m.Body.color = Color.white;
            }
        }

        private void MinesUpdate(float dt, float t)
        {
            // Syncing first makes sure new mines have looks and finished removed ones are gone
            // before drawing.
            SyncMines();
            foreach (MineLook look in mines)
            {
                DeepSim.Mine m = look.Sim;
                Vector2 at = (Vector2)m.At;
                float x = (float)m.Pos.x;
                float anchorY = (float)m.AnchorY;
                float scale = (float)m.Scale;

                // One-shot drawings first: the sim counts occurrences.
                if (m.Booms > look.Booms)
                {
                    // Copying the sim's count after a greater-than test means a jump of several
                    // counts in one frame plays one effect.
                    look.Booms = m.Booms;
                    MineBoom(at, scale);
                }
                if (m.Eats > look.Eats)
                {
                    look.Eats = m.Eats;
                    look.EatT = 0f;
                    // The pull starts from the body's currently drawn position and rotation, so
                    // there is no jump.
                    look.EatSpin = look.Body.transform.eulerAngles.z;
                    look.EatFrom = look.Body.transform.position;
                    look.EatTo = (Vector2)m.EatAt;
                    Bubbles(look.EatFrom, 8, scale);
                }
                if (m.Clones > look.Clones)
                {
                    look.Clones = m.Clones;
                    Ring(look.Body.transform.position, scale * 1.3f, new Color(0.7f, 1f, 0.85f, 0.7f), 12f, 0.4f);
                    SpawnBit(AquaSprites.Dot, look.Body.transform.position, Vector2.zero, 5f * scale, 0.3f,
                             new Color(0.6f, 1f, 0.8f, 0.35f), 9, 0f, 10f, 0f);
                }
                if (m.Rescales > look.Rescales)
                {
                    look.Rescales = m.Rescales;
                    // A growing mine gets a small expanding ring. A shrinking mine gets a large
                    // ring contracting inward.
                    bool hop = m.ScaleTo >= m.Scale;
                    Ring(look.Body.transform.position, hop ? scale * 1.2f : scale * 3f + 1f,
                         new Color(1f, 0.9f, 0.55f, 0.6f), hop ? 8f : -6f, 0.35f);
                }
                if (m.Phases > look.Phases)
                {
                    look.Phases = m.Phases;
                    Ring(look.Body.transform.position, scale * 1.4f, new Color(0.75f, 0.55f, 1f, 0.7f), 9f, 0.4f);
                    SpawnBit(AquaSprites.Dot, look.Body.transform.position, Vector2.zero, 4f * scale, 0.35f,
                             new Color(0.7f, 0.5f, 1f, 0.35f), 9, 0f, 8f, 0f);
                }

                // While the eat animation runs, it replaces all normal drawing for that mine.
                if (look.EatT >= 0f)
                {
                    EatAnim(look, dt);
                    continue;
                }

                bool phased = m.State == DeepSim.MineState.Phased;
                if (look.WasPhased && !phased)
                {
                    // Leaving the phased state shows a contracting violet ring.
                    Ring(at, scale * 2.4f + 1.6f, new Color(0.75f, 0.55f, 1f, 0.6f), -5f, 0.3f);
                }
                look.WasPhased = phased;

                bool gone = m.State == DeepSim.MineState.Gone;
                // A gone mine hides its body and chain and turns its lights off.
                look.Body.enabled = look.Chain.enabled = !gone;
                if (gone)
                {
                    look.Lamp.color = look.Halo.color = Color.clear;
                    continue;
                }

                // A phased mine flickers quickly between alpha 0.04 and 0.28.
                look.Body.color = phased ? new Color(0.7f, 0.85f, 1f, 0.16f + 0.12f * Mathf.Sin(t * 23f + look.Phase)) : Color.white;
                look.Chain.color = phased ? new Color(1f, 1f, 1f, 0.4f) : Color.white;

                // It comes up from its anchor while rising, and drifts
                float rise = m.State == DeepSim.MineState.Rising ? 1f - Mathf.Clamp01((float)m.T / (float)DeepTuning.MineRise) : 1f;
                rise = 1f - (1f - rise) * (1f - rise);
                // The mine, its chain and its anchor move with the arrival offset as one.
                float arr = AquaArrival.VisualOffset();
                at.y += arr;
                anchorY += arr;
                // The anchor end sits 1.2 units from anchorY toward the mine's side, above the
                // anchor when the mine is above it.
                Vector2 anchor = new Vector2(x, anchorY + (anchorY < at.y ? 1.2f : -1.2f));
                Vector2 body = Vector2.Lerp(anchor, at, rise);
                body += new Vector2(Mathf.Sin(t * 0.5f + look.Phase) * 0.06f, Mathf.Sin(t * 0.85f + look.Phase) * 0.13f);

                look.Body.transform.position = body;
                look.Body.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 0.6f + look.Phase) * 3.5f);
                // The body scales from 60% at the anchor to full size.
                look.Body.transform.localScale = Vector3.one * Mathf.Lerp(0.6f, 1f, rise) * scale;

                Vector2 pulling = new Vector2(x, anchorY);
                Vector2 diff = body - pulling;
                // The chain runs from the anchor toward the body and is shortened by 1.05×scale so
                // it ends at the mine's edge. It is hidden on free mines and when shorter than
                // 0.2.
                float len = Mathf.Max(0f, diff.magnitude - 1.05f * scale);
                Vector2 dir = diff.sqrMagnitude > 0.0001f ? diff.normalized : Vector2.up;
                look.Chain.enabled = !m.Free && len > 0.2f;
                look.Chain.transform.position = pulling + dir * len * 0.5f;
                // The chain sprite's up axis is turned along the direction to the mine, hence the
                // -90°, with a slight sway.
                look.Chain.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f + Mathf.Sin(t * 0.5f + look.Phase) * 0.6f);
                look.Chain.size = new Vector2(0.5f, Mathf.Max(0.1f, len));

                // the blink runs faster as a player gets close
                bool sticky = m.Live && (!m.Free || m.ArmIn <= Fix.Zero);
                bool fuse = m.State == DeepSim.MineState.Fuse || (m.Free && m.Live && m.Life < DeepTuning.FreeWarn);
                float near = NearestPlayer(at);
                // A lit fuse blinks every 0.08 seconds. Within 7 units, the period shrinks from 1
                // second at 7 units to 0.22 at 1.8 units or closer. Otherwise it is 1.5 seconds.
                // At 4.4 units the period is 0.61 seconds, with the lamp on for the first 35% of
                // each cycle.
                float period = fuse ? 0.08f : (near < 7f ? Mathf.Lerp(0.22f, 1f, Mathf.Clamp01((near - 1.8f) / 5.2f)) : 1.5f);
                look.BlinkClock += dt / period;
                bool on = sticky && Mathf.Repeat(look.BlinkClock, 1f) < 0.35f;

                // a beep each time the lamp comes on, only when a player is near or the fuse is lit
                if (on && !look.LampOn && sticky && (near < 7f || fuse))
                {
                    // Fuse beeps are louder (0.35) and higher. Proximity beeps go from 0.12 volume
                    // at 7 units up to 0.27 at 2 units or closer; at 4.4 units the volume is about
                    // 0.2.
                    ModAudio.Play(DeepSounds.Beep, fuse ? 0.35f : 0.12f + 0.15f * Mathf.Clamp01((7f - near) / 5f), fuse ? 1.3f : 1f);
                }
                look.LampOn = on;
                look.Lamp.color = new Color(1f, 0.25f, 0.18f, on ? 1f : (sticky ? 0.18f : 0f));
                look.Halo.color = new Color(1f, 0.15f, 0.1f, on ? 0.35f : 0f);
            }
        }

        // --------------------------------------------------------------- sand

        /// <summary>The pits: digging bursts, the dug pit in the sand field, and the hole drawn while a chunk is gone.</summary>
        private void ChunkPit(ChunkLook c, DeepSim.Chunk s, float x0, float top)
        {
            // Each increase in digs plays a sand burst and a step sound. Any change updates the
            // shared sand field's pit for this chunk: id 100000 plus the chunk index, width 2.1,
            // depth 0.42 per dig.
            if (s.Digs != c.Digs)
            {
                if (s.Digs > c.Digs)
                {
                    float px = (float)s.DigX;
                    AquaParticles.Instance?.SandBurst(new Vector2(px, top), Vector2.up, 1.1f, AquaGroundFx.Debris(AquaStyle.DeepSand), top - 0.05f, default);
                    ModAudio.Play(DeepSounds.SandStep, 0.5f, 0.7f);
                }
                c.Digs = s.Digs;
                SandField.Instance?.SetPit(100000 + s.Index, (float)s.DigX, 2.1f, 0.42f * s.Digs);
            }

            bool gone = s.State == DeepSim.SandState.Gone;
            // When the chunk is gone, its dug pit is cleared so the field does not keep the dent.
            if (gone && c.Digs != 0)
            {
                c.Digs = 0;
                SandField.Instance?.SetPit(100000 + s.Index, 0f, 1f, 0f);
            }

            // While it is cracking with nothing dug, the pit is cleared.
            if (s.State == DeepSim.SandState.Cracking && s.Digs == 0)
            {
                SandField.Instance?.SetPit(100000 + s.Index, 0f, 1f, 0f);
            }

            // The hole backdrop is built the first time the chunk is gone. It is a bluish copy of
            // the chunk's sprite, 1.1 below home and 4% wider, and is shown only while the chunk
            // stays gone.
            if (c.Pit == null)
            {
                if (!gone)
                {
                    return;
                }
                SpriteRenderer body = s.Go.GetComponent<SpriteRenderer>();
                if (body == null || body.sprite == null)
                {
                    return;
                }
                c.Pit = Ren("PitBack", body.sprite, 2, new Color(0.24f, 0.4f, 0.5f, 1f), null, "background");
                c.Pit.transform.position = new Vector3(x0, (float)s.Home.y - 1.1f, 0f);
                c.Pit.transform.localScale = new Vector3(1.04f, 1f, 1f);
            }
            c.Pit.enabled = gone;
        }

        private void MineBoom(Vector2 at, float scale = 1f)
        {
            // The flash radius is 26 times the scale clamped to 0.6–1.6, so scale 2 gives 41.6.
            // The game's own explosion sound plays alongside the deep boom.
            DeepDark.Instance?.AddFlash(at, 26f * Mathf.Clamp(scale, 0.6f, 1.6f), 1.2f);
            AudioManager.Get()?.Play("explosion");
            ModAudio.Play(DeepSounds.Boom, 0.6f, Rand(0.9f, 1.05f));

            // 26 rising bubbles and 12 heavy dark fragments, then an expanding shock ring and a
            // warm glow.
            for (int i = 0; i < 26; i++)
            {
                float a = Rand(0f, 6.28f);
                float sp = Rand(3f, 11f);
                SpawnBit(AquaSprites.Bubble, at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Rand(0.2f, 1f),
                         new Vector2(Mathf.Cos(a) * sp, Mathf.Sin(a) * sp + 2f), Rand(0.3f, 0.75f), Rand(1.5f, 3f),
                         new Color(1f, 1f, 1f, 0.85f), 9, -6f, 0.1f, 2.2f);
            }
            for (int i = 0; i < 12; i++)
            {
                float a = Rand(0f, 6.28f);
                float sp = Rand(6f, 15f);
                SpawnBit(AquaSprites.Dot, at, new Vector2(Mathf.Cos(a) * sp, Mathf.Sin(a) * sp), Rand(0.25f, 0.45f), Rand(0.8f, 1.6f),
                         new Color(0.12f, 0.1f, 0.1f, 1f), 9, 9f, 0f, 1.5f);
            }
            // a quick shock ring and flash
            Bit flash = SpawnBit(AquaSprites.Bubble, at, Vector2.zero, 1.5f, 0.55f, new Color(0.8f, 0.95f, 1f, 0.7f), 9, 0f, 16f, 0f);
            flash.Ren.transform.rotation = Quaternion.identity;
            SpawnBit(AquaSprites.Dot, at, Vector2.zero, 7f, 0.35f, new Color(1f, 0.75f, 0.4f, 0.35f), 9, 0f, 10f, 0f);
        }

        private void ChunksUpdate(float dt)
        {
            foreach (ChunkLook look in chunks)
            {
                DeepSim.Chunk c = look.Sim;
                // Chunks whose platform is missing or destroyed are skipped entirely.
                if (c.Platform == null || c.Platform.IsDestroyed)
                {
                    continue;
                }

                float x0 = (float)c.Home.x;
                float top = (float)c.Top;
                // Effects spread a quarter unit past the chunk's half-width.
                float half = (float)c.HalfWidth + 0.25f;

                ChunkPit(look, c, x0, top);

                // A new crack resets the overlay to alpha 0.05 and throws up ten dust puffs.
                if (c.Cracks > look.Cracks0)
                {
                    look.Cracks0 = c.Cracks;
                    look.CrackAlpha = 0.05f;
                    ModAudio.Play(DeepSounds.Crack, 0.55f, Rand(0.9f, 1.1f));
                    AudioManager.Get()?.Play("rockBounce");
                    for (int i = 0; i < 10; i++)
                    {
                        Dust(new Vector2(x0 + Rand(-half, half), top + 0.1f), 0.7f);
                    }
                }
                if (c.State == DeepSim.SandState.Cracking)
                {
                    // Alpha climbs to 0.92 over about CrackTime seconds. The 0.1 floor keeps the
                    // division safe.
                    look.CrackAlpha = Mathf.MoveTowards(look.CrackAlpha, 0.92f, dt / Mathf.Max(0.1f, (float)DeepTuning.CrackTime));
                    // dust falls through them all the while, which is the picture of the delay
                    if (UnityEngine.Random.value < dt * 14f)
                    {
                        SpawnBit(AquaSprites.Dot, new Vector2(x0 + Rand(-half, half), top + 0.05f), new Vector2(Rand(-0.8f, 0.8f), Rand(1f, 2.5f)), Rand(0.08f, 0.14f),
                                 0.6f, SandDust, 7, 9f, 0f, 0f);
                    }
                }
                else if (c.State == DeepSim.SandState.Solid)
                {
                    // Once the chunk is solid again, the cracks disappear immediately.
                    look.CrackAlpha = 0f;
                }
                if (look.Cracks != null)
                {
                    look.Cracks.color = new Color(0.1f, 0.08f, 0.06f, look.CrackAlpha);
                }

                if (c.Collapses > look.Collapses)
                {
                    look.Collapses = c.Collapses;
                    Collapse(look, x0, half);
                }
                if (c.Refills > look.Refills)
                {
                    look.Refills = c.Refills;
                    StartRise(look);
                }
                // For 1.3 seconds after a collapse, sand pours off the edges at 18 grains per
                // second.
                if (look.PourT > 0f)
                {
                    look.PourT -= dt;
                    Pour(x0, half, top, 18f, dt);
                }

                // a hole close to filling trickles sand
                float toFill = DeepSim.RefillIn(c);
                if (toFill >= 0f && toFill < 1.3f)
                {
                    Pour(x0, half, top, 10f, dt);
                }

                // The abyss leaks down from its two end slabs
                if (map.Theme == DeepTheme.Abyss)
                {
                    // Only the first and last chunk in the list leak, each outward on its own
                    // side.
                    if (look == chunks[0] || look == chunks[chunks.Count - 1])
                    {
                        if (UnityEngine.Random.value < dt * 9f)
                        {
                            float side = look == chunks[0] ? -1f : 1f;
                            SpawnBit(AquaSprites.Dot, new Vector2(x0 + side * (half + 0.05f), top - Rand(0f, 0.2f)),
                                     new Vector2(side * Rand(0.2f, 1.1f), Rand(-0.5f, 0.2f)), Rand(0.08f, 0.15f), Rand(1f, 1.8f), SandDust, 2, 8f, 0f, 0f);
                        }
                    }
                }

                // RiseT is -1 when idle. StartRise sets it to zero to begin the refill animation.
                if (look.RiseT >= 0f)
                {
                    Rise(look, dt);
                }
            }
        }

        private void Dust(Vector2 at, float strength)
        {
            // Puff size and speed scale with strength. Puffs grow 0.9 per second, slow with drag
            // 0.8, and start at 40% alpha.
            SpawnBit(AquaSprites.Puff(UnityEngine.Random.Range(0, 3)), at,
                     new Vector2(Rand(-0.8f, 0.8f), Rand(0.6f, 1.8f)) * strength, Rand(1f, 1.8f) * strength, Rand(1.4f, 2.4f),
                     new Color(SandDust.r, SandDust.g, SandDust.b, 0.4f), 7, 0f, 0.9f, 0.8f)
                .Ren.transform.rotation = Quaternion.Euler(0f, 0f, Rand(0f, 360f));
        }

        private void Pour(float x0, float half, float top, float rate, float dt)
        {
            // Adding a random value before flooring makes the average count rate×dt per frame. At
            // rate 18 and dt 0.02, one grain has a 36% chance.
            int n = Mathf.FloorToInt(rate * dt + UnityEngine.Random.value);
            for (int i = 0; i < n; i++)
            {
                float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                // Grains start at the chunk's edge, up to 0.25 inside it, with horizontal speed
                // aimed back toward its centre and gravity 14.
                Vector2 at = new Vector2(x0 + side * (half + 0.05f) - side * Rand(0f, 0.25f), top - Rand(0f, 0.3f));
                SpawnBit(AquaSprites.Dot, at, new Vector2(-side * Rand(0.2f, 1.2f), Rand(-0.5f, 0.3f)), Rand(0.08f, 0.15f),
                         Rand(0.7f, 1.1f), SandDust, 2, 14f, 0f, 0f);
            }
        }

        private void Collapse(ChunkLook look, float x0, float half)
        {
            ModAudio.Play(DeepSounds.Collapse, 0.75f, Rand(0.9f, 1.05f));

            // the sheet of sand falls away
            SpriteRenderer body = look.Sim.Go.GetComponent<SpriteRenderer>();
            if (body != null && body.sprite != null)
            {
                // A copy of the chunk's sprite falls from its home position, starting at 1 unit
                // per second downward.
                Faller f = new Faller { Ren = Ren("FallingSand", body.sprite, 2, Color.white, null, "background"), Pos = (Vector2)look.Sim.Home, Vy = -1f };
                fallers.Add(f);
            }
            for (int i = 0; i < 16; i++)
            {
                Dust(new Vector2(x0 + Rand(-half, half), (float)look.Sim.Top - Rand(0f, 1.2f)), 1.1f);
            }
            for (int i = 0; i < 30; i++)
            {
                SpawnBit(AquaSprites.Dot, new Vector2(x0 + Rand(-half, half), (float)look.Sim.Top - Rand(0f, 0.5f)),
                         new Vector2(Rand(-2f, 2f), Rand(-1f, 3f)), Rand(0.1f, 0.2f), Rand(0.8f, 1.4f), SandDust, 7, 16f, 0f, 0f);
            }
            look.PourT = 1.3f;
        }

        private void Fallers(float dt)
        {
            for (int i = fallers.Count - 1; i >= 0; i--)
            {
                Faller f = fallers[i];
                f.Life += dt;
                // Sheets fall under gravity 24 for 1.3 seconds, fading out and greying from white
                // to 0.55. Halfway they are at 0.78 grey and alpha 0.5.
                f.Vy -= 24f * dt;
                f.Pos.y += f.Vy * dt;
                f.Ren.transform.position = f.Pos;
                float t = 1f - Mathf.Clamp01(f.Life / 1.3f);
                f.Ren.color = new Color(0.55f + 0.45f * t, 0.55f + 0.45f * t, 0.55f + 0.45f * t, t);
                if (f.Life > 1.3f)
                {
                    Destroy(f.Ren.gameObject);
                    fallers.RemoveAt(i);
                }
            }
        }

        private void StartRise(ChunkLook look)
        {
            SpriteRenderer body = look.Sim.Go.GetComponent<SpriteRenderer>();
            if (body == null || body.sprite == null)
            {
                return;
            }
            // Everything under the chunk except the cracks is hidden, along with its sand skin,
            // while a reused riser sprite rises into place.
            foreach (SpriteRenderer r in look.Renderers)
            {
                if (r != null && r != look.Cracks)
                {
                    r.enabled = false;
                }
            }
            SandField.Instance?.ShowSkin(look.Sim, false);
            if (look.Riser == null)
            {
                look.Riser = Ren("RisingSand", body.sprite, 2, Color.white, null, "background");
            }
            look.Riser.gameObject.SetActive(true);
            look.RiseT = 0f;
            ModAudio.Play(DeepSounds.Collapse, 0.35f, 1.45f);
        }

        private void Rise(ChunkLook look, float dt)
        {
            look.RiseT += dt;
            // The riser eases up from 3 units below home over 0.45 seconds. At k 0.5 it is 0.75
            // units below.
            float k = Mathf.Clamp01(look.RiseT / 0.45f);
            float ease = 1f - (1f - k) * (1f - k);
            Vector2 up = (Vector2)look.Sim.Home;
            look.Riser.transform.position = up + new Vector2(0f, -3f * (1f - ease));

            if (k >= 1f)
            {
                look.RiseT = -1f;
                look.Riser.gameObject.SetActive(false);
                // At the end every renderer under the chunk is re-enabled, the skin returns, and
                // six dust puffs settle on top.
                foreach (SpriteRenderer r in look.Renderers)
                {
                    if (r != null)
                    {
                        r.enabled = true;
                    }
                }
                SandField.Instance?.ShowSkin(look.Sim, true);
                float half = (float)look.Sim.HalfWidth;
                for (int i = 0; i < 6; i++)
                {
                    Dust(new Vector2(up.x + Rand(-half, half), (float)look.Sim.Top + 0.1f), 0.6f);
                }
            }
        }

        // ------------------------------------------------------- own-state looks

        private void PlayerGlows()
        {
            System.Collections.Generic.List<Player> list = PlayerHandler.Get()?.PlayerList();
            if (list == null)
            {
                return;
            }
            // All glows are hidden first, then re-shown for each living, placed player, so glows
            // for absent players stay hidden.
            foreach (KeyValuePair<int, SpriteRenderer> kv in playerGlow)
            {
                if (kv.Value != null)
                {
                    kv.Value.enabled = false;
                }
            }
            foreach (Player p in list)
            {
                if (p == null || !p.IsAlive || p.Position == Vec2.zero)
                {
                    continue;
                }
                SpriteRenderer glow;
                if (!playerGlow.TryGetValue(p.Id, out glow) || glow == null)
                {
                    glow = Ren("PlayerGlow", AquaSprites.Dot, 9, new Color(0.55f, 0.85f, 1f, 0.09f), null, "background");
                    glow.transform.localScale = Vector3.one * 7f;
                    playerGlow[p.Id] = glow;
                }
                glow.enabled = true;
                glow.transform.position = (Vector2)p.Position;
            }
        }

        private void Wisps(float dt, float t)
        {
            foreach (Wisp w in wisps)
            {
                // a slow path instead of a straight line, and never far from the fight
                float dx = AquaArt.Noise(t * 0.25f + w.Phase, 0.5f, 7) - 0.5f;
                float dy = AquaArt.Noise(0.5f, t * 0.25f + w.Phase, 9) - 0.5f;
                w.Pos += new Vector2(dx, dy) * 6f * dt;
                w.Pos.x = Mathf.Clamp(w.Pos.x, -30f, 30f);
                w.Pos.y = Mathf.Clamp(w.Pos.y, -14f, 16f);

                // Each trail point eases toward the one ahead of it at rate 8 per second, giving a
                // chain of growing lag behind the wisp.
                for (int i = w.Past.Length - 1; i > 0; i--)
                {
                    w.Past[i] = Vector2.Lerp(w.Past[i], w.Past[i - 1], dt * 8f);
                }
                w.Past[0] = Vector2.Lerp(w.Past[0], w.Pos, dt * 8f);

                w.Ren.transform.position = w.Pos;
                w.Halo.transform.position = w.Pos;
                float flick = 0.6f + 0.4f * Mathf.Sin(t * 3f + w.Phase);
                w.Ren.color = new Color(0.75f, 1f, 0.8f, 0.7f * flick);
                for (int i = 0; i < w.Trail.Length; i++)
                {
                    w.Trail[i].transform.position = w.Past[i];
                    // Trail dots shrink along the tail: 0.7, 0.58, 0.46 and 0.34.
                    w.Trail[i].transform.localScale = Vector3.one * (0.7f - i * 0.12f);
                }
            }
        }

        private void Lights(float t)
        {
            foreach (Beacon b in beacons)
            {
                if (b.Ren == null)
                {
                    continue;
                }
                // k is the position in the beacon's cycle. Colours with alpha 0.5 or more flash
                // full for the first 18% of it and sit at 0.12 otherwise. Dimmer ones pulse
                // smoothly around their own alpha.
                float k = Mathf.Repeat(t / b.Period + b.Phase, 1f);
                // Dim lights pulse softly; bright ones flash for a beat.
                float a = b.Col.a < 0.5f
                    ? b.Col.a * (0.5f + 0.5f * Mathf.Sin(t * 1.3f + b.Phase * 3f))
                    : (k < 0.18f ? 1f : 0.12f);
                b.Ren.color = new Color(b.Col.r, b.Col.g, b.Col.b, a);
            }
            Sparks();
        }

        private void Sparks()
        {
            if (sparkHosts.Count == 0)
            {
                return;
            }
            // Counts down with Time.deltaTime directly rather than the capped dt passed to other
            // updates.
            sparkTimer -= Time.deltaTime;
            if (sparkTimer > 0f)
            {
                return;
            }
            sparkTimer = Rand(2.5f, 7f);

            // Every 2.5–7 seconds a random host sheds 4–8 sparks (the int Range excludes 9),
            // 0.6–1.4 units below its centre, with a small flash and fizz.
            Transform host = sparkHosts[UnityEngine.Random.Range(0, sparkHosts.Count)];
            if (host == null)
            {
                return;
            }
            Vector2 at = (Vector2)host.position + new Vector2(Rand(-3f, 3f), Rand(-1.4f, -0.6f));
            int n = UnityEngine.Random.Range(4, 9);
            for (int i = 0; i < n; i++)
            {
                SpawnBit(AquaSprites.Dot, at, new Vector2(Rand(-3f, 3f), Rand(-5f, 2f)), Rand(0.08f, 0.14f), Rand(0.25f, 0.55f),
                         new Color(1f, 0.84f, 0.5f, 1f), 9, 9f, 0f, 0f);
            }
            DeepDark.Instance?.AddFlash(at, 6f, 0.2f);
            ModAudio.Play(DeepSounds.Fizz, 0.1f, Rand(1.6f, 2.2f));
        }

        // --------------------------------------------------------------- sound

        private void Sounds(float dt)
        {
            soundTimer -= dt;
            if (soundTimer > 0f)
            {
                return;
            }
            // Every 7–14 seconds there is a 45% chance of a low creak, plus one sound picked by
            // theme.
            soundTimer = Rand(7f, 14f);
            if (UnityEngine.Random.value < 0.45f)
            {
                ModAudio.Play(DeepSounds.Creak, Rand(0.2f, 0.32f), Rand(0.45f, 0.65f));
            }

            switch (map.Theme)
            {
                case DeepTheme.Mines: case DeepTheme.Whale:
                    ModAudio.Play(UnityEngine.Random.value < 0.6f ? DeepSounds.Whale : DeepSounds.Creak, Rand(0.22f, 0.38f), Rand(0.85f, 1.1f));
                    break;
                case DeepTheme.Sub: case DeepTheme.Station:
                    ModAudio.Play(UnityEngine.Random.value < 0.5f ? DeepSounds.Sonar : DeepSounds.Creak, Rand(0.22f, 0.38f), Rand(0.85f, 1.1f));
                    break;
                case DeepTheme.Ghost:
                    ModAudio.Play(DeepSounds.Creak, Rand(0.22f, 0.38f), Rand(0.85f, 1.1f));
                    break;
                case DeepTheme.Angler: case DeepTheme.Kraken: case DeepTheme.Abyss:
                    ModAudio.Play(UnityEngine.Random.value < 0.5f ? DeepSounds.Monster : DeepSounds.Whale, Rand(0.22f, 0.38f), Rand(0.85f, 1.1f));
                    break;
                default:
                    ModAudio.Play(UnityEngine.Random.value < 0.5f ? DeepSounds.Whale : DeepSounds.Creak, Rand(0.22f, 0.38f), Rand(0.85f, 1.1f));
                    break;
            }
        }

        /// <summary>
        /// The sand colour shared by grains, dust and leaks. Dust replaces its alpha with 0.4.
        /// </summary>
        private static readonly Color SandDust = new Color(0.62f, 0.58f, 0.5f, 1f);

        /// <summary>
        /// Read-only counts of the live lists.
        /// </summary>
        internal int DebugBeasts { get { return beasts.Count; } }
        internal int DebugMotes { get { return motes.Count; } }
        internal int DebugMines { get { return mines.Count; } }
        internal bool DebugSerpent { get { return serpActive; } }

        /// <summary>
        /// Static, so the counts persist across scene instances and are never reset here.
        /// </summary>
        internal static int DebugScreams;
        internal static int DebugDreads;

        /// <summary>
        /// Places two beasts at ±12 and zeroes the serpent, eye and kraken timers, so those appear
        /// on the next deep frame where their updates run. Before the first frame, the width comes
        /// from the default viewW.
        /// </summary>
        internal void DebugSpawnAll()
        {
            Vector3 c = cam != null ? cam.transform.position : Vector3.zero;
            float wide = viewW * 1.5f;
            for (int i = 0; i < 2; i++)
            {
                SpawnBeast(c, wide);
                beasts[beasts.Count - 1].X = (i == 0 ? -1f : 1f) * 12f;
            }
            serpTimer = 0f;
            eyeTimer = 0f;
            krakenTimer = 0f;
        }

        private void Dread(float dt)
        {
            if (!map.Deep || (CityGate.Active && CityGate.Dry))   // no dread while the city is dry
            {
                return;
            }
            screamTimer -= dt;
            dreadTimer -= dt;
            if (screamTimer <= 0f)
            {
                // A scream every 32–62 seconds.
                screamTimer = Rand(32f, 62f);
                ModAudio.Play(DeepSounds.Monster, Rand(0.34f, 0.5f), Rand(0.62f, 0.86f));
                DebugScreams++;
            }
            if (dreadTimer <= 0f)
            {
                // A dread sound every 46–85 seconds.
                dreadTimer = Rand(46f, 85f);
                ModAudio.Play(DeepSounds.Dread, Rand(0.3f, 0.42f), Rand(0.86f, 1f));
                DebugDreads++;
            }
        }

        // Nested types
        private sealed class Mote
        {
            /// <summary>
            /// 0 is far snow, 1 is plankton, 2 is near snow. The kind decides colour, order, motion
            /// and alpha.
            /// </summary>
            public int Kind;
            public SpriteRenderer Ren;
            public Vector2 Pos;
            public Vector2 Vel;
            public float Phase;
            public float Size;
            /// <summary>
            /// Fixed alpha for snow. Plankton compute theirs each frame.
            /// </summary>
            public float Alpha;
            /// <summary>
            /// The plankton blink speed, in radians per second of the sine.
            /// </summary>
            public float Rate;
        }

        private sealed class Beast
        {
            public BeastKind Kind;
            public Transform Root;
            public SpriteRenderer Body;
            public SpriteRenderer[] Glows;
            public float[] GlowBase;
            /// <summary>
            /// Offset from the beast's parallax centre. The world x is camera x × Follow + X.
            /// </summary>
            public float X;
            public float Y;
            public float Speed;
            public float Dir;
            public float Phase;
            public float Scale;
            /// <summary>
            /// The share of the camera's x the beast follows, and the key for its body alpha: 0.85
            /// above 0.5, otherwise 0.9.
            /// </summary>
            public float Follow;
            public float Age;
            /// <summary>
            /// The scaled half-width used in the off-screen margins.
            /// </summary>
            public float Half;
        }

        private sealed class Eyes
        {
            public SpriteRenderer A;
            public SpriteRenderer B;
            /// <summary>
            /// A parallax offset. The eyes are drawn at 60% of the camera's x plus this value.
            /// </summary>
            public Vector2 Pos;
            public float Life;
            public float Max;
            public float BlinkAt;
            public float Scale;
        }

        private sealed class Jelly
        {
            public SpriteRenderer Ren;
            public SpriteRenderer Glow;
            public Vector2 Pos;
            public float Phase;
            public float Speed;
            public float Scale;
        }

        private sealed class Bit
        {
            public SpriteRenderer Ren;
            public Vector2 Pos;
            public Vector2 Vel;
            public float Life;
            public float Max;
            public float Size;
            public float Grow;
            /// <summary>
            /// Positive values pull down and negative values make the bit rise.
            /// </summary>
            public float Gravity;
            public float Drag;
            /// <summary>
            /// Degrees per second. Zero skips rotation entirely.
            /// </summary>
            public float Spin;
            public Color Col;
            public bool Fade;
        }

        private sealed class MineLook
        {
            public DeepSim.Mine Sim;
            public SpriteRenderer Body;
            public SpriteRenderer Chain;         // stretched between the anchor and the mine
            public SpriteRenderer Lamp;
            public SpriteRenderer Halo;
            public SpriteRenderer Sinker;        // the weight on the floor, for a mine anchored at the bottom
            public float Phase;
            public float BlinkClock;
            /// <summary>
            /// The sim's event counters as last seen. A sim count above these plays that event's
            /// effect once.
            /// </summary>
            public int Booms;
            public int Eats;
            public int Clones;
            public int Rescales;
            public int Phases;
            public bool LampOn;
            public bool WasPhased;
            public float EatSpin;
            public Vector2 EatFrom;
            public Vector2 EatTo;
            /// <summary>
            /// -1 while idle. Zero or more is time into the eat animation.
            /// </summary>
            public float EatT = -1f;
        }

        private sealed class ChunkLook
        {
            public DeepSim.Chunk Sim;
            public SpriteRenderer Cracks;
            public SpriteRenderer[] Renderers;
            /// <summary>
            /// The last crack count seen from the sim.
            /// </summary>
            public int Cracks0;
            public int Collapses;
            public int Refills;
            public float CrackAlpha;
            public float PourT;
            public float TrickleT;
            public SpriteRenderer Riser;
            public SpriteRenderer Pit;       // the hole, drawn while its chunk is gone
            public int Digs;
            /// <summary>
            /// -1 while idle. Zero or more is time into the refill rise.
            /// </summary>
            public float RiseT = -1f;
        }

        private sealed class Faller
        {
            public SpriteRenderer Ren;
            public Vector2 Pos;
            /// <summary>
            /// Vertical speed, pulled down by 24 per second squared.
            /// </summary>
            public float Vy;
            public float Life;
        }

        private sealed class Wisp
        {
            public SpriteRenderer Ren;
            public SpriteRenderer Halo;
            public SpriteRenderer[] Trail;
            public Vector2 Pos;
            /// <summary>
            /// Trailing points, each easing toward the one before it. Index 0 follows the wisp
            /// itself.
            /// </summary>
            public Vector2[] Past;
            public float Phase;
        }

        private sealed class Beacon
        {
            public SpriteRenderer Ren;
            /// <summary>
            /// A phase offset in cycle fractions, added to time over Period.
            /// </summary>
            public float Phase;
            public float Period;
            public Color Col;
        }
    }
}
