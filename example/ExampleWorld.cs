// The start's world: the vanilla content the catalog and the jobs name, a local player, and BepInEx's loading of the
// plug-ins (Jotunn, Crucible UI, Wildroot) into it. ExampleSession drives it one player action at a time.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using Biome = Heightmap.Biome;
using Crucible = ZalraRia.Cyribex.Crucible.Plugin;
using Object = UnityEngine.Object;
using WildrootPlugin = ZalraRia.Wildroot.Runtime.Plugin;

namespace Wildroot.Example;

/// <summary>
/// Builds a small game world entirely in code and loads the plug-ins into it. Start builds and then
/// loads; Frames, Advance and Settle drive time; Dispose tears it down. The static tables below
/// describe the content as compact strings and tuples that Build parses.
/// </summary>
public sealed class ExampleWorld : IDisposable
{
    /// <summary>
    /// Fixed identities for the world, the local peer and the local player; Build gives PlayerId to
    /// the player and Begin passes WorldUid to the session.
    /// </summary>
    public const long WorldUid = 20250611, PeerUid = 1001, PlayerId = 42, NeighbourId = 777;
    /// <summary>
    /// Default frame length used by Frames; at 0.05, twenty frames make one unit of game time.
    /// </summary>
    public const float FrameTime = 0.05f;
    /// <summary>
    /// Combined biome flags for crops that grow in any of these five biomes.
    /// </summary>
    const Biome Fields = Biome.Meadows | Biome.Swamp | Biome.BlackForest | Biome.Plains | Biome.Mistlands;

    // Items; foods as name=health/stamina/eitr.
    static readonly string[] Items = ("Acorn AncientSeed Barley BarleyFlour BeechSeeds BirchSeeds BreadDough Carrot CarrotSeeds Dandelion Fiddleheadfern " +
        "FirCone FirConeFrost Flax Flint Kale KaleSeeds LinenThread MushroomSmokePuff OatSeeds Onion OnionSeeds PineCone Poteitr PoteitrSeeds Sap Stone " +
        "SulfurStone Thistle Turnip TurnipSeeds VineberrySeeds Wood YggdrasilWood Raspberry=7/20/0 Blueberries=8/25/0 Cloudberry=13/40/0 Lingonberry=10/30/0 " +
        "Mushroom=15/15/0 MushroomYellow=10/30/0 MushroomBlue=10/25/0 MushroomMagecap=25/25/25 MushroomJotunPuffs=25/25/25 Vineberry=30/30/30 Honey=8/35/0 " +
        "CarrotSoup=15/45/0 TurnipStew=18/55/0 OnionSoup=20/60/0 Bread=23/70/0").Split(' ');

    // Wild pickables: prefab=item. Branch, stone and flint go when picked; the others show picked and grow back.
    static readonly string[] Pickables = ("RaspberryBush=Raspberry BlueberryBush=Blueberries CloudberryBush=Cloudberry LingonberryBush=Lingonberry " +
        "Pickable_Mushroom=Mushroom Pickable_Mushroom_yellow=MushroomYellow Pickable_Mushroom_blue=MushroomBlue Pickable_SmokePuff=MushroomSmokePuff " +
        "Pickable_Thistle=Thistle Pickable_Dandelion=Dandelion Pickable_Fiddlehead=Fiddleheadfern Pickable_Branch=Wood Pickable_Stone=Stone Pickable_Flint=Flint").Split(' ');

