// Stand-in: working replacement for Crucible's UI plug-in (the maker's framework, not available here).
using BepInEx;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>Crucible's UI plug-in: while it runs, add-ons may show their HUD and Crucible's settings menu is up.</summary>
[BepInPlugin(Guid, "Crucible UI", "0.3.22"), BepInDependency("com.cyribex.crucible")]
public sealed class CrucibleUiPlugin : BaseUnityPlugin
{
    public const string Guid = "com.cyribex.crucible.ui";
    private static CrucibleUiPlugin instance;

    /// <summary>True while the loaded UI plug-in is enabled.</summary>
    public static bool Active => instance && instance.isActiveAndEnabled;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}
