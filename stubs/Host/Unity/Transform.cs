// Stand-in for Unity's Transform and RectTransform (the engine is not available here): parent/child tree with local and world pose.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public partial class Transform : Component, IEnumerable
{
    internal readonly List<Transform> children = [];
    internal Transform parentField;
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    internal virtual void CopyFrom(Transform other)
    {
        localPosition = other.localPosition; localRotation = other.localRotation; localScale = other.localScale;
    }

    /// <summary>Takes the place of <paramref name="other"/> in the tree (AddComponent&lt;RectTransform&gt;).</summary>
    internal void TakePlace(Transform other)
    {
        CopyFrom(other);
        parentField = other.parentField;
        if (parentField != null) parentField.children[parentField.children.IndexOf(other)] = this;
        children.AddRange(other.children);
        foreach (var c in children) c.parentField = this;
        other.children.Clear();
    }

    public Transform parent { get => parentField; set => SetParent(value, true); }
    public Transform root => parentField == null ? this : parentField.root;
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    /// <summary>
    /// A root transform always reports 0 here and SetSiblingIndex ignores it, whereas Unity orders
    /// root objects within their scene.
    /// </summary>
    public int GetSiblingIndex() => parentField?.children.IndexOf(this) ?? 0;
    public void SetSiblingIndex(int index) { if (parentField == null) return; parentField.children.Remove(this); parentField.children.Insert(Mathf.Clamp(index, 0, parentField.children.Count), this); }
    public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.parentField) if (t == parent) return true; return false; }

    public void SetParent(Transform parent) => SetParent(parent, true);
    /// <summary>
    /// There is no check against making a transform its own ancestor, which Unity refuses with an
    /// error.
    /// </summary>
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        bool was = gameObject.activeInHierarchy;
        Vector3 pos = position; Quaternion rot = rotation;
        parentField?.children.Remove(this);
        parentField = parent;
        parent?.children.Add(this);
        if (worldPositionStays) { position = pos; rotation = rot; }
        if (was != gameObject.activeInHierarchy) Engine.ActivationChanged(gameObject, !was);
    }

    public Transform Find(string n)
    {
        var parts = n.Split('/');
        Transform t = this;
        foreach (var p in parts) if ((t = t.children.FirstOrDefault(c => c.name == p)) == null) return null;
        return t;
    }

    public Vector3 lossyScale => parentField == null ? localScale : Vector3.Scale(parentField.lossyScale, localScale);
    public Vector3 position
    {
        get => parentField == null ? localPosition : parentField.TransformPoint(localPosition);
        set => localPosition = parentField == null ? value : parentField.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parentField == null ? localRotation : parentField.rotation * localRotation;
        set => localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var s = lossyScale;
        var v = Quaternion.Inverse(rotation) * (p - position);
        return new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);
    }
}

public partial class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new(100, 100);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    /// <summary>
    /// Only sizeDelta and pivot are used, so anchors and the parent's size have no effect. Unity
    /// adds the anchor spread times the parent's size to sizeDelta.
    /// </summary>
    public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

    internal override void CopyFrom(Transform other)
    {
        base.CopyFrom(other);
        if (other is not RectTransform r) return;
        anchorMin = r.anchorMin; anchorMax = r.anchorMax; anchoredPosition = r.anchoredPosition; sizeDelta = r.sizeDelta; pivot = r.pivot;
    }
}
