// Stand-in for Valheim's Pickable (the game is not available here): a plant or bush that is picked by hand, drops
// its item (plus a skill-based bonus and extra drops), then respawns after a while or is removed.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_bonusYieldAmount = 1;
    /// <summary>The chance of the bonus yield at farming level 100.</summary>
    public float m_maxLevelBonusChance = 0.25f;
    public DropTable m_extraDrops = new();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_spawnOffset = 0.5f;
    public GameObject m_hideWhenPicked;
    public EffectList m_pickEffector = new();
    public bool m_tarPreventsPicking;
    /// <summary>0 when picking is switched off for this pickable.</summary>
    public int m_enabled = 1;
    ZNetView m_nview;
    bool m_picked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        SetPicked(m_nview.GetZDO().GetBool(ZDOVars.s_picked));
    }

    /// <summary>The owner brings a picked pickable back once its respawn time has passed.</summary>
    void Update()
    {
        if (!m_picked || m_respawnTimeMinutes <= 0f || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        long picked = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime);
        if ((ZNet.instance.GetTime().Ticks - picked) / (double)System.TimeSpan.TicksPerMinute >= m_respawnTimeMinutes) SetPicked(false);
    }

    public bool GetPicked() => m_picked;
    public bool CanBePicked() => !m_picked && m_enabled != 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked) m_hideWhenPicked.SetActive(!picked);
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
        if (picked) m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
    }

    /// <summary>Asks the owner to pick, with the bonus yield by a chance that grows with the farming level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!m_nview || !m_nview.IsValid() || m_enabled == 0 || repeat || m_picked) return false;
        if (m_tarPreventsPicking && GetComponent<Floating>() is { } floating && floating && floating.IsInTar())
        {
            character.Message(MessageHud.MessageType.Center, "$msg_intar");
            return false;
        }
        int bonus = Random.value < character.GetSkillFactor(Skills.SkillType.Farming) * m_maxLevelBonusChance ? m_bonusYieldAmount : 0;
        m_nview.InvokeRPC("RPC_Pick", bonus);
        character.RaiseSkill(Skills.SkillType.Farming);
        return true;
    }

    /// <summary>On the owner: shows the pick effect at the picker, drops the yield and marks or removes the pickable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        Vector3 effectPoint = transform.position;
        if (Player.m_localPlayer)
        {
            GameObject picker = ZNetScene.instance.FindInstance(Player.m_localPlayer.GetZDOID());
            if (picker) effectPoint = picker.transform.position;
        }
        m_pickEffector.Create(effectPoint, Quaternion.identity);
        int offset = 0;
        Drop(m_itemPrefab, offset++, m_amount + bonus);
        foreach (GameObject extra in m_extraDrops.GetDropList()) Drop(extra, offset++, 1);
        SetPicked(true);
        if (m_respawnTimeMinutes <= 0f && !m_hideWhenPicked) ZNetScene.instance.Destroy(gameObject);
    }

    void Drop(GameObject prefab, int offset, int stack)
    {
        if (!prefab || stack <= 0) return;
        int max = Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        for (; stack > 0; stack -= max, offset++)
        {
            Vector3 position = transform.position + Vector3.up * m_spawnOffset + Quaternion.Euler(0f, 90f * offset, 0f) * Vector3.forward * 0.2f * offset;
            ItemDrop drop = Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<ItemDrop>();
            ItemDrop.OnCreateNew(drop);
            drop.SetStack(Mathf.Min(stack, max));
        }
    }

    public string GetHoverName() =>
        !string.IsNullOrEmpty(m_overrideName) ? m_overrideName : m_itemPrefab ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : name;

    public string GetHoverText() =>
        m_picked ? "" : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
}
