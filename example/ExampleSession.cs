// The start's player: runs one action per line in an ExampleWorld and tells what happened (objects that came or went,
// messages, log lines, and what the command asked to see).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using Object = UnityEngine.Object;

namespace Wildroot.Example;

/// <summary>
/// Wraps one ExampleWorld and turns each script line into a report. Run echoes the line, runs the
/// command through Do, then compares the world's objects before and after, adds HUD messages not
/// yet reported, and appends whatever the world wrote meanwhile. The session also keeps the
/// installed plug-in list that Play hands back on restart, and the shared-materials registration.
/// </summary>
public sealed class ExampleSession
{
    /// <summary>
    /// Keyed by the lower-cased command word. Run uses it when a UsageException carries no message;
    /// a word that is not a key gets "usage: help". The help command prints all of its values.
    /// </summary>
    static readonly Dictionary<string, string> Usage = new()
    {
        ["equip"] = "equip <item>", ["unequip"] = "unequip", ["give"] = "give <item> [count]", ["take"] = "take <item> [count]",
        ["select"] = "select <piece>", ["aim"] = "aim <x> <z>", ["place"] = "place", ["hold"] = "hold <key or button>",
        ["release"] = "release <key or button>", ["press"] = "press <key or button>", ["use"] = "use <x> <z>", ["hover"] = "hover <x> <z>",
        ["set"] = "set <Section.Key> <value>", ["get"] = "get <Section.Key>", ["cultivate"] = "cultivate <x> <z> <radius>",
        ["biome"] = "biome <x> <z> <Meadows|BlackForest|Plains|Swamp|Mountain|Mistlands|AshLands|DeepNorth|Ocean>", ["ward"] = "ward <x> <z> <radius>",
        ["time"] = "time <seconds>", ["frames"] = "frames <count>", ["weather"] = "weather wet|dry", ["level"] = "level <skill> <level>",
        ["skills"] = "skills", ["role"] = "role Host|Client|Offline [admin]", ["cheats"] = "cheats everyone|admins", ["menu"] = "menu [entry]",
        ["ui"] = "ui open|text|close", ["plugin"] = "plugin <id> on|off|destroy", ["language"] = "language <name>", ["install"] = "install <plug-in id>",
        ["restart"] = "restart", ["objects"] = "objects", ["inventory"] = "inventory", ["pieces"] = "pieces", ["ghosts"] = "ghosts", ["hud"] = "hud", ["harvest"] = "harvest", ["plant"] = "plant <x> <z>", ["prefab"] = "prefab <name>", ["craft"] = "craft [item]",
        ["shared"] = "shared on|off|hold [commits]|release", ["hotbar"] = "hotbar", ["journal"] = "journal", ["tags"] = "tags <x> <z>",
        ["append"] = "append <file under the config folder> <text>", ["help"] = "help",
    };

    /// <summary>
    /// Every command acts on this world and its Player; the session never replaces it.
    /// </summary>
    readonly ExampleWorld world;
    readonly List<string> installed;
    /// <summary>
    /// One provider for the whole session, so a hold set with "shared hold" stays in force across
    /// "shared off" and a later "shared on".
    /// </summary>
    readonly ExampleSharedResources shared = new();
    /// <summary>
    /// Registration handle for the provider; null while sharing is off. The ??= under "shared"
    /// means a repeated "on" keeps a single registration.
    /// </summary>
    IDisposable sharing;
    /// <summary>
    /// Index of the first entry in MessageHud's shown list not yet reported; Run moves it to the
    /// end after each line.
    /// </summary>
    int messages;

    public ExampleSession(ExampleWorld world, IEnumerable<string> installed = null)
    {
        this.world = world;
        // Copied into a new list so that "install" never changes the caller's array; null gives an
        // empty list.
        this.installed = installed?.ToList() ?? [];
        // Starts at the current count, so messages shown before the session existed are not
        // reported by the first line.
        messages = MessageHud.instance.m_shown.Count;
    }

    /// <summary>Set by restart: the game is to be started again (with the installed plug-ins).</summary>
    public bool RestartRequested { get; private set; }
    /// <summary>
    /// Play copies this when a restart is asked, so "install" only takes effect in the next world.
    /// </summary>
    public IReadOnlyList<string> Installed => installed;
    Player Player => world.Player;

