// Stand-in for Unity's Object (the engine is not available here): identity, fake-null after Destroy, Instantiate/Destroy/Find.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum FindObjectsInactive { Exclude, Include }
public enum FindObjectsSortMode { None, InstanceID }
public partial class Object
{
    static int nextId;
    int id = ++nextId;

    public Object() => Engine.Track(this);
    internal bool destroyed;
    public virtual string name { get; set; } = "";

    public int GetInstanceID() => id;
    public override int GetHashCode() => id;
    public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
    public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";

    static bool Alive(Object o) => o is not null && !o.destroyed;
    public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => Alive(o);

    /// <summary>Shallow copy used by Instantiate; a fresh instance id is not needed for plain data holders.</summary>
    internal Object CloneShallow()
    {
        var copy = (Object)MemberwiseClone();
        copy.id = ++nextId;
        Engine.Track(copy);
        return copy;
    }

    public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, false, (position, rotation));
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, (position, rotation));
    public static Object Instantiate(Object original) => Engine.Clone(original, null, false, null);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Engine.Clone(original, null, false, (position, rotation));

    public static void Destroy(Object obj) => Engine.ScheduleDestroy(obj);
    public static void Destroy(Object obj, float t) => Engine.ScheduleDestroy(obj, t);
    public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
    /// <summary>
    /// The allowDestroyingAssets argument is ignored here, whereas Unity refuses to destroy an
    /// asset unless it is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Engine.DestroyNow(obj);
    /// <summary>
    /// Does nothing in this stub, whereas Unity keeps the target alive across scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
    public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        => Engine.Find<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
    public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find<T>(false).ToArray();
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.Find<T>(includeInactive).ToArray();
    public static T FindObjectOfType<T>() where T : Object => Engine.Find<T>(false).FirstOrDefault();
}

/// <summary>Marks a private field of a script as copied by Instantiate.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed partial class SerializeField : Attribute { }

public partial class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
}
