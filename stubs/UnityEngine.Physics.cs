// Stand-in for the Unity engine's physics queries (Physics.RaycastNonAlloc, colliders, Rigidbody): rays
// against the axis-aligned boxes of the scene's colliders. Not the engine.
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public abstract class Collider : Behaviour
    {
        public bool isTrigger { get; set; }

        /// <summary>The world box that rays hit.</summary>
        public abstract Bounds bounds { get; }

        /// <summary>The Rigidbody on this object or its nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t; t = t.parent)
                {
                    Rigidbody body = t.GetComponent<Rigidbody>();
                    if (body)
                        return body;
                }
                return null;
            }
        }
    }

    /// <summary>A box at the transform's position, offset by center; rotation and scale are not applied.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    /// <summary>Rays hit the box around its capsule.</summary>
    public sealed class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;

        public override Bounds bounds =>
            new Bounds(transform.position + center, new Vector3(2f * radius, Mathf.Max(height, 2f * radius), 2f * radius));
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public static class Physics
    {
        /// <summary>
        /// Fills results with the hits on enabled colliders of the scene whose layer is in layerMask,
        /// triggers left out on Ignore, within maxDistance; returns how many. A ray that starts inside
        /// a box does not hit it.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            direction /= direction.magnitude;
            int count = 0;
            foreach (Collider collider in GameObject.scene.SelectMany(g => g.components.OfType<Collider>()))
            {
                if (count == results.Length)
                    break;
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0
                    || (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                    || !Enter(collider.bounds, origin, direction, out float distance, out Vector3 normal)
                    || distance > maxDistance)
                    continue;
                results[count++] = new RaycastHit
                {
                    collider = collider, point = origin + direction * distance, normal = normal, distance = distance
                };
            }
            return count;
        }

        /// <summary>The slab test: where the ray enters the box from outside, and that face's normal.</summary>
        private static bool Enter(Bounds box, Vector3 origin, Vector3 direction, out float enter, out Vector3 normal)
        {
            enter = 0f;
            normal = Vector3.zero;
            float exit = float.PositiveInfinity;
            Vector3 min = box.min, max = box.max;
            for (int axis = 0; axis < 3; axis++)
            {
                float start = origin[axis], step = direction[axis];
                if (step == 0f)
                {
                    if (start < min[axis] || start > max[axis])
                        return false;
                    continue;
                }
                float near = ((step > 0f ? min[axis] : max[axis]) - start) / step;
                float far = ((step > 0f ? max[axis] : min[axis]) - start) / step;
                if (near > enter)
                {
                    enter = near;
                    normal = Vector3.zero;
                    normal[axis] = step > 0f ? -1f : 1f;
                }
                exit = Mathf.Min(exit, far);
            }
            // No face was crossed after the start when the ray begins inside the box.
            return normal.sqrMagnitude > 0f && enter <= exit;
        }
    }
}
