// Stand-in for the Unity engine's physics queries: rays, line casts and capsule checks against the
// enabled BoxColliders (oriented boxes) of active objects; Collider, BoxCollider, CharacterController.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // World centre, rotation and half sizes.
        internal void Box(out Vector3 c, out Quaternion r, out Vector3 half)
        {
            var t = transform;
            c = t.TransformPoint(center);
            r = t.rotation;
            var s = Vector3.Scale(size, t.lossyScale);
            half = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)) * 0.5f;
        }
    }

    // An upright capsule that walks; physics queries never hit it.
    public class CharacterController : Collider
    {
        /// <summary>
        /// Layers 0, 8 and 11 are fixed here, Default, Room and Colliders by LayerMask.NameToLayer.
        /// Unity uses the layer collision matrix for the controller's own layer.
        /// </summary>
        const int WalkMask = 1 | (1 << 8) | (1 << 11);

        /// <summary>
        /// These defaults differ from a newly added Unity CharacterController, which has radius
        /// 0.5, height 2 and a zero center.
        /// </summary>
        public float radius { get; set; } = 0.4f;
        public float height { get; set; } = 2.4f;
        public Vector3 center { get; set; } = new Vector3(0f, 1.2f, 0f);
        public float stepOffset { get; set; } = 0.3f;
        public bool isGrounded { get; internal set; }

        // Sideways: no move if the capsule (lifted by stepOffset) would overlap something at the new spot.
        // Down: feet snap onto a floor found by a ray from 0.5 m above them.
        public void Move(Vector3 motion)
        {
            if (!enabled) return;
            var t = transform;
            // The sideways part is taken whole or not at all, with no sliding along what is hit,
            // and no CollisionFlags are returned. Unity's Move slides along surfaces and returns
            // CollisionFlags.
            var flat = new Vector3(motion.x, 0f, motion.z);
            if (flat.sqrMagnitude > 0f)
            {
                var p = t.position + flat;
                var mid = p + t.rotation * center;
                float half = Mathf.Max(0f, height * 0.5f - radius);
                var bottom = mid + Vector3.up * (Mathf.Min(stepOffset, 2f * half) - half);
                var top = mid + Vector3.up * half;
                if (!Physics.CheckCapsule(bottom, top, radius, WalkMask, QueryTriggerInteraction.Ignore)) t.position = p;
            }
            if (motion.y > 0f)
            {
                t.position += Vector3.up * motion.y;
                isGrounded = false;
                return;
            }
            var feet = t.position + t.rotation * center - Vector3.up * (height * 0.5f);
            if (Physics.Raycast(feet + Vector3.up * 0.5f, Vector3.down, out var hit, 0.5f + Mathf.Max(-motion.y, 0.45f),
                    WalkMask, QueryTriggerInteraction.Ignore))
            {
                t.position += Vector3.up * (hit.point.y - feet.y);
                isGrounded = true;
            }
            else
            {
                t.position += Vector3.up * motion.y;
                isGrounded = false;
            }
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        internal static readonly List<BoxCollider> Boxes = new List<BoxCollider>();

        // Queries read transforms as they are, so there is nothing to sync.
        public static void SyncTransforms()
        {
        }

        // The nearest hit; a box the ray starts inside is not hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            // The query argument is ignored. Unity uses it to include or skip trigger colliders.
            hitInfo = default(RaycastHit);
            float len = direction.magnitude;
            if (len < 1e-6f) return false;
            var dir = direction / len;
            bool any = false;
            float best = maxDistance;
            foreach (var b in Candidates(layerMask))
            {
                b.Box(out var c, out var r, out var h);
                var inv = Quaternion.Inverse(r);
                if (!Slab(inv * (origin - c), inv * dir, h, out float dist, out var n) || dist > best) continue;
                best = dist;
                any = true;
                hitInfo = new RaycastHit { point = origin + dir * dist, normal = r * n, distance = dist, collider = b };
            }
            return any;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) => Linecast(start, end, out _, layerMask, query);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            var d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, query);
        }

        // True when some box is within radius of the segment start..end.
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            var mid = (start + end) * 0.5f;
            float reach = (end - start).magnitude * 0.5f + radius;
            foreach (var b in Candidates(layerMask))
            {
                b.Box(out var c, out var r, out var h);
                if ((mid - c).magnitude > h.magnitude + reach) continue;
                var inv = Quaternion.Inverse(r);
                if (SegmentDistance(inv * (start - c), inv * (end - c), h) <= radius) return true;
            }
            return false;
        }

        static IEnumerable<BoxCollider> Candidates(int mask)
        {
            foreach (var b in Boxes)
            {
                var go = b.attachedTo;
                if (b.objectDestroyed || !b.enabled || go is null || (mask & (1 << go.layer)) == 0) continue;
                if (go.activeInHierarchy) yield return b;
            }
        }

        // Ray (o, unit d) against the box -h..h: entry distance and face normal.
        static bool Slab(Vector3 o, Vector3 d, Vector3 h, out float near, out Vector3 normal)
        {
            near = float.NegativeInfinity;
            normal = Vector3.zero;
            float far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i], sign = -1f;
                if (t1 > t2)
                {
                    float s = t1; t1 = t2; t2 = s;
                    sign = 1f;
                }
                if (t1 > near)
                {
                    near = t1;
                    normal = Vector3.zero;
                    normal[i] = sign;
                }
                if (t2 < far) far = t2;
                if (near > far) return false;
            }
            return near >= 0f;
        }

        // Distance from segment a..b to the box -h..h; the distance is convex along the segment.
        static float SegmentDistance(Vector3 a, Vector3 b, Vector3 h)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (PointDistance(a + (b - a) * m1, h) <= PointDistance(a + (b - a) * m2, h)) hi = m2;
                else lo = m1;
            }
            return PointDistance(a + (b - a) * ((lo + hi) * 0.5f), h);
        }

        static float PointDistance(Vector3 p, Vector3 h)
        {
            float dx = Math.Max(Math.Abs(p.x) - h.x, 0f), dy = Math.Max(Math.Abs(p.y) - h.y, 0f), dz = Math.Max(Math.Abs(p.z) - h.z, 0f);
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
