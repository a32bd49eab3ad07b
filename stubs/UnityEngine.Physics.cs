/*
 * Stand-in for UnityEngine.PhysicsModule: colliders, scene queries and rigidbodies. It holds only
 * what the mod and the rest of the stand-in call. It is not a physics engine: the queries test the
 * live colliders geometrically (layer masks are plain ints, as the callers pass them), and
 * Integrate moves rigidbodies by their velocity each fixed step; nothing collides or rests.
 *
 * Every collider is seen as a "rounded box" in world space: a core box (centre, rotation, half
 * size) grown by a radius. A box has radius 0, a sphere a zero-size core, a capsule a core that is
 * a segment. The queries then need only the distance to such a shape, a ray test against it
 * (the shape grown by the cast radius is three boxes and twelve edge capsules) and, for a box
 * query, a separating-axis test.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1 }

    public enum CollisionDetectionMode { Discrete = 0 }

    /// <summary>What a ray or sweep struck.</summary>
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    /// <summary>A collision shape on a GameObject, found by the Physics queries while it is enabled and active.</summary>
    public abstract class Collider : Component
    {
        internal static readonly List<Collider> live = new List<Collider>();
        protected Collider() { live.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The world-space core box and radius (see the file header).</summary>
        internal abstract void Core(out Vector3 center, out Quaternion rotation, out Vector3 half, out float radius);

        /// <summary>The world-space box around the collider.</summary>
        public Bounds bounds
        {
            get
            {
                Core(out Vector3 c, out Quaternion q, out Vector3 h, out float r);
                Vector3 ax = q * new Vector3(h.x, 0f, 0f), ay = q * new Vector3(0f, h.y, 0f), az = q * new Vector3(0f, 0f, h.z);
                var e = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x) + r,
                                    Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y) + r,
                                    Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z) + r);
                return new Bounds(c, e * 2f);
            }
        }

        /// <summary>The point of the collider nearest to p; p itself when it is inside.</summary>
        public Vector3 ClosestPoint(Vector3 p)
        {
            float d = Distance(p, out Vector3 n);
            return d <= 0f ? p : p - n * d;
        }

        /// <summary>Signed distance from p to the surface (negative inside), with the outward normal there.</summary>
        internal float Distance(Vector3 p, out Vector3 normal)
        {
            Core(out Vector3 c, out Quaternion q, out Vector3 h, out float r);
            return Physics.BoxDistance(Quaternion.Inverse(q) * (p - c), h, q, out normal) - r;
        }

        /// <summary>The world scale's size along each local axis, never negative.</summary>
        internal Vector3 Scale
        {
            get { Vector3 s = transform.lossyScale; return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); }
        }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        /// <summary>Centred on the transform; the radius grows with the largest axis of the world scale, as Unity's does.</summary>
        internal override void Core(out Vector3 c, out Quaternion q, out Vector3 half, out float r)
        {
            Vector3 s = Scale;
            q = transform.rotation;
            c = transform.position;
            half = Vector3.zero;
            r = radius * Math.Max(s.x, Math.Max(s.y, s.z));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override void Core(out Vector3 c, out Quaternion q, out Vector3 half, out float r)
        {
            q = transform.rotation;
            c = transform.position + q * Vector3.Scale(transform.lossyScale, center);
            Vector3 s = Vector3.Scale(Scale, size) * 0.5f;
            half = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            r = 0f;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>
        /// Runs along the local y axis (Unity's default direction); the height scales with the
        /// world scale's y, the radius with the larger of x and z.
        /// </summary>
        internal override void Core(out Vector3 c, out Quaternion q, out Vector3 half, out float r)
        {
            Vector3 s = Scale;
            q = transform.rotation;
            c = transform.position + q * Vector3.Scale(transform.lossyScale, center);
            r = radius * Math.Max(s.x, s.z);
            half = new Vector3(0f, Math.Max(0f, height * s.y * 0.5f - r), 0f);
        }
    }

    /// <summary>A body moved by its velocity each fixed step (Physics.Integrate).</summary>
    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> live = new List<Rigidbody>();
        public Rigidbody() { live.Add(this); }

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        /// <summary>Nothing sleeps in the stand-in, so there is nothing to wake.</summary>
        public void WakeUp() { }

        internal void Step(float dt)
        {
            if (useGravity) velocity += Physics.gravity * dt;
            velocity /= 1f + drag * dt;
            angularVelocity /= 1f + angularDrag * dt;
            var t = transform;
            t.position += velocity * dt;
            float spin = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
            if (spin > 0f) t.rotation = Quaternion.AngleAxis(spin, angularVelocity) * t.rotation;
        }
    }

    /// <summary>Scene queries against the live colliders, and the rigidbody step.</summary>
    public static class Physics
    {
        const int DefaultRaycastLayers = ~(1 << 2); // all but "Ignore Raycast"
        const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>Called by StandIn.Engine once per fixed step, after the FixedUpdate pass.</summary>
        internal static void Integrate(float dt)
        {
            Rigidbody.live.RemoveAll(b => !b);
            foreach (var b in Rigidbody.live.ToArray())
                if (b && !b.isKinematic && b.gameObject.activeInHierarchy) b.Step(dt);
        }

        // ---- public queries ----

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>The nearest hit along the ray; colliders the ray starts inside are not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Every collider met by a sphere moved along the ray; one the sphere starts in has
        /// distance 0, point zero and the normal against the sweep, as in Unity.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(layerMask, queryTriggerInteraction, c => c.Distance(position, out _) <= radius);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(layerMask, queryTriggerInteraction, c =>
            {
                c.Core(out Vector3 cc, out Quaternion cq, out Vector3 ch, out float r);
                Quaternion qi = Quaternion.Inverse(cq);
                return MinAlong(point0, point1, p => BoxDistance(qi * (p - cc), ch, cq, out _)) <= radius + r;
            });

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction), results);

        /// <summary>Colliders touching the box; a default (all-zero) orientation counts as no rotation.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Quaternion q = Quaternion.Dot(orientation, orientation) < 1e-6f ? Quaternion.identity : Quaternion.Normalize(orientation);
            Quaternion qi = Quaternion.Inverse(q);
            return Overlap(layerMask, queryTriggerInteraction, c =>
            {
                c.Core(out Vector3 cc, out Quaternion cq, out Vector3 ch, out float r);
                if (r == 0f) return BoxesOverlap(center, q, halfExtents, cc, cq, ch);
                // A sphere or capsule: its core is a segment (or point) along one local axis.
                Vector3 a = cq * ch;
                return MinAlong(cc - a, cc + a, p => BoxDistance(qi * (p - center), halfExtents, q, out _)) <= r;
            });
        }

        // ---- shared machinery ----

        /// <summary>Live, enabled, active and in the mask; UseGlobal hits triggers, as Unity's default setting does.</summary>
        static bool Eligible(Collider c, int layerMask, QueryTriggerInteraction qti) =>
            c && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0
            && !(c.isTrigger && qti == QueryTriggerInteraction.Ignore);

        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction qti)
        {
            Collider.live.RemoveAll(c => !c);
            return Collider.live.FindAll(c => Eligible(c, layerMask, qti));
        }

        static Collider[] Overlap(int layerMask, QueryTriggerInteraction qti, Predicate<Collider> touches) =>
            Candidates(layerMask, qti).FindAll(touches).ToArray();

        /// <summary>Copies as many results as fit into the caller's buffer and returns how many.</summary>
        static int Fill<T>(IList<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        /// <summary>
        /// Moves a sphere of the given radius (0 for a ray) from origin along direction, up to
        /// maxDistance, and returns a hit for each collider it meets, nearest first. A collider
        /// the sphere starts in is skipped, or with keepStarting reported at distance 0.
        /// </summary>
        static List<RaycastHit> Sweep(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction qti, bool keepStarting)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude == 0f) return hits;
            foreach (var c in Candidates(layerMask, qti))
            {
                c.Core(out Vector3 cc, out Quaternion q, out Vector3 h, out float r);
                Quaternion qi = Quaternion.Inverse(q);
                Vector3 lo = qi * (origin - cc), ld = qi * d;
                float R = r + radius;
                if (BoxDistance(lo, h, q, out _) - R <= 0f)
                {
                    if (keepStarting) hits.Add(new RaycastHit { point = Vector3.zero, normal = -d, distance = 0f, collider = c });
                    continue;
                }
                if (!CastRoundedBox(lo, ld, h, R, out float t, out Vector3 ln) || t > maxDistance) continue;
                Vector3 center = origin + d * t, n = q * ln;
                hits.Add(new RaycastHit { point = center - n * radius, normal = n, distance = t, collider = c });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        /// <summary>
        /// First hit of a ray from o along unit d (all in the box's frame, o outside the shape)
        /// with the box of half size h grown by R: three boxes, each grown along one axis, and the
        /// twelve edges as capsules of radius R. Returns the distance and the outward normal.
        /// </summary>
        static bool CastRoundedBox(Vector3 o, Vector3 d, Vector3 h, float R, out float best, out Vector3 normal)
        {
            best = float.PositiveInfinity;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector3 g = h;
                g[i] += R;
                if (RayBox(o, d, g, out float t, out Vector3 n) && t < best) { best = t; normal = n; }
                if (R == 0f) return best < float.PositiveInfinity;
            }
            for (int i = 0; i < 3; i++)
                for (int corner = 0; corner < 4; corner++)
                {
                    Vector3 a = h;
                    if ((corner & 1) != 0) a[(i + 1) % 3] = -a[(i + 1) % 3];
                    if ((corner & 2) != 0) a[(i + 2) % 3] = -a[(i + 2) % 3];
                    Vector3 b = a;
                    a[i] = -h[i];
                    if (RayCapsule(o, d, a, b, R, out float t) && t < best) best = t;
                }
            if (best == float.PositiveInfinity) return false;
            BoxDistance(o + d * best, h, Quaternion.identity, out normal);
            return true;
        }

        /// <summary>Slab test of a ray from outside against the box of half size g about the origin.</summary>
        static bool RayBox(Vector3 o, Vector3 d, Vector3 g, out float t, out Vector3 normal)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            t = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (Math.Abs(o[i]) > g[i]) return false; continue; }
                float t1 = (-g[i] - o[i]) / d[i], t2 = (g[i] - o[i]) / d[i];
                if (Math.Min(t1, t2) > near) { near = Math.Min(t1, t2); axis = i; }
                far = Math.Min(far, Math.Max(t1, t2));
            }
            if (axis < 0 || near > far || near < 0f) return false;
            t = near;
            normal[axis] = d[axis] > 0f ? -1f : 1f;
            return true;
        }

        /// <summary>First hit of a ray from outside with the capsule around segment a-b.</summary>
        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float R, out float t)
        {
            t = float.PositiveInfinity;
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = ab / len, ao = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), op = ao - u * Vector3.Dot(ao, u);
                float A = dp.sqrMagnitude, B = Vector3.Dot(op, dp), C = op.sqrMagnitude - R * R, disc = B * B - A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    float tc = (-B - (float)Math.Sqrt(disc)) / A, along = Vector3.Dot(ao + d * tc, u);
                    if (tc >= 0f && along >= 0f && along <= len) t = tc;
                }
            }
            if (RaySphere(o, d, a, R, out float ts) && ts < t) t = ts;
            if (RaySphere(o, d, b, R, out ts) && ts < t) t = ts;
            return t < float.PositiveInfinity;
        }

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float R, out float t)
        {
            Vector3 oc = o - c;
            float B = Vector3.Dot(oc, d), disc = B * B - (oc.sqrMagnitude - R * R);
            t = disc < 0f ? -1f : -B - (float)Math.Sqrt(disc);
            return t >= 0f;
        }

        /// <summary>
        /// Signed distance from the point p (in the box's frame) to the box of half size h, with
        /// the outward direction from the box to p rotated into the world by q.
        /// </summary>
        internal static float BoxDistance(Vector3 p, Vector3 h, Quaternion q, out Vector3 normal)
        {
            var e = new Vector3(Math.Abs(p.x) - h.x, Math.Abs(p.y) - h.y, Math.Abs(p.z) - h.z);
            var outside = new Vector3(Math.Max(e.x, 0f), Math.Max(e.y, 0f), Math.Max(e.z, 0f));
            float m = outside.magnitude, inside = Math.Min(Math.Max(e.x, Math.Max(e.y, e.z)), 0f);
            Vector3 n;
            if (m > 0f) n = new Vector3(Mathf.Sign(p.x) * outside.x, Mathf.Sign(p.y) * outside.y, Mathf.Sign(p.z) * outside.z) / m;
            else
            {
                int axis = e.x >= e.y && e.x >= e.z ? 0 : e.y >= e.z ? 1 : 2;
                n = Vector3.zero;
                n[axis] = Mathf.Sign(p[axis]);
            }
            normal = q * n;
            return m + inside;
        }

        /// <summary>Separating-axis test of two oriented boxes.</summary>
        static bool BoxesOverlap(Vector3 ca, Quaternion qa, Vector3 ha, Vector3 cb, Quaternion qb, Vector3 hb)
        {
            Vector3[] A = { qa * Vector3.right, qa * Vector3.up, qa * Vector3.forward };
            Vector3[] B = { qb * Vector3.right, qb * Vector3.up, qb * Vector3.forward };
            var axes = new List<Vector3>(A);
            axes.AddRange(B);
            foreach (var a in A) foreach (var b in B) axes.Add(Vector3.Cross(a, b));
            Vector3 between = cb - ca;
            foreach (var L in axes)
            {
                if (L.sqrMagnitude < 1e-10f) continue;
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++) { ra += ha[i] * Math.Abs(Vector3.Dot(A[i], L)); rb += hb[i] * Math.Abs(Vector3.Dot(B[i], L)); }
                if (Math.Abs(Vector3.Dot(between, L)) > ra + rb) return false;
            }
            return true;
        }

        /// <summary>The least value of f on the segment a-b; f is a distance to a convex shape, so convex along it.</summary>
        static float MinAlong(Vector3 a, Vector3 b, Func<Vector3, float> f)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (f(Vector3.LerpUnclamped(a, b, m1)) < f(Vector3.LerpUnclamped(a, b, m2))) hi = m2; else lo = m1;
            }
            return Math.Min(f(Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f)), Math.Min(f(a), f(b)));
        }
    }
}
