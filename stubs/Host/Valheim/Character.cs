// Stand-in for Valheim's Hoverable, Interactable, Character, Humanoid and Skills (the game is not available here):
// a character looks along a direction from its eye, carries an inventory, holds one tool and raises skills.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public Transform m_eye;
    public Vector3 m_lookDir = Vector3.forward;
    protected ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsDead() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_dead);
    public virtual bool IsTeleporting() => false;
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => m_lookDir = dir.normalized;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && m_rightItem == item;

    /// <summary>Holds an item of the inventory in the right hand (tools and weapons alike).</summary>
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // Unlike Valheim's Humanoid, which picks a hand, armour or utility slot by item type, this
        // stub puts every item in the right hand and ignores triggerEquipEffects.
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (m_rightItem != null) m_rightItem.m_equiped = false;
        m_rightItem = item;
        item.m_equiped = true;
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || m_rightItem != item) return;
        item.m_equiped = false;
        m_rightItem = null;
    }

    /// <summary>Takes a dropped item into the inventory and removes it from the world.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop || !drop.CanPickup(autoPickupDelay)) return false;
        drop.Load();
        if (!m_inventory.AddItem(drop.m_itemData.Clone()))
        {
            Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + drop.m_itemData.m_shared.m_name, drop.m_itemData.m_stack, drop.m_itemData.GetIcon());
        ZNetScene.instance.Destroy(go);
        return true;
    }
}

/// <summary>Skill levels 0–100; each raise adds to a skill until it reaches its next level.</summary>
public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Farming = 106 }

    public class Skill
    {
        public SkillType m_type;
        public float m_level;
        public float m_accumulator;

        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += factor;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level = Mathf.Min(100f, m_level + 1f);
            m_accumulator = 0f;
            return true;
        }
    }

    Dictionary<SkillType, Skill> m_skillData;
    Player m_player;

    void Awake()
    {
        m_skillData = new Dictionary<SkillType, Skill>();
        m_player = GetComponent<Player>();
    }

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill)) m_skillData[skillType] = skill = new Skill { m_type = skillType };
        return skill;
    }
    public float GetSkillLevel(SkillType skillType) => skillType == SkillType.None ? 0f : GetSkill(skillType).m_level;
    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (skill.Raise(factor) && m_player)
            m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + (int)skill.m_level);
    }
}
