// Stand-in for UnityEngine's physics: Physics queries, colliders, Rigidbody (forces change velocities; positions are not simulated), LayerMask.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine;

/// <summary>
/// Imitates Unity's physics. Queries test live colliders against boxes and capsules taken directly
/// from their transforms. A fixed step changes only body velocities and reports trigger overlaps.
/// ForceMode selects how AddForce and AddTorque accumulate.
/// </summary>
public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
[Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

public struct LayerMask
{
    static readonly string[] s_Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };
    int m_Mask;
    public int value { get => m_Mask; set => m_Mask = value; }
    public static implicit operator int(LayerMask m) => m.m_Mask;
    public static implicit operator LayerMask(int v) => new() { m_Mask = v };
    /// <summary>Stand-in-only: the game names its layers (Unity's project settings).</summary>
    public static void Define(int layer, string name) => s_Names[layer] = name;
    public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] : "";
    public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(s_Names, name);
    public static int GetMask(params string[] names) { var m = 0; foreach (var n in names) { var l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; internal set; }
    public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    public Transform transform { get { var rb = rigidbody; return rb != null ? rb.transform : collider != null ? collider.transform : null; } }
}

public struct ContactPoint
{
    public Vector3 point { get; internal set; }
    public Vector3 normal { get; internal set; }
    public Collider thisCollider { get; internal set; }
    public Collider otherCollider { get; internal set; }
}

public class Collision
{
    readonly ContactPoint[] m_Contacts;
    /// <summary>Stand-in-only: nothing collides here, so the game builds the collision it reports.</summary>
    public Collision(Collider collider, Vector3 relativeVelocity, Vector3 point, Vector3 normal = default, Collider thisCollider = null, Vector3 impulse = default)
    {
        this.collider = collider;
        this.relativeVelocity = relativeVelocity;
        this.impulse = impulse;
        m_Contacts = new[] { new ContactPoint { point = point, normal = normal, thisCollider = thisCollider, otherCollider = collider } };
    }
    public Collider collider { get; }
    public Vector3 relativeVelocity { get; }
    public Vector3 impulse { get; }
    public GameObject gameObject => collider?.gameObject;
    public Transform transform => collider?.transform;
    public Rigidbody rigidbody => collider?.attachedRigidbody;
    public int contactCount => m_Contacts.Length;
    public ContactPoint[] contacts => m_Contacts.ToArray();
    public ContactPoint GetContact(int index) => m_Contacts[index];
}

