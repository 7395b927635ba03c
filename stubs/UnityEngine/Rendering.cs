// Stand-in for Unity's meshes, textures, shaders, materials, renderers, lights and cameras: our own
// plain code, written from the plug-in's calls, for running it outside the engine. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum BlendMode { Zero = 0, One = 1, DstColor, SrcColor, OneMinusDstColor, SrcAlpha = 5, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never, Less, Equal, LessEqual = 4, Greater, NotEqual, GreaterEqual, Always = 8 }
}

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0], normalArray = new Vector3[0];
        Vector2[] uvArray = new Vector2[0];
        BoneWeight[] weightArray = new BoneWeight[0];
        Matrix4x4[] bindposeArray = new Matrix4x4[0];
        Color32[] colorArray = new Color32[0];
        List<int[]> submeshes = new List<int[]>();

        /// <summary>
        /// Mesh errors are written to standard error rather than Unity's log, and the call that
        /// failed leaves the mesh data as it was.
        /// </summary>
        static void Fail(string message) => Console.Error.WriteLine("Mesh: " + message);
        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        // A per-vertex channel must be empty or match the vertex count; Unity refuses anything else.
        T[] Channel<T>(T[] value, T[] old, string what)
        {
            if (value == null || value.Length == 0 || value.Length == vertexArray.Length) return Copy(value);
            Fail("Mesh." + what + " is out of bounds: it must match the vertex count.");
            return old;
        }

        public IndexFormat indexFormat { get; set; }
        public int vertexCount => vertexArray.Length;

        public Vector3[] vertices
        {
            get => Copy(vertexArray);
            set
            {
                value ??= new Vector3[0];
                if (indexFormat == IndexFormat.UInt16 && value.Length > 65535)
                    Fail("Mesh.vertices is too large for 16-bit indices (over 65535 vertices).");
                else if (submeshes.Any(s => s.Any(i => i >= value.Length)))
                    Fail("Mesh.vertices is too small for the triangles referencing it.");
                else vertexArray = Copy(value);
            }
        }

        public Vector3[] normals { get => Copy(normalArray); set => normalArray = Channel(value, normalArray, "normals"); }
        public Vector2[] uv { get => Copy(uvArray); set => uvArray = Channel(value, uvArray, "uv"); }
        public BoneWeight[] boneWeights { get => Copy(weightArray); set => weightArray = Channel(value, weightArray, "boneWeights"); }
        public Color32[] colors32 { get => Copy(colorArray); set => colorArray = Channel(value, colorArray, "colors32"); }
        public Matrix4x4[] bindposes { get => Copy(bindposeArray); set => bindposeArray = Copy(value); }
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (submeshes.Count < value) submeshes.Add(new int[0]);
                if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value);
            }
        }

        // Get: every submesh's indices in order; set: the mesh becomes one submesh.
        public int[] triangles
        {
            get => submeshes.SelectMany(s => s).ToArray();
            set
            {
                if (!CheckIndices(value)) return;
                submeshes.Clear();
                submeshes.Add(Copy(value));
            }
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= submeshes.Count) Fail("Failed setting triangles. Submesh index is out of bounds.");
            else if (CheckIndices(triangles)) submeshes[submesh] = Copy(triangles);
        }

        bool CheckIndices(int[] t)
        {
            t ??= new int[0];
            if (t.Length % 3 != 0) Fail("Failed setting triangles: count not a multiple of 3.");
            else if (indexFormat == IndexFormat.UInt16 && t.Any(i => i > 65535)) Fail("Failed setting triangles: index above 65535 with 16-bit indices.");
            else if (t.Any(i => i < 0 || i >= vertexArray.Length)) Fail("Failed setting triangles: indices out of bounds.");
            else return true;
            return false;
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertexArray[0], Vector3.zero);
            foreach (Vector3 v in vertexArray) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex gets the average of the face normals around it.
        public void RecalculateNormals()
        {
            var n = new Vector3[vertexArray.Length];
            foreach (int[] s in submeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = vertexArray[s[i]], face = Vector3.Cross(vertexArray[s[i + 1]] - a, vertexArray[s[i + 2]] - a).normalized;
                    n[s[i]] += face; n[s[i + 1]] += face; n[s[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normalArray = n;
        }

        // Tangents only feed shading, which nothing here does; there is nothing to compute.
        public void RecalculateTangents() { }

        protected override Object CloneAsset()
        {
            var m = (Mesh)base.CloneAsset();
            m.vertexArray = Copy(vertexArray); m.normalArray = Copy(normalArray);
            m.uvArray = Copy(uvArray); m.weightArray = Copy(weightArray); m.bindposeArray = Copy(bindposeArray);
            m.colorArray = Copy(colorArray);
            m.submeshes = submeshes.Select(Copy).ToList();
            return m;
        }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;

        /// <summary>
        /// The texture format and mipChain arguments are ignored: only the size is kept and pixels
        /// start zeroed, whereas Unity allocates storage in the requested format, with mipmaps when
        /// asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
            isReadable = true;
        }

        public bool isReadable { get; internal set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[Math.Max(0, w * h)];
        }

        void Readable()
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        }

        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors == null || colors.Length != width * height)
                throw new ArgumentException("Texture2D.SetPixels32: the array needs " + width * height + " colours.");
            pixels = (Color32[])colors.Clone();
        }

        /// <summary>
        /// Nothing is uploaded or mipmapped here, unlike Unity, which sends the pixels to the GPU;
        /// only the readability check and the optional drop of the pixel copy take effect.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Readable();
            if (makeNoLongerReadable) { isReadable = false; pixels = null; }
        }

        protected override Object CloneAsset()
        {
            var t = (Texture2D)base.CloneAsset();
            t.pixels = (Color32[])pixels?.Clone();
            return t;
        }
    }

    // Reads only a PNG header: the size is taken, the pixels are not decoded.
    public static class ImageConversion
    {
        static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>
        /// Only PNG data can succeed here; JPG data returns false, whereas Unity's LoadImage also
        /// accepts JPG.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            int w = BigEndian(data, 16), h = BigEndian(data, 20);
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            tex.isReadable = !markNonReadable;
            return true;
        }

        static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> registry = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        internal readonly HashSet<string> properties;

        // Stand-in content: declares a shader and its property names, findable by name.
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties ?? new string[0]);
            registry[name] = this;
        }

        public static Shader Find(string name) => name != null && registry.TryGetValue(name, out Shader s) && s ? s : null;

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (ids.TryGetValue(name, out int id)) return id;
            idNames.Add(name);
            return ids[name] = idNames.Count;
        }

        internal static string NameOf(int id) => id > 0 && id <= idNames.Count ? idNames[id - 1] : "#" + id;
        internal bool Declares(string property) => properties.Contains(property);
    }

    public class Material : Object
    {
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        Dictionary<string, float> floats = new Dictionary<string, float>();
        List<string> keywords = new List<string>();

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            CopyState(source, this);
        }

        static void CopyState(Material from, Material to)
        {
            to.textures = new Dictionary<string, Texture>(from.textures);
            to.colors = new Dictionary<string, Color>(from.colors);
            to.floats = new Dictionary<string, float>(from.floats);
            to.keywords = new List<string>(from.keywords);
            to.renderQueue = from.renderQueue;
        }

        public Shader shader { get; set; }
        /// <summary>
        /// This stays at 2000 whatever the shader, whereas in Unity a material that has not set its
        /// own queue reports its shader's queue.
        /// </summary>
        public int renderQueue { get; set; } = 2000;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => shader && shader.Declares(name);

        // Values are kept even for properties the shader lacks; reading one neither declared nor set
        // reports it, as Unity does, and gives the default.
        T Get<T>(Dictionary<string, T> values, string name)
        {
            if (values.TryGetValue(name, out T v)) return v;
            if (!HasProperty(name)) Console.Error.WriteLine("Material '" + this.name + "' doesn't have a property '" + name + "'");
            return default;
        }

        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => Get(textures, name);
        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => Get(colors, name);
        public void SetFloat(string name, float value) => floats[name] = value;

        public void EnableKeyword(string keyword)
        {
            if (!keywords.Contains(keyword)) keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        protected override Object CloneAsset()
        {
            var m = (Material)base.CloneAsset();
            CopyState(this, m);
            return m;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        public void Clear() { colors.Clear(); floats.Clear(); }
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        internal void CopyTo(MaterialPropertyBlock other)
        {
            other.Clear();
            foreach (var p in colors) other.colors[p.Key] = p.Value;
            foreach (var p in floats) other.floats[p.Key] = p.Value;
        }
    }

    public class Renderer : Component
    {
        [SerializeField] bool enabledValue = true;
        [SerializeField] Material[] materials = new Material[0];
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// Computed only from enabled, active and forceRenderingOff, with no camera involved,
        /// unlike Unity, where isVisible means some camera is actually rendering the object.
        /// </summary>
        public bool isVisible => enabledValue && gameObject.activeInHierarchy && !forceRenderingOff;
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;
        [field: SerializeField] public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        [field: SerializeField] public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) block.Clear();
            else properties.CopyTo(block);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) => block.CopyTo(dest);
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] Mesh meshValue;

        public Mesh sharedMesh { get => meshValue; set => meshValue = value; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Transform[] boneArray = new Transform[0];

        [field: SerializeField] public Mesh sharedMesh { get; set; }
        [field: SerializeField] public Transform rootBone { get; set; }
        [field: SerializeField] public Bounds localBounds { get; set; }
        [field: SerializeField] public bool updateWhenOffscreen { get; set; }
        [field: SerializeField] public SkinQuality quality { get; set; }
        public Transform[] bones { get => (Transform[])boneArray.Clone(); set => boneArray = value == null ? new Transform[0] : (Transform[])value.Clone(); }
    }

    public sealed class TrailRenderer : Renderer
    {
        [field: SerializeField] public Gradient colorGradient { get; set; } = new Gradient();
    }

    public sealed class LineRenderer : Renderer
    {
        [field: SerializeField] public Gradient colorGradient { get; set; } = new Gradient();
    }

    public sealed class Light : Behaviour
    {
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public float range { get; set; } = 10f;
    }

    public sealed class Camera : Behaviour
    {
        // The first enabled camera, active in the scene, on an object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (GameObject g in Engine.objects)
                    if (g && g.activeInHierarchy && g.tag == "MainCamera")
                        foreach (Camera c in g.GetComponents<Camera>())
                            if (c.enabled) return c;
                return null;
            }
        }
    }
}
