// Stand-in for the engine (UnityEngine): not the real engine; a plain replacement that lets the mod run.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get => SortingLayer.NameToID(sortingLayerName); set => sortingLayerName = SortingLayer.IDToName(value); }
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Returns the shared material itself, so a change made through it reaches every renderer
        /// that shares it. In Unity, the first read of material instead makes a copy for this
        /// renderer and assigns it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    public enum SpriteDrawMode { Simple, Tiled }
    public enum SpriteTileMode { Continuous }

    public class SpriteRenderer : Renderer
    {
        Sprite spr;
        public Sprite sprite
        {
            get => spr;
            set { spr = value; if (drawMode == SpriteDrawMode.Simple && value != null) size = value.bounds.size; }
        }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public SpriteTileMode tileMode { get; set; }
        public Vector2 size { get; set; }

        public Bounds bounds
        {
            get
            {
                if (spr == null) return new Bounds(transform.position, Vector3.zero);
                Bounds l = drawMode == SpriteDrawMode.Simple ? spr.bounds : new Bounds(spr.bounds.center, size);
                var b = new Bounds(transform.TransformPoint(l.min), Vector3.zero);
                b.Encapsulate(transform.TransformPoint(new Vector3(l.min.x, l.max.y, 0f)));
                b.Encapsulate(transform.TransformPoint(new Vector3(l.max.x, l.min.y, 0f)));
                b.Encapsulate(transform.TransformPoint(new Vector3(l.max.x, l.max.y, 0f)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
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
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public bool useWorldSpace { get; set; } = true;
    }

    public class SpriteMask : Renderer { }

    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>()) if (c.enabled && c.CompareTag("MainCamera")) return c;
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
        /// <summary>
        /// Play only sets isPlaying when a clip is assigned. Nothing is heard and the clip never
        /// ends, so isPlaying stays true. In Unity it turns false once a non-looping clip finishes.
        /// </summary>
        public void Play() => isPlaying = clip != null;
    }

    public class AudioListener : Behaviour { }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public enum AudioReverbPreset { User = 27 }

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

    public enum ParticleSystemGradientMode { Color, TwoColors, TwoGradients }

    public class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
        }

        public class MainModule
        {
            public MinMaxGradient startColor { get; set; } = new MinMaxGradient(Color.white);
        }

        public MainModule main { get; } = new MainModule();
        public bool isEmitting { get; private set; } = true;
        /// <summary>
        /// stopBehavior is ignored and no particles exist, so Stop only clears isEmitting on this
        /// system and on every child system, inactive ones included. In Unity, StopEmittingAndClear
        /// also removes the particles still alive.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            isEmitting = false;
            if (withChildren)
                foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) p.isEmitting = false;
        }
    }

    public struct SortingLayer
    {
        static readonly string[] names = { "Default", "background", "Player", "effect", "Water" };
        public static int NameToID(string name) => Array.IndexOf(names, name) is int i && i >= 0 ? i : 0;
        public static string IDToName(int id) => id >= 0 && id < names.Length ? names[id] : "Default";
        public string name { get; private set; }
        public static SortingLayer[] layers
        {
            get
            {
                var all = new SortingLayer[names.Length];
                for (int i = 0; i < names.Length; i++) all[i] = new SortingLayer { name = names[i] };
                return all;
            }
        }
    }
}