public class Collider : Component
{
    bool m_Enabled = true;
    public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    public bool isTrigger;
    public Rigidbody attachedRigidbody
    {
        get
        {
            for (var t = transform; !ReferenceEquals(t, null); t = t.m_Parent)
                foreach (var c in t.m_GameObject.m_Components) if (c is Rigidbody rb && !rb.m_Destroyed) return rb;
            return null;
        }
    }
    public Bounds bounds => Physics.WorldBounds(transform, LocalBounds());
    internal virtual Bounds LocalBounds() => new(Vector3.zero, Vector3.zero);
    internal bool Queryable => m_Live && m_Enabled && !m_Destroyed;
    /// <summary>Box test in the collider's local space; the ray parameter stays the world distance.</summary>
    internal virtual bool Cast(Ray ray, float max, out RaycastHit hit)
    {
        hit = default;
        // Every collider without its own Cast, MeshCollider included, is hit as the box of its
        // local bounds. A mesh is therefore struck on its bounding box rather than on its
        // triangles as in Unity.
        var local = LocalBounds();
        Vector3 o = transform.InverseTransformPoint(ray.origin), d = transform.InverseTransformVector(ray.direction), lo = local.min, hi = local.max;
        float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
        var axis = 0;
        var sign = 1f;
        for (var i = 0; i < 3; i++)
        {
            if (Mathf.Abs(d[i]) < 1E-12f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
            float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
            if (Mathf.Min(t1, t2) > tmin) { tmin = Mathf.Min(t1, t2); axis = i; sign = t1 < t2 ? -1f : 1f; }
            tmax = Mathf.Min(tmax, Mathf.Max(t1, t2));
        }
        if (tmin < 0f || tmin > tmax || tmin > max) return false;
        var n = Vector3.zero;
        n[axis] = sign;
        var s = transform.lossyScale;
        n = transform.rotation * new Vector3(n.x / (s.x == 0 ? 1 : s.x), n.y / (s.y == 0 ? 1 : s.y), n.z / (s.z == 0 ? 1 : s.z));
        hit = new RaycastHit { point = ray.GetPoint(tmin), normal = n.normalized, distance = tmin, collider = this };
        return true;
    }
    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Cast(ray, maxDistance, out hitInfo);
    /// <summary>The point of the collider nearest to position (position itself when inside).</summary>
    public virtual Vector3 ClosestPoint(Vector3 position)
    {
        var local = LocalBounds();
        return transform.TransformPoint(local.ClosestPoint(transform.InverseTransformPoint(position)));
    }
}

public class BoxCollider : Collider
{
    public Vector3 center, size = Vector3.one;
    internal override Bounds LocalBounds() => new(center, size);
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh;
    public bool convex;
    internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds();
}

public class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    internal override Bounds LocalBounds() => new(center, Vector3.one * radius * 2f);
    internal float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }
    internal override bool Cast(Ray ray, float max, out RaycastHit hit) => Physics.CastCapsule(this, ray, max, transform.TransformPoint(center), transform.TransformPoint(center), WorldRadius, out hit);
    public override Vector3 ClosestPoint(Vector3 position) => Physics.ClosestOnCapsule(position, transform.TransformPoint(center), transform.TransformPoint(center), WorldRadius);
}

public class CapsuleCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f, height = 2f;
    public int direction = 1;
    internal override Bounds LocalBounds()
    {
        var size = Vector3.one * radius * 2f;
        size[direction] = Mathf.Max(height, radius * 2f);
        return new Bounds(center, size);
    }
    internal override bool Cast(Ray ray, float max, out RaycastHit hit)
    {
        var (a, b, r) = Segment();
        return Physics.CastCapsule(this, ray, max, a, b, r, out hit);
    }
    public override Vector3 ClosestPoint(Vector3 position) { var (a, b, r) = Segment(); return Physics.ClosestOnCapsule(position, a, b, r); }
    (Vector3, Vector3, float) Segment()
    {
        var s = transform.lossyScale;
        float along = Mathf.Abs(s[direction]), across = Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
        var r = radius * across;
        var axis = Vector3.zero;
        axis[direction] = 1f;
        axis = transform.TransformDirection(axis);
        var half = Mathf.Max(height * along * 0.5f - r, 0f);
        var c = transform.TransformPoint(center);
        return (c - axis * half, c + axis * half, r);
    }
}

