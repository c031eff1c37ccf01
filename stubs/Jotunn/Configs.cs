// Stand-in for Jotunn's piece and requirement configs and its list of crafting stations.
using System.Collections.Generic;

namespace Jotunn.Configs;

/// <summary>What a custom piece is called, where it is built and what it costs.</summary>
public class PieceConfig
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string PieceTable { get; set; } = "";
    public string CraftingStation { get; set; } = "";
    public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
}

/// <summary>One item of a cost, by the item's prefab name.</summary>
public class RequirementConfig
{
    public string Item { get; set; } = "";
    public int Amount { get; set; } = 1;
    public int AmountPerLevel { get; set; }
    public bool Recover { get; set; }
}

/// <summary>The crafting stations by setting name, with their prefab names ("" for None).</summary>
public static class CraftingStations
{
    private static readonly KeyValuePair<string, string>[] Names =
    {
        new KeyValuePair<string, string>("None", ""),
        new KeyValuePair<string, string>("Workbench", "piece_workbench"),
        new KeyValuePair<string, string>("Forge", "forge"),
        new KeyValuePair<string, string>("Stonecutter", "piece_stonecutter"),
        new KeyValuePair<string, string>("ArtisanTable", "piece_artisanstation"),
        new KeyValuePair<string, string>("BlackForge", "blackforge"),
        new KeyValuePair<string, string>("GaldrTable", "piece_magetable"),
        new KeyValuePair<string, string>("Cauldron", "piece_cauldron"),
        new KeyValuePair<string, string>("MeadKetill", "piece_MeadCauldron"),
        new KeyValuePair<string, string>("FoodPreparationTable", "piece_preptable"),
    };

    public static IEnumerable<KeyValuePair<string, string>> GetNames() => Names;
}
