/*
 * Supplies the Aqua maps' water sounds as lazily cached AudioClips. Each property first asks
 * ModAudio for an optional WAV. For every clip except Pool it otherwise synthesises a fallback at
 * 44.1 kHz from a fixed seed and wraps the samples with ModAudio.FromSamples. Splash and ambience
 * generation share AddChirps, which mixes short rising tones into an existing buffer.
 */
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // Procedural splashes / underwater ambience, used when no optional WAV
    // asset is present.
    internal static class AquaSounds
    {
        private static AudioClip splashIn, splashOut, ambience, bubble, pool;

        private const int Rate = 44100;

        public static AudioClip SplashIn
        {
            // Unity's overloaded != treats a destroyed clip as null, so it is rebuilt on the next
            // access.
            get { return splashIn != null ? splashIn : splashIn = ModAudio.LoadWavIfExists("su_giris.wav") ?? MakeSplash(11, false); }
        }

        public static AudioClip SplashOut
        {
            get { return splashOut != null ? splashOut : splashOut = ModAudio.LoadWavIfExists("su_cikis.wav") ?? MakeSplash(23, true); }
        }

        public static AudioClip Ambience
        {
            get { return ambience != null ? ambience : ambience = ModAudio.LoadWavIfExists("su_alti.wav") ?? MakeAmbience(5); }
        }

        public static AudioClip Bubble
        {
            get { return bubble != null ? bubble : bubble = ModAudio.LoadWavIfExists("su_kabarcik.wav") ?? MakeBubbles(9, 0.35f, 3); }
        }

        public static AudioClip Pool
        {
            // No procedural fallback: without the WAV this stays null and the file lookup repeats
            // on every access.
            get { return pool != null ? pool : pool = ModAudio.LoadWavIfExists("su_havuz.wav"); }
        }

        // Splash: a filtered noise burst shaped by an exponential decay,
        // plus a few rising sine chirps.
        private static AudioClip MakeSplash(int seed, bool exit)
        {
            var rnd = new System.Random(seed);
            // Entry lasts 0.55 s (24 255 samples) and exit 0.7 s (30 870).
            int n = (int)(Rate * (exit ? 0.7f : 0.55f));
            var d = new float[n];
            float lp1 = 0f, lp2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float raw = (float)(rnd.NextDouble() * 2.0 - 1.0);
                // Exponential decay times a 5 ms linear fade-in, which avoids a click at sample 0.
                float env = Mathf.Exp(-t * (exit ? 9f : 7f)) * Mathf.Clamp01(t * 200f);
                // The low-pass coefficient shrinks over time, so the noise dulls as the splash
                // fades; entry starts at 0.26, exit at 0.58.
                float a = exit ? 0.5f * Mathf.Exp(-t * 4f) + 0.08f : 0.22f * Mathf.Exp(-t * 6f) + 0.04f;
                // Two cascaded one-pole filters; the exit mix subtracts half the second stage from
                // the first, leaving mostly the higher band.
                lp1 = lp1 + (raw - lp1) * a;
                lp2 = lp2 + (lp1 - lp2) * a;
                // Entry is dominated by the low splat; exit keeps only a faint high sizzle.
                d[i] = (exit ? lp1 - lp2 * 0.5f : lp2) * env;
            }

            AddChirps(d, rnd, exit ? 4 : 7, exit ? 1100f : 500f, exit ? 2600f : 1500f,
                      exit ? 0.05f : 0.12f);
            if (exit)
            {
                for (int b = 0; b < 9; b++)
                {
                    // Nine 30 ms (1323-sample) rising blips start between 0.12 and 0.62 s and are
                    // cut at the buffer end.
                    int start = (int)(Rate * (0.12f + rnd.NextDouble() * 0.50));
                    float f = 2200f + (float)rnd.NextDouble() * 2400f;
                    for (int i = 0; i < 1323 && start + i < n; i++)
                    {
                        float t = i / (float)Rate;
                        d[start + i] += Mathf.Sin(2f * Mathf.PI * f * t * (1f + t * 8f))
                                        * Mathf.Exp(-t * 120f) * 0.35f;
                    }
                }
            }

            return ModAudio.FromSamples(exit ? "Mitarel_su_cikis" : "Mitarel_su_giris", d);
        }

        /// <summary>
        /// Mixes count tones into d in place, each starting between start and start + 0.3 s,
        /// lasting 30–80 ms, gliding from f (f0 plus up to 40% of the f0–f1 range) to 1.6–2.4 times
        /// f under a half-sine window; tones past the end are cut.
        /// </summary>
        private static void AddChirps(float[] d, System.Random rnd, int count, float f0, float f1,
            float start)
        {
            for (int c = 0; c < count; c++)
            {
                int begin = (int)(Rate * (start + rnd.NextDouble() * 0.3f));
                float f = f0 + (float)rnd.NextDouble() * (f1 - f0) * 0.4f;
                float slope = f * (1.6f + (float)rnd.NextDouble() * 0.8f);
                int len = (int)(Rate * (0.03f + rnd.NextDouble() * 0.05f));
                float ph = 0f;
                for (int i = 0; i < len && begin + i < d.Length; i++)
                {
                    float u = i / (float)len;
                    // Chirps rise (slow start, fast end).
                    ph += 2f * Mathf.PI * Mathf.Lerp(f, slope, u * u) / Rate;
                    d[begin + i] += Mathf.Sin(ph)
                                    * Mathf.Sin(u * Mathf.PI) * 0.4f;
                }
            }
        }

        // Bubble burst: rising sine blips with fast decay.
        private static AudioClip MakeBubbles(int seed, float length, int count)
        {
            var rnd = new System.Random(seed);
            var d = new float[(int)(Rate * length)];
            for (int b = 0; b < count; b++)
            {
                // Blips spread evenly over the first 80% of the clip with up to 40 ms jitter; each
                // lasts 3087 samples (70 ms) and rises to 2.4 times its start pitch.
                int start = (int)(Rate * (b * length / count * 0.8f + rnd.NextDouble() * 0.04f));
                float f0 = 380f + (float)rnd.NextDouble() * 300f;
                int len = 3087;
                float ph = 0f;
                for (int i = 0; i < len && start + i < d.Length; i++)
                {
                    float t = i / (float)len;
                    ph += 2f * Mathf.PI * f0 * (1f + t * 1.4f) / Rate;
                    d[start + i] += Mathf.Sin(ph) * Mathf.Exp(-t * 5f)
                                    * Mathf.Clamp01(t * 30f);
                }
            }

            return ModAudio.FromSamples("Mitarel_su_kabarcik", d);
        }

        // Underwater ambience: low-passed noise with an LFO swell and a faint
        // low hum, plus soft chirps; the ends are cross-faded so it loops.
        private static AudioClip MakeAmbience(int seed)
        {
            var rnd = new System.Random(seed);
            int n = Rate * 6;
            var d = new float[n];
            float lp1 = 0f, lp2 = 0f, raw = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Low-passed noise for a calm underwater rumble, with a 55 Hz hum below it.
                raw = raw * 0.995f + (float)(rnd.NextDouble() * 2.0 - 1.0) * 0.05f;
                lp1 += (raw - lp1) * 0.02f;
                lp2 += (lp1 - lp2) * 0.02f;
                // Swell between 0.4 and 1.0 with a three-second period.
                float lfo = 0.7f + 0.3f * Mathf.Sin(t * 2f * Mathf.PI / 3f);
                d[i] = lp2 * 6f * lfo + Mathf.Sin(2f * Mathf.PI * 55f * t) * 0.04f * lfo;
            }

            AddChirps(d, rnd, 6, 300f, 800f, 0.2f);
            for (int b = 0; b < 4; b++)
            {
                // Four more chirp pairs start at 1.2, 2.3, 3.4 and 4.5 s; they are added before
                // the cross-fade so they loop with the rest.
                AddChirps(d, rnd, 2, 260f, 700f, 1.2f + b * 1.1f);
            }

            // The first half second is blended with the last, and that last half second is then
            // dropped: d[0] becomes d[n - cross], the sample right after the 5.5 s tail's final
            // one, so playback wraps without a jump.
            int cross = Rate / 2;
            for (int i = 0; i < cross; i++)
            {
                float w = i / (float)cross;
                d[i] = d[i] * w + d[n - cross + i] * (1f - w);
            }

            var tail = new float[n - cross];
            System.Array.Copy(d, tail, tail.Length);
            return ModAudio.FromSamples("Mitarel_su_alti", tail);
        }
    }
}
