// Stand-in for Unity's physics queries: our own plain code, written from the plug-in's calls, for
// running it outside the engine. Only box colliders exist, treated as axis-aligned, and only rays
// are cast.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct LayerMask
    {
        public int value { get; set; }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
    }

    /// <summary>
    /// Unlike Unity's RaycastHit, which also reports distance, collider, transform and more, this
    /// one carries only the hit point and the surface normal.
    /// </summary>
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    public class Collider : Component
    {
        [SerializeField] bool enabledValue = true;
        [SerializeField] bool isTriggerValue;

        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public bool isTrigger { get => isTriggerValue; set => isTriggerValue = value; }
    }

    public sealed class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;
    }

    public static class Physics
    {
        // The nearest box face the ray enters within maxDistance; a ray starting inside a box
        // does not hit it, as in Unity.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f) return false;
            bool found = false;
            float best = maxDistance;
            foreach (GameObject g in Engine.objects.ToArray())
            {
                if (!g || !g.activeInHierarchy || (layerMask & (1 << g.layer)) == 0) continue;
                foreach (BoxCollider box in g.GetComponents<BoxCollider>())
                {
                    if (!box.enabled || (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) continue;
                    Vector3 c = box.transform.TransformPoint(box.center), s = Vector3.Scale(box.size, box.transform.lossyScale);
                    if (!Slab(origin, dir, c, s, out float enter, out int axis) || enter > best) continue;
                    var normal = Vector3.zero;
                    normal[axis] = dir[axis] > 0f ? -1f : 1f;
                    hitInfo = new RaycastHit { point = origin + dir * enter, normal = normal };
                    best = enter;
                    found = true;
                }
            }
            return found;
        }

        static bool Slab(Vector3 origin, Vector3 dir, Vector3 centre, Vector3 size, out float enter, out int axis)
        {
            enter = float.NegativeInfinity;
            axis = 0;
            float exit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float half = Math.Abs(size[i]) * 0.5f, lo = centre[i] - half, hi = centre[i] + half;
                if (Math.Abs(dir[i]) < 1e-12f)
                {
                    if (origin[i] < lo || origin[i] > hi) return false;
                    continue;
                }
                float t0 = (lo - origin[i]) / dir[i], t1 = (hi - origin[i]) / dir[i];
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > enter) { enter = t0; axis = i; }
                exit = Math.Min(exit, t1);
            }
            return enter >= 0f && enter <= exit;
        }
    }
}
