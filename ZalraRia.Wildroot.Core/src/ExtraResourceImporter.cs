/*
 * Parses a text of JSON objects, separated only by whitespace or semicolons, into extra resource
 * definitions that are checked against a prefab catalog. Blocks cuts the text into brace-balanced
 * object substrings, and Parse loads each one with a depth limit and a ban on duplicate
 * properties. ReadText enforces the text fields. An object with a bad field is skipped and its
 * reason reported. Null or oversized text, a bad object boundary, too many objects or a JSON
 * reader error fails the whole import, and no definitions are returned.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalraRia.Wildroot;

public static class ExtraResourceImporter
{
    /// <summary>
    /// Returns success together with the definitions that passed, or failure with an empty list;
    /// either way the report carries every skip message collected so far.
    /// </summary>
    public static ExtraResourceImportResult Parse(string text, IPrefabCatalog prefabs)
    {
        // A null catalog throws to the caller instead of being reported as a failed import.
        if (prefabs is null) throw new ArgumentNullException(nameof(prefabs));
        var definitions = new List<ExtraResourceDefinition>();
        var report = new List<string>();
        try
        {
            // The limit is in characters, so a text of 1,048,577 characters or a null text ends in
            // the outer catch as a failed import.
            if (text is null || text.Length > 1048576)
                throw new ArgumentException("Extra resource size exceeded");
            // Blocks runs lazily, so its boundary errors come from the foreach itself, outside the
            // inner try, and reach the outer catch, which drops the definitions already accepted.
            foreach (var block in Blocks(text))
            {
                try
                {
                    // A JsonException from this load does not match the per-object filter below,
                    // so malformed JSON in one object fails the whole import.
                    using var reader = new JsonTextReader(new System.IO.StringReader(block)) { MaxDepth = 32 };
                    var obj = JObject.Load(reader, new JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                    });
                    string prefab = ReadText(obj, "prefabName");
                    // The PE_Fake test runs before any other field is read, so such objects are
                    // dropped silently and the rest of their fields need not be valid.
                    if (prefab.StartsWith("PE_Fake", StringComparison.Ordinal)) continue;
                    string name = ReadText(obj, "resourceName");
                    // Only an integer token passes, so 5.0 or "5" is rejected; an integer outside
                    // the Int32 range makes Value<int> throw OverflowException, which skips just
                    // this object.
                    if (obj["resourceCost"] is not { Type: JTokenType.Integer })
                        throw new ArgumentException("Cost must be an integer");
                    int cost = obj["resourceCost"].Value<int>();
                    // The cost must be at least 1, and both the prefab and the item must resolve
                    // in the catalog.
                    if (cost <= 0 || !prefabs.HasPrefab(prefab) || !prefabs.HasItem(name))
                        throw new ArgumentException("Unresolved prefab/material or nonpositive cost");
                    if (obj["groundOnly"] is not { Type: JTokenType.Boolean })
                        throw new ArgumentException("groundOnly must be boolean");
                    // pieceName and pieceDescription must also be JSON strings, or the object is
                    // skipped.
                    definitions.Add(new ExtraResourceDefinition(prefab, name, cost,
                        obj["groundOnly"].Value<bool>(), ReadText(obj, "pieceName"), ReadText(obj, "pieceDescription")));
                }
                catch (Exception ex) when (ex is ArgumentException or OverflowException or FormatException)
                {
                    report.Add("Skipped extra resource: " + ex.Message);
                }
            }
            // This still counts as success when every object was skipped or the text held only
            // separators.
            return new ExtraResourceImportResult(true, definitions, report);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            report.Add(ex.Message);
            return new ExtraResourceImportResult(false, Array.Empty<ExtraResourceDefinition>(), report);
        }
    }

    /// <summary>
    /// A missing property, a JSON null or a number all fail here; an empty string passes.
    /// </summary>
    private static string ReadText(JObject obj, string name)
    {
        if (obj[name] is not { Type: JTokenType.String }) throw new ArgumentException(name + " must be text");
        return obj[name].Value<string>() ?? "";
    }

    /// <summary>
    /// Yields each top-level object as raw text and skips whitespace and ';' between objects.
    /// </summary>
    private static IEnumerable<string> Blocks(string text)
    {
        int i = 0, count = 0;
        for (; ; )
        {
            while (i < text.Length && (char.IsWhiteSpace(text[i]) || text[i] == ';')) i++;
            if (i == text.Length) yield break;
            // Anything other than '{' at an object start, such as a bare array or stray text,
            // fails; the 4097th object fails too.
            if (text[i] != '{' || ++count > 4096)
                throw new ArgumentException("Invalid extra-resource object boundary");
            // The depth counter is reset for each object, and the scan resumes from where the last
            // object ended.
            int start = i, depth = 0; bool quote = false, escape = false;
            while (i < text.Length)
            {
                char c = text[i];
                // Braces inside string literals are ignored, and a backslash escape keeps an
                // escaped quote from ending the string.
                if (quote)
                {
                    if (escape) escape = false;
                    else if (c == '\\') escape = true;
                    else if (c == '"') quote = false;
                }
                else if (c == '"') quote = true;
                else if (c == '{') depth++;
                else if (c == '}' && --depth == 0) { i++; break; }
                i++;
            }
            // For example, the text {"a":1 ends with depth 1 and is reported as truncated instead
            // of being passed to the JSON reader.
            if (depth != 0 || quote) throw new ArgumentException("Truncated extra-resource object");
            // The substring includes the closing brace, because i was advanced past it before the
            // break.
            yield return text.Substring(start, i - start);
        }
    }
}
