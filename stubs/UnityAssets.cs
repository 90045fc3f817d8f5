// Stand-in for Unity's asset and rendering types (Mesh, Material, Texture2D, Sprite, ImageConversion, renderers) and its
// audio (AudioClip, AudioSource): they hold what is set on them; nothing is drawn or heard.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering { public enum IndexFormat { UInt16, UInt32 } }
namespace UnityEngine.Audio { public class AudioMixerGroup : Object { } }

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public class Texture : Object
    {
        public int width { get; internal set; } public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; } public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>
        /// Format and mipChain are ignored here, whereas Unity allocates the texture in the given
        /// format, with mipmaps when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
    }

    public static class ImageConversion
    {
        static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];

        /// <summary>Takes the size from a PNG's IHDR chunk; anything else is refused and leaves the texture as it was.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            // Unity also reads JPG and fills in the pixels; here only the size is taken.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            int width = BigEndian(data, 16), height = BigEndian(data, 20);
            if (width <= 0 || height <= 0) return false;
            texture.width = width; texture.height = height; return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; } public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect, name = texture.name };
    }

    public class Shader : Object { }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new(); readonly HashSet<string> keywords = new();
        public Material(params string[] propertyNames) { foreach (var p in propertyNames) properties[p] = null; }
        public Material(Material source) { name = source.name; properties = new(source.properties); keywords = new(source.keywords); }
        protected override Object Copy() => new Material(this);
        public bool HasProperty(string property) => properties.ContainsKey(property);
        T Get<T>(string property) => properties.TryGetValue(property, out var v) && v is T t ? t : default;
        public float GetFloat(string property) => Get<float>(property); public void SetFloat(string property, float value) => properties[property] = value;
        public Texture GetTexture(string property) => Get<Texture>(property); public void SetTexture(string property, Texture value) => properties[property] = value;
        public Color GetColor(string property) => Get<Color>(property); public void SetColor(string property, Color value) => properties[property] = value;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void EnableKeyword(string keyword) => keywords.Add(keyword); public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = Array.Empty<Vector3>(), normalArray = Array.Empty<Vector3>(); Vector2[] uvArray = Array.Empty<Vector2>();
        List<int[]> submeshes = new() { Array.Empty<int>() };
        public Rendering.IndexFormat indexFormat { get; set; }
        protected override Object Copy() { var m = (Mesh)MemberwiseClone(); m.submeshes = new(submeshes); return m; }
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = (Vector2[])value.Clone(); }
        public int vertexCount => vertexArray.Length;
        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(Array.Empty<int>()); submeshes.RemoveRange(value, submeshes.Count - value); }
        }
        public int[] triangles { get => submeshes.SelectMany(s => s).ToArray(); set => submeshes = new() { (int[])value.Clone() }; }
        public void SetVertices(List<Vector3> values) => vertexArray = values.ToArray();
        public void SetNormals(List<Vector3> values) => normalArray = values.ToArray();
        /// <summary>
        /// The channel is ignored here and UV set 0 is always written, unlike Unity, which fills
        /// the channel given.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> values) => uvArray = values.ToArray();
        public void SetTriangles(int[] indices, int submesh)
        {
            if (indices.Length % 3 != 0 || indices.Any(i => i < 0 || i >= vertexArray.Length)) throw new ArgumentException("Triangle indices out of range or not in threes.");
            submeshes[submesh] = (int[])indices.Clone();
        }
        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();
        public Bounds bounds
        {
            get
            {
                if (vertexArray.Length == 0) return default;
                var b = new Bounds(vertexArray[0], Vector3.zero); foreach (var v in vertexArray) b.Encapsulate(v); return b;
            }
        }
        public void RecalculateNormals()
        {
            normalArray = new Vector3[vertexArray.Length]; var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var n = Vector3.Cross(vertexArray[t[i + 1]] - vertexArray[t[i]], vertexArray[t[i + 2]] - vertexArray[t[i]]);
                for (int k = 0; k < 3; k++) normalArray[t[i + k]] += n;
            }
            for (int i = 0; i < normalArray.Length; i++) normalArray[i] = normalArray[i].normalized;
        }
        /// <summary>
        /// Empty here, whereas Unity computes tangents from the normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
    }

    /// <summary>
    /// mesh here hands back the shared Mesh itself, whereas Unity's mesh getter makes a copy for
    /// this filter on first use.
    /// </summary>
    public sealed class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public class Renderer : Component
    {
        public bool enabled = true; public Material[] sharedMaterials = Array.Empty<Material>();
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        /// <summary>
        /// material likewise returns the shared material, whereas Unity instantiates a copy for
        /// this renderer.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        public int samples { get; private set; } public int channels { get; private set; } public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : samples / (float)frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples) { Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels)); return true; }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Every PlayClipAtPoint call, for the host to report.</summary>
        public static readonly List<(AudioClip clip, Vector3 at, float volume)> Played = new();
        public AudioClip clip; public Audio.AudioMixerGroup outputAudioMixerGroup; public bool loop, playOnAwake = true;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f; public AudioRolloffMode rolloffMode;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f) => Played.Add((clip, position, volume));
    }
}
