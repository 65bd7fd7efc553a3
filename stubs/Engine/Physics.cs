// Stand-in for UnityEngine's physics: colliders (box, sphere, capsule, mesh, character controller)
// answer Raycast, Linecast and BoxCast through their world bounds, with layer masks and triggers
// (included unless the query ignores them). Rigidbody is a plain holder. LayerMask has a fixed table
// of the layer names the plug-in uses, with Room = 8.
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

    public struct LayerMask
    {
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            ["Default"] = 0,
            ["Player"] = 3,
            ["Props"] = 6,
            ["Room"] = 8,
            ["InteractableObject"] = 9,
            ["MapRadar"] = 14,
            ["Enemies"] = 19,
            ["ScanNode"] = 22,
            ["Railing"] = 28
        };

        /// <summary>
        /// Only the names in the table above resolve; any other name gives -1 here, whereas Unity
        /// looks it up in the project's own layer list.
        /// </summary>
        public static int NameToLayer(string layerName) =>
            layerName != null && Layers.TryGetValue(layerName, out int layer) ? layer : -1;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }

            return mask;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        /// <summary>
        /// In this stub this is always the collider's transform; Unity gives the attached
        /// Rigidbody's transform when there is one.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        /// <summary>World-space axis-aligned bounds.</summary>
        public Bounds bounds => LocalBoxToWorld(LocalCenter, LocalSize);

        protected abstract Vector3 LocalCenter { get; }
        protected abstract Vector3 LocalSize { get; }

        private Bounds LocalBoxToWorld(Vector3 center, Vector3 size)
        {
            Vector3 e = size * 0.5f;
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 max = -min;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                Vector3 world = transform.TransformPoint(corner);
                min = Vector3.Min(min, world);
                max = Vector3.Max(max, world);
            }

            return Bounds.FromMinMax(min, max);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
        protected override Vector3 LocalCenter => center;
        protected override Vector3 LocalSize => size;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        protected override Vector3 LocalCenter => center;
        protected override Vector3 LocalSize => Vector3.one * (radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        public int direction = 1;
        protected override Vector3 LocalCenter => center;

        protected override Vector3 LocalSize
        {
            get
            {
                Vector3 s = Vector3.one * (radius * 2f);
                s[direction] = Mathf.Max(height, radius * 2f);
                return s;
            }
        }
    }

    public class MeshCollider : Collider
    {
        /// <summary>
        /// The bounds are always a unit cube at the object's origin in this stub, whatever the
        /// mesh; in Unity they follow the mesh.
        /// </summary>
        protected override Vector3 LocalCenter => Vector3.zero;
        protected override Vector3 LocalSize => Vector3.one;
    }

    public class CharacterController : CapsuleCollider
    {
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezeAll = 126
    }

    /// <summary>
    /// This is a plain holder: velocity, gravity and constraints are stored, but nothing moves the
    /// body, unlike Unity's simulation.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public bool detectCollisions = true;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public RigidbodyConstraints constraints;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Cast(ray.origin, ray.direction, Vector3.zero, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal, out hitInfo);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 delta = end - start;
            return Cast(start, delta.normalized, Vector3.zero, delta.magnitude, layerMask, queryTriggerInteraction, out _);
        }

        /// <summary>
        /// The orientation is ignored and the box sweeps axis-aligned, whereas Unity rotates the
        /// box by it.
        /// </summary>
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo,
            Quaternion orientation, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(center, direction.normalized, halfExtents, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        /// <summary>
        /// Sweeps a box (zero for a ray) along the direction against every enabled collider's world
        /// bounds, grown by the box's half extents. Colliders the cast starts inside are not hit.
        /// </summary>
        private static bool Cast(Vector3 origin, Vector3 direction, Vector3 halfExtents, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers, out RaycastHit hitInfo)
        {
            hitInfo = default;
            float best = float.MaxValue;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0 ||
                    (collider.isTrigger && triggers == QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                // Each collider is tested by its world axis-aligned bounds rather than its shape,
                // as Unity does, so a sphere or a rotated box is hit at the faces of its bounding
                // box.
                Bounds b = collider.bounds;
                Bounds grown = Bounds.FromMinMax(b.min - halfExtents, b.max + halfExtents);
                if (!Intersect(origin, direction, grown, out float distance, out Vector3 normal) ||
                    distance > maxDistance || distance >= best)
                {
                    continue;
                }

                best = distance;
                Vector3 at = origin + direction * distance;
                hitInfo = new RaycastHit
                {
                    collider = collider,
                    distance = distance,
                    normal = normal,
                    point = Vector3.Min(Vector3.Max(at, b.min), b.max)
                };
            }

            return hitInfo.collider != null;
        }

        private static bool Intersect(Vector3 origin, Vector3 direction, Bounds box, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            float tMin = float.MinValue;
            float tMax = float.MaxValue;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(direction[i]) < 1e-8f)
                {
                    if (origin[i] < box.min[i] || origin[i] > box.max[i])
                    {
                        return false;
                    }

                    continue;
                }

                float t1 = (box.min[i] - origin[i]) / direction[i];
                float t2 = (box.max[i] - origin[i]) / direction[i];
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                }

                if (t1 > tMin)
                {
                    tMin = t1;
                    axis = i;
                }

                tMax = Math.Min(tMax, t2);
                if (tMin > tMax)
                {
                    return false;
                }
            }

            if (axis < 0 || tMin < 0f)
            {
                return false;
            }

            distance = tMin;
            normal[axis] = direction[axis] > 0f ? -1f : 1f;
            return true;
        }
    }
}
