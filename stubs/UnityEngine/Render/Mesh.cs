// Stand-in for Unity's Mesh, MeshFilter and the built-in primitive meshes: geometry held as data, no GPU.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        int[] tris = new int[0];

        public Mesh() { name = ""; }
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = value == null ? new Vector2[0] : (Vector2[])value.Clone(); }
        public int[] triangles { get => (int[])tris.Clone(); set => tris = value == null ? new int[0] : (int[])value.Clone(); }
        public void SetVertices(List<Vector3> v) => verts = v.ToArray();
        public void SetNormals(List<Vector3> n) => norms = n.ToArray();
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uvs = u.ToArray(); }
        /// <summary>
        /// Bounds are left as they were here, whereas Unity's SetTriangles and its triangles setter
        /// recompute them by default. Call RecalculateBounds after changing geometry.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => tris = t.ToArray();
        // One submesh: every SetTriangles call replaces the whole index list.
        public int subMeshCount => 1;
        public int[] GetTriangles(int submesh) => triangles;
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        /// <summary>
        /// Empty here. In Unity it only hints that the mesh will change often and has no effect on
        /// its data.
        /// </summary>
        public void MarkDynamic() { }
        public void Clear() { verts = new Vector3[0]; norms = new Vector3[0]; uvs = new Vector2[0]; tris = new int[0]; bounds = default; }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var p in verts) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted face normals summed per vertex index, as Unity does.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                var f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>The shared built-in meshes in Unity's sizes: cube 1, sphere d 1, capsule and cylinder h 2, plane 10, quad 1 facing -Z.</summary>
    internal static class PrimitiveMeshes
    {
        static readonly Dictionary<PrimitiveType, Mesh> cache = new Dictionary<PrimitiveType, Mesh>();

        internal static Mesh Get(PrimitiveType type)
        {
            lock (cache)
            {
                if (!cache.TryGetValue(type, out var m) || m == null) cache[type] = m = Build(type);
                return m;
            }
        }

        sealed class Builder
        {
            readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> t = new List<int>();

            // A (cu x cw) grid of quads; triangles are wound so that their face normal follows f's normals.
            public void Grid(int cu, int cw, Func<float, float, (Vector3 p, Vector3 n)> f)
            {
                int b = v.Count;
                for (int j = 0; j <= cw; j++)
                    for (int i = 0; i <= cu; i++)
                    {
                        float u = i / (float)cu, w = j / (float)cw;
                        var (p, nn) = f(u, w);
                        v.Add(p); n.Add(nn); uv.Add(new Vector2(u, w));
                    }
                for (int j = 0; j < cw; j++)
                    for (int i = 0; i < cu; i++)
                    {
                        int a = b + j * (cu + 1) + i, c = a + cu + 1;
                        Tri(a, a + 1, c + 1); Tri(a, c + 1, c);
                    }
            }

            void Tri(int a, int b, int c)
            {
                var f = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                bool flip = Vector3.Dot(f, n[a] + n[b] + n[c]) < 0f;
                t.Add(a); t.Add(flip ? c : b); t.Add(flip ? b : c);
            }

            public Mesh Make(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0); m.RecalculateBounds();
                return m;
            }
        }

        static Vector3 Ring(float u) => new Vector3(MathF.Cos(u * 2f * MathF.PI), 0f, MathF.Sin(u * 2f * MathF.PI));
        // Direction on a sphere at longitude u and latitude w (0 = bottom pole, 1 = top pole).
        static Vector3 Dir(float u, float w) { float ph = w * MathF.PI; return Ring(u) * MathF.Sin(ph) + Vector3.down * MathF.Cos(ph); }

        static Mesh Build(PrimitiveType type)
        {
            var b = new Builder();
            // Only the outer sizes follow Unity's. The tessellation of the curved meshes is this
            // stub's own, so their vertex counts and UVs need not match Unity's.
            const int seg = 24;
            switch (type)
            {
                case PrimitiveType.Cube:
                    Vector3[] d = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                    foreach (var n in d)
                    {
                        var a = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                        var c = Vector3.Cross(n, a);
                        b.Grid(1, 1, (u, w) => (n * 0.5f + a * (u - 0.5f) + c * (w - 0.5f), n));
                    }
                    break;
                case PrimitiveType.Sphere:
                    b.Grid(seg, 16, (u, w) => (Dir(u, w) * 0.5f, Dir(u, w)));
                    break;
                case PrimitiveType.Capsule:
                    b.Grid(seg, 8, (u, w) => (Dir(u, w * 0.5f) * 0.5f + Vector3.down * 0.5f, Dir(u, w * 0.5f)));
                    b.Grid(seg, 1, (u, w) => (Ring(u) * 0.5f + Vector3.up * (w - 0.5f), Ring(u)));
                    b.Grid(seg, 8, (u, w) => (Dir(u, 0.5f + w * 0.5f) * 0.5f + Vector3.up * 0.5f, Dir(u, 0.5f + w * 0.5f)));
                    break;
                case PrimitiveType.Cylinder:
                    b.Grid(seg, 1, (u, w) => (Ring(u) * 0.5f + Vector3.up * (w * 2f - 1f), Ring(u)));
                    b.Grid(seg, 1, (u, w) => (Ring(u) * (0.5f * w) + Vector3.up, Vector3.up));
                    b.Grid(seg, 1, (u, w) => (Ring(u) * (0.5f * w) + Vector3.down, Vector3.down));
                    break;
                case PrimitiveType.Plane:
                    b.Grid(10, 10, (u, w) => (new Vector3(u * 10f - 5f, 0f, w * 10f - 5f), Vector3.up));
                    break;
                default:
                    b.Grid(1, 1, (u, w) => (new Vector3(u - 0.5f, w - 0.5f, 0f), Vector3.back));
                    break;
            }
            return b.Make(type.ToString());
        }
    }
}
