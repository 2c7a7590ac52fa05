// Stand-in for Unity's rendering types (Mesh, Material, Shader, Texture2D, Sprite, renderers,
// Camera, Animator). Nothing is drawn: these keep their values, meshes compute bounds and normals,
// and Texture2D.LoadImage reads a PNG's size from its header or fails.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect, Tight }
    public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }

    public sealed class Mesh : Object
    {
        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public BoneWeight[] boneWeights { get; set; }
        public Matrix4x4[] bindposes { get; set; }
        public Bounds bounds { get; private set; }
        private int[] _triangles = new int[0];

        /// <summary>As in Unity, indices outside the vertex range are refused and logged.</summary>
        public int[] triangles
        {
            get => _triangles;
            set
            {
                foreach (var i in value)
                    if (i < 0 || i >= vertices.Length)
                    {
                        Console.Error.WriteLine("Mesh.triangles: index " + i + " is out of bounds in " + name + ".");
                        return;
                    }
                // Bounds change only through RecalculateBounds, whereas Unity recomputes them when
                // triangles are assigned.
                _triangles = value;
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// The channel argument is ignored and the list always lands in uv, unlike Unity, where
        /// each channel fills its own UV set.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        /// <summary>
        /// The submesh argument is ignored, so the whole triangle list is replaced; Unity sets only
        /// that submesh's indices.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();
        public void RecalculateBounds() => bounds = Bounds.Of(vertices);

        /// <summary>Tangents only feed a renderer's shading, which the stand-in does not do.</summary>
        public void RecalculateTangents()
        {
        }

        public void RecalculateNormals()
        {
            var sums = new Vector3[vertices.Length];
            for (var i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                var n = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                sums[a] += n;
                sums[b] += n;
                sums[c] += n;
            }
            for (var i = 0; i < sums.Length; i++)
                sums[i] = sums[i].normalized;
            normals = sums;
        }
    }

    public sealed class Shader : Object
    {
        internal readonly string[] properties;
        internal readonly int renderQueue;
        private static Dictionary<string, Shader> _builtIn;

        internal Shader(string name, int renderQueue, params string[] properties)
        {
            this.name = name;
            this.renderQueue = renderQueue;
            this.properties = properties;
        }

        /// <summary>Knows the engine's built-in shaders; the game's own come by address.</summary>
        public static Shader Find(string name)
        {
            _builtIn ??= new Dictionary<string, Shader>
            {
                ["Standard"] = new Shader("Standard", 2000, "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic",
                    "_BumpScale", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite"),
                ["Unlit/Color"] = new Shader("Unlit/Color", 2000, "_Color"),
                ["Sprites/Default"] = new Shader("Sprites/Default", 3000, "_MainTex", "_Color")
            };
            return _builtIn.TryGetValue(name, out var shader) ? shader : null;
        }

        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex];
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly List<string> _keywords = new List<string>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        private int _renderQueue = -1;

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new List<string>(source._keywords);
            _tags = new Dictionary<string, string>(source._tags);
            _renderQueue = source._renderQueue;
        }

        public Shader shader { get; }
        public Texture mainTexture => GetTexture("_MainTex");
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public string[] shaderKeywords => _keywords.ToArray();

        /// <summary>-1 means the shader's own queue, as in Unity.</summary>
        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : shader ? shader.renderQueue : 2000;
            set => _renderQueue = value;
        }

        public bool HasProperty(string name) => shader && Array.IndexOf(shader.properties, name) >= 0;
        public Color GetColor(string name) => _values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetColor(string name, Color value) => _values[name] = value;
        public Texture GetTexture(string name) => _values.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public float GetFloat(string name) => _values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetVector(string name, Vector4 value) => _values[name] = value;
        public void SetOverrideTag(string tag, string val) => _tags[tag] = val;
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        public void EnableKeyword(string keyword)
        {
            if (!_keywords.Contains(keyword))
                _keywords.Add(keyword);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;

        /// <summary>
        /// Format, mip chain and linear flags are dropped, and no pixel storage is made; only the
        /// size is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Accepts a PNG and takes its size from the IHDR header; anything else fails.</summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 };
            if (data == null || data.Length < 24)
                return false;
            for (var i = 0; i < signature.Length; i++)
                if (data[i] != signature[i])
                    return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
                return false;
            var w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            var h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0)
                return false;
            // Only the size changes and no pixels are decoded, whereas Unity's LoadImage replaces
            // the texture's contents with the image.
            width = w;
            height = h;
            return true;
        }

        /// <summary>
        /// The array is kept as given, with no check of its length against width times height,
        /// which Unity enforces.
        /// </summary>
        public void SetPixels32(Color32[] colors) => _pixels = colors;

        public void Apply()
        {
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// Pivot, pixels per unit, extrude and mesh type are dropped, and the rect is not checked
        /// against the texture, which Unity does.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            new Sprite { texture = texture, rect = rect };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public class Renderer : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public Material sharedMaterial { get; set; }
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; }
        [field: SerializeField] public bool receiveShadows { get; set; }
        [field: SerializeField] public LightProbeUsage lightProbeUsage { get; set; }
        [field: SerializeField] public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        internal MaterialPropertyBlock propertyBlock;

        public void SetPropertyBlock(MaterialPropertyBlock properties) => propertyBlock = properties;

        internal virtual Mesh DrawnMesh => null;

        /// <summary>World-space box around the drawn mesh.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = DrawnMesh;
                if (mesh == null)
                    return new Bounds(transform.position, transform.position);
                var corners = mesh.bounds.Corners();
                for (var i = 0; i < corners.Length; i++)
                    corners[i] = transform.TransformPoint(corners[i]);
                return Bounds.Of(corners);
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        [field: SerializeField] public Transform[] bones { get; set; }
        [field: SerializeField] public Transform rootBone { get; set; }
        [field: SerializeField] public Bounds localBounds { get; set; }
        [field: SerializeField] public bool updateWhenOffscreen { get; set; }
        [field: SerializeField] public bool skinnedMotionVectors { get; set; }

        /// <summary>
        /// Bounds come from this mesh and this renderer's transform, and localBounds and rootBone
        /// are not used, unlike Unity's skinned renderer.
        /// </summary>
        internal override Mesh DrawnMesh => sharedMesh;
    }

    public sealed class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
    }

    public sealed class Animator : Behaviour
    {
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first live, enabled camera in the scene.</summary>
        public static Camera main
        {
            get
            {
                // Any enabled camera qualifies; Unity's main camera must carry the MainCamera tag.
                foreach (var camera in Object.FindObjectsOfType<Camera>())
                    if (camera.enabled)
                        return camera;
                return null;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum IndexFormat { UInt16, UInt32 }
    public enum BlendMode { Zero = 0, One = 1 }
}
