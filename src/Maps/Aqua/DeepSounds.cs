/*
 * Builds the deep map's sound effects as AudioClips on first request and caches each one in a
 * static field. Each property first asks ModAudio.LoadWavIfExists for a wav and only synthesizes
 * when that returns null, except Dread and Horn, which fall back to another property's clip. The
 * synthesizers fill float sample buffers at Rate samples per second from seeded System.Random
 * noise, oscillators and envelopes. Several then pass the buffer through Echo, which also scales
 * the peak down to 0.95. Looping beds are blended and shortened before ModAudio.FromSamples wraps
 * the buffer.
 */
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Maps.Aqua;

// Derin haritanın sesleri: önce mod klasöründeki ses dosyası okunur,
// dosya yoksa ses burada sentezlenir. Her ses ilk istekte bir kez üretilir.
internal static class DeepSounds
{
    /// <summary>
    /// Every builder sizes its buffer as Rate times seconds and maps index i to time i/Rate. For
    /// example, 2.2 s gives 97020 samples.
    /// </summary>
    private const int Rate = 44100;

    /// <summary>
    /// Cache fields stay null until their property is first read. Because AudioClip is a
    /// UnityEngine.Object, the != null tests in the properties use Unity's overloaded comparison,
    /// so a destroyed clip counts as missing and is loaded or built again on the next read.
    /// </summary>
    private static AudioClip? ambience, whale, creak, sonar, crack, collapse, beep,
        boom, monster, squelch, chomp, fizz, sandStep, roar;

    // Dosya-öncelik, sentez-yedek.
    public static AudioClip Ambience => ambience != null ? ambience : (ambience =
        ModAudio.LoadWavIfExists("derin_ambiyans.wav") ?? MakeAmbience(17));

    /// <summary>
    /// Each synthesizer gets its own fixed seed, so a given runtime produces the same noise, and
    /// the same clip, every time.
    /// </summary>
    public static AudioClip Whale => whale != null ? whale : (whale =
        ModAudio.LoadWavIfExists("derin_balina.wav") ?? MakeWhale(23));

    public static AudioClip Creak => creak != null ? creak : (creak =
        ModAudio.LoadWavIfExists("derin_gicirti.wav") ?? MakeCreak(29));

    /// <summary>
    /// The sonar and beep builders take no seed because they draw no random numbers.
    /// </summary>
    public static AudioClip Sonar => sonar != null ? sonar : (sonar =
        ModAudio.LoadWavIfExists("derin_sonar.wav") ?? MakeSonar());

    public static AudioClip Crack => crack != null ? crack : (crack =
        ModAudio.LoadWavIfExists("derin_kum_catlama.wav") ?? MakeCrack(31));

    public static AudioClip Collapse => collapse != null ? collapse : (collapse =
        ModAudio.LoadWavIfExists("derin_kum_cokme.wav") ?? MakeCollapse(37));

    public static AudioClip Beep => beep != null ? beep : (beep =
        ModAudio.LoadWavIfExists("derin_mayin_bip.wav") ?? MakeBeep());

    public static AudioClip Boom => boom != null ? boom : (boom =
        ModAudio.LoadWavIfExists("derin_patlama.wav") ?? MakeBoom(41));

    public static AudioClip Monster => monster != null ? monster : (monster =
        ModAudio.LoadWavIfExists("derin_canavar.wav") ?? MakeMonster(43));

    public static AudioClip Squelch => squelch != null ? squelch : (squelch =
        ModAudio.LoadWavIfExists("derin_vantuz.wav") ?? MakeSquelch(47));

    public static AudioClip Chomp => chomp != null ? chomp : (chomp =
        ModAudio.LoadWavIfExists("derin_isirik.wav") ?? MakeChomp(53));

    public static AudioClip Roar => roar != null ? roar : (roar =
        ModAudio.LoadWavIfExists("derin_kraken.wav") ?? MakeRoar(59));

