// Stand-in for Unity's physics (the engine cannot be had here): colliders are treated as boxes
// in their transform's space, and the queries test those boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table, whereas Unity reads them from the project's
        /// layer settings; a name not in it gives -1 from NameToLayer and adds no bit in GetMask.
        /// </summary>
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
            "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke"
        };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) =>
            names.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public bool isReadable = true;
        public Bounds bounds
        {
            get
            {
                if (vertices.Length == 0) return new Bounds();
                var b = new Bounds(vertices[0], Vector3.zero);
                foreach (var v in vertices) b.Encapsulate(v);
                return b;
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        // The collider's box in its own transform's space.
        internal virtual Bounds Local => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds
        {
            get
            {
                var local = Local;
                var b = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (var corner = 0; corner < 8; corner++)
                    b.Encapsulate(transform.TransformPoint(new Vector3(
                        (corner & 1) == 0 ? local.min.x : local.max.x,
                        (corner & 2) == 0 ? local.min.y : local.max.y,
                        (corner & 4) == 0 ? local.min.z : local.max.z)));
                return b;
            }
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            var local = Local;
            var q = transform.InverseTransformPoint(p);
            var inside = new Vector3(Mathf.Clamp(q.x, local.min.x, local.max.x),
                Mathf.Clamp(q.y, local.min.y, local.max.y), Mathf.Clamp(q.z, local.min.z, local.max.z));
            return transform.TransformPoint(inside);
        }

        // Distance along the ray to the box grown by pad (in world units along each box axis),
        // or -1 when it is missed; 0 when the ray starts inside.
        internal float Cast(Vector3 origin, Vector3 direction, float maxDistance, Vector3 pad)
        {
            var local = Local;
            var s = transform.lossyScale;
            var o = transform.InverseTransformPoint(origin);
            var d = transform.InverseTransformVector(direction);
            float near = 0f, far = maxDistance;
            for (var i = 0; i < 3; i++)
            {
                var grow = Mathf.Abs(pad[i] / (Mathf.Abs(s[i]) > 1e-6f ? s[i] : 1f));
                var lo = local.min[i] - grow;
                var hi = local.max[i] + grow;
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo || o[i] > hi) return -1f;
                    continue;
                }
                var t1 = (lo - o[i]) / d[i];
                var t2 = (hi - o[i]) / d[i];
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
                if (near > far) return -1f;
            }
            return near;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds Local => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds Local => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        internal override Bounds Local => new Bounds(center, new Vector3(radius * 2f, height, radius * 2f));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override Bounds Local => sharedMesh != null ? sharedMesh.bounds : new Bounds();
    }

    public static class Physics
    {
        /// <summary>
        /// UseGlobal is let through like Collide here, while Unity decides it by
        /// Physics.queriesHitTriggers, which is true by default; only Ignore drops triggers.
        /// </summary>
        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c =>
                c.enabled && (mask & 1 << c.gameObject.layer) != 0 &&
                !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        private static int Fill<T>(IEnumerable<T> found, T[] results)
        {
            var n = 0;
            foreach (var item in found)
            {
                if (n == results.Length) break;
                results[n++] = item;
            }
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = ~0,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Fill(Candidates(layerMask, triggers).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius), results);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = ~0,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, triggers);

        /// <summary>
        /// A ray whose origin lies inside a collider's box is reported here as a hit at distance 0,
        /// whereas Unity's raycasts do not detect colliders that contain the ray's origin.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = ~0, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, direction.normalized, Vector3.zero, Quaternion.identity, results, maxDistance, layerMask, triggers);

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results,
            Quaternion orientation, float maxDistance = Mathf.Infinity, int layerMask = ~0,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Sweep(center, direction.normalized, halfExtents, orientation, results, maxDistance, layerMask, triggers);

        // A swept box is cast as a ray against each collider grown by the box's reach along
        // the collider's axes.
        private static int Sweep(Vector3 origin, Vector3 direction, Vector3 half, Quaternion orientation, RaycastHit[] results,
            float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, triggers))
            {
                var pad = Vector3.zero;
                for (var i = 0; i < 3; i++)
                {
                    var axis = c.transform.rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
                    pad[i] = Mathf.Abs(Vector3.Dot(orientation * new Vector3(half.x, 0f, 0f), axis)) +
                             Mathf.Abs(Vector3.Dot(orientation * new Vector3(0f, half.y, 0f), axis)) +
                             Mathf.Abs(Vector3.Dot(orientation * new Vector3(0f, 0f, half.z), axis));
                }
                var distance = c.Cast(origin, direction, maxDistance, pad);
                if (distance < 0f) continue;
                // For a box sweep the point is the collider box's nearest point to the swept box's
                // centre, which need not be where Unity would report the contact.
                var at = origin + direction * distance;
                hits.Add(new RaycastHit { collider = c, distance = distance, point = c.ClosestPoint(at) });
            }
            return Fill(hits, results);
        }
    }
}
