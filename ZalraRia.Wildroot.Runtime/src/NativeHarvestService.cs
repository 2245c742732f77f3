/*
 * Turns a local harvest of a pickable plant or a beehive into a request, sends it to the peer that
 * owns the target's network object, and has that peer run the native pick and hand back the drops.
 * Prepare runs the native Interact inside a thread-static dispatch scope. The InvokeRPC prefix
 * catches the resulting pick or extract call, records its bonus and suppresses it, so a request is
 * built instead. Forward waits until the target ZDO has an owner, sends a peer command to it and
 * polls the reply; Recover resumes that polling by request identity. Owner, running on the owning
 * peer, re-checks the request, invokes the native handler and leases each new drop to the
 * requester for thirty seconds while handing over its ownership.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;
using Crucible = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Wildroot.Runtime;

internal sealed class NativeHarvestService : IDisposable
{
    /// <summary>
    /// Cached vertical offset from the Player prefab root to its eye; the value -1 means it has not
    /// been measured yet, and EyeHeight fills it in.
    /// </summary>
    private static float eyeHeight = -1f;
    /// <summary>
    /// Set only while Prepare runs Interact. Because it is thread-static, only calls made on that
    /// thread during that window can be captured.
    /// </summary>
    [ThreadStatic] private static DispatchScope dispatch;
    /// <summary>
    /// Requester's character ZDO, set only while Owner invokes the native RPC handler, so that
    /// EffectActor reports the requester instead of the local player.
    /// </summary>
    [ThreadStatic] private static ZDO effectActor;
    /// <summary>
    /// Id of the drop that Collect is picking up right now. PickupAllowed lets exactly this drop
    /// through despite its lease.
    /// </summary>
    [ThreadStatic] private static ZDOID collecting;
    /// <summary>
    /// ZDO long key that holds a lease expiry in ZNet time ticks; 0 or an absent key means no
    /// lease.
    /// </summary>
    private const string CollectionLease = "wildroot.harvest.collection-until";
    private readonly WildrootConfig settings;
    /// <summary>
    /// Outstanding forwarded sends keyed by request identity. Forward adds entries, only a
    /// successful Poll removes them, and Dispose clears them.
    /// </summary>
    private readonly Dictionary<RequestIdentity, Forwarded> forwarded = new();
    private readonly IDisposable operation;
    private readonly IDisposable command;
    private bool disposed;

    /// <summary>
    /// Registers Owner as the peer command handler and Forward/Recover as the operation handlers;
    /// Dispose releases both registrations.
    /// </summary>
    internal NativeHarvestService(WildrootConfig settings,
        ProductRegistration registration)
    {
        this.settings = settings;
        command = Crucible.Services.PeerCommands.Register(registration,
            new OperationDescriptor(NativeHarvestWire.Command,
                NativeHarvestWire.OwnerVersion),
            new NativeHarvestCommandCodec(), Owner);
        operation = Crucible.Services.Operations
            .Register(registration,
                new OperationDescriptor(NativeHarvestWire.Operation,
                    NativeHarvestWire.OperationVersion),
                new NativeHarvestCodec(), Forward, Recover);
    }

    /// <summary>
    /// Fails with an exception carrying a reason code rather than returning null. The target must
    /// be a valid networked object in the current authoritative world.
    /// </summary>
    internal NativeHarvestRequest Prepare(Component source, Player actor,
        float requesterRadius, Vector3 primaryOrigin)
    {
        var view = source.GetComponent<ZNetView>();
        var session = Crucible.Session;
        if (view == null || !view.IsValid() || !session.AuthorityReady ||
            session.WorldId != NativeWorld.CurrentUid())
            throw new InvalidOperationException("HarvestSessionUnavailable");
        var scope = new DispatchScope { View = view };
        // Installed before Interact so the InvokeRPC prefix can match this view. The finally
        // clears it even if Interact throws, so later unrelated RPCs are not captured.
        dispatch = scope;
        try
        {
            switch (source)
            {
                case Pickable pickable:
                    pickable.Interact(actor, false, false);
                    break;
                case Beehive hive:
                    hive.Interact(actor, false, false);
                    break;
                default:
                    throw new InvalidOperationException("HarvestTargetInvalid");
            }
        }
        finally { dispatch = null; }

        // If Interact never reached RPC_Pick or RPC_Extract, for example because nothing was ready
        // to pick, there is nothing to request.
        if (!scope.Requested)
            throw new InvalidOperationException("HarvestNotRequested");

        // Capture the source's resolved reach before selected default and extended
        // members are stopped. The vanilla range remains the replayed per-target
        // bound; RequesterRadius only selects the requested candidates.
        return new NativeHarvestRequest(requesterRadius, primaryOrigin)
        {
            Root = Guid.NewGuid().ToString("N"),
            Actor = actor.GetPlayerID().ToString(CultureInfo.InvariantCulture),
            World = session.WorldId,
            Session = session.SessionId,
            Target = view.GetZDO().m_uid,
            Bonus = scope.Bonus
        };
    }

    /// <summary>
    /// Builds a request without running Interact. The radius is 0 and the origin is the pickable's
    /// own position, so on the owner the source-to-origin check allows only 0.05 of drift, and the
    /// character must be within MaxActorReach of the target.
    /// </summary>
    internal NativeHarvestRequest PrepareSingle(Pickable source, Player actor,
        ZDOID id, int bonus)
    {
        var session = Crucible.Session;
        if (!session.AuthorityReady ||
            session.WorldId != NativeWorld.CurrentUid() || id == ZDOID.None)
            throw new InvalidOperationException("HarvestSessionUnavailable");
        return new NativeHarvestRequest(0f, source.transform.position)
        {
            Root = Guid.NewGuid().ToString("N"),
            Actor = actor.GetPlayerID().ToString(CultureInfo.InvariantCulture),
            World = session.WorldId,
            Session = session.SessionId,
            Target = id,
            Bonus = bonus
        };
    }

    /// <summary>
    /// True only inside Prepare's Interact call on the current thread.
    /// </summary>
    internal static bool Dispatching => dispatch != null;

    /// <summary>
    /// Returns true, which makes the prefix skip the native InvokeRPC, only for the scoped view and
    /// one of the two harvest RPC names. RPC_Pick's first argument is its bonus; RPC_Extract
    /// carries none, so its bonus is 0. A second capture in the same scope throws.
    /// </summary>
    internal static bool CaptureDispatch(ZNetView view, string method, object[] arguments)
    {
        var scope = dispatch;
        if (scope == null || scope.View != view ||
            method != "RPC_Pick" && method != "RPC_Extract") return false;
        if (scope.Requested)
            throw new InvalidOperationException("Duplicate native harvest dispatch.");
        scope.Requested = true;
        scope.Bonus = method == "RPC_Pick" ? (int)arguments[0] : 0;
        return true;
    }

    internal static ZDOID EffectActor()
    {
        // Outside Owner's native invocation this falls back to the local player's id.
        return effectActor == null ? Player.m_localPlayer.GetZDOID() : effectActor.m_uid;
    }

    /// <summary>
    /// Without a view or a ZNet instance, pickup is left to native rules. Example: a lease set to
    /// now+30s blocks pickup until it expires, unless this drop is the one Collect is marking.
    /// </summary>
    internal static bool PickupAllowed(ItemDrop drop)
    {
        var view = drop.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || ZNet.instance == null) return true;
        var id = view.GetZDO();
        return collecting == id.m_uid ||
               id.GetLong(CollectionLease, 0L) <= ZNet.instance.GetTime().Ticks;
    }

    /// <summary>
    /// Reports an unexpired lease only, which means the stored ticks are strictly later than the
    /// current ZNet time; a drop without a valid view reports false.
    /// </summary>
    internal static bool CollectionLeased(ItemDrop drop)
    {
        var view = drop.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || ZNet.instance == null) return false;
        return view.GetZDO().GetLong(CollectionLease, 0L) > ZNet.instance.GetTime().Ticks;
    }

    /// <summary>
    /// A drop qualifies for auto-stacking only if this peer simulates it and no lease holds it.
    /// </summary>
    internal static bool AutoStackCandidateOwned(ItemDrop drop)
    {
        var view = drop.GetComponent<ZNetView>();
        return view != null && view.IsValid() && view.IsOwner() && !CollectionLeased(drop);
    }

    /// <summary>
    /// Returns how many items left the drop, with the leftover in remaining. Example: a stack of 5
    /// that merges 3 returns 3 with remaining 2; a full pickup returns 5 with remaining 0; a drop
    /// destroyed without removal returns 0.
    /// </summary>
    internal static int Collect(Player player, ItemDrop drop, out int remaining)
    {
        var before = drop.m_itemData.m_stack;
        remaining = before;
        var view = drop.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner()) return 0;
        // Native code cannot observe the sanctioned graph replay that reaches a remote
        // owner. Mark the fixed pickup identity only for the native validation window.
        collecting = view.GetZDO().m_uid;
        try
        {
            var removed = player.Pickup(drop.gameObject, true, false);
            // The leftover stack is clamped to the range from 0 to before, so the returned count
            // never goes negative or above the original stack.
            remaining = removed ? 0 : drop == null ? before :
                Math.Max(0, Math.Min(before, drop.m_itemData.m_stack));
            return before - remaining;
        }
        finally
        {
            // Cleared before the save below, so that save runs without the pickup exemption in
            // place.
            collecting = ZDOID.None;
            // Native close/autostack can retain the live drop while changing only its
            // simulation owner. Mirror the settled stack before releasing the lease.
            // This must not wait for HandleDestroyed, which is absent on that path.
            if (drop != null && view != null && view.IsValid() && view.IsOwner())
                ItemDrop.SaveToZDO(drop.m_itemData, view.GetZDO());
        }
    }

    /// <summary>
    /// Clears the lease only where this peer owns the drop's ZDO; otherwise it does nothing.
    /// </summary>
    internal static void Release(ZDOID id)
    {
        var instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
        var view = instance ? instance.GetComponent<ZNetView>() : null;
        if (view != null && view.IsValid() && view.IsOwner())
            view.GetZDO().Set(CollectionLease, 0L);
    }

    /// <summary>
    /// Operation handler registered in the constructor. It starts a five-second window, measured in
    /// unscaled time, for the target's owner to become known.
    /// </summary>
    private OperationExecution<NativeHarvestReceipt> Forward(AuthorityContext context,
        NativeHarvestRequest request)
    {
        // The unscheduled PrivilegeManager decision can arrive before ZNet has learned a
        // remote placement's owner. Preserve the request identity locally until that
        // authoritative fact either selects the owning peer or reports the source lost.
        return Forward(context, request, Time.unscaledTime + 5f);
    }

    /// <summary>
    /// Every identity field must agree three ways: the authority context, the request itself and
    /// the live session. Any mismatch rejects before any lookup happens.
    /// </summary>
    private OperationExecution<NativeHarvestReceipt> Forward(AuthorityContext context,
        NativeHarvestRequest request, float publicationDeadline)
    {
        var session = Crucible.Session;
        if (disposed || !settings.Active || context.ActorId != request.Actor ||
            context.Session.WorldId != request.World ||
            context.Session.SessionId != request.Session || !session.AuthorityReady ||
            session.WorldId != request.World || session.SessionId != request.Session ||
            !NativeWorld.IsCurrent(request.World))
            return OperationExecution<NativeHarvestReceipt>.Rejected("HarvestIdentity");

        var source = ZDOMan.instance?.GetZDO(request.Target);
        if (source == null || source.GetOwner() == 0L)
        {
            // Until the deadline passes, a target with no ZDO or no owner yields Pending, which
            // re-enters with the same deadline; after that it is TargetLost.
            if (!(Time.unscaledTime < publicationDeadline))
                return OperationExecution<NativeHarvestReceipt>.Rejected("TargetLost");
            return OperationExecution<NativeHarvestReceipt>
                .Pending(() => Forward(context, request, publicationDeadline));
        }
        // The decision is marked only once an owner exists, so pending retries above do not count
        // as decided.
        context.MarkDecisionMade();

        // A local context has no sender id, so this peer's own ZNet uid stands in; TryActor on the
        // owner requires the character to be owned by this value.
        var sender = context.IsLocal
            ? ZNet.GetUID().ToString(CultureInfo.InvariantCulture)
            : context.SenderId;
        var owner = source.GetOwner().ToString(CultureInfo.InvariantCulture);
        var item = new Forwarded
        {
            Identity = context.Identity,
            Request = request,
            Task = Crucible.PeerCommandClient.SendAsync<NativeHarvestCommand, NativeHarvestReceipt>(
                owner, NativeHarvestWire.Command, context.Identity.RequestId,
                new NativeHarvestCommand { Request = request, SenderPeer = sender },
                CancellationToken.None)
        };
        // Dictionary.Add throws on a repeated key, so each identity can have only one outstanding
        // forward.
        forwarded.Add(context.Identity, item);
        return Poll(item);
    }

    /// <summary>
    /// Resumes polling for a known identity; an unknown identity, including any after Dispose
    /// cleared the table, needs recovery.
    /// </summary>
    private OperationExecution<NativeHarvestReceipt> Recover(RequestIdentity identity)
    {
        return forwarded.TryGetValue(identity, out var state)
            ? Poll(state)
            : OperationExecution<NativeHarvestReceipt>.RecoveryRequired();
    }

    private OperationExecution<NativeHarvestReceipt> Poll(Forwarded item)
    {
        // While the send runs, Poll reschedules itself. After Dispose it gives up with
        // RecoveryRequired instead.
        if (disposed || !item.Task.IsCompleted)
        {
            return disposed
                ? OperationExecution<NativeHarvestReceipt>.RecoveryRequired()
                : OperationExecution<NativeHarvestReceipt>
                    .Pending(() => Poll(item));
        }

        // Failure paths leave the entry in place so Recover can poll it again; only a completed
        // reply that matches the request removes it.
        if (item.Task.IsFaulted || item.Task.IsCanceled)
            return OperationExecution<NativeHarvestReceipt>.RecoveryRequired();
        var result = item.Task.Result;
        if (result.State != OperationState.Completed || result.Reply == null ||
            !result.Reply.Matches(item.Request))
            return OperationExecution<NativeHarvestReceipt>.RecoveryRequired();
        forwarded.Remove(item.Identity);
        return OperationExecution<NativeHarvestReceipt>.Success(result.Reply);
    }

    /// <summary>
    /// Denials are returned as successful operations whose receipt carries the reason, with
    /// Harvested left unset.
    /// </summary>
    private static NativeHarvestReceipt Denied(NativeHarvestRequest request, string reason)
    {
        return new NativeHarvestReceipt { Request = request, Reason = reason };
    }

    /// <summary>
    /// Peer command handler, run on the peer that Forward picked as the target's owner.
    /// </summary>
    private OperationExecution<NativeHarvestReceipt> Owner(PeerCommandContext context,
        NativeHarvestCommand command)
    {
        // Owner selection is already authoritative. The short recheck waits for just the
        // designated owner's ZDO availability and utility/ward facts without duplicating
        // the same operation resolution on every participating peer.
        return Owner(context, command, Time.unscaledTime + 5f);
    }

    private OperationExecution<NativeHarvestReceipt> Owner(PeerCommandContext context,
        NativeHarvestCommand command, float areaDeadline)
    {
        var request = command.Request;
        // Remote commands also need a verified server connection; local ones skip that check.
        if (disposed || !context.IsLocal && !context.ServerConnectionVerified ||
            !context.Session.AuthorityReady || context.Identity == null ||
            context.Session.WorldId != request.World ||
            context.Session.SessionId != request.Session)
            return OperationExecution<NativeHarvestReceipt>.Rejected("HarvestIdentity");
        // The encode/decode round trip normalises the request and rejects anything the wire codec
        // cannot represent.
        try { request = NativeHarvestWire.RequestValue(NativeHarvestWire.Encode(request)); }
        catch { return OperationExecution<NativeHarvestReceipt>.Rejected("HarvestMalformed"); }
        if (!settings.Active)
            return OperationExecution<NativeHarvestReceipt>.Success(Denied(request, "HarvestDisabled"));

        var instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(request.Target) : null;
        var view = instance ? instance.GetComponent<ZNetView>() : null;
        // The target must be instantiated here and still owned by this peer; ownership may have
        // moved since Forward chose it.
        if (view == null || !view.IsValid() || !view.IsOwner() ||
            view.GetZDO().GetOwner() != ZNet.GetUID())
            return OperationExecution<NativeHarvestReceipt>.Success(Denied(request, "TargetOwnerChanged"));
        if (!TryActor(request.Actor, command.SenderPeer, out var player, out var actor,
                out var peer))
            return OperationExecution<NativeHarvestReceipt>.Success(Denied(request, "HarvestActorUnavailable"));

        var target = instance.transform.position;
        var actorReach = request.RequesterRadius;
        var actorOrigin = request.PrimaryOrigin;
        var characterPosition = actor.GetPosition();
        // Validate the semantic prefab origin and live head independently. A sound
        // controller can stand below eye-origin equality within a fraction of a second;
        // the source transform remains the exact vanilla area-choice center.
        var eyePosition = characterPosition + Vector3.up * EyeHeight();
        // All inputs must be finite and the radius non-negative. Example with radius 2: a source
        // 2.04 from the origin passes and one at 2.06 fails; the character may be at most 2 +
        // MaxActorReach from the target.
        if (!(!float.IsNaN(actorReach) && !float.IsInfinity(actorReach) &&
              actorReach >= 0f && Finite(actorOrigin) && Finite(target) &&
              Finite(characterPosition) &&
              HarvestPlanner.ActorInReach(
                  Vector3.Distance(characterPosition, actorOrigin),
                  Vector3.Distance(eyePosition, actorOrigin)))
            || Vector3.Distance(target, actorOrigin) > actorReach + 0.05f ||
            Vector3.Distance(characterPosition, target) > actorReach + HarvestPlanner.MaxActorReach ||
            actor.GetBool(ZDOVars.s_dead, false) ||
            player && (player.IsDead() || player.IsTeleporting()))
        {
            // Logs every measured distance so a rejected request can be diagnosed from the owner's
            // log.
            UnityEngine.Debug.LogWarning("Wildroot harvest actor guard: distance=" +
                Vector3.Distance(characterPosition, target) +
                ", limit=" + (actorReach + HarvestPlanner.MaxActorReach) +
                ", originDistance=" + Vector3.Distance(characterPosition, actorOrigin) +
                ", eyeOriginDistance=" + Vector3.Distance(eyePosition, actorOrigin) +
                ", sourceDistance=" + Vector3.Distance(target, actorOrigin) +
                ", areaReady=" + ZNetScene.instance.IsAreaReady(target) +
                ", dead=" + actor.GetBool(ZDOVars.s_dead, false) +
                ", localDead=" + (player && player.IsDead()) +
                ", localTeleporting=" + (player && player.IsTeleporting()));
            return OperationExecution<NativeHarvestReceipt>.Success(Denied(request, "HarvestOutOfRange"));
        }

        // ZNet.IsAreaReady is the native remote-producer invariant for the candidate
        // search below. Remote objects spawn on the frame after the owner's command,
        // so bounded replay is safer than turning an accepted intent into a loss.
        if (!ZNetScene.instance.IsAreaReady(target))
        {
            // The area wait uses the same pending pattern as Forward, with its own five-second
            // deadline.
            if (!(Time.unscaledTime < areaDeadline))
                return OperationExecution<NativeHarvestReceipt>.Success(Denied(request, "HarvestAreaNotReady"));
            return OperationExecution<NativeHarvestReceipt>
                .Pending(() => Owner(context, command, areaDeadline));
        }

        // TryActor already parsed this string successfully, so this parse cannot fail here.
        var actorId = long.Parse(request.Actor, CultureInfo.InvariantCulture);
        if (!WardAccess(target, actorId))
            return OperationExecution<NativeHarvestReceipt>.Success(Denied(request, "WardDenied"));

        var pickable = instance.GetComponent<Pickable>();
        var hive = instance.GetComponent<Beehive>();
        // Read through reflection: a pickable with m_enabled at zero, already picked or unable to
        // be picked is not ripe, and neither is a hive with no honey.
        if (pickable == null && hive == null ||
            pickable != null && (((int)AccessTools.Field(typeof(Pickable), "m_enabled").GetValue(pickable) == 0) || (bool)NativeFields.GetPicked.Invoke(pickable, Array.Empty<object>()) ||
                (!(bool)NativeFields.CanBePicked.Invoke(pickable, Array.Empty<object>()))) ||
            hive != null && Honey(hive) <= 0)
            return OperationExecution<NativeHarvestReceipt>.Success(Denied(request, "NotRipe"));
        if (pickable != null)
        {
            var bonus = (int)AccessTools.Field(typeof(Pickable), "m_bonusYieldAmount")
                .GetValue(pickable);
            // A request bonus of 0 is accepted as is; a non-zero bonus must equal the pickable's
            // current bonus yield. Hive requests must carry 0.
            if (request.Bonus != 0 && request.Bonus != bonus)
                return OperationExecution<NativeHarvestReceipt>.Success(Denied(request, "HarvestBonusInvalid"));
            if ((bool)AccessTools.Field(typeof(Pickable), "m_tarPreventsPicking").GetValue(pickable))
            {
                var floating = pickable.GetComponent<Floating>();
                if (floating && floating.IsInTar())
                    return OperationExecution<NativeHarvestReceipt>.Success(Denied(request, "HarvestInTar"));
            }
        }
        else if (request.Bonus != 0)
            return OperationExecution<NativeHarvestReceipt>.Success(Denied(request, "HarvestBonusInvalid"));

        // Snapshot of the instance ids of every existing drop, so that drops spawned by the native
        // handler can be told apart afterwards.
        var before = new HashSet<int>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Select(d => d.GetInstanceID()));
        context.MarkDecisionMade();
        effectActor = actor;
        try
        {
            // Calls the native RPC handler directly, with the requester's peer as sender, which
            // bypasses InvokeRPC and therefore the dispatch prefix.
            if (pickable != null)
                AccessTools.Method(typeof(Pickable), "RPC_Pick")
                    .Invoke(pickable, new object[] { peer, request.Bonus });
            else
                AccessTools.Method(typeof(Beehive), "RPC_Extract").Invoke(hive, new object[] { peer });

            // If the object still exists but is not picked, or the hive still has honey, the
            // native call did not take effect. A destroyed object counts as harvested.
            if (instance && !((pickable != null && (bool)NativeFields.GetPicked.Invoke(pickable, Array.Empty<object>())) ||
                    (hive != null && Honey(hive) == 0)))
                return OperationExecution<NativeHarvestReceipt>.RecoveryRequired();

            var drops = new List<NativeHarvestDrop>();
            foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (before.Contains(drop.GetInstanceID())) continue;
                var dropView = drop.GetComponent<ZNetView>();
                // A single new drop that is not owned here or is empty fails the whole receipt,
                // not just that drop.
                if (dropView == null || !dropView.IsValid() || !dropView.IsOwner() ||
                    drop.m_itemData.m_stack <= 0)
                    return OperationExecution<NativeHarvestReceipt>.RecoveryRequired();
                var id = dropView.GetZDO();
                // The stack is saved first so the ZDO carries the exact amount reported in the
                // receipt, and then the lease starts at 30 seconds of ZNet time.
                ItemDrop.SaveToZDO(drop.m_itemData, id);
                id.Set(CollectionLease, ZNet.instance.GetTime().AddSeconds(30.0).Ticks);
                drops.Add(new NativeHarvestDrop
                {
                    Id = id.m_uid,
                    Amount = drop.m_itemData.m_stack
                });
                // Ownership passes to the requester; a remote peer is sent the ZDO immediately
                // instead of waiting for normal sync.
                id.SetOwner(peer);
                if (peer != ZNet.GetUID()) ZDOMan.instance.ForceSendZDO(peer, id.m_uid);
            }

            var receipt = new NativeHarvestReceipt
            {
                Request = request,
                Harvested = true,
                Reason = "Harvested",
                Drops = drops.ToArray()
            };
            // Encoded only to prove the receipt is representable; a throw here lands in the catch
            // and asks for recovery.
            NativeHarvestWire.Encode(receipt);
            return OperationExecution<NativeHarvestReceipt>.Success(receipt);
        }
        catch
        {
            return OperationExecution<NativeHarvestReceipt>.RecoveryRequired();
        }
        finally { effectActor = null; }
    }

    /// <summary>
    /// Reads the hive's honey level through a reflected native getter.
    /// </summary>
    private static int Honey(Beehive hive)
    {
        return (int)NativeFields.GetHoneyLevel.Invoke(hive, Array.Empty<object>());
    }


    /// <summary>
    /// Example: an eye 1.6 above the prefab root caches 1.6. Without a prefab or eye it returns 0
    /// without caching, so the next call tries again.
    /// </summary>
    private static float EyeHeight()
    {
        if (eyeHeight < 0f)
        {
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player") : null;
            var player = prefab ? prefab.GetComponent<Player>() : null;
            if (!player || !player.m_eye) return 0f;
            eyeHeight = Mathf.Max(0f, player.m_eye.position.y - prefab.transform.position.y);
        }
        return eyeHeight;
    }

    /// <summary>
    /// Rejects NaN and infinity in any component.
    /// </summary>
    private static bool Finite(Vector3 position)
    {
        return !float.IsNaN(position.x) && !float.IsNaN(position.y) &&
               !float.IsNaN(position.z) && !float.IsInfinity(position.x) &&
               !float.IsInfinity(position.y) && !float.IsInfinity(position.z);
    }

    /// <summary>
    /// Checks every enabled ward that contains the position, using radius 0. Access is granted if
    /// no ward covers the point, or if any covering ward was built by the actor or permits them;
    /// with two covering wards, one that permits is enough.
    /// </summary>
    internal static bool WardAccess(Vector3 position, long actor)
    {
        var covered = false;
        var allowed = false;
        foreach (var area in (System.Collections.IEnumerable)AccessTools.Field(typeof(PrivateArea), "m_allAreas").GetValue(null))
            if ((area is PrivateArea a) && a && (bool)AccessTools.Method(typeof(PrivateArea), "IsEnabled").Invoke(a, Array.Empty<object>()) &&
                (bool)AccessTools.Method(typeof(PrivateArea), "IsInside").Invoke(a, new object[] { position, 0f }))
            {
                covered = true;
                var piece = (Piece)AccessTools.Field(typeof(PrivateArea), "m_piece").GetValue(a);
                if ((piece && piece.GetCreator() == actor) || (bool)AccessTools.Method(typeof(PrivateArea), "IsPermitted").Invoke(a, new object[] { actor }))
                    allowed = true;
            }
        return !covered || allowed;
    }

    /// <summary>
    /// Resolves the actor's character ZDO by three lookups in turn: the live Player, the sender's
    /// connected peer, and then the ZNet player list. The result must be owned by the sender peer
    /// and carry the requested player id.
    /// </summary>
    private static bool TryActor(string actorId, string sender, out Player player,
        out ZDO character, out long peer)
    {
        player = null;
        character = null;
        peer = 0L;
        // Both ids must parse and be non-zero. peer is set here and stays set even when a later
        // check returns false.
        if (!ZNet.instance || !long.TryParse(actorId, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var id) || id == 0L ||
            !long.TryParse(sender, NumberStyles.Integer, CultureInfo.InvariantCulture,
                out peer) || peer == 0L)
            return false;
        player = Player.GetPlayer(id);
        if (player)
        {
            var view = player.GetComponent<ZNetView>();
            if (view && view.IsValid()) character = view.GetZDO();
        }
        if (character == null)
        {
            // During native logout, the player object can disappear before the owner's
            // ZDO becomes free for another peer. The already-sanctioned command sender is
            // therefore the exact character identity; every candidate remains constrained
            // to that peer and still carries the same PlayerID below.
            var senderPeer = peer;
            // Only a ready peer with a live connection and the exact sender uid can supply the
            // character id.
            var senderCharacter = ZNet.instance.GetPeers()
                .FirstOrDefault(p => p.m_uid == senderPeer && p.IsReady() && p.m_rpc != null && p.m_rpc.IsConnected());
            if (senderCharacter != null)
                character = ZDOMan.instance?.GetZDO(senderCharacter.m_characterID);
        }
        if (character == null)
        {
            // A peer that joined after logout can have already replaced the retired
            // avatar's player peer id. The live ZNet player list remains the durable
            // character→peer authority after every local Player object has been cleared.
            foreach (var info in ZNet.instance.GetPlayerList())
            {
                var candidate = ZDOMan.instance?.GetZDO(info.m_characterID);
                // A candidate must match both the sender peer as owner and the requested player id
                // before it is accepted.
                if (candidate != null && candidate.GetOwner() == peer &&
                    candidate.GetLong(ZDOVars.s_playerID, 0L) == id)
                {
                    character = candidate;
                    break;
                }
            }
        }
        // This final check applies to whichever lookup found the character, including the live
        // Player path.
        if (character == null || character.GetOwner() != peer ||
            character.GetLong(ZDOVars.s_playerID, 0L) != id)
            return false;
        // The ZDO's prefab must be a Player prefab, so a matching id on some other object type is
        // refused.
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(character.GetPrefab()) : null;
        return prefab && prefab.GetComponent<Player>();
    }

    /// <summary>
    /// Safe to call repeatedly. Afterwards Forward and Owner reject, and Poll and Recover ask for
    /// recovery.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        operation.Dispose();
        command.Dispose();
        forwarded.Clear();
    }

    /// <summary>
    /// State for one outstanding send: the identity used as its table key, the request that the
    /// reply must match, and the command task.
    /// </summary>
    private sealed class Forwarded
    {
        internal RequestIdentity Identity;
        internal NativeHarvestRequest Request;
        internal Task<OperationResult<NativeHarvestReceipt>> Task;
    }

    /// <summary>
    /// Per-Interact capture state. View limits capture to the harvested object, and Requested turns
    /// a second capture into an error.
    /// </summary>
    private sealed class DispatchScope
    {
        internal ZNetView View;
        internal int Bonus;
        internal bool Requested;
    }
}

/// <summary>
/// Patches the InvokeRPC(string, object[]) overload; __0 is the RPC name and __1 its arguments.
/// Returning false skips the native call.
/// </summary>
[HarmonyPatch(typeof(ZNetView), nameof(ZNetView.InvokeRPC), new[] { typeof(string), typeof(object[]) })]
internal static class NativeHarvestDispatchPatch
{
    private static bool Prefix(ZNetView __instance, string __0, object[] __1)
    {
        // Keep the harvest and farming scopes unambiguous for all sanctioned native
        // member calls.
        return !NativeHarvestService.CaptureDispatch(__instance, __0, __1) &&
               !FarmingPick.CaptureDispatch(__instance, __0, __1);
    }
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.CanPickup))]
internal static class NativeHarvestPickupPatch
{
    // The deliberately retained vanilla auto-stack search is nearest-first. Native
    // pickup still performs the physical snap and merge; it is denied only while
    // Wildroot owns the claim for a dropped projection.
    private static bool Prefix(ItemDrop __instance, ref bool __result)
    {
        // Returning false with __result false makes CanPickup report false for a leased drop
        // without running native code.
        if (NativeHarvestService.PickupAllowed(__instance)) return true;
        __result = false;
        return false;
    }
}
