// Stand-in for BepInEx's KeyboardShortcut (BepInEx cannot be had here): a main key with modifier keys, read from UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
{
    readonly KeyCode[] keys;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        => keys = mainKey == KeyCode.None ? [] : new[] { mainKey }.Concat((modifiers ?? []).Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => k)).ToArray();

    public static readonly KeyboardShortcut Empty = new(KeyCode.None);
    public KeyCode MainKey => keys is { Length: > 0 } ? keys[0] : KeyCode.None;
    public IEnumerable<KeyCode> Modifiers => (keys ?? []).Skip(1);

    public string Serialize() => string.Join(" + ", keys ?? []);
    public static KeyboardShortcut Deserialize(string str)
    {
        try
        {
            var parts = str.Split(['+', ',', ';', '|'], StringSplitOptions.RemoveEmptyEntries).Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p.Trim())).ToArray();
            return parts.Length == 0 ? Empty : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
        }
        catch (Exception e)
        {
            Debug.LogError("Failed to read keybind from settings: " + e.Message);
            return Empty;
        }
    }

    /// <summary>
    /// Only the listed modifiers are tested, so holding extra keys such as Ctrl still counts as a
    /// match. BepInEx's IsDown also fails when other modifier keys are held.
    /// </summary>
    bool ModifiersHeld() => Modifiers.All(Input.GetKey);
    /// <summary>Main key went down this frame while every modifier is held.</summary>
    public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

    public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Append(MainKey));
    public bool Equals(KeyboardShortcut other) => (keys ?? []).SequenceEqual(other.keys ?? []);
    public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
    public override int GetHashCode() => (keys ?? []).Aggregate(17, (h, k) => h * 31 + (int)k);
    public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
    public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
}
