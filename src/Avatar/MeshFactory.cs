/*
 * Builds a closed tapered cylinder along +Z as a single submesh. The side band appends one base
 * vertex and one tip vertex per angle, both sharing a normal tilted by the taper, so the side
 * triangles index those pairs. AddCap then appends a centre and rim for each end and fans
 * flat-shaded triangles whose winding is set by which way the cap faces.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeedGame.Avatar
{
    /// <summary>Procedural parametric meshes for body parts.</summary>
    public static class MeshFactory
    {
        /// <summary>Tapered cylinder along +Z, radius r0 at z=0 and r1 at z=length.</summary>
        public static Mesh TaperedCylinder(float length, float r0, float r1, int segments = 12)
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();

            // Outward normals of a cone tilt along +Z by (r0 - r1) / length; r0 = 0.1, r1 = 0.05
            // and length 0.5 give 0.1, and the floor on length avoids dividing by zero.
            float slope = (r0 - r1) / Mathf.Max(0.0001f, length);
            for (int i = 0; i <= segments; i++)
            {
                float a = (float)i / segments;
                float ang = a * Mathf.PI * 2f;
                float cos = Mathf.Cos(ang), sin = Mathf.Sin(ang);
                Vector3 n = new Vector3(cos, sin, slope).normalized;
                verts.Add(new Vector3(cos * r0, sin * r0, 0f));
                normals.Add(n);
                uvs.Add(new Vector2(a, 0f));
                verts.Add(new Vector3(cos * r1, sin * r1, length));
                normals.Add(n);
                uvs.Add(new Vector2(a, 1f));
            }
            for (int i = 0; i < segments; i++)
            {
                // Vertices interleave per angle: v is the base, v + 1 the tip, and v + 2 and v + 3
                // the next angle's pair; this order makes each triangle's cross product point
                // outward along the normals.
                int v = i * 2;
                tris.Add(v); tris.Add(v + 2); tris.Add(v + 1);
                tris.Add(v + 1); tris.Add(v + 2); tris.Add(v + 3);
            }
            AddCap(verts, normals, uvs, tris, r0, 0f, segments, false);
            AddCap(verts, normals, uvs, tris, r1, length, segments, true);

            var mesh = new Mesh { name = "TaperedCylinder" };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Cap vertices are separate from the side vertices so they can carry the flat cap normal;
        /// the rim repeats its seam vertex, and UVs map the circle onto a disc centred at (0.5,
        /// 0.5).
        /// </summary>
        private static void AddCap(List<Vector3> verts, List<Vector3> normals, List<Vector2> uvs,
            List<int> tris, float radius, float z, int segments, bool facingForward)
        {
            int center = verts.Count;
            Vector3 n = facingForward ? Vector3.forward : Vector3.back;
            verts.Add(new Vector3(0f, 0f, z));
            normals.Add(n);
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (int i = 0; i <= segments; i++)
            {
                float ang = (float)i / segments * Mathf.PI * 2f;
                verts.Add(new Vector3(Mathf.Cos(ang) * radius, Mathf.Sin(ang) * radius, z));
                normals.Add(n);
                uvs.Add(new Vector2(0.5f + Mathf.Cos(ang) * 0.5f, 0.5f + Mathf.Sin(ang) * 0.5f));
            }
            for (int i = 0; i < segments; i++)
            {
                int a = center + 1 + i;
                int b = center + 2 + i;
                // The two branches give opposite windings, so the forward cap faces +Z at the tip
                // and the other faces -Z at the base.
                if (facingForward) { tris.Add(center); tris.Add(a); tris.Add(b); }
                else { tris.Add(center); tris.Add(b); tris.Add(a); }
            }
        }
    }
}
