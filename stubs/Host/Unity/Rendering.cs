// Stand-in for Unity's rendering types (the engine is not available here): textures, sprites, materials, renderers, meshes and the screen
// are inert data holders; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public partial class Texture : Object
{
    public virtual int width { get; set; }
    public virtual int height { get; set; }
}

public partial class Texture2D : Texture
{
    Color32[] pixels;
    public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
    public Color32[] GetPixels32() => (Color32[])pixels.Clone();
    /// <summary>
    /// Does nothing here, whereas Unity uploads the pixel data to the GPU.
    /// </summary>
    public void Apply() { }
}

public partial class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; } = 100;
    /// <summary>
    /// The box is always centred on zero whatever the pivot, unlike Unity, where the centre moves
    /// with the pivot. For example, a bottom-left pivot on a 200 by 100 pixel sprite at 100 pixels
    /// per unit gives Unity a centre of (1, 0.5).
    /// </summary>
    public Bounds bounds => new(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100)
        => new() { texture = texture, rect = rect, pivot = new(rect.width * pivot.x, rect.height * pivot.y), pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
}

public partial class Shader : Object
{
    static readonly Dictionary<string, int> ids = [];
    /// <summary>
    /// Any name gives a new shader and never null, unlike Unity, which returns null for a shader it
    /// cannot find.
    /// </summary>
    public static Shader Find(string name) => new() { name = name };
    public static int PropertyToID(string name) => ids.TryGetValue(name, out var id) ? id : ids[name] = ids.Count + 1;
}

public partial class Material : Object
{
    readonly Dictionary<int, object> values = [];
    public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
    public Material(Material source) { shader = source.shader; name = source.name; foreach (var kv in source.values) values[kv.Key] = kv.Value; }
    public Shader shader { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public bool HasProperty(string name) => values.ContainsKey(Shader.PropertyToID(name));
    public bool HasProperty(int nameID) => values.ContainsKey(nameID);
    public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
    public void SetColor(int nameID, Color value) => values[nameID] = value;
    public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    public Color GetColor(int nameID) => values.TryGetValue(nameID, out var v) && v is Color c ? c : Color.white;
    public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
    public void SetFloat(int nameID, float value) => values[nameID] = value;
    public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
    public float GetFloat(int nameID) => values.TryGetValue(nameID, out var v) && v is float f ? f : 0;
}

public partial class Mesh : Object
{
    public Bounds bounds { get; set; } = new(Vector3.zero, Vector3.one);
}

public partial class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public partial class Renderer : Component
{
    public bool enabled { get; set; } = true;
    public Material[] sharedMaterials { get; set; } = [];
    public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = value == null ? [] : [value]; }
    /// <summary>
    /// These return the shared material and array themselves, whereas Unity's material and
    /// materials make per-renderer copies on first access, so a change here reaches every user of
    /// the shared material.
    /// </summary>
    public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
    /// <summary>
    /// Only the mesh size times the lossy scale is used here, with rotation and mesh centre
    /// ignored, whereas Unity gives the world-space box around the rotated mesh.
    /// </summary>
    public virtual Bounds bounds => new(transform.position, Vector3.Scale(transform.lossyScale, GetComponent<MeshFilter>()?.sharedMesh?.bounds.size ?? Vector3.one));
}

public partial class MeshRenderer : Renderer { }

public partial class LineRenderer : Renderer
{
    Vector3[] points = [];
    public float widthMultiplier { get; set; } = 1;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
    public void SetPosition(int index, Vector3 position) => points[index] = position;
    public Vector3 GetPosition(int index) => points[index];
    public void SetPositions(Vector3[] positions) => points = (Vector3[])positions.Clone();
}

public static partial class Screen
{
    /// <summary>
    /// These are plain settable values, whereas Unity's screen size is read-only and follows the
    /// actual window.
    /// </summary>
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

public static partial class Resources
{
    static readonly Material defaultLine = new(Shader.Find("Legacy Shaders/Particles/Alpha Blended Premultiply")) { name = "Default-Line" };
    /// <summary>Every live object of a type, the built-in Default-Line material included.</summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object { GC.KeepAlive(defaultLine); return Engine.All<T>().ToArray(); }
}
