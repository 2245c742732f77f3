// Stand-in for Valheim's Player (the game is not available here): its ZDO follows its position; the local player
// looks, hovers and interacts, picks up drops around it, uses stamina, and builds with the tool in its hand: the
// selected piece's ghost follows the look ray, is checked for ground, biome, cultivation, wards and no-build zones,
// and placing it pays its costs.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation,
        WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits, WrongBiomeArea, NoShip
    }

    public static Player m_localPlayer;
    static readonly List<Player> s_players = new();
    static readonly int s_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    static readonly int s_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "vehicle");

    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public float m_autoPickupRange = 2f;
    public bool m_enableAutoPickup = true;
    public float m_maxStamina = 50f;
    public float m_stamina = 50f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenDelay = 1f;
    public bool m_noPlacementCost;
    public int m_placeRotation;
    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public GameObject m_hovering;
    public Dictionary<string, string> m_customData;
    Skills m_skills;
    float m_staminaRegenTimer;

    protected override void Awake()
    {
        base.Awake();
        m_customData = new Dictionary<string, string>();
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        s_players.Add(this);
    }

    void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost) Object.Destroy(m_placementGhost);
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p && p.GetPlayerID() == playerID);
    public void SetPlayerID(long playerID, string name)
    {
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }
    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public Skills GetSkills() => m_skills;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
    public override float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public override bool HaveStamina(float amount = 0f) => amount <= 0f || m_stamina >= amount;
    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = 0f;
    }

    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!base.EquipItem(item, triggerEquipEffects)) return false;
        SetPlaceMode(item.m_shared.m_buildPieces);
        return true;
    }
    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        bool held = IsItemEquiped(item);
        base.UnequipItem(item, triggerEquipEffects);
        if (held) SetPlaceMode(null);
    }
    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        if (!buildPieces) DestroyGhost();
    }
    public bool InPlaceMode() => m_buildPieces;
    public Piece GetSelectedPiece() => m_buildPieces ? m_buildPieces.GetSelectedPiece() : null;

    void Update()
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().SetPosition(transform.position);
        if (this != m_localPlayer || IsDead()) return;
        float dt = Time.deltaTime;
        m_staminaRegenTimer += dt;
        if (m_staminaRegenTimer > m_staminaRegenDelay) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        UpdateHover();
        if (ZInput.GetButtonDown("Use") && m_hovering) Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
        if (ZInput.GetButtonDown("JoyDPadDown")) StartGuardianPower();
        UpdatePlacement(true, dt);
        if (m_enableAutoPickup) AutoPickup();
    }

    /// <summary>Takes in the drops lying within m_autoPickupRange that fit in the inventory.</summary>
    void AutoPickup()
    {
        // Each drop in range goes straight into the inventory in this stub, whereas Valheim first
        // draws nearby drops toward the player and takes them in when they reach it.
        Vector3 center = transform.position + Vector3.up;
        foreach (ItemDrop drop in FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (drop.m_autoPickup && Vector3.Distance(drop.transform.position, center) < m_autoPickupRange && m_inventory.CanAddItem(drop.m_itemData))
                Pickup(drop.gameObject);
    }

    /// <summary>The first collider hit along the look ray, skipping this player, its ghost and the given layers' misses.</summary>
    bool LookRay(float distance, int mask, out RaycastHit hit)
    {
        foreach (RaycastHit candidate in Physics.RaycastAll(GetEyePoint(), m_lookDir, distance, mask).OrderBy(h => h.distance))
        {
            Transform other = candidate.collider.transform;
            if (other.IsChildOf(transform) || (m_placementGhost && other.IsChildOf(m_placementGhost.transform))) continue;
            hit = candidate;
            return true;
        }
        hit = default;
        return false;
    }

    void UpdateHover()
    {
        m_hovering = null;
        if (!LookRay(m_maxInteractDistance, s_interactMask, out RaycastHit hit)) return;
        Component hoverable = hit.collider.GetComponentInParent<Hoverable>() as Component;
        m_hovering = hoverable ? hoverable.gameObject : hit.collider.gameObject;
    }

    /// <summary>Interacts with the interactable object at or above the given one.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            DestroyGhost();
            return;
        }
        UpdatePlacementGhost(false);
        if (!takeInput) return;
        if (ZInput.GetButtonDown("Attack") && GetSelectedPiece() is { } piece && piece) TryPlacePiece(piece);
        else if (ZInput.GetButtonDown("Remove")) RemovePiece();
    }

    void DestroyGhost()
    {
        if (m_placementGhost) Object.Destroy(m_placementGhost);
        m_placementGhost = null;
    }

    void SetupPlacementGhost(Piece piece)
    {
        DestroyGhost();
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Object.Instantiate(piece.gameObject); }
        finally { ZNetView.m_forceDisableInit = false; }
        int ghost = LayerMask.NameToLayer("ghost");
        foreach (Transform part in m_placementGhost.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = ghost;
    }

    /// <summary>The point the look ray meets: the nearest collider, or the ground of a heightmap.</summary>
    bool PieceRayTest(out Vector3 point, out bool onGround)
    {
        bool hitCollider = LookRay(m_maxPlaceDistance, s_placeRayMask, out RaycastHit hit);
        Vector3 eye = GetEyePoint();
        for (float distance = 0f; distance <= (hitCollider ? hit.distance : m_maxPlaceDistance); distance += 0.05f)
        {
            Vector3 probe = eye + m_lookDir * distance;
            if (Heightmap.GetHeight(probe, out float height) && probe.y <= height)
            {
                point = new Vector3(probe.x, height, probe.z);
                onGround = true;
                return true;
            }
        }
        point = hitCollider ? hit.point : Vector3.zero;
        onGround = false;
        return hitCollider;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece piece = GetSelectedPiece();
        if (!piece)
        {
            DestroyGhost();
            return;
        }
        if (!m_placementGhost || ZNetView.GetPrefabName(m_placementGhost) != piece.name) SetupPlacementGhost(piece);
        if (!PieceRayTest(out Vector3 point, out bool onGround))
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.NoRayHits;
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        m_placementStatus = PlacementCheck(piece, point, onGround, flashGuardStone);
        if (m_placementGhost.GetComponent<Piece>() is { } ghost && ghost) ghost.SetInvalidPlacementHeightlight(m_placementStatus != PlacementStatus.Valid);
    }

    /// <summary>
    /// No crafting station is needed here, unlike Valheim, where most building pieces can be placed
    /// only within the range of the station they need.
    /// </summary>
    PlacementStatus PlacementCheck(Piece piece, Vector3 point, bool onGround, bool flashGuardStone)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(point);
        Heightmap.Biome biome = heightmap ? heightmap.GetBiome(point) : Heightmap.Biome.None;
        bool cultivated = heightmap && heightmap.IsCultivated(point);
        Plant plant = m_placementGhost.GetComponent<Plant>();
        if (Location.IsInsideNoBuildLocation(point)) return PlacementStatus.NoBuildZone;
        if (!PrivateArea.CheckAccess(point, 0f, flashGuardStone)) return PlacementStatus.PrivateZone;
        if (piece.m_groundOnly && !onGround) return PlacementStatus.Invalid;
        if (piece.m_cultivatedGroundOnly && !cultivated) return PlacementStatus.NeedCultivated;
        if (piece.m_onlyInBiome != Heightmap.Biome.None && (biome & piece.m_onlyInBiome) == 0) return PlacementStatus.WrongBiome;
        if (!plant) return PlacementStatus.Valid;
        if ((biome & plant.m_biome) == 0) return PlacementStatus.WrongBiome;
        if (plant.m_needCultivatedGround && !cultivated) return PlacementStatus.NeedCultivated;
        return plant.HaveGrowSpace() ? PlacementStatus.Valid : PlacementStatus.MoreSpace;
    }

    static string StatusMessage(PlacementStatus status) => status switch
    {
        PlacementStatus.NoBuildZone => "$msg_nobuildzone",
        PlacementStatus.PrivateZone => "$msg_privatezone",
        PlacementStatus.WrongBiome => "$msg_wrongbiome",
        PlacementStatus.NeedCultivated => "$msg_needcultivated",
        PlacementStatus.NeedDirt => "$msg_needdirt",
        _ => "$msg_invalidplacement"
    };

    /// <summary>Places the selected piece at its ghost when the spot is valid and the player can pay for it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(true);
        if (!m_placementGhost || !m_placementGhost.activeSelf) return false;
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, StatusMessage(m_placementStatus));
            return false;
        }
        if (!m_noPlacementCost && !HaveRequirements(piece))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        float stamina = GetBuildStamina();
        if (!HaveStamina(stamina)) return false;
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, false);
        UseStamina(stamina);
        ItemDrop.ItemData tool = GetRightItem();
        if (tool != null && tool.m_shared.m_useDurability) tool.m_durability = Mathf.Max(0f, tool.m_durability - GetPlaceDurability(tool));
        return true;
    }

    /// <summary>Creates the piece; with an attack, the tool's skill is raised as its swing would.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack = true, bool cheated = false)
    {
        GameObject placed = Object.Instantiate(piece.gameObject, pos, rot);
        if (placed.GetComponent<Piece>() is { } created && created) created.SetCreator(GetPlayerID());
        if (doAttack && GetRightItem() is { } tool) RaiseSkill(tool.m_shared.m_skillType);
    }

    public bool HaveRequirements(Piece piece) =>
        piece.m_resources.All(r => !r.m_resItem || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(0));

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1)
    {
        foreach (Piece.Requirement requirement in requirements)
            if (requirement.m_resItem) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel), itemQuality);
    }

    /// <summary>Removes the piece looked at, returning its recoverable costs to the inventory.</summary>
    public bool RemovePiece()
    {
        if (!LookRay(m_maxPlaceDistance, s_placeRayMask, out RaycastHit hit)) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        ZNetView view = piece ? piece.GetComponent<ZNetView>() : null;
        if (!view || !view.IsValid() || !m_buildPieces.m_canRemovePieces || !piece.m_canBeRemoved) return false;
        if (!PrivateArea.CheckAccess(piece.transform.position) || !CheckCanRemovePiece(piece)) return false;
        view.ClaimOwnership();
        // Recoverable costs go straight into the inventory in this stub, whereas Valheim drops
        // them on the ground where the removed piece stood.
        foreach (Piece.Requirement requirement in piece.m_resources)
            if (requirement.m_recover && requirement.m_resItem) m_inventory.AddItem(requirement.m_resItem.gameObject, requirement.GetAmount(0));
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    /// <summary>No crafting station is needed to remove a piece here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece) => true;

    /// <summary>The tool's swing stamina, up to half less with its skill.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBuildStamina()
    {
        ItemDrop.ItemData tool = GetRightItem();
        return tool == null ? 0f : tool.m_shared.m_attack.m_attackStamina * (1f - 0.5f * GetSkillFactor(tool.m_shared.m_skillType));
    }

    /// <summary>The durability one placement takes from the tool, up to half less with its skill.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetPlaceDurability(ItemDrop.ItemData tool) =>
        tool.m_shared.m_useDurabilityDrain * (1f - 0.5f * GetSkillFactor(tool.m_shared.m_skillType));

    /// <summary>There are no guardian powers here; a request (the gamepad's d-pad down) is only counted.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower() { m_guardianPowerRequests++; return false; }
    public int m_guardianPowerRequests;
}
