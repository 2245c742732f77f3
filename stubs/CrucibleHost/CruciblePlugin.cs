// Stand-in: working replacement for Crucible's BepInEx plug-in (the maker's framework, not available here).
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>Crucible as BepInEx loads it: ready once awake, told which plug-ins are installed, and polling pending
/// operations every frame. The session (role, world) is still started and ended by the game's glue.</summary>
[BepInPlugin(Guid, "Crucible", "0.3.33")]
public sealed class CruciblePlugin : BaseUnityPlugin
{
    public const string Guid = "com.cyribex.crucible";

    private void Awake() { Installed(); Plugin.SetReady(true); }

    private void Update() { Installed(); Plugin.Update(); }

    private void OnDestroy() => Plugin.SetReady(false);

    private static void Installed() => Plugin.Services.StepAside.SetInstalled(Chainloader.PluginInfos.Keys.ToList());
}
