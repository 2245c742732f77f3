// Stand-in for Unity's physics (the engine is not available here): sphere, capsule and box colliders answering overlap and ray queries;
// rigidbodies only hold their state (no simulation).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public partial struct LayerMask
{
    // Unity's built-in layers and Valheim's named ones.
    static readonly string[] names = new string[32];
    static LayerMask()
    {
        foreach (var (i, n) in new[] { (0, "Default"), (1, "TransparentFX"), (2, "Ignore Raycast"), (4, "Water"), (5, "UI"), (8, "effect"), (9, "character"),
            (10, "piece"), (11, "terrain"), (12, "item"), (13, "ghost"), (14, "character_trigger"), (15, "static_solid"), (16, "piece_nonsolid"),
            (17, "character_net"), (18, "character_ghost"), (19, "hitbox"), (20, "skybox"), (21, "Default_small"), (22, "WaterVolume"), (23, "weapon"),
            (24, "blocker"), (25, "pathblocker"), (26, "viewblock"), (27, "character_noenv"), (28, "vehicle"), (29, "smoke") }) names[i] = n;
    }
    public int value { get; set; }
    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int intVal) => new() { value = intVal };
    public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
}

public partial struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
    public Transform transform => collider ? collider.transform : null;
}

public partial class Rigidbody : Component
{
    public Vector3 linearVelocity { get; set; }
    /// <summary>
    /// Position and rotation read and write the transform at once here. In Unity, a position or
    /// rotation set on the rigidbody reaches the transform only after the next physics step.
    /// </summary>
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
}

public abstract partial class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public abstract Bounds bounds { get; }
    /// <summary>Distance from the point to the surface (negative inside, or 0 for boxes).</summary>
    internal abstract float Distance(Vector3 p);
    /// <summary>Entry distance of a ray (unit direction), or null.</summary>
    internal abstract (float t, Vector3 normal)? Cast(Vector3 origin, Vector3 dir);
    public Vector3 ClosestPoint(Vector3 position) => ClosestOnSurface(position);
    internal abstract Vector3 ClosestOnSurface(Vector3 p);

    protected float MaxScale(params int[] axes) { var s = transform.lossyScale; return axes.Max(a => Math.Abs(s[a])); }

    internal static (float t, Vector3 normal)? Sphere(Vector3 c, float r, Vector3 o, Vector3 d)
    {
        var oc = o - c;
        float b = Vector3.Dot(oc, d), q = oc.sqrMagnitude - r * r;
        if (q <= 0) return null; // starts inside: not reported, as in Unity
        float h = b * b - q;
        if (h < 0) return null;
        float t = -b - MathF.Sqrt(h);
        return t < 0 ? null : (t, (o + d * t - c).normalized);
    }
}

public partial class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    Vector3 C => transform.TransformPoint(center);
    float R => radius * MaxScale(0, 1, 2);
    public override Bounds bounds => new(C, Vector3.one * (2 * R));
    internal override float Distance(Vector3 p) => (p - C).magnitude - R;
    internal override Vector3 ClosestOnSurface(Vector3 p) => Distance(p) <= 0 ? p : C + (p - C).normalized * R;
    internal override (float t, Vector3 normal)? Cast(Vector3 o, Vector3 d) => Sphere(C, R, o, d);
}

