// Stand-in for Valheim's ItemDrop, ItemDrop.ItemData, ItemData.SharedData and Attack (the game is not available
// here): an item lying in the world, its stack kept in its ZDO; nearby drops of the same item that this process owns
// stack into it.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public float m_attackStamina = 20f;
    public bool m_harvest;
    public float m_harvestRadius;
    public float m_harvestRadiusMaxLevel;
}

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equiped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new();
            public Attack m_secondaryAttack = new();
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_useDurabilityDrain = 1f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
        }

        public ItemData Clone() => (ItemData)MemberwiseClone();
        /// <summary>
        /// Clamping m_variant and returning null for an empty icon list are this stub's own; the
        /// game's GetIcon indexes m_icons by m_variant directly, so those cases throw there.
        /// </summary>
        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
    }

    public ItemData m_itemData = new();
    public ZNetView m_nview;
    public float m_autoStackRange = 4f;
    public bool m_autoPickup = true;
    float m_spawnTime;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        if (!m_itemData.m_dropPrefab && ObjectDB.instance) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(ZNetView.GetPrefabName(gameObject));
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetInt(ZDOVars.s_stack) == 0) Save();
        else Load();
    }

    void Start()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) AutoStackItems();
    }

    /// <summary>Merges owned drops of the same item within m_autoStackRange into this one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoStackItems()
    {
        int max = m_itemData.m_shared.m_maxStackSize;
        if (max <= 1 || m_itemData.m_stack >= max) return;
        foreach (ItemDrop other in FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (other == this || other.m_itemData.m_shared.m_name != m_itemData.m_shared.m_name || other.m_itemData.m_quality != m_itemData.m_quality
                || Vector3.Distance(other.transform.position, transform.position) > m_autoStackRange || !other.m_nview.IsOwner()) continue;
            int take = Mathf.Min(other.m_itemData.m_stack, max - m_itemData.m_stack);
            SetStack(m_itemData.m_stack + take);
            if (take == other.m_itemData.m_stack) ZNetScene.instance.Destroy(other.gameObject);
            else other.SetStack(other.m_itemData.m_stack - take);
            if (m_itemData.m_stack >= max) break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPickup(bool autoPickupDelay = true) =>
        !m_nview || !m_nview.IsValid() || !autoPickupDelay || Time.time - m_spawnTime >= 0.5f;

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public void Save() { if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) SaveToZDO(m_itemData, m_nview.GetZDO()); }
    public void Load() { if (m_nview && m_nview.IsValid()) LoadFromZDO(m_itemData, m_nview.GetZDO()); }
    public void RequestOwn() { if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership(); }

    /// <summary>Writes the item to the ZDO; a stack of -1 writes the item's own stack.</summary>
    public static void SaveToZDO(ItemData itemData, ZDO zdo, int stack = -1)
    {
        zdo.Set(ZDOVars.s_stack, stack < 0 ? itemData.m_stack : stack);
        zdo.Set(ZDOVars.s_durability, itemData.m_durability);
        zdo.Set(ZDOVars.s_quality, itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, itemData.m_variant);
        zdo.Set(ZDOVars.s_worldLevel, itemData.m_worldLevel);
        zdo.Set(ZDOVars.s_crafterID, itemData.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, itemData.m_crafterName);
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, itemData.m_stack);
        itemData.m_durability = zdo.GetFloat(ZDOVars.s_durability, itemData.m_durability);
        itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, itemData.m_quality);
        itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, itemData.m_variant);
        itemData.m_worldLevel = zdo.GetInt(ZDOVars.s_worldLevel, itemData.m_worldLevel);
        itemData.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, itemData.m_crafterName);
    }

    public static void OnCreateNew(ItemDrop item, bool cheated = false)
    {
        item.m_itemData.m_worldLevel = Game.m_worldLevel;
        item.Save();
    }

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && user.Pickup(gameObject, true, false);
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public string GetHoverText() => Localization.instance.Localize(
        GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
}
