// Stand-in for the engine (UnityEngine): not the real engine; a plain replacement that lets the mod run.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get; set; }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh ??= new Mesh(); set => sharedMesh = value; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public Gradient colorGradient { get; set; } = new Gradient();
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public float widthMultiplier { get; set; } = 1f;
    }

    public class SpriteMask : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>()) if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get; set; } = 16f / 9f;
        public RenderTexture targetTexture { get; set; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public class AudioListener : Behaviour { }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public enum AudioReverbPreset { Off, User = 27 }

    public class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.User;
        public float dryLevel { get; set; }
        public float room { get; set; }
        public float roomHF { get; set; }
        public float decayTime { get; set; } = 1f;
        public float decayHFRatio { get; set; } = 0.5f;
        public float reflectionsLevel { get; set; } = -10000f;
        public float reflectionsDelay { get; set; }
        public float reverbLevel { get; set; }
        public float reverbDelay { get; set; } = 0.04f;
        public float diffusion { get; set; } = 100f;
        public float density { get; set; } = 100f;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        public bool isEmitting { get; private set; } = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isEmitting = false;
            if (withChildren)
                foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) p.isEmitting = false;
        }
    }

    public struct SortingLayer
    {
        static readonly string[] names = { "Default", "background", "Player", "effect", "Water" };
        public string name { get; private set; }
        public int id { get; private set; }
        public static SortingLayer[] layers
        {
            get
            {
                var all = new SortingLayer[names.Length];
                for (int i = 0; i < names.Length; i++) all[i] = new SortingLayer { name = names[i], id = i };
                return all;
            }
        }
    }
}