    /// <summary>
    /// Each crop names its sapling plant, the pickable it grows into, the seed it costs, the item
    /// picked and how many, and its biome; the seed crops, such as sapling_seedcarrot, cost the
    /// vegetable and yield its seeds.
    /// </summary>
    static readonly (string Sapling, string Grown, string Seed, string Crop, int Amount, Biome Biome)[] Crops =
    {
        ("sapling_barley", "Pickable_Barley", "Barley", "Barley", 2, Biome.Plains), ("sapling_carrot", "Pickable_Carrot", "CarrotSeeds", "Carrot", 1, Fields),
        ("sapling_flax", "Pickable_Flax", "Flax", "Flax", 2, Biome.Plains), ("sapling_onion", "Pickable_Onion", "OnionSeeds", "Onion", 1, Fields),
        ("sapling_seedcarrot", "Pickable_SeedCarrot", "Carrot", "CarrotSeeds", 3, Fields), ("sapling_seedonion", "Pickable_SeedOnion", "Onion", "OnionSeeds", 3, Fields),
        ("sapling_seedturnip", "Pickable_SeedTurnip", "Turnip", "TurnipSeeds", 3, Fields), ("sapling_turnip", "Pickable_Turnip", "TurnipSeeds", "Turnip", 1, Fields),
        ("sapling_magecap", "Pickable_Mushroom_Magecap", "MushroomMagecap", "MushroomMagecap", 3, Biome.Mistlands),
        ("sapling_jotunpuffs", "Pickable_Mushroom_JotunPuffs", "MushroomJotunPuffs", "MushroomJotunPuffs", 3, Biome.Mistlands),
        ("sapling_oat", "Pickable_Oat", "OatSeeds", "OatSeeds", 3, Fields), ("sapling_poteitr", "Pickable_Poteitr", "PoteitrSeeds", "Poteitr", 3, Fields),
        ("sapling_Kale", "Pickable_Kale", "KaleSeeds", "Kale", 3, Fields), ("sapling_seedkale", "Pickable_SeedKale", "KaleSeeds", "KaleSeeds", 3, Fields),
    };

    // Trees with their drops; the last four grow only from the saplings Wildroot clones.
    static readonly (string Sapling, string Tree, string Wood, string Seed, Biome Biome)[] Trees =
    {
        ("Beech_Sapling", "Beech1", "Wood", "BeechSeeds", Biome.Meadows), ("Birch_Sapling", "Birch1", "Wood", "BirchSeeds", Biome.Meadows | Biome.Plains),
        ("Oak_Sapling", "Oak1", "Wood", "Acorn", Biome.Meadows), ("FirTree_Sapling", "FirTree", "Wood", "FirCone", Biome.Meadows | Biome.BlackForest),
        ("FirTree_big_Sapling", "FirTree_big", "Wood", "FirConeFrost", Biome.Mountain), ("PineTree_Sapling", "PineTree", "Wood", "PineCone", Biome.BlackForest),
        (null, "SwampTree1", "Wood", "AncientSeed", Biome.Swamp), (null, "YggaShoot1", "YggdrasilWood", "Sap", Biome.Mistlands),
        (null, "Birch1_aut", "Wood", "BirchSeeds", Biome.Meadows), (null, "AshlandsTree3", "Wood", "SulfurStone", Biome.AshLands),
    };

    /// <summary>
    /// These prefabs get only what Make adds: a persistent network view and a small sphere
    /// collider.
    /// </summary>
    static readonly string[] Flora = "Beech_small1 FirTree_small FirTree_small_dead Bush01 Bush01_heath Bush02_en shrub_2 shrub_2_heath YggaShoot_small1 vines FernAshlands".Split(' ');

    /// <summary>
    /// Parts are space-separated item:amount pairs that Build turns into requirements.
    /// </summary>
    static readonly (string Item, string Station, string Parts)[] Recipes =
    {
        ("CarrotSoup", "piece_cauldron", "Mushroom:1 Carrot:3"), ("TurnipStew", "piece_cauldron", "Turnip:3"),
        ("OnionSoup", "piece_cauldron", "Onion:3"), ("BreadDough", "piece_cauldron", "BarleyFlour:10"),
    };

    // What the windmill and the spinning wheel (Smelter) and the oven (CookingStation) turn an item into.
    static readonly (string Station, string From, string To)[] Conversions =
        { ("windmill", "Barley", "BarleyFlour"), ("piece_spinningwheel", "Flax", "LinenThread"), ("piece_oven", "BreadDough", "Bread") };

