// Stand-in for Unity's Component, Behaviour and MonoBehaviour (the engine is not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public partial class Component : Object
{
    internal GameObject go;
    public GameObject gameObject => go;
    public Transform transform => go?.transform;
    /// <summary>
    /// A component with no GameObject gives a null name here and ignores a new one. In Unity every
    /// component belongs to a GameObject, so this case does not arise there.
    /// </summary>
    public override string name { get => go?.name; set { if (go != null) go.name = value; } }
    public string tag { get => go?.tag; set => go.tag = value; }
    public bool CompareTag(string tag) => go.CompareTag(tag);

    public T GetComponent<T>() => go.GetComponent<T>();
    public Component GetComponent(Type type) => go.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public void GetComponents<T>(List<T> results) => go.GetComponents(results);
    public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
    public void GetComponentsInChildren<T>(List<T> results) => go.GetComponentsInChildren(results);
    public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
}

public partial class Behaviour : Component
{
    bool on = true;
    public bool enabled
    {
        get => on;
        set
        {
            if (on == value) return;
            on = value;
            if (go != null && go.activeInHierarchy) Engine.EnabledChanged(this, value);
        }
    }
    internal void SetEnabledSilently(bool value) => on = value;
    public bool isActiveAndEnabled => on && go != null && go.activeInHierarchy;
}

public partial class MonoBehaviour : Behaviour
{
    internal bool awoken, started;
}