    public static AudioClip Fizz => fizz != null ? fizz : (fizz =
        ModAudio.LoadWavIfExists("su_isin_sonme.wav") ?? MakeFizz(61));

    public static AudioClip SandStep => sandStep != null ? sandStep : (sandStep =
        ModAudio.LoadWavIfExists("kum_adim.wav") ?? MakeSandStep(67));

    /// <summary>
    /// These caches hold clips that try a file first and then either reuse another property or
    /// build a wash.
    /// </summary>
    private static AudioClip? dread;
    private static AudioClip? horn;
    private static AudioClip? rush;
    private static AudioClip? wind;

    /// <summary>
    /// With no file, this reads Monster, which may itself load or build that clip. Dread and
    /// Monster then return the same instance.
    /// </summary>
    public static AudioClip Dread => dread != null ? dread : (dread =
        ModAudio.LoadWavIfExists("derin_korku.wav") ?? Monster);

    /// <summary>
    /// Falls back the same way onto Whale's clip, so both properties can share one instance.
    /// </summary>
    public static AudioClip Horn => horn != null ? horn : (horn =
        ModAudio.LoadWavIfExists("antik_borazan.wav") ?? Whale);

    /// <summary>
    /// Seven seconds at smoothing 0.09 with swell frequency 1.4·3/7 = 0.6 Hz; the one-second
    /// crossfade leaves a 6 s loop of 264600 samples.
    /// </summary>
    public static AudioClip Rush => rush != null ? rush : (rush =
        ModAudio.LoadWavIfExists("derin_akinti.wav")
        ?? MakeWash("Mitarel_derin_akinti", 71, 0.09f, 7.0f, 1.4f));

    /// <summary>
    /// The much smaller cut of 0.018 gives darker, quieter noise. The swell runs at 0.22·3/9 ≈
    /// 0.073 Hz, and 9 s becomes an 8 s loop.
    /// </summary>
    public static AudioClip Wind => wind != null ? wind : (wind =
        ModAudio.LoadWavIfExists("antik_ruzgar.wav")
        ?? MakeWash("Mitarel_antik_ruzgar", 73, 0.018f, 9.0f, 0.22f));

    // ---- Rüzgâr (antik), akıntı (derin) --------------------------------------
    /// <summary>Tohumlanmış, yumuşatılmış ve yavaşça kabaran gürültü;
    /// başı sonuyla harmanlanır ki döngü eklemi duyulmasın.</summary>
    private static AudioClip MakeWash(string name, int seed, float cut,
                                      float seconds, float swellHz)
    {
        var r = new System.Random(seed);
        int n = (int)(Rate * seconds);
        var d = new float[n];
        // pink and walk are two cascaded one-pole low-pass stages, and each step moves a state the
        // fraction cut toward its input. A smaller cut therefore removes more highs and lowers the
        // level.
        float pink = 0, walk = 0;

        for (int i = 0; i < n; i++)
        {
            float t = (float)i / Rate;
            pink += (Rnd(r) - pink) * cut;
            walk += (pink - walk) * cut;
            // The swell's frequency works out to swellHz·3/seconds Hz, and its gain stays between
            // 0.4 and 1.0.
            float swell = 0.7f + 0.3f * Mathf.Sin(t * swellHz * 2f * Mathf.PI / seconds * 3f);
            d[i] = (walk * 3f + pink * 0.5f) * swell;
        }

        // 1 sn geçiş: döngü eklemi küt atmasın
        int xf = Rate;
        // The first second is faded in while the last second is faded out over it, so d[0] equals
        // the original d[n−xf]. After the last second is cut off, playback wraps from d[n−xf−1]
        // into that sample, which follows it in the generated noise. seconds must be at least 1,
        // or n−xf is negative.
        for (int i = 0; i < xf; i++)
        {
            float w = (float)i / xf;
            d[i] = d[i] * w + d[n - xf + i] * (1f - w);
        }
        // Dropping the final xf samples removes the second already blended into the start.
        var f = new float[n - xf];
        System.Array.Copy(d, f, f.Length);
        return ModAudio.FromSamples(name, f);
    }

