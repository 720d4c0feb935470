// Stand-in for the engine (UnityEngine): not the real engine; a plain replacement that lets the mod run.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format { get; }
        public bool applied { get; private set; }

        /// <summary>
        /// The mipChain argument is ignored in this stub, so no mip levels are made, unlike Unity,
        /// which builds them when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length < pixels.Length) throw new ArgumentException("SetPixels32: too few pixels");
            Array.Copy(colors, pixels, pixels.Length);
            applied = false;
        }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length < pixels.Length) throw new ArgumentException("SetPixels: too few pixels");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
            applied = false;
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void Apply() => applied = true;
        /// <summary>
        /// Both arguments are ignored in this stub; in Unity, makeNoLongerReadable set to true
        /// drops the readable copy, while GetPixels32 here keeps working.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => applied = true;
    }

    public class RenderTexture : Texture { }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Bounds bounds { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f);
            var center = new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0f);
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border,
                // The engine takes the pivot as a 0..1 fraction of the rect and reports it in pixels.
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                bounds = new Bounds(center, size)
            };
        }
    }

    public class Shader : Object
    {
        static readonly string[] known = { "Sprites/Default" };
        /// <summary>
        /// Only Sprites/Default is found in this stub; Unity finds any shader included in the build
        /// and gives null only for the rest.
        /// </summary>
        public static Shader Find(string name) => Array.IndexOf(known, name) >= 0 ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Color[] cols = new Color[0];
        Vector2[] uvs = new Vector2[0];
        int[] tris = new int[0];
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public int[] triangles
        {
            get => (int[])tris.Clone();
            set { tris = (int[])value.Clone(); RecalculateBounds(); }
        }
        public Color32[] colors32
        {
            get { var c = new Color32[cols.Length]; for (int i = 0; i < c.Length; i++) c[i] = cols[i]; return c; }
            set { cols = new Color[value.Length]; for (int i = 0; i < cols.Length; i++) cols[i] = value[i]; }
        }
        public Bounds bounds { get; set; }
        public bool dynamic { get; private set; }

        public void Clear()
        {
            verts = new Vector3[0];
            cols = new Color[0];
            uvs = new Vector2[0];
            tris = new int[0];
            bounds = default;
        }
        public void MarkDynamic() => dynamic = true;
        public void SetVertices(List<Vector3> v) => verts = v.ToArray();
        public void SetColors(List<Color> c) => cols = c.ToArray();
        /// <summary>
        /// Only channel 0 is kept in this stub; Unity also stores UVs for its other channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uvs = u.ToArray(); }
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true)
        {
            // Any submesh but 0 is ignored in this stub, while Unity sets the triangles of that
            // submesh.
            if (submesh != 0) return;
            tris = t.ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            int start = offsetSamples * channels, n = Math.Min(values.Length, data.Length - start);
            if (n < 0) return false;
            Array.Copy(values, 0, data, start, n);
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            int start = offsetSamples * channels, n = Math.Min(values.Length, data.Length - start);
            if (n < 0) return false;
            Array.Copy(data, start, values, 0, n);
            return true;
        }
    }
}
