// Stand-in for the Unity engine, written for this plug-in's tests and example: Mesh as plain data (vertices, normals,
// tangents, uvs, sub-mesh triangles, bounds), MeshFilter, and the UnityEngine.Rendering enums.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly,
    }

    public enum IndexFormat
    {
        UInt16,
        UInt32,
    }
}

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0;
        public int boneIndex1;
        public float weight0;
        public float weight1;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector4[] _tangents = new Vector4[0];
        private Vector2[] _uv = new Vector2[0];
        private List<int[]> _subMeshes = new List<int[]> { new int[0] };
        private BoneWeight[] _boneWeights = new BoneWeight[0];
        private Matrix4x4[] _bindposes = new Matrix4x4[0];
        private Bounds _bounds;

        public Mesh()
        {
        }

        /// <summary>
        /// Only stored in this stub: nothing enforces Unity's limit of 65535 vertices for the
        /// UInt16 index format.
        /// </summary>
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        /// <summary>
        /// Fixed at true in this stub; in Unity a mesh imported without Read/Write enabled reports
        /// false, and its data cannot be read from scripts.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;

        // As in Unity, the arrays are copied on the way in and out.
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }

        public Vector4[] tangents
        {
            get => (Vector4[])_tangents.Clone();
            set => _tangents = value == null ? new Vector4[0] : (Vector4[])value.Clone();
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set => _uv = value == null ? new Vector2[0] : (Vector2[])value.Clone();
        }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])_boneWeights.Clone();
            set => _boneWeights = value == null ? new BoneWeight[0] : (BoneWeight[])value.Clone();
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])_bindposes.Clone();
            set => _bindposes = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone();
        }

        public Bounds bounds
        {
            get => _bounds;
            set => _bounds = value;
        }

        // All sub-meshes' triangles, one after another; setting it makes one sub-mesh (and, as in Unity, new bounds).
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] s in _subMeshes)
                {
                    all.AddRange(s);
                }
                return all.ToArray();
            }
            set
            {
                _subMeshes = new List<int[]> { value == null ? new int[0] : (int[])value.Clone() };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count < value)
                {
                    _subMeshes.Add(new int[0]);
                }
                if (value >= 0 && _subMeshes.Count > value)
                {
                    _subMeshes.RemoveRange(value, _subMeshes.Count - value);
                }
            }
        }

        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();

        public uint GetIndexCount(int submesh) => (uint)_subMeshes[submesh].Length;

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count)
            {
                throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            }
            // No index is checked against the vertex count in this stub. Unity's SetTriangles logs
            // an error for indices that point past the vertices and does not set them.
            int[] t = triangles == null ? new int[0] : (int[])triangles.Clone();
            for (int i = 0; i < t.Length; i++)
            {
                t[i] += baseVertex;
            }
            _subMeshes[submesh] = t;
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true, 0);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex = 0) =>
            SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Only the first channel is kept: nothing reads the others.
            if (channel == 0)
            {
                _uv = uvs.ToArray();
            }
        }

        public void Clear() => Clear(true);

        /// <summary>
        /// In this stub keepVertexLayout is ignored and every array is emptied. In Unity, true
        /// keeps the vertex attribute layout for the next vertex data, and false resets it.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _tangents = new Vector4[0];
            _uv = new Vector2[0];
            _boneWeights = new BoneWeight[0];
            _subMeshes = new List<int[]> { new int[0] };
            _bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                _bounds = default;
                return;
            }
            Vector3 lo = _vertices[0];
            Vector3 hi = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                lo = Vector3.Min(lo, v);
                hi = Vector3.Max(hi, v);
            }
            Bounds b = new Bounds();
            b.SetMinMax(lo, hi);
            _bounds = b;
        }

        // Each vertex gets the area-weighted sum of the face normals around it (vertices are not welded, as in Unity).
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[_vertices.Length];
            foreach (int[] s in _subMeshes)
            {
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int a = s[i], b = s[i + 1], c = s[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length)
                    {
                        continue;
                    }
                    Vector3 f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += f;
                    n[b] += f;
                    n[c] += f;
                }
            }
            for (int i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            _normals = n;
        }

        internal override Object CloneAsset()
        {
            Mesh m = (Mesh)base.CloneAsset();
            m._subMeshes = new List<int[]>();
            foreach (int[] s in _subMeshes)
            {
                m._subMeshes.Add((int[])s.Clone());
            }
            // The arrays are replaced whole on every write, so the copy may share them until then.
            return m;
        }

        // A readable box of this size centred on the origin: 24 vertices (4 a face, so each face has its own normals and
        // uvs) and 12 triangles.
        internal static Mesh Box(string name, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tri = new List<int>();
            Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 f in normals)
            {
                Vector3 u = Math.Abs(f.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 w = Vector3.Cross(f, u);
                int start = v.Count;
                Vector2[] corners = { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) };
                foreach (Vector2 c in corners)
                {
                    Vector3 p = f + w * c.x + u * c.y;
                    v.Add(Vector3.Scale(p, h));
                    n.Add(f);
                    uv.Add(new Vector2((c.x + 1f) * 0.5f, (c.y + 1f) * 0.5f));
                }
                // Wound clockwise seen from outside, as Unity draws front faces.
                tri.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }
            Mesh m = new Mesh { name = name };
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetUVs(0, uv);
            m.SetTriangles(tri, 0);
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh _sharedMesh;
        [NonSerialized] private bool _ownMesh;

        public Mesh sharedMesh
        {
            get => _sharedMesh;
            set
            {
                _sharedMesh = value;
                _ownMesh = false;
            }
        }

        // As in Unity, the first read makes the filter a copy of its own ("<name> Instance"), so edits stay on this object.
        public Mesh mesh
        {
            get
            {
                if (!_ownMesh && _sharedMesh != null)
                {
                    Mesh copy = (Mesh)_sharedMesh.CloneAsset();
                    copy.name = _sharedMesh.name + " Instance";
                    _sharedMesh = copy;
                }
                _ownMesh = true;
                return _sharedMesh;
            }
            set
            {
                _sharedMesh = value;
                _ownMesh = true;
            }
        }
    }
}
