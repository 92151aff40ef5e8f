// Stand-in for Unity's rendering types (UnityEngine, UnityEngine.Rendering): meshes, renderers,
// materials, shaders, textures, sprites, lights, LOD groups and cameras hold the data the
// plug-in sets and reads; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided }
    public enum IndexFormat { UInt16, UInt32 }
    public enum CullMode { Off }
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();

        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; private set; }
        public Vector3[] vertices { get => Read(_vertices); set => _vertices = (Vector3[])value.Clone(); }
        /// <summary>
        /// Normals, UVs and colours set here are thrown away; Unity's Mesh stores them.
        /// </summary>
        public Vector3[] normals { set { } }
        public Vector2[] uv { set { } }
        public Color32[] colors32 { set { } }
        /// <summary>
        /// The indices are only checked, throwing on a bad count or range, and are never stored;
        /// Unity's Mesh keeps them as its triangle list.
        /// </summary>
        public int[] triangles
        {
            set
            {
                int limit = indexFormat == IndexFormat.UInt16 ? Math.Min(_vertices.Length, 65536) : _vertices.Length;
                if (value.Length % 3 != 0 || value.Any(i => i < 0 || i >= limit)) throw new ArgumentException("Mesh.triangles: indices out of bounds on " + name);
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

        public void RecalculateNormals() { }

        public void RecalculateTangents() { }

        // Releasing the CPU copy leaves only the bounds readable.
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (!markNoLongerReadable) return;
            isReadable = false;
            _vertices = Array.Empty<Vector3>();
        }
    }

    public sealed class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        [SerializeField] private Material[] _materials = Array.Empty<Material>();
        public bool enabled { set { } }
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

        public Shader shader { get; set; }
        public int renderQueue { set { } }

        public Material(Shader shader)
        {
            this.shader = shader;
            values = new Dictionary<string, object>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
        }

        public bool HasProperty(string property) => shader != null && shader.properties.Contains(property);
        public Texture GetTexture(string property) => values.TryGetValue(property, out var value) ? value as Texture : null;
        public void SetTexture(string property, Texture texture) => values[property] = texture;
        /// <summary>
        /// These setters keep nothing, unlike Unity, where GetColor, GetFloat and the like return
        /// what was set.
        /// </summary>
        public void SetColor(string property, Color color) { }
        public void SetFloat(string property, float value) { }
        public void SetVector(string property, Vector4 value) { }
        public void SetTextureScale(string property, Vector2 scale) { }
        public void SetTextureOffset(string property, Vector2 offset) { }
        public void EnableKeyword(string keyword) { }
        public void DisableKeyword(string keyword) { }
        public void SetOverrideTag(string tag, string value) { }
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
            // JPEG data also returns false here, while Unity's LoadImage accepts it; for a PNG
            // only the size is read and no pixels are loaded.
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

        /// <summary>
        /// rect and pivot are ignored; in Unity the sprite takes its area and pivot from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, name = texture.name };
    }

    public enum LightType { Point }

    public sealed class Light : Behaviour
    {
        [field: SerializeField] public LightType type { get; } = LightType.Point;
    }

    public enum LODFadeMode { }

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
        public bool enabled { set { } }
        [field: SerializeField] public LODFadeMode fadeMode { get; set; }
        [field: SerializeField] public bool animateCrossFading { get; set; }

        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();

        public void RecalculateBounds() { }
    }

    public sealed class Animator : Behaviour { }

    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> All = new List<Camera>();
        /// <summary>
        /// Any active, enabled camera qualifies, and the first one created wins; Unity's
        /// Camera.main returns only a camera tagged MainCamera.
        /// </summary>
        public static Camera main => All.FirstOrDefault(camera => camera && camera.isActiveAndEnabled);

        public Camera() => All.Add(this);
    }

    public static class SystemInfo
    {
        // This stand-in plays a client with a graphics device.
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
    }
}
