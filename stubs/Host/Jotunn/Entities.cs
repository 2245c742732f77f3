// Stand-in for Jotunn's CustomPrefab, CustomPiece and CustomRecipe (Jotunn is not available here).
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities;

public class CustomPrefab
{
    public GameObject Prefab { get; }
    public bool FixReference { get; set; }

    public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; FixReference = fixReference; }
}

public class CustomPiece
{
    public GameObject PiecePrefab { get; }
    public Piece Piece { get; }
    public string PieceTable { get; }
    public bool FixReference { get; set; }

    public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
    {
        PiecePrefab = piecePrefab;
        Piece = piecePrefab.GetComponent<Piece>();
        PieceTable = pieceConfig.PieceTable;
        FixReference = fixReference;
        Piece.enabled = pieceConfig.Enabled;
    }
}

/// <summary>A recipe made from its config; its item, station and costs are looked up when it is registered.</summary>
public class CustomRecipe
{
    public Recipe Recipe { get; }
    public bool FixReference { get; set; } = true;
    internal RecipeConfig Config { get; }

    /// <summary>
    /// Item, station and requirements stay unset here; Jotunn's constructor fills them from the
    /// config.
    /// </summary>
    public CustomRecipe(RecipeConfig recipeConfig)
    {
        Config = recipeConfig;
        Recipe = ScriptableObject.CreateInstance<Recipe>();
        Recipe.name = recipeConfig.Name ?? "Recipe_" + recipeConfig.Item;
        Recipe.m_amount = recipeConfig.Amount;
        Recipe.m_enabled = recipeConfig.Enabled;
        Recipe.m_minStationLevel = recipeConfig.MinStationLevel;
    }
}