    /// <summary>
    /// Returns a uniform value in [−1, 1). Every call advances the generator, so inserting or
    /// reordering calls changes all later noise in that clip.
    /// </summary>
    static float Rnd(System.Random r) => (float)(r.NextDouble() * 2 - 1);

    static AudioClip MakeAmbience(int seed)
    {
        var r = new System.Random(seed);
        // Eight seconds, 352800 samples, of which the last second is later folded into the start.
        int n = Rate * 8;
        var d = new float[n];
        float pink = 0, walk = 0, lp = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // A leaky integrator with decay 0.997 accumulates noise into a slow drift. The next
            // two stages smooth it further before the ×9 gain restores level.
            pink = 0.997f * pink + Rnd(r) * 0.04f;
            walk += (pink - walk) * 0.012f;
            lp += (walk - lp) * 0.012f;            // çift yumuşatma
            float swell = 0.65f + 0.35f * Mathf.Sin(t * 2f * Mathf.PI / 8f);
            d[i] = lp * 9f * swell;
            // Low hum tones at 41 Hz and 61.5 Hz; the second has a slow phase wobble. Both follow
            // the same 8 s swell as the noise.
            d[i] += (Mathf.Sin(2 * Mathf.PI * 41f * t) * 0.05f
                     + Mathf.Sin(2 * Mathf.PI * 61.5f * t + Mathf.Sin(t * 0.8f) * 2f) * 0.03f)
                    * swell;
        }
        // basınç dalgaları: birkaç kez, farklı uzaklıklarda
        for (int p = 0; p < 3; p++)
        {
            // Pulse p starts at 1 + 2.4p seconds plus up to 0.8 s. That gives windows starting
            // between 1–1.8 s, 3.4–4.2 s and 5.8–6.6 s.
            int start = (int)(Rate * (1 + p * 2.4f + r.NextDouble() * 0.8f));
            // Each pulse gets a random pitch between 180 and 320 Hz, plus an inharmonic partial at
            // 2.76 times that pitch.
            float thump = 180f + (float)r.NextDouble() * 140f;
            int m = Rate * 2;
            // The start + i < n test stops a two-second pulse at the buffer end. The attack
            // Clamp01(t·30) reaches full level after about 33 ms.
            for (int i = 0; i < m && start + i < n; i++)
            {
                float t = i / (float)Rate;
                d[start + i] += (Mathf.Sin(2 * Mathf.PI * thump * t)
                                 + 0.5f * Mathf.Sin(2 * Mathf.PI * thump * 2.76f * t))
                                * Mathf.Exp(-t * 2.2f) * Mathf.Clamp01(t * 30f) * 0.05f;
            }
        }
        // yumuşak başlangıç-bitiş: döngü eklemi küt atmasın
        int xf = Rate;
        // Pulses are added before this blend, so the part of a late pulse that lies in the final
        // second is faded into the loop's start rather than lost.
        for (int k = 0; k < xf; k++)
        {
            float w = k / (float)xf;
            d[k] = d[k] * w + d[n - xf + k] * (1 - w);
        }
        var f = new float[n - xf];
        System.Array.Copy(d, f, f.Length);
        return ModAudio.FromSamples("Mitarel_derin_ambiyans", f);
    }

    // ---- Balina: yükselip alçalan uzun, yankılanan bir ses -------------------
    static AudioClip MakeWhale(int seed)
    {
        var r = new System.Random(seed);
        // 4.2 s gives 185220 samples, which leaves room after the note ends for the echo tail.
        int n = (int)(Rate * 4.2f);
        var d = new float[n];
        float ph = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // yükselen-alçalan uzun nota, hafif titreşimli
            float g = t / 3.2f;
            // The pitch arcs from 140 Hz at t=0 to about 280 Hz at t=1.6 (160 from the arch, minus
            // 20 drift) and down to 100 Hz at t=3.2. A ±6 Hz vibrato rides on top.
            float hz = 140f + 160f * Mathf.Sin(Mathf.Clamp01(g) * Mathf.PI) - 40f * g
                       + 6f * Mathf.Sin(t * 9f);
            // Accumulating phase rather than computing sin(2π·hz·t) keeps the waveform continuous
            // while hz changes.
            ph += 2 * Mathf.PI * hz / Rate;
            // Rises over 0.5 s and reaches zero at t=3.4. The remaining 0.8 s is silent until Echo
            // copies the note into it.
            float env = Mathf.Clamp01(t * 2f) * Mathf.Clamp01((3.4f - t) * 1.5f);
            float s = (Mathf.Sin(ph) * 0.6f + Mathf.Sin(ph * 2) * 0.25f
                       + Mathf.Sin(ph * 3.02f) * 0.1f) * env;
            d[i] = s * 0.5f + Rnd(r) * 0.01f * env;
        }
        // A 0.33 s delay gives 14553 samples, applied in three passes at gain 0.35.
        Echo(d, (int)(Rate * 0.33f), 0.35f, 3);
        return ModAudio.FromSamples("Mitarel_derin_balina", d);
    }

    // ---- Gıcırtı: metal basınç altında geriliyormuş gibi ---------------------
    static AudioClip MakeCreak(int seed)
    {
        var r = new System.Random(seed);
        int n = (int)(Rate * 2.2f);
        var d = new float[n];
        float ph = 0;
        float filt = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // Pitch wanders between 20 and 145 Hz, and a fresh random offset each sample makes it
            // rough.
            float hz = 70f + 50f * Mathf.Sin(t * 1.6f) + 25f * (float)r.NextDouble();
            ph += 2 * Mathf.PI * hz / Rate;
            // Full level only near waveform peaks, where |sin| > 0.92, and 0.2 elsewhere. This
            // turns the tone into spiky bursts.
            float tri = Mathf.Abs(Mathf.Sin(ph)) > 0.92f ? 1f : 0.2f;    // çatlak anı
            // One-pole smoothing at 0.2 softens the spikes together with the added noise.
            filt += (Mathf.Sin(ph) * tri + Rnd(r) * 0.3f - filt) * 0.2f;
            // Fades in over 1/3 s and reaches zero at t=2.1, just before the 2.2 s end.
            float env = Mathf.Clamp01(t * 3f) * Mathf.Clamp01((2.1f - t) * 2f);
            d[i] = filt * env * 0.55f;
        }
        Echo(d, (int)(Rate * 0.21f), 0.3f, 2);
        return ModAudio.FromSamples("Mitarel_derin_gicirti", d);
    }

    // ---- Sonar nabzı: tek ping + yankı ---------------------------------------
    static AudioClip MakeSonar()
    {
        int n = (int)(Rate * 2.6f);
        var d = new float[n];
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // A 1180 Hz tone with a 2.5 ms attack (1/400 s) and decay exp(−3.5t).
            float s = Mathf.Sin(2 * Mathf.PI * 1180f * t) * Mathf.Exp(-t * 3.5f)
                      * Mathf.Clamp01(t * 400f) * 0.45f;
            d[i] = s;
        }
        // Echoes at 0.55 s, 1.1 s and 1.65 s all fit inside the 2.6 s buffer.
        Echo(d, (int)(Rate * 0.55f), 0.32f, 3);
        return ModAudio.FromSamples("Mitarel_derin_sonar", d);
    }

    // ---- Kum plakası çatlaması: kısa, sert, keskin --------------------------
    static AudioClip MakeCrack(int seed)
    {
        var r = new System.Random(seed);
        int n = (int)(Rate * 0.9f);
        var d = new float[n];
        float env = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // Despite its name, env is the signal here: noise smoothed one-pole at 0.05.
            env += (Rnd(r) - env) * 0.05f;                 // yumuşatılmış gürültü
            d[i] = env * 2.5f * Mathf.Clamp01(t * 10f) * Mathf.Exp(-t * 2.5f);
        }
        // çatlakların içindeki küçük tıklar
        for (int k = 0; k < 14; k++)
        {
            // All 14 clicks start within the first 0.7 s of the 0.9 s buffer.
            int at = (int)(Rate * r.NextDouble() * 0.7f);
            float amp = 0.3f + (float)r.NextDouble() * 0.4f;
            // Rate·0.012 is 529.2, so each click runs 530 samples. It decays with a time constant
            // of 132.3 samples, about 3 ms, and amp ranges from 0.3 to 0.7.
            for (int i = 0; i < Rate * 0.012f && at + i < n; i++)
                d[at + i] += Rnd(r) * amp * Mathf.Exp(-i / (Rate * 0.003f));
        }
        return ModAudio.FromSamples("Mitarel_derin_kum_catlama", d);
    }

    // ---- Kum plakası çöküşü: alçak gövde + sürtünme -------------------------
    static AudioClip MakeCollapse(int seed)
    {
        var r = new System.Random(seed);
        int n = (int)(Rate * 2.2f);
        var d = new float[n];
        float lp = 0, lp2 = 0, hp = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float w = Rnd(r);                              // white
            // lp and lp2 form a two-stage low-pass for the deep body. hp follows w quickly, so w −
            // hp keeps only the high part used for the scraping.
            lp += (w - lp) * 0.02f;                        // derin gövde
            lp2 += (lp - lp2) * 0.03f;
            hp += (w - hp) * 0.35f;                        // sürtünme (tiz çiz)
            float env = Mathf.Clamp01(t * 12f) * Mathf.Exp(-t * 1.4f);
            float rumble = Mathf.Clamp01(t * 3f) * Mathf.Exp(-t * 1.1f);
            // The body has a fast 1/12 s attack, and the scrape swells in over 1/3 s with a slower
            // decay. Together they give an impact followed by a longer grind.
            d[i] = lp2 * 14f * env + (w - hp) * 0.12f * rumble;
            d[i] += Mathf.Sin(2f * Mathf.PI * 38f * t) * 0.25f * env;   // sub gövde
        }
        return ModAudio.FromSamples("Mitarel_derin_kum_cokme", d);
    }

    // ---- Mayın ikaz bipi: minimal, temiz, keskin ----------------------------
    static AudioClip MakeBeep()
    {
        int n = (int)(Rate * 0.11f);
        var d = new float[n];
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // A square wave is made from the sign of a 1650 Hz sine at ±0.25. It ramps in over
            // 1/600 s and ramps out in the last 1/300 s of its 4851 samples.
            d[i] = (Mathf.Sin(2 * Mathf.PI * 1650f * t) > 0 ? 0.25f : -0.25f)
                   * Mathf.Clamp01(t * 600f) * Mathf.Clamp01((0.11f - t) * 300f);
        }
        return ModAudio.FromSamples("Mitarel_derin_mayin_bip", d);
    }

    // ---- Uzak patlama: alçak gövde + parazit kuyruk ------------------------
    static AudioClip MakeBoom(int seed)
    {
        var r = new System.Random(seed);
        int n = (int)(Rate * 2.4f);
        var d = new float[n];
        float body = 0, brown = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            body += (Rnd(r) - body) * 0.04f;
            brown += (body - brown) * 0.04f;
            // The attack reaches full level after 1/80 s, or 12.5 ms, then decays exp(−2.2t).
            float env = Mathf.Clamp01(t * 80f) * Mathf.Exp(-t * 2.2f);
            d[i] = brown * 16f * env;
            // The phase is 2π(52t − 14t²), so the instantaneous frequency is 52 − 28t Hz: 52 Hz at
            // the start and 24 Hz at 1 s.
            d[i] += Mathf.Sin(2 * Mathf.PI * (52f - t * 14f) * t) * 0.5f * env;   // alçalan sub
        }
        // kuyruktaki küçük yükselen çıtırtılar
        for (int k = 0; k < 30; k++)
        {
            // Thirty crackles start between 0.1 and 1.7 s. Each is 0.06 s long, 2646 samples, and
            // shaped by a half-sine window sin(uπ).
            int at = (int)(Rate * (0.1f + r.NextDouble() * 1.6f));
            float f = 260f + (float)r.NextDouble() * 500f;
            int m = (int)(Rate * 0.06f);
            float ph = 0;
            for (int i = 0; i < m && at + i < n; i++)
            {
                float u = (float)i / m;
                // The frequency climbs linearly from f to 2.5f across the crackle, and phase is
                // accumulated so the sweep stays continuous.
                ph += 2 * Mathf.PI * f * (1f + u * 1.5f) / Rate;
                d[at + i] += Mathf.Sin(ph) * Mathf.Sin(u * Mathf.PI) * 0.12f;
            }
        }
        return ModAudio.FromSamples("Mitarel_derin_patlama", d);
    }

    // ---- Canavar: uzak, alçak, yavaş dalgalanan motor gövdesi --------------
    static AudioClip MakeMonster(int seed)
    {
        var r = new System.Random(seed);
        int n = (int)(Rate * 4.5f);
        var d = new float[n];
        float ph = 0, filt = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // çok alçak ve hafif salınan motor gövdesi
            float hz = 34f + 10f * Mathf.Sin(t * 0.9f) + 4 * Mathf.Sin(t * 13f);
            ph += 2 * Mathf.PI * hz / Rate;
            float motor = Mathf.Sin(ph) + 0.6f * Mathf.Sin(ph * 2.01f) + 0.35f * Mathf.Sin(ph * 3.03f);
            filt += (Rnd(r) - filt) * 0.03f;
            // An 11 Hz tremolo whose depth follows smoothed noise, so the churning strength keeps
            // changing.
            float gate = 1f + 0.6f * Mathf.Sin(2 * Mathf.PI * 11f * t) * filt * 4f;   // çalkantı zarfı
            // A slow 1.25 s fade-in that reaches zero at t=4.4, 0.1 s before the buffer end.
            float env = Mathf.Clamp01(t * 0.8f) * Mathf.Clamp01((4.4f - t) * 0.9f);
            d[i] = motor * gate * env * 0.32f;
        }
        Echo(d, (int)(Rate * 0.4f), 0.3f, 2);
        return ModAudio.FromSamples("Mitarel_derin_canavar", d);
    }

    // ---- Vantuz: alçalan boğuk ton + bant gürültüsü + kısa tıslamalar -------
    static AudioClip MakeSquelch(int seed)
    {
        var r = new System.Random(seed);
        int n = (int)(Rate * 0.55f);
        var d = new float[n];
        float ph = 0, e = 0, e2 = 0, e3 = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // alçalan, titreşimli ton
            float hz = 210f - 150f * t / 0.55f + 40f * Mathf.Sin(t * 70f);
            ph += 2f * Mathf.PI * hz / Rate;
            // Three cascaded one-pole stages; the difference e2 − e3 removes the slow part of e2,
            // leaving a band of noise.
            e += (Rnd(r) - e) * 0.08f; e2 += (e - e2) * 0.25f; e3 += (e2 - e3) * 0.25f;
            float sonar = (e2 - e3) * 5f;                       // band
            float somat = Mathf.Clamp01(t * 40f) * Mathf.Exp(-t * 5.5f);
            d[i] = (Mathf.Sin(ph) * 0.45f + sonar * 0.8f) * somat;
        }
        for (int k = 0; k < 5; k++)
        {
            // Five chirps start between 0.04 and 0.44 s and last 1764 samples each. They decay
            // exp(−90u), so by 40 ms they are at about 3% of their start.
            int at = (int)(Rate * (0.04f + r.NextDouble() * 0.4f));
            float f = 500f + (float)r.NextDouble() * 700f;
            int m = (int)(Rate * 0.04f);
            for (int i = 0; i < m && at + i < n; i++)
            {
                float u = i / (float)Rate;
                // The phase (f + 9000u)u gives instantaneous frequency f + 18000u, a fast upward
                // sweep.
                d[at + i] += Mathf.Sin(Mathf.PI * 2f * (f + 9000f * u) * u)
                             * Mathf.Exp(-u * 90f) * 0.25f;
            }
        }
        // A single 0.09 s echo at gain 0.25, followed by Echo's peak limit.
        Echo(d, (int)(Rate * 0.09f), 0.25f, 1);
        return ModAudio.FromSamples("Mitarel_derin_vantuz", d);
    }

    // ---- Isırık: çene kapanması + alçak gövde ------------------------------
    static AudioClip MakeChomp(int seed)
    {
        var r = new System.Random(seed);
        int n = (int)(Rate * 0.9f);
        var d = new float[n];
        float body = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            body += (Rnd(r) - body) * 0.35f;
            // The pitch term starts at 150 Hz and settles toward 60 Hz with decay rate 18. The
            // thump then fades exp(−7t).
            float thump = Mathf.Sin(2 * Mathf.PI * (60f + 90f * Mathf.Exp(-t * 18f)) * t) * Mathf.Exp(-t * 7f);
            // Bright noise, lightly smoothed at 0.35, dies within tens of milliseconds and is
            // modulated by (1 + sin(900t)).
            float snap = body * Mathf.Exp(-t * 26f) * (1f + Mathf.Sin(t * 900f));  // kapanma anı
            d[i] = thump * 0.8f + snap * 0.6f;
        }
        for (int k = 0; k < 6; k++)                                  // başlangıç serpintileri
        {
            int at = (int)(Rate * (0.01f + r.NextDouble() * 0.12f));
            // Rate/60 is exactly 735 samples. Six bursts start between 10 and 130 ms and decay
            // with a 2.5 ms time constant.
            for (int i = 0; i < Rate / 60 && at + i < n; i++)
                d[at + i] += Rnd(r) * Mathf.Exp(-i / (float)Rate * 400f) * 0.5f;
        }
        Echo(d, (int)(Rate * 0.18f), 0.3f, 2);
        return ModAudio.FromSamples("Mitarel_derin_isirik", d);
    }

    // ---- Kraken kükremesi: boğuk alçak ton + dalgalanan genlik ------------
    static AudioClip MakeRoar(int seed)
    {
        var r = new System.Random(seed);
        int n = (int)(Rate * 2.6f);
        var d = new float[n];
        float ph = 0, ph2 = 0, noise = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // Pitch arcs from 48 Hz up to 66 Hz at 1.1 s and back to 48 Hz at 2.2 s, with a small
            // fast wobble.
            float hz = 48f + 18f * Mathf.Sin(Mathf.Clamp01(t / 2.2f) * Mathf.PI) + 3 * Mathf.Sin(t * 31f);
            ph += 2 * Mathf.PI * hz / Rate;
            // A second tone at 1.49 times the pitch, with its own accumulated phase.
            ph2 += 2 * Mathf.PI * hz * 1.49f / Rate;                  // ikinci ton
            noise += (Rnd(r) - noise) * 0.05f;
            float grow = Mathf.Sin(ph) + 0.7f * Mathf.Sin(ph * 2f + noise * 3f) + 0.4f * Mathf.Sin(ph2);
            // Smoothed noise sets the depth of a 23 Hz amplitude wobble. The same noise also
            // jitters the phase of the second harmonic.
            float amp = 1f + noise * 5f * Mathf.Sin(2 * Mathf.PI * 23f * t);   // genlik dalgalanması
            float env = Mathf.Clamp01(t * 2.5f) * Mathf.Clamp01((2.6f - t) * 1.4f);
            d[i] = grow * amp * env * 0.3f;
        }
        Echo(d, (int)(Rate * 0.35f), 0.35f, 2);
        return ModAudio.FromSamples("Mitarel_derin_kraken", d);
    }

    // ---- Sönme cızırtısı: tiz gürültü + kısa yükselen çıtırtılar -----------
    static AudioClip MakeFizz(int seed)
    {
        var r = new System.Random(seed);
        int n = (int)(Rate * 0.75f);
        var d = new float[n];
        float pre = 0, lp = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float w = Rnd(r);
            // A one-pole high-pass, y = 0.92·(y_prev + x − x_prev). lp holds the previous input
            // sample, not a low-pass state.
            pre = 0.92f * (pre + w - lp); lp = w;                   // hp 1 kutup
            float env = Mathf.Clamp01(t * 30f) * Mathf.Exp(-t * 4.2f);
            d[i] = pre * env * 0.35f;
        }
        // kısa yükselen çıtırtılar
        for (int k = 0; k < 12; k++)
        {
            int at = (int)(Rate * (0.05f + r.NextDouble() * 0.6f));
            float f = 900f + (float)r.NextDouble() * 1600f;
            // (int)(Rate·0.025) gives 1102 samples per crackle. The phase (f + 6000u)u sweeps
            // upward from f, which lies between 900 and 2500 Hz.
            for (int i = 0; i < (int)(Rate * 0.025f) && at + i < n; i++)
            {
                float u = i / (float)Rate;
                d[at + i] += Mathf.Sin(Mathf.PI * 2f * (f + 6000f * u) * u)
                             * Mathf.Exp(-u * 120f) * 0.18f;
            }
        }
        return ModAudio.FromSamples("Mitarel_su_isin_sonme", d);
    }

    // ---- Kum adımı: kısa, yumuşatılmış gürültü + seyrek taneler -------------
    static AudioClip MakeSandStep(int seed)
    {
        var r = new System.Random(seed);
        int n = (int)(Rate * 0.22f);
        var d = new float[n];
        float gl = 0, lp = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            gl += (Rnd(r) - gl) * 0.3f; lp += (gl - lp) * 0.3f;    // çift yumuşatma
            float hit = Mathf.Clamp01(t * 80f) * Mathf.Exp(-t * 16f);
            // Each sample draws NextDouble, and a 2% hit draws once more through Rnd. The grain
            // pattern therefore shifts all later noise, and about 194 of the 9702 samples get a
            // grain on average.
            float sand = (r.NextDouble() < 0.02 ? Rnd(r) * 0.6f : 0f);   // seyrek kum taneleri
            d[i] = (lp * 1.4f + sand) * hit * 0.5f;
        }
        return ModAudio.FromSamples("Mitarel_kum_adim", d);
    }

    /// <summary>
    /// Adds delayed copies in place, then limits the peak. The buffer is not lengthened, so echoes
    /// that would land past the end are dropped. A delay at or beyond d.Length leaves the samples
    /// unchanged.
    /// </summary>
    static void Echo(float[] d, int delay, float gain, int times)
    {
        // Walking backwards reads d[i − delay] before this pass has changed it, so each pass adds
        // one echo. Passes compound binomially; for three passes at gain 0.35 the echoes at D, 2D
        // and 3D get 1.05, 0.3675 and 0.042875.
        for (int t = 0; t < times; t++)
            for (int i = d.Length - 1; i >= delay; i--)
                d[i] += d[i - delay] * gain;
        float m = 0;
        foreach (var s in d) m = Mathf.Max(m, Mathf.Abs(s));
        // Only a peak above 0.95 triggers scaling, and it brings the largest sample to exactly
        // 0.95. Quieter buffers keep their level, and clips built without Echo are never limited.
        if (m > 0.95f) for (int i = 0; i < d.Length; i++) d[i] *= 0.95f / m;
    }
}
