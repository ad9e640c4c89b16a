// Stand-in for the Unity engine's physics, kept plain: every collider is a box in world space; rays
// and sphere casts test those boxes; each physics step moves non-kinematic bodies by their velocity
// (no gravity), stops a body's move along x or z that would bring its solid collider into a new
// overlap with a solid collider that has no body (the level; vertical motion is not stopped), and
// sends OnTriggerEnter when a trigger starts to overlap.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags]
    public enum RigidbodyConstraints { None = 0 }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity;
        public bool isKinematic;
        public bool useGravity = true;
        public RigidbodyConstraints constraints;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        protected virtual Vector3 LocalCenter => Vector3.zero;
        protected virtual Vector3 LocalSize => Vector3.one;

        /// <summary>The box around the collider's local box, in world space.</summary>
        public Bounds bounds
        {
            get
            {
                // A sphere or capsule is treated as the axis-aligned box around its local box, so
                // every query and overlap here sees boxes; Unity tests the true sphere and capsule
                // shapes.
                Vector3 c = LocalCenter, h = LocalSize * 0.5f;
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -h.x : h.x,
                        (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
                return b;
            }
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        protected override Vector3 LocalCenter => center;
        protected override Vector3 LocalSize => size;
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        protected override Vector3 LocalCenter => center;
        protected override Vector3 LocalSize
        {
            get
            {
                var s = new Vector3(radius * 2f, radius * 2f, radius * 2f);
                s[direction] = Mathf.Max(height, radius * 2f);
                return s;
            }
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        protected override Vector3 LocalCenter => center;
        protected override Vector3 LocalSize => Vector3.one * radius * 2f;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        private static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        private static readonly HashSet<(int, int)> touching = new HashSet<(int, int)>();

        private static (int, int) Pair(Collider a, Collider b) =>
            a.id < b.id ? (a.id, b.id) : (b.id, a.id);

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) ignored.Add(Pair(a, b));
            else ignored.Remove(Pair(a, b));
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains(Pair(a, b));

        /// <summary>
        /// Does nothing here, since each query reads collider transforms when it runs; in Unity it
        /// pushes pending Transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0
                && (!c.isTrigger || q != QueryTriggerInteraction.Ignore));

        // Slab test of a ray against a box; the entry distance, or 0 from inside.
        private static bool Hit(Bounds b, Vector3 o, Vector3 d, float max, out float dist)
        {
            // A ray that starts inside a box hits it at distance 0 here, whereas Unity's Raycast
            // reports no collider that contains the origin.
            float tmin = 0f, tmax = max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < b.min[i] || o[i] > b.max[i]) { dist = 0f; return false; }
                    continue;
                }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                tmin = Math.Max(tmin, t1);
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) { dist = 0f; return false; }
            }
            dist = tmin;
            return true;
        }

        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float max, int mask,
            QueryTriggerInteraction q)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(mask, q))
            {
                Bounds b = c.bounds;
                b.extents += Vector3.one * radius;
                if (Hit(b, origin, d, max, out float dist))
                    hits.Add(new RaycastHit { collider = c, distance = dist, point = origin + d * dist });
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0f, direction, maxDistance, layerMask, q).ToArray();

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, q);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, q);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, radius, direction, maxDistance, layerMask, q);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, radius, direction, maxDistance, layerMask, q).ToArray();

        /// <summary>One physics step: bodies move by their velocity, then new trigger overlaps are sent.</summary>
        internal static void Step(float dt)
        {
            Collider[] all = Object.FindObjectsOfType<Collider>().Where(c => c.enabled).ToArray();
            Collider[] level = all.Where(c => !c.isTrigger && !c.attachedRigidbody).ToArray();
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
            {
                if (rb.isKinematic) continue;
                Collider[] own = all.Where(c => !c.isTrigger && c.attachedRigidbody == rb).ToArray();
                // Along x and along z, each on its own, a move into a new overlap with the level stops.
                for (int axis = 0; axis < 3; axis += 2)
                {
                    var move = Vector3.zero;
                    move[axis] = rb.velocity[axis] * dt;
                    if (own.Any(c => Blocked(c.bounds, move, level)))
                    {
                        Vector3 v = rb.velocity;
                        v[axis] = 0f;
                        rb.velocity = v;
                    }
                    else rb.transform.position += move;
                }
                rb.transform.position += Vector3.up * rb.velocity.y * dt;
            }

            var now = new HashSet<(int, int)>();
            var enter = new List<(Collider, Collider)>();
            for (int i = 0; i < all.Length; i++)
            {
                for (int j = i + 1; j < all.Length; j++)
                {
                    Collider a = all[i], b = all[j];
                    // Only one of the pair needs to be a trigger here; Unity also needs a
                    // Rigidbody on at least one of the two before it sends trigger events.
                    if (!a.isTrigger && !b.isTrigger) continue;
                    if (a.transform.root == b.transform.root && a.attachedRigidbody == b.attachedRigidbody) continue;
                    if (ignored.Contains(Pair(a, b)) || !a.bounds.Intersects(b.bounds)) continue;
                    now.Add(Pair(a, b));
                    if (!touching.Contains(Pair(a, b))) enter.Add((a, b));
                }
            }
            touching.Clear();
            touching.UnionWith(now);
            foreach (var (a, b) in enter)
            {
                SendTrigger(a, b);
                SendTrigger(b, a);
            }
        }

        private static bool Blocked(Bounds from, Vector3 move, Collider[] level)
        {
            Bounds to = from;
            to.center += move;
            return level.Any(c => to.Intersects(c.bounds) && !from.Intersects(c.bounds));
        }

        private static void SendTrigger(Collider self, Collider other)
        {
            if (!self || !other) return;
            // The message goes to the collider's object and, through its body, to the body's object.
            var receivers = new List<GameObject> { self.gameObject };
            Rigidbody body = self.attachedRigidbody;
            if (body && body.gameObject != self.gameObject) receivers.Add(body.gameObject);
            foreach (GameObject go in receivers)
                foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
                    if (mb.isActiveAndEnabled) Host.Send(mb, "OnTriggerEnter", other);
        }
    }
}
