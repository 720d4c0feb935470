/*
 * Turns each hazard in SandHazards.Live into sprites, sounds, particles and ground shaping, and
 * only reads the hazards themselves. LateUpdate keeps one View per hazard Id, builds it with Make
 * the first time the Id appears, stamps it with the frame time and passes it to Show. Show
 * branches on the hazard kind and reads the hazard's phase and elapsed time T every frame. During
 * the windup phase Tell draws a pulsing mat and beam, which HideTell fades out afterwards, and
 * Stage makes each burst of sound and sand fire once per step. When a hazard leaves Live, Finish
 * and Drop destroy its renderers and close its pit; crabs that had surfaced first burrow for
 * CrabLeaveTime seconds.
 */
using System;
using System.Collections.Generic;
using MiraVia.Shared;
using UnityEngine;
using Random = UnityEngine.Random;

namespace MiraVia.Maps.Aqua
{
    /// <summary>
    /// Draws the sand hazards: the warning tells, the shapes that rise, the swinging
    /// treasure chest, the burstings. All of it is presentation over
    /// <see cref="SandHazards"/>.
    /// </summary>
    internal sealed class SandHazardLook : MonoBehaviour
    {
        /// <summary>
        /// Set by Attach. Tell and ShowWorm read its Deep flag, and LateUpdate passes it on to the
        /// lone kraken visual.
        /// </summary>
        private AquaMapDef map;
        /// <summary>
        /// Fetched lazily in LateUpdate and retried every frame while it is still null. Every
        /// particle call checks it or goes through a null-conditional.
        /// </summary>
        private AquaParticles fx;
        /// <summary>
        /// Incremented once for each View that Make builds.
        /// </summary>
        internal static int DebugViews;
        /// <summary>
        /// Seconds that a crab view lingers after its hazard has left Live. With seven crabs, the
        /// last one starts at 6 × 0.08 = 0.48 s and finishes its 0.55 s dive at 1.03 s, so every
        /// crab is under the sand before Drop runs.
        /// </summary>
        private const float CrabLeaveTime = 1.15f;
        private int behindSand = 5;          // above ground decor, below SandBed
        private int overSand = 7;            // on top of everything
        /// <summary>
        /// Keyed by hazard Id. An entry lives while its Id keeps appearing in SandHazards.Live,
        /// plus the crab burrowing time.
        /// </summary>
        private readonly Dictionary<int, View> views = new();
        /// <summary>
        /// Scratch list of Ids to remove, reused every frame. Entries cannot be removed from views
        /// while it is being enumerated.
        /// </summary>
        private readonly List<int> gone = new();

        // One hazard's shapes, pooled.
        private sealed class View
        {
            /// <summary>
            /// The hazard this view was built for. It is still read after the hazard has left Live,
            /// by Finish, CrabsLeave and PitKey.
            /// </summary>
            public SandHazards.Hazard Sim;
            /// <summary>
            /// Meaning depends on the kind. A is the body (moray, chest, worm head, hot spot or
            /// eye), B the lid or eye slit, C the chest inside, D and G the teeth, E the eyes and F
            /// the tongue. Tell creates Crack and Beam lazily.
            /// </summary>
            public SpriteRenderer A, B, C, D, E, F, G, Crack, Beam;
            /// <summary>
            /// Countdown that Show lowers by dt every frame. Rumble, the worm's windup grit and the
            /// geyser fizz each rearm it when it reaches zero, so they share one cadence.
            /// </summary>
            public float Tick;
            /// <summary>
            /// Time.time of the last frame in which the hazard was in Live. LateUpdate compares it
            /// for exact equality with the current frame's time.
            /// </summary>
            public float Seen;
            public float Lean;
            public int Stage;              // 0 silent, 1 acted, 2 landed
            /// <summary>
            /// Set to 1 by Dread, or by the gas windup sound, so their one-shot audio plays once
            /// per windup. Show clears it on any frame that is outside the windup phase.
            /// </summary>
            public float Bubble = 0f;
            public float LeaveT = 0f;      // the crabs burrow
            /// <summary>
            /// One bit per crab, marking the crabs whose dig-in burst and sound have already
            /// played. A uint covers up to 32 crabs, and Make creates seven.
            /// </summary>
            public uint Dug;
            public readonly List<SpriteRenderer> Crabs = new();
            /// <summary>
            /// One x offset per crab, in [-2.4, 2.4], at the same index as Crabs.
            /// </summary>
            public readonly List<float> Offsets = new();
            /// <summary>
            /// +1 or -1: the side of x the target player stood on during the moray windup. The last
            /// value from the windup is kept for the strike.
            /// </summary>
            public int Face = 1;
            // The worm's train, head first; each part lags a little behind the next.
            public readonly List<SpriteRenderer> Back = new();
            /// <summary>
            /// One x position per Back segment. Every entry starts at the hazard's x, so the train
            /// begins stacked on one spot.
            /// </summary>
            public readonly List<float> Trail = new();
        }

        /// <summary>
        /// The only place where map is assigned. Show and Tell dereference it, so the component is
        /// expected to be added through this method.
        /// </summary>
        public static void Attach(GameObject host, AquaMapDef map) =>
            host.AddComponent<SandHazardLook>().map = map;

