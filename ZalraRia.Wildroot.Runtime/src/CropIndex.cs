/*
 * Builds, once per loaded scene, a lookup from plant prefab names, and from the names of the
 * pickables they grow into, to a CropInfo holding the plant, its picked item and a food value.
 * Build fills a CropValueGraph with each item's food, each enabled recipe's dish or conversion,
 * and each cooking station's and smelter's conversions. It then asks the graph for a value over
 * each pickable's main item plus its extra drops. Every lookup calls Build first, and Build
 * returns at once while the live ZNetScene is the one already indexed, so the tables are rebuilt
 * only when a new scene instance appears.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZalraRia.Wildroot.Runtime;

/// A crop: the plant prefab that grows it, the item it is picked for and the
/// worth of what a pick yields.
internal sealed class CropInfo {
    internal readonly global::Plant Prefab;
    internal readonly string Item;
    internal readonly float Value;

    internal CropInfo(global::Plant prefab, string item, float value) {
        Prefab = prefab;
        Item = item;
        Value = value;
    }

    /// The item the plant is planted with, from its piece's first requirement.
    internal global::ItemDrop Seed =>
        Prefab.GetComponent<global::Piece>() is { } piece && piece.m_resources is { Length: > 0 } costs
            ? costs[0].m_resItem : null;
}

/// The game's crops, read from its plants and the pickables they grow into,
/// worth the best food their yield is, or is cooked, milled or made into.
internal static class CropIndex {
    /// <summary>
    /// The ZNetScene the tables were built for; any other live instance makes Build start over.
    /// </summary>
    private static global::ZNetScene scene;
    /// <summary>
    /// Keyed by plant prefab name; a plant that grows into several pickables keeps the CropInfo of
    /// the first, because TryAdd ignores later ones.
    /// </summary>
    private static readonly Dictionary<string, CropInfo> plants = new();
    /// <summary>
    /// Keyed by grown pickable prefab name; when two plants list the same pickable, the first plant
    /// seen keeps it.
    /// </summary>
    private static readonly Dictionary<string, CropInfo> pickables = new();

    /// <summary>
    /// Health, stamina and eitr added together, so an item set to 10/30/0 is worth 40.
    /// </summary>
    private static float Food(global::ItemDrop item) {
        global::ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
        return shared.m_food + shared.m_foodStamina + shared.m_foodEitr;
    }

    private static void Build() {
        global::ZNetScene current = global::ZNetScene.instance;
        // Without a live scene or ObjectDB nothing happens and any earlier tables stay as they
        // were; the same scene is never indexed twice.
        if (!current || current == scene || !global::ObjectDB.instance)
            return;
        scene = current;
        plants.Clear();
        pickables.Clear();
        CropValueGraph graph = new();
        foreach (GameObject prefab in global::ObjectDB.instance.m_items) {
            global::ItemDrop item = prefab ? prefab.GetComponent<global::ItemDrop>() : null;
            if (item)
                graph.Food(prefab.name, Food(item));
        }
        foreach (global::Recipe recipe in global::ObjectDB.instance.m_recipes) {
            if (!recipe || !recipe.m_enabled || !recipe.m_item || recipe.m_resources is null)
                continue;
            float dish = Food(recipe.m_item);
            foreach (global::Piece.Requirement part in recipe.m_resources) {
                if (!part.m_resItem)
                    continue;
                // A recipe whose product is food credits every ingredient with that food; a
                // product with no food, such as a dough, is recorded instead as a conversion from
                // each ingredient to that product.
                if (dish > 0f)
                    graph.Dish(part.m_resItem.name, dish);
                else
                    graph.Convert(part.m_resItem.name, recipe.m_item.name);
            }
        }
        foreach (GameObject prefab in current.m_prefabs) {
            if (!prefab)
                continue;
            // Cooking station and smelter steps are recorded as conversions just like non-food
            // recipes, so an item can be valued through what it is turned into.
            if (prefab.GetComponent<global::CookingStation>() is { } cooking && cooking)
                foreach (global::CookingStation.ItemConversion step in cooking.m_conversion)
                    if (step.m_from && step.m_to)
                        graph.Convert(step.m_from.name, step.m_to.name);
            if (prefab.GetComponent<global::Smelter>() is { } mill && mill)
                foreach (global::Smelter.ItemConversion step in mill.m_conversion)
                    if (step.m_from && step.m_to)
                        graph.Convert(step.m_from.name, step.m_to.name);
        }
        foreach (GameObject prefab in current.m_prefabs) {
            global::Plant plant = prefab ? prefab.GetComponent<global::Plant>() : null;
            if (!plant || plant.m_grownPrefabs is null)
                continue;
            foreach (GameObject grown in plant.m_grownPrefabs) {
                global::Pickable pickable = grown ? grown.GetComponent<global::Pickable>() : null;
                if (!pickable || !pickable.m_itemPrefab)
                    continue;
                // The main item comes first, followed by each extra drop item that is set.
                List<string> yields = new() { pickable.m_itemPrefab.name };
                if (pickable.m_extraDrops?.m_drops is { } extras)
                    foreach (global::DropTable.DropData extra in extras)
                        if (extra.m_item)
                            yields.Add(extra.m_item.name);
                CropInfo crop = new(plant, pickable.m_itemPrefab.name, graph.Value(yields));
                plants.TryAdd(prefab.name, crop);
                pickables.TryAdd(grown.name, crop);
            }
        }
    }

    /// <summary>
    /// A null name gives null rather than reaching the dictionary, which would throw on a null key.
    /// </summary>
    internal static CropInfo OfPlant(string prefab) {
        Build();
        return prefab is not null && plants.TryGetValue(prefab, out CropInfo crop) ? crop : null;
    }

    internal static CropInfo OfPickable(string prefab) {
        Build();
        return prefab is not null && pickables.TryGetValue(prefab, out CropInfo crop) ? crop : null;
    }

    internal static CropInfo CropOf(global::Plant plant) =>
        plant ? OfPlant(PlacementBackend.PrefabName(plant.gameObject)) : null;

    internal static bool IsCrop(global::Piece piece) =>
        piece && OfPlant(PlacementBackend.PrefabName(piece.gameObject)) is not null;

    internal static float Value(CropInfo crop) => crop?.Value ?? 0f;
}
