// Stand-in for Valheim's Inventory (the game is not available here): stacks of items in a width × height grid of slots.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public Action m_onChanged;
    /// <summary>
    /// Items hold no grid position in this stub, and only the count of free slots limits what fits,
    /// unlike Valheim, which places each item at a grid position.
    /// </summary>
    readonly List<ItemDrop.ItemData> m_inventory = new();

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    IEnumerable<ItemDrop.ItemData> StacksOf(ItemDrop.ItemData item) =>
        m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_worldLevel == item.m_worldLevel);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = StacksOf(item).Sum(i => Math.Max(0, max - i.m_stack)) + (m_width * m_height - m_inventory.Count) * max;
        return stack <= room;
    }

    /// <summary>Tops up matching stacks first, then fills free slots; the item itself becomes the last new stack.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize), left = item.m_stack;
        foreach (ItemDrop.ItemData stack in StacksOf(item).ToList())
        {
            int take = Math.Min(left, max - stack.m_stack);
            if (take > 0) { stack.m_stack += take; left -= take; }
        }
        while (left > 0)
        {
            ItemDrop.ItemData slot = left <= max ? item : item.Clone();
            slot.m_stack = Math.Min(left, max);
            left -= slot.m_stack;
            m_inventory.Add(slot);
        }
        Changed(true, false);
        return true;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_worldLevel = Game.m_worldLevel;
        return AddItem(item) ? item : null;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(true, false);
    }

    void Changed(bool notify, bool loading) { if (notify) m_onChanged?.Invoke(); }
}
