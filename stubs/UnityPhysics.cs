// Stand-in for Unity's physics (Rigidbody, BoxCollider, Physics): integrates velocity with gravity, damping, constraints and
// the forces added during the step, keeps bodies above the ground height, stops a body at a box it runs into, reports
// OnCollisionEnter when a body's box starts touching another box, and casts rays against boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
[Flags]
public enum RigidbodyConstraints
{
    None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
    FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
}
public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

public sealed class Rigidbody : Component
{
    public float mass = 1f, linearDamping, angularDamping = 0.05f, maxAngularVelocity = 7f, maxDepenetrationVelocity = 1e10f;
    public bool useGravity = true, isKinematic; public RigidbodyConstraints constraints; public CollisionDetectionMode collisionDetectionMode;
    public Vector3 centerOfMass, linearVelocity, angularVelocity;
    internal Vector3 pushed, turned;
    public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
    public Vector3 position => transform.position;
    internal IEnumerable<Collider> Colliders => GetComponentsInChildren<Collider>().Where(c => c.Solid && c.attachedRigidbody == this);
    /// <summary>
    /// Inertia here is one number taken from the largest collider bounds, whereas Unity keeps a
    /// per-axis inertia tensor, so torque in this stub turns a body equally fast about every axis.
    /// </summary>
    float Inertia { get { float r = 0.5f; foreach (var c in Colliders) r = Mathf.Max(r, c.bounds.extents.sqrMagnitude / 3f); return mass * r; } }
    static float Scale(ForceMode mode, float mass) => mode switch
    { ForceMode.Force => Time.fixedDeltaTime / mass, ForceMode.Acceleration => Time.fixedDeltaTime, ForceMode.Impulse => 1f / mass, _ => 1f };
    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => pushed += force * Scale(mode, mass);
    public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => turned += torque * Scale(mode, mode is ForceMode.Force or ForceMode.Impulse ? Inertia : 1f);
    public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
    { AddForce(force, mode); AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode); }
}

public class Collider : Component
{
    public bool enabled = true, isTrigger;
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    internal bool Solid => enabled && !isTrigger && gameObject.activeInHierarchy;
    public virtual Bounds bounds => new(transform.position, Vector3.zero);
    internal virtual bool Ray(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal) { distance = 0f; normal = default; return false; }
}

public sealed class BoxCollider : Collider
{
    public Vector3 center, size = Vector3.one;
    public override Bounds bounds
    {
        get
        {
            var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++) b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
            return b;
        }
    }
    internal override bool Ray(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
    {
        var local = transform.InverseTransformPoint(origin) - center; var step = transform.InverseTransformPoint(origin + direction) - transform.InverseTransformPoint(origin);
        float near = 0f, far = float.MaxValue; int axis = -1; float side = 0f; distance = 0f; normal = -direction;
        for (int i = 0; i < 3; i++)
        {
            float half = size[i] * 0.5f;
            if (Mathf.Abs(step[i]) < 1e-9f) { if (Mathf.Abs(local[i]) > half) return false; continue; }
            float t1 = (-half - local[i]) / step[i], t2 = (half - local[i]) / step[i], s = -1f;
            if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
            if (t1 > near) { near = t1; axis = i; side = s; }
            far = Mathf.Min(far, t2); if (near > far) return false;
        }
        distance = near;
        if (axis >= 0) { var n = Vector3.zero; n[axis] = side; normal = transform.TransformDirection(n).normalized; }
        return true;
    }
}

public struct ContactPoint { public Vector3 point, normal; }

public class Collision
{
    internal ContactPoint[] contacts; public Collider collider { get; internal set; }
    public int contactCount => contacts.Length;
    public ContactPoint GetContact(int index) => contacts[index];
}

/// <summary>
/// This always gives the collider's own transform, whereas Unity gives the attached rigidbody's
/// transform when there is one.
/// </summary>
public struct RaycastHit { public Collider collider; public Vector3 point, normal; public float distance; public Transform transform => collider.transform; }

public static class Physics
{
    public static Vector3 gravity = new(0f, -9.81f, 0f);
    /// <summary>The ground height under a point; World sets it.</summary>
    internal static Func<Vector3, float> groundAt = _ => float.NegativeInfinity;
    static HashSet<(Rigidbody, Collider)> touching = new();

