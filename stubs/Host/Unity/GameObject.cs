// Stand-in for Unity's GameObject (the engine is not available here): a named holder of components in a transform tree.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public sealed partial class GameObject : Object
{
    internal readonly List<Component> components = [];
    bool active = true;
    Transform tf;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, Type.EmptyTypes) { }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        tf = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        Attach(tf);
        Engine.Register(this);
        foreach (var type in components) if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
    }

    // Copy made by Instantiate: same name, layer, tag and active flag; registered and woken by the caller.
    internal GameObject(GameObject source, bool rect)
    {
        name = source.name; layer = source.layer; tag = source.tag; active = source.active;
        tf = rect ? new RectTransform() : new Transform();
        Attach(tf);
    }

    public Transform transform => tf;
    public GameObject gameObject => this;
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted as a tag, and any int as a layer, whereas Unity rejects a tag that is
    /// not defined in its tag list and a layer outside 0 to 31.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (tf.parent is not { } p || p.gameObject.activeInHierarchy);
    /// <summary>
    /// A tag that is not defined simply compares unequal in this stub, unlike Unity, which reports
    /// an error for it.
    /// </summary>
    public bool CompareTag(string tag) => this.tag == tag;

    public void SetActive(bool value)
    {
        if (active == value) return;
        bool was = activeInHierarchy;
        active = value;
        if (was != activeInHierarchy) Engine.ActivationChanged(this, !was);
    }

    internal void Attach(Component c)
    {
        c.go = this;
        components.Add(c);
    }

    internal void ReplaceTransform(Transform replacement)
    {
        replacement.TakePlace(tf);
        components[components.IndexOf(tf)] = replacement;
        replacement.go = this;
        tf.destroyed = true;
        tf = replacement;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        if (componentType == typeof(RectTransform))
        {
            if (tf is not RectTransform) ReplaceTransform(new RectTransform());
            return tf;
        }
        var c = (Component)Activator.CreateInstance(componentType, true);
        Attach(c);
        Engine.Added(c);
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(components.OfType<T>()); }
    public Component[] GetComponents(Type type) => components.Where(type.IsInstanceOfType).ToArray();

    internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (var child in tf.children.ToList())
            foreach (var g in child.gameObject.SelfAndDescendants(includeInactive)) yield return g;
    }

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.components.OfType<T>()).FirstOrDefault();
    public Component GetComponentInChildren(Type type, bool includeInactive = false) => SelfAndDescendants(includeInactive).SelectMany(g => g.components).FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
    public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

    internal IEnumerable<GameObject> SelfAndAncestors()
    {
        for (var t = tf; t != null; t = t.parent) yield return t.gameObject;
    }

    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) => SelfAndAncestors().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).FirstOrDefault();
    public Component GetComponentInParent(Type type) => SelfAndAncestors().SelectMany(g => g.components).FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => SelfAndAncestors().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

    /// <summary>
    /// A name containing '/' is compared whole against object names in this stub, whereas Unity
    /// treats it as a path through the hierarchy.
    /// </summary>
    public static GameObject Find(string name) => Engine.Find<GameObject>(false).FirstOrDefault(g => g.name == name);
}
