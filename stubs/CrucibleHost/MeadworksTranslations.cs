// Stand-in: working replacement for Crucible's translations (the maker's framework, not available here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Newtonsoft.Json;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>The texts loaded for one language, with English behind them; Revision grows on every reload.</summary>
public sealed class TranslationTable
{
    internal Dictionary<string, string> Selected = new(StringComparer.Ordinal);
    internal Dictionary<string, string> English = new(StringComparer.Ordinal);
    public long Revision { get; internal set; }
}

/// <summary>
/// An add-on's texts: one JSON object of key → text per language, <c>&lt;Language&gt;.json</c>, shipped in one
/// folder and overridden key by key from a second folder the player may edit. Missing keys fall back to English,
/// then to the key itself.
/// </summary>
public sealed class MeadworksTranslations : IDisposable
{
    private readonly string domain, shipped, overrides;
    private readonly ManualLogSource log;
    private string loadedLanguage;
    private DateTime stamp;
    private long checkedAt;

    private MeadworksTranslations(string domain, string shipped, string overrides, ManualLogSource log)
    { this.domain = domain; this.shipped = shipped; this.overrides = overrides; this.log = log; }

    public static MeadworksTranslations Register(BepInPlugin owner, string domain, string shipped, string overrides, ManualLogSource log)
        => new(domain, shipped, overrides, log);

    /// <summary>Auto follows the game's language; a language name overrides it for this add-on.</summary>
    public string LanguageSetting { get; set; } = "Auto";

    public string Language => string.IsNullOrEmpty(LanguageSetting) || LanguageSetting == "Auto"
        ? Localization.instance?.GetSelectedLanguage() ?? "English" : LanguageSetting;

    public TranslationTable Translations { get; } = new();

    public string Text(string key)
    {
        if (loadedLanguage != Language) Load();
        return Translations.Selected.TryGetValue(key, out string text) || Translations.English.TryGetValue(key, out text) ? text : key;
    }

    public string Format(string key, params object[] arguments) => string.Format(CultureInfo.InvariantCulture, Text(key), arguments);

    /// <summary>Reloads when the language changed or, checked once a second, when a text file changed.</summary>
    public void Update()
    {
        if (loadedLanguage != Language) { Load(); return; }
        long now = Environment.TickCount64;
        if (now - checkedAt < 1000) return;
        checkedAt = now;
        if (Stamp(loadedLanguage) != stamp) Load();
    }

    /// <summary>Writes the shipped English texts for translators and returns the file written.</summary>
    public string ExportEnglish()
    {
        Directory.CreateDirectory(overrides);
        string path = Path.Combine(overrides, "English.reference.json");
        File.WriteAllText(path, JsonConvert.SerializeObject(Read(Path.Combine(shipped, "English.json")), Formatting.Indented));
        return path;
    }

    public void Dispose()
    {
        Translations.Selected = new(StringComparer.Ordinal);
        Translations.English = new(StringComparer.Ordinal);
        loadedLanguage = null;
    }

    private void Load()
    {
        string language = Language;
        Translations.English = Merge("English");
        Translations.Selected = language == "English" ? Translations.English : Merge(language);
        loadedLanguage = language;
        stamp = Stamp(language);
        Translations.Revision++;
    }

    private Dictionary<string, string> Merge(string language)
    {
        var texts = Read(Path.Combine(shipped, language + ".json"));
        foreach (var pair in Read(Path.Combine(overrides, language + ".json"))) texts[pair.Key] = pair.Value;
        return texts;
    }

    private Dictionary<string, string> Read(string path)
    {
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(path)) return texts;
        try
        {
            foreach (var pair in JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new())
                texts[pair.Key] = pair.Value;
        }
        catch (Exception error) when (error is JsonException or IOException) { log?.LogWarning(domain + " translations not read from " + path + ": " + error.Message); }
        return texts;
    }

    private DateTime Stamp(string language)
        => new[] { shipped, overrides }.SelectMany(dir => new[] { "English", language }.Select(l => Path.Combine(dir, l + ".json")))
            .Select(p => File.Exists(p) ? File.GetLastWriteTimeUtc(p) : DateTime.MinValue).Max();
}
