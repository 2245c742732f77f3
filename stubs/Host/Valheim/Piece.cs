// Stand-in for Valheim's Piece, Piece.Requirement and PieceTable (the game is not available here): what a buildable
// object costs, where it may stand and who placed it; a tool's list of pieces with one selected.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public Heightmap.Biome m_onlyInBiome;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_canBeRemoved = true;
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
    public float m_harvestRadius;
    /// <summary>Set while the piece is a placement ghost at a spot where it cannot be placed.</summary>
    public bool m_invalidPlacement;
    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => m_nview = GetComponent<ZNetView>();

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public bool IsCreator() => Player.m_localPlayer && GetCreator() == Player.m_localPlayer.GetPlayerID();
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacement = enabled;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public bool m_canRemovePieces = true;
    /// <summary>Index of the selected piece in m_pieces.</summary>
    public int m_selectedPiece;

    public Piece GetSelectedPiece() =>
        m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count && m_pieces[m_selectedPiece] ? m_pieces[m_selectedPiece].GetComponent<Piece>() : null;
}
