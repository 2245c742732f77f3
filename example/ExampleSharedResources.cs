// Stand-in for a MeadWorks resource mod (not available here): the shared material source it offers Wildroot ("meadworks.resources.async"): it holds
// the local player's materials while a placement is reserved, keeps them on commit and gives them back on rollback.
// `shared hold [commits]` keeps its answers back (a slow server), so placements stay unfinished until `shared release`.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalraRia.Meadworks.Contracts;

namespace Wildroot.Example;

sealed class ExampleSharedResources : IAsyncResourceProvider
{
    readonly Dictionary<string, Reservation> known = new();
    TaskCompletionSource held;
    bool commitsOnly;

    public string State => held == null ? "" : commitsOnly ? ", commits held back" : ", answers held back";

    /// <summary>Keeps answers (or only commits) back until Release.</summary>
    public void Hold(bool commits) { held ??= new(); commitsOnly = commits; }

    public void Release() { held?.SetResult(); held = null; }

    async Task<T> Answer<T>(Func<T> answer, bool commit = false)
    {
        if (held != null && (commit || !commitsOnly)) await held.Task;
        return answer();
    }

    static string Name(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

    public Task<ResourceReservationResult> TryReserveAsync(AsyncResourceContext context, IReadOnlyList<ResourceCost> costs) => Answer(() =>
    {
        string key = $"{context.ActorId}|{context.WorldId}|{context.SessionId}|{context.RequestId}";
        if (known.TryGetValue(key, out var old)) return new ResourceReservationResult(old.State, old);
        var inventory = Player.m_localPlayer.GetInventory();
        if (!costs.All(c => inventory.CountItems(Name(c.ItemId)) >= c.Amount)) return new ResourceReservationResult(AsyncReservationState.Refused, null);
        foreach (var cost in costs) inventory.RemoveItem(Name(cost.ItemId), cost.Amount);
        return new ResourceReservationResult(AsyncReservationState.Reserved, known[key] = new Reservation(this, context, costs));
    });

    sealed class Reservation(ExampleSharedResources owner, AsyncResourceContext identity, IReadOnlyList<ResourceCost> costs) : IAsyncResourceReservation
    {
        public AsyncReservationState State = AsyncReservationState.Reserved;
        public AsyncResourceContext Identity => identity;

        public Task<AsyncReservationState> CommitAsync() => owner.Answer(() => State = State == AsyncReservationState.Reserved ? AsyncReservationState.Committed : State, true);

        public Task<AsyncReservationState> RollbackAsync() => owner.Answer(() =>
        {
            if (State != AsyncReservationState.Reserved) return State;
            foreach (var cost in costs) Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(cost.ItemId), cost.Amount);
            return State = AsyncReservationState.Settled;
        });

        public Task<AsyncReservationState> GetStatusAsync() => owner.Answer(() => State);
    }
}
