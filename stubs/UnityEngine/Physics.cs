// Stand-in for the engine's physics (colliders, rigidbodies, queries). No physics world runs here: rays and line checks find the world's flat ground, on the terrain layer at the height the zone system reports, and nothing else.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112, FreezeAll = 126 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// Base bounds are a zero-size box at the transform, so Sphere, Box and Mesh colliders,
        /// which don't override it, ignore their size here; Unity's bounds cover the collider's
        /// shape.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public Vector3 center { get; set; }
        public override Bounds bounds
        {
            get
            {
                var size = new Vector3(radius * 2f, radius * 2f, radius * 2f);
                size[direction] = Math.Max(height, radius * 2f);
                return new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
            }
        }
    }
    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; public Vector3 center { get; set; } }
    public class BoxCollider : Collider { public Vector3 size { get; set; } = Vector3.one; public Vector3 center { get; set; } }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } public bool convex { get; set; } }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Moves at once; Unity moves the body during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        /// <summary>
        /// Changes velocity at once; Unity applies added forces during the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.VelocityChange) linearVelocity += force;
            else if (mode == ForceMode.Impulse) linearVelocity += force / mass;
            else if (mode == ForceMode.Acceleration) linearVelocity += force * Time.fixedDeltaTime;
            else linearVelocity += force / mass * Time.fixedDeltaTime;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public class Collision
    {
        public Collider collider { get; set; }
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public Vector3 relativeVelocity { get; set; }
        public List<ContactPoint> contacts { get; } = new List<ContactPoint>();
        public int contactCount => contacts.Count;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    public struct ContactPoint
    {
        public Vector3 point;
        public Vector3 normal;
    }

    public struct LayerMask
    {
        private static readonly List<string> Names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        /// <summary>
        /// Unknown names are added as new layers, up to 32, unlike Unity, which gives -1 for a name
        /// with no layer; Ground below adds terrain this way.
        /// </summary>
        public static int NameToLayer(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            int i = Names.IndexOf(name);
            if (i >= 0) return i;
            if (Names.Count >= 32) return -1;
            Names.Add(name);
            return Names.Count - 1;
        }
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Count ? Names[layer] : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public static class Physics
    {
        private static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();
        private static readonly HashSet<(Collider, Collider)> IgnoredPairs = new HashSet<(Collider, Collider)>();
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Ground(origin, direction, maxDistance, layerMask, out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
            => Ground(origin, direction, maxDistance, ~0, out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Ground(origin, direction, maxDistance, layerMask, out _);
        /// <summary>
        /// Always empty, even where Raycast would hit the ground.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => new RaycastHit[0];
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Ground(start, end - start, (end - start).magnitude, layerMask, out _);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Ground(start, end - start, (end - start).magnitude, layerMask, out hitInfo);
        // A downward ray from above the ground that reaches it within its length hits it.
        private static bool Ground(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, out RaycastHit hitInfo)
        {
            hitInfo = default;
            Vector3 way = direction.normalized;
            if (ZoneSystem.instance == null || way.y >= 0f || (layerMask & (1 << LayerMask.NameToLayer("terrain"))) == 0) return false;
            float distance = (origin.y - ZoneSystem.instance.m_groundHeight) / -way.y;
            if (distance < 0f || distance > maxDistance) return false;
            // The hit has no collider, so its transform and rigidbody are null; Unity's hits
            // always name a collider.
            hitInfo = new RaycastHit { point = origin + way * distance, normal = Vector3.up, distance = distance };
            return true;
        }
        /// <summary>
        /// These overlap and cast queries always report nothing, and ComputePenetration always
        /// false, as no colliders are tracked.
        /// </summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => false;
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => 0;
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => 0;
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => 0;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => new Collider[0];
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        { direction = Vector3.zero; distance = 0f; return false; }
        public static void SyncTransforms() { }
        /// <summary>
        /// Pairs are stored in the order given and no query here reads them; Unity treats a pair
        /// either way round.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { if (ignore) IgnoredPairs.Add((a, b)); else IgnoredPairs.Remove((a, b)); }
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { if (ignore) Ignored.Add((Math.Min(a, b), Math.Max(a, b))); else Ignored.Remove((Math.Min(a, b), Math.Max(a, b))); }
        public static bool GetIgnoreLayerCollision(int a, int b) => Ignored.Contains((Math.Min(a, b), Math.Max(a, b)));
    }
}
