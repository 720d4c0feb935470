/*
 * Draws underwater effects for beams and for rays that fizzle out at their maximum distance.
 * Fizzle queues a short-lived Dying effect, and each LateUpdate ages these effects, redraws them,
 * and returns finished ones to a pool. After that, Beams reads the physics beam list through
 * Harmony field refs and draws three tapered lines per beam id for beams that start below the
 * water surface. When a beam is near its reach, Beams also draws a pulsing end sprite and emits
 * particles. Renderers are keyed by beam id and stamped each frame, and any not touched in the
 * current frame are hidden.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    internal sealed class AquaRayFx : MonoBehaviour
    {
        /// <summary>
        /// Reads the private beam count of DetPhysics, and Beams caps it by the length of
        /// beamBodies before looping.
        /// </summary>
        private static readonly AccessTools.FieldRef<DetPhysics, int> beamCountRef =
            AccessTools.FieldRefAccess<DetPhysics, int>("totalBeamsLastFrame");
        /// <summary>
        /// The game's hit-animation pool, indexed like beamBodies. Beams deactivates entry i while
        /// that underwater beam is at its end.
        /// </summary>
        private static readonly AccessTools.FieldRef<DetPhysics, BeamHitAnim[]> hitPoolRef =
            AccessTools.FieldRefAccess<DetPhysics, BeamHitAnim[]>("beamHitEffectPool");
        /// <summary>
        /// Caches the rayParticle FieldInfo per gun type. A null lookup result is cached too, so a
        /// type without the field keeps returning the default colour without searching again.
        /// </summary>
        private static readonly Dictionary<Type, System.Reflection.FieldInfo> particleField =
            new Dictionary<Type, System.Reflection.FieldInfo>();

        /// <summary>
        /// One fizzle effect: two lines, a glow and a ring sprite, the ray geometry, its age in
        /// seconds (Life), and a random wobble offset (Phase). Instances are recycled through pool.
        /// </summary>
        private sealed class Dying
        {
            public LineRenderer Line, Core;
            public SpriteRenderer Glow, Ring;
            public Vector2 From, Dir;
            public float Range, Life;
            public Color Col;
            public float Phase;
        }
        /// <summary>
        /// The three line renderers of one beam. Seen holds the taperFrame of the last draw.
        /// Yellow, Orange and Colored remember which colours the gradients were built from.
        /// </summary>
        private sealed class Taper
        {
            public LineRenderer Glow, Body, Core;
            public int Seen;
            public Color Yellow, Orange;
            public bool Colored;
        }
        /// <summary>
        /// Fizzle effects still animating. LateUpdate removes finished ones and pushes them onto
        /// pool.
        /// </summary>
        private readonly List<Dying> dying = new List<Dying>();
        private readonly Stack<Dying> pool = new Stack<Dying>();
        /// <summary>
        /// End sprites keyed by beam id, created lazily and disabled rather than destroyed when a
        /// beam stops ending.
        /// </summary>
        private readonly Dictionary<int, SpriteRenderer> beamEnds = new Dictionary<int, SpriteRenderer>();
        private readonly Dictionary<int, Taper> tapers = new Dictionary<int, Taper>();
        /// <summary>
        /// Scratch list of destroyed tapers. Removal happens after the foreach because a dictionary
        /// can't change while it is being enumerated.
        /// </summary>
        private readonly List<int> taperGone = new List<int>();
        /// <summary>
        /// Ids whose end sprite was drawn this frame. Beams clears it each frame.
        /// </summary>
        private readonly HashSet<int> beamSeen = new HashSet<int>();
        /// <summary>
        /// Creates a 14-point line that uses the shared taperCurve. DrawTaper builds taperCurve
        /// before its first call here.
        /// </summary>
        private LineRenderer TaperLine(string name, int order)
        {
            LineRenderer l = NewLine(name, order);
            l.positionCount = TaperPoints;
            l.widthCurve = taperCurve;
            l.numCapVertices = 6;
            return l;
        }
        /// <summary>
        /// Builds two colour keys plus three alpha keys: alpha0 at the start, 80% of alpha0 at
        /// position LifeTime (0.55), and alpha1 at the end. For example, Grad(c, c, 0.2, 0) gives
        /// alpha 0.2, then 0.16, then 0.
        /// </summary>
        private static Gradient Grad(Color a, Color b, float alpha0, float alpha1)
        {
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                new[] { new GradientAlphaKey(alpha0, 0f), new GradientAlphaKey(alpha0 * 0.8f, LifeTime), new GradientAlphaKey(alpha1, 1f) });
            return g;
        }
        private AnimationCurve taperCurve;
        private Gradient bodyGrad, coreGrad, glowGrad;
        private int taperFrame;
        /// <summary>
        /// Also sets how many bubbles Fizzle emits along the ray.
        /// </summary>
        private const int TaperPoints = 14;
        internal static int DebugTapers;
        internal static float DebugTaperWidth;

        /// <summary>
        /// Finds or creates this beam's taper, restamps it, refreshes its colours if needed, sets
        /// widths, and lays its 14 points along the beam.
        /// </summary>
        private void DrawTaper(ref DetPhysics.BeamBody b, float width, Vector2 from, Vector2 dir, float dist)
        {
            // Narrows from 1 at the start to 0.04 at the end. Only Glow keeps this curve, because
            // Body and Core get flat curves below.
            if (taperCurve == null)
                taperCurve = new AnimationCurve(
                    new Keyframe(0f, 1f, 0f, -0.3f),
                    new Keyframe(0.45f, 0.72f),
                    new Keyframe(0.85f, 0.2f),
                    new Keyframe(1.0f, 0.04f));
            // Rebuilds the taper when the id is new or when its Body object has been destroyed,
            // which Unity reports as null.
            if (!tapers.TryGetValue(b.id, out Taper t) || t.Body == null)
            {
                t = new Taper { Glow = TaperLine("TaperGlow", 3), Body = TaperLine("TaperBody", 4), Core = TaperLine("TaperCore", 5) };
                t.Body.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
                t.Core.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
                tapers[b.id] = t;
            }
            // This stamp keeps HideOldTapers from disabling the taper this frame.
            t.Seen = taperFrame;
            LineRenderer gl = t.Glow;
            t.Body.enabled = t.Core.enabled = gl.enabled = true;
            Color c = b.colors.orange;
            // Gradients are rebuilt only on the first draw or when the beam's yellow or orange
            // colour changes.
            if (!t.Colored || t.Yellow != b.colors.yellow || t.Orange != c)
            {
                t.Colored = true;
                t.Yellow = b.colors.yellow;
                t.Orange = c;
                t.Glow.colorGradient = Grad(c, c, 0.2f, 0f);
                t.Body.colorGradient = Grad(b.colors.yellow, c, 0.95f, 0.3f);
                t.Core.colorGradient = Grad(Color.white, b.colors.yellow, 1f, 0.65f);
            }
            t.Glow.widthMultiplier = width * 1.4f;
            // Body and Core use the width stored in Patch_BeamObject_Hide_Aqua.Widths for this id
            // when one exists, otherwise the passed width. Glow always uses 1.4 times the passed
            // width.
            float actual = Patch_BeamObject_Hide_Aqua.Widths.TryGetValue(b.id, out float hidden) ? hidden : width;
            t.Body.widthMultiplier = actual;
            t.Core.widthMultiplier = actual * 0.5f;
            Vector2 up = new Vector2(-dir.y, dir.x);
            float now = Time.time;
            for (int i = 0; i < TaperPoints; i++)
            {
                // f runs from 0 to 1 over the points. The wobble is multiplied by f, so the start
                // stays anchored, and its peak is 0.2 times width. With width 1.2, the end can
                // shift by up to 0.24.
                float f = i / (float)(TaperPoints - 1);
                float wob = (Mathf.Sin(now * 21f + f * 9f) * 0.12f + Mathf.Sin(now * 13f - f * 15f) * 0.08f) * f * width;
                Vector3 p = from + dir * (dist * f) + up * wob;
                t.Glow.SetPosition(i, p);
                // Only the glow wobbles; body and core stay on the straight beam line.
                t.Body.SetPosition(i, from + dir * (dist * f));
                t.Core.SetPosition(i, from + dir * (dist * f));
            }
            DebugTapers++;
            DebugTaperWidth = width;
        }
        /// <summary>
        /// Looks at every taper not stamped this frame. Destroyed ones are dropped from the
        /// dictionary, and the rest are disabled but kept for when their id reappears.
        /// </summary>
        private void HideOldTapers()
        {
            taperGone.Clear();
            foreach (KeyValuePair<int, Taper> kv in tapers)
                if (kv.Value.Seen != taperFrame)
                {
                    if (kv.Value.Body == null) taperGone.Add(kv.Key);
                    else kv.Value.Glow.enabled = kv.Value.Body.enabled = kv.Value.Core.enabled = false;
                }
            foreach (int k in taperGone) tapers.Remove(k);
        }

        public static AquaRayFx Instance { get; private set; }

        /// <summary>
        /// Adds the component to host and publishes it as Instance. OnDestroy clears Instance only
        /// if it still points to this component.
        /// </summary>
        public static void Attach(GameObject host)
        {
            AquaRayFx.Instance = host.AddComponent<AquaRayFx>();
        }
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // The material is created by NewLine or Take, so this component destroys it.
            if (lineMat != null) Destroy(lineMat);
        }

        /// <summary>The ray's own colour - the start colour of the gun's rayParticle.</summary>
        public static Color RayColor(MonoBehaviour gun)
        {
            Color dflt = new Color(0.75f, 1f, 0.85f, 1f);
            if (gun == null) return dflt;
            try
            {
                Type t = gun.GetType();
                // Looks up the field once per gun type. A missing field stores null and falls back
                // to dflt.
                if (!particleField.TryGetValue(t, out System.Reflection.FieldInfo f))
                    particleField[t] = f = AccessTools.Field(t, "rayParticle");
                ParticleSystem p = f != null ? f.GetValue(gun) as ParticleSystem : null;
                if (p == null) return dflt;
                ParticleSystem.MinMaxGradient grad = p.main.startColor;
                Color c;
                // TwoColors takes the midpoint of the two colours. TwoGradients samples
                // gradientMax at 0.5. Every other mode samples gradient at 0.5.
                switch (grad.mode)
                {
                    case ParticleSystemGradientMode.Color: c = grad.color; break;
                    case ParticleSystemGradientMode.TwoColors: c = Color.Lerp(grad.colorMin, grad.colorMax, 0.5f); break;
                    case ParticleSystemGradientMode.TwoGradients: c = grad.gradientMax != null ? grad.gradientMax.Evaluate(0.5f) : dflt; break;
                    default: c = grad.gradient != null ? grad.gradient.Evaluate(0.5f) : dflt; break;
                }
                c.a = 1f;
                // keep its hue but make sure it reads against the water
                float b = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                if (b < 0.6f && b > 0.01f) c = new Color(c.r / b * 0.75f, c.g / b * 0.75f, c.b / b * 0.75f, 1f);
                return c;
            }
            catch (Exception) { return dflt; }
        }

        /// <summary>
        /// Reuses a pooled effect and re-enables its four renderers, or builds a new set parented
        /// to this object.
        /// </summary>
        private Dying Take()
        {
            if (pool.Count > 0)
            {
                Dying d = pool.Pop();
                d.Line.enabled = d.Glow.enabled = d.Ring.enabled = true;
                d.Core.enabled = d.Line.enabled;
                return d;
            }
            if (lineMat == null)
                lineMat = new Material(Shader.Find("Sprites/Default"));
            return new Dying
            {
                Line = NewLine("RayDie", 3),
                Core = NewLine("RayDieCore", 4),
                Glow = NewSprite("RayDieGlow", AquaSprites.Dot, 5),
                Ring = NewSprite("RayDieRing", AquaSprites.Bubble, 5)
            };
        }
        /// <summary>
        /// Creates a world-space line under this object with 26 points (Points). TaperLine changes
        /// the count to 14.
        /// </summary>
        private LineRenderer NewLine(string name, int order)
        {
            if (lineMat == null)
                lineMat = new Material(Shader.Find("Sprites/Default"));
            GameObject go = new GameObject("MitarelMod_Aqua_" + name);
            go.transform.SetParent(transform, false);
            LineRenderer l = go.AddComponent<LineRenderer>();
            l.useWorldSpace = true;
            l.positionCount = Points;
            l.sharedMaterial = lineMat;
            l.sortingLayerName = "effect";
            l.sortingOrder = order;
            l.numCapVertices = 3;
            return l;
        }
        private SpriteRenderer NewSprite(string name, Sprite sprite, int order)
        {
            GameObject go = new GameObject("MitarelMod_Aqua_" + name);
            go.transform.SetParent(transform, false);
            SpriteRenderer s = go.AddComponent<SpriteRenderer>();
            s.sprite = sprite;
            s.sortingLayerName = "effect";
            s.sortingOrder = order;
            return s;
        }

        /// <summary>A ray reaching max distance fizzles here.</summary>
        internal static int DebugFizzles;
        internal static int DebugBeamEnds;
        /// <summary>
        /// Normalises dir, falling back to right when it is near zero. It then queues a Dying
        /// effect and, if AquaParticles exists, bursts 22 glow sparks at the tip plus 14 bubbles
        /// along the ray. Finally it plays a sound unless the shared timer is still running.
        /// </summary>
        public void Fizzle(Vector2 from, Vector2 dir, float range, Color col)
        {
            DebugFizzles++;
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector2.right;
            Dying d = Take();
            d.From = from; d.Dir = dir; d.Range = range; d.Life = 0f; d.Col = col;
            d.Phase = UnityEngine.Random.value * 6.28f;
            dying.Add(d);
            Vector2 tip = from + dir * range;
            AquaParticles p = AquaParticles.Instance;
            if (p != null)
            {
                Vector2 side = new Vector2(-dir.y, dir.x);
                for (int i = 0; i < 22; i++)
                {
                    float lat = UnityEngine.Random.Range(-1f, 1f);
                    // Velocity is mostly forward (1.5 to 5.5) with a sideways part that has the
                    // same sign as the spark's lateral offset, and the whole is scaled by 0.6 to
                    // 1.
                    Vector2 v = (dir * UnityEngine.Random.Range(1.5f, 5.5f) + side * lat * UnityEngine.Random.Range(1f, 4f)) * UnityEngine.Random.Range(0.6f, 1f);
                    Color c = Color.Lerp(col, Color.white, UnityEngine.Random.value * 0.4f);
                    c.a = 0.9f;
                    p.Emit(AquaParticles.Kind.Glow, tip + side * lat * 0.3f, v, UnityEngine.Random.Range(0.1f, 0.22f), UnityEngine.Random.Range(0.5f, 1.1f), c, float.NegativeInfinity, 0.05f);
                }
                for (int i = 0; i < TaperPoints; i++)
                {
                    // s places each bubble between 45% and 105% of range, and bubbles further out
                    // are larger.
                    float s = Mathf.Lerp(0.45f, 1.05f, UnityEngine.Random.value);
                    p.Emit(AquaParticles.Kind.Bubble, from + dir * range * s + UnityEngine.Random.insideUnitCircle * 0.35f,
                        new Vector2(UnityEngine.Random.Range(-0.8f, 0.8f), UnityEngine.Random.Range(0.5f, 1.8f)),
                        UnityEngine.Random.Range(0.12f, 0.3f) * (0.6f + s * 0.6f), UnityEngine.Random.Range(1.5f, 3f), new Color(1f, 1f, 1f, 0.85f), float.NegativeInfinity, 0f);
                }
            }
            // The sound timer is shared with Beams and counts down in LateUpdate. Here it blocks
            // another fizzle sound for 0.08 s.
            if (sound <= 0f)
            {
                MiraVia.Shared.ModAudio.Play(DeepSounds.Fizz, 0.4f, UnityEngine.Random.Range(0.9f, 1.15f));
                sound = 0.08f;
            }
        }
        private float sound;
        private Material lineMat;
        private const int Points = 26;
        /// <summary>
        /// Extra length drawn beyond range, where the dying ray trails off.
        /// </summary>
        private const float Tail = 2.4f;
        /// <summary>
        /// Lifetime of a fizzle effect in seconds. The same value is also used as a gradient key
        /// position and as a start width.
        /// </summary>
        private const float LifeTime = 0.55f;

        private void LateUpdate()
        {
            // Caps dt at 0.05 s so a long frame does not jump effects too far ahead.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            sound -= dt;

            // Iterates backwards so RemoveAt does not skip the next element.
            for (int i = dying.Count - 1; i >= 0; i--)
            {
                Dying d = dying[i];
                d.Life += dt;
                float k = d.Life / LifeTime;
                // A finished effect is hidden and pushed to pool for Take to reuse.
                if (k >= 1f)
                {
                    d.Line.enabled = d.Glow.enabled = d.Ring.enabled = false;
                    d.Core.enabled = d.Line.enabled;
                    pool.Push(d);
                    dying.RemoveAt(i);
                    continue;
                }
                DrawDying(d, k);
            }
            Beams(dt);
        }
        /// <summary>
        /// k is the life fraction in [0, 1). fade = 1 - k², so at k = 0.5 alpha is scaled by 0.75.
        /// </summary>
        private void DrawDying(Dying d, float k)
        {
            float len = d.Range + Tail;
            Vector2 side = new Vector2(-d.Dir.y, d.Dir.x);
            float fade = 1f - k * k;
            for (int i = 0; i < Points; i++)
            {
                float dist = i / (float)(Points - 1) * len;
                // age stays 0 until 45% of range, then ramps to 1 at the end of the tail. For
                // example, with range 10 and len 12.4, age is 0 at dist 4.5 and 1 at dist 12.4, so
                // the wobble grows toward the tip.
                float age = Mathf.Clamp01((dist - d.Range * 0.45f) / (len - d.Range * 0.45f));
                float wob = Mathf.Sin(dist * 2.6f - d.Life * 26f + d.Phase) * 0.28f * age * age +
                            Mathf.Sin(dist * 6.1f + d.Life * 31f) * 0.08f * age;
                Vector2 p = d.From + d.Dir * dist + side * wob;
                d.Line.SetPosition(i, p);
                d.Core.SetPosition(i, p);
            }
            // w is the gradient position of the tip. For range 10, w = 10 / 12.4 ≈ 0.81, and the
            // tail occupies the rest.
            float w = d.Range / len;
            Gradient grad = new Gradient();
            Color c = d.Col;
            grad.SetKeys(
                new[] {
                    new GradientColorKey(c, 0f),
                    new GradientColorKey(Color.Lerp(c, Color.white, 0.2f), w * 0.6f),
                    new GradientColorKey(c, w),
                    new GradientColorKey(new Color(0.6f, 0.9f, 1f), 1f)
                },
                new[] {
                    new GradientAlphaKey(0.75f * fade, 0f),
                    new GradientAlphaKey(0.6f * fade, w * LifeTime),
                    new GradientAlphaKey(0.28f * fade, w),
                    new GradientAlphaKey(0.08f * fade, w + (1f - w) * 0.5f),
                    new GradientAlphaKey(0f, 1f)
                });
            d.Line.colorGradient = grad;
            // Width goes from 0.55 at the start to 0.38 at the tip, then to 0.05 at the end of the
            // tail.
            d.Line.widthCurve = new AnimationCurve(new Keyframe(0f, LifeTime), new Keyframe(w, 0.38f), new Keyframe(1f, 0.05f));
            Gradient cg = new Gradient();
            cg.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.Lerp(c, Color.white, 0.5f), w), new GradientColorKey(c, 1f) },
                new[] { new GradientAlphaKey(0.9f * fade, 0f), new GradientAlphaKey(0.35f * fade, w * 0.8f), new GradientAlphaKey(0f, w + (1f - w) * 0.25f), new GradientAlphaKey(0f, 1f) });
            d.Core.colorGradient = cg;
            d.Core.widthCurve = new AnimationCurve(new Keyframe(0f, 0.16f), new Keyframe(w, 0.07f), new Keyframe(1f, 0.02f));

            Vector2 tip = d.From + d.Dir * d.Range;
            d.Glow.transform.position = tip;
            // The glow grows with sqrt(k) and fades linearly; the ring grows linearly from 0.6 to
            // 3.4.
            d.Glow.transform.localScale = Vector3.one * Mathf.Lerp(1.4f, 4.2f, Mathf.Sqrt(k));
            d.Glow.color = new Color(c.r, c.g, c.b, LifeTime * (1f - k));
            d.Ring.transform.position = tip;
            d.Ring.transform.localScale = Vector3.one * Mathf.Lerp(0.6f, 3.4f, k);
            d.Ring.color = new Color(Mathf.Lerp(c.r, 1f, 0.5f), Mathf.Lerp(c.g, 1f, 0.5f), Mathf.Lerp(c.b, 1f, 0.5f), 0.7f * (1f - k));
        }
        /// <summary>
        /// Draws the effects for live underwater beams, then hides end sprites and tapers that were
        /// not refreshed this frame.
        /// </summary>
        private void Beams(float dt)
        {
            DetPhysics d = DetPhysics.Get();
            AquaParticles p = AquaParticles.Instance;
            // Clearing and restamping happen even when the water or physics is inactive, so in
            // that case every end sprite and taper gets hidden below.
            beamSeen.Clear();
            taperFrame++;
            if (d != null && p != null && MiraVia.Shared.AquaWater.Active)
            {
                int n = Mathf.Min(beamCountRef(d), d.beamBodies.Length);
                float surface = (float)MiraVia.Shared.AquaWater.Surface;
                for (int i = 0; i < n; i++)
                {
                    DetPhysics.BeamBody b = d.beamBodies[i];
                    // Skips beams with no length and beams whose start is at or above the water
                    // surface.
                    if (b.distance <= Fix.Zero) continue;
                    if ((float)b.position.y >= surface) continue;
                    // g is the beam scale clamped to 0.1 to 1, and it widens particle spread at
                    // the tip.
                    float g = Mathf.Clamp((float)b.scale, 0.1f, 1f);
                    float reach = (float)AquaBeam.Reach(b.timePassed);
                    Vector2 from = (Vector2)b.position;
                    Vector2 dir = ((Vector2)b.direction).normalized;
                    float dist = (float)b.distance;
                    Color col = b.colors.orange;
                    col.a = 1f;

                    // Taper width is at least 1.2.
                    float w = Mathf.Max(1.2f, (float)d.beamWidth * (float)b.scale * 2.2f);
                    DrawTaper(ref b, w, from, dir, dist);
                    // The chance per frame is dt × 30 × dist / 8. At 60 fps with dist 8, that is
                    // 0.5. Values above 1 still emit only one bubble.
                    if (UnityEngine.Random.value < dt * 30f * dist / 8f)
                        p.Emit(AquaParticles.Kind.Bubble,
                            from + dir * UnityEngine.Random.Range(0.5f, dist) + UnityEngine.Random.insideUnitCircle * 0.5f * g,
                            new Vector2(UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(0.6f, 1.6f)),
                            UnityEngine.Random.Range(0.1f, 0.26f), UnityEngine.Random.Range(1.2f, 2.6f), new Color(1f, 1f, 1f, 0.8f), float.NegativeInfinity, 0f);

                    // A beam whose length is within 4% of its reach is treated as ending in the
                    // water.
                    if (dist >= reach * 0.96f)
                    {
                        // Hides the game's hit animation at the same index as this beam.
                        BeamHitAnim[] pool = hitPoolRef(d);
                        if (i < pool.Length && pool[i] != null && pool[i].gameObject.activeSelf)
                            pool[i].gameObject.SetActive(false);
                        DebugBeamEnds++;
                        beamSeen.Add(b.id);
                        Vector2 tip = from + dir * dist;
                        // Creates the end sprite lazily, and again if Unity has destroyed it.
                        if (!beamEnds.TryGetValue(b.id, out SpriteRenderer s) || s == null)
                            beamEnds[b.id] = s = NewSprite("BeamEnd", AquaSprites.Dot, 6);
                        s.enabled = true;
                        s.transform.position = tip;
                        // The scale pulses between 1.85 and 2.55, times 0.5 + g.
                        s.transform.localScale = Vector3.one * (2.2f + Mathf.Sin(Time.time * 23f) * 0.35f) * (0.5f + g);
                        s.color = new Color(col.r, Mathf.Lerp(col.g, 1f, 0.3f), col.b, 0.5f);

                        Vector2 side = new Vector2(-dir.y, dir.x);
                        // The chance is dt × 70, which at 60 fps is about 1.17, so a spark is
                        // emitted every frame. At lower rates sparks are emitted every frame as
                        // well, since dt only grows.
                        if (UnityEngine.Random.value < dt * 70f)
                        {
                            float lat = UnityEngine.Random.Range(-1f, 1f);
                            Color c = Color.Lerp(col, b.colors.yellow, UnityEngine.Random.value);
                            c.a = 0.9f;
                            p.Emit(AquaParticles.Kind.Glow, tip + side * lat * 0.4f * g,
                                dir * UnityEngine.Random.Range(1.5f, 4.5f) + side * lat * UnityEngine.Random.Range(1f, 3.5f),
                                UnityEngine.Random.Range(0.12f, 0.24f) * (0.6f + g), UnityEngine.Random.Range(0.4f, 0.9f),
                                c, float.NegativeInfinity, 0f);
                        }
                        if (UnityEngine.Random.value < dt * 40f)
                            p.Emit(AquaParticles.Kind.Bubble, tip + UnityEngine.Random.insideUnitCircle * 0.6f * g,
                                new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(1f, 2.5f)),
                                UnityEngine.Random.Range(0.15f, 0.35f), UnityEngine.Random.Range(1.2f, Tail), new Color(1f, 1f, 1f, 0.85f), float.NegativeInfinity, 0f);
                        if (UnityEngine.Random.value < dt * 6f)
                            p.Emit(AquaParticles.Kind.Dust, tip + dir * 0.4f, dir * UnityEngine.Random.Range(0.5f, 1.5f) + Vector2.up * 0.6f,
                                UnityEngine.Random.Range(0.6f, 1f), UnityEngine.Random.Range(1.2f, 2f), new Color(0.9f, 0.95f, 1f, 0.14f), float.NegativeInfinity, 0.8f);
                        // Plays a quieter, lower-pitched fizz at a random rate. The sound is
                        // blocked for 0.2 s afterwards and is also held off by any running Fizzle
                        // timer.
                        if (sound <= 0f && UnityEngine.Random.value < dt * 3f)
                        {
                            MiraVia.Shared.ModAudio.Play(DeepSounds.Fizz, 0.18f, UnityEngine.Random.Range(0.7f, 0.9f));
                            sound = 0.2f;
                        }
                    }
                }
            }
            // End sprites whose id did not reach its end this frame are disabled.
            foreach (KeyValuePair<int, SpriteRenderer> kv in beamEnds)
                if (kv.Value != null && !beamSeen.Contains(kv.Key))
                    kv.Value.enabled = false;
            HideOldTapers();
        }
    }
}
