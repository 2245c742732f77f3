// Stand-in: working replacement for Crucible's session (the maker's framework, not available here).
using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>Offline: no world; Host: this machine owns the world and plays;
/// Client: a remote server owns it; Detached: a host without a local player.</summary>
public enum SessionRole { Offline, Host, Client, Detached }

/// <summary>
///     The current game session: role, world, this machine's peer and player, and a
///     generation that counts every start and end. The host (the game's glue) starts and
///     ends it; <see cref="Snapshot"/> freezes it for a request.
/// </summary>
public sealed class CrucibleSession
{
    private static readonly IReadOnlyDictionary<string, Version> NoProducts = new Dictionary<string, Version>();

    public SessionRole Role { get; private set; }
    public long WorldId { get; private set; }
    public string SessionId { get; private set; } = "";
    public long Generation { get; private set; }
    /// <summary>This machine's network peer id.</summary>
    public string PeerId { get; private set; } = "";
    /// <summary>The local player's id, "" without one.</summary>
    public string ActorId { get; private set; } = "";
    /// <summary>Whether the local player is an admin of the authority.</summary>
    public bool Admin { get; private set; }
    /// <summary>Products and versions the remote server announced (Client only).</summary>
    public IReadOnlyDictionary<string, Version> ServerProducts { get; private set; } = NoProducts;
    public bool AuthorityReady => Role != SessionRole.Offline && WorldId != 0;

    internal CrucibleSession() { }

    /// <summary>Starts a session (a world was entered or the role switched).</summary>
    public void Begin(SessionRole role, long worldId, string peerId, string actorId = "", bool admin = false,
        IReadOnlyDictionary<string, Version> serverProducts = null, string sessionId = null)
    {
        Role = role; WorldId = worldId; PeerId = peerId ?? ""; ActorId = actorId ?? ""; Admin = admin;
        ServerProducts = serverProducts ?? NoProducts;
        SessionId = sessionId ?? Guid.NewGuid().ToString("N");
        Generation++;
    }

    /// <summary>Ends the session (back to the main menu).</summary>
    public void End()
    {
        Role = SessionRole.Offline; WorldId = 0; SessionId = ""; PeerId = ""; ActorId = ""; Admin = false; ServerProducts = NoProducts;
        Generation++;
    }

    public CrucibleSession Snapshot() => (CrucibleSession)MemberwiseClone();
}

/// <summary>The loaded world's id, 0 when there is none.</summary>
public static class WorldIdentity
{
    public static long Resolve(bool network, bool world, Func<long> uid) => network && world ? uid() : 0L;

    public static bool IsCurrent(long current, long captured) => captured != 0 && current == captured;
}
