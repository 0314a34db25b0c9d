// Stand-in for the Unity engine's physics (colliders, rigidbodies, raycasts),
// written for this plug-in; not Unity's code. No contacts: the step integrates
// forces and torques; a rigidbody under another rigidbody moves with it as if
// held by a fixed joint. Capsule and mesh colliders are cast as their bounds box.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        public Collider() { Physics.colliders.Add(this); }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        internal bool Live => this != null && enabled && gameObject.activeInHierarchy;

        // The local box a collider is cast as (sphere colliders override the casts).
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);

        public virtual Bounds bounds
        {
            get
            {
                Bounds local = LocalBox;
                Bounds world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
        }

        public virtual Vector3 ClosestPoint(Vector3 point)
        {
            Bounds local = LocalBox;
            Vector3 at = transform.InverseTransformPoint(point);
            return transform.TransformPoint(Vector3.Max(local.min, Vector3.Min(local.max, at)));
        }

        /// <summary>Casts a ray (or a sphere of the given radius) at this collider.</summary>
        internal virtual bool Cast(Ray ray, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Bounds local = LocalBox;
            Vector3 scale = transform.lossyScale;
            Vector3 grow = new Vector3(radius / Mathf.Abs(scale.x), radius / Mathf.Abs(scale.y), radius / Mathf.Abs(scale.z));
            Vector3 min = local.min - grow, max = local.max + grow;
            Vector3 origin = transform.InverseTransformPoint(ray.origin);
            Vector3 direction = transform.InverseTransformVector(ray.direction);
            // Starting near at zero reports a hit at distance zero when the ray starts inside the
            // box, whereas Unity's raycasts and sphere casts skip colliders they start inside or
            // overlap.
            float near = 0f, far = maxDistance;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(direction[i]) < 1e-12f)
                {
                    if (origin[i] < min[i] || origin[i] > max[i]) return false;
                    continue;
                }
                float a = (min[i] - origin[i]) / direction[i], b = (max[i] - origin[i]) / direction[i];
                float s = -1f;
                if (a > b) { float swap = a; a = b; b = swap; s = 1f; }
                if (a > near) { near = a; axis = i; sign = s; }
                far = Mathf.Min(far, b);
                if (near > far) return false;
            }
            Vector3 normal = Vector3.zero;
            if (axis >= 0) normal[axis] = sign;
            Vector3 point = ray.origin + ray.direction * near;
            hit = new RaycastHit
            {
                collider = this, distance = near,
                point = radius > 0f ? ClosestPoint(point) : point,
                normal = axis >= 0 ? transform.TransformDirection(normal).normalized : -ray.direction
            };
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = .5f, height = 2f;
        public int direction = 1;
        internal override Bounds LocalBox
        {
            get
            {
                Vector3 size = Vector3.one * radius * 2f;
                size[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override Bounds LocalBox => sharedMesh == null ? base.LocalBox : sharedMesh.bounds;
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = .5f;
        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius
        {
            get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); }
        }
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * WorldRadius * 2f);

        public override Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 offset = point - WorldCenter;
            return offset.magnitude <= WorldRadius ? point : WorldCenter + offset.normalized * WorldRadius;
        }

        internal override bool Cast(Ray ray, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            float reach = WorldRadius + radius;
            Vector3 offset = ray.origin - WorldCenter;
            float b = Vector3.Dot(offset, ray.direction), c = offset.sqrMagnitude - reach * reach;
            float discriminant = b * b - c;
            if (discriminant < 0f) return false;
            // The max with zero likewise turns an origin inside the reach into a hit at distance
            // zero, which Unity's casts do not report.
            float distance = Mathf.Max(0f, -b - Mathf.Sqrt(discriminant));
            if (distance > maxDistance || -b + Mathf.Sqrt(discriminant) < 0f) return false;
            Vector3 at = ray.origin + ray.direction * distance;
            hit = new RaycastHit { collider = this, distance = distance, point = ClosestPoint(at), normal = (at - WorldCenter).normalized };
            return true;
        }
    }

    public sealed class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 velocity, angularVelocity;
        /// <summary>
        /// useGravity starts false here, whereas Unity's Rigidbody defaults it to true.
        /// </summary>
        public bool isKinematic, useGravity;
        /// <summary>
        /// Center of mass and inertia tensor stay at these fixed values here, whereas Unity
        /// computes both from the attached colliders unless they are set.
        /// </summary>
        public Vector3 centerOfMass = Vector3.zero;
        public Vector3 inertiaTensor = Vector3.one;
        public Quaternion inertiaTensorRotation = Quaternion.identity;
        Vector3 force, acceleration, torque, angularAcceleration;

        public Rigidbody() { Physics.bodies.Add(this); }

        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public void AddForce(Vector3 value, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: force += value; break;
                case ForceMode.Acceleration: acceleration += value; break;
                // Impulse and VelocityChange change velocity at once, even on a kinematic body,
                // whereas Unity applies no forces to kinematic bodies.
                case ForceMode.Impulse: velocity += value / mass; break;
                default: velocity += value; break;
            }
        }

        public void AddTorque(Vector3 value, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: torque += value; break;
                case ForceMode.Acceleration: angularAcceleration += value; break;
                case ForceMode.Impulse: angularVelocity += InverseInertia(value); break;
                default: angularVelocity += value; break;
            }
        }

        Vector3 InverseInertia(Vector3 value)
        {
            Quaternion frame = rotation * inertiaTensorRotation;
            Vector3 local = Quaternion.Inverse(frame) * value;
            return frame * new Vector3(local.x / inertiaTensor.x, local.y / inertiaTensor.y, local.z / inertiaTensor.z);
        }

        public void WakeUp() { }

        internal void IntegrateVelocity(float dt)
        {
            if (!isKinematic && mass > 0f)
            {
                velocity += (force / mass + acceleration + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
                angularVelocity += (InverseInertia(torque) + angularAcceleration) * dt;
            }
            force = acceleration = torque = angularAcceleration = Vector3.zero;
        }
    }

    public static class Physics
    {
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) ignored.Add(Key(a, b)); else ignored.Remove(Key(a, b));
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains(Key(a, b));

        /// <summary>
        /// Empty here, as casts read transforms directly; Unity pushes pending transform changes
        /// into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        static List<RaycastHit> Cast(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            colliders.RemoveAll(c => c == null);
            List<RaycastHit> hits = new List<RaycastHit>();
            Ray unit = new Ray(ray.origin, ray.direction.normalized);
            foreach (Collider collider in colliders)
            {
                if (!collider.Live || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                if (collider.Cast(unit, radius, maxDistance, out RaycastHit hit)) hits.Add(hit);
            }
            // Hits come sorted nearest first, whereas Unity gives no order for RaycastAll,
            // SphereCastAll or the non-alloc calls.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray, 0f, maxDistance, layerMask, triggers).ToArray();

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            RaycastAll(new Ray(origin, direction), maxDistance, layerMask, triggers);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Fill(Cast(ray, 0f, maxDistance, layerMask, triggers), results);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, layerMask, triggers);

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Cast(ray, radius, maxDistance, layerMask, triggers).ToArray();

        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Fill(Cast(ray, radius, maxDistance, layerMask, triggers), results);

        static Rigidbody GroupRoot(Rigidbody body)
        {
            Rigidbody root = body;
            for (Transform at = body.transform.parent; at != null; at = at.parent)
            {
                Rigidbody above = at.GetComponent<Rigidbody>();
                if (above != null) root = above;
            }
            return root;
        }

        /// <summary>The rigidbody step: forces to velocities, then each group moved as one rigid body.</summary>
        public static void Simulate(float dt)
        {
            bodies.RemoveAll(b => b == null);
            Dictionary<Rigidbody, List<Rigidbody>> groups = new Dictionary<Rigidbody, List<Rigidbody>>();
            foreach (Rigidbody body in bodies)
            {
                if (!body.gameObject.activeInHierarchy) continue;
                body.IntegrateVelocity(dt);
                Rigidbody root = GroupRoot(body);
                if (!groups.TryGetValue(root, out List<Rigidbody> group)) groups[root] = group = new List<Rigidbody>();
                group.Add(body);
            }
            foreach (KeyValuePair<Rigidbody, List<Rigidbody>> group in groups)
            {
                if (group.Key.isKinematic) continue;
                float mass = 0f;
                Vector3 center = Vector3.zero, velocity = Vector3.zero, spin = Vector3.zero;
                foreach (Rigidbody body in group.Value)
                {
                    if (body.isKinematic) continue;
                    mass += body.mass;
                    center += body.worldCenterOfMass * body.mass;
                    velocity += body.velocity * body.mass;
                    spin += body.angularVelocity * body.mass;
                }
                if (mass <= 0f) continue;
                center /= mass; velocity /= mass; spin /= mass;
                foreach (Rigidbody body in group.Value)
                {
                    body.velocity = velocity + Vector3.Cross(spin, body.worldCenterOfMass - center);
                    body.angularVelocity = spin;
                }
                Transform moved = group.Key.transform;
                Quaternion turn = Quaternion.AngleAxis(spin.magnitude * dt * Mathf.Rad2Deg, spin.sqrMagnitude > 0f ? spin.normalized : Vector3.up);
                moved.position = center + velocity * dt + turn * (moved.position - center);
                moved.rotation = turn * moved.rotation;
            }
        }
    }
}