public partial class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2;
    public int direction { get; set; } = 1;

    (Vector3 a, Vector3 b, float r) World()
    {
        var axis = Vector3.zero; axis[direction] = 1;
        float r = radius * MaxScale(Enumerable.Range(0, 3).Where(i => i != direction).ToArray());
        float half = Math.Max(0, height * Math.Abs(transform.lossyScale[direction]) / 2 - r);
        var c = transform.TransformPoint(center);
        var up = transform.rotation * axis;
        return (c - up * half, c + up * half, r);
    }
    static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        var ab = b - a; float l = ab.sqrMagnitude;
        return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
    }
    public override Bounds bounds { get { var (a, b, r) = World(); var bb = new Bounds(a, Vector3.one * 2 * r); bb.Encapsulate(new Bounds(b, Vector3.one * 2 * r)); return bb; } }
    internal override float Distance(Vector3 p) { var (a, b, r) = World(); return (p - OnSegment(a, b, p)).magnitude - r; }
    internal override Vector3 ClosestOnSurface(Vector3 p) { var (a, b, r) = World(); var s = OnSegment(a, b, p); return (p - s).magnitude <= r ? p : s + (p - s).normalized * r; }
    internal override (float t, Vector3 normal)? Cast(Vector3 o, Vector3 d)
    {
        var (a, b, r) = World();
        if (Distance(o) <= 0) return null;
        (float t, Vector3 normal)? best = null;
        void Take((float t, Vector3 normal)? h) { if (h is { } x && (best == null || x.t < best.Value.t)) best = x; }
        Take(Sphere(a, r, o, d));
        Take(Sphere(b, r, o, d));
        // Side of the cylinder between the end caps.
        var ba = b - a; var oa = o - a;
        float baba = ba.sqrMagnitude, bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
        float A = baba - bard * bard, B = baba * Vector3.Dot(oa, d) - baoa * bard, C = baba * oa.sqrMagnitude - baoa * baoa - r * r * baba;
        float h = B * B - A * C;
        if (A > 1e-9f && h >= 0)
        {
            float t = (-B - MathF.Sqrt(h)) / A, y = baoa + t * bard;
            if (t >= 0 && y > 0 && y < baba) { var p = o + d * t; Take((t, (p - OnSegment(a, b, p)).normalized)); }
        }
        return best;
    }
}

public partial class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    Vector3 Half => Vector3.Scale(size, transform.lossyScale) * 0.5f is var h ? new(Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z)) : default;
    Vector3 C => transform.TransformPoint(center);
    Vector3 Local(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - C);
    public override Bounds bounds
    {
        get
        {
            var h = Half; var b = new Bounds(C, Vector3.zero);
            for (int i = 0; i < 8; i++) b.Encapsulate(C + transform.rotation * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
            return b;
        }
    }
    internal override float Distance(Vector3 p) => (p - ClosestOnSurface(p)).magnitude;
    internal override Vector3 ClosestOnSurface(Vector3 p)
    {
        var l = Local(p); var h = Half;
        return C + transform.rotation * new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
    }
    internal override (float t, Vector3 normal)? Cast(Vector3 o, Vector3 d)
    {
        var lo = Local(o); var ld = Quaternion.Inverse(transform.rotation) * d; var h = Half;
        float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0;
        for (int i = 0; i < 3; i++)
        {
            if (Math.Abs(ld[i]) < 1e-9f) { if (Math.Abs(lo[i]) > h[i]) return null; continue; }
            float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
            float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
            if (near > tmin) { tmin = near; axis = i; sign = ld[i] > 0 ? -1 : 1; }
            tmax = Math.Min(tmax, far);
        }
        if (tmin > tmax || tmin < 0 || axis < 0) return null; // misses, or starts inside
        var n = Vector3.zero; n[axis] = sign;
        return (tmin, transform.rotation * n);
    }
}

public static partial class Physics
{
    public const int DefaultRaycastLayers = ~(1 << 2);
    public const int AllLayers = -1;
    public static bool queriesHitTriggers { get; set; } = true;

    static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
    {
        bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
        return Engine.Find<Collider>(false).Where(c => c.enabled && (mask & 1 << c.gameObject.layer) != 0 && (triggers || !c.isTrigger));
    }

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Colliders(layerMask, queryTriggerInteraction).Where(c => c.Distance(position) <= radius).ToArray();
    public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Colliders(layerMask, queryTriggerInteraction).Where(c => CapsuleTouches(c, point0, point1, radius)).ToArray();
    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

    // Samples the capsule's segment densely enough for its radius.
    static bool CapsuleTouches(Collider c, Vector3 a, Vector3 b, float r)
    {
        int steps = Math.Max(1, (int)MathF.Ceiling((b - a).magnitude / Math.Max(r, 0.05f)));
        for (int i = 0; i <= steps; i++) if (c.Distance(Vector3.Lerp(a, b, i / (float)steps)) <= r) return true;
        return false;
    }

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var d = direction.normalized;
        var hits = new List<RaycastHit>();
        foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            if (c.Cast(origin, d) is { } h && h.t <= maxDistance)
                hits.Add(new RaycastHit { point = origin + d * h.t, normal = h.normal, distance = h.t, collider = c });
        return hits.ToArray();
    }
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
        return hits.Length > 0;
    }
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
}
