// Stand-in for BepInEx's TomlTypeConverter (BepInEx cannot be had here): text form of setting values in .cfg files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BepInEx.Configuration;

public partial class TypeConverter
{
    public Func<object, Type, string> ConvertToString { get; set; }
    public Func<string, Type, object> ConvertToObject { get; set; }
}

public static partial class TomlTypeConverter
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static TypeConverter Num<T>(Func<string, T> parse) where T : IFormattable
        => new() { ConvertToString = (o, _) => ((T)o).ToString(null, Inv), ConvertToObject = (s, _) => parse(s) };

    static string Vector(params float[] v) => "{" + string.Join(",", v.Select((f, i) => $"\"{"xyzw"[i]}\":{f.ToString(Inv)}")) + "}";
    static float[] Vector(string s, int n)
    {
        var found = Regex.Matches(s, "\"([xyzw])\"\\s*:\\s*([-+0-9.eE]+)").ToDictionary(m => m.Groups[1].Value, m => float.Parse(m.Groups[2].Value, Inv));
        return Enumerable.Range(0, n).Select(i => found.TryGetValue("xyzw"[i].ToString(), out var f) ? f : 0).ToArray();
    }

    /// <summary>
    /// Only these types convert; for any other type, CanConvert is false and Bind throws. BepInEx
    /// also converts byte, sbyte, short, ushort, uint, ulong, decimal, Vector2, Vector4 and
    /// Quaternion.
    /// </summary>
    static readonly Dictionary<Type, TypeConverter> converters = new()
    {
        [typeof(string)] = new() { ConvertToString = (o, _) => Escape((string)o), ConvertToObject = (s, _) => Regex.IsMatch(s, "^\"?\\w:\\\\(?!\\\\)(?!.+\\\\\\\\)") ? s : Unescape(s) },
        [typeof(bool)] = new() { ConvertToString = (o, _) => ((bool)o).ToString(Inv).ToLowerInvariant(), ConvertToObject = (s, _) => bool.Parse(s) },
        [typeof(int)] = Num(s => int.Parse(s, Inv)),
        [typeof(long)] = Num(s => long.Parse(s, Inv)),
        [typeof(float)] = Num(s => float.Parse(s, Inv)),
        [typeof(double)] = Num(s => double.Parse(s, Inv)),
        [typeof(Enum)] = new() { ConvertToString = (o, _) => o.ToString(), ConvertToObject = (s, t) => Enum.Parse(t, s, true) },
        [typeof(KeyboardShortcut)] = new() { ConvertToString = (o, _) => ((KeyboardShortcut)o).Serialize(), ConvertToObject = (s, _) => KeyboardShortcut.Deserialize(s) },
        [typeof(Color)] = new() { ConvertToString = (o, _) => ColorUtility.ToHtmlStringRGBA((Color)o), ConvertToObject = (s, _) => ColorUtility.TryParseHtmlString("#" + s.Trim('"', ' '), out var c) ? c : throw new FormatException("Invalid color string, expected hex #RRGGBBAA") },
        [typeof(Vector3)] = new() { ConvertToString = (o, _) => { var v = (Vector3)o; return Vector(v.x, v.y, v.z); }, ConvertToObject = (s, _) => { var f = Vector(s, 3); return new Vector3(f[0], f[1], f[2]); } },
    };

    public static TypeConverter GetConverter(Type valueType)
    {
        if (valueType == null) throw new ArgumentNullException(nameof(valueType));
        return converters.TryGetValue(valueType.IsEnum ? typeof(Enum) : valueType, out var c) ? c : null;
    }
    public static bool CanConvert(Type type) => GetConverter(type) != null;

    public static string ConvertToString(object value, Type valueType)
        => (GetConverter(valueType) ?? throw new InvalidOperationException($"Cannot convert from type {valueType}")).ConvertToString(value, valueType);
    public static object ConvertToValue(string value, Type valueType)
        => (GetConverter(valueType) ?? throw new InvalidOperationException($"Cannot convert to type {valueType.Name}")).ConvertToObject(value, valueType);
    public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

    static string Escape(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace("\\", @"\\").Replace("\a", @"\a").Replace("\b", @"\b").Replace("\f", @"\f").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t").Replace("\v", @"\v").Replace("\\'", @"\'").Replace("\"", "\\\"");
    static string Unescape(string s)
    {
        if (!s.Contains('\\')) return s;
        var sb = new System.Text.StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
            char c = s[++i];
            sb.Append(c switch { 'a' => '\a', 'b' => '\b', 'f' => '\f', 'n' => '\n', 'r' => '\r', 't' => '\t', 'v' => '\v', _ => c });
        }
        return sb.ToString();
    }
}
