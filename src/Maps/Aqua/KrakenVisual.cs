/*
 * Turns the kraken simulation's state into drawn meshes and sprites each frame. Create builds a
 * deformable body grid, a maw and two eyes, then one outline, body and wrap mesh per sim arm;
 * CreateLone builds only the arm meshes. LateUpdate reads KrakenSim every frame. It follows the
 * mouth and picks a look target, then updates each arm's events, spine, strip meshes and wrap.
 * From the arms' states it derives anger and busyness, which drive breathing, body flush, maw and
 * eyes. BuildStrip and BuildWrap share one set of scratch lists, so they run one at a time.
 */
using System.Collections.Generic;
using Audio;
using BoplFixedMath;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // Draws the kraken from the sim: a deforming body mesh with eyes and a maw,
    // and per arm a tapering strip with an ink outline behind it, plus a wrap mesh
    // on the Player layer around a player it is holding.
    internal sealed class KrakenVisual : MonoBehaviour
    {
        /// <summary>
        /// Create and CreateLone set this to the newest component. OnDestroy clears it only if it
        /// still points at this one, so destroying an older instance leaves a newer one in place.
        /// </summary>
        public static KrakenVisual Instance { get; private set; }

        /// <summary>
        /// Next counts down to the next blink. Blink is the time into the current blink, or -1 when
        /// none runs. Look is the eased pupil offset and Wide the eased 0..1 excitement.
        /// </summary>
        sealed class Eye
        {
            public SpriteRenderer Ball, Pupil, Lid, Shine;
            public Vector2 Local;
            public float Next;
            public Vector2 Look;
            public float Wide;
            public float Blink = -1f;
        }

        /// <summary>
        /// The int counters hold the last event counts read from the sim, starting at zero, so
        /// Events can spot increases. Pts and Wid hold the spine points and their widths.
        /// </summary>
        sealed class ArmView
        {
            public KrakenSim.Arm Sim;
            public Mesh Body, Outline, Wrap;
            public MeshRenderer BodyRen, OutlineRen, WrapRen;
            public Vector2 Tip;                 // the mesh end: eased toward the sim tip, pinned while holding a player
            public float Flinch;
            public float Phase;
            public int Grabs, Bites, Throws, Escapes, Stuns, Struggles;
            /// <summary>
            /// The length must match Points, which UpdateArm and BuildStrip use as the loop bound
            /// over these arrays.
            /// </summary>
            public readonly Vector2[] Pts = new Vector2[44];
            public readonly float[] Wid = new float[44];
        }

        AquaMapDef map;
        readonly Eye[] eyes = new Eye[2];
        readonly List<ArmView> arms = new List<ArmView>();
        Vector2 mouth;
        Transform bodyT;
        SpriteRenderer maw;
        Mesh bodyMesh;
        /// <summary>
        /// bodyBaseV is the undeformed grid. bodyV and bodyC are rewritten from it every frame, so
        /// deformation never builds up over frames.
        /// </summary>
        Vector3[] bodyBaseV, bodyV;
        Color[] bodyC;
        Material skinMat, inkMat, bodyMat;
        /// <summary>
        /// Red tint from 0 to 1, eased at 1.6 per second, so a full change takes about 0.6 s.
        /// </summary>
        float flush;
        /// <summary>
        /// Vertical extent of the body sprite in local units, used by Deform to scale motion from
        /// nothing at the bottom to full at the top.
        /// </summary>
        float bodyBottom, bodyTop = 1f;
        float breath;
        /// <summary>
        /// chomp is set to 1 on each bite and decays at 3 per second. growl and siphon are
        /// countdowns in seconds to the next roar and bubble puff; the first ones come after 9 and
        /// 4 seconds.
        /// </summary>
        float mawOpen, chomp, growl = 9f, siphon = 4f;
        Vector3 bodyBase;

        const int Points = 44;
        bool lone;                       // no body: arms only

        // Sorting rank per arm index: the middle arms draw in front of the outer ones.
        static readonly int[] DrawRank = { 0, 2, 4, 6, 7, 5, 3, 1 };

        // Arms only, with no body to hang off.
        internal static void CreateLone(AquaMapDef map, Transform parent)
        {
            var go = new GameObject("MitarelMod_KrakenArm");
            go.transform.SetParent(parent, false);
            Instance = go.AddComponent<KrakenVisual>();
            // map must be set before BuildArms, which takes the skin texture from map.Seed.
            Instance.map = map;
            Instance.lone = true;
            Instance.BuildArms();
        }

        public static void Create(AquaMapDef map, Transform parent)
        {
            // With no active sim nothing is built and Instance keeps its previous value.
            if (!KrakenSim.Active)
                return;
            var go = new GameObject("MitarelMod_Kraken");
            go.transform.SetParent(parent, false);
            Instance = go.AddComponent<KrakenVisual>();
            Instance.map = map;
            Instance.Build();
        }

        /// <summary>
        /// Destroys the three materials this class created with new Material.
        /// </summary>
        void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
            if (skinMat != null) Destroy(skinMat);
            if (inkMat != null) Destroy(inkMat);
            if (bodyMat != null) Destroy(bodyMat);
        }

        /// <summary>
        /// Makes a child sprite under parent. order ranks it only within the named sorting layer.
        /// </summary>
        SpriteRenderer Ren(string name, Sprite sprite, int order, Transform parent, string layer = "background")
        {
            var go = new GameObject("MitarelMod_Kraken_" + name);
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<SpriteRenderer>();
            r.sprite = sprite;
            r.sortingLayerName = layer;
            r.sortingOrder = order;
            return r;
        }

        void Build()
        {
            // Read before BuildBody, and used below to place both the body and the maw.
            mouth = (Vector2)KrakenSim.Mouth;
            BuildBody();
            bodyBase = new Vector3(mouth.x, mouth.y, 0f);
            bodyT.position = bodyBase;

            // The maw sits just above the mouth and scales vertically to open.
            maw = Ren("Maw", AquaSprites.KrakenMaw, 2, transform);
            // LateUpdate repeats this placement every frame as the mouth moves.
            maw.transform.position = new Vector3(mouth.x, mouth.y + 1.1f, 0f);
            // A zero y scale hides the maw until LateUpdate opens it.
            maw.transform.localScale = new Vector3(1f, 0f, 1f);

            // Eyes inside the body, so they deform with it.
            for (var i = 0; i < 2; i++)
            {
                var local = i == 0 ? KrakenArt.EyeL : KrakenArt.EyeR;
                // Each eye gets its own first blink delay of 2 to 6 seconds, and from then on it
                // keeps its own timer.
                var e = new Eye { Local = local, Next = Random.Range(2f, 6f) };
                // Shine, ball and lid are children of the body transform, so they follow its
                // drift. The pupil is a child of the ball, so it moves and scales with the ball.
                e.Shine = Ren("EyeShine", AquaSprites.Dot, 1, bodyT);
                e.Shine.transform.localPosition = local;
                e.Shine.transform.localScale = Vector3.one * 4.2f;
                e.Shine.color = new Color(1f, 0.7f, 0.2f, 0.14f);
                e.Ball = Ren("Eye", AquaSprites.KrakenEyeBall, 2, bodyT);
                e.Ball.transform.localPosition = local;
                e.Pupil = Ren("Pupil", AquaSprites.KrakenPupil, 3, e.Ball.transform);
                e.Lid = Ren("Lid", AquaSprites.KrakenLid, 4, bodyT);
                // The lid starts 1.456 above the eye with zero height. Eyes rescales it every
                // frame to close it.
                e.Lid.transform.localPosition = local + new Vector2(0f, 1.456f);
                e.Lid.transform.localScale = new Vector3(1f, 0f, 1f);
                eyes[i] = e;
            }

            BuildArms();
        }

        // One outline, body and wrap mesh per sim arm.
        void BuildArms()
        {
            // Read again here because CreateLone calls BuildArms without going through Build.
            mouth = (Vector2)KrakenSim.Mouth;
            var skin = AquaSprites.KrakenSkin(map.Seed);
            // Every arm's body and wrap mesh share this one skin material, and every outline
            // shares inkMat.
            skinMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = skin.texture };
            inkMat = new Material(Shader.Find("Sprites/Default"));

            foreach (var s in KrakenSim.Arms)
            {
                // Tip starts at the sim tip, so the first eased frame does not sweep in from the
                // origin. Phase offsets each arm's wobble by 1.7 radians per index.
                var av = new ArmView { Sim = s, Tip = (Vector2)s.Tip, Phase = s.Index * 1.7f };
                // Index modulo 8 lets more than eight arms reuse ranks. Example: index 4 has rank
                // 7, giving outline order 21 and body order 22. Each outline sits one below its
                // own body, and all arm orders (7 to 22) are above the body and eyes.
                var rank = DrawRank[s.Index % DrawRank.Length];
                av.Outline = NewMesh("ArmOutline" + s.Index, inkMat, "background", 7 + rank * 2, out av.OutlineRen);
                av.Body = NewMesh("Arm" + s.Index, skinMat, "background", 8 + rank * 2, out av.BodyRen);
                // On the Player layer at order 40, and hidden until this arm holds a player.
                av.Wrap = NewMesh("ArmWrap" + s.Index, skinMat, "Player", 40, out av.WrapRen);
                av.WrapRen.enabled = false;
                arms.Add(av);
            }
        }

        void LoneUpdate(float dt, float t, AquaParticles fx)
        {
            // Once the sim leaves lone mode this object destroys itself, and OnDestroy then clears
            // Instance.
            if (!KrakenSim.Lone)
            {
                Destroy(gameObject);
                return;
            }
            foreach (var av in arms)
                UpdateArm(av, dt, t, fx);
        }

        // -- the body ---------------------------------------------------------

        void BuildBody()
        {
            var sprite = AquaSprites.KrakenBody(map.Seed);
            var go = new GameObject("MitarelMod_Kraken_Body");
            go.transform.SetParent(transform, false);
            bodyT = go.transform;
            var filter = go.AddComponent<MeshFilter>();
            var ren = go.AddComponent<MeshRenderer>();
            bodyMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = sprite.texture };
            ren.sharedMaterial = bodyMat;
            ren.sortingLayerName = "background";
            ren.sortingOrder = 1;

            var b = sprite.bounds;
            bodyBottom = b.min.y;
            bodyTop = b.max.y;
            // A 20 by 20 grid gives 21 x 21 = 441 vertices and 20 x 20 x 6 = 2400 triangle
            // indices.
            const int cols = 20, rows = 20;
            bodyBaseV = new Vector3[(cols + 1) * (rows + 1)];
            bodyV = new Vector3[bodyBaseV.Length];
            bodyC = new Color[bodyBaseV.Length];
            var uv = new Vector2[bodyBaseV.Length];
            var tri = new int[cols * rows * 6];
            var ti = 0;
            for (var y = 0; y <= rows; y++)
                for (var x = 0; x <= cols; x++)
                {
                    var u = x / (float)cols;
                    var w = y / (float)rows;
                    // Row-major index: vertex (x, y) is y * 21 + x.
                    var i = y * (cols + 1) + x;
                    bodyBaseV[i] = new Vector3(Mathf.Lerp(b.min.x, b.max.x, u), Mathf.Lerp(b.min.y, b.max.y, w), 0f);
                    uv[i] = new Vector2(u, w);
                    if (x < cols && y < rows)
                    {
                        // Two triangles per cell, built from the corners i, i+1, i+21 and i+22.
                        tri[ti++] = i; tri[ti++] = i + cols + 1; tri[ti++] = i + 1;
                        tri[ti++] = i + 1; tri[ti++] = i + cols + 1; tri[ti++] = i + cols + 2;
                    }
                }
            bodyMesh = new Mesh();
            // Marked dynamic because AnimateBody rewrites the vertices and colours every frame.
            bodyMesh.MarkDynamic();
            bodyMesh.vertices = bodyBaseV;
            bodyMesh.uv = uv;
            bodyMesh.triangles = tri;
            // The bounds are 1.4 times the sprite size, leaving room for vertices that Deform
            // pushes past the sprite edges.
            bodyMesh.bounds = new Bounds(b.center, b.size * 1.4f);
            filter.sharedMesh = bodyMesh;
        }

        // Breathing and sway, growing from nothing at the bottom of the body to full at the top.
        Vector2 Deform(Vector2 p, float breathe, float t)
        {
            // a runs from 0 at the sprite bottom to 1 at the top, and the 0.1 floor avoids
            // dividing by zero. Example: with bottom -4 and top 4, p.y = 0 gives a = 0.5.
            // Horizontal breathing then reaches at most 2.5%, and the sway terms, scaled by a
            // squared, run at quarter strength.
            var a = Mathf.Clamp01((p.y - bodyBottom) / Mathf.Max(0.1f, bodyTop - bodyBottom));
            var x = p.x * (1f + 0.05f * breathe * a)
                  + (Mathf.Sin(t * 1.25f + p.y * 0.32f) * 0.3f + Mathf.Sin(t * 0.73f + p.x * 0.4f) * 0.12f) * a * a;
            // At the top, the vertical lift reaches 4.5% of the body height when breathe is 1,
            // plus a small ripple that varies with x.
            var y = p.y + (bodyTop - bodyBottom) * 0.045f * breathe * a
                  + Mathf.Sin(t * 2.1f + p.x * 0.65f) * 0.09f * a;
            return new Vector2(x, y);
        }

        // Deform the body grid and shade it; flush red while angry or busy.
        void AnimateBody(float breathe, float t, bool angry)
        {
            // Eases with Time.deltaTime, not with the clamped dt that LateUpdate passes elsewhere.
            flush = Mathf.MoveTowards(flush, angry ? 1f : 0f, Time.deltaTime * 1.6f);
            for (var i = 0; i < bodyBaseV.Length; i++)
            {
                var p = bodyBaseV[i];
                var d = Deform(p, breathe, t);
                bodyV[i] = new Vector3(d.x, d.y, 0f);
                // sway sweeps a diagonal band from 0 to 1 across the body, and lit dips to 0.8
                // where sway is 1. Full flush raises red by 0.22 (capped at 1) and cuts green by
                // 30% and blue by 22%.
                var sway = Mathf.Sin(p.x * 0.8f + p.y * 0.55f - t * 1.9f) * 0.5f + 0.5f;
                var lit = 1f - 0.2f * sway * sway;
                bodyC[i] = new Color(Mathf.Min(1f, lit + 0.22f * flush), lit * (1f - 0.3f * flush), lit * (1f - 0.22f * flush), 1f);
            }
            // The Sprites/Default shader multiplies these vertex colours into the texture.
            bodyMesh.vertices = bodyV;
            bodyMesh.colors = bodyC;
        }

        // -- arms -------------------------------------------------------------

        Mesh NewMesh(string name, Material mat, string layer, int order, out MeshRenderer ren)
        {
            // Arm vertices are written in sim coordinates, so they land at those positions only
            // while this object's transform is the identity.
            var go = new GameObject("MitarelMod_Kraken_" + name);
            go.transform.SetParent(transform, false);
            var filter = go.AddComponent<MeshFilter>();
            ren = go.AddComponent<MeshRenderer>();
            ren.sharedMaterial = mat;
            ren.sortingLayerName = layer;
            ren.sortingOrder = order;
            var m = new Mesh();
            // Marked dynamic because BuildStrip or BuildWrap refill it every frame.
            m.MarkDynamic();
            filter.sharedMesh = m;
            return m;
        }

        void LateUpdate()
        {
            // Capping dt at 0.05 s keeps one long frame from making the easing, blink timers and
            // countdowns jump.
            var dt = Mathf.Min(Time.deltaTime, 0.05f);
            var t = Time.time;
            var fx = AquaParticles.Instance;

            // Lone mode skips the body, maw, eyes, roars and bubbles; only the arms update.
            if (lone)
            {
                LoneUpdate(dt, t, fx);
                return;
            }

            // Follow the sim's mouth and measure how fast it moved.
            var angry = false;
            var busy = false;
            var raw = (Vector2)KrakenSim.Mouth;
            // The mouth's movement since the last frame. On the first frame it is measured against
            // the mouth stored in Build.
            var dragged = raw - mouth;
            // The 0.001 floor prevents division by zero. speed feeds only the sand check below.
            // That check fires with chance dt * 8 per frame, about eight bursts a second, while
            // the mouth moves faster than 0.3 units per second.
            var speed = dragged.magnitude / Mathf.Max(0.001f, dt);
            mouth = raw;
            bodyBase = new Vector3(mouth.x, mouth.y, 0f);
            maw.transform.position = new Vector3(mouth.x, mouth.y + 1.1f, 0f);
            // Kick up sand below the mouth while it moves; visual-only.
            if (speed > 0.3f && fx != null && Random.value < dt * 8f)
                fx.SandBurst(new Vector2(mouth.x + Random.Range(-6f, 6f), DeepMapData.SandTop), Vector2.up,
                    0.16f, AquaGroundFx.Debris(AquaStyle.DeepSand), -17.05f);

            // Look at the nearest living player, favouring one it holds.
            var lookAt = mouth + Vector2.up * 6f;
            // lookAt defaults to 6 above the mouth for when no player qualifies. best starts very
            // large so the first valid player always wins.
            var best = 1e9f;
            var players = PlayerHandler.Get()?.PlayerList();
            if (players != null)
                foreach (var pl in players)
                {
                    // Skips missing and dead players, and any player at exactly the zero vector.
                    if (pl == null || !pl.IsAlive || pl.Position == Vec2.zero)
                        continue;
                    var p = (Vector2)pl.Position;
                    // A player it holds counts as ten times closer.
                    var d = (p - mouth).sqrMagnitude;
                    // Example: a held player 20 away scores 400 * 0.01 = 4, which beats a free
                    // player 3 away at 9.
                    if (KrakenSim.Holding(pl.Id))
                        d *= 0.01f;
                    if (d < best)
                    {
                        best = d;
                        lookAt = p;
                    }
                }

            // Independent arms: read each one's own state; angry is any arm acting
            // on a player, busy any arm coiling or holding.
            foreach (var av in arms)
            {
                // Each arm updates before its state is read. Events inside it may set chomp, and
                // the maw code below reads chomp in the same frame.
                UpdateArm(av, dt, t, fx);
                if (av.Sim.State == KrakenSim.State.Act && av.Sim.Prey == KrakenSim.Prey.Player)
                    angry = true;
                if (av.Sim.State == KrakenSim.State.Coil || av.Sim.State == KrakenSim.State.Hold)
                    busy = true;
            }

            // Breathe faster when angry or busy.
            breath += dt * (angry ? 2.4f : busy ? 1.7f : 1f);
            // breath advances at 1, 1.7 or 2.4 radians per second, so one breath lasts about 6.3,
            // 3.7 or 2.6 seconds.
            var breathe = Mathf.Sin(breath);
            AnimateBody(breathe, t, angry || busy);
            // The body drifts up to 0.12 sideways and 0.1 vertically around bodyBase on slow
            // sines. The maw is placed from the mouth itself and does not drift with it.
            bodyT.position = bodyBase + new Vector3(
                Mathf.Sin(t * 0.31f) * 0.12f,
                Mathf.Sin(t * 0.47f) * 0.1f, 0f);

            // Maw: how open is it, eased, with a snap shut where the chomp fired.
            chomp = Mathf.Max(0f, chomp - dt * 3f);
            // Opens at 1.4 per second while angry and closes at 3 per second otherwise.
            mawOpen = Mathf.MoveTowards(mawOpen, angry ? 1f : 0f, dt * (angry ? 1.4f : 3f));
            // gap never drops below the idle floor of 0.25 to 0.35, so a sliver of maw always
            // shows. A bite sets chomp to 1 and shuts the maw to that floor, and it reopens as
            // chomp decays over a third of a second. Example: mawOpen 1 with chomp 0.5 gives about
            // 0.5, plus a fast flutter.
            var gap = Mathf.Max(0.3f + 0.05f * Mathf.Sin(t * 0.8f),
                                mawOpen * (1f - chomp) + Mathf.Sin(t * 9f) * 0.05f * mawOpen);
            maw.transform.localScale = new Vector3(0.75f + 0.25f * gap, Mathf.Max(0f, gap), 1f);
            maw.enabled = gap > 0.02f;

            Eyes(dt, t, lookAt, angry || busy, breathe);

            // An occasional roar, and a puff of bubbles now and then.
            growl -= dt;
            if (growl <= 0f)
            {
                // After the first roar at 9 seconds, roars come every 16 to 30 seconds.
                growl = Random.Range(16f, 30f);
                ModAudio.Play(DeepSounds.Roar, 0.28f, Random.Range(0.85f, 1f));
            }
            siphon -= dt;
            if (siphon <= 0f && fx != null)
            {
                // Without fx the countdown stays below zero, so a puff fires on the first frame
                // that fx exists.
                siphon = Random.Range(2.5f, 5f);
                // Exhales from above and beside the mouth.
                fx.Bubbles(mouth + new Vector2(5.2f, 5.5f), Random.Range(4, 9), 0.4f, 1.2f,
                    0.3f);
            }
        }

        void Eyes(float dt, float t, Vector2 lookAt, bool excited, float breathe)
        {
            foreach (var e in eyes)
            {
                // The eyes ride the body's deformation; the pupil follows the target,
                // and ball and pupil widen when excited.
                var local = Deform(e.Local, breathe, t);
                // Uses the same breathe and t as AnimateBody, so each eye lands where the body
                // texture under it has moved.
                e.Ball.transform.localPosition = local;
                e.Shine.transform.localPosition = local;
                e.Lid.transform.localPosition = local + new Vector2(0f, 1.456f);
                // The eye's world position: the deformed local point passed through the drifting
                // body transform.
                var pos = bodyT.TransformPoint(local);
                var to = (Vector2)((Vector3)lookAt - pos);
                // The pupil offset points at the target, with length 5% of the distance capped at
                // 0.42. A target 4 away gives 0.2, and one 8.4 or more away gives the full 0.42.
                // Within 0.1 of the eye the pupil recentres.
                var aim = to.sqrMagnitude > 0.01f ? to.normalized * Mathf.Min(0.42f, to.magnitude * 0.05f) : Vector2.zero;
                e.Look = Vector2.Lerp(e.Look, aim, dt * 5f);
                e.Wide = Mathf.MoveTowards(e.Wide, excited ? 1f : 0f, dt * 3f);
                e.Pupil.transform.localPosition = e.Look;
                // Excited pupils stretch tall: the y scale goes from 0.8 to 1.55, while the x
                // scale only reaches 1.15.
                e.Pupil.transform.localScale = new Vector3(1f + e.Wide * 0.15f, 0.8f + e.Wide * 0.75f, 1f);
                e.Ball.transform.localScale = Vector3.one * (1f + e.Wide * 0.08f);
                e.Shine.color = new Color(1f, 0.32f + 0.2f * (1f - e.Wide), 0.08f, 0.2f + 0.2f * e.Wide + 0.04f * Mathf.Sin(t * 2f));

                // Open 0, closed 1. The lid drops from above the socket. Any stunned
                // arm keeps the eyes at least half shut.
                e.Next -= dt;
                // A new blink starts only when none is running, and the next one is scheduled 3 to
                // 7 seconds later.
                if (e.Next <= 0f && e.Blink < 0f)
                {
                    e.Blink = 0f;
                    e.Next = Random.Range(3f, 7f);
                }
                var lid = 0f;
                if (e.Blink >= 0f)
                {
                    e.Blink += dt;
                    // The lid closes over 0.12 s, stays shut until 0.2 s, and reopens by 0.35 s.
                    // At Blink 0.06 the lid is at 0.5, and at 0.275 it is back at 0.5.
                    lid = e.Blink < 0.12f ? e.Blink / 0.12f : e.Blink < 0.2f ? 1f : 1f - (e.Blink - 0.2f) / 0.15f;
                    if (e.Blink > 0.35f)
                        e.Blink = -1f;
                }
                foreach (var av in arms)
                    if (av.Sim.State == KrakenSim.State.Stunned)
                    {
                        lid = Mathf.Max(lid, 0.45f);
                        break;
                    }
                // The resting lid covers 0.3 of the eye when calm and 0.16 when fully wide. The
                // largest of that, the blink and the stun floor is used.
                e.Lid.transform.localScale = new Vector3(1.08f, Mathf.Clamp01(Mathf.Max(lid, 0.3f - 0.14f * e.Wide)), 1f);
                // Tilted by side, mirrored between the two eyes.
                e.Lid.transform.localRotation = Quaternion.Euler(0f, 0f, (e.Local.x < 0f ? -1f : 1f) * 17f);
            }
        }

        // Eases the drawn tip toward the sim's, bends a Bezier spine from the root
        // to it, tapers it and runs a wave along it.
        void UpdateArm(ArmView av, float dt, float t, AquaParticles fx)
        {
            var s = av.Sim;
            var at = (Vector2)s.Tip;
            // A player in its grip pins the tip, offset by the tug.
            var held = (s.State == KrakenSim.State.Hold || s.State == KrakenSim.State.Act) &&
                       s.Prey != KrakenSim.Prey.None;
            // A held player pins the tip to the sim tip plus TugAt, with no easing. Otherwise the
            // tip eases at rate 40 while reaching and 16 in other states. The clamp keeps a large
            // dt from overshooting.
            if (held && s.Prey == KrakenSim.Prey.Player)
                av.Tip = at + (Vector2)s.TugAt;
            else
                av.Tip = Vector2.Lerp(av.Tip, at, Mathf.Clamp01(dt * (s.State == KrakenSim.State.Reach ? 40f : 16f)));
            // Events may reset Flinch to 1. It then decays at 1.6 per second and fades out in
            // about 0.6 s.
            Events(av, fx);
            av.Flinch = Mathf.Max(0f, av.Flinch - dt * 1.6f);

            var coiled = s.State == KrakenSim.State.Coil;
            // floppy covers the resting and limp states, including Coil. It sets the lean, the
            // wave size and the wave envelope below.
            var floppy = s.State == KrakenSim.State.Idle || s.State == KrakenSim.State.Rest || s.State == KrakenSim.State.Stunned ||
                         s.State == KrakenSim.State.Retract || coiled;
            var root = (Vector2)s.Root;
            var from = ((Vector2)s.Out).normalized;
            // The length only scales the arm's thickness.
            var len = (float)s.Length;

            var pinned = av.Tip;
            // Stunned tips shake by up to 0.25 * (0.4 + Flinch): 0.1 at rest and 0.35 just after a
            // stun.
            if (s.State == KrakenSim.State.Stunned)
                pinned += new Vector2(Mathf.Sin(t * 37f + av.Phase), Mathf.Cos(t * 29f)) * 0.25f * (0.4f + av.Flinch);
            // A coiled arm trembles.
            if (coiled)
                pinned += new Vector2(Mathf.Sin(t * 31f + av.Phase), Mathf.Cos(t * 26f)) * 0.14f;
            // Stall is fixed-point. Any positive stall while holding adds a small, fast shake.
            if (held && s.Stall > Fix.Zero)
                pinned += new Vector2(Mathf.Sin(t * 44f + av.Phase), Mathf.Cos(t * 39f)) * 0.08f;
            // A limp tip below -16.2 dents the sand with chance dt * 2.5 per frame, about 2.5
            // times a second.
            if (floppy && pinned.y < -16.2f && Random.value < dt * 2.5f)
                SandField.Instance?.Dent(pinned.x, 0.55f, 0.07f);

            // Bow the spine out from the root direction toward the tip, leaning more
            // while it is limp.
            var reach = pinned - root;
            // arc floors at 0.5 so toward stays finite when the tip sits on the root.
            var arc = Mathf.Max(0.5f, reach.magnitude);
            // +1 for arms pointing right and -1 for left. It mirrors both the lean and the strip
            // normals.
            var side = from.x >= 0f ? 1f : -1f;
            var toward = reach / arc;
            // Blends the root's outward direction with 1.6 times the tip direction, so the spine
            // leaves the body mostly toward the tip.
            var dir = (from + toward * 1.6f).normalized;
            // Limp arms lean between 2 and 20 degrees on a slow swing; other arms lean 6.
            var lean = (floppy ? 11f + 9f * Mathf.Sin(t * 0.7f + av.Phase) : 6f) * side;
            var tilt = Rotate(toward, lean);
            // c1 sits 36% of the arc out from the root along dir, and c2 30% of the arc back from
            // the tip along the tilted direction. Together they give the cubic Bezier its bow.
            var c1 = root + dir * (0.36f * arc);
            var c2 = pinned - tilt * (0.30f * arc);

            for (var i = 0; i < Points; i++)
            {
                var u = i / (float)(Points - 1);
                av.Pts[i] = Bezier(root, c1, c2, pinned, u);
                // Taper from root to tip, scaled a little with the arm's length.
                var r = Mathf.Lerp(2.3f, 0.16f, Mathf.Pow(u, 0.75f)) * Mathf.Clamp(len / 17f, 0.85f, 1.1f);
                // Thicken the root a little where it leaves the body.
                if (u < 0.06f)
                    r *= 1f + (0.06f - u) * 6f;
                // Example: for a 17-long arm at u = 0, r is 2.3, and the root boost (u < 0.06)
                // multiplies it by 1.36 to about 3.1. At the tip it narrows to 0.16.
                av.Wid[i] = r;
            }

            // A travelling wave up the arm, kept off the root. A limp arm waves
            // most, a holding one least.
            var amp = floppy ? 0.42f : held ? 0.16f : 0.24f;
            // Starts at 1, so the root point never moves. Points shift in place along the normal
            // of their neighbours' chord, so point i-1 has already moved when point i is computed.
            for (var i = 1; i < Points; i++)
            {
                var u = i / (float)(Points - 1);
                var d = (av.Pts[Mathf.Min(i + 1, Points - 1)] - av.Pts[i - 1]).normalized;
                var n = new Vector2(-d.y, d.x);
                // The envelope is zero at both ends. A limp arm waves mostly in the middle, and an
                // active arm fades the wave further toward the tip.
                var env = Mathf.Sin(Mathf.PI * u) * (floppy ? 1f : 1f - u);
                av.Pts[i] += n * (Mathf.Sin(u * 7f - t * 2.3f + av.Phase) * amp * env);
            }

            // A tint of 0.75 darkens only the skin strip; the outline strip ignores tint.
            var outline = s.State == KrakenSim.State.Stunned ? 0.75f : 1f; // stunned arms go darker
            // The body strip gets no extra width. The outline is 0.2 wider on each side and sorts
            // one below it, so it shows as a rim.
            BuildStrip(av.Body, av.Pts, av.Wid, 0f, side, outline, false);
            BuildStrip(av.Outline, av.Pts, av.Wid, 0.2f, side, 1f, true);

            // In its grip: the wrap around the player, until it lets go.
            if (held && s.Prey == KrakenSim.Prey.Player)
            {
                // The wrap is rebuilt every frame while a player is held. Otherwise only its
                // renderer is disabled, and the last wrap mesh is kept.
                av.WrapRen.enabled = true;
                BuildWrap(av.Wrap, av.Tip, t, av.Phase, s.Struggle, (float)s.Stall);
            }
            else
            {
                av.WrapRen.enabled = false;
            }
        }

        // Sounds and effects for each new grab, struggle, bite, throw, escape and
        // stun the sim has counted.
        void Events(ArmView av, AquaParticles fx)
        {
            // Each check catches any increase in a sim counter. Several events of one kind in a
            // single frame play one effect, because the stored count jumps straight to the sim's
            // value.
            var s = av.Sim;
            var end = (Vector2)s.Tip;
            if (s.Grabs > av.Grabs)
            {
                av.Grabs = s.Grabs;
                ModAudio.Play(DeepSounds.Squelch, 0.55f, Random.Range(0.85f, 1.05f));
                fx?.Bubbles(end, 10, 0.6f, 2f, 0.28f);
            }
            if (s.Struggles > av.Struggles)
            {
                av.Struggles = s.Struggles;
                ModAudio.Play(DeepSounds.Squelch, 0.22f, Random.Range(1.15f, 1.35f));
                fx?.Bubbles(end, 3, 0.4f, 1.5f, 0.2f);
            }
            if (s.Bites > av.Bites)
            {
                av.Bites = s.Bites;
                // chomp makes LateUpdate snap the maw shut.
                chomp = 1f;
                ModAudio.Play(DeepSounds.Chomp, 0.85f, Random.Range(0.9f, 1.05f));
                ModAudio.Play(DeepSounds.Roar, 0.45f, 1.1f);
                fx?.Bubbles(mouth + Vector2.up * 1.2f, 24, 1.2f, 3.5f, 0.32f);
                // Lone mode puts the ink 3 above the mouth instead of 1.2.
                fx?.InkCloud(mouth + Vector2.up * (lone ? 3f : 1.2f), Vector2.up, 0.7f);
            }
            if (s.Throws > av.Throws)
            {
                av.Throws = s.Throws;
                fx?.Bubbles(end, 6, 0.5f, 3f, 0.24f);
            }
            if (s.Escapes > av.Escapes)
            {
                av.Escapes = s.Escapes;
                av.Flinch = 1f;
                ModAudio.Play(DeepSounds.Roar, 0.4f, 1.2f);
                fx?.Bubbles(end, 14, 0.7f, 3f, 0.3f);
            }
            if (s.Stuns > av.Stuns)
            {
                av.Stuns = s.Stuns;
                av.Flinch = 1f;
                ModAudio.Play(DeepSounds.Roar, 0.6f, 1.15f);
                fx?.InkCloud(mouth + new Vector2(5.2f, 5.5f), new Vector2(1f, 0.6f).normalized, 1.4f);
                fx?.InkCloud(end, Vector2.up, 0.5f);
            }
        }

        // Two vertices per point, perpendicular to the local direction; UVs run
        // along (arc length / thickness) and across, and vertex colour darkens the
        // root. side mirrors the normal per arm so one skin serves all of them.
        readonly List<Vector3> v = new List<Vector3>();
        /// <summary>
        /// Scratch lists shared by BuildStrip and BuildWrap. Each call clears them first, so
        /// nothing carries over from one mesh to the next.
        /// </summary>
        readonly List<Vector2> uv = new List<Vector2>();
        readonly List<Color> col = new List<Color>();
        readonly List<int> tri = new List<int>();

        void BuildStrip(Mesh m, Vector2[] pts, float[] wid, float extra, float side, float tint, bool outline)
        {
            v.Clear();
            uv.Clear();
            col.Clear();
            tri.Clear();
            var arc = 0f;
            var ink = new Color(0.07f, 0.015f, 0.03f, 1f);
            for (var i = 0; i < Points; i++)
            {
                // The direction comes from both neighbours, one-sided at the ends. A zero-length
                // direction falls back to up, so the normal stays defined.
                var d = pts[Mathf.Min(Points - 1, i + 1)] - pts[Mathf.Max(0, i - 1)];
                // side flips the normal, so left and right arms swap which edge gets v = 0.
                var n = (d.sqrMagnitude > 1e-8f ? d.normalized : Vector2.up) * side;
                n = new Vector2(-n.y, n.x);
                // Half the width plus extra on each side of the spine.
                var r = wid[i] * 0.5f + extra;
                if (i > 0)
                    arc += (pts[i] - pts[i - 1]).magnitude / Mathf.Max(0.1f, wid[i] * 2f);
                v.Add(pts[i] - n * r);
                v.Add(pts[i] + n * r);
                uv.Add(new Vector2(arc, 0f));
                uv.Add(new Vector2(arc, 1f));
                // The first six points shade from 0.62 to full brightness, all times tint. A
                // tinted strip also drops green to 95%.
                var g = Mathf.Lerp(0.62f, 1f, Mathf.Clamp01(i / 6f)) * tint;
                var c = outline ? ink : new Color(g, g * (tint < 1f ? 0.95f : 1f), g, 1f);
                col.Add(c);
                col.Add(c);
                if (i > 0)
                {
                    // Vertices 2i and 2i+1 are the two edges at point i. Each segment makes two
                    // triangles from its four edge vertices.
                    var a = (i - 1) * 2;
                    tri.Add(a);
                    tri.Add(a + 2);
                    tri.Add(a + 1);
                    tri.Add(a + 1);
                    tri.Add(a + 2);
                    tri.Add(a + 3);
                }
            }
            // Cap the tip with one more vertex so the strip ends in a point.
            var last = Points - 1;
            var tip = pts[last];
            var td = (pts[last] - pts[last - 1]).normalized;
            var off = v.Count;
            // The cap vertex extends the last direction by the half width plus extra. One triangle
            // joins it to the last pair: indices 86, 88 and 87.
            v.Add(tip + td * (wid[last] * 0.5f + extra));
            uv.Add(new Vector2(arc + 0.2f, 0.5f));
            col.Add(col[col.Count - 1]);
            tri.Add(off - 2);
            tri.Add(off);
            tri.Add(off - 1);
            m.Clear();
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetColors(col);
            // Bounds are not recalculated from the vertices; they are set by hand next.
            m.SetTriangles(tri, 0, false);
            // Huge bounds keep the strip from being culled wherever the arm reaches.
            m.bounds = new Bounds(Vector3.zero, new Vector3(10000f, 10000f, 10f));
        }

        // Bands of the arm curled round the held player on the Player layer:
        // fewer, wider bands as the player struggles, and a stall shakes them.
        void BuildWrap(Mesh m, Vector2 at, float t, float phase, int struggle, float stall)
        {
            v.Clear();
            uv.Clear();
            col.Clear();
            tri.Clear();
            // struggle 0 gives three bands of radius 0.92 and thickness 0.54. At 5 or more there
            // is one band of radius 1.22 and thickness 0.36. Example: struggle 2 gives squeeze 0.4
            // and floor(1.196) = 1, so two bands.
            var squeeze = Mathf.Clamp01(struggle / 5f);
            var rays = Mathf.Clamp(3 - Mathf.FloorToInt(squeeze * 2.99f), 1, 3);
            var radius = 0.92f + 0.3f * squeeze;
            var thick = 0.54f - 0.18f * squeeze;
            for (var k = 0; k < rays; k++)
            {
                var start = v.Count;
                // Each band has its own base tilt, plus a shared slow sway of 6 degrees and a fast
                // shake of 40 degrees per unit of stall.
                var angle = ((k == 0 ? 28f : k == 1 ? -22f : 8f))
                          + Mathf.Sin(t * 3f + phase) * 6f
                          + Mathf.Sin(t * 40f) * stall * 40f;
                var depth = k == 0 ? 0.42f : k == 1 ? -0.36f : 0.02f; // vertical offset of each band
                const int seg = 18;
                for (var i = 0; i <= seg; i++)
                {
                    // Each band runs from 200 to 340 degrees, the lower part of an ellipse
                    // squashed to 0.42 height, so it curls under the player.
                    var a = Mathf.Lerp(200f, 340f, i / (float)seg) * Mathf.Deg2Rad;
                    var p = new Vector2(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius * 0.42f + depth);
                    p = at + Rotate(p, angle);
                    // The ellipse's normal at this angle, turned with the band.
                    var nrm = new Vector2(-Mathf.Sin(a), Mathf.Cos(a) * 0.42f).normalized;
                    nrm = Rotate(nrm, angle);
                    var perp = new Vector2(-nrm.y, nrm.x);
                    // Bands are thickest mid-arc and 80% as thick at the ends.
                    var r = thick * (0.8f + 0.2f * Mathf.Sin(i / (float)seg * Mathf.PI));
                    v.Add(p - perp * r * 0.5f);
                    v.Add(p + perp * r * 0.5f);
                    // u runs from 0 to 2 along each band, and v covers the middle 70% of the skin.
                    uv.Add(new Vector2(i / (float)seg * 2f, 0.15f));
                    uv.Add(new Vector2(i / (float)seg * 2f, 0.85f));
                    var c = new Color(0.95f, 0.95f, 0.95f, 1f);
                    col.Add(c);
                    col.Add(c);
                    if (i > 0)
                    {
                        // start offsets the indices into this band's own vertices, so separate
                        // bands never join.
                        var o = start + (i - 1) * 2;
                        tri.Add(o);
                        tri.Add(o + 2);
                        tri.Add(o + 1);
                        tri.Add(o + 1);
                        tri.Add(o + 2);
                        tri.Add(o + 3);
                    }
                }
            }
            m.Clear();
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetColors(col);
            m.SetTriangles(tri, 0, false);
            m.bounds = new Bounds(Vector3.zero, new Vector3(10000f, 10000f, 10f));
        }

        /// <summary>
        /// Rotates counterclockwise by deg degrees.
        /// </summary>
        static Vector2 Rotate(Vector2 v, float deg)
        {
            var r = deg * Mathf.Deg2Rad;
            var c = Mathf.Cos(r);
            var s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        /// <summary>
        /// Cubic Bernstein form: the curve passes through a at u = 0 and d at u = 1, while b and c
        /// pull it without lying on it.
        /// </summary>
        static Vector2 Bezier(Vector2 a, Vector2 b, Vector2 c, Vector2 d, float u)
        {
            var k = 1f - u;
            return k * k * k * a + 3f * k * k * u * b + 3f * k * u * u * c + u * u * u * d;
        }
    }
}
