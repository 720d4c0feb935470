using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // Schools of small fish, and now and then larger swimmers. They follow the camera
    // with a fixed lag - gentle parallax instead of teleporting each time the view
    // jumps. A player near a school disturbs the part of it closest to them, and the
    // panic runs along the fish.
    internal sealed class AquaFauna : MonoBehaviour
    {
        AquaMapDef map;
        Camera cam;
        /// <summary>
        /// These are placeholder sizes until the first LateUpdate reads the camera.
        /// </summary>
        float viewW = 110f, viewH = 60f;
        readonly List<Vector2> threats = new List<Vector2>();   // living players, this frame

        const float SeeRange = 9f;
        const float BurstMin = 26f;
        const float BurstMax = 38f;  // a burst's top speed
        const float Glide = 3.4f;
        const float Regroup = 0.3f;

        readonly List<School> schools = new List<School>();

        sealed class Fish
        {
            public SpriteRenderer Ren;
            public Vector2 Offset;      // spread within the school
            public float Phase, Scale;
            public Vector2 Flee;        // accumulated evasion
            public Vector2 FleeVel;     // the evasion's own pace, which can turn around
            public Vector2 Escape;      // the direction it picked for itself
            public float Swim;          // how fast its tail is beating
            public float Angle;         // body leans on the water, most along a dive
            public float Calm;          // on the slack held since the last burst
            public float React = -1f;   // seconds before it really flees; <0 not startled
            public float FlipHold;      // seconds of swimming before it may face the other way
            public bool Left;           // facing left
        }

        sealed class School
        {
            public float X, Y, Speed, Dir, Phase, Follow;
            public bool Far;    // a pelagic school, dark against the sky
            public readonly List<Fish> Fish = new List<Fish>();
        }

        readonly List<Swimmer> swimmers = new List<Swimmer>();
        readonly List<Jelly> jellies = new List<Jelly>();

        sealed class Swimmer
        {
            public SpriteRenderer Ren;
            public float X, Y, Speed, Dir, Phase, Scale, Follow, Age;
            public Vector2 FleeVel;
            public int Kind;    // 0 dolphin, 1 turtle, 2 manta
            public bool WasAbove;
            public float LeapAt = -1f, LeapT = -1f;   // a dolphin holds one arc at a time
        }

        sealed class Jelly
        {
            public SpriteRenderer Ren;
            public Vector2 Pos;
            public float Phase, Scale;
        }

        float dolphinTimer, turtleTimer, mantaTimer;

        public void Init(AquaMapDef map)
        {
            this.map = map;
        }

        static float Rand(float a, float b) { return UnityEngine.Random.Range(a, b); }
        static float Surface { get { return (float)MiraVia.Shared.AquaWater.Surface; } }

        SpriteRenderer Ren(string name, Sprite sprite, int order, Color color)
        {
            GameObject go = new GameObject("MitarelMod_AquaLife_" + name);
            go.transform.SetParent(transform, false);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.sortingLayerName = "background";
            sr.sortingOrder = order;
            sr.color = color;
            return sr;
        }

        // The pull away from the threats near a point.
        Vector2 Fear(Vector2 at, float reach)
        {
            Vector2 pull = Vector2.zero;
            foreach (Vector2 t in threats)
            {
                Vector2 d = at - t;
                float dist = d.magnitude;
                // Threats beyond reach are ignored, and so is one almost exactly on the point,
                // which keeps the division away from zero. The pull falls off linearly: with reach
                // 9, a threat 3 away pulls with weight 0.67.
                if (dist >= reach || dist < 0.01f) continue;
                pull += (d / dist) * (1f - dist / reach);
            }
            return pull;
        }

        // Every living player counts as a threat this frame.
        void FindThreats()
        {
            threats.Clear();
            List<Player> players = PlayerHandler.Get()?.PlayerList();
            if (players == null) return;
            foreach (Player p in players)
                if (p != null && p.IsAlive && p.Position != Vec2.zero)
                    threats.Add((Vector2)p.Position);
        }

        void Start()
        {
            cam = Camera.main;
            if (map == null) return;
            int i = 0;
            // The deep map has three near schools. Elsewhere there are four, and the first two are
            // far schools.
            for (; i < (map.Deep ? 3 : 4); i++)
                schools.Add(NewSchool(!map.Deep && i < 2, index: i, anywhere: true));

            // Outside the deep map only: pale jellyfish drifting up, and the larger swimmers.
            if (map.Deep) return;
            for (int j = 0; j < 3; j++)
            {
                bool warm = j % 2 == 0;
                Jelly jl = new Jelly
                {
                    Ren = Ren("Jelly", AquaSprites.Jelly(map.Seed + j), -967,
                        warm ? new Color(1f, 0.7f, 0.88f, 0.3f) : new Color(0.75f, 0.85f, 1f, 0.3f)),
                    Pos = new Vector2(Rand(-45f, 45f), Rand(-20f, Surface - 3f)),
                    Phase = Rand(0f, 6.28f),
                    Scale = Rand(0.45f, 0.7f),
                };
                jellies.Add(jl);
            }
            dolphinTimer = Rand(8f, 20f);
            turtleTimer = Rand(15f, 35f);
            mantaTimer = Rand(30f, 55f);
        }

        float WaterTop { get { return Mathf.Min(Surface - 1.5f, (cam != null ? cam.transform.position.y + viewH * 0.5f : BurstMax) - 1.5f); } }
        /// <summary>
        /// Without a camera the bottom falls back to -22 + 1.5.
        /// </summary>
        float WaterBottom { get { return (cam != null ? cam.transform.position.y - viewH * 0.5f : -22f) + 1.5f; } }

        School NewSchool(bool far, int index, bool anywhere)
        {
            School s = new School
            {
                Far = far,
                Dir = UnityEngine.Random.value < 0.5f ? -1f : 1f,
                Speed = far ? Rand(1.4f, 2.4f) : Rand(2.6f, 4f),
                Phase = Rand(0f, 6.28f),
                Follow = far ? 0.55f : 0.3f,
            };
            float top = WaterTop, bottom = WaterBottom;
            // If the band has collapsed, the school sits at the top. Max keeps the upper bound at
            // least 0.2 above the lower.
            s.Y = bottom < top ? Rand(bottom + 1f, Mathf.Max(bottom + 1.2f, top - 1f)) : top;
            // At start schools spread across the view. A respawn begins 70 to 85 units back, on
            // the side it swims away from.
            s.X = anywhere ? Rand(-50f, 50f) : -s.Dir * Rand(70f, 85f);

            // The integer Range excludes its maximum, so far schools get 9 to 14 fish and near
            // schools get 6 to 10.
            int count = far ? UnityEngine.Random.Range(9, 15) : UnityEngine.Random.Range(6, 11);
            int type = UnityEngine.Random.Range(0, 5);
            for (int i = 0; i < count; i++)
            {
                // i % 3 cycles through three plain fish shapes.
                Sprite sp = far || map.Deep ? AquaSprites.Fish(i % 3) : AquaSprites.ColorFish(type);
                Color tint = map.Deep
                    ? new Color(0.16f, 0.36f, 0.42f, 0.5f)                                  // deep water: faint silhouettes
                    : far ? new Color(0.08f, 0.3f, 0.45f, 0.58f)                           // pelagic: dark, against the sky
                          : new Color(0.84f, 0.93f, 1f, 0.68f);                             // the shaft: washed-out whites
                Fish f = new Fish
                {
                    Ren = Ren(far ? "FarFish" : "Fish", sp, far ? -971 : -969, tint),
                    Offset = new Vector2(Rand(-3.4f, 3.4f), Rand(-1.2f, 1.2f)),
                    Phase = Rand(0f, 6.28f),
                    Scale = far ? Rand(0.45f, 0.65f) : Rand(0.65f, 0.95f),
                };
                f.Left = s.Dir < 0f;
                f.Ren.flipX = f.Left;
                f.Ren.transform.localScale = Vector3.one * f.Scale;
                s.Fish.Add(f);
            }
            return s;
        }

        void ResetSchool(School s)
        {
            foreach (Fish f in s.Fish) Destroy(f.Ren.gameObject);
            // The School object is kept, so Far and Follow stay the same, and only the fish and
            // motion values are taken from the fresh one.
            School n = NewSchool(s.Far, 0, anywhere: false);
            s.Fish.Clear();
            s.Fish.AddRange(n.Fish);
            s.X = n.X; s.Y = n.Y; s.Dir = n.Dir; s.Speed = n.Speed; s.Phase = n.Phase;
        }

        void LateUpdate()
        {
            if (cam == null) cam = Camera.main;
            if (cam == null || map == null) return;
            // dt is capped at 0.05 s so a frame hitch cannot throw the fish a long way in one
            // step.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            float t = Time.time;
            viewH = cam.orthographicSize * 2f;
            viewW = viewH * cam.aspect;
            Vector3 c = cam.transform.position;
            float wide = viewW * 1.5f;

            float top = WaterTop;
            float bottom = WaterBottom;
            // The water band must be more than 2.5 units tall, otherwise jellies and fish are
            // hidden.
            bool water = top - bottom > 2.5f;

            FindThreats();
            foreach (School s in schools)
            {
                s.X += s.Dir * s.Speed * dt;
                float cy = Mathf.Clamp(s.Y + Mathf.Sin(t * 0.35f + s.Phase) * 1.1f, bottom + 0.6f, top - 0.6f);
                // Follow is the share of camera motion a school keeps: at 0.3 it moves 0.3 units
                // per unit the camera moves, and s.X is measured in that frame.
                float cx = c.x * s.Follow + s.X;
                foreach (Fish f in s.Fish) SwimFish(s, f, cx, cy, top, bottom, water, t, dt);
                // With viewW 100, wide is 150, so the school respawns once X·Dir passes 87.
                if (s.X * s.Dir > wide * 0.5f + 12f) ResetSchool(s);
            }

            // Jellyfish: slow pumping drift, no flipping.
            foreach (Jelly jl in jellies)
            {
                float pump = Mathf.Sin(t * 1.9f + jl.Phase);
                jl.Pos += new Vector2(Mathf.Sin(t * 0.11f + jl.Phase) * 0.2f, 0.12f + 0.2f * Mathf.Max(0f, pump)) * dt;
                // They keep their ground, and give way to anything big coming over it.
                jl.Pos += Fear(jl.Pos, 8f) * 7f * dt;
                // A jelly rising near the top wraps to just below the bottom, at a random x inside
                // the view.
                if (jl.Pos.y > top - 1f) { jl.Pos.y = bottom - 2f; jl.Pos.x = c.x + Rand(-viewW * 0.5f, viewW * 0.5f); }
                // A jelly drifting over 0.55·wide from the camera is moved to 0.5·wide on the
                // other side.
                if (Mathf.Abs(jl.Pos.x - c.x) > wide * 0.55f) jl.Pos.x = c.x - Mathf.Sign(jl.Pos.x - c.x) * wide * 0.5f;
                jl.Ren.transform.position = jl.Pos;
                // The width and height swing in opposite directions, so the bell keeps roughly its
                // size while pumping.
                jl.Ren.transform.localScale = new Vector3(jl.Scale * (1f + 0.07f * pump), jl.Scale * (1f - 0.07f * pump), 1f);
                jl.Ren.enabled = water && jl.Pos.y < top - 0.5f;
            }

            if (water && !map.Deep)
                Spawners(dt, top, bottom);

            Swimmers(c, wide, dt, t, top);
        }

        void SwimFish(School s, Fish f, float cx, float cy, float top, float bottom, bool water, float t, float dt)
        {
            Vector2 home = new Vector2(cx + f.Offset.x + Mathf.Cos(t * 0.9f + f.Phase) * 0.4f, cy + f.Offset.y);
            Vector2 pos = home + f.Flee;
            f.Calm -= dt;
            f.FlipHold -= dt;

            // Someone came close: the part of the school nearest them breaks free, and
            // the fright runs along the fish one by one. The rest of the school answers
            // a fraction of a second after the fish that noticed.
            if (f.React < 0f && f.Calm <= 0f && threats.Count > 0)
            {
                Vector2 near = Fear(pos, 9f);
                // 0.0004 is 0.02 squared, the smallest pull that starts a fright.
                if (near.sqrMagnitude > 0.0004f)
                {
                    Vector2 away = near.normalized;
                    Startle(f, away, 0f);
                    // Only fish that are neither already startled nor still calming join in, each
                    // 0.03 to 0.2 s behind.
                    foreach (Fish o in s.Fish)
                        if (ReferenceEquals(o, f) == false && o.React < 0f && o.Calm <= 0f)
                            Startle(o, away, Rand(0.03f, 0.2f));
                }
            }

            // The decision made earlier goes off now: a straight burst away, turned a
            // little by each fish.
            if (f.React >= 0f)
            {
                f.React -= dt;
                if (f.React < 0f)
                {
                    // The burst leaves within ±26° of the chosen escape direction at 26 to 38
                    // units per second.
                    f.FleeVel = Rotate(f.Escape, Rand(-26f, 26f)) * Rand(BurstMin, BurstMax);
                    // A held window: one straight line per broken bond, then quiet.
                    f.Calm = Rand(1.1f, 1.7f);
                    DebugMaxPanic = 1f;
                }
            }
            // After one second only about 3% of the burst speed remains (e^-3.4 ≈ 0.033).
            f.FleeVel *= Mathf.Exp(-3.4f * dt);   // a burst coasts rather than stops dead
            f.Flee += f.FleeVel * dt;
            // The drift back home starts only once Calm has run out, and at rate 0.3 it halves the
            // offset in about 2.3 s.
            if (f.Calm <= 0f) f.Flee *= Mathf.Exp(-0.3f * dt);
            pos = home + f.Flee;
            // At either limit the offset is trimmed so the fish rests on the line, and its
            // vertical speed turns inward at half strength.
            if (pos.y > top - 0.3f) { f.Flee.y -= pos.y - (top - 0.3f); f.FleeVel.y = -Mathf.Abs(f.FleeVel.y) * 0.5f; pos.y = top - 0.3f; }
            else if (pos.y < bottom - 0.5f) { f.Flee.y += (bottom - 0.5f) - pos.y; f.FleeVel.y = Mathf.Abs(f.FleeVel.y) * 0.5f; pos.y = bottom - 0.5f; }

            // Which way they go. A strong burst owns the direction; otherwise the slow
            // drift keeps them facing their school, so a fish doing its laps faces the
            // way it is going - that is how a real fish swims.
            float speed = f.FleeVel.magnitude;
            // Below 1.2 units per second the school's heading decides the facing.
            Vector2 dir = speed > 1.2f ? f.FleeVel : new Vector2(s.Dir, 0f);
            bool left = dir.x < 0f;
            // A flip needs the horizontal part to be over a quarter of the motion.
            if (left != f.Left && f.FlipHold <= 0f && Mathf.Abs(dir.x) > 0.25f * dir.magnitude)
            {
                f.Left = left;
                f.Ren.flipX = left;
                f.FlipHold = 0.3f;     // no flicker where travel is straight down
                f.Angle = -f.Angle;    // ...and the lean turns with them
            }

            // They lead with the head: a turn points the nose the way they are actually
            // going, and a dive noses down.
            float ang = speed > 1.2f
                ? Mathf.Clamp(Mathf.Atan2(f.Left ? -dir.y : dir.y, Mathf.Abs(dir.x)) * 57.29578f, -52f, 52f)
                : 0f;
            // Fast fish turn at 900°/s, so a burst points the nose almost at once, while slow ones
            // ease at 160°/s.
            f.Angle = Mathf.MoveTowards(f.Angle, ang, dt * (speed > 6f ? 900f : 160f));

            // Their pace tracks their speed, and the body bends with each beat - so a
            // fish fleeing away beats harder, and one crowding a wall visibly decelerates.
            f.Swim += dt * (1.7f + speed * 0.75f);
            float osc = Mathf.Sin(f.Swim + f.Phase);
            // The tail swing runs from 6° at rest to a cap of 19°.
            float wag = 6f + Mathf.Min(speed * 0.5f, 13f);

            f.Ren.transform.position = new Vector3(pos.x, pos.y + osc * 0.12f, 0f);
            f.Ren.transform.rotation = Quaternion.Euler(0f, 0f, f.Angle + Mathf.Cos(f.Swim + f.Phase) * wag * (f.Left ? -1f : 1f));
            f.Ren.enabled = water && pos.y > bottom - 1f;
        }

        // One fish calls - the rest answer a breath later.
        static void Startle(Fish f, Vector2 away, float delay)
        {
            f.Escape = away;
            f.React = delay;
        }

        static Vector2 Rotate(Vector2 v, float deg)
        {
            // 0.017453292 converts degrees to radians.
            float r = deg * 0.017453292f;
            float c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        void Spawners(float dt, float top, float bottom)
        {
            float depth = top - bottom;

            // Dolphins pass through in pods of several, leaping.
            dolphinTimer -= dt;
            if (dolphinTimer <= 0f)
            {
                dolphinTimer = Rand(26f, 46f);
                // The timer resets even when the water is too shallow, so a skipped pod waits a
                // full new interval.
                if (depth > 5f)
                {
                    float dir = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                    // The integer Range gives a pod of 2 or 3.
                    int pod = UnityEngine.Random.Range(2, 4);
                    // A dolphin's line is raised whenever the water is shallow, so it
                    // stays above the sand.
                    float lineY = Mathf.Max(bottom + 1.5f, Surface - Rand(2.5f, 4.5f));
                    for (int i = 0; i < pod; i++)
                    {
                        Swimmer sw = NewSwimmer(0, AquaSprites.Dolphin, dir, Rand(7f, 8.5f), lineY + Rand(-0.8f, 0.8f),
                            0.4f, Rand(0.75f, 0.95f), new Color(0.75f, 0.88f, 0.96f, 0.7f), startOrder: -968);
                        sw.X -= dir * i * Rand(3.5f, 5f);   // the pod spreads out behind the leader
                        // The mark is in the same frame as s.X, so each dolphin leaps once it
                        // crosses its own mark.
                        sw.LeapAt = Rand(-15f, 15f);         // where each one leaps
                    }
                }
            }

            // Turtles are slow.
            turtleTimer -= dt;
            if (turtleTimer <= 0f)
            {
                turtleTimer = Rand(35f, 60f);
                if (depth > 4f)
                    NewSwimmer(1, AquaSprites.Turtle, UnityEngine.Random.value < 0.5f ? -1f : 1f, Rand(1.6f, 2.2f),
                        Rand(bottom + 1.5f, top - 1.5f), 0.35f, Rand(0.8f, 1f), new Color(0.75f, 0.88f, 0.92f, 0.65f), startOrder: -968);
            }

            // Manta rays: once in a good while, gliding low.
            mantaTimer -= dt;
            if (mantaTimer <= 0f)
            {
                mantaTimer = Rand(50f, 85f);
                if (depth > 7f)
                    NewSwimmer(2, AquaSprites.Manta, UnityEngine.Random.value < 0.5f ? -1f : 1f, Rand(2.6f, 3.4f),
                        Rand(bottom + 2f, Mathf.Min(top - 2.5f, bottom + 8f)), 0.55f, Rand(1f, 1.3f), new Color(0.5f, 0.7f, 0.82f, 0.5f), startOrder: -970);
            }
        }

        Swimmer NewSwimmer(int kind, Sprite sprite, float dir, float speed, float y, float follow, float scale, Color col, int startOrder)
        {
            Swimmer s = new Swimmer
            {
                Kind = kind,
                Ren = Ren(kind == 0 ? "Dolphin" : kind == 1 ? "Turtle" : "Manta", sprite, startOrder, col),
                Dir = dir, Speed = speed, Y = y, Follow = follow, Scale = scale, Phase = Rand(0f, 6.28f),
            };
            float w = sprite.bounds.extents.x * scale;
            // Spawning starts past 0.75 of the view width plus the sprite's half-width plus 3, on
            // the side it swims from.
            s.X = -dir * (viewW * 0.75f + w + 3f);
            s.Ren.flipX = dir < 0f;
            s.Ren.transform.localScale = Vector3.one * scale;
            swimmers.Add(s);
            return s;
        }

        void Swimmers(Vector3 c, float wide, float dt, float t, float top)
        {
            float surface = Surface;

            // The loop runs backwards so RemoveAt does not skip the next swimmer.
            for (int i = swimmers.Count - 1; i >= 0; i--)
            {
                Swimmer s = swimmers[i];
                s.Age += dt;
                s.X += s.Dir * s.Speed * dt;
                float cx = c.x * s.Follow + s.X;
                // Y is clamped under the top every frame because the top moves with the camera.
                s.Y = Mathf.Min(s.Y, top - 1f);

                if (s.Kind != 0)
                {
                    // Turtles and rays give way; dolphins keep their line.
                    Vector2 pull = Fear(new Vector2(cx, s.Y), 13f);
                    // The flee speed moves toward 18 times the pull at no more than 40 units/s per
                    // second, so a ray turns away gradually.
                    s.FleeVel = Vector2.MoveTowards(s.FleeVel, pull * 18f, dt * 40f);
                    s.FleeVel *= Mathf.Exp(-1.5f * dt);
                    s.Y = Mathf.Clamp(s.Y + s.FleeVel.y * dt, WaterBottom + 1f, top - 1f);
                    s.X += s.FleeVel.x * dt;
                }

                // Each one bobs and leans along its line; a dolphin quicker and deeper.
                bool dolphin = s.Kind == 0;
                float y = s.Y + Mathf.Sin(s.Age * (dolphin ? 1.6f : 0.5f) + s.Phase) * (dolphin ? 0.6f : 0.4f);
                float tilt = Mathf.Cos(s.Age * (dolphin ? 1.6f : 0.5f) + s.Phase) * (dolphin ? 10f : 3f) * s.Dir;

                if (dolphin)
                {
                    // Past its mark a dolphin leaps once, in one arc that clears the surface.
                    if (s.LeapT < 0f && s.LeapAt > -100f && (s.X - s.LeapAt) * s.Dir > 0f) { s.LeapT = 0f; s.LeapAt = -1000f; }
                    if (s.LeapT >= 0f)
                    {
                        s.LeapT += dt;
                        float a = s.LeapT / 1.6f;
                        // An arc lasts 1.6 s.
                        if (a >= 1f) s.LeapT = -1f;
                        else
                        {
                            float arc = Mathf.Sin(a * Mathf.PI);
                            // At mid-arc the dolphin peaks 2.6 units above the surface.
                            y = s.Y + arc * (surface - s.Y + 2.6f);
                            tilt = Mathf.Cos(a * Mathf.PI) * 38f * s.Dir;
                        }
                    }
                    bool above = y > surface;
                    // A splash marks every crossing of the surface, going in or coming out.
                    if (above != s.WasAbove) AquaScene.Instance?.Splash(new Vector2(cx, surface), 2.5f, above, false);
                    s.WasAbove = above;
                }

                s.Ren.transform.position = new Vector3(cx, y, 0f);
                s.Ren.transform.rotation = Quaternion.Euler(0f, 0f, tilt);
                if (s.Kind == 2)
                {
                    // The wings beat: the body flattens on the downstroke and rises on
                    // the up, so the pair reads as actually flying through the water.
                    s.Ren.transform.localScale = new Vector3(s.Scale, s.Scale * (0.82f + 0.18f * Mathf.Sin(s.Age * 1.4f + s.Phase)), 1f);
                }
                // A turtle doesn't stretch - its carapace pulses in place instead.
                else if (s.Kind == 1)
                    s.Ren.transform.localScale = new Vector3(s.Scale, s.Scale * (0.97f + 0.03f * Mathf.Sin(s.Age * 2f)), 1f);

                // Swimmers are removed using the view width, not wide, once 12 units past three
                // quarters of it.
                if (s.X * s.Dir > viewW * 0.75f + 12f) { Destroy(s.Ren.gameObject); swimmers.RemoveAt(i); }
            }
        }

        // --- debug ---
        internal Vector2 DebugSchoolAt(int i)
        {
            // The schools list must not be empty and cam must be set, or this throws.
            School s = schools[i % schools.Count];
            return new Vector2(cam.transform.position.x * s.Follow + s.X, s.Y);
        }

        // Where each kind of life went: schools, single swimmers, jellyfish.
        internal int DebugFish
        {
            get
            {
                int n = 0;
                foreach (School s in schools) n += s.Fish.Count;
                return n + swimmers.Count + jellies.Count;
            }
        }

        /// <summary>
        /// Zeroing the timers spawns on the next LateUpdate, but only on a map that is not deep,
        /// with enough water.
        /// </summary>
        internal void DebugDolphins() { dolphinTimer = 0f; turtleTimer = 0f; mantaTimer = 0f; }

        // Set once any fish has burst away; and the quickest any schooled fish is
        // fleeing right now.
        internal float DebugMaxPanic;
        internal float DebugFastestFish
        {
            get
            {
                float best = 0f;
                foreach (School s in schools) foreach (Fish f in s.Fish) best = Mathf.Max(best, f.FleeVel.magnitude);
                return best;
            }
        }
    }
}