    /// <summary>As in Unity, the order of the hits is not by distance (here: the scene's order).</summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity)
    {
        direction = direction.normalized; var hits = new List<RaycastHit>();
        foreach (var c in Solids())
            if (c.Ray(origin, direction, out float d, out var n) && d <= maxDistance) hits.Add(new RaycastHit { collider = c, distance = d, point = origin + direction * d, normal = n });
        return hits.ToArray();
    }

    static Collider[] Solids() => Engine.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<Collider>()).Where(c => c.Solid).ToArray();

    static bool Overlap(Bounds a, Bounds b) => a.min.x < b.max.x && b.min.x < a.max.x && a.min.y < b.max.y && b.min.y < a.max.y && a.min.z < b.max.z && b.min.z < a.max.z;

    internal static void Simulate(float dt)
    {
        var bodies = Engine.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<Rigidbody>()).Where(b => b && !b.isKinematic).ToArray();
        foreach (var b in bodies)
        {
            var t = b.transform; var c = b.constraints;
            var v = (b.linearVelocity + (b.useGravity ? gravity * dt : Vector3.zero) + b.pushed) / (1f + b.linearDamping * dt);
            var w = (b.angularVelocity + b.turned) / (1f + b.angularDamping * dt); b.pushed = b.turned = Vector3.zero;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f; if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f; if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f; if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f; if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            w = Vector3.ClampMagnitude(w, b.maxAngularVelocity);
            t.position += v * dt;
            if (w.sqrMagnitude > 1e-12f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;
            var own = b.Colliders.ToArray();
            // A box rests on the highest ground under its bottom corners.
            float lift = own.Length > 0 ? own.OfType<BoxCollider>().SelectMany(o => new[] { -1f, 1f }.SelectMany(x => new[] { -1f, 1f }, (x, z) => o.transform.TransformPoint(o.center + Vector3.Scale(o.size * 0.5f, new Vector3(x, -1f, z)))))
                .Max(p => groundAt(p) - p.y) : groundAt(t.position) - t.position.y;
            if (lift > 0f) { t.position += Vector3.up * lift; if (v.y < 0f) v.y = 0f; }
            b.linearVelocity = v; b.angularVelocity = w;
        }
        var solids = Solids(); var now = new HashSet<(Rigidbody, Collider)>();
        foreach (var b in bodies)
            foreach (var mine in b.Colliders.ToArray())
                foreach (var other in solids)
                {
                    var otherBody = other.attachedRigidbody;
                    if (otherBody == b || now.Contains((b, other)) || !Overlap(mine.bounds, other.bounds)) continue;
                    Bounds a = mine.bounds, o = other.bounds; var lo = Vector3.Max(a.min, o.min); var hi = Vector3.Min(a.max, o.max);
                    var depth = hi - lo; int axis = depth.x < depth.y ? depth.x < depth.z ? 0 : 2 : depth.y < depth.z ? 1 : 2;
                    var normal = Vector3.zero; normal[axis] = a.center[axis] >= o.center[axis] ? 1f : -1f;
                    now.Add((b, other));
                    var hit = new Collision
                    {
                        collider = other, contacts = new[] { new ContactPoint { point = (lo + hi) * 0.5f, normal = normal } }
                    };
                    // Only a body overlapping a static or kinematic collider is pushed out,
                    // whereas Unity also separates two dynamic bodies.
                    if (!otherBody || otherBody.isKinematic)
                    {
                        b.transform.position += normal * depth[axis];
                        b.linearVelocity -= normal * Mathf.Min(0f, Vector3.Dot(b.linearVelocity, normal));
                    }
                    // Only OnCollisionEnter is sent, and only to the moving body's scripts,
                    // whereas Unity also sends Stay and Exit and notifies the other collider's
                    // object too.
                    if (!touching.Contains((b, other)))
                        foreach (var m in b.gameObject.GetComponents<MonoBehaviour>()) if (m && m.awoken) Engine.Send(m, "OnCollisionEnter", hit);
                }
        touching = now;
    }
}