        /// <summary>
        /// Creates a child object under this component with a SpriteRenderer on the "background"
        /// sorting layer. Its owning View keeps the renderer until Drop destroys it.
        /// </summary>
        private SpriteRenderer Ren(string name, Sprite sprite, int order, Color color)
        {
            var go = new GameObject("MitarelMod_Hazard_" + name);
            go.transform.SetParent(transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.sortingLayerName = "background";
            sr.sortingOrder = order;
            sr.color = color;
            return sr;
        }

        private static float Rand(float a, float b) => UnityEngine.Random.Range(a, b);

        // The multiplied palette of the sand sprites at these tones.
        private static Color SandCol => AquaGroundFx.Debris(AquaStyle.DeepSand);

        // A little burst of whatever the sand is made of, at a touch.
        private void Sand(float x, float top, float s) =>
            fx?.SandBurst(new Vector2(x, top), Vector2.up, s, SandCol, top - 0.05f);

        /// <summary>
        /// Builds the renderers for one hazard's kind. Gas and Arm get none here: their Show
        /// branches only use the Crack and Beam that Tell creates. Worm and Eye play their entry
        /// sound here, on the first frame they are seen.
        /// </summary>
        private View Make(SandHazards.Hazard h)
        {
            var v = new View { Sim = h };
            float x = (float)h.X;

            switch (h.Kind)
            {
                case HazardKind.Crabs:
                    // Seven crabs, each scaled between 1.25 and 1.6 and offset up to 2.4 either
                    // side of x.
                    for (int i = 0; i < 7; i++)
                    {
                        var crab = Ren("Crab", AquaSprites.HazardCrab, overSand, Color.white);
                        crab.transform.localScale = Vector3.one * Rand(1.25f, 1.6f);
                        v.Crabs.Add(crab);
                        v.Offsets.Add(Rand(-2.4f, 2.4f));
                    }
                    break;
                case HazardKind.Moray:
                    v.A = Ren("Moray", AquaSprites.HazardMoray, behindSand, Color.white);
                    v.A.enabled = false;
                    break;
                case HazardKind.Chest:
                    // The inside, eyes, tongue and teeth use sorting orders 1 to 4, under
                    // behindSand (5), so the chest body and lid cover them whenever the lid is
                    // shut. !h.Good selects the mimic's inside.
                    v.C = Ren("ChestInside", AquaSprites.HazardChestInside(!h.Good), 1, Color.white);
                    v.A = Ren("Chest", AquaSprites.HazardChest(false), behindSand, Color.white);
                    v.B = Ren("ChestLid", AquaSprites.HazardChest(true), behindSand, Color.white);
                    if (!h.Good)
                    {
                        v.E = Ren("ChestEyes", AquaSprites.HazardChestEyes, 2, Color.white);
                        v.F = Ren("ChestTongue", AquaSprites.HazardTongue, 3, Color.white);
                        v.D = Ren("ChestTeethLow", AquaSprites.HazardChestTeeth(false), 4, Color.white);
                        v.G = Ren("ChestTeethUp", AquaSprites.HazardChestTeeth(true), 4, Color.white);
                        // The mouth goes with the lid: it rises with it.
                        v.G.transform.SetParent(v.B.transform, false);
                        // G is never positioned again in ShowChest. As a child of the lid it moves
                        // and turns with the lid, 0.9 below the lid's centre.
                        v.G.transform.localPosition = new Vector3(0f, -0.9f, 0f);
                    }
                    break;
                case HazardKind.Worm:
                    v.A = Ren("Worm", AquaSprites.HazardWorm, behindSand, Color.white);
                    // Five segments scaled from 1.15 down to 1.15 − 4 × 0.13 = 0.63, so the train
                    // tapers away from the head.
                    for (int i = 0; i < 5; i++)
                    {
                        var part = Ren("WormBack", AquaSprites.HazardWormBack, behindSand, Color.white);
                        part.transform.localScale = Vector3.one * (1.15f - i * 0.13f);
                        v.Back.Add(part);
                        v.Trail.Add(x);
                    }
                    ModAudio.Play(DeepSounds.Monster, 0.42f, 0.52f); // the worming coil
                    break;
                case HazardKind.Geyser:
                    // Starts fully transparent. ShowGeyser raises its alpha as the windup
                    // progresses.
                    v.A = Ren("Hot", AquaSprites.HazardHotSpot, overSand, new Color(1f, 0.28f, 0.08f, 0f));
                    break;
                case HazardKind.Eye:
                    // Drawn one sorting order under the slit, so the slit sits on top of the eye.
                    v.A = Ren("Eye", AquaSprites.HazardEye, behindSand - 1, Color.white);
                    v.B = Ren("EyeSlit", AquaSprites.HazardEyeSlit, behindSand, Color.white);
                    ModAudio.Play(DeepSounds.Monster, 0.6f, 0.6f);
                    break;
            }
            DebugViews++;
            return v;
        }

        /// <summary>
        /// Destroys every renderer the view owns, including the lazily created Crack and Beam. It
        /// calls SetPit for every kind, not only the worm, with zeros where the worm passed its x
        /// and depth.
        /// </summary>
        private void Drop(View v)
        {
            foreach (var r in new[] { v.G, v.A, v.B, v.C, v.D, v.E, v.F, v.Crack, v.Beam })
                if (r != null) Destroy(r.gameObject);
            foreach (var c in v.Crabs) if (c != null) Destroy(c.gameObject);
            foreach (var b in v.Back) if (b != null) Destroy(b.gameObject);
            // The pit closes as whatever made it goes: everything has let go.
            SandField.Instance?.SetPit(PitKey(v.Sim), 0f, 1f, 0f);
        }

        /// <summary>
        /// Offsets the Id so the pit has its own key in SandField; for example, Id 12 gives 300012.
        /// The worm opens its pit with this key and Drop closes it with the same key.
        /// </summary>
        private static int PitKey(SandHazards.Hazard h) => 300000 + h.Id;

        // The warning that the rule asks for: a bright mat where it will begin.
        private void Tell(View v, float x, float top, float wide, float k, Color col, float dt)
        {
            if (v.Crack == null)
                v.Crack = Ren("Fissure", AquaSprites.HazardFissure, overSand, Color.clear);
            float a = Mathf.Clamp01(k);
            v.Crack.enabled = true;
            v.Crack.transform.position = new Vector3(x, top + SandField.HeightAt(x) + 0.05f, 0f);
            // Width grows from 45% to 100% of wide / 3.2. For example, wide 2.6 and a 0.5 give a
            // width of 0.8125 × 0.725 ≈ 0.59.
            v.Crack.transform.localScale = new Vector3(wide / 3.2f * (0.45f + 0.55f * a),
                1f + a * 0.9f, 1f);
            // p pulses between 0.44 and 1, and it pulses faster as a grows: from 9 up to 21
            // radians per second.
            float p = 0.72f + 0.28f * Mathf.Sin(Time.time * (9f + a * 12f));
            // Reaches full strength once a passes 2/3, before any pulsing is applied.
            v.Crack.color = new Color(col.r, col.g, col.b, Mathf.Clamp01(a * 1.5f) * p);
            // A beam of light over the spot, growing as the thing nears.
            if (v.Beam == null)
            {
                v.Beam = Ren("Beam", AquaSprites.LightRay, overSand, Color.clear);
                // Turned upside down once, when the beam is created; later frames only move, scale
                // and tint it.
                v.Beam.transform.rotation = Quaternion.Euler(0f, 0f, 180f);
            }
            v.Beam.enabled = true;
            v.Beam.transform.position = new Vector3(x, top + SandField.HeightAt(x) + 0.05f, 0f);
            v.Beam.transform.localScale = new Vector3(wide * 0.95f, 0.42f + 0.34f * a, 1f);
            v.Beam.color = new Color(col.r, col.g, col.b, (0.26f + 0.64f * a) * p);
            // And the sand lifts a little, for a moment.
            SandField.Instance?.Pile(x, wide * 0.8f, 0.3f + 0.5f * a, dt);
            // In the deep, the spot flickers now and then.
            if (map.Deep && Random.value < dt * 9f)
                DeepDark.Instance?.AddFlash(new Vector2(x, top + 1.2f), 10f + wide * 2.5f, 0.25f + 0.4f * a);
            // And grits come off it as it tenses.
            if (fx != null && Random.value < dt * (10f + a * 34f))
            {
                var p_ = new Vector2(x + Rand(-wide, wide) * 0.7f, top + 0.06f);
                fx.Emit(AquaParticles.Kind.Grain, p_,
                    new Vector2(Rand(-1.4f, 1.4f), Rand(2.5f, 5.5f + a * 5f)),
                    Rand(0.07f, 0.13f), Rand(0.6f, 1.1f), SandCol);
            }
        }

        /// <summary>
        /// Fades the crack at 2.5 alpha per second and the beam at 3 per second, so a full-strength
        /// crack is gone after 0.4 s. It disables each renderer once its alpha drops to 0.01 or
        /// below. If Tell never ran for this view, it does nothing.
        /// </summary>
        private static void HideTell(View v, float dt)
        {
            if (v.Crack == null) return;
            Color c = v.Crack.color;
            c.a = Mathf.MoveTowards(c.a, 0f, dt * 2.5f);
            v.Crack.color = c;
            v.Crack.enabled = c.a > 0.01f;
            if (v.Beam != null)
            {
                c = v.Beam.color;
                c.a = Mathf.MoveTowards(c.a, 0f, dt * 3f);
                v.Beam.color = c;
                v.Beam.enabled = c.a > 0.01f;
            }
        }

        /// <summary>
        /// Plays on the first windup frame of a view that has not yet acted. Stage only rises, so a
        /// view that has already reached stage 1 never shivers again.
        /// </summary>
        private void Dread(View v, float x)
        {
            // One shiver, and nothing after it: what will follow belongs to the
            // spot itself, not to the air.
            if (v.Stage == 0 && v.Bubble <= 0f)
            {
                v.Bubble = 1f;
                ModAudio.Play(DeepSounds.Collapse, 0.3f, 0.6f);
                ModAudio.Play(DeepSounds.Crack, 0.26f, 0.6f);
            }
        }

        private void LateUpdate()
        {
            if (fx == null) fx = AquaParticles.Instance;
            // Caps dt at 0.05 s, so a long frame cannot jump fades, piles or trails too far in one
            // step.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            float now = Time.time;
            // A lone kraken gets its visual, once.
            if (KrakenSim.Lone && KrakenVisual.Instance == null)
                KrakenVisual.CreateLone(map, transform);
            foreach (var h in SandHazards.Live)
            {
                // The first sighting builds the view, and every later frame reuses it.
                if (!views.TryGetValue(h.Id, out var v)) views[h.Id] = v = Make(h);
                v.Seen = now;
                Show(v, dt, now);
            }
            gone.Clear();
            // Time.time is the same for the whole frame, so any view whose stamp differs was not
            // in Live this frame.
            foreach (var kv in views) if (kv.Value.Seen != now) gone.Add(kv.Key);
            foreach (int id in gone)
            {
                var v = views[id];
                // The crabs burrow away before their shapes are dropped.
                if (v.Sim.Kind == HazardKind.Crabs && v.Stage > 0 && v.LeaveT < CrabLeaveTime)
                {
                    v.LeaveT += dt;
                    CrabsLeave(v);
                    continue;
                }
                // Finish runs before Drop, while the hazard's last X and Top are still at hand.
                Finish(v);
                Drop(v);
                views.Remove(id);
            }
        }

        // What is left where a thing was, once it has let go of the ground.
        private void Finish(View v)
        {
            // A final puff of sand for the three kinds that sink back into the ground. Other kinds
            // leave nothing behind.
            var h = v.Sim;
            float x = (float)h.X;
            float top = (float)h.Top;
            if (h.Kind == HazardKind.Crabs || h.Kind == HazardKind.Moray
                || h.Kind == HazardKind.Worm)
                Sand(x, top, 0.5f);
        }

        private void Show(View v, float dt, float now)
        {
            var h = v.Sim;
            float x = (float)h.X;
            float top = (float)h.Top;
            float t = (float)h.T;
            // Only the windup counts as the warning; aim and later phases are handled inside each
            // kind's own branch or Show method.
            bool warn = h.Phase == HazardPhase.Windup;
            v.Tick -= dt;
            // Cleared outside the windup, so the next windup can play its one-shot sounds again.
            if (!warn) v.Bubble = 0f;
            switch (h.Kind)
            {
                case HazardKind.Crabs:
                    // Width 2.6, with progress t / CrabWarn. Tell clamps the progress, so
                    // overshooting T does no harm.
                    if (warn) { Dread(v, x); Tell(v, x, top, 2.6f, t / (float)HazardTuning.CrabWarn, new Color(1f, 0.6f, 0.3f), dt); }
                    else HideTell(v, dt);
                    ShowCrabs(v, x, top, t, warn);
                    break;

                case HazardKind.Moray:
                {
                    if (warn)
                    {
                        Dread(v, x);
                        Rumble(v, x, top, 1.4f, 0.09f);
                        // The mat gathers toward the bite, so the moment is read.
                        float k = t / (float)HazardTuning.MorayWarn;
                        Tell(v, x, top, 1.9f, k, new Color(1f, 0.78f, 0.3f), dt);
                        SandField.Instance?.Pile(x, 1.5f, 0.3f, dt);
                        var p = PlayerHandler.Get()?.GetPlayer(h.Target);
                        // If the target player is right of x or level with it, Face is 1 and the
                        // moray is placed 1.3 to the left of x. Any other live player position
                        // gives -1 and the mirror image.
                        if (p != null && p.IsAlive) v.Face = (float)p.Position.x >= x ? 1 : -1;
                    }
                    else
                    {
                        HideTell(v, dt);
                        Stage(v, 1, () =>
                        {
                            Sand(x, top, 1.4f);
                            SandField.Instance?.Dent(x, 1.5f, 0.45f);
                            ModAudio.Play(DeepSounds.Chomp, 0.75f, 1.15f);
                            ModAudio.Play(DeepSounds.Monster, 0.3f, 1.5f); // what is coming behind it
                        });
                    }
                    // The jaw: snapping up, held, easing back.
                    float bulge = warn
                        ? Mathf.Clamp01((t - (float)HazardTuning.MorayWarn * 0.62f) / ((float)HazardTuning.MorayWarn * 0.38f)) * 0.09f
                        : 0f;
                    // Bell starts at 0, so the 0.09 floor keeps the jaw at the height where the
                    // windup bulge ended. The jaw's y is top − 8.5 + k2 × 6.3, which is about top
                    // − 2.2 at the peak where k2 is 1.
                    float k2 = warn ? bulge : Mathf.Max(0.09f, Bell(t, 0.42f, (float)HazardTuning.MorayTime));
                    v.A.flipX = v.Face < 0;
                    v.A.transform.position = new Vector3(x - v.Face * 1.3f, top - 8.5f + k2 * 6.3f, 0f);
                    v.A.enabled = true;
                    break;
                }

                case HazardKind.Gas:
                    if (warn)
                    {
                        float k = t / (float)HazardTuning.GasWarn;
                        Rumble(v, x, top, 1.8f, 0.07f);
                        Tell(v, x, top, 2.4f, k, new Color(0.55f, 1f, 0.5f), dt);
                        SandField.Instance?.Pile(x, 1.8f, 0.55f, dt);
                        // The bubble rate climbs from 16 to 56 per second as k goes from 0 to 1.
                        if (Random.value < dt * (16f + k * 40f))
                            fx?.Bubbles(new Vector2(x + Rand(-1.2f, 1.2f), top + 0.1f),
                                2, 0.2f, 1f + k * 2f, 0.2f + k * 0.14f);
                        // Shares the Bubble flag with Dread, so the bubble sound plays once per
                        // windup.
                        if (v.Bubble <= 0f)
                        {
                            v.Bubble = 1f;
                            ModAudio.Play(AquaSounds.Bubble, 0.5f, 0.85f);
                        }
                    }
                    else
                    {
                        HideTell(v, dt);
                        Stage(v, 1, () =>
                        {
                            SandField.Instance?.Dent(x, 2.4f, 0.6f);
                            Sand(x, top, 1.8f);
                            fx?.Bubbles(new Vector2(x, top + 0.5f), 46, 1.6f, 7f, 0.42f);
                            ModAudio.Play(AquaSounds.SplashOut, 0.55f, 0.7f); // breaking out
                        });
                    }
                    break;

                case HazardKind.Chest:
                    ShowChest(v, x, top, t, warn);
                    break;

                case HazardKind.Worm:
                    ShowWorm(v, x, top, t, dt);
                    break;

                case HazardKind.Geyser:
                    ShowGeyser(v, x, top, t, warn, dt);
                    break;

                case HazardKind.Eye:
                    ShowEye(v, x, top, t, warn, dt);
                    break;

                case HazardKind.Arm:
                    if (warn)
                    {
                        Dread(v, x);
                        Rumble(v, x, top, 1.5f, 0.1f);
                        Tell(v, x, top, 2.2f, t / (float)HazardTuning.ArmWarn, new Color(0.5f, 0.9f, 0.7f), dt);
                    }
                    else
                    {
                        HideTell(v, dt);
                        // The arm has no sprites here; after the warning it leaves only one burst
                        // of sand and one sound.
                        Stage(v, 1, () => { Sand(x, top, 1.5f); ModAudio.Play(DeepSounds.Squelch, 0.6f, 0.8f); });
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs act only when the stage actually rises, so every stage's effects play once. Steps
        /// can be skipped: reaching 2 directly means a later Stage(v, 1, …) never runs.
        /// </summary>
        private static void Stage(View v, int stage, Action act)
        {
            if (v.Stage >= stage) return;
            v.Stage = stage;
            act();
        }

        // A rising, landing, settling profile; 1 at t = rise, 0 at t = total.
        private static float Bell(float t, float rise, float total)
        {
            float a = Mathf.Clamp01(t / rise);
            float b = Mathf.Clamp01((total - t) / (total * 0.45f));
            return (1f - (1f - a) * (1f - a)) * b;
        }

        private void Rumble(View v, float x, float top, float wide, float depth)
        {
            // Limited to one stir every 0.14 s through Tick, which other effects on the same view
            // also rearm.
            if (v.Tick > 0f) return;
            v.Tick = 0.14f;
            SandField.Instance?.Dent(x + Rand(-wide, wide) * 0.5f, wide * 0.7f, depth);
            Sand(x + Rand(-wide, wide), top, 0.16f);
            ModAudio.Play(DeepSounds.SandStep, 0.2f, Rand(0.55f, 0.8f));
        }

        // ---- the creatures -------------------------------------------------

        private void ShowCrabs(View v, float x, float top, float t, bool warn)
        {
            if (warn)
            {
                // Until then only the ground stirs; the crabs stay hidden.
                Rumble(v, x, top, 2f, 0.05f);
                // Hidden every windup frame, so they only appear once the phase has moved on.
                foreach (var c in v.Crabs) c.enabled = false;
                return;
            }
            Stage(v, 1, () => { Sand(x, top, 0.9f); });
            // A negative Carried means the crabs are carrying nothing.
            bool carry = v.Sim.Carried >= 0;
            // Over the first 0.3 s each crab climbs from 1.2 below its resting height.
            float up = Mathf.Clamp01(t / 0.3f);
            for (int i = 0; i < v.Crabs.Count; i++)
            {
                var c = v.Crabs[i];
                // Carrying something, they bunch up, shake harder and kick up
                // what they scratch at.
                float spread = carry ? 0.55f : 1f;
                float shake = carry ? 30f : 15f;
                float wander = Mathf.Sin(Time.time * shake + i * 1.7f);
                float cx = x + v.Offsets[i] * spread + Mathf.Sin(Time.time * 2.1f + i) * 0.5f * spread;
                float cy = top - 0.08f + SandField.HeightAt(cx) - (1f - up) * 1.2f
                    + Mathf.Abs(wander) * (carry ? 0.2f : 0.06f);
                c.enabled = true;
                c.transform.position = new Vector3(cx, cy, 0f);
                c.transform.rotation = Quaternion.Euler(0f, 0f, wander * (carry ? 9f : 4f));
                // Even-indexed crabs are flipped. CrabsLeave reads flipX to decide which way each
                // crab digs.
                c.flipX = i % 2 == 0;
            }
            // Uses the uncapped Time.deltaTime for this rate, giving about 26 sand puffs a second
            // while the crabs are carrying something.
            if (carry && fx != null && Random.value < Time.deltaTime * 26f)
                Sand(x + Rand(-2f, 2f), top, 0.2f);
        }

        // The flock dives: each one burrows into the ground it was sitting on and
        // goes, one after another.
        private void CrabsLeave(View v)
        {
            // Reads Top from the hazard, which has already left Live; its last values are what the
            // crabs dig into.
            float top = (float)v.Sim.Top;
            for (int i = 0; i < v.Crabs.Count; i++)
            {
                var c = v.Crabs[i];
                // Each crab waits 0.08 s longer than the one before and then dives for 0.55 s. For
                // example, crab 3 starts at 0.24 s and is halfway down when LeaveT reaches 0.515.
                float delay = i * 0.08f;
                float k = (v.LeaveT - delay) / 0.55f;
                var p = c.transform.position;
                if (k <= 0f)
                {
                    // still in line, shuffling in place
                    float s = Mathf.Sin(Time.time * 26f + i);
                    c.transform.rotation = Quaternion.Euler(0f, 0f, s * 6f);
                    continue;
                }
                uint bit = 1u << i;
                // The burst and sound for a crab play only on the first frame of its dive.
                if ((v.Dug & bit) == 0)
                {
                    v.Dug |= bit;
                    Sand(p.x, top, 0.26f);
                    SandField.Instance?.Dent(p.x, 0.7f, 0.1f);
                    ModAudio.Play(DeepSounds.SandStep, 0.2f, Rand(1f, 1.3f));
                }
                if (Random.value < Time.deltaTime * 18f) Sand(p.x + Rand(-0.5f, 0.5f), top, 0.1f);
                // Nose down, scrabbling, sinking into the ground they scratched.
                float dir = c.flipX ? 1f : -1f;
                float dive = Mathf.Clamp01(k);
                c.transform.rotation = Quaternion.Euler(0f, 0f,
                    dir * (55f * dive) + Mathf.Sin(Time.time * 40f + i) * 8f * (1f - dive));
                // Sinks by dive squared, to 1.7 below the ground. The crab's x keeps drifting 0.5
                // per second the way it dives.
                p.y = top - 0.08f - dive * dive * 1.7f;
                p.x += dir * Time.deltaTime * 0.5f;
                c.transform.position = p;
                // Each crab hides once its own dive is complete; Drop destroys them all later.
                c.enabled = dive < 1f;
            }
        }

        private void ShowWorm(View v, float x, float top, float t, float dt)
        {
            var h = v.Sim;
            bool warn = h.Phase == HazardPhase.Windup;
            bool aim = h.Phase == HazardPhase.Aim;
            const float gap = 1.9f;
            // The train follows the head, so it reads as one body going by rather
            // than a rod at a stake.
            for (int i = 0; i < v.Trail.Count; i++)
            {
                float lead = i == 0 ? x : v.Trail[i - 1];
                float d = lead - v.Trail[i];
                // The first segment chases x at 40 units per second. Each later segment only moves
                // when it is more than gap from the segment ahead, and then stops exactly gap
                // behind it. The loop runs head first, so one pull travels down the whole train in
                // a single frame.
                if (i == 0) v.Trail[i] = Mathf.MoveTowards(v.Trail[i], lead, dt * 40f);
                else if (Mathf.Abs(d) > gap)
                    v.Trail[i] = lead - Mathf.Sign(d) * gap;
            }
            // 0 during the windup and rising over 0.35 s of aim. In any later phase the 9
            // saturates it to 1, so sink is 0 and every segment is hidden while the head strikes.
            float out_ = warn ? 0f : Mathf.Clamp01((aim ? t : 9f) / 0.35f);
            for (int i = 0; i < v.Back.Count; i++)
            {
                var seg = v.Back[i];
                float bx = v.Trail[i];
                float wave = 0.32f * Mathf.Sin(Time.time * 7f - i * 1.1f);
                // In the windup, segment i starts rising at 0.048 × i seconds and is fully up 0.4
                // s after that.
                float sink = warn ? Mathf.Clamp01(t / 0.4f - i * 0.12f) : 1f - out_;
                seg.enabled = sink > 0.02f;
                // Flipped when the front segment is left of the last one, so every segment faces
                // the way the train is travelling.
                seg.flipX = (v.Trail.Count > 1 ? v.Trail[0] - v.Trail[v.Trail.Count - 1] : 0f) < 0f;
                // A fully raised segment sits 0.55 below the ground, give or take the 0.32 wave.
                seg.transform.position = new Vector3(bx, top + SandField.HeightAt(bx) - 2.15f + sink * (1.6f + wave), 0f);
            }
            if (warn)
            {
                SandField.Instance?.Pile(x, 2.2f, 1.1f, dt);
                // A trench in the sand, under the light, where it is coming
                // through, with grits leaping up along the edge of it.
                Tell(v, x, top, 2.8f, 0.6f, new Color(1f, 0.3f, 0.16f), dt);
                // Rearms at 0.09 s, which overrides any value Rumble left; the worm never calls
                // Rumble.
                if (v.Tick <= 0f)
                {
                    v.Tick = 0.09f;
                    Sand(v.Trail[v.Trail.Count - 1] + Rand(-0.8f, 0.8f), top, 0.3f);
                    Sand(x + Rand(-1f, 1f), top, 0.34f);
                    ModAudio.Play(DeepSounds.SandStep, 0.34f, Rand(0.45f, 0.62f));
                }
            }
            else if (aim)
            {
                // It slows and points: the trench does the telling, and a pit
                // opens before the thing comes.
                float a = t / (float)HazardTuning.WormAim;
                // Progress runs from 0.5 to 1 across the aim phase, so the mat is already half lit
                // when aiming begins.
                Tell(v, x, top, 3.8f, 0.5f + a * 0.5f, new Color(1f, 0.2f, 0.12f), dt);
                Stage(v, 1, () =>
                {
                    // Opens the pit under PitKey. Drop closes it when the view goes; if the aim
                    // phase is never seen, Stage 2 skips this step and no pit opens.
                    SandField.Instance?.SetPit(PitKey(h), x, 3.4f, 1.15f);
                    ModAudio.Play(DeepSounds.Monster, 0.62f, 0.72f);
                    ModAudio.Play(DeepSounds.Collapse, 0.5f, 0.8f);
                });
                if (fx != null && Random.value < dt * 70f)
                {
                    // The walls of it slide in all along.
                    float flat_ = Random.value < 0.5f ? -1f : 1f;
                    // Grains start 2 to 5.5 to either side of x and fly inward.
                    fx.Emit(AquaParticles.Kind.Grain,
                        new Vector2(x + flat_ * Rand(2f, 5.5f), top + 0.05f),
                        new Vector2(-flat_ * Rand(5f, 9f), Rand(0.2f, 1f)),
                        Rand(0.07f, 0.12f), Rand(0.4f, 0.8f), SandCol);
                }
            }
            else
            {
                HideTell(v, dt);
                Stage(v, 2, () =>
                {
                    Sand(x, top, 2.8f);
                    SandField.Instance?.Dent(x, 3.2f, 0.9f);
                    ModAudio.Play(DeepSounds.Roar, 0.8f, 0.75f);
                    ModAudio.Play(DeepSounds.Chomp, 0.8f, 0.8f);
                    ModAudio.Play(DeepSounds.Monster, 0.55f, 1f);
                });
            }
            // The head rears up through the ground and sinks back.
            float y = warn ? 0f
                : aim ? Mathf.Clamp01(t / 1.2f) * 2.6f + Mathf.Sin(Time.time * 26f) * 0.06f
                : 2.6f + Bell(t, 0.6f, (float)HazardTuning.WormTime) * 6.4f;
            if (!warn && map.Deep && Random.value < dt * 16f)
                DeepDark.Instance?.AddFlash(new Vector2(x, top + 3f), 15f, 0.35f);
            v.A.enabled = !warn;
            v.A.transform.position = new Vector3(x, top - 13.8f + y, 0f);
        }

        private void ShowChest(View v, float x, float top, float t, bool warn)
        {
            var h = v.Sim;
            // During the windup the chest climbs from 2.6 below its resting height over ChestRise;
            // after that it stays up.
            float rise = warn ? Mathf.Clamp01(t / (float)HazardTuning.ChestRise) : 1f;
            if (warn) Rumble(v, x, top, 1.5f, 0.05f);
            float lunge = (float)HazardTuning.ChestLunge;
            float open = (float)HazardTuning.ChestOpen;
            bool teeth = !h.Good && h.Opened;
            // A mimic hops up as it lunges, and sinks at the end.
            float lunging = teeth && t < lunge ? Mathf.Sin(Mathf.Clamp01(t / lunge) * Mathf.PI) * 1.15f : 0f;
            // Starts 0.5 s before ChestOpen and has sunk the body a full 3.2 by ChestOpen itself.
            float settle = teeth ? Mathf.Clamp01((t - open + 0.5f) / 0.5f) * 3.2f : 0f;
            float bodyY = top - 0.42f - (1f - rise) * 2.6f + lunging - settle;
            // A tilt of up to 14°, whose sign depends on which side of x h.Look.x lies; it returns
            // to 0 when the lunge ends.
            float swing = teeth && t < lunge
                ? ((float)h.Look.x >= x ? -1f : 1f) * 14f * Mathf.Sin(Mathf.Clamp01(t / lunge) * Mathf.PI) : 0f;
            v.A.transform.position = new Vector3(x, bodyY, 0f);
            v.A.transform.rotation = Quaternion.Euler(0f, 0f, swing);
            v.C.transform.position = new Vector3(x, bodyY + 0.9f, 0f);
            // The lid turns about its hinge at the back corner.
            float hinge = x - 1.5f;
            float hy = bodyY + 1.26f;
            // A mimic's lid twitches now and then while it is still shut.
            float spark = !h.Good && !h.Opened
                ? Mathf.Max(0f, Mathf.Sin(Time.time * 0.9f) - 0.82f) * 42f : 0f;
            // Lid angle in degrees. Shut, it is the twitch. A good chest opens to 115° in 0.16 s.
            // A spat chest opens to 70° by 0.1 s, holds until 0.22 s and shuts again by 0.32 s.
            // While a mimic lunges the lid chatters at about 86°, snaps to 2° in 0.07 s, then
            // bounces up to 18° for about a second.
            float d = !h.Opened ? spark
                : h.Good ? Mathf.Clamp01(t / 0.16f) * 115f
                : h.Spat ? (t < 0.22f ? Mathf.Clamp01(t / 0.1f) * 70f
                              : Mathf.Max(0f, 70f - (t - 0.22f) * 700f))
                : t < lunge ? Mathf.Clamp01(t / 0.1f) * (86f + Mathf.Sin(t * 40f) * 6f)
                : (t - lunge) < 0.07f ? Mathf.Lerp(86f, 2f, (t - lunge) / 0.07f)
                : Mathf.Max(0f, Mathf.Sin((t - lunge - 0.07f) * 15f)) * 18f
                  * Mathf.Clamp01(1f - (t - lunge - 0.07f) / 1f);
            // The inside is drawn only once the lid is open more than 3°.
            v.C.enabled = d > 3f;
            // D is set only for a mimic, together with E, F and G, so this block never runs for a
            // good chest.
            if (v.D != null)
            {
                v.D.enabled = d > 3f;
                // The eyes show only once the lid is past 14°.
                v.E.enabled = d > 14f;
                v.D.transform.position = new Vector3(x, bodyY + 1.06f, 0f);
                v.E.transform.position = new Vector3(x, bodyY + 0.92f, 0f);
                v.E.color = new Color(1f, 1f, 1f, 0.75f + 0.25f * Mathf.Sin(Time.time * 19f));
                // The tongue on its spring.
                bool licks = teeth && !h.Spat && t < lunge;
                v.F.enabled = licks;
                if (licks)
                {
                    var at = new Vector2(x, bodyY + 1f);
                    float g = Mathf.Clamp01(t / lunge);
                    // g² starts the tip at h.Look and draws it back to the mouth slowly at first,
                    // then fast. The tongue's length scale is 1 at a distance of 2.95, clamped to
                    // 0.05–2.4.
                    var d_ = Vector2.Lerp((Vector2)h.Look, at, g * g) - at;
                    v.F.transform.position = at;
                    v.F.transform.rotation = Quaternion.Euler(0f, 0f,
                        Mathf.Atan2(d_.y, d_.x) * Mathf.Rad2Deg - 90f);
                    v.F.transform.localScale = new Vector3(1f, Mathf.Clamp(d_.magnitude / 2.95f, 0.05f, 2.4f), 1f);
                }
            }
            float ang = d * Mathf.Deg2Rad;
            v.B.transform.position = new Vector3(hinge + Mathf.Cos(ang) * 1.5f, hy + Mathf.Sin(ang) * 1.5f, 0f);
            v.B.transform.rotation = Quaternion.Euler(0f, 0f, d);
            if (h.Opened)
            {
                Stage(v, 1, () =>
                {
                    if (h.Good)
                    {
                        ModAudio.Play(DeepSounds.Sonar, 0.5f, 1.5f);
                        fx?.Bubbles(new Vector2(x, bodyY + 1.5f), 18, 0.8f, 3f, 0.24f);
                    }
                    else
                    {
                        ModAudio.Play(DeepSounds.Monster, 0.62f, 1.2f);
                        ModAudio.Play(DeepSounds.Roar, 0.5f, 1.5f);
                        Sand(x, top, 1.2f);
                    }
                });
            }
            // The bite, once the lunge is over.
            if (teeth && t >= lunge)
            {
                // The bite plays once, at the first frame that t reaches the end of the lunge.
                Stage(v, 2, () =>
                {
                    ModAudio.Play(DeepSounds.Chomp, 1f, 1f);
                    Sand(x, top, 1.5f);
                    SandField.Instance?.Dent(x, 2.2f, 0.4f);
                    fx?.Bubbles(new Vector2(x, bodyY + 1.6f), 22, 1.2f, 4f, 0.3f);
                });
            }
        }

        private void ShowGeyser(View v, float x, float top, float t, bool warn, float dt)
        {
            if (warn)
            {
                // Drives both the hot spot's glow and the mat from the same clamped progress.
                float k = Mathf.Clamp01(t / (float)HazardTuning.GeyserWarn);
                Tell(v, x, top, 2.4f, k, new Color(1f, 0.5f, 0.15f), dt);
                v.A.transform.position = new Vector3(x, top + 0.02f, 0f);
                // The green channel rises from 0.28 to 0.58 with k squared, and the alpha pulses
                // around 0.75 × k.
                v.A.color = new Color(1f, 0.28f + 0.3f * k * k, 0.08f, k * (0.75f + 0.2f * Mathf.Sin(Time.time * 18f)));
                // It is going up: the hot spot glows brighter and bubbles.
                if (Random.value < dt * (6f + k * 30f))
                    fx?.Bubbles(new Vector2(x + Rand(-1.1f, 1.1f), top + 0.1f), 1, 0.1f, 2f, 0.2f);
                if (v.Tick <= 0f)
                {
                    // Fizzes every 0.4 s, getting louder as k grows.
                    v.Tick = 0.4f;
                    ModAudio.Play(DeepSounds.Fizz, 0.16f + 0.2f * k, 0.7f);
                }
                // Returns early, so nothing of the eruption runs during the warning.
                return;
            }
            HideTell(v, dt);
            Stage(v, 1, () =>
            {
                SandField.Instance?.Dent(x, 1.6f, 0.55f);
                Sand(x, top, 1.5f);
                DeepDark.Instance?.AddFlash(new Vector2(x, top + 6f), 14f, 1f);
                ModAudio.Play(DeepSounds.Fizz, 0.8f, 0.5f);
                ModAudio.Play(AquaSounds.SplashOut, 0.55f, 0.5f);
            });
            // Fades linearly from full strength to nothing over GeyserTime.
            v.A.color = new Color(1f, 0.5f, 0.1f, Mathf.Clamp01(1f - t / (float)HazardTuning.GeyserTime));
            if (t < (float)HazardTuning.GeyserHot && fx != null)
            {
                // About 150 particles a second. For example, a 0.016 s frame gives ceil(2.4) = 3.
                // Because i = 0 always passes the modulo test, every frame with any jet also gets
                // at least one bubble.
                int n = Mathf.CeilToInt(dt * 150f);
                for (int i = 0; i < n; i++)
                {
                    var v2 = new Vector2(Rand(-2.2f, 2.2f), Rand(20f, 30f));
                    var p = new Vector2(x + Rand(-0.8f, 0.8f), top + Rand(0f, 0.6f));
                    fx.Emit(AquaParticles.Kind.Dust, p, v2, Rand(0.5f, 1f), Rand(0.5f, 0.9f),
                        new Color(1f, 0.92f, 0.84f, Rand(0.35f, 0.6f)), grow: Rand(0.6f, 1.2f));
                    // Bubbles go up with the jet.
                    if (i % 3 == 0)
                        fx.Emit(AquaParticles.Kind.Bubble, p, v2 * 0.8f,
                            Rand(0.15f, 0.34f), Rand(0.5f, 1f),
                            new Color(1f, 1f, 1f, 0.9f));
                }
            }
        }

        private void ShowEye(View v, float x, float top, float t, bool warn, float dt)
        {
            var h = v.Sim;
            float total = (float)HazardTuning.EyeTime;
            float rise = warn ? Mathf.Clamp01(t / (float)HazardTuning.EyeWarn) : 1f;
            // 0 until the last 0.5 s of EyeTime, then rising to 1 at its end.
            float sink = warn ? 0f : Mathf.Clamp01((t - (total - 0.5f)) / 0.5f);
            // rise squared lifts the eye from 5 below the ground to 0.8 below it, starting slowly.
            float baseY = top - 5f + rise * rise * 4.2f;
            if (warn)
            {
                Dread(v, x);
                Rumble(v, x, top, 3.2f, 0.16f);
                Tell(v, x, top, 4.4f, t / (float)HazardTuning.EyeWarn, new Color(1f, 0.74f, 0.2f), dt);
            }
            else
            {
                HideTell(v, dt);
                Stage(v, 1, () =>
                {
                    Sand(x, top, 2.2f);
                    SandField.Instance?.Dent(x, 4.5f, 0.9f);
                    ModAudio.Play(DeepSounds.Roar, 0.6f, 0.55f);
                });
            }
            v.A.transform.position = new Vector3(x, baseY, 0f);
            // The slit drifts a little toward the spot it is following.
            Vector2 gaze = warn ? Vector2.zero
                : Vector2.ClampMagnitude(((Vector2)h.Look - new Vector2(x, baseY)) * 0.12f, 1.9f);
            // It opens, then closes as it goes: never quite shut while it shows at all.
            float wink = warn ? 0.05f
                : Mathf.Max(0.05f, Mathf.Min(Mathf.Clamp01(t / 0.7f), 1f - sink));
            v.A.transform.localScale = new Vector3(1f, wink, 1f);
            v.B.transform.localScale = new Vector3(1f, wink, 1f);
            // The vertical gaze is multiplied by wink, so the slit stays inside the narrowed eye.
            v.B.transform.position = new Vector3(x + gaze.x, baseY + gaze.y * wink, 0f);
            // While it is open, sand slides in toward it from both sides.
            if (!warn && sink <= 0f && fx != null && Random.value < dt * 36f)
            {
                float sd = Random.value < 0.5f ? -1f : 1f;
                // Grains start 5 to 15 to either side of x and slide inward toward the eye.
                var p = new Vector2(x + sd * Rand(5f, 15f), top + 0.05f);
                fx.Emit(AquaParticles.Kind.Grain, p,
                    new Vector2(-sd * Rand(5f, 10f), Rand(0.2f, 1.2f)),
                    Rand(0.06f, 0.11f), Rand(0.7f, 1.4f), SandCol);
            }
        }
    }
}
