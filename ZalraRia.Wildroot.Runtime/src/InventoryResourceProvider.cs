/*
 * Reserves and spends item stacks from the local player's inventory to cover resource costs.
 * GetAvailable and TryReserve count only items whose shared name matches the prefab's item and
 * whose world level is at least the game's, minus what pending reservations already hold in the
 * shared held map. TryReserve plans every cost before touching held, so a request is either fully
 * reserved or not at all. The returned Reservation then either commits, deducting stacks, or rolls
 * back, returning its amounts to held. Every access to held happens under the gate lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Meadworks.Contracts;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildroot.Runtime
{
    internal sealed class InventoryResourceProvider : IResourceProvider
    {
        /// <summary>
        /// held maps each item instance to the total amount reserved by pending reservations; an
        /// entry is removed when its amount returns to zero.
        /// </summary>
        private readonly Player actor; private readonly object gate = new object(); private readonly Dictionary<ItemDrop.ItemData, int> held = new Dictionary<ItemDrop.ItemData, int>();
        public InventoryResourceProvider(Player actor) { this.actor = actor; }
        /// <summary>
        /// The ids in the context are compared as invariant-culture strings, and a world uid of 0
        /// always fails the check.
        /// </summary>
        private bool Active(ResourceContext context)
        {
            return actor && actor == Player.m_localPlayer && !actor.IsDead() && context.ActorId == actor.GetPlayerID().ToString(CultureInfo.InvariantCulture) &&
                NativeWorld.CurrentUid() != 0 && context.WorldId == NativeWorld.CurrentUid().ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Returns "" when ObjectDB is not loaded, the prefab is unknown or it has no ItemDrop;
        /// Matching then yields no items.
        /// </summary>
        private static string ItemName(string prefab)
        {
            var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = item ? item.GetComponent<ItemDrop>() : null;
            return drop ? drop.m_itemData.m_shared.m_name : "";
        }
        private List<ItemDrop.ItemData> Matching(string prefab)
        {
            string name = ItemName(prefab);
            // Items keep inventory order, which TryReserve fills greedily from the first match.
            return string.IsNullOrEmpty(name) ? new List<ItemDrop.ItemData>() : actor.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == name && i.m_worldLevel >= Game.m_worldLevel).ToList();
        }
        public int GetAvailable(ResourceContext context, string itemId)
        {
            // A stack of 20 with 5 held counts as 15; the result is clamped at zero per item.
            lock (gate) { if (!Active(context)) return 0; return Matching(itemId).Sum(i => Math.Max(0, i.m_stack - (held.TryGetValue(i, out var old) ? old : 0))); }
        }
        public bool TryReserve(ResourceContext context, IReadOnlyList<ResourceCost> costs, out IResourceReservation reservation)
        {
            lock (gate)
            {
                reservation = null; if (!Active(context) || costs == null) return false;
                var allocation = new Dictionary<ItemDrop.ItemData, int>();
                foreach (var cost in costs)
                {
                    // A null cost fails the whole request before any change to held.
                    if (cost == null) return false; int remaining = cost.Amount;
                    foreach (var item in Matching(cost.ItemId))
                    {
                        int reserved = held.TryGetValue(item, out var old) ? old : 0;
                        // planned covers earlier costs in the same request on the same item: with
                        // a stack of 10 and two costs of 6, the first takes 6, the second sees
                        // only 4 and the request fails.
                        int planned = allocation.TryGetValue(item, out var current) ? current : 0;
                        int take = Math.Min(remaining, Math.Max(0, item.m_stack - reserved - planned));
                        if (take > 0) { allocation[item] = planned + take; remaining -= take; }
                        if (remaining == 0) break;
                    }
                    if (remaining != 0) return false;
                }
                // held is updated only after every cost has been covered.
                foreach (var entry in allocation) held[entry.Key] = (held.TryGetValue(entry.Key, out var old) ? old : 0) + entry.Value;
                reservation = new Reservation(this, context, allocation); return true;
            }
        }
        private sealed class Reservation : IResourceReservation, IDisposable
        {
            private readonly InventoryResourceProvider owner; private readonly ResourceContext context; private readonly Dictionary<ItemDrop.ItemData, int> allocation;
            public ReservationState State { get; private set; }
            public Reservation(InventoryResourceProvider owner, ResourceContext context, Dictionary<ItemDrop.ItemData, int> allocation) { this.owner = owner; this.context = context; this.allocation = allocation; }
            public void Commit()
            {
                lock (owner.gate)
                {
                    // A second Commit does nothing.
                    if (State == ReservationState.Committed) return;
                    if (State == ReservationState.RolledBack) throw new InvalidOperationException("Reservation already rolled back");
                    if (!owner.Active(context)) throw new InvalidOperationException("Actor/world changed");
                    var inventory = owner.actor.GetInventory(); var items = inventory.GetAllItems();
                    // All entries are checked before any stack is changed, so a failed check
                    // leaves the inventory and held untouched.
                    foreach (var entry in allocation) if (!items.Contains(entry.Key) || entry.Key.m_stack < entry.Value) throw new InvalidOperationException("Reserved inventory changed");
                    foreach (var entry in allocation) { entry.Key.m_stack -= entry.Value; if (entry.Key.m_stack == 0) items.Remove(entry.Key); }
                    Release(); State = ReservationState.Committed;
                    // Calls the inventory's non-public Changed(bool, bool) by reflection with true
                    // and false; an empty allocation skips it.
                    if (allocation.Count > 0) AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }).Invoke(inventory, new object[] { true, false });
                }
            }
            private void Release()
            {
                foreach (var entry in allocation)
                {
                    // While the reservation is pending, held contains at least its amounts,
                    // because TryReserve added them.
                    int remaining = owner.held[entry.Key] - entry.Value;
                    if (remaining == 0) owner.held.Remove(entry.Key); else owner.held[entry.Key] = remaining;
                }
            }
            /// <summary>
            /// Only a pending reservation releases, so a rollback after a commit or a second
            /// rollback does nothing; Dispose routes here, so a using block frees an uncommitted
            /// reservation.
            /// </summary>
            public void Rollback() { lock (owner.gate) { if (State != ReservationState.Pending) return; Release(); State = ReservationState.RolledBack; } }
            public void Dispose() { Rollback(); }
        }
    }
}
