// Stand-in for Jotunn's plug-in (Jotunn is not available here): loaded like any BepInEx plug-in, it notices each time
// the game's ObjectDB and ZNetScene come up and then lets the managers register what mods added.
using BepInEx;
using Jotunn.Managers;

namespace Jotunn;

[BepInPlugin(ModGuid, ModName, Version)]
public class Main : BaseUnityPlugin
{
    public const string ModGuid = "com.jotunn.jotunn";
    public const string ModName = "Jotunn";
    public const string Version = "2.30.2";
    ObjectDB seen;

    void Update()
    {
        if (!ObjectDB.instance || !ZNetScene.instance || ObjectDB.instance == seen) return;
        seen = ObjectDB.instance;
        PrefabManager.Instance.VanillaPrefabsReady();
    }
}
