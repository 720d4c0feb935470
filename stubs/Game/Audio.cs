// Stand-in for the game: the sound manager and the shaking camera; not the real game, a plain replacement that lets the mod run.
using System.Collections.Generic;
using UnityEngine;

namespace Audio
{
    public class Sound
    {
        public string name;
        public AudioClip clip;
        public float volume = 1f;
    }
}

public class AudioManager : MonoBehaviour
{
    static AudioManager instance;
    public float sfxVolume = 1f;
    private float currentMasterVolume = 1f;
    public List<Audio.Sound> sounds = new List<Audio.Sound>();
    AudioSource source;

    public static AudioManager Get() => instance;

    void Awake()
    {
        instance = this;
        source = gameObject.AddComponent<AudioSource>();
        foreach (string n in new[] { "explosion", "waterSplash", "endEngine", "rockBounce", "grow", "shrink", "fireDuplicatorOnPlatform" })
            sounds.Add(new Audio.Sound { name = n, clip = AudioClip.Create(n, 441, 1, 44100, false) });
    }

    public void Play(string soundName) => PlayWithRandomPitchVariation(soundName, 0f);

    public void PlayWithRandomPitchVariation(string soundName, float variation)
    {
        foreach (Audio.Sound s in sounds)
        {
            if (s.name != soundName) continue;
            source.clip = s.clip;
            source.volume = s.volume * sfxVolume * currentMasterVolume;
            source.pitch = 1f + Random.Range(-variation, variation);
            source.Play();
            return;
        }
    }
}

public class ShakableCamera : MonoBehaviour
{
    public float trauma;

    public void AddTrauma(float amount) => trauma = Mathf.Clamp01(trauma + amount);
    public void AddMinTrauma(float amount) => trauma = Mathf.Max(trauma, amount);

    void Update() => trauma = Mathf.Max(0f, trauma - Time.deltaTime);
}
