/*
 * Builds procedural meshes for avatar body parts. Build sweeps an ordered list of elliptical Ring
 * cross-sections into a tube with analytic normals and height-based V coordinates, optionally
 * capping either end. Limb and Ellipsoid only produce ring profiles and pass them to Build. Torus
 * builds its own vertex grid, and it and Build both send every triangle through AddTri, which
 * orders indices to agree with the vertex normals. Transform then bakes a matrix into an existing
 * mesh, reversing winding when the matrix mirrors.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeedGame.Avatar
{
    /// <summary>
    /// One elliptical cross-section at height y, with semi-axes rx along X and rz along Z, centred
    /// at (cx, cz) in the XZ plane.
    /// </summary>
    public struct Ring
    {
        public float y;
        public float rx;
        public float rz;
        public float cx;
        public float cz;

        public Ring(float y, float rx, float rz, float cx = 0f, float cz = 0f)
        {
            this.y = y;
            this.rx = rx;
            this.rz = rz;
            this.cx = cx;
            this.cz = cz;
        }
    }

    /// <summary>
    /// Lofts elliptical vertex rings into a smooth mesh with continuous normals. Body parts
    /// are described as a profile of rings along the vertical axis and swept into a mesh.
    /// </summary>
    public static class Loft
    {
        /// <summary>Builds a lofted mesh from the given rings in order.</summary>
        public static Mesh Build(IList<Ring> rings, int segments = 16,
            float uTile = 1f, float vTile = 1f,
            bool capBottom = false, bool capTop = false, string name = "Loft")
        {
            int n = rings.Count;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();

            float arcTotal = 0f;
            var arcAt = new float[n];
            for (int i = 1; i < n; i++)
            {
                // V runs by summed vertical distance only, plus 1e-4 per step so it keeps rising
                // even when two rings share a height; heights 0, -0.5, -1 give 0, 0.5001, 1.0002.
                arcTotal += Mathf.Abs(rings[i].y - rings[i - 1].y) + 1e-4f;
                arcAt[i] = arcTotal;
            }

            for (int ri = 0; ri < n; ri++)
            {
                Ring r = rings[ri];
                // Central difference over the neighbouring rings, clamped to the ring itself at
                // either end, gives the slope of radius and centre with respect to y.
                Ring lo = rings[Mathf.Max(0, ri - 1)];
                Ring hi = rings[Mathf.Min(n - 1, ri + 1)];
                float dy = hi.y - lo.y;
                // Neighbours at the same height, or a single ring, would divide by zero here.
                if (Mathf.Abs(dy) < 1e-5f) dy = 1e-5f;
                float drx = (hi.rx - lo.rx) / dy;
                float drz = (hi.rz - lo.rz) / dy;
                float dcx = (hi.cx - lo.cx) / dy;
                float dcz = (hi.cz - lo.cz) / dy;

                // The seam vertex is emitted twice (s = 0 and s = segments) so U can run from 0 to
                // uTile without wrapping, which is why each ring holds segments + 1 vertices.
                for (int s = 0; s <= segments; s++)
                {
                    float a = (float)s / segments * Mathf.PI * 2f;
                    float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                    verts.Add(new Vector3(r.cx + r.rx * cos, r.y, r.cz + r.rz * sin));

                    // radial tangent wrt angle
                    Vector3 radial = new Vector3(-r.rx * sin, 0f, r.rz * cos);
                    // axial direction along the loft
                    Vector3 axial = new Vector3(drx * cos + dcx, 1f, drz * sin + dcz);
                    // The axial vector always has y = 1 and its slopes are taken per unit of y, so
                    // this cross product points outward whether the rings ascend or descend; at
                    // angle 0 with constant radius it is (rz, 0, 0).
                    Vector3 nor = Vector3.Cross(axial, radial);
                    // A ring with zero radii has no radial tangent, so the normal falls back to
                    // the flat horizontal outward direction.
                    if (nor.sqrMagnitude < 1e-12f) nor = new Vector3(cos, 0f, sin);
                    normals.Add(nor.normalized);
                    // With a single ring arcTotal stays 0, and V is set to 0 instead of dividing
                    // by it.
                    uvs.Add(new Vector2((float)s / segments * uTile,
                        (arcTotal > 0 ? arcAt[ri] / arcTotal : 0f) * vTile));
                }
            }

            int stride = segments + 1;
            for (int ri = 0; ri < n - 1; ri++)
                for (int s = 0; s < segments; s++)
                {
                    // a and b are neighbours on this ring, c and d the same two columns on the
                    // next ring; the order passed in does not matter because AddTri settles the
                    // winding.
                    int a = ri * stride + s;
                    int b = a + 1;
                    int c = a + stride;
                    int d = c + 1;
                    AddTri(verts, normals, tris, a, c, b);
                    AddTri(verts, normals, tris, b, c, d);
                }

            // Caps add their own vertices after all ring vertices, so the side indices computed
            // above remain valid.
            if (capBottom) Cap(rings[0], verts, normals, uvs, tris, segments, Vector3.down);
            if (capTop) Cap(rings[n - 1], verts, normals, uvs, tris, segments, Vector3.up);

            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Appends a triangle, swapping its last two indices when the geometric face normal points
        /// away from the sum of its vertex normals, so the face turns toward the shading side.
        /// </summary>
        private static void AddTri(List<Vector3> verts, List<Vector3> normals,
            List<int> tris, int a, int b, int c)
        {
            Vector3 geo = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
            Vector3 shade = normals[a] + normals[b] + normals[c];
            if (Vector3.Dot(geo, shade) < 0f)
            {
                tris.Add(a); tris.Add(c); tris.Add(b);
            }
            else
            {
                tris.Add(a); tris.Add(b); tris.Add(c);
            }
        }

        /// <summary>
        /// Adds a centre vertex plus a separate copy of the rim with the flat normal n, keeping the
        /// side vertices' smooth normals untouched, and fans triangles from the centre; UVs map the
        /// ellipse onto a disc centred at (0.5, 0.5).
        /// </summary>
        private static void Cap(Ring r, List<Vector3> verts, List<Vector3> normals,
            List<Vector2> uvs, List<int> tris, int segments, Vector3 n)
        {
            int center = verts.Count;
            verts.Add(new Vector3(r.cx, r.y, r.cz));
            normals.Add(n);
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (int s = 0; s <= segments; s++)
            {
                float a = (float)s / segments * Mathf.PI * 2f;
                verts.Add(new Vector3(r.cx + r.rx * Mathf.Cos(a), r.y, r.cz + r.rz * Mathf.Sin(a)));
                normals.Add(n);
                uvs.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a)));
            }
            for (int s = 0; s < segments; s++)
                AddTri(verts, normals, tris, center, center + 1 + s, center + 2 + s);
        }

        /// <summary>Tapered limb hanging from the pivot at y=0 down to y=-length, with
        /// narrowed, capped ends and an optional mid-length belly swell.</summary>
        public static Mesh Limb(float length, float r0, float r1, float depthScale = 1f,
            int segments = 14, float belly = 0f)
        {
            // The profile runs downward: 45% of r0 at y = 0, then 90% just below it, nine body
            // rings from -0.02 to -(length - 0.02), then 85% and 50% of r1 at the bottom, with
            // both ends capped.
            var rings = new List<Ring>();
            // narrowed top end
            rings.Add(new Ring(0f, r0 * 0.45f, r0 * 0.45f * depthScale));
            rings.Add(new Ring(-0.012f, r0 * 0.9f, r0 * 0.9f * depthScale));
            const int steps = 8;
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                // Belly scales by sin(t·π), which is 0 at both ends and peaks halfway; r0 = 0.1,
                // r1 = 0.06 and belly = 0.2 give 0.08 × 1.2 = 0.096 at t = 0.5.
                float r = Mathf.Lerp(r0, r1, t) * (1f + belly * Mathf.Sin(t * Mathf.PI));
                rings.Add(new Ring(-Mathf.Lerp(0.02f, length - 0.02f, t), r, r * depthScale));
            }
            rings.Add(new Ring(-length + 0.006f, r1 * 0.85f, r1 * 0.85f * depthScale));
            rings.Add(new Ring(-length, r1 * 0.5f, r1 * 0.5f * depthScale));
            // uTile of 2 repeats the texture twice around the limb.
            return Build(rings, segments, 2f, 1f, capBottom: true, capTop: true, name: "Limb");
        }

        /// <summary>Closed ellipsoid centered at origin (head/torso/belly/pelvis).</summary>
        public static Mesh Ellipsoid(float rx, float ry, float rz, int segments = 14,
            int stacks = 10, string name = "Ellipsoid")
        {
            var rings = new List<Ring>();
            for (int i = 0; i <= stacks; i++)
            {
                // t sweeps from 0 to π, so y goes from -ry to +ry and the radius factor sin t
                // rises from 0 to 1 and back; with 10 stacks, i = 5 is the equator at y = 0 with
                // full rx and rz.
                float t = (float)i / stacks * Mathf.PI;
                float y = -Mathf.Cos(t) * ry;
                float r = Mathf.Sin(t);
                // Pole rings are clamped to a tiny radius rather than zero, so their radial
                // tangents do not vanish; the near-point end rings close the shape without caps.
                rings.Add(new Ring(y, Mathf.Max(0.0005f, rx * r), Mathf.Max(0.0005f, rz * r)));
            }
            return Build(rings, segments, 1f, 1f, false, false, name);
        }

        /// <summary>Torus mesh in local space: ring radius major + tube radius minor,
        /// optionally squashed along Y to read as a flat disc.</summary>
        public static Mesh Torus(float major, float minor, float squashY = 1f,
            int segments = 24, int sides = 10)
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int i = 0; i <= segments; i++)
            {
                float u = (float)i / segments * Mathf.PI * 2f;
                // center is the unit direction of the tube's centre line in the XZ plane, and
                // ringDir the unit direction from that centre line out to the tube surface.
                Vector3 center = new Vector3(Mathf.Cos(u), 0, Mathf.Sin(u));
                for (int j = 0; j <= sides; j++)
                {
                    float v = (float)j / sides * Mathf.PI * 2f;
                    Vector3 ringDir = center * Mathf.Cos(v) + Vector3.up * Mathf.Sin(v);
                    verts.Add(center * major + new Vector3(ringDir.x * minor,
                        ringDir.y * minor * squashY, ringDir.z * minor));
                    // Squashing vertex y by squashY needs the normal's y divided by it (the
                    // inverse-transpose of that scale); the 0.05 floor keeps a zero squash from
                    // dividing by zero.
                    normals.Add(new Vector3(ringDir.x, ringDir.y / Mathf.Max(0.05f, squashY),
                        ringDir.z).normalized);
                    // Both loops include their end value, so seam vertices are duplicated and UVs
                    // reach 1 on both axes; stride is sides + 1 for that reason.
                    uvs.Add(new Vector2((float)i / segments, (float)j / sides));
                }
            }
            int stride = sides + 1;
            for (int i = 0; i < segments; i++)
                for (int j = 0; j < sides; j++)
                {
                    int a = i * stride + j;
                    int b = a + stride;
                    int c = a + 1;
                    int d = b + 1;
                    AddTri(verts, normals, tris, a, b, c);
                    AddTri(verts, normals, tris, c, b, d);
                }
            var mesh = new Mesh { name = "Torus" };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Bakes a transform (including mirroring, matrix negative scale) into vertices.</summary>
        public static Mesh Transform(Mesh mesh, Matrix4x4 m)
        {
            // The passed mesh itself is modified and returned, so callers sharing it see the baked
            // result.
            var v = mesh.vertices;
            var nn = mesh.normals;
            // Normal transform must use inverse-transpose for non-uniform/negative scales.
            Matrix4x4 normMatrix = m.inverse.transpose;
            for (int i = 0; i < v.Length; i++)
            {
                v[i] = m.MultiplyPoint3x4(v[i]);
                // Meshes without normals report an empty array, so normals are only transformed
                // when there is one per vertex.
                if (nn.Length == v.Length) nn[i] = normMatrix.MultiplyVector(nn[i]).normalized;
            }
            mesh.vertices = v;
            if (nn.Length == v.Length) mesh.normals = nn;
            // A mirroring matrix flips handedness, so each triangle's index order is reversed.
            if (m.determinant < 0f)
            {
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    int[] t = mesh.GetTriangles(sub);
                    // Swapping the second and third index of each triple reverses that triangle's
                    // winding; a trailing incomplete triple is left alone.
                    for (int k = 0; k + 2 < t.Length; k += 3)
                    {
                        int tmp = t[k + 1];
                        t[k + 1] = t[k + 2];
                        t[k + 2] = tmp;
                    }
                    mesh.SetTriangles(t, sub);
                }
            }
            // Bounds must be recomputed because every vertex has moved.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
