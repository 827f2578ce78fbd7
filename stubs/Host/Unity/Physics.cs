// Plain stand-in for the host (Unity engine), written from the mod's call sites; not Unity's code.
// Colliders, rigidbodies and physics queries. No simulation: queries test the enabled colliders of live, active objects
// in world space (boxes exactly as oriented boxes; spheres/capsules/character controllers as capsules).
// Rigidbodies keep what they are given; wheels keep their settings.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>A collider's shape in world space.</summary>
    internal struct WorldShape
    {
        public enum Kind { Box, Capsule }
        public Kind kind;
        public Vector3 center, ax, ay, az, half; // box
        public Vector3 a, b; public float r;    // capsule (a == b: sphere)

        public static WorldShape Box(Vector3 center, Quaternion rotation, Vector3 half) => new()
        {
            kind = Kind.Box, center = center, ax = rotation * Vector3.right, ay = rotation * Vector3.up, az = rotation * Vector3.forward,
            half = new Vector3(System.MathF.Abs(half.x), System.MathF.Abs(half.y), System.MathF.Abs(half.z))
        };
        public static WorldShape Capsule(Vector3 a, Vector3 b, float r) => new() { kind = Kind.Capsule, a = a, b = b, r = r };

        Vector3 ToBox(Vector3 p) { var d = p - center; return new(Vector3.Dot(d, ax), Vector3.Dot(d, ay), Vector3.Dot(d, az)); }
        Vector3 FromBox(Vector3 l) => center + ax * l.x + ay * l.y + az * l.z;

        /// <summary>Nearest point of this shape (solid) to p.</summary>
        public Vector3 Closest(Vector3 p)
        {
            switch (kind)
            {
                case Kind.Box:
                    var l = ToBox(p);
                    return FromBox(new(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z)));
                default: // capsule
                    var s = ClosestOnSegment(a, b, p);
                    var d = p - s;
                    return d.magnitude <= r ? p : s + d.normalized * r;
            }
        }
        public float Distance(Vector3 p) => (p - Closest(p)).magnitude;

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a; var len = Vector3.Dot(ab, ab);
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        /// <summary>Smallest distance from the segment a-b to this shape (distance to a convex set is convex along a segment).</summary>
        public float SegmentDistance(Vector3 sa, Vector3 sb)
        {
            float lo = 0, hi = 1;
            var shape = this;
            float F(float t) => shape.Distance(sa + (sb - sa) * t);
            for (int i = 0; i < 60 && hi - lo > 1e-6f; i++)
            {
                float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (F(m1) <= F(m2)) hi = m2; else lo = m1;
            }
            return System.MathF.Min(F((lo + hi) / 2), System.MathF.Min(F(0), F(1)));
        }

        public bool Overlaps(WorldShape other)
        {
            if (other.kind == Kind.Capsule) return SegmentDistance(other.a, other.b) <= other.r;
            if (kind == Kind.Capsule) return other.SegmentDistance(a, b) <= r;
            return BoxesOverlap(this, other);
        }

        static bool BoxesOverlap(WorldShape p, WorldShape q)
        {
            var axes = new List<Vector3> { p.ax, p.ay, p.az, q.ax, q.ay, q.az };
            foreach (var u in new[] { p.ax, p.ay, p.az })
                foreach (var v in new[] { q.ax, q.ay, q.az })
                {
                    var c = Vector3.Cross(u, v);
                    if (c.sqrMagnitude > 1e-10f) axes.Add(c.normalized);
                }
            var d = q.center - p.center;
            foreach (var axis in axes)
                if (System.MathF.Abs(Vector3.Dot(d, axis)) > p.Radius(axis) + q.Radius(axis) + 1e-5f) return false;
            return true;
        }
        float Radius(Vector3 axis) => System.MathF.Abs(Vector3.Dot(ax, axis)) * half.x + System.MathF.Abs(Vector3.Dot(ay, axis)) * half.y + System.MathF.Abs(Vector3.Dot(az, axis)) * half.z;

        /// <summary>Ray (unit direction) against the shape's surface; a ray starting inside the shape does not hit it.</summary>
        public bool Raycast(Vector3 o, Vector3 d, float max, out float distance, out Vector3 normal)
        {
            distance = 0; normal = Vector3.zero;
            switch (kind)
            {
                case Kind.Box:
                {
                    Vector3 lo = ToBox(o), ld = new(Vector3.Dot(d, ax), Vector3.Dot(d, ay), Vector3.Dot(d, az));
                    float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int hitAxis = -1; float sign = 0;
                    for (int i = 0; i < 3; i++)
                    {
                        if (System.MathF.Abs(ld[i]) < 1e-9f)
                        {
                            if (lo[i] < -half[i] || lo[i] > half[i]) return false;
                            continue;
                        }
                        float t1 = (-half[i] - lo[i]) / ld[i], t2 = (half[i] - lo[i]) / ld[i];
                        float s = -1;
                        if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                        if (t1 > tmin) { tmin = t1; hitAxis = i; sign = s; }
                        if (t2 < tmax) tmax = t2;
                        if (tmin > tmax) return false;
                    }
                    if (hitAxis < 0 || tmin < 0 || tmin > max) return false;
                    distance = tmin;
                    normal = (hitAxis == 0 ? ax : hitAxis == 1 ? ay : az) * sign;
                    return true;
                }
                default: // capsule
                {
                    Vector3 a = this.a, b = this.b; float r = this.r;
                    if ((o - ClosestOnSegment(a, b, o)).magnitude < r) return false;
                    float best = float.PositiveInfinity; Vector3 bestNormal = Vector3.zero;
                    void Sphere(Vector3 c)
                    {
                        var oc = o - c; float bq = Vector3.Dot(oc, d), cq = Vector3.Dot(oc, oc) - r * r, h = bq * bq - cq;
                        if (h < 0) return;
                        float t = -bq - System.MathF.Sqrt(h);
                        if (t >= 0 && t < best) { best = t; bestNormal = (o + d * t - c).normalized; }
                    }
                    Sphere(a); Sphere(b);
                    var ba = b - a; float baba = Vector3.Dot(ba, ba);
                    if (baba > 1e-12f)
                    {
                        var oa = o - a; float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
                        float k2 = baba - bard * bard, k1 = baba * Vector3.Dot(oa, d) - baoa * bard, k0 = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
                        if (System.MathF.Abs(k2) > 1e-12f && k1 * k1 - k2 * k0 >= 0)
                        {
                            float t = (-k1 - System.MathF.Sqrt(k1 * k1 - k2 * k0)) / k2, y = baoa + t * bard;
                            if (t >= 0 && y > 0 && y < baba && t < best) { best = t; bestNormal = (oa + d * t - ba * (y / baba)).normalized; }
                        }
                    }
                    if (best > max) return false;
                    distance = best; normal = bestNormal;
                    return true;
                }
            }
        }
    }

    public class PhysicMaterial : Object { }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new();
        protected Collider() => All.Add(this);
        internal override void ResetClone() => All.Add(this);
        internal override void DestroyNow() { All.Remove(this); base.DestroyNow(); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        /// <summary>The Rigidbody on this object or its nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody => gameObject?.GetComponentInParent<Rigidbody>(true);

        internal virtual bool TryShape(out WorldShape shape) { shape = default; return false; }



        internal static float MaxAbs(float a, float b) => System.MathF.Max(System.MathF.Abs(a), System.MathF.Abs(b));

        /// <summary>A capsule along local axis (0 x, 1 y, 2 z) in world space.</summary>
        internal WorldShape CapsuleShape(Vector3 center, float radius, float height, int direction)
        {
            var t = transform; var s = t.lossyScale;
            var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float axisScale = System.MathF.Abs(s[direction]);
            float r = radius * (direction == 0 ? MaxAbs(s.y, s.z) : direction == 2 ? MaxAbs(s.x, s.y) : MaxAbs(s.x, s.z));
            float offset = System.MathF.Max(0, height * axisScale / 2 - r);
            var c = t.TransformPoint(center);
            var dir = t.rotation * axis;
            return WorldShape.Capsule(c - dir * offset, c + dir * offset, r);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool TryShape(out WorldShape shape)
        {
            var t = transform;
            shape = WorldShape.Box(t.TransformPoint(center), t.rotation, Vector3.Scale(size, t.lossyScale) * 0.5f);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override bool TryShape(out WorldShape shape)
        {
            var s = transform.lossyScale; var c = transform.TransformPoint(center);
            shape = WorldShape.Capsule(c, c, radius * MaxAbs(MaxAbs(s.x, s.y), s.z));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override bool TryShape(out WorldShape shape) { shape = CapsuleShape(center, radius, height, direction); return true; }
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float skinWidth { get; set; } = 0.08f;
        public float slopeLimit { get; set; } = 45f;
        internal override bool TryShape(out WorldShape shape) { shape = CapsuleShape(center, radius, height, 1); return true; }
    }

    /// <summary>Terrain ground: the mod only tests for it and nothing here creates one, so it has no shape.</summary>
    public class TerrainCollider : Collider { }

    /// <summary>A wheel: keeps its settings, is grounded when a ray down from its centre meets ground, and reports its pose. Queries never hit it.</summary>
    public class WheelCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public float mass { get; set; } = 20f;
        public float suspensionDistance { get; set; } = 0.3f;
        public float sprungMass { get; set; }
        public float forceAppPointDistance { get; set; }
        public float wheelDampingRate { get; set; } = 0.25f;
        public JointSpring suspensionSpring { get; set; } = new() { spring = 35000, damper = 4500, targetPosition = 0.5f };
        public WheelFrictionCurve forwardFriction { get; set; } = new() { extremumSlip = 0.4f, extremumValue = 1, asymptoteSlip = 0.8f, asymptoteValue = 0.5f, stiffness = 1 };
        public WheelFrictionCurve sidewaysFriction { get; set; } = new() { extremumSlip = 0.2f, extremumValue = 1, asymptoteSlip = 0.5f, asymptoteValue = 0.75f, stiffness = 1 };
        public float motorTorque { get; set; }
        public float brakeTorque { get; set; }
        public float steerAngle { get; set; }

        Vector3 WorldCenter => transform.TransformPoint(center);

        /// <summary>Nearest non-trigger collider under the wheel, within radius + suspensionDistance, that is not part of its own body.</summary>
        internal bool GroundHit(out RaycastHit hit)
        {
            hit = default;
            if (!enabled || gameObject == null || !gameObject.activeInHierarchy) return false;
            var body = attachedRigidbody;
            var own = body != null ? body.transform : transform;
            foreach (var h in Physics.Cast(WorldCenter, -transform.up, radius + suspensionDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (h.collider.transform.IsChildOf(own)) continue;
                hit = h;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike Unity, where isGrounded reflects the contact found in the last physics step, each
        /// read here casts a fresh ray from the current centre, so it follows transform changes at
        /// once.
        /// </summary>
        public bool isGrounded => GroundHit(out _);


        /// <summary>Centre lowered to the contact (or hanging at full suspension travel), turned by the steer angle.</summary>
        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            var up = transform.up;
            // The rotation carries only the steer angle about the local up axis. Unity's pose also
            // turns the wheel about its axle as it spins, which this stub never does.
            pos = GroundHit(out var hit) ? hit.point + up * radius : WorldCenter - up * suspensionDistance;
            if (Vector3.Dot(pos - WorldCenter, up) > 0) pos = WorldCenter;
            quat = transform.rotation * Quaternion.Euler(0, steerAngle, 0);
        }
    }

    /// <summary>Keeps the velocities and settings it is given and records forces/torques (no integration).</summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public Vector3 centerOfMass { get; set; }
        public bool isKinematic { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>
        /// Writes go straight to the transform. In Unity, setting Rigidbody.position moves the
        /// body, and the transform only follows after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>Sum of the forces given during the current frame (values as passed, whatever the ForceMode).</summary>
        public Vector3 LastForce { get; internal set; }
        /// <summary>Sum of the torques given during the current frame (values as passed, whatever the ForceMode).</summary>
        public Vector3 LastTorque { get; internal set; }

        /// <summary>
        /// Unity applies the force to the body in the next physics step, scaled according to mode.
        /// This stub moves nothing, ignores mode and only adds the value to LastForce. The next
        /// line does the same for torque in LastTorque.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => LastForce += force;
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => LastTorque += torque;
        /// <summary>
        /// This is empty because nothing here sleeps. Unity's WakeUp brings a sleeping body back
        /// into the simulation.
        /// </summary>
        public void WakeUp() { }
    }

    public struct ContactPairHeader
    {
        public Vector3 m_RelativeVelocity;
    }

    public struct ContactPair
    {
        public Vector3 ImpulseSum;
    }

    /// <summary>A collision report; the host builds one and hands it to OnCollisionEnter.</summary>
    public class Collision : Il2CppSystem.Object
    {
        public ContactPairHeader m_Header;
        public ContactPair m_Pair;
        /// <summary>
        /// The collider argument is not stored, so this report carries only the impulse and the
        /// relative velocity. Unity's Collision also tells which collider and which contacts were
        /// involved.
        /// </summary>
        public Collision(Collider collider, Vector3 impulse, Vector3 relativeVelocity)
        {
            m_Pair.ImpulseSum = impulse;
            m_Header.m_RelativeVelocity = relativeVelocity;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;

        static bool Queryable(Collider c, int layerMask, QueryTriggerInteraction q) =>
            c.enabled && !c.destroyed && c.gameObject != null && c.gameObject.activeInHierarchy
            && (layerMask & (1 << c.gameObject.layer)) != 0
            && !(c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers)));

        /// <summary>Every hit along the ray, nearest first.</summary>
        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            var d = direction.normalized;
            if (d.sqrMagnitude < 0.5f || float.IsNaN(maxDistance) || maxDistance < 0) return hits;
            foreach (var c in All())
            {
                if (!Queryable(c, layerMask, q) || !c.TryShape(out var shape)) continue;
                if (shape.Raycast(origin, d, maxDistance, out var t, out var n))
                    hits.Add(new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        static Collider[] All() => Collider.All.ToArray();

        static Il2CppReferenceArray<Collider> Overlap(WorldShape query, int layerMask, QueryTriggerInteraction q)
        {
            var result = new List<Collider>();
            foreach (var c in All())
                if (Queryable(c, layerMask, q) && c.TryShape(out var shape) && shape.Overlaps(query)) result.Add(c);
            return new Il2CppReferenceArray<Collider>(result.ToArray());
        }


        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>
        /// Unity's RaycastAll returns hits in no set order, but this stub returns them nearest
        /// first because Cast sorts them. The same sort makes RaycastNonAlloc below keep the
        /// nearest hits when results is too small.
        /// </summary>
        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            new(Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray());

        /// <summary>Writes up to results.Length hits (nearest first) and returns how many were written.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = System.Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        /// <summary>
        /// Colliders with no shape here, such as TerrainCollider, are never returned, whereas Unity
        /// tests terrain against the box as well. The same holds for OverlapCapsule below.
        /// </summary>
        public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(WorldShape.Box(center, orientation, halfExtents), layerMask, queryTriggerInteraction);

        public static Il2CppReferenceArray<Collider> OverlapCapsule(Vector3 point0, Vector3 point1, float radius,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(WorldShape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction);

    }
}
