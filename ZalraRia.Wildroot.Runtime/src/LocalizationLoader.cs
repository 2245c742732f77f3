/*
 * Wraps a translation set registered with a bundled localization folder and an override folder
 * under the BepInEx config path. Every accessor first copies the configured language into it, so a
 * changed setting takes effect on the next read. Update also exports the English reference while
 * its config toggle is set.
 */
namespace ZalraRia.Wildroot.Runtime;

using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

/// <summary>Loads localization and exports the English reference text.</summary>
internal sealed class LocalizationLoader : IDisposable {
    private readonly WildrootConfig settings;
    private readonly ManualLogSource log;
    private readonly MeadworksTranslations translations;
    internal LocalizationLoader(WildrootConfig settings, string assets, BepInPlugin metadata, ManualLogSource log) {
        this.settings = settings;
        this.log = log;
        translations = MeadworksTranslations.Register(metadata, "wildroot", Path.Combine(assets, "localization"), Path.Combine(Paths.ConfigPath,"Wildroot","localization"), log);
    }

    /// <summary>
    /// Called before each read instead of once, so that GridHud's language comparison sees setting
    /// changes immediately.
    /// </summary>
    private void SelectLanguage() => translations.LanguageSetting = settings.Language.Value;
    internal string Language { get { SelectLanguage(); return translations.Language; } }
    internal long Revision => translations.Translations.Revision;
    internal string Text(string key) { SelectLanguage(); return translations.Text(key); }
    internal string Format(string key, params object[] arguments) { SelectLanguage(); return translations.Format(key, arguments); }

    internal void Update() {
        SelectLanguage();
        translations.Update();
        if (!settings.Get("Presentation.ExportEnglishReference", false)) return;
        try {
            ExportEnglish();
            // The toggle acts as a one-shot button and is cleared only after a successful export.
            // After an IO or access failure it stays set, so every later Update tries again.
            if (settings.Find("Presentation.ExportEnglishReference") is ConfigEntry<bool> button) button.Value = false;
        }
        catch (IOException) { log.LogWarning("Wildroot English reference export failed"); }
        catch (UnauthorizedAccessException) { log.LogWarning("Wildroot English reference export access denied"); }
    }

    internal string ExportEnglish() => translations.ExportEnglish();
    public void Dispose() => translations.Dispose();
}
