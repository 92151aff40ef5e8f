// Stand-in for Unity's physics components (UnityEngine): colliders answer ray and closest-point
// queries in world space through their transform; bodies and joints are plain components.
using System;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        [field: SerializeField] public bool enabled { get; } = true;
        [field: SerializeField] public bool isTrigger { get; }

        public abstract bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance);
        public abstract Vector3 ClosestPoint(Vector3 position);
    }

    public sealed class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;

        private static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        // Slab test in the box's local space; the local ray keeps the world parameter, so the
        // entry parameter is the world distance. A ray starting inside the box does not hit it.
        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 origin = transform.InverseTransformPoint(ray.origin);
            Vector3 direction = transform.InverseTransformPoint(ray.origin + ray.direction) - origin;
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = Axis(origin, axis), d = Axis(direction, axis), low = Axis(min, axis), high = Axis(max, axis);
                if (Math.Abs(d) < 1e-9f)
                {
                    if (o < low || o > high) return false;
                    continue;
                }
                float first = (low - o) / d, second = (high - o) / d;
                enter = Math.Max(enter, Math.Min(first, second));
                exit = Math.Min(exit, Math.Max(first, second));
            }
            if (enter > exit || enter < 0 || enter > maxDistance) return false;
            hitInfo.point = ray.GetPoint(enter);
            hitInfo.distance = enter;
            return true;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            return transform.TransformPoint(new Vector3(
                Mathf.Clamp(local.x, min.x, max.x), Mathf.Clamp(local.y, min.y, max.y), Mathf.Clamp(local.z, min.z, max.z)));
        }
    }

    public sealed class Rigidbody : Component { }
    public class Joint : Component { }
}
