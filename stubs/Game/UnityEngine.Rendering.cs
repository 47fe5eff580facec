// Stand-in for UnityEngine's rendering types: materials, meshes that hold their vertex data and
// submesh triangles, the renderers that draw them (with the static-batch information the game
// bakes into a scene), the line renderer that draws a beam, and the profiler.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Material : Object { }

    public class Mesh : Object
    {
        private readonly List<int[]> submeshes = new();
        private readonly Dictionary<int, Vector2[]> uvs = new();
        private Vector3[] positions = [];

        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; set; } = true;
        public int vertexCount => positions.Length;
        public Il2CppStructArray<Vector3> vertices { get => positions; set => positions = value.ToArray(); }
        public Il2CppStructArray<Vector3> normals { get; set; } = Array.Empty<Vector3>();
        public Il2CppStructArray<Vector4> tangents { get; set; } = Array.Empty<Vector4>();
        public Il2CppStructArray<Color> colors { get; set; } = Array.Empty<Color>();
        public Il2CppStructArray<Vector2> uv => UV(0);
        public Il2CppStructArray<Vector2> uv2 => UV(1);
        public Il2CppStructArray<Vector2> uv3 => UV(2);
        public Il2CppStructArray<Vector2> uv4 => UV(3);
        public Il2CppStructArray<Vector2> uv5 => UV(4);
        public Il2CppStructArray<Vector2> uv6 => UV(5);
        public Il2CppStructArray<Vector2> uv7 => UV(6);
        public Il2CppStructArray<Vector2> uv8 => UV(7);
        private Il2CppStructArray<Vector2> UV(int channel) => uvs.TryGetValue(channel, out var values) ? values : Array.Empty<Vector2>();

        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add([]); submeshes.RemoveRange(value, submeshes.Count - value); }
        }
        public uint GetIndexCount(int submesh) { return (uint)submeshes[submesh].Length; }
        public Il2CppStructArray<int> GetTriangles(int submesh, bool applyBaseVertex) { return submeshes[submesh].ToArray(); }
        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh, bool calculateBounds) { submeshes[submesh] = triangles.ToArray(); }
        public void SetUVs(int channel, Il2CppStructArray<Vector2> values) { uvs[channel] = values.ToArray(); }
        public void RecalculateBounds() { }
        public void UploadMeshData(bool markNoLongerReadable) { isReadable = !markNoLongerReadable; }

        public bool HasVertexAttribute(VertexAttribute attribute)
        {
            return attribute switch
            {
                VertexAttribute.Normal => normals.Length > 0,
                VertexAttribute.Tangent => tangents.Length > 0,
                VertexAttribute.Color => colors.Length > 0,
                _ => uvs.ContainsKey(attribute - VertexAttribute.TexCoord0),
            };
        }
        public int GetVertexAttributeDimension(VertexAttribute attribute) { return HasVertexAttribute(attribute) ? 2 : 0; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Il2CppReferenceArray<Material> sharedMaterials { get; set; } = new(0);
        /// <summary>The world box around the vertices the renderer draws; a renderer with no
        /// mesh has an empty box at its position.</summary>
        public Bounds bounds
        {
            get
            {
                var points = DrawnPoints().ToArray();
                var box = new Bounds(points.Length > 0 ? points[0] : transform.position, Vector3.zero);
                foreach (var point in points) box.Encapsulate(point);
                return box;
            }
        }
        internal virtual IEnumerable<Vector3> DrawnPoints() { return []; }
        public bool isPartOfStaticBatch { get; private set; }
        public int subMeshStartIndex { get; private set; }
        public Transform staticBatchRootTransform { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public int realtimeLightmapIndex { get; set; } = -1;

        /// <summary>Marks the renderer as drawing submeshes from a combined static batch.</summary>
        public void SetStaticBatchInfo(int firstSubMesh, int subMeshCount)
        {
            isPartOfStaticBatch = subMeshCount > 0;
            subMeshStartIndex = firstSubMesh;
        }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
        public Mesh enlightenVertexStream { get; set; }

        /// <summary>Its filter's mesh through its transform; as part of a static batch, the
        /// vertices of its submeshes in the combined mesh, which lie in its batch root's space
        /// (world space when it has none).</summary>
        internal override IEnumerable<Vector3> DrawnPoints()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            if (!mesh) return [];
            if (!isPartOfStaticBatch) return mesh.vertices.Select(transform.TransformPoint);
            var space = staticBatchRootTransform ? staticBatchRootTransform.localToWorldMatrix : Matrix4x4.identity;
            return Enumerable.Range(subMeshStartIndex, sharedMaterials.Length)
                .SelectMany(submesh => mesh.GetTriangles(submesh, true)).Select(index => space.MultiplyPoint3x4(mesh.vertices[index]));
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Draws a line through its positions.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] points = [];
        public Material sharedMaterial { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) { points[index] = position; }
        public Vector3 GetPosition(int index) { return points[index]; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7 }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>The native memory an object uses; 0 where the player cannot measure it, as in a
        /// release build.</summary>
        public static long GetRuntimeMemorySizeLong(Object target) { return 0; }
    }
}
