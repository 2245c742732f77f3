// Stand-in for Jotunn's PieceConfig, RecipeConfig and RequirementConfig (Jotunn is not available here).
namespace Jotunn.Configs;

public class PieceConfig
{
    /// <summary>The piece table by tool name ("Cultivator") or table prefab name.</summary>
    public string PieceTable { get; set; } = "";
    public bool Enabled { get; set; } = true;
}

public class RecipeConfig
{
    public string Name { get; set; }
    public string Item { get; set; }
    public int Amount { get; set; } = 1;
    public string CraftingStation { get; set; } = "";
    public int MinStationLevel { get; set; } = 1;
    public bool Enabled { get; set; } = true;
    public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
}

public class RequirementConfig
{
    public string Item { get; set; }
    public int Amount { get; set; }
    public int AmountPerLevel { get; set; }
    public bool Recover { get; set; }

    public RequirementConfig(string item = "", int amount = 1, int amountPerLevel = 0, bool recover = false)
    {
        Item = item;
        Amount = amount;
        AmountPerLevel = amountPerLevel;
        Recover = recover;
    }
}