public static class Physics
{
    public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
    const int D = DefaultRaycastLayers;
    const QueryTriggerInteraction G = QueryTriggerInteraction.UseGlobal;
    public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
    public static bool queriesHitTriggers { get; set; } = true;
    public static bool autoSyncTransforms { get; set; }
    /// <summary>
    /// Empty because queries here read transforms directly, so there is nothing to push, whereas
    /// Unity copies transform changes into its physics scene.
    /// </summary>
    public static void SyncTransforms() { }
    static readonly HashSet<(Collider, Collider)> s_Touching = new();
    internal static Vector3 ClosestOnCapsule(Vector3 p, Vector3 a, Vector3 b, float r)
    {
        var ab = b - a;
        var c = a + ab * (ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f);
        return (p - c).magnitude <= r ? p : c + (p - c).normalized * r;
    }
    /// <summary>The world axis-aligned box around a local box.</summary>
    internal static Bounds WorldBounds(Transform t, Bounds local)
    {
        var m = t.localToWorldMatrix;
        var e = local.extents;
        var ext = new Vector3(Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z, Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z, Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
        return new Bounds(m.MultiplyPoint3x4(local.center), ext * 2f);
    }
    internal static bool CastCapsule(Collider c, Ray ray, float max, Vector3 p0, Vector3 p1, float r, out RaycastHit hit)
    {
        hit = default;
        Vector3 o = ray.origin, d = ray.direction, ab = p1 - p0;
        var len = ab.magnitude;
        var ba = len > 1E-6f ? ab / len : Vector3.up;
        Vector3 Closest(Vector3 p) => p0 + ba * Mathf.Clamp(Vector3.Dot(p - p0, ba), 0f, len);
        if ((o - Closest(o)).sqrMagnitude <= r * r) return false;
        var best = float.PositiveInfinity;
        foreach (var s in new[] { p0, p1 })
        {
            var oc = o - s;
            float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r, disc = b * b - cc;
            if (disc >= 0f) { var t = -b - Mathf.Sqrt(disc); if (t >= 0f) best = Mathf.Min(best, t); }
        }
        if (len > 1E-6f)
        {
            Vector3 oc = o - p0, dp = d - ba * Vector3.Dot(d, ba), op = oc - ba * Vector3.Dot(oc, ba);
            float a = dp.sqrMagnitude, b = Vector3.Dot(dp, op), cc = op.sqrMagnitude - r * r, disc = b * b - a * cc;
            if (a > 1E-12f && disc >= 0f)
            {
                var t = (-b - Mathf.Sqrt(disc)) / a;
                var y = Vector3.Dot(oc + d * t, ba);
                if (t >= 0f && y >= 0f && y <= len) best = Mathf.Min(best, t);
            }
        }
        if (best > max) return false;
        var point = ray.GetPoint(best);
        hit = new RaycastHit { point = point, normal = (point - Closest(point)).normalized, distance = best, collider = c };
        return true;
    }
    static List<Collider> Colliders() => EngineHost.Live<Collider>().Where(c => c.Queryable).ToList();
    static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction qti)
    {
        var hits = new List<RaycastHit>();
        if (direction == Vector3.zero) return hits;
        var ray = new Ray(origin, direction);
        var triggers = qti == QueryTriggerInteraction.Collide || qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
        foreach (var c in Colliders())
            if ((layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger) && c.Cast(ray, maxDistance, out var hit)) hits.Add(hit);
        return hits;
    }
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = D, QueryTriggerInteraction queryTriggerInteraction = G) => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = D, QueryTriggerInteraction queryTriggerInteraction = G)
    {
        var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
        return hits.Count > 0;
    }
    public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = D, QueryTriggerInteraction queryTriggerInteraction = G) => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = D, QueryTriggerInteraction queryTriggerInteraction = G) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = D, QueryTriggerInteraction queryTriggerInteraction = G) => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = D, QueryTriggerInteraction queryTriggerInteraction = G)
    {
        var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        var n = Math.Min(hits.Count, results.Length);
        for (var i = 0; i < n; i++) results[i] = hits[i];
        return n;
    }
    /// <summary>One fixed step: bodies take their forces; overlapping triggers get OnTriggerEnter/Stay/Exit.</summary>
    internal static void Step(float dt)
    {
        foreach (var rb in EngineHost.Live<Rigidbody>()) rb.Step(dt);
        var now = new HashSet<(Collider, Collider)>();
        var colliders = Colliders();
        var triggers = colliders.Where(c => c.isTrigger).ToList();
        if (triggers.Count > 0)
        {
            var bodies = colliders.ToDictionary(c => c, c => c.attachedRigidbody);
            var bounds = new Dictionary<Collider, Bounds>();
            Bounds BoundsOf(Collider c) => bounds.TryGetValue(c, out var b) ? b : bounds[c] = c.bounds;
            foreach (var t in triggers)
                foreach (var o in colliders)
                {
                    if (ReferenceEquals(o, t) || (o.isTrigger && o.m_InstanceID < t.m_InstanceID)) continue;
                    Rigidbody tb = bodies[t], ob = bodies[o];
                    if ((ReferenceEquals(tb, null) && ReferenceEquals(ob, null)) || ReferenceEquals(tb, ob)) continue;
                    // Overlap is tested between world axis-aligned boxes, not the true shapes as
                    // in Unity. A sphere or a rotated box therefore counts as touching wherever
                    // its enclosing box reaches.
                    if (BoundsOf(t).Intersects(BoundsOf(o))) now.Add((t, o));
                }
        }
        // Only trigger messages are sent here. Solid colliders touching each other raise no
        // OnCollisionEnter, Stay or Exit, unlike in Unity.
        foreach (var p in now) Send(p, s_Touching.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter");
        foreach (var p in s_Touching.Where(p => !now.Contains(p)).ToList()) if (p.Item1 && p.Item2) Send(p, "OnTriggerExit");
        s_Touching.Clear();
        s_Touching.UnionWith(now);
    }
    static void Send((Collider a, Collider b) p, string message)
    {
        void To(Collider self, Collider other)
        {
            foreach (var go in new[] { self.gameObject, self.attachedRigidbody?.gameObject }.Where(g => g != null).Distinct())
                foreach (var mb in go.m_Components.OfType<MonoBehaviour>().ToArray())
                    if (mb.m_Live && Lifecycle.Find(mb.GetType(), message) != null) Lifecycle.Call(mb, message, other);
        }
        To(p.a, p.b);
        To(p.b, p.a);
    }
}