    // 64 m tiles: meadows around the origin, another biome on every side.
    static readonly (int X, int Z, Biome Biome)[] Tiles =
    {
        (0, 0, Biome.Meadows), (1, 0, Biome.BlackForest), (-1, 0, Biome.Plains), (0, 1, Biome.Swamp), (0, -1, Biome.Mountain),
        (1, 1, Biome.Mistlands), (-1, 1, Biome.AshLands), (1, -1, Biome.DeepNorth), (-1, -1, Biome.Ocean),
    };

    /// <summary>
    /// Localization entries as key=text separated by semicolons; Build splits each entry at its
    /// first '='.
    /// </summary>
    const string Words = "KEY_Use=E;KEY_AltPlace=Shift;inventory_pickup=Pick up;piece_plant_healthy=Healthy;piece_plant_nosun=No sun;" +
        "piece_plant_nospace=Not enough space;piece_plant_wrongbiome=Wrong biome;piece_plant_notcultivated=Not cultivated;piece_plant_nowall=Needs a wall;" +
        "piece_plant_toohot=Too hot;piece_plant_toocold=Too cold;msg_missingrequirement=Missing requirements;msg_privatezone=Private zone;" +
        "msg_wrongbiome=Wrong biome;msg_needcultivated=Needs cultivated ground;msg_needdirt=Needs dirt;msg_invalidplacement=Invalid placement;" +
        "msg_nobuildzone=Can't build here;msg_added=Added;msg_noroom=No room;msg_skillup=Skill improved;skill_farming=Farming;msg_intar=Stuck in tar;" +
        "piece_beehive_notready=is not ready yet;piece_beehive_extract=Extract honey;piece_container_empty=Empty";

    /// <summary>
    /// Log buffer shared by UnityLog, the BepInEx listener and TakeOutput, all of which lock it.
    /// </summary>
    readonly StringBuilder output = new();
    /// <summary>
    /// Installed as the synchronization context, so awaited continuations queue here and run inside
    /// Frames.
    /// </summary>
    readonly FrameContext frames = new();
    readonly LogListener listener;
    /// <summary>
    /// Item prefabs by name, filled in Build and by Tool, and used to wire pickables, drops,
    /// recipes and the starting inventory.
    /// </summary>
    readonly Dictionary<string, ItemDrop> items = new();
    GameObject prefabs, manager;
    ZNetScene scene;
    ObjectDB db;

    public string ConfigFolder { get; }
    public Player Player { get; private set; }
    /// <summary>The Wildroot plug-in as BepInEx created it.</summary>
    public WildrootPlugin Wildroot { get; private set; }

    /// <summary>
    /// Private, so Start is the only way to get a world, and Build and Load always run in that
    /// order.
    /// </summary>
    ExampleWorld(string configFolder)
    {
        // Made absolute because Load takes the BepInEx root from its parent directory.
        ConfigFolder = Path.GetFullPath(configFolder);
        listener = new LogListener(output);
    }

    /// <summary>
    /// Exceptions carry their stack trace on the lines that follow.
    /// </summary>
    void UnityLog(string message, string stack, LogType type) { lock (output) output.AppendLine($"[{type,-7}:     Unity] {message}" + (type == LogType.Exception ? "\n" + stack : "")); }

    /// <summary>Builds the world, then loads the plug-ins as BepInEx does, with the given reference mods installed.</summary>
    public static ExampleWorld Start(string configFolder, IEnumerable<string> installed = null)
    {
        var world = new ExampleWorld(configFolder);
        world.Build();
        // With no list, no extra reference mods are registered.
        world.Load(installed ?? []);
        return world;
    }

    /// <summary>Log lines (BepInEx and Unity) written since the last call.</summary>
    public string TakeOutput()
    {
        lock (output)
        {
            string text = output.ToString();
            output.Clear();
            return text;
        }
    }

