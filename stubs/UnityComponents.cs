// Stand-in for Unity's physics and rendering components (not Unity): plain data, box bounds, meshes as byte buffers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        public bool enabled = true;
        internal abstract Bounds localBounds { get; }
        /// <summary>
        /// Ignores enabled and always maps the local box through the transform; Unity's
        /// Collider.bounds is an empty box for a disabled collider.
        /// </summary>
        public Bounds bounds => localBounds.Through(transform);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds localBounds => new Bounds(center, size);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override Bounds localBounds => sharedMesh?.bounds ?? default;
    }

    public enum RigidbodyConstraints { None = 0, FreezeAll = 126 }

    /// <summary>
    /// Only holds these values: nothing here moves the body or applies gravity, mass or drag, as
    /// Unity's physics does.
    /// </summary>
    public class Rigidbody : Component
    {
        public float mass = 1, drag;
        public bool useGravity = true, isKinematic;
        public RigidbodyConstraints constraints;
    }

    public struct ContactPoint
    {
        public Collider otherCollider;
    }

    public class Collision
    {
        public Collider collider;
        public ContactPoint[] contacts;
        internal Collision(Collider other) { collider = other; contacts = new[] { new ContactPoint { otherCollider = other } }; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values;
        internal Material() => values = new Dictionary<string, object>();
        public Material(Material source) { name = source.name; values = new Dictionary<string, object>(source.values); }
        public void SetColor(string propertyName, Color value) => values[propertyName] = value;
        public void SetVector(string propertyName, Vector4 value) => values[propertyName] = value;
        public Color GetColor(string propertyName) => values.TryGetValue(propertyName, out object v) && v is Color c ? c : default;
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<string, Color> values = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out Color c) ? c : default;
    }

    public class Renderer : Component
    {
        Material[] shared = { new Material() };
        bool instanced;
        Dictionary<string, Color> block = new Dictionary<string, Color>();

        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = (Material[])value.Clone(); instanced = false; } }

        // as Unity's: the renderer's own copies of its materials
        public Material[] materials
        {
            get
            {
                // Copies keep the source's name, while Unity adds " (Instance)" to the name of an
                // instanced material.
                if (!instanced) shared = shared.Select(m => new Material(m)).ToArray();
                instanced = true;
                return (Material[])shared.Clone();
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.values = new Dictionary<string, Color>(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new Dictionary<string, Color>(properties.values);

        internal override Component Copy()
        {
            var copy = (Renderer)base.Copy();
            copy.instanced = false;
            return copy;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        public LOD[] lods = new LOD[0];
        /// <summary>
        /// Hands out the stored array itself, so edits to its elements reach the group; Unity's
        /// GetLODs returns a new array.
        /// </summary>
        public LOD[] GetLODs() => lods;
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
    }

    public class ParticleSystem : Component { }

    public class ScriptableObject : Object { }

    public class GraphicsBuffer
    {
        readonly byte[] data;
        public int stride { get; }
        public int count => data.Length / stride;
        internal GraphicsBuffer(byte[] data, int stride) { this.data = data; this.stride = stride; }
        public void GetData(byte[] target) => Buffer.BlockCopy(data, 0, target, 0, Math.Min(data.Length, target.Length));
        public void Release() { }
    }

    // Vertices hold positions only (three floats); indices are 16 or 32 bits.
    public class Mesh : Object
    {
        const int stride = 12;
        byte[] vertexData = new byte[0], indexData = new byte[0];
        VertexAttributeDescriptor[] attributes = { new VertexAttributeDescriptor() };
        SubMeshDescriptor[] subMeshes = new SubMeshDescriptor[0];
        public bool isReadable = true;
        public IndexFormat indexFormat;
        public Bounds bounds { get; private set; }
        public int vertexCount => vertexData.Length / stride;
        int indexSize => indexFormat == IndexFormat.UInt16 ? 2 : 4;

        internal Mesh(Vector3[] vertices, ushort[] indices)
        {
            vertexData = vertices.SelectMany(v => new[] { v.x, v.y, v.z }).SelectMany(BitConverter.GetBytes).ToArray();
            indexData = indices.SelectMany(BitConverter.GetBytes).ToArray();
            subMeshes = new[] { new SubMeshDescriptor(0, indices.Length) };
            RecalculateBounds();
        }

        public Mesh() { }

        public int subMeshCount { get => subMeshes.Length; set => Array.Resize(ref subMeshes, value); }
        /// <summary>
        /// Ignores index and always gives the single position stream; Unity picks the stream by
        /// index.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int index) => new GraphicsBuffer((byte[])vertexData.Clone(), stride);
        public GraphicsBuffer GetIndexBuffer() => new GraphicsBuffer((byte[])indexData.Clone(), indexSize);
        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])attributes.Clone();

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            this.attributes = attributes;
            // The buffer size always comes from the fixed 12-byte stride, whatever attributes are
            // given; Unity derives the stride from them.
            vertexData = new byte[vertexCount * stride];
        }

        public void SetVertexBufferData(byte[] data, int dataStart, int meshBufferStart, int count) => Array.Copy(data, dataStart, vertexData, meshBufferStart, count);

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            indexData = new byte[indexCount * indexSize];
        }

        public void SetIndexBufferData(byte[] data, int dataStart, int meshBufferStart, int count) => Array.Copy(data, dataStart, indexData, meshBufferStart, count);
        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].indexCount;
        public void SetSubMesh(int index, SubMeshDescriptor desc) => subMeshes[index] = desc;
        /// <summary>
        /// Does nothing, unlike Unity, which computes normals.
        /// </summary>
        public void RecalculateNormals() { }

        public void RecalculateBounds() => bounds = vertexCount == 0 ? default : Bounds.Of(Enumerable.Range(0, vertexCount).Select(i => new Vector3(
            BitConverter.ToSingle(vertexData, i * stride), BitConverter.ToSingle(vertexData, i * stride + 4), BitConverter.ToSingle(vertexData, i * stride + 8))).ToArray());
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    public struct VertexAttributeDescriptor { }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount;
        public SubMeshDescriptor(int indexStart, int indexCount) { this.indexStart = indexStart; this.indexCount = indexCount; }
    }
}
