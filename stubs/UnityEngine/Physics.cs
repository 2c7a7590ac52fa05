// Stand-in for Unity's physics queries, networking flag and addressable asset loading. Colliders
// are spheres and axis-aligned boxes on layers; queries honour the layer mask and trigger rule.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        [field: SerializeField] public bool isTrigger { get; set; }

        /// <summary>As in Unity, a point inside the collider is its own closest point.</summary>
        public abstract Vector3 ClosestPoint(Vector3 position);

        /// <summary>Distance along the ray to the surface; a ray starting inside does not hit.</summary>
        internal abstract bool Raycast(Ray ray, out float distance);
    }

    public sealed class SphereCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;

        private Vector3 WorldCenter => transform.TransformPoint(center);

        private float WorldRadius
        {
            get
            {
                var s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var offset = position - WorldCenter;
            return offset.magnitude <= WorldRadius ? position : WorldCenter + offset.normalized * WorldRadius;
        }

        internal override bool Raycast(Ray ray, out float distance)
        {
            distance = 0f;
            var m = ray.origin - WorldCenter;
            var b = Vector3.Dot(m, ray.direction);
            var c = m.sqrMagnitude - WorldRadius * WorldRadius;
            if (c <= 0f)
                return false;
            var disc = b * b - c;
            if (b > 0f || disc < 0f)
                return false;
            distance = -b - (float)Math.Sqrt(disc);
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// Builds an axis-aligned box from the centre, size and absolute scale only, so the
        /// transform's rotation is ignored; Unity's BoxCollider turns with its transform.
        /// </summary>
        private void Box(out Vector3 min, out Vector3 max)
        {
            var c = transform.TransformPoint(center);
            var s = transform.lossyScale;
            var half = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f;
            min = c - half;
            max = c + half;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Box(out var min, out var max);
            return new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
        }

        internal override bool Raycast(Ray ray, out float distance)
        {
            Box(out var min, out var max);
            float near = float.MinValue, far = float.MaxValue;
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z }, d = { ray.direction.x, ray.direction.y, ray.direction.z };
            float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
            distance = 0f;
            for (var i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i])
                        return false;
                    continue;
                }
                var t1 = (lo[i] - o[i]) / d[i];
                var t2 = (hi[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            if (near > far || near <= 0f)
                return false;
            distance = near;
            return true;
        }
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            // UseGlobal is treated like Collide, with no global setting consulted; Unity's default
            // for that setting also hits triggers.
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if ((layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore))
                    yield return c;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<Collider>();
            foreach (var c in Candidates(layerMask, q))
                if ((c.ClosestPoint(position) - position).magnitude <= radius)
                    hits.Add(c);
            return hits.ToArray();
        }

        /// <summary>Segment to collider distance, found by projecting back and forth between the two.</summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<Collider>();
            var axis = point1 - point0;
            foreach (var c in Candidates(layerMask, q))
            {
                var onSegment = point0;
                var onCollider = c.ClosestPoint(onSegment);
                // Sixteen alternating projections only approximate the closest pair, which Unity's
                // capsule test finds exactly; the estimate is never below the true distance, so a
                // barely overlapping collider can be missed.
                for (var i = 0; i < 16; i++)
                {
                    var t = axis.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(onCollider - point0, axis) / axis.sqrMagnitude) : 0f;
                    onSegment = point0 + axis * t;
                    onCollider = c.ClosestPoint(onSegment);
                }
                if ((onCollider - onSegment).magnitude <= radius)
                    hits.Add(c);
            }
            return hits.ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) =>
            Raycast(new Ray(start, end - start), out _, (end - start).magnitude, layerMask, q);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            var best = float.MaxValue;
            foreach (var c in Candidates(layerMask, q))
                if (c.Raycast(ray, out var distance) && distance <= maxDistance && distance < best)
                {
                    best = distance;
                    hitInfo = new RaycastHit { point = ray.origin + ray.direction * distance, distance = distance, collider = c };
                }
            return best < float.MaxValue;
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>True while this process hosts the game; the game's stand-in switches it on.</summary>
        public static bool active { get; internal set; }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        /// <summary>The game's stand-in puts its assets here under their addresses.</summary>
        internal static void Register(string key, Object asset) => Assets[key] = asset;

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) where TObject : Object =>
            Assets.TryGetValue(key as string ?? string.Empty, out var asset) && asset is TObject result
                ? new AsyncOperationHandle<TObject>(AsyncOperationStatus.Succeeded, result)
                : new AsyncOperationHandle<TObject>(AsyncOperationStatus.Failed, null);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// <summary>Loads complete at once here, so the handle is already done when it is returned.</summary>
    public struct AsyncOperationHandle<T>
    {
        internal AsyncOperationHandle(AsyncOperationStatus status, T result)
        {
            Status = status;
            Result = result;
        }

        public AsyncOperationStatus Status { get; }
        public T Result { get; }

        public T WaitForCompletion() => Result;
    }
}