    void Build()
    {
        // Set first, so anything posted while the world is being built already runs on the frame
        // context.
        SynchronizationContext.SetSynchronizationContext(frames);
        BepInEx.Logging.Logger.Listeners.Add(listener);
        Application.logMessageReceived += UnityLog;
        // Everything after the first '=' is the text, so the text itself could contain '='.
        foreach (string word in Words.Split(';')) Localization.instance.AddWord(word[..word.IndexOf('=')], word[(word.IndexOf('=') + 1)..]);
        // Created only for what its constructor does; the reference is not kept.
        new ZDOMan(PeerUid);
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>().m_world = new World { m_name = "Example", m_uid = WorldUid };
        scene = main.AddComponent<ZNetScene>();
        db = main.AddComponent<ObjectDB>();
        // Singletons the rest of the setup expects, added with their default settings.
        foreach (var type in new[] { typeof(Game), typeof(EnvMan), typeof(ZoneSystem), typeof(MessageHud), typeof(InventoryGui), typeof(Menu) }) main.AddComponent(type);
        prefabs = new GameObject("_Prefabs");
        // Templates hang under an inactive root, so their components stay inactive while instances
        // made from them are active.
        prefabs.SetActive(false);

        foreach (string item in Items)
        {
            // Splitting on '=' and '/' gives one part for a plain item and four for a food, so
            // Raspberry=7/20/0 becomes Raspberry, 7, 20 and 0.
            string[] food = item.Split('=', '/');
            var drop = Make(food[0], "item", 0.1f).AddComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = Token("item", food[0]);
            shared.m_maxStackSize = 50;
            if (food.Length == 4) (shared.m_food, shared.m_foodStamina, shared.m_foodEitr) = (float.Parse(food[1]), float.Parse(food[2]), float.Parse(food[3]));
            db.m_items.Add(drop.gameObject);
            items[food[0]] = drop;
        }
        foreach (string entry in Pickables)
        {
            string[] pair = entry.Split('=');
            var pickable = Make(pair[0]).AddComponent<Pickable>();
            pickable.gameObject.AddComponent<StaticPhysics>();
            pickable.m_itemPrefab = items[pair[1]].gameObject;
            // Branch, stone and flint pickables stop here, with no respawn time and no child to
            // hide.
            if (pair[1] is "Wood" or "Stone" or "Flint") continue;
            // Other wild pickables respawn after 300 minutes and hide their child named visual
            // while picked.
            pickable.m_respawnTimeMinutes = 300;
            pickable.m_hideWhenPicked = Child(pickable.gameObject, "visual");
        }
        foreach (var c in Crops)
        {
            var pickable = Make(c.Grown).AddComponent<Pickable>();
            (pickable.m_itemPrefab, pickable.m_amount) = (items[c.Crop].gameObject, c.Amount);
            // Crops grow in 4000 to 5000 with a grow radius of 0.5.
            var plant = NewPlant(c.Sapling, c.Biome, pickable.gameObject, c.Seed, 4000, 5000, 0.5f);
            // Both the plant and its piece require cultivated ground.
            plant.m_needCultivatedGround = plant.GetComponent<Piece>().m_cultivatedGroundOnly = true;
        }
        foreach (var t in Trees)
        {
            // Trees sit on the static_solid layer with no sphere collider; the capsule trunk
            // below, radius 0.4 and height 8 centred 4 up, spans from the ground to 8.
            var tree = Make(t.Tree, "static_solid", 0);
            tree.AddComponent<StaticPhysics>();
            var trunk = tree.AddComponent<CapsuleCollider>();
            (trunk.radius, trunk.height, trunk.center) = (0.4f, 8, Vector3.up * 4);
            // Felling drops two or three stacks, drawn with equal weight from the tree's wood and
            // its seed.
            tree.AddComponent<TreeBase>().m_dropWhenDestroyed = new DropTable
            {
                m_dropMin = 2, m_dropMax = 3,
                m_drops = [new() { m_item = items[t.Wood].gameObject, m_stackMin = 1, m_stackMax = 2, m_weight = 1 }, new() { m_item = items[t.Seed].gameObject, m_stackMin = 1, m_stackMax = 1, m_weight = 1 }],
            };
            // Listed as world vegetation of the tree's biome.
            ZoneSystem.instance.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = t.Tree, m_prefab = tree, m_biome = t.Biome });
            // Trees without a sapling get no plant; saplings are destroyed when they can't grow.
            if (t.Sapling != null) NewPlant(t.Sapling, t.Biome, tree, t.Seed, 3000, 5000, 2).m_destroyIfCantGrow = true;
        }
        // The ash vine carries both a Vine and a Pickable giving 3 Vineberry that respawn in 200
        // minutes.
        var vine = Make("VineAsh");
        vine.AddComponent<Vine>();
        var berries = vine.AddComponent<Pickable>();
        (berries.m_itemPrefab, berries.m_amount, berries.m_respawnTimeMinutes) = (items["Vineberry"].gameObject, 3, 200);
        // The vine sapling grows in 200 to 300, must attach within 1.8 and tolerates heat.
        var vineSapling = NewPlant("VineAsh_sapling", Biome.AshLands, vine, "VineberrySeeds", 200, 300, 0.5f);
        (vineSapling.m_attachDistance, vineSapling.m_tolerateHeat) = (1.8f, true);
        foreach (string name in Flora) Make(name);

        // Crafting stations come before the recipes, because each recipe looks its station up in
        // the scene by name.
        foreach (string name in new[] { "piece_workbench", "piece_cauldron" }) NewPiece(Make(name, "piece", 0.5f), name).gameObject.AddComponent<CraftingStation>().m_name = Token("piece", name);
        foreach (var (station, from, to) in Conversions)
        {
            var go = NewPiece(Make(station, "piece", 0.5f), station).gameObject;
            // The oven is a CookingStation; the windmill and spinning wheel are Smelters, each
            // with a single conversion.
            if (station == "piece_oven") go.AddComponent<CookingStation>().m_conversion.Add(new() { m_from = items[from], m_to = items[to] });
            else go.AddComponent<Smelter>().m_conversion.Add(new() { m_from = items[from], m_to = items[to] });
        }
        foreach (var (item, station, parts) in Recipes)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            (recipe.name, recipe.m_item, recipe.m_craftingStation) = ("Recipe_" + item, items[item], scene.GetPrefab(station).GetComponent<CraftingStation>());
            // For example Mushroom:1 Carrot:3 becomes two recoverable requirements, 1 Mushroom and
            // 3 Carrot.
            recipe.m_resources = parts.Split(' ').Select(p => Requirement(p.Split(':')[0], int.Parse(p.Split(':')[1]))).ToArray();
            db.m_recipes.Add(recipe);
        }
        // A beehive producing Honey, a guard stone with a PrivateArea, and raise, a piece with no
        // collider for the hoe.
        NewPiece(Make("Beehive", "piece", 0.4f), "Beehive").gameObject.AddComponent<Beehive>().m_honeyItem = items["Honey"];
        NewPiece(Make("guard_stone", "piece", 0.3f), "guard_stone").gameObject.AddComponent<PrivateArea>();
        NewPiece(Make("raise", "piece", 0), "raise");
        // The game's own cultivator list: its crops, tree saplings and the vine.
        Tool("Cultivator", Crops.Select(c => c.Sapling).Concat(Trees.Where(t => t.Sapling != null).Select(t => t.Sapling)).Append("VineAsh_sapling"), Skills.SkillType.Farming);
        // The hoe's table holds only the raise piece made above; Tool looks every piece up in the
        // scene by name.
        Tool("Hoe", ["raise"], Skills.SkillType.None);

        // Each tile is 64 wide and placed at its index times 64, so (1, 0) lies 64 along X.
        foreach (var (x, z, biome) in Tiles)
        {
            var tile = new GameObject("Heightmap " + biome);
            tile.transform.position = new Vector3(x * 64, 0, z * 64);
            var heightmap = tile.AddComponent<Heightmap>();
            (heightmap.m_width, heightmap.m_biome) = (64, biome);
        }
        Object.Instantiate(scene.GetPrefab("Beehive"), new Vector3(6, 0, 6), Quaternion.identity);
        Object.Instantiate(scene.GetPrefab("piece_workbench"), new Vector3(-6, 0, 6), Quaternion.identity);
        BuildHud();

        // The player prefab is made like any other so it can be instantiated through the scene.
        Make("Player", "character", 0).AddComponent<Player>();
        Player = Object.Instantiate(scene.GetPrefab("Player"), new Vector3(0, 0, -3), Quaternion.identity).GetComponent<Player>();
        Player.SetPlayerID(PlayerId, "Example");
        ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = "Example", m_characterID = Player.GetZDOID() });
        Player.SetLocalPlayer();
        // Starts with one Cultivator and one Hoe, both made by Tool.
        Player.GetInventory().AddItem(items["Cultivator"].gameObject, 1);
        Player.GetInventory().AddItem(items["Hoe"].gameObject, 1);
    }

    // The build HUD's requirement rows and the build key hints (the row Wildroot's grid panel joins).
    void BuildHud()
    {
        var hud = new GameObject("Hud", typeof(RectTransform)).AddComponent<Hud>();
        hud.m_rootObject = hud.gameObject;
        // Four requirement rows, each with res_name and res_amount labels.
        hud.m_requirementItems = Enumerable.Range(0, 4).Select(i =>
        {
            var row = Panel("Requirement" + i, hud.transform);
            Label("res_name", row);
            Label("res_amount", row);
            return row.gameObject;
        }).ToArray();
        new GameObject("HotkeyBar", typeof(RectTransform)).AddComponent<HotkeyBar>();
        var hints = new GameObject("KeyHints", typeof(RectTransform)).AddComponent<KeyHints>();
        // The build hints hold a Keyboard row with a Place hint showing Mouse 1, and an empty
        // Gamepad row.
        var build = Panel("BuildHints", hints.transform);
        build.sizeDelta = new Vector2(1200, 60);
        var place = Panel("Place", Panel("Keyboard", build));
        Panel("Gamepad", build);
        Label("Text", place).text = "Place";
        Label("Key", Panel("key_bkg", place)).text = "Mouse 1";
        hints.m_buildHints = build.gameObject;
    }

    static RectTransform Panel(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        // Passing false keeps the child's local values rather than its world placement.
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    static TMP_Text Label(string name, Transform parent) => Panel(name, parent).gameObject.AddComponent<TextMeshProUGUI>();

    /// <summary>
    /// Adds a localization word and returns its $ token; kind item with CarrotSeeds gives key
    /// item_carrotseeds and text Carrot Seeds, and underscores become spaces, so piece_workbench
    /// reads piece workbench.
    /// </summary>
    static string Token(string kind, string name)
    {
        string key = kind + "_" + name.ToLowerInvariant();
        Localization.instance.AddWord(key, string.Concat(name.Replace('_', ' ').Select((c, i) => i > 0 && char.IsUpper(c) && char.IsLower(name[i - 1]) ? " " + c : c.ToString())));
        return "$" + key;
    }

    /// <summary>
    /// Each prefab gets its layer and a persistent ZNetView; a radius above 0 adds a sphere
    /// collider raised by its radius so it rests on the ground. Each prefab is also registered in
    /// the scene's list.
    /// </summary>
    GameObject Make(string name, string layer = "piece", float radius = 0.15f)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefabs.transform, false);
        go.layer = LayerMask.NameToLayer(layer);
        go.AddComponent<ZNetView>().m_persistent = true;
        if (radius > 0)
        {
            var collider = go.AddComponent<SphereCollider>();
            (collider.radius, collider.center) = (radius, Vector3.up * radius);
        }
        scene.m_prefabs.Add(go);
        return go;
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>
    /// An unknown item name throws in the dictionary lookup.
    /// </summary>
    Piece.Requirement Requirement(string item, int amount) => new() { m_resItem = items[item], m_amount = amount, m_recover = true };

    static Piece NewPiece(GameObject go, string name)
    {
        var piece = go.AddComponent<Piece>();
        piece.m_name = Token("piece", name);
        return piece;
    }

    /// <summary>
    /// Makes a ground-only sapling piece costing one seed, whose Plant shares the piece's name
    /// token, grows into the given prefab and scales between 0.9 and 1.1.
    /// </summary>
    Plant NewPlant(string name, Biome biome, GameObject grown, string seed, float growTime, float growTimeMax, float radius)
    {
        var go = Make(name);
        var piece = NewPiece(go, name);
        (piece.m_groundOnly, piece.m_groundPiece, piece.m_resources) = (true, true, [Requirement(seed, 1)]);
        var plant = go.AddComponent<Plant>();
        (plant.m_name, plant.m_biome, plant.m_grownPrefabs) = (piece.m_name, biome, [grown]);
        (plant.m_growTime, plant.m_growTimeMax, plant.m_growRadius, plant.m_minScale, plant.m_maxScale) = (growTime, growTimeMax, radius, 0.9f, 1.1f);
        return plant;
    }

    /// <summary>
    /// Creates a piece table under the inactive prefab root listing the named pieces, then a tool
    /// item using it, with 200 durability, 5 stamina per use and the given skill.
    /// </summary>
    void Tool(string name, IEnumerable<string> pieces, Skills.SkillType skill)
    {
        var table = Child(prefabs, "_" + name + "PieceTable").AddComponent<PieceTable>();
        table.m_pieces = pieces.Select(p => scene.GetPrefab(p)).ToList();
        var tool = Make(name, "item", 0.1f).AddComponent<ItemDrop>();
        var shared = tool.m_itemData.m_shared;
        (shared.m_name, shared.m_buildPieces, shared.m_skillType, shared.m_useDurability, shared.m_maxDurability) = (Token("item", name), table, skill, true, 200);
        shared.m_attack.m_attackStamina = 5;
        tool.m_itemData.m_durability = 200;
        db.m_items.Add(tool.gameObject);
        items[name] = tool;
    }

    void Load(IEnumerable<string> installed)
    {
        // BepInEx's root is the config folder's parent, and the plug-in path is the folder of the
        // Wildroot assembly.
        Paths.SetRoot(Path.GetDirectoryName(ConfigFolder));
        Paths.ConfigPath = ConfigFolder;
        Paths.PluginPath = Path.GetDirectoryName(typeof(WildrootPlugin).Assembly.Location);
        Directory.CreateDirectory(ConfigFolder);
        Crucible.SetReady(true);
        // The host session is open before any plug-in component is created.
        Begin(SessionRole.Host);
        Chainloader.Register("com.cyribex.crucible", "Crucible", "0.3.33");
        // Each installed id is registered under the part after its first dot, so com.example.mod
        // is named example.mod.
        foreach (string id in installed) Chainloader.Register(id, id[(id.IndexOf('.') + 1)..], "1.0.0");
        manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<Jotunn.Main>();
        manager.AddComponent<ZalraRia.Cyribex.Crucible.UI.CrucibleUiPlugin>();
        Wildroot = manager.AddComponent<WildrootPlugin>();
        // Runs after the plug-ins are added, telling Crucible's step-aside service every id
        // registered so far.
        Crucible.Services.StepAside.SetInstalled(Chainloader.PluginInfos.Keys);
        // Ten frames let the new components run their first updates.
        Frames(10);
    }

    /// <summary>Starts the session in a role: Host (this machine runs the world), Client (of a server running Wildroot) or Offline.</summary>
    public void Begin(SessionRole role, bool admin = false)
    {
        // Only a client is not the server; host and offline both run as the server.
        ZNet.instance.m_isServer = role != SessionRole.Client;
        // Offline ends any session rather than beginning one.
        if (role == SessionRole.Offline) { Crucible.Session.End(); return; }
        // A client reports a server with Wildroot at this plug-in's own version.
        var server = role == SessionRole.Client ? new Dictionary<string, Version> { [WildrootPlugin.Guid] = new(WildrootPlugin.Version) } : null;
        Crucible.Session.Begin(role, WorldUid, ZNet.GetUID().ToString(), Player.GetPlayerID().ToString(), admin, server);
    }

    /// <summary>Runs frames of the game loop: Unity's frame, continuations posted to the main thread, then Crucible's polling.</summary>
    public void Frames(int count, float deltaTime = FrameTime)
    {
        for (int i = 0; i < count; i++)
        {
            Engine.Frame(deltaTime);
            frames.Run();
            Crucible.Update();
        }
    }

    /// <summary>Lets game time pass in at most 200 frames.</summary>
    public void Advance(float seconds)
    {
        // Half-second steps, clamped to 1 through 200: 30 gives 60 frames of 0.5, and 300 gives
        // 200 frames of 1.5.
        int steps = Math.Clamp((int)Math.Ceiling(seconds / 0.5f), 1, 200);
        float fixedStep = Time.fixedDeltaTime;
        // The fixed step grows to match long frames and is restored afterwards, even on failure.
        Time.fixedDeltaTime = Math.Max(fixedStep, seconds / steps);
        try { Frames(steps, seconds / steps); }
        finally { Time.fixedDeltaTime = fixedStep; }
    }

    /// <summary>Runs frames until no object has come or gone for a second (at most a minute).</summary>
    public void Settle()
    {
        // Stops after 20 frames with no change in the object count (one unit of game time at
        // 0.05), or after 1200 frames.
        for (int i = 0, quiet = 0, last = Objects().Count(); i < 1200 && quiet < 20; i++)
        {
            Frames(1);
            int now = Objects().Count();
            quiet = now == last ? quiet + 1 : 0;
            last = now;
        }
    }

    /// <summary>The world's networked objects (not the player).</summary>
    public IEnumerable<ZNetView> Objects() =>
        Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v.IsValid() && !v.transform.parent && v.gameObject != Player.gameObject);

    public GameObject Prefab(string name) => scene.GetPrefab(name);

    /// <summary>
    /// Terrain height under the point, or 0 where no heightmap answers.
    /// </summary>
    public static Vector3 Ground(float x, float z) => new(x, Heightmap.GetHeight(new Vector3(x, 0, z), out float height) ? height : 0, z);

    /// <summary>Quits the game: the plug-ins are destroyed as on exit.</summary>
    public void Dispose()
    {
        // The manager goes first, so work its plug-ins post while being destroyed still runs once
        // before the context is removed.
        if (manager) Object.DestroyImmediate(manager);
        frames.Run();
        BepInEx.Logging.Logger.Listeners.Remove(listener);
        Application.logMessageReceived -= UnityLog;
        SynchronizationContext.SetSynchronizationContext(null);
    }

    /// <summary>The main thread's context, as Unity's: work posted to it runs in the next frame.</summary>
    sealed class FrameContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> posted = new();
        public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));
        /// <summary>
        /// Only the items queued when Run starts are run, so a callback that posts again waits for
        /// the next frame.
        /// </summary>
        public void Run() { for (int n = posted.Count; n > 0 && posted.TryDequeue(out var work); n--) work.Callback(work.State); }
    }

    sealed class LogListener(StringBuilder output) : ILogListener
    {
        /// <summary>
        /// Writes into the same buffer, under the same lock, as UnityLog.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) { lock (output) output.AppendLine(eventArgs.ToString()); }
        public void Dispose() { }
    }
}
