// Stand-in for Unity's rendering types (UnityEngine, UnityEngine.Rendering): meshes, renderers,
// materials, shaders, textures, sprites, lights, LOD groups and cameras hold the data the
// plug-in sets and reads; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum CullMode { Off, Front, Back }
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>(), _normals = Array.Empty<Vector3>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private Color32[] _colors = Array.Empty<Color32>();
        private Vector4[] _tangents = Array.Empty<Vector4>();
        private int[] _triangles = Array.Empty<int>();

        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; private set; }
        public Vector3[] vertices { get => Read(_vertices); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => Read(_normals); set => _normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => Read(_uv); set => _uv = (Vector2[])value.Clone(); }
        public Color32[] colors32 { get => Read(_colors); set => _colors = (Color32[])value.Clone(); }
        public int[] triangles
        {
            get => Read(_triangles);
            set
            {
                int limit = indexFormat == IndexFormat.UInt16 ? Math.Min(_vertices.Length, 65536) : _vertices.Length;
                if (value.Length % 3 != 0 || value.Any(i => i < 0 || i >= limit)) throw new ArgumentException("Mesh.triangles: indices out of bounds on " + name);
                _triangles = (int[])value.Clone();
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();

        private T[] Read<T>(T[] data) => isReadable ? (T[])data.Clone() : throw new InvalidOperationException("Not allowed to access mesh data of " + name);

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var result = new Bounds(_vertices[0], Vector3.zero);
            foreach (var vertex in _vertices) result.Encapsulate(vertex);
            bounds = result;
        }

        public void RecalculateNormals()
        {
            var sums = new Vector3[_vertices.Length];
            for (int i = 0; i < _triangles.Length; i += 3)
            {
                Vector3 a = _vertices[_triangles[i]], b = _vertices[_triangles[i + 1]], c = _vertices[_triangles[i + 2]];
                Vector3 face = Vector3.Cross(b - a, c - a);
                for (int corner = 0; corner < 3; corner++) sums[_triangles[i + corner]] += face;
            }
            _normals = sums.Select(n => n.normalized).ToArray();
        }

        public void RecalculateTangents()
        {
            var tangents = new Vector4[_vertices.Length];
            for (int i = 0; _uv.Length == _vertices.Length && i < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                Vector2 t1 = _uv[b] - _uv[a], t2 = _uv[c] - _uv[a];
                float det = t1.x * t2.y - t2.x * t1.y;
                Vector3 tangent = (det == 0 ? e1 : (e1 * t2.y - e2 * t1.y) / det).normalized;
                foreach (int index in new[] { a, b, c }) tangents[index] = new Vector4(tangent.x, tangent.y, tangent.z, 1f);
            }
            _tangents = tangents;
        }

        // Releasing the CPU copy leaves only the bounds readable.
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (!markNoLongerReadable) return;
            isReadable = false;
            _vertices = Array.Empty<Vector3>(); _normals = Array.Empty<Vector3>(); _uv = Array.Empty<Vector2>();
            _colors = Array.Empty<Color32>(); _tangents = Array.Empty<Vector4>(); _triangles = Array.Empty<int>();
        }
    }

    public sealed class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        [SerializeField] private Material[] _materials = Array.Empty<Material>();
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => _materials.FirstOrDefault(); set => _materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        internal readonly HashSet<string> properties;

        // Stand-in only: the host names a shader and the properties it declares.
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values;
        private readonly HashSet<string> keywords;
        private readonly Dictionary<string, string> tags;

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
            values = new Dictionary<string, object>();
            keywords = new HashSet<string>();
            tags = new Dictionary<string, string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            tags = new Dictionary<string, string>(source.tags);
        }

        public bool HasProperty(string property) => shader != null && shader.properties.Contains(property);
        public Texture GetTexture(string property) => values.TryGetValue(property, out var value) ? value as Texture : null;
        public void SetTexture(string property, Texture texture) => values[property] = texture;
        public void SetColor(string property, Color color) => values[property] = color;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetVector(string property, Vector4 value) => values[property] = value;
        public void SetTextureScale(string property, Vector2 scale) => values[property + "_Scale"] = scale;
        public void SetTextureOffset(string property, Vector2 offset) => values[property + "_Offset"] = offset;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Takes the size from a PNG's IHDR chunk; anything that is not a PNG is refused.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature) ||
                System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            tex.width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, name = texture.name };
    }

    public enum LightType { Spot, Directional, Point }

    public sealed class Light : Behaviour
    {
        [field: SerializeField] public LightType type { get; set; } = LightType.Point;
    }

    public enum LODFadeMode { None, CrossFade, SpeedTree }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        [SerializeField] private LOD[] _lods = Array.Empty<LOD>();
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public LODFadeMode fadeMode { get; set; }
        [field: SerializeField] public bool animateCrossFading { get; set; }
        [field: SerializeField] public float size { get; private set; }

        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();

        // The group's size is the largest side of the box around its renderers' meshes.
        public void RecalculateBounds()
        {
            var box = new Bounds(transform.position, Vector3.zero);
            foreach (var renderer in _lods.SelectMany(lod => lod.renderers).Where(r => r))
            {
                var filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || !filter.sharedMesh) continue;
                box.Encapsulate(renderer.transform.TransformPoint(filter.sharedMesh.bounds.min));
                box.Encapsulate(renderer.transform.TransformPoint(filter.sharedMesh.bounds.max));
            }
            size = Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z));
        }
    }

    public sealed class Animator : Behaviour { }

    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> All = new List<Camera>();
        public static Camera main => All.FirstOrDefault(camera => camera && camera.isActiveAndEnabled);

        public Camera() => All.Add(this);
    }

    public static class SystemInfo
    {
        // This stand-in plays a client with a graphics device.
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
    }
}