/// <summary>Keeps its values; forces and torques accumulate until the next fixed step, then change the velocities.
/// Positions are not simulated, so every body rests on what is under it: gravity does not pile up in its velocity.</summary>
public class Rigidbody : Component
{
    Vector3 m_CenterOfMass, m_Inertia;
    bool m_CustomCenter, m_CustomInertia;
    [NonSerialized] Vector3 m_Velocity, m_AngularVelocity, m_Force, m_Impulse, m_Torque, m_AngularImpulse;
    [NonSerialized] bool m_Sleeping;
    public float mass = 1f, linearDamping, angularDamping = 0.05f, maxAngularVelocity = 7f, maxLinearVelocity = 1E+16f, sleepThreshold = 0.005f;
    public bool useGravity = true, isKinematic, freezeRotation;
    public RigidbodyConstraints constraints;
    public Quaternion inertiaTensorRotation = Quaternion.identity;
    public float drag { get => linearDamping; set => linearDamping = value; }
    public float angularDrag { get => angularDamping; set => angularDamping = value; }
    public Vector3 linearVelocity { get => m_Velocity; set { m_Velocity = value; if (value != Vector3.zero) m_Sleeping = false; } }
    public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
    public Vector3 angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; if (value != Vector3.zero) m_Sleeping = false; } }
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public Vector3 centerOfMass { get => m_CustomCenter ? m_CenterOfMass : AutoBounds().center; set { m_CenterOfMass = value; m_CustomCenter = true; } }
    public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
    /// <summary>Until set, a solid box over the body's colliders.</summary>
    public Vector3 inertiaTensor
    {
        get
        {
            if (m_CustomInertia) return m_Inertia;
            var s = AutoBounds().size;
            return new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y) * (mass / 12f);
        }
        set { m_Inertia = value; m_CustomInertia = true; }
    }
    Bounds AutoBounds()
    {
        Bounds? b = null;
        foreach (var c in m_GameObject.GetComponentsInChildren<Collider>(true))
        {
            if (c.isTrigger || c.attachedRigidbody != this) continue;
            var local = c.LocalBounds();
            foreach (var corner in new[] { local.min, local.max })
            {
                var p = transform.InverseTransformPoint(c.transform.TransformPoint(corner));
                if (b == null) b = new Bounds(p, Vector3.zero); else { var v = b.Value; v.Encapsulate(p); b = v; }
            }
        }
        return b ?? new Bounds(Vector3.zero, Vector3.one);
    }
    public void ResetCenterOfMass() => m_CustomCenter = false;
    public void ResetInertiaTensor() => m_CustomInertia = false;
    public bool IsSleeping() => m_Sleeping;
    public void Sleep() { m_Sleeping = true; m_Velocity = m_AngularVelocity = Vector3.zero; }
    public void WakeUp() => m_Sleeping = false;
    /// <summary>
    /// The transform moves at once, whereas Unity applies MovePosition during the next physics
    /// step; MoveRotation below does the same.
    /// </summary>
    public void MovePosition(Vector3 p) => transform.position = p;
    public void MoveRotation(Quaternion r) => transform.rotation = r;
    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    {
        if (isKinematic) return;
        switch (mode)
        {
            case ForceMode.Force: m_Force += force; break;
            case ForceMode.Acceleration: m_Force += force * mass; break;
            case ForceMode.Impulse: m_Impulse += force; break;
            default: m_Impulse += force * mass; break;
        }
        if (force != Vector3.zero) m_Sleeping = false;
    }
    public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(force), mode);
    public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
    {
        if (isKinematic) return;
        var inertial = mode == ForceMode.Acceleration || mode == ForceMode.VelocityChange;
        var t = inertial ? WorldInertia(torque, true) : torque;
        if (mode == ForceMode.Force || mode == ForceMode.Acceleration) m_Torque += t; else m_AngularImpulse += t;
        if (torque != Vector3.zero) m_Sleeping = false;
    }
    public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => AddTorque(transform.TransformDirection(torque), mode);
    public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
    {
        AddForce(force, mode);
        var torque = Vector3.Cross(position - worldCenterOfMass, force);
        if (mode == ForceMode.Acceleration || mode == ForceMode.VelocityChange) torque *= mass;
        AddTorque(torque, mode == ForceMode.Acceleration ? ForceMode.Force : mode == ForceMode.VelocityChange ? ForceMode.Impulse : mode);
    }
    public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
    {
        var center = worldCenterOfMass;
        var dir = center - (explosionPosition - Vector3.up * upwardsModifier);
        var dist = (center - explosionPosition).magnitude;
        if (explosionRadius > 0f && dist > explosionRadius) return;
        var falloff = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
        AddForce(dir.normalized * explosionForce * falloff, mode);
    }
    public Vector3 GetAccumulatedForce(float step) => m_Force + m_Impulse / step;
    public Vector3 GetAccumulatedForce() => GetAccumulatedForce(Time.fixedDeltaTime);
    public Vector3 GetAccumulatedTorque(float step) => m_Torque + m_AngularImpulse / step;
    public Vector3 GetAccumulatedTorque() => GetAccumulatedTorque(Time.fixedDeltaTime);
    public Vector3 GetPointVelocity(Vector3 worldPoint) => m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);
    public Vector3 GetRelativePointVelocity(Vector3 relativePoint) => GetPointVelocity(transform.TransformPoint(relativePoint));
    /// <summary>Torque to angular acceleration (or back) through the inertia tensor in world space.</summary>
    Vector3 WorldInertia(Vector3 v, bool multiply)
    {
        var r = rotation * inertiaTensorRotation;
        var local = Quaternion.Inverse(r) * v;
        var i = inertiaTensor;
        local = multiply ? Vector3.Scale(local, i) : new Vector3(i.x > 0 ? local.x / i.x : 0, i.y > 0 ? local.y / i.y : 0, i.z > 0 ? local.z / i.z : 0);
        return r * local;
    }
    internal void Step(float dt)
    {
        // constraints and freezeRotation are never read here, so frozen axes still gain velocity,
        // unlike in Unity, which holds them still.
        if (!isKinematic && !m_Sleeping)
        {
            m_Velocity += (m_Force * dt + m_Impulse) / mass;
            m_AngularVelocity += WorldInertia(m_Torque * dt + m_AngularImpulse, false);
            m_Velocity *= 1f / (1f + dt * linearDamping);
            m_AngularVelocity *= 1f / (1f + dt * angularDamping);
            m_Velocity = Vector3.ClampMagnitude(m_Velocity, maxLinearVelocity);
            m_AngularVelocity = Vector3.ClampMagnitude(m_AngularVelocity, maxAngularVelocity);
            if (m_Velocity.sqrMagnitude + m_AngularVelocity.sqrMagnitude < sleepThreshold * sleepThreshold) Sleep();
        }
        m_Force = m_Impulse = m_Torque = m_AngularImpulse = Vector3.zero;
    }
}
