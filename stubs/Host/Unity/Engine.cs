// Stand-in for Unity's player loop (the engine is not available here): object registry, Awake/OnEnable/Start/Update/LateUpdate/OnDisable/OnDestroy,
// Instantiate (copy of a GameObject tree and its components) and Destroy. The host drives it with Engine.Frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static partial class Engine
{
    static readonly List<WeakReference<Object>> objects = [];
    static readonly List<GameObject> scene = [];
    static readonly List<(Object target, float at)> pendingDestroy = [];
    static readonly Dictionary<(Type, string), MethodInfo> messages = [];
    static float fixedClock;

    internal static void Track(Object o)
    {
        if (objects.Count > 4096 && objects.Count % 4096 == 0) objects.RemoveAll(w => !w.TryGetTarget(out _));
        objects.Add(new WeakReference<Object>(o));
    }
    internal static void Register(GameObject g) => scene.Add(g);

    /// <summary>Advances time by <paramref name="deltaTime"/> seconds and runs one frame: Start, FixedUpdate, Update, LateUpdate, then pending destroys.</summary>
    public static void Frame(float deltaTime)
    {
        Time.unscaledDeltaTime = deltaTime;
        Time.unscaledTime += deltaTime;
        Time.deltaTime = deltaTime * Time.timeScale;
        Time.time += Time.deltaTime;
        Time.frameCount++;
        foreach (var b in Running()) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
        // Unity caps a frame's delta by Time.maximumDeltaTime, which bounds how many FixedUpdate
        // steps one long frame runs. Unity also returns fixedDeltaTime from Time.deltaTime inside
        // FixedUpdate. Here the step count is unbounded and Time.deltaTime keeps the frame's
        // value.
        for (fixedClock += Time.deltaTime; fixedClock >= Time.fixedDeltaTime; fixedClock -= Time.fixedDeltaTime)
            foreach (var b in Running()) if (b.isActiveAndEnabled) Send(b, "FixedUpdate");
        foreach (var b in Running()) if (b.isActiveAndEnabled) Send(b, "Update");
        foreach (var b in Running()) if (b.isActiveAndEnabled) Send(b, "LateUpdate");
        Input.EndFrame();
        var due = pendingDestroy.Where(p => p.at <= Time.time).ToList();
        pendingDestroy.RemoveAll(p => p.at <= Time.time);
        foreach (var (target, _) in due) DestroyNow(target);
    }

    static List<MonoBehaviour> Running() => scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => b.awoken).ToList();

    static MethodInfo Message(Type type, string name)
    {
        if (messages.TryGetValue((type, name), out var m)) return m;
        for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return messages[(type, name)] = m;
    }

    /// <summary>Calls a Unity message (Awake, Start, Update, ...) if the behaviour declares it; exceptions are logged as Unity does.</summary>
    internal static void Send(MonoBehaviour b, string name)
    {
        var m = Message(b.GetType(), name);
        if (m == null) return;
        // A Start that returns IEnumerator is only called, so its body never runs. Unity runs such
        // a Start as a coroutine.
        try { m.Invoke(b, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }

    internal static void Added(Component c)
    {
        if (c is MonoBehaviour b && c.go.activeInHierarchy) Wake(b);
    }

    static void Wake(MonoBehaviour b)
    {
        if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
        if (b.enabled && !b.destroyed) Send(b, "OnEnable");
    }

    // Subtree nodes whose activeInHierarchy follows the given root's state.
    static IEnumerable<GameObject> Followers(GameObject root)
    {
        yield return root;
        foreach (var child in root.transform.children.ToList())
            if (child.gameObject.activeSelf) foreach (var g in Followers(child.gameObject)) yield return g;
    }

    internal static void ActivationChanged(GameObject g, bool nowActive)
    {
        foreach (var node in Followers(g).ToList())
            foreach (var b in node.components.OfType<MonoBehaviour>().ToList())
                if (nowActive) Wake(b);
                else if (b.awoken && b.enabled) Send(b, "OnDisable");
    }

    internal static void EnabledChanged(Behaviour b, bool enabled)
    {
        if (b is not MonoBehaviour m || !m.awoken) return;
        // This is sent even while the GameObject is inactive. Unity sends OnEnable and OnDisable
        // for an enabled change only when the GameObject is active in the hierarchy.
        Send(m, enabled ? "OnEnable" : "OnDisable");
    }

    internal static void ScheduleDestroy(Object obj, float delay = 0)
    {
        if (obj) pendingDestroy.Add((obj, Time.time + delay));
    }

    internal static void DestroyNow(Object obj)
    {
        // Destroying a Transform is silently ignored here. Unity logs an error and keeps it.
        if (!obj || obj is Transform) return;
        if (obj is GameObject g)
        {
            foreach (var child in g.transform.children.ToList()) DestroyNow(child.gameObject);
            bool active = g.activeInHierarchy;
            foreach (var c in g.components.ToList())
                if (c is MonoBehaviour b && b.awoken) { if (active && b.enabled) Send(b, "OnDisable"); Send(b, "OnDestroy"); }
            g.transform.parent?.children.Remove(g.transform);
            foreach (var c in g.components) c.destroyed = true;
            scene.Remove(g);
        }
        else if (obj is Component c)
        {
            if (c is MonoBehaviour b && b.awoken) { if (b.isActiveAndEnabled) Send(b, "OnDisable"); Send(b, "OnDestroy"); }
            c.go.components.Remove(c);
        }
        obj.destroyed = true;
    }

    internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
    {
        if (typeof(T) == typeof(GameObject)) return scene.Where(g => includeInactive || g.activeInHierarchy).Cast<T>().ToList();
        if (typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T).IsInterface)
            return scene.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToList();
        return All<T>();
    }

    /// <summary>Every live object of a type, assets included (Resources.FindObjectsOfTypeAll).</summary>
    internal static List<T> All<T>() where T : Object
    {
        var found = new List<T>();
        foreach (var w in objects) if (w.TryGetTarget(out var o) && o is T t && o) found.Add(t);
        return found;
    }

    // ---- Instantiate ----

    internal static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3 pos, Quaternion rot)? pose)
    {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        var root = original switch { GameObject g => g, Component c => c.go, _ => null };
        if (root == null)
        {
            var copy = original is Material m ? new Material(m) : original.CloneShallow();
            copy.name = original.name + "(Clone)";
            return copy;
        }
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var made = new List<GameObject>();
        var pairs = new List<(Component src, Component copy)>();
        var top = CopyTree(root, map, made, pairs);
        top.name = root.name + "(Clone)";
        foreach (var (src, copy) in pairs) CopyFields(src, copy, map);
        var t = top.transform;
        if (parent != null) t.SetParent(parent, worldPositionStays);
        if (pose is { } p) t.SetPositionAndRotation(p.pos, p.rot);
        else if (parent == null) t.SetPositionAndRotation(root.transform.position, root.transform.rotation);
        foreach (var g in made) Register(g);
        if (top.activeInHierarchy) ActivationChanged(top, true);
        return (Object)map[original];
    }

    static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<GameObject> made, List<(Component, Component)> pairs)
    {
        var g = new GameObject(src, src.transform is RectTransform);
        made.Add(g);
        map[src] = g;
        map[src.transform] = g.transform;
        g.transform.CopyFrom(src.transform);
        foreach (var c in src.components)
        {
            if (c is Transform) continue;
            var copy = (Component)Activator.CreateInstance(c.GetType(), true);
            if (c is Behaviour b) ((Behaviour)copy).SetEnabledSilently(b.enabled);
            g.Attach(copy);
            map[c] = copy;
            pairs.Add((c, copy));
        }
        foreach (var child in src.transform.children)
        {
            var ct = CopyTree(child.gameObject, map, made, pairs).transform;
            ct.parentField = g.transform;
            g.transform.children.Add(ct);
        }
        return g;
    }

    // As Unity copies a component: engine components keep all their state; scripts get their serialized fields (public or [SerializeField],
    // of serializable types), the rest stays as a new instance has it. References to the original's own objects point at their copies;
    // arrays, lists and [Serializable] classes are copied, not shared.
    static void CopyFields(Component src, Component copy, Dictionary<object, object> map)
    {
        for (var t = src.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
        {
            bool engine = (t.Namespace ?? "").StartsWith("UnityEngine") || (t.Namespace ?? "").StartsWith("TMPro");
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsInitOnly && (engine || (f.IsPublic && (f.Attributes & FieldAttributes.NotSerialized) == 0 || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType)))
                    f.SetValue(copy, Copy(f.GetValue(src), map));
        }
    }

    /// <summary>
    /// Any struct, multidimensional array and nested container (int[][], List&lt;int[]&gt;) passes
    /// here and gets copied. Unity serializes none of these, so its copy keeps a new instance's
    /// value.
    /// </summary>
    static bool Serializable(Type t) => t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
        || t.IsArray && Serializable(t.GetElementType())
        || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0])
        || Plain(t);
    static bool Plain(Type t) => t.IsClass && (t.Attributes & TypeAttributes.Serializable) != 0 && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System");

    static object Copy(object v, Dictionary<object, object> map)
    {
        if (v == null || v is string || v.GetType().IsValueType) return v;
        if (map.TryGetValue(v, out var mapped)) return mapped;
        if (v is Object) return v;
        var type = v.GetType();
        if (v is Array a)
        {
            var copy = (Array)a.Clone();
            map[v] = copy;
            for (int i = 0; i < copy.Length; i++) copy.SetValue(Copy(copy.GetValue(i), map), i);
            return copy;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var copy = (IList)Activator.CreateInstance(type);
            map[v] = copy;
            foreach (var item in (IList)v) copy.Add(Copy(item, map));
            return copy;
        }
        if (Plain(type))
        {
            // The memberwise clone keeps private unmarked fields, and the map makes fields that
            // shared one instance share its copy. Unity copies only serialized fields of such a
            // class, and copies shared instances separately.
            var copy = MemberwiseCloneOf(v);
            map[v] = copy;
            for (var t = type; t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType) f.SetValue(copy, Copy(f.GetValue(copy), map));
            return copy;
        }
        return v;
    }

    static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    static object MemberwiseCloneOf(object v) => memberwiseClone.Invoke(v, null);
}
