/*
 * Fades two looping ambient sounds by how close the player is to the water surface and to the
 * nearest vent. Attach adds the component and sets map before Unity calls Start, which needs map
 * to create the pool loop (non-deep maps only) and the bubble loop (maps with vents). Each
 * LateUpdate measures the distances, turns them into target volumes and eases toward them. It then
 * writes the result scaled by the game's volume, and the Debug statics mirror the current values.
 */
using BoplFixedMath;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // Ortam sesleri: su yüzeyine yakınken havuz döngüsü, bacalara yakınken
    // kabarcık döngüsü.
    internal sealed class AquaLoops : MonoBehaviour
    {
        /// <summary>
        /// Within PoolReach units of the surface the pool loop rises toward PoolLoud, and the vent
        /// pair works the same way. FadeUp and FadeDown are volume units per second, so rising from
        /// silence to 0.6 takes about 0.86 s.
        /// </summary>
        private const float PoolReach = 15f;
        private const float PoolLoud = 0.6f;
        private const float VentReach = 15f;
        private const float VentLoud = 0.38f;
        private const float FadeUp = 0.7f;
        private const float FadeDown = 0.4f;

        internal static float DebugPool, DebugBubble;
        internal static bool DebugPoolPlaying;

        private AquaMapDef map;
        private AudioSource pool, bubble;
        private float poolNow, bubbleNow;
        /// <summary>
        /// −1 means nothing has been written yet, so the first Apply always sets the volume.
        /// </summary>
        private float poolSet = -1f, bubbleSet = -1f;

        public static void Attach(GameObject host, AquaMapDef map)
        {
            host.AddComponent<AquaLoops>().map = map;
            DebugPool = DebugBubble = 0f;
            DebugPoolPlaying = false;
        }

        private AudioSource Loop(AudioClip clip)
        {
            // A missing clip leaves the source null, and Apply and the target calculations then
            // keep that loop silent.
            if (clip == null) return null;
            var s = gameObject.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = true;
            s.volume = 0f;
            // spatialBlend 0 makes this a 2D sound, so loudness comes only from the volume written
            // in Apply. The source starts playing at volume 0 and is faded in from there.
            s.spatialBlend = 0f;
            s.playOnAwake = false;
            s.Play();
            return s;
        }

        private void Start()
        {
            if (!map.Deep) pool = Loop(AquaSounds.Pool);
            if (map.Vents.Length != 0) bubble = Loop(AquaSounds.Bubble);
        }

        private static void Apply(AudioSource s, float vol, ref float set)
        {
            if (s == null) return;
            vol *= ModAudio.GameVolume(); // oyunun kendi ses düzeyi
            // Skips writes that change the volume by less than 0.004. A drop to exactly 0 is
            // always written, so a fading loop goes fully silent.
            if (Mathf.Abs(vol - set) < 0.004f && (vol != 0f || set == 0f)) return;
            s.volume = vol;
            set = vol;
        }

        private void LateUpdate()
        {
            // Unscaled time keeps fades running while game time is slowed or paused. The 0.05 cap
            // stops one long frame from jumping the fade.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            // Yakınlık: bizim oyuncunun (yoksa canlı oyuncuların) su yüzeyine
            // dikey uzaklığı + en yakın bacaya uzaklığı.
            float d = float.MaxValue, b = float.MaxValue, surface = (float)AquaWater.Surface;
            var players = PlayerHandler.Get()?.PlayerList();
            if (players != null)
            {
                // Yerel oyuncu varsa yalnız ona bakılır; (0,0)'daki oyuncular sayılmaz.
                bool hasLocal = false;
                foreach (var pl in players)
                    if (pl != null && pl.IsAlive && pl.IsLocalPlayer && pl.Position != Vec2.zero) hasLocal = true;
                foreach (var pl in players)
                {
                    if (pl == null || !pl.IsAlive || pl.Position == Vec2.zero) continue;
                    if (hasLocal && !pl.IsLocalPlayer) continue;
                    var p = (Vector2)pl.Position;
                    d = Mathf.Min(d, Mathf.Abs(p.y - surface));
                    if (bubble != null) b = Mathf.Min(b, VentDistance(p));
                }
            }

            // With no counted player, d and b stay at MaxValue and Curve gives 0, so both loops
            // fade out.
            float poolTarget = pool != null ? Curve(d, PoolReach) * PoolLoud : 0f;
            float bubbleTarget = bubble != null ? Curve(b, VentReach) * VentLoud : 0f;
            poolNow = Mathf.MoveTowards(poolNow, poolTarget, dt * (poolTarget > poolNow ? FadeUp : FadeDown));
            bubbleNow = Mathf.MoveTowards(bubbleNow, bubbleTarget, dt * (bubbleTarget > bubbleNow ? FadeUp : FadeDown));

            Apply(pool, poolNow, ref poolSet);
            Apply(bubble, bubbleNow, ref bubbleSet);
            DebugPool = poolNow;
            DebugBubble = bubbleNow;
            DebugPoolPlaying = pool != null && pool.isPlaying;
        }

        // Yumuşak eğri.
        private static float Curve(float d, float reach)
        {
            // Smoothstep of closeness: d = 0 gives 1 and d ≥ reach gives 0. With d = 7.5 and reach
            // 15, x = 0.5 and the result is 0.5.
            float x = Mathf.Clamp01(1f - d / reach);
            return x * x * (3f - 2f * x);
        }

        // Oyuncunun en yakın bacaya uzaklığı — bacanın görünen boyu üzerinden.
        private float VentDistance(Vector2 at)
        {
            float d = float.MaxValue;
            for (int i = 0; i < map.Vents.Length; i++)
            {
                if (!AquaVents.VisualBase(i, out var b)) continue;
                var v = map.Vents[i];
                // Measures to a vertical segment that starts at the visual base and rises by Top −
                // Bottom, or up to the water surface when Top is NaN. For a base at (3, −5),
                // height 4, and a player at (6, 1): dy = 2, dx = 3, distance ≈ 3.6. Vents without
                // a visual base are skipped.
                float top = float.IsNaN(v.Top) ? (float)AquaWater.Surface : b.y + (v.Top - v.Bottom);
                float dy = at.y < b.y ? b.y - at.y : at.y > top ? at.y - top : 0f;
                float dx = at.x - b.x;
                d = Mathf.Min(d, Mathf.Sqrt(dx * dx + dy * dy));
            }
            return d;
        }
    }
}
