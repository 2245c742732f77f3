// Stand-in for Valheim's Beehive (the game is not available here): the owner adds a unit of honey every m_secPerUnit
// seconds of world time up to m_maxHoney; using the hive drops what it holds.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_beehive";
    public ItemDrop m_honeyItem;
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    public Transform m_spawnPoint;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
    }

    /// <summary>
    /// Honey builds up wherever the hive stands in this stub, unlike Valheim, which halts
    /// production in a biome the bees do not accept or under too much cover.
    /// </summary>
    void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks, last = zdo.GetLong(ZDOVars.s_lastTime, now);
        float product = zdo.GetFloat(ZDOVars.s_product) + (float)TimeSpan.FromTicks(Math.Max(0L, now - last)).TotalSeconds;
        int units = (int)(product / m_secPerUnit);
        zdo.Set(ZDOVars.s_lastTime, now);
        zdo.Set(ZDOVars.s_product, product - units * m_secPerUnit);
        if (units > 0) zdo.Set(ZDOVars.s_level, Mathf.Min(m_maxHoney, GetHoneyLevel() + units));
    }

    public int GetHoneyLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level) : 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !m_nview || !m_nview.IsValid() || !PrivateArea.CheckAccess(transform.position)) return false;
        if (GetHoneyLevel() <= 0)
        {
            character.Message(MessageHud.MessageType.Center, m_name + " $piece_beehive_notready");
            return false;
        }
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    /// <summary>On the owner: drops every unit of honey and empties the hive.</summary>
    void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (!m_nview.IsOwner() || level <= 0 || !m_honeyItem) return;
        Vector3 point = m_spawnPoint ? m_spawnPoint.position : transform.position + Vector3.up;
        ItemDrop drop = UnityEngine.Object.Instantiate(m_honeyItem.gameObject, point, Quaternion.identity).GetComponent<ItemDrop>();
        ItemDrop.OnCreateNew(drop);
        drop.SetStack(level);
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        int level = GetHoneyLevel();
        string honey = m_honeyItem ? m_honeyItem.m_itemData.m_shared.m_name : "";
        return Localization.instance.Localize(m_name + " ( " + (level > 0 ? honey + " x " + level : "$piece_container_empty") + " )"
            + (level > 0 ? "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_beehive_extract" : ""));
    }
}
