// Stand-in for the engine's physics: colliders answer queries through their world-space bounds,
// and World.Step integrates non-kinematic rigidbodies with gravity, forces and blocking.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }
    public enum ForceMode { Force, Acceleration }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider == null ? null : collider.transform;
        public Rigidbody rigidbody => collider == null ? null : collider.attachedRigidbody;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Bounds Local => new Bounds(Vector3.zero, Vector3.one);
        private Vector3 keyPosition, keyScale;
        private Quaternion keyRotation;
        private Bounds box;
        private bool boxed;
        /// <summary>World axis-aligned box around the rotated, scaled local shape; kept until the transform moves.</summary>
        public Bounds bounds
        {
            get
            {
                Vector3 p = transform.position, s = transform.lossyScale; Quaternion r = transform.rotation;
                if (boxed && p == keyPosition && s == keyScale && r.x == keyRotation.x && r.y == keyRotation.y && r.z == keyRotation.z && r.w == keyRotation.w) return box;
                var l = Local; var b = new Bounds(p + Quaternion.Rotate(r, Vector3.Scale(s, l.center)), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(p + Quaternion.Rotate(r, Vector3.Scale(s, l.center + Vector3.Scale(l.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1)))));
                keyPosition = p; keyScale = s; keyRotation = r; boxed = true; return box = b;
            }
        }
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }
    /// <summary>
    /// Box and sphere colliders here both use the unit cube as their local shape and lack Unity's
    /// center, size and radius settings.
    /// </summary>
    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider
    {
        internal override Bounds Local => new Bounds(Vector3.zero, new Vector3(1f, 2f, 1f));
    }
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        /// <summary>
        /// The mesh is reduced to its bounds box, while Unity collides with the mesh shape itself.
        /// </summary>
        internal override Bounds Local => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.one);
    }

    public class Rigidbody : Component
    {
        private Vector3 pending;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>Centre of the body's collider bounds, or its position without colliders.</summary>
        public Vector3 worldCenterOfMass => Physics.BodyBounds(this, out var b) ? b.center : position;
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            pending += mode == ForceMode.Force ? force / mass : force;
        }
        public void AddForceAtPosition(Vector3 force, Vector3 at, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(at - worldCenterOfMass, force), mode);
        }
        /// <summary>
        /// Torque changes angular velocity at once and is divided by mass rather than by an inertia
        /// tensor as in Unity.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { angularVelocity += (mode == ForceMode.Force ? torque / mass : torque) * Time.fixedDeltaTime; }
        public Vector3 GetPointVelocity(Vector3 p) => velocity + Vector3.Cross(angularVelocity, p - worldCenterOfMass);
        /// <summary>
        /// Bodies never sleep in this stub, so waking does nothing.
        /// </summary>
        public void WakeUp() { }
        internal void Integrate(float dt)
        {
            velocity += (pending + (useGravity ? Physics.gravity : Vector3.zero)) * dt; pending = Vector3.zero;
            // Angular velocity only decays here and never turns the transform, unlike Unity, which
            // integrates rotation.
            angularVelocity *= Math.Max(0f, 1f - dt * 2f);
            var move = velocity * dt;
            for (int axis = 0; axis < 3; axis++)
            {
                var step = Vector3.zero; step[axis] = move[axis];
                if (step[axis] == 0f) continue;
                var before = position; position += step;
                if (Physics.Blocked(this)) { position = before; var v = velocity; v[axis] = 0f; if (axis == 1) { v.x *= .9f; v.z *= .9f; } velocity = v; }
            }
        }
    }

    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public struct JointLimits { public float min, max; }
    public struct SoftJointLimit { public float limit; }
    /// <summary>
    /// Joint settings are only stored; Simulate never enforces connected bodies, anchors, axes or
    /// limits as Unity's joints do.
    /// </summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
    }
    public class HingeJoint : Joint
    {
        private Quaternion? rest;
        public bool useLimits { get; set; }
        public JointLimits limits { get; set; }
        /// <summary>Angle turned about the axis since the joint first reported it.</summary>
        public float angle
        {
            get
            {
                if (rest == null) rest = transform.localRotation;
                var delta = Quaternion.Mul(Quaternion.Inverse(rest.Value), transform.localRotation); var a = axis.normalized;
                float deg = 2f * (float)Math.Atan2(Vector3.Dot(new Vector3(delta.x, delta.y, delta.z), a), delta.w) * Mathf.Rad2Deg;
                return Mathf.DeltaAngle(0f, deg);
            }
        }
    }
    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; }
        public ConfigurableJointMotion yMotion { get; set; }
        public ConfigurableJointMotion zMotion { get; set; }
        public ConfigurableJointMotion angularXMotion { get; set; }
        public ConfigurableJointMotion angularYMotion { get; set; }
        public ConfigurableJointMotion angularZMotion { get; set; }
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        /// <summary>
        /// Gravity is fixed here, while Unity lets Physics.gravity be set.
        /// </summary>
        public static Vector3 gravity { get; } = new Vector3(0f, -9.81f, 0f);
        private static int listed = -1;
        private static List<Collider> colliders;
        private static IEnumerable<Collider> All(QueryTriggerInteraction q)
        {
            if (listed != World.Version) { colliders = World.Components().OfType<Collider>().ToList(); listed = World.Version; }
            return colliders.Where(c => c.enabled && (!c.isTrigger || q != QueryTriggerInteraction.Ignore));
        }
        internal static bool BodyBounds(Rigidbody body, out Bounds b)
        {
            b = default; bool any = false;
            foreach (var c in body.GetComponentsInChildren<Collider>()) if (c.enabled && !c.isTrigger && c.attachedRigidbody == body) { if (any) b.Encapsulate(c.bounds); else b = c.bounds; any = true; }
            return any;
        }
        /// <summary>True when the body's own colliders overlap any other solid collider.</summary>
        internal static bool Blocked(Rigidbody body)
        {
            if (!BodyBounds(body, out var b)) return false;
            b.extents -= Vector3.one * .005f;
            return All(QueryTriggerInteraction.Ignore).Any(c => c.attachedRigidbody != body && c.bounds.Intersects(b));
        }
        internal static void Simulate(float dt)
        {
            // No collision or trigger messages are sent during the step, unlike Unity.
            foreach (var body in World.Components().OfType<Rigidbody>().ToList()) if (!body.isKinematic) body.Integrate(dt);
        }
        /// <summary>Slab test of a ray against a box; a start inside gives distance 0.</summary>
        private static bool Cast(Bounds b, Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            if (!b.Slab(origin, dir, max, out float near, out int axis)) return false;
            hit.distance = near; hit.point = origin + dir * near;
            var n = Vector3.zero; if (axis >= 0) n[axis] = -Math.Sign(dir[axis]); else n = -dir;
            hit.normal = n; return true;
        }
        private static RaycastHit[] Sweep(Vector3 origin, Vector3 half, Vector3 dir, float max, QueryTriggerInteraction q, bool skipInside)
        {
            dir = dir.normalized; var hits = new List<RaycastHit>();
            foreach (var c in All(q))
            {
                var b = c.bounds; b.extents += half;
                if (skipInside && b.Contains(origin)) continue;
                if (Cast(b, origin, dir, max, out var hit)) { hit.collider = c; if (half != Vector3.zero) hit.point = c.bounds.ClosestPoint(hit.point); hits.Add(hit); }
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
        /// <summary>
        /// Every query here ignores the layer mask, and box orientations are ignored too; colliders
        /// are tested as axis-aligned boxes rather than as their exact shapes as in Unity.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float max = Mathf.Infinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Sweep(origin, Vector3.zero, dir, max, q, true);
        public static RaycastHit[] RaycastAll(Ray ray, float max = Mathf.Infinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, max, mask, q);
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float max = Mathf.Infinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, dir, max, mask, q); hit = all.FirstOrDefault(); return all.Length > 0;
        }
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit hit, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(a, b - a, out hit, (b - a).magnitude, mask, q);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 dir, float max = Mathf.Infinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Sweep(origin, Vector3.one * radius, dir, max, q, false);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 dir, out RaycastHit hit, float max = Mathf.Infinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = Sweep(origin, Vector3.one * radius, dir, max, q, true); hit = all.FirstOrDefault(); return all.Length > 0;
        }
        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 half, Vector3 dir, Quaternion orientation, float max = Mathf.Infinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Sweep(center, half, dir, max, q, false);
        public static Collider[] OverlapBox(Vector3 center, Vector3 half, Quaternion orientation, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, half * 2f); return All(q).Where(c => c.bounds.Intersects(box)).ToArray();
        }
        public static Collider[] OverlapSphere(Vector3 center, float radius, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => All(q).Where(c => c.bounds.SqrDistance(center) <= radius * radius).ToArray();
    }
}
