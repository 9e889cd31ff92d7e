/*
 * Builds a dynamic, two-sided mesh of a sheet whose edge is partly wound into a spiral. The
 * constructor fixes a grid of columns times rows vertices, along with its UVs and triangle
 * indices, once. Each Build call recomputes only the positions: for every column along x, it
 * traces a 2D section made of a flat strip, a spiral holding the rolled length around that
 * column's core radius, and the unrolled remainder running off along the spiral's end tangent. It
 * then resamples that section evenly into rows points. Build returns the per-column outer radii in
 * a Result, whose RadiusAt interpolates between columns.
 */
using UnityEngine;

namespace WeedGame.Interaction.Tray
{
    /// <summary>
    /// The live mesh of the rolling paper on the tray: a flat sheet whose hinge side winds up into
    /// a spiral around the core, with the remaining flat sheet continuing along the spiral's end
    /// tangent. Section points live in (u, v) = (z, y); the mesh is extruded along x.
    /// </summary>
    public class PaperRollMesh
    {
        public readonly Mesh mesh;
        private readonly float length;
        private readonly float width;
        private readonly int columns;
        private readonly int rows;
        private readonly Vector3[] vertices;
        private readonly Vector2[] uvs;
        private readonly int[] triangles;
        /// <summary>
        /// Scratch lists reused by every Build and cleared for each column, so rebuilding does not
        /// allocate new lists.
        /// </summary>
        private readonly System.Collections.Generic.List<Vector2> section = new System.Collections.Generic.List<Vector2>(128);
        private readonly System.Collections.Generic.List<float> cumulative = new System.Collections.Generic.List<float>(128);

        public PaperRollMesh(float length, float width, int columns = 12, int rows = 64)
        {
            this.length = length;
            this.width = width;
            this.columns = columns;
            this.rows = rows;

            // A vertex's index is c * rows + r, with columns running along x and rows along the
            // section. The UV and triangle loops divide by columns - 1 and rows - 1, so both
            // counts are taken to be at least 2.
            int n = columns * rows;
            vertices = new Vector3[n];
            uvs = new Vector2[n];
            for (int c = 0; c < columns; c++)
                for (int r = 0; r < rows; r++)
                    uvs[c * rows + r] = new Vector2((float)c / (columns - 1), (float)r / (rows - 1));

            triangles = new int[(columns - 1) * (rows - 1) * 6];
            int t = 0;
            for (int c = 0; c < columns - 1; c++)
            {
                for (int r = 0; r < rows - 1; r++)
                {
                    // Each grid cell yields two triangles; v10 is the same row in the next column.
                    int v00 = c * rows + r, v01 = v00 + 1, v10 = v00 + rows, v11 = v10 + 1;
                    triangles[t++] = v00; triangles[t++] = v10; triangles[t++] = v01;
                    triangles[t++] = v01; triangles[t++] = v10; triangles[t++] = v11;
                }
            }

            mesh = new Mesh { name = "PaperRoll" };
            // Marked dynamic because every Build rewrites the vertex data.
            mesh.MarkDynamic();
        }

