// Stand-in for Unity's physics queries and colliders: rays and overlaps against colliders' world shapes, headless.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Raycasts test the ray against the world shape of each collider that is enabled, on an active
    /// object, and passes the layer mask and trigger rule, and then sort the hits by distance. Each
    /// collider kind reduces to one of two shapes, rebuilt from its transform on every call: an
    /// oriented box for box and mesh colliders, or a capsule for sphere, capsule and character
    /// controllers. CharacterController.Move uses the same shapes. It gathers the colliders whose
    /// world bounds meet its swept bounds and moves in sub-steps of at most half its radius. After
    /// each sub-step it pushes the capsule out of every collider it penetrates, lifting straight up
    /// on walkable ground, and then sets collisionFlags, isGrounded and velocity.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        internal Collider m_Collider;
        public Collider collider => m_Collider;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }

        /// <summary>Every hit along the ray, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return hits.ToArray();
            foreach (var c in Live(layerMask, queryTriggerInteraction))
                if (c.Cast(origin, d, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + d * t, normal = n, distance = t, m_Collider = c });
            // Unity does not promise any order for RaycastAll results, so the nearest-first order
            // seen here is not something Unity's RaycastAll guarantees.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        /// <summary>Enabled colliders on active objects (FindObjectsByType leaves out the rest) that pass the layer mask and trigger rule.</summary>
        internal static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger))
                    yield return c;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>World-space axis-aligned box around the collider's world shape.</summary>
        public Bounds bounds => WorldBounds();

        // A ray (unit direction) from outside: entry distance and normal; no hit when it starts inside, as in Unity.
        internal abstract bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n);
        // Nearest point on the surface to p, the outward normal there, and whether p is inside.
        internal abstract Vector3 Surface(Vector3 p, out Vector3 n, out bool inside);
        internal abstract Bounds WorldBounds();

        internal static float MaxAbs(float a, float b) => MathF.Max(MathF.Abs(a), MathF.Abs(b));

        // Oriented box: centre c, unit axes u, half sizes h.
        internal struct Obb
        {
            public Vector3 c, u0, u1, u2, h;
            public Obb(Transform t, Vector3 center, Vector3 size)
            {
                Quaternion q = t.rotation; Vector3 s = t.lossyScale;
                c = t.TransformPoint(center); u0 = q * Vector3.right; u1 = q * Vector3.up; u2 = q * Vector3.forward;
                h = new Vector3(MathF.Abs(size.x * s.x), MathF.Abs(size.y * s.y), MathF.Abs(size.z * s.z)) * 0.5f;
            }
            Vector3 U(int i) => i == 0 ? u0 : i == 1 ? u1 : u2;
            public bool Cast(Vector3 o, Vector3 d, out float tmin, out Vector3 n)
            {
                Vector3 p = o - c; tmin = float.NegativeInfinity; float tmax = float.PositiveInfinity; n = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 u = U(i); float e = Vector3.Dot(u, p), f = Vector3.Dot(u, d), hh = h[i];
                    if (MathF.Abs(f) < 1e-9f) { if (MathF.Abs(e) > hh) return false; continue; }
                    float t1 = (-hh - e) / f, t2 = (hh - e) / f;
                    if (MathF.Min(t1, t2) > tmin) { tmin = MathF.Min(t1, t2); n = f > 0 ? -u : u; }
                    tmax = MathF.Min(tmax, MathF.Max(t1, t2));
                    if (tmin > tmax) return false;
                }
                return tmin >= 0f;
            }
            public Vector3 Surface(Vector3 p, out Vector3 n, out bool inside)
            {
                Vector3 l = new Vector3(Vector3.Dot(u0, p - c), Vector3.Dot(u1, p - c), Vector3.Dot(u2, p - c));
                inside = MathF.Abs(l.x) <= h.x && MathF.Abs(l.y) <= h.y && MathF.Abs(l.z) <= h.z;
                if (!inside)
                {
                    Vector3 q = c + u0 * Mathf.Clamp(l.x, -h.x, h.x) + u1 * Mathf.Clamp(l.y, -h.y, h.y) + u2 * Mathf.Clamp(l.z, -h.z, h.z);
                    n = (p - q).normalized;
                    return q;
                }
                int k = 0;
                for (int i = 1; i < 3; i++) if (h[i] - MathF.Abs(l[i]) < h[k] - MathF.Abs(l[k])) k = i;
                float sg = l[k] >= 0f ? 1f : -1f;
                n = U(k) * sg;
                return p + U(k) * (sg * h[k] - l[k]);
            }
            public Bounds Bounds()
            {
                var e = new Vector3(
                    MathF.Abs(u0.x) * h.x + MathF.Abs(u1.x) * h.y + MathF.Abs(u2.x) * h.z,
                    MathF.Abs(u0.y) * h.x + MathF.Abs(u1.y) * h.y + MathF.Abs(u2.y) * h.z,
                    MathF.Abs(u0.z) * h.x + MathF.Abs(u1.z) * h.y + MathF.Abs(u2.z) * h.z);
                return new Bounds(c, e * 2f);
            }
        }

        // Capsule: the points within r of segment a-b (a sphere when a == b).
        internal struct Capsule
        {
            public Vector3 a, b; public float r;
            public Capsule(Vector3 a, Vector3 b, float r) { this.a = a; this.b = b; this.r = r; }
            public Capsule(Vector3 c, Vector3 axis, float height, float r) { float half = MathF.Max(0f, height * 0.5f - r); a = c - axis * half; b = c + axis * half; this.r = r; }
            public static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
            {
                Vector3 ab = b - a; float l2 = ab.sqrMagnitude;
                return l2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
            }
            static bool Sphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
            {
                Vector3 m = o - c; float bq = Vector3.Dot(m, d), cq = m.sqrMagnitude - r * r, disc = bq * bq - cq;
                t = 0f;
                if (bq > 0f || disc < 0f) return false;
                t = -bq - MathF.Sqrt(disc);
                return t >= 0f;
            }
            public bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n)
            {
                t = float.PositiveInfinity; n = Vector3.zero;
                if ((o - OnSegment(a, b, o)).sqrMagnitude <= r * r) return false;
                Vector3 axis = b - a; float len = axis.magnitude;
                if (len > 1e-6f)
                {
                    Vector3 u = axis / len, m = o - a;
                    float md = Vector3.Dot(m, u), dd = Vector3.Dot(d, u);
                    Vector3 mp = m - u * md, dp = d - u * dd;
                    float A = dp.sqrMagnitude, B = 2f * Vector3.Dot(mp, dp), C = mp.sqrMagnitude - r * r, disc = B * B - 4f * A * C;
                    if (A > 1e-12f && disc >= 0f)
                    {
                        float tc = (-B - MathF.Sqrt(disc)) / (2f * A), s = md + dd * tc;
                        if (tc >= 0f && s >= 0f && s <= len) { t = tc; n = (mp + dp * tc).normalized; }
                    }
                }
                if (Sphere(o, d, a, r, out float ta) && ta < t) { t = ta; n = (o + d * ta - a).normalized; }
                if (Sphere(o, d, b, r, out float tb) && tb < t) { t = tb; n = (o + d * tb - b).normalized; }
                return !float.IsPositiveInfinity(t);
            }
            public Vector3 Surface(Vector3 p, out Vector3 n, out bool inside)
            {
                Vector3 q = OnSegment(a, b, p), v = p - q; float dist = v.magnitude;
                inside = dist <= r;
                if (dist > 1e-6f) n = v / dist;
                else { Vector3 ax = b - a; n = ax.sqrMagnitude < 1e-12f ? Vector3.up : Vector3.Cross(ax, MathF.Abs(ax.y) > 0.9f * ax.magnitude ? Vector3.right : Vector3.up).normalized; }
                return q + n * r;
            }
            public Bounds Bounds()
            {
                var bb = new Bounds(a, Vector3.zero); bb.Encapsulate(b);
                bb.extents += Vector3.one * r;
                return bb;
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        Obb W => new Obb(transform, center, size);
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n) => W.Cast(o, d, out t, out n);
        internal override Vector3 Surface(Vector3 p, out Vector3 n, out bool inside) => W.Surface(p, out n, out inside);
        internal override Bounds WorldBounds() => W.Bounds();
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        Capsule W { get { Vector3 s = transform.lossyScale, c = transform.TransformPoint(center); return new Capsule(c, c, radius * MaxAbs(MaxAbs(s.x, s.y), s.z)); } }
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n) => W.Cast(o, d, out t, out n);
        internal override Vector3 Surface(Vector3 p, out Vector3 n, out bool inside) => W.Surface(p, out n, out inside);
        internal override Bounds WorldBounds() => W.Bounds();
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Axis of the capsule: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;
        Capsule W
        {
            get
            {
                Vector3 s = transform.lossyScale, e = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
                float r = radius * (direction == 0 ? MaxAbs(s.y, s.z) : direction == 2 ? MaxAbs(s.x, s.y) : MaxAbs(s.x, s.z));
                return new Capsule(transform.TransformPoint(center), transform.rotation * e, height * MathF.Abs(s[direction]), r);
            }
        }
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n) => W.Cast(o, d, out t, out n);
        internal override Vector3 Surface(Vector3 p, out Vector3 n, out bool inside) => W.Surface(p, out n, out inside);
        internal override Bounds WorldBounds() => W.Bounds();
    }

    /// <summary>Tested as the box of its mesh's bounds.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unlike Unity, which tests the mesh's triangles, a ray through an empty corner of the
        /// bounds box hits here. A null sharedMesh gives a box of zero size at the transform's
        /// position.
        /// </summary>
        Obb W { get { Bounds b = sharedMesh != null ? sharedMesh.bounds : default; return new Obb(transform, b.center, b.size); } }
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n) => W.Cast(o, d, out t, out n);
        internal override Vector3 Surface(Vector3 p, out Vector3 n, out bool inside) => W.Surface(p, out n, out inside);
        internal override Bounds WorldBounds() => W.Bounds();
    }

    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    /// <summary>An upright capsule moved by Move: slides along other colliders and stands on them.</summary>
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float slopeLimit { get; set; } = 45f;
        public Vector3 velocity { get; private set; }
        public bool isGrounded { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        Capsule W
        {
            get { Vector3 s = transform.lossyScale; return new Capsule(transform.TransformPoint(center), Vector3.up, height * MathF.Abs(s.y), radius * MaxAbs(s.x, s.z)); }
        }
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n) => W.Cast(o, d, out t, out n);
        internal override Vector3 Surface(Vector3 p, out Vector3 n, out bool inside) => W.Surface(p, out n, out inside);
        internal override Bounds WorldBounds() => W.Bounds();

        /// <summary>
        /// Unlike Unity's CharacterController, this Move has no step offset or skin width, so it
        /// climbs no steps. It also sends no OnControllerColliderHit message: it only resolves
        /// penetrations after each sub-step.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
            Vector3 start = transform.position, pos = start;
            Capsule cap = W;
            Vector3 ra = cap.a - start, rb = cap.b - start; float r = cap.r;
            Bounds sweep = cap.Bounds(), moved = sweep; moved.center += motion; sweep.Encapsulate(moved);
            var others = new List<Collider>();
            foreach (var c in Physics.Live(Physics.AllLayers, QueryTriggerInteraction.Ignore))
                if (!c.transform.IsChildOf(transform) && c.bounds.Intersects(sweep)) others.Add(c);
            float walkable = MathF.Cos(slopeLimit * Mathf.Deg2Rad);
            var flags = CollisionFlags.None;
            int steps = Math.Clamp((int)MathF.Ceiling(motion.magnitude / MathF.Max(0.01f, r * 0.5f)), 1, 64);
            for (int s = 0; s < steps; s++)
            {
                pos += motion / steps;
                for (int iter = 0; iter < 4; iter++)
                {
                    bool any = false;
                    foreach (var c in others)
                    {
                        if (!Contact(c, pos + ra, pos + rb, r, out Vector3 n, out float depth)) continue;
                        any = true;
                        // Walkable ground lifts straight up, so standing on a slope does not slide.
                        pos += n.y >= walkable ? Vector3.up * (depth / n.y) : n * depth;
                        flags |= n.y > 0.1f ? CollisionFlags.Below : n.y < -0.1f ? CollisionFlags.Above : CollisionFlags.Sides;
                    }
                    if (!any) break;
                }
            }
            transform.position = pos;
            velocity = Time.deltaTime > 0f ? (pos - start) / Time.deltaTime : Vector3.zero;
            collisionFlags = flags;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }

        // Penetration of the capsule (segment a-b, radius r) into c: push direction n and depth.
        static bool Contact(Collider c, Vector3 a, Vector3 b, float r, out Vector3 n, out float depth)
        {
            Vector3 s = (a + b) * 0.5f, q; bool inside;
            for (int k = 0; k < 8; k++)
            {
                q = c.Surface(s, out _, out inside);
                if (inside) break;
                Vector3 s2 = Capsule.OnSegment(a, b, q);
                if ((s2 - s).sqrMagnitude < 1e-12f) { s = s2; break; }
                s = s2;
            }
            q = c.Surface(s, out n, out inside);
            float dist = (s - q).magnitude;
            depth = inside ? r + dist : r - dist;
            return depth > 1e-5f;
        }
    }
}
