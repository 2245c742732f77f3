// Stand-in for Jotunn's PrefabManager, PieceManager, ItemManager and RenderManager (Jotunn is not available here):
// custom prefabs, pieces and recipes are kept and registered into ZNetScene, the piece tables and ObjectDB once the
// game's own prefabs are ready (Jotunn.Main notices that); rendered icons are blank placeholder sprites.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers;

public class PrefabManager
{
    public static PrefabManager Instance { get; } = new();
    public static event Action OnVanillaPrefabsAvailable;

    readonly Dictionary<string, CustomPrefab> prefabs = new();
    GameObject container;

    /// <summary>Inactive parent of prefabs made here, so they never wake as live objects.</summary>
    GameObject Container
    {
        get
        {
            if (container) return container;
            container = new GameObject("Prefabs");
            container.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(container);
            return container;
        }
    }

    /// <summary>A custom prefab, a network prefab, an item prefab, or a prefab made here, by name.</summary>
    public GameObject GetPrefab(string name)
    {
        if (prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab) return custom.Prefab;
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        if (!prefab && ObjectDB.instance) prefab = ObjectDB.instance.GetItemPrefab(name);
        if (!prefab && container) prefab = container.transform.Find(name)?.gameObject;
        return prefab ? prefab : null;
    }

    public GameObject CreateClonedPrefab(string name, string baseName)
    {
        GameObject source = GetPrefab(baseName);
        if (!source) return null;
        GameObject clone = UnityEngine.Object.Instantiate(source, Container.transform);
        clone.name = name;
        return clone;
    }

    public void AddPrefab(CustomPrefab customPrefab)
    {
        // A prefab that is missing, or whose name is already taken, is dropped silently here.
        // Jotunn drops it too but logs a warning.
        if (!customPrefab.Prefab || prefabs.ContainsKey(customPrefab.Prefab.name)) return;
        customPrefab.Prefab.transform.SetParent(Container.transform, false);
        prefabs[customPrefab.Prefab.name] = customPrefab;
        if (ZNetScene.instance) Register(customPrefab.Prefab);
    }

    public void RemovePrefab(string prefabName)
    {
        if (!prefabs.Remove(prefabName, out CustomPrefab custom) || !ZNetScene.instance) return;
        ZNetScene.instance.m_prefabs.Remove(custom.Prefab);
        ZNetScene.instance.m_namedPrefabs.Remove(prefabName.GetStableHashCode());
    }

    static void Register(GameObject prefab)
    {
        if (!ZNetScene.instance.m_prefabs.Contains(prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
        ZNetScene.instance.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    /// <summary>The game's prefabs are ready: register custom ones, tell listeners, then add pieces and recipes.</summary>
    internal void VanillaPrefabsReady()
    {
        foreach (CustomPrefab custom in prefabs.Values.ToList()) if (custom.Prefab) Register(custom.Prefab);
        OnVanillaPrefabsAvailable?.Invoke();
        PieceManager.Instance.RegisterPieces();
        ItemManager.Instance.RegisterRecipes();
    }
}

public class PieceManager
{
    public static PieceManager Instance { get; } = new();
    public static event Action OnPiecesRegistered;

    readonly List<CustomPiece> pieces = new();
    bool registered;

    public bool AddPiece(CustomPiece customPiece)
    {
        if (!customPiece.PiecePrefab || !customPiece.Piece || pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name)) return false;
        pieces.Add(customPiece);
        PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, customPiece.FixReference));
        if (registered) AddToTable(customPiece);
        return true;
    }

    /// <summary>A piece table by its tool's name ("Cultivator") or by its own prefab name.</summary>
    public PieceTable GetPieceTable(string name)
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab(name);
        return prefab?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces is { } tool && tool ? tool : prefab?.GetComponent<PieceTable>();
    }

    void AddToTable(CustomPiece piece)
    {
        PieceTable table = GetPieceTable(piece.PieceTable);
        if (table && !table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
    }

    internal void RegisterPieces()
    {
        registered = true;
        foreach (CustomPiece piece in pieces) AddToTable(piece);
        OnPiecesRegistered?.Invoke();
    }
}

public class ItemManager
{
    public static ItemManager Instance { get; } = new();

    readonly List<CustomRecipe> recipes = new();
    bool registered;

    public bool AddRecipe(CustomRecipe customRecipe)
    {
        if (recipes.Any(r => r.Recipe.name == customRecipe.Recipe.name)) return false;
        recipes.Add(customRecipe);
        if (registered) Register(customRecipe);
        return true;
    }

    public bool RemoveRecipe(CustomRecipe recipe)
    {
        if (ObjectDB.instance) ObjectDB.instance.m_recipes.Remove(recipe.Recipe);
        return recipes.Remove(recipe);
    }

    static ItemDrop Item(string name) => PrefabManager.Instance.GetPrefab(name)?.GetComponent<ItemDrop>();

    /// <summary>Looks up the recipe's item, station and costs by name and adds it to ObjectDB.</summary>
    static void Register(CustomRecipe custom)
    {
        Recipe recipe = custom.Recipe;
        // The item, station and costs are looked up here by name from the config, so a name that
        // is not found yet leaves a null. Jotunn's recipe config makes mock references instead,
        // and it swaps them for the real objects when FixReference is set. This stub never reads
        // FixReference on recipes, pieces or prefabs.
        recipe.m_item = Item(custom.Config.Item);
        recipe.m_craftingStation = string.IsNullOrEmpty(custom.Config.CraftingStation) ? null
            : PrefabManager.Instance.GetPrefab(custom.Config.CraftingStation)?.GetComponent<CraftingStation>();
        recipe.m_resources = custom.Config.Requirements.Select(r => new Piece.Requirement
        {
            m_resItem = Item(r.Item), m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover
        }).ToArray();
        if (ObjectDB.instance && !ObjectDB.instance.m_recipes.Contains(recipe)) ObjectDB.instance.m_recipes.Add(recipe);
    }

    internal void RegisterRecipes()
    {
        registered = true;
        foreach (CustomRecipe recipe in recipes) Register(recipe);
    }
}

public class RenderManager
{
    public static RenderManager Instance { get; } = new();
    public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

    public class RenderRequest
    {
        public GameObject Target { get; }
        public int Width { get; set; } = 128;
        public int Height { get; set; } = 128;
        public Quaternion Rotation { get; set; } = Quaternion.identity;
        public float ParticleSimulationTime { get; set; } = 5f;

        public RenderRequest(GameObject target) => Target = target;
    }

    /// <summary>A blank (transparent) sprite of the requested size; nothing is drawn here.</summary>
    public Sprite Render(RenderRequest renderRequest)
    {
        Sprite icon = Sprite.Create(new Texture2D(renderRequest.Width, renderRequest.Height), new Rect(0, 0, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f));
        icon.name = renderRequest.Target.name;
        return icon;
    }
}