    /// <summary>Plays the lines in a new world; returns the installed plug-ins when a restart was asked, null at the end of the input.</summary>
    public static string[] Play(string configFolder, string[] installed, IEnumerator<string> lines, System.IO.TextWriter output)
    {
        // The world starts with the plug-ins carried over from the previous start; its start-up
        // output is written before the first line runs.
        var world = ExampleWorld.Start(configFolder, installed);
        try
        {
            output.Write(world.TakeOutput());
            var session = new ExampleSession(world, installed);
            // The enumerator is not reset here. After a restart the caller passes the same one
            // again, so the next world continues with the line after "restart".
            while (lines.MoveNext())
            {
                output.Write(session.Run(lines.Current));
                // Stops at once, with a copy of the list, so no further line runs in a world that
                // is about to be disposed.
                if (session.RestartRequested) return [.. session.Installed];
            }
            // Null tells the caller that the input ran out and no further start is needed.
            return null;
        }
        finally
        {
            // Runs on restart, at the end of input and on an exception, and the output produced
            // while disposing is still written.
            world.Dispose();
            output.Write(world.TakeOutput());
        }
    }

    /// <summary>Runs one command line and returns what happened.</summary>
    public string Run(string line)
    {
        line = line.Trim();
        // Blank lines give nothing. Lines starting with '#' are echoed unchanged, without running
        // a command and without an object diff.
        if (line.Length == 0 || line.StartsWith('#')) return line.Length == 0 ? "" : line + "\n";
        var text = new StringBuilder("> " + line + "\n");
        // Descriptions are taken before the command, so an object that disappears is reported with
        // its state from before it went.
        var before = world.Objects().ToDictionary(v => v, v => Describe(v.gameObject));
        // There is always a first word here, because the trimmed line is not empty.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the command word is lower-cased; item, piece and setting names keep their case.
        try { Do(words[0].ToLowerInvariant(), words, text); }
        catch (UsageException problem) { text.AppendLine(problem.Message.Length > 0 ? problem.Message : "usage: " + (Usage.TryGetValue(words[0].ToLowerInvariant(), out string usage) ? usage : "help")); }
        catch (Exception error) { text.AppendLine("error: " + error); }
        // The diff below runs even after an error, so a command that fails half way still shows
        // what it changed.
        var after = world.Objects().ToList();
        // Objects are compared as views by equality: "-" for views that are gone, "+" for new
        // ones, described in their new state.
        foreach (var gone in before.Keys.Except(after)) text.AppendLine("- " + before[gone]);
        foreach (var made in after.Except(before.Keys)) text.AppendLine("+ " + Describe(made.gameObject));
        var shown = MessageHud.instance.m_shown;
        // Moves the counter past every message shown during this line, so each message is reported
        // exactly once.
        for (; messages < shown.Count; messages++) text.AppendLine("message: " + shown[messages].Text);
        return text.Append(world.TakeOutput()).ToString();
    }