        /// <summary>Rebuild the mesh to the current rolled length and core shape.</summary>
        /// <param name="rolled">length of paper the roll has taken in</param>
        /// <param name="thickness">sheet thickness (m)</param>
        /// <param name="coreRadius">core radius at a given x</param>
        public Result Build(float rolled, float thickness, System.Func<float, float> coreRadius)
        {
            float s = width;
            // The flat strip spans width/2 + rolled + remainder = width in total. With width 0.047
            // and rolled 0.01: sh = 0 and av = 0.0135. With rolled 0.03: sh = 0.0065, av = 0 and
            // flatFar = 0.017. The clamp leaves at least 0.2% of the width flat.
            float rr = Mathf.Clamp(rolled, 0f, s * 0.998f);
            float sh = Mathf.Max(0f, rr - s * 0.5f);
            float av = Mathf.Max(0f, s * 0.5f - rr);
            // Dividing by 2π makes the radius shrink by one sheet thickness per full turn.
            float t = thickness / (2f * Mathf.PI);

            var result = new Result
            {
                centerZ = sh,
                outerRadius = new float[columns],
                x = new float[columns],
                flatFar = s * 0.5f - sh,
            };

            for (int c = 0; c < columns; c++)
            {
                float x = -length * 0.5f + length * c / (columns - 1);
                result.x[c] = x;
                // The 2 mm floor keeps the zero-thickness fallback rr / r0 finite.
                float r0 = Mathf.Max(0.002f, coreRadius(x));
                // The positive root of t*beta²/2 + r0*beta = rr, the arc length of a spiral
                // running from outer down to r0. With zero thickness it falls back to a circle: r0
                // = 0.003 and rr = 0.012 give beta = 4 rad.
                float beta = t > 1e-9f ? (-r0 + Mathf.Sqrt(r0 * r0 + 2f * t * rr)) / t : rr / r0;
                float outer = r0 + t * beta;
                result.outerRadius[c] = outer;

                section.Clear();
                // flat sheet, then the spiral wound from the outside in
                section.Add(new Vector2(s * 0.5f, 0.0002f));
                section.Add(new Vector2(sh, 0.0002f));
                // Uses about one step per 0.28 rad, clamped to between 2 and 90 steps; beta = 4
                // gives 15. No spiral points are added when beta is 0.001 or less.
                int steps = beta > 0.001f ? Mathf.Clamp(Mathf.CeilToInt(beta / 0.28f), 2, 90) : 0;
                float theta = -Mathf.PI * 0.5f;
                Vector2 tip = section[1];
                for (int i = 1; i <= steps; i++)
                {
                    float arc = beta * i / steps;
                    float radius = outer - t * arc;
                    float ang = -Mathf.PI * 0.5f - arc;
                    // The spiral is centred at (sh, outer), so arc 0 lands at (sh, 0) directly
                    // below the centre, and the radius then shrinks by t per radian.
                    tip = new Vector2(sh + radius * Mathf.Cos(ang), outer + radius * Mathf.Sin(ang));
                    section.Add(tip);
                    theta = ang;
                }
                // the sheet not yet rolled continues along the spiral's end tangent
                if (av > 0.0004f)
                {
                    // This is the direction of increasing arc at theta. When there is no spiral,
                    // theta stays at -π/2, the tangent is (-1, 0), and the remainder simply
                    // continues flat toward negative z.
                    Vector2 tangent = new Vector2(Mathf.Sin(theta), -Mathf.Cos(theta));
                    const int hemSteps = 4;
                    for (int i = 1; i <= hemSteps; i++)
                        section.Add(tip + tangent * (av * i / hemSteps));
                }

                // resample the section evenly by arc length
                cumulative.Clear();
                cumulative.Add(0f);
                for (int i = 1; i < section.Count; i++)
                    cumulative.Add(cumulative[i - 1] + Vector2.Distance(section[i], section[i - 1]));
                // Row 0 is the far flat edge and the last row is the end of the section. Because
                // the target distance d only grows, seg only moves forward, and the floors keep
                // the divisions away from zero.
                float total = Mathf.Max(0.0001f, cumulative[cumulative.Count - 1]);
                int seg = 1;
                for (int r = 0; r < rows; r++)
                {
                    float d = total * r / (rows - 1);
                    while (seg < cumulative.Count - 1 && cumulative[seg] < d) seg++;
                    float span = Mathf.Max(0.00001f, cumulative[seg] - cumulative[seg - 1]);
                    float f = Mathf.Clamp01((d - cumulative[seg - 1]) / span);
                    Vector2 p = Vector2.Lerp(section[seg - 1], section[seg], f);
                    // The section's (u, v) becomes the vertex's (z, y).
                    vertices[c * rows + r] = new Vector3(x, p.y, p.x);
                }
            }

            // two-sided: duplicate the vertices with flipped winding for the back face
            int half = vertices.Length;
            var allVerts = new Vector3[half * 2];
            var allUvs = new Vector2[half * 2];
            var allTris = new int[triangles.Length * 2];
            System.Array.Copy(vertices, 0, allVerts, 0, half);
            System.Array.Copy(vertices, 0, allVerts, half, half);
            System.Array.Copy(uvs, 0, allUvs, 0, half);
            System.Array.Copy(uvs, 0, allUvs, half, half);
            System.Array.Copy(triangles, 0, allTris, 0, triangles.Length);
            for (int i = 0; i < triangles.Length; i += 3)
            {
                allTris[triangles.Length + i] = triangles[i] + half;
                allTris[triangles.Length + i + 1] = triangles[i + 2] + half;
                allTris[triangles.Length + i + 2] = triangles[i + 1] + half;
            }

            mesh.Clear();
            mesh.vertices = allVerts;
            mesh.uv = allUvs;
            mesh.triangles = allTris;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return result;
        }

        /// <summary>
        /// centerZ is the spiral axis's z, and flatFar is the length of the flat strip left between
        /// the far edge and that axis. x and outerRadius hold one entry per column.
        /// </summary>
        public struct Result
        {
            public float centerZ;
            public float[] outerRadius;
            public float[] x;
            public float flatFar;

            public float RadiusAt(float xPos)
            {
                // A default Result with no arrays gives 0. Positions beyond either end take the
                // end column's radius, and positions in between are interpolated linearly from a
                // scan of the columns.
                if (x == null || x.Length == 0) return 0f;
                if (xPos <= x[0]) return outerRadius[0];
                for (int i = 1; i < x.Length; i++)
                {
                    if (xPos <= x[i])
                    {
                        float f = Mathf.InverseLerp(x[i - 1], x[i], xPos);
                        return Mathf.Lerp(outerRadius[i - 1], outerRadius[i], f);
                    }
                }
                return outerRadius[outerRadius.Length - 1];
            }
        }
    }
}
