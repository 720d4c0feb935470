/*
 * Loads 16-bit PCM WAV files from the plugin's sounds folder, or builds clips from synthesized
 * samples, and plays them. Playback goes through a pool of 10 non-spatial AudioSources on one
 * object kept across scene loads. The pool is created on first use. Play takes sources in
 * rotation, adds slight pitch variation and scales volume by the game's sfx and master volume.
 * Every clip created here is flagged DontUnloadUnusedAsset, so asset unloading does not free it
 * while it sits idle.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Shared
{
    internal static class ModAudio
    {
        /// <summary>
        /// The rate used for FromSamples clips, and the default for WAV files with no fmt chunk
        /// before their data.
        /// </summary>
        public const int SampleRate = 44100;

        private static readonly AccessTools.FieldRef<AudioManager, float> masterRef
            = AccessTools.FieldRefAccess<AudioManager, float>("currentMasterVolume");
        /// <summary>
        /// One shared generator for pitch variation.
        /// </summary>
        private static readonly System.Random jitter = new System.Random();

        private static AudioSource[] pool;
        /// <summary>
        /// Advances on each Play, so the eleventh sound reuses the first source and cuts off
        /// whatever it was playing.
        /// </summary>
        private static int next;

        public static void Play(AudioClip clip, float volume = 1f, float pitch = 1f)
        {
            // A null clip returns before the pool is touched. Any exception during playback is
            // logged at debug level and the sound is dropped.
            if (clip == null) return;
            try
            {
                if (!Ready()) return;
                var src = pool[next++ % pool.Length];
                src.clip = clip;
                // The multiplier lies between 0.97 and 1.03. For example, NextDouble 0.75 gives 1
                // + 0.25 × 0.06 = 1.015.
                src.pitch = pitch * (1f + ((float)jitter.NextDouble() - 0.5f) * 0.06f);
                // The product is clamped to 0–1. Volume 1.5 with sfx 0.8 and master 1 gives 1.2,
                // which clamps to 1.
                src.volume = Mathf.Clamp01(volume * GameVolume());
                src.Play();
            }
            catch (Exception e) { Plugin.Log.LogDebug("Ses calinamadi: " + e.Message); }
        }

        /// <summary>
        /// Returns 0.5 when there is no AudioManager. The master volume is read from a non-public
        /// field and stays 1 if reading it throws.
        /// </summary>
        public static float GameVolume()
        {
            AudioManager aum = AudioManager.Get();
            if (aum == null) return 0.5f;
            float master = 1f;
            try { master = masterRef(aum); } catch { }
            return aum.sfxVolume * master;
        }

        // Aynı anda en fazla 10 ses.
        private static bool Ready()
        {
            // A destroyed Unity object compares equal to null, so a destroyed first source makes
            // the whole pool be rebuilt.
            if (pool != null && pool[0] != null) return true;
            var go = new GameObject("MitarelMod_ModAudio");
            UnityEngine.Object.DontDestroyOnLoad(go);
            pool = new AudioSource[10];
            for (int i = 0; i < pool.Length; i++)
            {
                var src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.spatialBlend = 0f;
                pool[i] = src;
            }
            return true;
        }

        // Dosya yoksa sessizce null döner.
        public static AudioClip LoadWavIfExists(string fileName)
        {
            // The existence check comes first so a missing optional file returns null without
            // LoadWav's warning. An error while checking also returns null.
            try { if (!File.Exists(Path.Combine(Plugin.PluginDir, "sounds", fileName))) return null; }
            catch { return null; }
            return LoadWav(fileName);
        }

        // plugins klasöründeki sounds/<dosya>.wav dosyalarını PCM olarak okur; 16-bit mono veya
        // stereo olmalı (stereo mono'ya indirilir). Dosya yoksa null döner.
        public static AudioClip LoadWav(string fileName)
        {
            try
            {
                string path = Path.Combine(Plugin.PluginDir, "sounds", fileName);
                if (!File.Exists(path))
                {
                    Plugin.Log.LogWarning("Ses dosyasi yok (yedek ses calinacak): " + path);
                    return null;
                }

                byte[] d = File.ReadAllBytes(path);
                // Rejects files shorter than a minimal WAV header or without the RIFF and WAVE
                // tags.
                if (d.Length < 44 || System.Text.Encoding.ASCII.GetString(d, 0, 4) != "RIFF"
                    || System.Text.Encoding.ASCII.GetString(d, 8, 4) != "WAVE")
                    return null;

                // These defaults apply if no fmt chunk comes before the data chunk.
                int channels = 1, rate = SampleRate, bits = 16;
                int p = 12;
                // Walks the chunks after the 12-byte RIFF header. Each chunk is a 4-byte id and a
                // 4-byte size, followed by its body.
                while (p + 8 <= d.Length)
                {
                    string id = System.Text.Encoding.ASCII.GetString(d, p, 4);
                    int size = BitConverter.ToInt32(d, p + 4);
                    int data = p + 8;
                    if (id == "fmt ")
                    {
                        // Standard fmt layout: channels at offset 2, sample rate at 4, bits per
                        // sample at 14.
                        channels = BitConverter.ToInt16(d, data + 2);
                        rate = BitConverter.ToInt32(d, data + 4);
                        bits = BitConverter.ToInt16(d, data + 14);
                    }
                    else if (id == "data")
                    {
                        // Any bit depth other than 16 returns null.
                        if (bits != 16) return null;
                        // Counts frames, limited to the bytes actually present. For example, a
                        // data size of 8000 in stereo gives 8000 / 4 = 2000 frames.
                        int count = Mathf.Min(size, d.Length - data) / (2 * channels);
                        var samples = new float[count];
                        for (int i = 0; i < count; i++)
                        {
                            float s = 0f;
                            for (int c = 0; c < channels; c++)
                                s += BitConverter.ToInt16(d, data + (i * channels + c) * 2) / 32768f;
                            samples[i] = s / channels; // stereo -> mono
                        }
                        var clip = AudioClip.Create("Mitarel_" + fileName, count, 1, rate, false);
                        clip.SetData(samples, 0);
                        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                        return clip;
                    }
                    // Chunks of odd size are followed by a pad byte: a size of 7 moves to data +
                    // 8.
                    p = data + size + (size & 1);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Ses dosyasi okunamadi: " + fileName + " (" + e.Message + ")"); }
            // Also reached when no data chunk is found.
            return null;
        }

        // Sentezlenmiş örnekleri ses klibine çevirir (tepe değerini 0.9'a normalize eder).
        public static AudioClip FromSamples(string name, float[] data)
        {
            // The small floor avoids dividing by zero for silent input.
            float peak = 0.0001f;
            for (int i = 0; i < data.Length; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            // The caller's array is rescaled in place. A peak of 0.5 multiplies every sample by
            // 1.8.
            for (int i = 0; i < data.Length; i++) data[i] = data[i] / peak * 0.9f;

            var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }
    }
}
