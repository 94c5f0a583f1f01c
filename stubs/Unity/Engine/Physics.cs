// Stand-in for the Unity engine: colliders and Physics queries, tested simply against the live colliders (sphere, box, capsule).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public enum ForceMode
    {
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5,
    }

    public class PhysicMaterial : Object
    {
        public PhysicMaterial()
        {
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;

        public Collider collider => m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_All = new List<Collider>();

        private bool m_Enabled = true;

        public Collider()
        {
            lock (s_All)
            {
                s_All.Add(this);
            }
        }

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }

        /// <summary>World-space box around the collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>The point on or in the collider nearest to <paramref name="position"/>; a point inside is returned unchanged.</summary>
        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            Bounds b = bounds;
            return b.ClosestPoint(position);
        }

        /// <summary>Casts a sphere of <paramref name="radius"/> (0 for a ray) along a unit direction; entry distance and surface normal.</summary>
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float radius, out float t, out Vector3 normal)
        {
            // Any collider type that does not override Cast is swept here as its world box grown
            // by the cast radius, and for the base class that box has zero size at the transform's
            // position; Unity sweeps against the collider's real shape.
            Bounds b = bounds;
            b.Expand(radius * 2f);
            return Shapes.RayAabb(origin, dir, b.min, b.max, out t, out normal);
        }

        internal bool IsLive => !m_Destroyed && m_Enabled && (object)m_GameObject != null && m_GameObject.activeInHierarchy;

        internal float MaxScale
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius => radius * MaxScale;

        public override Bounds bounds
        {
            get
            {
                float r = WorldRadius;
                return new Bounds(WorldCenter, new Vector3(r, r, r) * 2f);
            }
        }

        public override Vector3 ClosestPoint(Vector3 position) => Shapes.ClosestOnSphere(WorldCenter, WorldRadius, position);

        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, out float t, out Vector3 normal)
            => Shapes.RaySphere(origin, dir, WorldCenter, WorldRadius + radius, out t, out normal);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : (direction == 2 ? Vector3.forward : Vector3.up);
            float axisScale = Math.Abs(s[direction]);
            float side = Math.Max(Math.Abs(s[(direction + 1) % 3]), Math.Abs(s[(direction + 2) % 3]));
            r = radius * side;
            float half = Math.Max(0f, height * axisScale * 0.5f - r);
            Vector3 c = transform.TransformPoint(center);
            Vector3 worldAxis = transform.rotation * axis;
            a = c - worldAxis * half;
            b = c + worldAxis * half;
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b, out float r);
                var bb = new Bounds();
                bb.SetMinMax(Vector3.Min(a, b) - new Vector3(r, r, r), Vector3.Max(a, b) + new Vector3(r, r, r));
                return bb;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Shapes.ClosestOnSphere(Shapes.ClosestOnSegment(a, b, position), r, position);
        }

        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, out float t, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Shapes.RayCapsule(origin, dir, a, b, r + radius, out t, out normal);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal Vector3 WorldHalf
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f;
            }
        }

        public override Bounds bounds
        {
            get
            {
                Vector3 h = WorldHalf;
                Quaternion q = transform.rotation;
                Vector3 ax = q * new Vector3(h.x, 0f, 0f), ay = q * new Vector3(0f, h.y, 0f), az = q * new Vector3(0f, 0f, h.z);
                Vector3 e = new Vector3(
                    Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                    Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                    Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                return new Bounds(transform.TransformPoint(center), e * 2f);
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Quaternion q = transform.rotation;
            Vector3 c = transform.TransformPoint(center);
            Vector3 h = WorldHalf;
            Vector3 local = Quaternion.Inverse(q) * (position - c);
            local = Vector3.Min(Vector3.Max(local, -h), h);
            return c + q * local;
        }

        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, out float t, out Vector3 normal)
        {
            // The swept sphere is treated as a box grown by the radius: a simple bound.
            Quaternion q = transform.rotation;
            // Unlike Unity, whose sweep treats the grown box with rounded edges and corners, this
            // test can report a hit when the sphere passes close by an edge or corner without
            // touching it, and the normal returned is always a face normal of the box.
            Quaternion inv = Quaternion.Inverse(q);
            Vector3 c = transform.TransformPoint(center);
            Vector3 h = WorldHalf + new Vector3(radius, radius, radius);
            bool hit = Shapes.RayAabb(inv * (origin - c), inv * dir, -h, h, out t, out Vector3 n);
            normal = q * n;
            return hit;
        }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }

        /// <summary>Changes the kept velocity as the force would over one physics step; the stand-in does not integrate motion.</summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic)
            {
                return;
            }
            // In Unity the change made by AddForce shows in linearVelocity only after the next
            // physics step, where gravity and drag also act; in this stub the velocity changes at
            // once, and no gravity or drag is ever applied.
            switch (mode)
            {
                case ForceMode.Impulse:
                    linearVelocity += force / mass;
                    break;
                case ForceMode.VelocityChange:
                    linearVelocity += force;
                    break;
                case ForceMode.Acceleration:
                    linearVelocity += force * Time.fixedDeltaTime;
                    break;
                default:
                    linearVelocity += force / mass * Time.fixedDeltaTime;
                    break;
            }
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction qti)
        {
            bool triggers = qti == QueryTriggerInteraction.Collide || (qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var list = new List<Collider>();
            // Each query reads the colliders' current transforms, so a moved collider is hit at
            // once; Unity, with its default of not syncing transforms automatically, sees a
            // transform change only after the next simulation step or a SyncTransforms call.
            lock (Collider.s_All)
            {
                Collider.s_All.RemoveAll(c => c.m_Destroyed);
                foreach (Collider c in Collider.s_All)
                {
                    if (c.IsLive && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger))
                    {
                        list.Add(c);
                    }
                }
            }
            return list;
        }

        /// <summary>All hits along the sweep, nearest first; colliders already overlapping the start are given distance 0.</summary>
        private static List<RaycastHit> Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction qti, bool includeStartOverlaps)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-8f)
            {
                return hits;
            }
            Vector3 dir = direction / len;
            foreach (Collider c in Candidates(layerMask, qti))
            {
                if (radius > 0f || includeStartOverlaps)
                {
                    Vector3 near = c.ClosestPoint(origin);
                    if ((near - origin).sqrMagnitude <= radius * radius)
                    {
                        if (includeStartOverlaps)
                        {
                            hits.Add(new RaycastHit { m_Collider = c, m_Distance = 0f, m_Point = Vector3.zero, m_Normal = -dir });
                        }
                        continue;
                    }
                }
                if (!c.Cast(origin, dir, radius, out float t, out Vector3 n) || t < 0f || t > maxDistance)
                {
                    continue;
                }
                Vector3 centre = origin + dir * t;
                hits.Add(new RaycastHit { m_Collider = c, m_Distance = t, m_Point = radius > 0f ? c.ClosestPoint(centre) : centre, m_Normal = n });
            }
            // Sorting makes SphereCastNonAlloc fill its array nearest first in this stub; Unity
            // gives such multi-hit results in no set order.
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
            => Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
            => Raycast(origin, direction, out _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Fill(Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++)
            {
                results[i] = hits[i];
            }
            return n;
        }

        private static List<Collider> Overlap(Vector3 position, float radius, int layerMask, QueryTriggerInteraction qti)
        {
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, qti))
            {
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                {
                    found.Add(c);
                }
            }
            return found;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(position, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = Overlap(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++)
            {
                results[i] = found[i];
            }
            return n;
        }
    }

    /// <summary>Ray and point tests for the simple shapes (stand-in helpers).</summary>
    internal static class Shapes
    {
        internal static Vector3 ClosestOnSphere(Vector3 c, float r, Vector3 p)
        {
            Vector3 d = p - c;
            float m = d.magnitude;
            return m <= r ? p : c + d / m * r;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            if (l < 1e-12f)
            {
                return a;
            }
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        /// <summary>Entry distance of a ray (unit direction) into a sphere; false when missed or when the origin is inside.</summary>
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d);
            float cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f)
            {
                return false;
            }
            if (b > 0f)
            {
                return false;
            }
            float disc = b * b - cc;
            if (disc < 0f)
            {
                return false;
            }
            t = -b - (float)Math.Sqrt(disc);
            n = (o + d * t - c).normalized;
            return true;
        }

        internal static bool RayAabb(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    s = 1f;
                }
                if (t1 > tmin)
                {
                    tmin = t1;
                    axis = i;
                    sign = s;
                }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax)
                {
                    return false;
                }
            }
            if (axis < 0 || tmin < 0f)
            {
                // Inside the box (or no usable entry face): a ray from inside does not hit.
                return false;
            }
            t = tmin;
            Vector3 normal = Vector3.zero;
            normal[axis] = sign;
            n = normal;
            return true;
        }

        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            if ((ClosestOnSegment(a, b, o) - o).sqrMagnitude <= r * r)
            {
                return false;
            }
            float best = float.PositiveInfinity;
            Vector3 bestN = Vector3.zero;
            Vector3 ab = b - a;
            float abLen = ab.magnitude;
            if (abLen > 1e-6f)
            {
                // The cylinder part: solve in the plane at right angles to the axis.
                Vector3 axis = ab / abLen;
                Vector3 ao = o - a;
                Vector3 dp = d - axis * Vector3.Dot(d, axis);
                Vector3 op = ao - axis * Vector3.Dot(ao, axis);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    if (tc >= 0f)
                    {
                        float s = Vector3.Dot(ao + d * tc, axis);
                        if (s >= 0f && s <= abLen)
                        {
                            best = tc;
                            Vector3 p = o + d * tc;
                            bestN = (p - (a + axis * s)).normalized;
                        }
                    }
                }
            }
            if (RaySphere(o, d, a, r, out float ta, out Vector3 na) && ta < best)
            {
                best = ta;
                bestN = na;
            }
            if (RaySphere(o, d, b, r, out float tb, out Vector3 nb) && tb < best)
            {
                best = tb;
                bestN = nb;
            }
            if (float.IsPositiveInfinity(best))
            {
                return false;
            }
            t = best;
            n = bestN;
            return true;
        }
    }
}
