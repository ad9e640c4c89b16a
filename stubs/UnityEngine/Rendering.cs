// Stand-in for the Unity engine's rendering, text and audio types. They hold their data and draw
// nothing: renderers, meshes, materials, shaders, textures, sprites, lights, cameras, GL and
// Graphics, TextMesh and fonts, audio clips and sources, and ScreenCapture.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LightType { Point = 2 }
    public enum TextAnchor { UpperLeft, LowerCenter = 7 }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] sharedMaterials = new Material[0];
        [NonSerialized] private bool instanced;

        /// <summary>
        /// True whenever the renderer is enabled and active; Unity's isVisible is true only while
        /// some camera actually sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        // The first use of .material gives this renderer its own copy, as the engine does.
        public Material material
        {
            get
            {
                if (!instanced)
                {
                    instanced = true;
                    Material shared = sharedMaterial;
                    sharedMaterial = shared ? new Material(shared) : new Material(Shader.Find("Standard"));
                }
                return sharedMaterial;
            }
            set
            {
                instanced = true;
                sharedMaterial = value;
            }
        }

        protected virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;

        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class TrailRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;

        protected override Mesh BoundsMesh => sharedMesh;

        // The engine poses the mesh by its bones; this stand-in bakes the mesh as it is stored.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (!sharedMesh) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
            mesh.RecalculateBounds();
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class Mesh : Object
    {
        private List<int[]> submeshes = new List<int[]> { new int[0] };

        public IndexFormat indexFormat;
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public Bounds bounds;

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count < value) submeshes.Add(new int[0]);
                if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value);
            }
        }

        public int[] triangles
        {
            get => submeshes.SelectMany(s => s).ToArray();
            set => submeshes = new List<int[]> { value };
        }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetNormals(Vector3[] n) => normals = n.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v.ToArray();
        /// <summary>
        /// The channel is ignored here, so every channel overwrites uv; Unity writes the given
        /// channel, for example uv2 for channel 1.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) => uv = u.ToArray();
        public void SetUVs(int channel, Vector2[] u) => uv = u.ToArray();
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh);
        public void SetTriangles(int[] t, int submesh)
        {
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            submeshes[submesh] = t.ToArray();
        }
        public int[] GetTriangles(int submesh) => submeshes[submesh].ToArray();

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        internal static Mesh Cube()
        {
            var m = new Mesh { name = "Cube" };
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++)
                v.Add(new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f));
            m.vertices = v.ToArray();
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateBounds();
            return m;
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always gives a new shader with that name and never null; Unity returns null for a shader
        /// it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private Dictionary<string, Texture> textures = new Dictionary<string, Texture> { ["_MainTex"] = null };

        public Shader shader;
        public Color color = Color.white;
        public Vector2 mainTextureScale = Vector2.one;
        public Vector2 mainTextureOffset;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
            textures = new Dictionary<string, Texture>(source.textures);
            name = source.name;
        }

        public Texture mainTexture { get => textures["_MainTex"]; set => textures["_MainTex"] = value; }
        public string[] GetTexturePropertyNames() => textures.Keys.ToArray();
        public void SetTexture(string name, Texture value) => textures[name] = value;
    }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;
        private static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4) { name = "UnityWhite" };
                for (int i = 0; i < 16; i++) white.pixels[i] = Color.white;
                return white;
            }
        }

        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Does nothing here; Unity uploads the changed pixels to the graphics card.
        /// </summary>
        public void Apply() { }

        /// <summary>Reads the size of a PNG; the pixels are not decoded.</summary>
        public bool LoadImage(byte[] data)
        {
            // Anything that is not a PNG, JPG included, gives false here, while Unity's LoadImage
            // reads JPG data too.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            pixels = new Color[width * height];
            return true;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class GL
    {
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public static class Graphics
    {
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder,
            int topBorder, int bottomBorder, Color color) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        /// <summary>
        /// The pivot and pixelsPerUnit are ignored here; Unity's sprite keeps both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, textureRect = rect };
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
    }

    public sealed class Font : Object
    {
        private Material fontMaterial;

        public Material material
        {
            get => fontMaterial ? fontMaterial : fontMaterial = new Material(Shader.Find("GUI/Text Shader")) { name = name };
            set => fontMaterial = value;
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text = "";
        public Font font;
        public TextAnchor anchor;
        public float characterSize = 1f;
        public int fontSize;
        public Color color = Color.white;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>()
            .FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a blank PNG of the screen's size.</summary>
        public static void CaptureScreenshot(string filename)
        {
            // The file is written at once and holds no rendered image; Unity writes the captured
            // frame after rendering ends.
            int w = Screen.width, h = Screen.height;
            var raw = new MemoryStream();
            for (int y = 0; y < h; y++)
            {
                raw.WriteByte(0);
                raw.Write(new byte[w * 3], 0, w * 3);
            }
            byte[] pixels = raw.ToArray();
            var zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9C);
            using (var deflate = new DeflateStream(zlib, CompressionLevel.Optimal, true))
                deflate.Write(pixels, 0, pixels.Length);
            uint a = 1, b = 0;
            foreach (byte p in pixels)
            {
                a = (a + p) % 65521;
                b = (b + a) % 65521;
            }
            WriteBE(zlib, (b << 16) | a);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream();
            WriteBE(header, (uint)w);
            WriteBE(header, (uint)h);
            header.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", zlib.ToArray());
            Chunk(png, "IEND", new byte[0]);
            File.WriteAllBytes(filename, png.ToArray());
        }

        private static void WriteBE(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24));
            s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)v);
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            WriteBE(png, (uint)data.Length);
            byte[] body = type.Select(c => (byte)c).Concat(data).ToArray();
            png.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte x in body)
            {
                crc ^= x;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            WriteBE(png, crc ^ 0xFFFFFFFF);
        }
    }

    public sealed class AudioClip : Object
    {
        private float[] data = new float[0];
        private int samples, channels, frequency;

        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public float spatialBlend;
        public float volume = 1f;
        public float pitch = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        /// <summary>The clip that PlayOneShot played last.</summary>
        public AudioClip LastPlayed { get; private set; }

        /// <summary>
        /// Nothing is played here and volume, pitch and the mixer group have no effect; Unity plays
        /// the clip.
        /// </summary>
        public void PlayOneShot(AudioClip c) => LastPlayed = c;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}