    /// <summary>
    /// Runs one command. Argument errors surface as UsageException, which Run turns into a usage
    /// line. Most commands step a few frames afterwards so the game can react before the diff.
    /// </summary>
    void Do(string command, string[] w, StringBuilder text)
    {
        // Fetched up front for every command, so every command needs a Player.
        var inventory = Player.GetInventory();
        switch (command)
        {
            case "equip":
                // Matches the drop prefab name, or the localized name when the item has no drop
                // prefab, ignoring case.
                var item = Item(Word(w, 1));
                text.AppendLine(item != null && Player.EquipItem(item) ? "equipped " + Word(w, 1) : "no " + Word(w, 1) + " in the inventory");
                world.Frames(2);
                break;
            case "unequip":
                Player.UnequipItem(Player.GetRightItem());
                world.Frames(2);
                break;
            case "give":
                // Word has already checked that w[1] exists before the prefab lookup can fail.
                // "give Wood 5" adds 5; without a count it adds 1.
                var prefab = ObjectDB.instance.GetItemPrefab(Word(w, 1)) ?? throw new UsageException("no item " + w[1]);
                text.AppendLine(inventory.AddItem(prefab, Count(w)) != null ? $"gave {Count(w)} {prefab.name}" : "no room");
                world.Frames(1);
                break;
            case "take":
                var taken = Item(Word(w, 1)) ?? throw new UsageException("no " + w[1] + " in the inventory");
                // Removal goes by the item's shared name token, not by the name typed.
                inventory.RemoveItem(taken.m_shared.m_name, Count(w));
                world.Frames(1);
                break;
            case "select":
                var table = Player.m_buildPieces;
                // Without a build tool in hand the index is -1. Null entries in the table never
                // match.
                int index = table ? table.m_pieces.FindIndex(p => p && p.name.Equals(Word(w, 1), StringComparison.OrdinalIgnoreCase)) : -1;
                if (index < 0) { text.AppendLine(table ? "no piece " + Word(w, 1) + " on this tool" : "no build tool in hand"); break; }
                // The index into the tool's own piece list is what gets selected.
                table.m_selectedPiece = index;
                world.Frames(2);
                text.AppendLine("selected " + PieceLine(table.m_pieces[index].GetComponent<Piece>()));
                break;
            case "aim":
                var target = ExampleWorld.Ground(Number(w, 1), Number(w, 2));
                // Moves the player to within 4 m first, so the target is in building range before
                // the look direction is set.
                Walk(target, 4f);
                Player.SetLookDir(target - Player.GetEyePoint());
                world.Frames(2);
                text.AppendLine($"player at {V(Player.transform.position)} aims at {V(target)}");
                // The short form: only the main ghost, without cells or lines.
                Ghosts(text, false);
                break;
            case "place":
                // A simulated primary click, followed by Settle, so the placement and whatever it
                // triggers finish before the diff.
                Input.Press(KeyCode.Mouse0);
                world.Settle();
                break;
            case "hold":
            case "release":
            case "press":
                // A name that parses as a KeyCode, ignoring case, is normalised ("mouse0" becomes
                // "Mouse0"). Any other word is passed on unchanged as a button name.
                string key = Enum.TryParse(Word(w, 1), true, out KeyCode code) ? code.ToString() : Word(w, 1);
                if (command == "hold") Input.Hold(key); else if (command == "release") Input.Release(key); else Input.Press(key);
                world.Frames(2);
                break;
            case "use":
                // Nearest only finds objects within 2 m horizontally of the given point. The
                // player is then moved to within 2.5 m and turned towards it.
                var used = Nearest<Interactable>(w) ?? throw new UsageException("nothing to use there");
                Walk(used.transform.position, 2.5f);
                Player.SetLookDir(used.transform.position - Player.GetEyePoint());
                // The alternate flag is read from the "AltPlace" button, so a "hold" of that
                // button before "use" gives the alternate interaction.
                text.AppendLine($"used {Name(used.gameObject)} at {V(used.transform.position)}: {Player.Interact(used.gameObject, false, ZInput.GetButton("AltPlace"))}");
                world.Settle();
                break;
            case "hover":
                var hovered = Nearest<Hoverable>(w) ?? throw new UsageException("nothing there");
                text.AppendLine($"{Name(hovered.gameObject)} at {V(hovered.transform.position)}:");
                foreach (string row in ((Hoverable)hovered).GetHoverText().Split('\n')) text.AppendLine("  " + row);
                break;
            case "set":
            case "get":
                // For "get" only the whole rest of the line may name the setting; for "set" the
                // words after the name become the value.
                var (entry, value) = Setting(w, command == "set");
                // The three frames give the plug-in time to react to the change before it is read
                // back.
                if (command == "set") { entry.SetSerializedValue(value); world.Frames(3); }
                text.AppendLine($"{entry.Definition} = {entry.GetSerializedValue()}");
                break;
            case "cultivate":
                var spot = ExampleWorld.Ground(Number(w, 1), Number(w, 2));
                // Works on whichever heightmap tile holds the point; the radius is in metres.
                Heightmap.FindHeightmap(spot).Cultivate(spot, Number(w, 3));
                text.AppendLine($"cultivated {Number(w, 3)} m around {V(spot)}");
                break;
            case "biome":
                var tile = Heightmap.FindHeightmap(ExampleWorld.Ground(Number(w, 1), Number(w, 2)));
                // Changes the biome field of the whole tile holding the point, not only the spot
                // given.
                tile.m_biome = Choice<Heightmap.Biome>(w, 3);
                text.AppendLine($"{tile.name} at {V(tile.transform.position)} ({tile.m_width} m) is now {tile.m_biome}");
                break;
            case "ward":
                var ward = Object.Instantiate(world.Prefab("guard_stone"), ExampleWorld.Ground(Number(w, 1), Number(w, 2)), Quaternion.identity).GetComponent<PrivateArea>();
                ward.m_radius = Number(w, 3);
                // Gives the ward a creator id that is not the local player's, so it acts as
                // someone else's protected area.
                ward.GetComponent<Piece>().SetCreator(ExampleWorld.NeighbourId);
                ward.SetEnabled(true);
                text.AppendLine($"a neighbour's ward of {ward.m_radius} m");
                break;
            case "time":
                world.Advance(Number(w, 1));
                text.AppendLine($"{Number(w, 1)} s passed; world time {ZNet.instance.GetTimeSeconds():0} s");
                break;
            case "frames":
                // Truncated to a whole count: "frames 2.7" runs 2 frames.
                world.Frames((int)Number(w, 1));
                break;
            case "weather":
                // Any word other than exactly "wet" makes it dry.
                EnvMan.instance.m_wet = Word(w, 1) == "wet";
                break;
            case "level":
                var skill = Choice<Skills.SkillType>(w, 1);
                // Writes the level straight into the skill. The line below reads it back through
                // the player.
                Player.GetSkills().GetSkill(skill).m_level = Number(w, 2);
                world.Frames(1);
                text.AppendLine($"{skill} {Player.GetSkillLevel(skill)}");
                break;
            case "skills":
                // Always reports Farming, whatever else the script has raised.
                var farming = Player.GetSkills().GetSkill(Skills.SkillType.Farming);
                text.AppendLine($"Farming {farming.m_level:0} ({farming.m_accumulator:0.##}/{farming.GetNextLevelRequirement():0.##} to the next level)");
                text.AppendLine(CyribexSkills.PageText(Player, Skills.SkillType.Farming) ?? "(no page)");
                break;
            case "role":
                var role = Choice<SessionRole>(w, 1);
                // A third word of exactly "admin" makes this session an admin; anything else does
                // not.
                world.Begin(role, w.Length > 2 && w[2] == "admin");
                world.Frames(2);
                text.AppendLine($"session {Plugin.Session.Role} of world {Plugin.Session.WorldId}" + (Plugin.Session.Admin ? " (admin)" : ""));
                break;
            case "cheats":
                // "everyone" sets a policy for the placement-and-preparation category only. Any
                // other word sets admins-only.
                CyribexMischief.Policy = Word(w, 1) == "everyone" ? new MischiefPolicy([MischiefCategory.PlacementAndPreparation], true) : MischiefPolicy.AdminsOnly;
                break;
            case "menu":
                // Toggles the entry first when one is named; the listing that follows always shows
                // all entries.
                if (w.Length > 1) { text.AppendLine(CyribexMenu.Toggle(w[1]) ? "toggled " + w[1] : "no entry " + w[1]); world.Frames(2); }
                foreach (var shown in CyribexMenu.Entries) text.AppendLine($"menu {shown.Id}: {shown.Label}");
                break;
            case "ui":
                // The menu is visible only for "open", and the UI input context is set only for
                // "text". So "open" shows the menu while input stays in gameplay.
                Menu.instance.m_visible = Word(w, 1) == "open";
                CyribexInput.Context = w[1] == "text" ? InputContext.UserInterface : InputContext.Gameplay;
                world.Frames(2);
                break;
            case "plugin":
                // Looked up by plug-in id. A missing or destroyed instance is reported as not
                // loaded.
                var plugin = BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Word(w, 1), out var info) && info.Instance ? info.Instance : throw new UsageException("no plug-in " + w[1] + " loaded");
                // "destroy" removes the plug-in component at once. Any other word disables it
                // unless the word is "on".
                if (Word(w, 2) == "destroy") Object.DestroyImmediate(plugin); else plugin.enabled = Word(w, 2) == "on";
                world.Frames(2);
                break;
            case "language":
                Localization.instance.SetLanguage(Word(w, 1));
                world.Frames(2);
                break;
            case "install":
                // Duplicates are ignored. The plug-in only loads after "restart", because Play
                // passes this list to the next world.
                if (!installed.Contains(Word(w, 1))) installed.Add(w[1]);
                text.AppendLine($"installed {w[1]}; restart to load it");
                break;
            case "restart":
                // Nothing stops here; Play sees the flag once Run returns and ends this world.
                RestartRequested = true;
                text.AppendLine("quitting the game and starting it again");
                break;
            case "objects":
                // Sorted by x, then z, so the listing does not depend on the world's own order.
                foreach (var view in world.Objects().OrderBy(v => v.transform.position.x).ThenBy(v => v.transform.position.z)) text.AppendLine("  " + Describe(view.gameObject));
                break;
            case "inventory":
                text.AppendLine($"stamina {Player.m_stamina:0.#}/{Player.m_maxStamina:0}");
                foreach (var stack in inventory.GetAllItems())
                    text.AppendLine($"  {ItemName(stack)} x{stack.m_stack}" + (stack.m_equiped ? " (in hand)" : "") + (stack.m_shared.m_useDurability ? $" durability {stack.m_durability:0.#}/{stack.m_shared.m_maxDurability:0}" : ""));
                break;
            case "pieces":
                // Without a build tool in hand it lists the Cultivator's table instead, so
                // "(selected)" can mark nothing there.
                var pieces = Player.m_buildPieces ? Player.m_buildPieces : ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
                text.AppendLine($"{pieces.name} ({pieces.m_pieces.Count}):");
                foreach (var p in pieces.m_pieces.Where(p => p)) text.AppendLine("  " + PieceLine(p.GetComponent<Piece>()) + (Player.GetSelectedPiece() == p.GetComponent<Piece>() ? " (selected)" : ""));
                break;
            case "ghosts":
                Ghosts(text, true);
                break;
            case "hud":
                Hud(text);
                break;
            case "plant":
                // Found within 2 m of the point; any other component type there counts as no
                // plant.
                var plant = Nearest<Plant>(w) as Plant ?? throw new UsageException("no plant there");
                // Planter and level come from the plant's network data under the plug-in's keys.
                var data = plant.GetComponent<ZNetView>().GetZDO();
                text.AppendLine($"{Name(plant.gameObject)}: planter {data.GetLong("wildroot.farm.planter")} at level {data.GetFloat("wildroot.farm.level"):0}, planted {plant.TimeSincePlanted():0} s ago, " +
                    $"grows in {plant.GetGrowTime():0} s, radius {plant.m_growRadius:0.##}, biome {plant.m_biome}, heat {plant.m_tolerateHeat}, cold {plant.m_tolerateCold}, {plant.GetStatus()}");
                break;
            case "harvest":
                // Reports the last bulk and the last auto-replant batch. Either one is left out
                // when there is no harvesting service or no batch yet.
                foreach (var (kind, batch) in new[] { ("bulk", world.Wildroot.Harvesting?.LastSubmission), ("auto-replant", world.Wildroot.Harvesting?.LastAutoReplant) }.Where(b => b.Item2 != null))
                    text.AppendLine($"last {kind} harvest: pending {batch.Pending}, harvested {batch.Harvested}, cancelled {batch.Cancelled}, collected {batch.Collected}, replanted {batch.Replanted}"
                        + string.Concat(batch.Records.Select(r => "\n  " + r)));
                break;
            case "prefab":
                Prefab(world.Prefab(Word(w, 1)) ?? throw new UsageException("no prefab " + w[1]), text);
                break;
            case "craft":
                // Without an argument it only lists recipes. With one, it looks at recipes whose
                // item name matches, ignoring case.
                foreach (var recipe in ObjectDB.instance.m_recipes.Where(r => r.m_item && (w.Length == 1 || r.m_item.name.Equals(w[1], StringComparison.OrdinalIgnoreCase))))
                {
                    string parts = string.Join(", ", recipe.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount}"));
                    // When listing all recipes, and for a matching recipe that is disabled, it
                    // prints the recipe and moves on to the next one.
                    if (w.Length == 1 || !recipe.m_enabled) { text.AppendLine($"{recipe.name}: {parts} -> {recipe.m_item.name} {recipe.m_amount} at {recipe.m_craftingStation?.name ?? "hand"}" + (recipe.m_enabled ? "" : " (disabled)")); continue; }
                    // The first enabled match decides: if any resource falls short it reports what
                    // is needed and stops without crafting.
                    if (!recipe.m_resources.All(r => inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount)) { text.AppendLine("missing " + parts); break; }
                    // The resources are taken and the recipe's amount is added in one step,
                    // without a crafting station.
                    Player.ConsumeResources(recipe.m_resources, 1);
                    inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);
                    text.AppendLine($"crafted {recipe.m_amount} {recipe.m_item.name} from {parts}");
                    break;
                }
                break;
            case "shared":
                // "hold" holds back only commits when a third word follows, otherwise all answers.
                // "release" lets held answers through, "off" drops the registration, and any other
                // word registers the provider.
                if (Word(w, 1) == "hold") shared.Hold(w.Length > 2);
                else if (w[1] == "release") shared.Release();
                else if (w[1] == "off") { sharing?.Dispose(); sharing = null; }
                else sharing ??= Plugin.Services.Capabilities.Register<ZalraRia.Meadworks.Contracts.IAsyncResourceProvider>("meadworks.resources.async", new Version(2, 0), shared);
                world.Frames(2);
                // State adds nothing while nothing is held, so the line reads just "on" or "off".
                text.AppendLine("shared materials " + (sharing != null ? "on" : "off") + shared.State);
                break;
            case "hotbar":
                text.AppendLine($"hotbar slot {Object.FindObjectOfType<HotkeyBar>().m_selected}; guardian power asked {Player.m_guardianPowerRequests} time(s)");
                break;
            case "journal":
                // The placement journal lives under the config folder; when the folder is missing,
                // both listings are empty.
                string folder = System.IO.Path.Combine(world.ConfigFolder, "Wildroot", "placements");
                foreach (string file in System.IO.Directory.Exists(folder) ? System.IO.Directory.GetFiles(folder, "*.json").Order() : Enumerable.Empty<string>())
                {
                    var r = Newtonsoft.Json.JsonConvert.DeserializeObject<ZalraRia.Wildroot.PlacementJournalRecord>(System.IO.File.ReadAllText(file));
                    // The session id is cut to 8 characters; shorter ids are shown whole.
                    text.AppendLine($"  request {r.RequestId} session {r.SessionId[..Math.Min(8, r.SessionId.Length)]}: decision {r.Decision}, payment {r.Payment}, " +
                        $"{r.Cells.Count(c => c.Created)}/{r.Cells.Count} created, {r.Cells.Count(c => c.Settled)} settled" + (r.Completed ? ", completed" : ""));
                }
                // Subfolders only get a count of their .json files, not their contents.
                foreach (string sub in System.IO.Directory.Exists(folder) ? System.IO.Directory.GetDirectories(folder).Order() : Enumerable.Empty<string>())
                    text.AppendLine($"  {System.IO.Path.GetFileName(sub)}/: {System.IO.Directory.GetFiles(sub, "*.json").Length} record(s)");
                break;
            case "tags":
                var at = ExampleWorld.Ground(Number(w, 1), Number(w, 2));
                // Only objects within 0.3 m horizontally of the point count. For each one, the
                // wildroot tags with a non-empty string value are listed.
                foreach (var view in world.Objects().Where(v => Utils.DistanceXZ(v.transform.position, at) < 0.3f))
                    text.AppendLine($"{Name(view.gameObject)}: " + string.Join(", ", "source request actor world session payment instance lifecycle native".Split(' ')
                        .Select(t => (t, Value: view.GetZDO().GetString("wildroot." + t))).Where(p => p.Value.Length > 0).Select(p => p.t + " " + p.Value)));
                break;
            case "append":
                // The path is relative to the config folder. The text is the words from the third
                // on, joined by single spaces, so extra spacing in the script is lost.
                System.IO.File.AppendAllText(System.IO.Path.Combine(world.ConfigFolder, Word(w, 1)), string.Join(" ", w[2..]) + "\n");
                System.Threading.Thread.Sleep(300); // file watchers report on their own thread
                // The frames after the sleep let the game handle what the watchers reported.
                world.Frames(3);
                text.AppendLine("appended a line to " + w[1]);
                break;
            case "help":
                text.AppendLine(string.Join("\n", Usage.Values));
                break;
            default:
                // Caught by Run and printed as is, since it carries a message.
                throw new UsageException("unknown command; help lists them");
        }
    }

    /// <summary>
    /// The empty message makes Run print the command's usage line.
    /// </summary>
    static string Word(string[] w, int i) => i < w.Length ? w[i] : throw new UsageException();
    /// <summary>
    /// Parsed in the invariant culture, so "1.5" works whatever the machine's locale.
    /// </summary>
    static float Number(string[] w, int i) => float.TryParse(Word(w, i), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : throw new UsageException();
    /// <summary>
    /// Ignores case. Enum.TryParse also accepts a number, so "level 1 10" names a skill by its
    /// value.
    /// </summary>
    static T Choice<T>(string[] w, int i) where T : struct, Enum => Enum.TryParse(Word(w, i), true, out T value) ? value : throw new UsageException();
    /// <summary>
    /// A count is truncated: "give Wood 2.9" gives 2.
    /// </summary>
    static int Count(string[] w) => w.Length > 2 ? (int)Number(w, 2) : 1;

    /// <summary>
    /// Returns the first stack whose shown name matches, ignoring case; null when none does.
    /// </summary>
    ItemDrop.ItemData Item(string name) =>
        Player.GetInventory().GetAllItems().FirstOrDefault(i => ItemName(i).Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Prefers the drop prefab's name, which scripts type. It falls back to the localized display
    /// name.
    /// </summary>
    static string ItemName(ItemDrop.ItemData item) => item.m_dropPrefab ? item.m_dropPrefab.name : Localization.instance.Localize(item.m_shared.m_name);

    /// <summary>The setting a line names (the longest run of words after the command that is a setting) and the value after it.</summary>
    (ConfigEntryBase Entry, string Value) Setting(string[] w, bool withValue)
    {
        var file = world.Wildroot.Config;
        // Tries the longest run of words first. For "set Grid.Size 3": "Grid.Size 3" splits into
        // section "Grid" and key "Size 3", which is not found; then "Grid.Size" is found and the
        // value is "3".
        for (int end = w.Length; end > 1; end--)
        {
            string id = string.Join(" ", w[1..end]);
            // The split is at the last dot, so a section may contain dots but a key may not.
            int dot = id.LastIndexOf('.');
            var definition = dot > 0 ? new ConfigDefinition(id[..dot], id[(dot + 1)..]) : null;
            // Without a value, only the run that reaches the end of the line is accepted.
            if (definition != null && file.ContainsKey(definition) && (withValue || end == w.Length)) return (file[definition], string.Join(" ", w[end..]));
        }
        throw new UsageException("no such setting in " + System.IO.Path.GetFileName(file.ConfigFilePath));
    }

    /// <summary>Walks the player towards a point until it is within reach.</summary>
    void Walk(Vector3 target, float reach)
    {
        var flat = target - Player.transform.position;
        flat.y = 0;
        // Stays put when already in reach, unless closer than 0.5 m, where it would stand on the
        // target.
        if (flat.magnitude <= reach && flat.magnitude > 0.5f) return;
        var direction = flat.magnitude > 0.5f ? flat.normalized : Vector3.forward;
        // Moves rather than walks, to reach-1 m short of the target on the side it came from.
        // Player at (0,0), target (10,0), reach 4: direction (1,0), new spot ground (7,0), 3 m
        // away.
        Player.transform.position = ExampleWorld.Ground(target.x - direction.x * (reach - 1), target.z - direction.z * (reach - 1));
    }

    /// <summary>
    /// Searches every MonoBehaviour under every world object for one of type T. It returns the
    /// closest within 2 m horizontally, or null.
    /// </summary>
    Component Nearest<T>(string[] w)
    {
        var point = ExampleWorld.Ground(Number(w, 1), Number(w, 2));
        return world.Objects().SelectMany(v => v.GetComponentsInChildren<MonoBehaviour>()).Where(b => b is T)
            .OrderBy(b => Utils.DistanceXZ(b.transform.position, point)).FirstOrDefault(b => Utils.DistanceXZ(b.transform.position, point) < 2f);
    }

    /// <summary>
    /// With cells false it prints only the main ghost. With true it adds the preview's cells, their
    /// ghosts and every line renderer in the scene.
    /// </summary>
    void Ghosts(StringBuilder text, bool cells)
    {
        var ghost = Player.m_placementGhost;
        // A hidden ghost counts as none.
        if (!ghost || !ghost.activeSelf) { text.AppendLine("no placement ghost"); return; }
        text.AppendLine($"ghost {Name(ghost)} at {V(ghost.transform.position)}: {Player.m_placementStatus}" + Tint(ghost));
        var layout = world.Wildroot.Preview?.Current;
        if (!cells || layout == null) return;
        // Nothing past the main ghost is printed when the preview has no current layout.
        text.AppendLine($"{layout.Cells.Length} cells" + (layout.Snapped ? ", snapped to the plants nearby" : ""));
        var pool = world.Wildroot.Preview.Ghosts;
        for (int i = 0; i < layout.Cells.Length; i++)
            text.AppendLine($"  cell {i} {V(layout.Cells[i])}: {layout.Statuses[i]}" + (i == 0 ? Tint(ghost) : i - 1 < pool.Count && pool[i - 1].activeSelf ? Tint(pool[i - 1]) : " (no ghost)"));
        foreach (var line in Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None))
            text.AppendLine($"  line {line.name} {V(line.GetPosition(0))} -> {V(line.GetPosition(line.positionCount - 1))} {ColorUtility.ToHtmlStringRGBA(line.startColor)}..{ColorUtility.ToHtmlStringRGBA(line.endColor)}");
    }

    static string Tint(GameObject ghost) => (ghost.GetComponent<Piece>() is { m_invalidPlacement: true } ? " shown invalid" : "") +
        (MaterialMan.instance.m_values.TryGetValue((ghost.GetInstanceID(), ShaderProps._Color), out object color) ? " tinted " + ColorUtility.ToHtmlStringRGBA((Color)color) : "");

    void Hud(StringBuilder text)
    {
        var piece = Player.GetSelectedPiece();
        // Requirement rows are shown only while a piece is selected, and only the active rows.
        var rows = global::Hud.instance.m_requirementItems.Where(r => piece && r.activeSelf).Select(r => $"{Label(r.transform, "res_name")} {Label(r.transform, "res_amount")}");
        text.AppendLine("requirements: " + (rows.Any() ? string.Join(", ", rows) : "none"));
        var hints = KeyHints.instance.m_buildHints.transform;
        // The grid panel may sit under either the keyboard or the gamepad hints.
        var panel = hints.Find("Keyboard/WildrootGridHUD") ?? hints.Find("Gamepad/WildrootGridHUD");
        if (!panel || !panel.gameObject.activeInHierarchy) { text.AppendLine("grid panel: hidden"); return; }
        // Each GridKey child shows the text of its first TMP label, in brackets.
        var keys = panel.GetComponentsInChildren<RectTransform>().Where(k => k.name.StartsWith("GridKey")).Select(k => "[" + k.GetComponentInChildren<TMP_Text>().text + "]");
        text.AppendLine($"grid panel: {Label(panel, "GridTitle")} | {Label(panel, "GridBody")} " + string.Join(" ", keys));
    }

    static void Prefab(GameObject go, StringBuilder text)
    {
        // Each part appears only when the prefab has that component, so a plain prefab prints
        // nothing.
        if (go.GetComponent<Piece>() is { } piece)
            text.AppendLine($"piece {PieceLine(piece)}; ground only {piece.m_groundOnly}, cultivated only {piece.m_cultivatedGroundOnly}, biome {piece.m_onlyInBiome}, removable {piece.m_canBeRemoved}");
        if (go.GetComponent<Plant>() is { } plant)
            text.AppendLine($"plant grows in {plant.m_growTime:0}-{plant.m_growTimeMax:0} s into {string.Join(", ", plant.m_grownPrefabs.Where(g => g).Select(g => g.name))}; " +
                $"radius {plant.m_growRadius:0.##}, scale {plant.m_minScale:0.##}-{plant.m_maxScale:0.##}, biome {plant.m_biome}, cultivated {plant.m_needCultivatedGround}, " +
                $"heat {plant.m_tolerateHeat}, cold {plant.m_tolerateCold}, attach {plant.m_attachDistance:0.##}, dies if it cannot grow {plant.m_destroyIfCantGrow}");
        foreach (var pickable in go.GetComponentsInChildren<Pickable>(true))
            text.AppendLine($"pickable {(pickable.m_itemPrefab ? pickable.m_itemPrefab.name : "-")} x{pickable.m_amount}, respawn {pickable.m_respawnTimeMinutes:0.#} min");
        // Only direct children tagged "snappoint", shown by their local positions.
        if (go.transform.Cast<Transform>().Where(t => t.CompareTag("snappoint")).Select(t => V(t.localPosition)).ToList() is { Count: > 0 } snaps)
            text.AppendLine("snap points " + string.Join(", ", snaps));
        if (go.GetComponent<TreeBase>() is { } tree)
            text.AppendLine($"drops {tree.m_dropWhenDestroyed.m_dropMin}-{tree.m_dropWhenDestroyed.m_dropMax} (chance {tree.m_dropWhenDestroyed.m_dropChance:0.##}): " +
                string.Join(", ", tree.m_dropWhenDestroyed.m_drops.Select(d => $"{d.m_item.name} {d.m_stackMin}-{d.m_stackMax}")));
    }

    /// <summary>
    /// Gives "" when the child or its text component is missing.
    /// </summary>
    static string Label(Transform parent, string name) => parent.Find(name)?.GetComponent<TMP_Text>()?.text ?? "";

    /// <summary>
    /// Prefab name, localized display name, then the build resources, skipping empty ones.
    /// </summary>
    static string PieceLine(Piece piece) =>
        $"{Name(piece.gameObject)} \"{Localization.instance.Localize(piece.m_name)}\": " +
        string.Join(", ", piece.m_resources.Where(r => r.m_resItem).Select(r => $"{r.m_resItem.name} {r.m_amount}"));

    /// <summary>
    /// Drops Unity's "(Clone)" suffix so spawned objects read like their prefab.
    /// </summary>
    static string Name(GameObject go) => go.name.Replace("(Clone)", "");

    static string Describe(GameObject go)
    {
        // The first component found decides the state: plant, then pickable, then item drop, then
        // beehive.
        string state = go.GetComponent<Plant>() is { } plant ? "plant " + plant.GetStatus()
            : go.GetComponent<Pickable>() is { } pickable ? (pickable.GetPicked() ? "picked" : "ready")
                + string.Concat(go.transform.Cast<Transform>().Where(c => c.gameObject.activeSelf && c.gameObject != pickable.m_hideWhenPicked).Select(c => " shows " + c.name))
            : go.GetComponent<ItemDrop>() is { } drop ? "x" + drop.m_itemData.m_stack
            : go.GetComponent<Beehive>() is { } hive ? "honey " + hive.GetHoneyLevel() : "";
        float scale = go.transform.localScale.x;
        var angles = go.transform.eulerAngles;
        // Tilt appears only when the x or z angle is non-zero, and scale only when x scale differs
        // from 1 by more than 0.001. "Tree (1, 2, 3) yaw 90" has neither.
        return $"{Name(go)} {V(go.transform.position)} yaw {angles.y:0.#}" + (angles.x != 0 || angles.z != 0 ? $" tilt {angles.x:0.#}/{angles.z:0.#}" : "") + (Mathf.Abs(scale - 1) > 0.001f ? $" scale {scale:0.##}" : "") + (state.Length > 0 ? " " + state : "");
    }

    /// <summary>
    /// Invariant culture and at most two decimals: (1.234, 0, -2.5) gives "(1.23, 0, -2.5)".
    /// </summary>
    static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", v.x, v.y, v.z);

    /// <summary>A line the session cannot run: its message, or the command's usage when it has none.</summary>
    sealed class UsageException(string message = "") : Exception(message);
}
