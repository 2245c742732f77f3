// Stand-in: working replacement for Crucible's authority and cheat gates (the maker's framework, not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>Where a setting's value lives: the player's own file, the server (synced to
/// clients), or the server's cheat policy.</summary>
public enum ConfigScope { Local, Server, Cheat }

/// <summary>What runs on the session's authority: nothing, a game without Crucible, or Crucible.</summary>
public enum PeerClass { None, Vanilla, Crucible }

/// <summary>Whether the authority runs this product in a version this machine accepts.</summary>
public enum ServerProduct { None, Matching, Mismatched }

/// <summary>The facts every authority decision is taken from, for one product.</summary>
public sealed class AuthorityFacts
{
    public SessionRole Role { get; }
    public bool AuthorityReady { get; }
    public bool Admin { get; }
    /// <summary>The product's version on the authority, null when it has none.</summary>
    public Version ServerVersion { get; }
    public PeerClass Peer { get; }
    public ServerProduct Server { get; }

    public AuthorityFacts(SessionRole role, bool authorityReady, bool admin, Version serverVersion, PeerClass peer, ServerProduct server)
    { Role = role; AuthorityReady = authorityReady; Admin = admin; ServerVersion = serverVersion; Peer = peer; Server = server; }
}

public sealed class AuthorityDecision
{
    public bool Allowed { get; }
    /// <summary>The value is the server's: a change must be amended there.</summary>
    public bool RequiresServerAmendment { get; }
    public string Reason { get; }
    public AuthorityDecision(bool allowed, bool requiresServerAmendment, string reason = "")
    { Allowed = allowed; RequiresServerAmendment = requiresServerAmendment; Reason = reason; }
}

public static class AuthorityGate
{
    /// <summary>
    ///     Decides for a setting of the given scope. With <paramref name="effect"/> it answers
    ///     whether this machine's value takes effect (a client uses a server value only once
    ///     the authority's values have arrived; a cheat has no effect offline), otherwise
    ///     whether this machine may change it (a client only as an admin, through the server).
    /// </summary>
    public static AuthorityDecision Decide(ConfigScope scope, AuthorityFacts facts, bool effect)
    {
        if (scope == ConfigScope.Local) return new AuthorityDecision(true, false);
        switch (facts.Role)
        {
            case SessionRole.Offline:
                return effect && scope == ConfigScope.Cheat ? new AuthorityDecision(false, false, "NoSession") : new AuthorityDecision(true, false);
            case SessionRole.Client:
                if (!facts.AuthorityReady) return new AuthorityDecision(false, !effect, "AuthorityPending");
                return effect ? new AuthorityDecision(true, false)
                    : new AuthorityDecision(facts.Admin, true, facts.Admin ? "" : "NotAdmin");
            default:
                return new AuthorityDecision(true, false);
        }
    }

    /// <summary>A product works in a session whose authority is ready and runs it in a
    /// matching version (this machine itself, when hosting).</summary>
    public static bool ProductActive(AuthorityFacts facts, out string reason)
    {
        reason = facts == null || facts.Role == SessionRole.Offline ? "NoSession"
            : !facts.AuthorityReady ? "AuthorityPending"
            : facts.Server == ServerProduct.Mismatched ? "ProductVersionMismatch"
            : facts.Server == ServerProduct.None ? "ProductMissing" : "";
        return reason.Length == 0;
    }
}

public static class ConfigValues
{
    /// <summary>The value where the decision allows it, else the fallback.</summary>
    public static T Resolve<T>(AuthorityDecision decision, T value, T fallback) => decision.Allowed ? value : fallback;
}

public static class CyribexAuthority
{
    /// <summary>The current session's facts for a product.</summary>
    public static AuthorityFacts Facts(string productId)
    {
        var session = Plugin.Session;
        var local = Plugin.Services.Product(productId);
        Version remote = null;
        PeerClass peer = PeerClass.None;
        if (session.Role == SessionRole.Client)
        {
            peer = session.ServerProducts.Count > 0 ? PeerClass.Crucible : PeerClass.Vanilla;
            session.ServerProducts.TryGetValue(productId, out remote);
        }
        else if (session.Role != SessionRole.Offline)
        {
            peer = PeerClass.Crucible;
            remote = local?.Version;
        }
        var server = remote == null ? ServerProduct.None
            : local != null && Accepts(local, remote) ? ServerProduct.Matching : ServerProduct.Mismatched;
        return new AuthorityFacts(session.Role, session.AuthorityReady, session.Role is SessionRole.Host or SessionRole.Detached || session.Admin,
            remote, peer, server);
    }

    private static bool Accepts(ProductMetadata local, Version remote) => local.Policy switch
    {
        MultiplayerPolicy.RequiredMatching => remote.Major == local.Version.Major && remote.Minor == local.Version.Minor,
        _ => false
    };
}

/// <summary>Kinds of cheats a server may grant.</summary>
public enum MischiefCategory { PlacementAndPreparation }

/// <summary>A server's cheat policy: the categories it grants, and to whom besides its
/// admins (every player, or the listed platform ids).</summary>
public sealed class MischiefPolicy
{
    public IReadOnlyCollection<MischiefCategory> Categories { get; }
    public bool Everyone { get; }
    public IReadOnlyCollection<string> Players { get; }

    public MischiefPolicy(IEnumerable<MischiefCategory> categories, bool everyone = false, IEnumerable<string> players = null)
    {
        Categories = new HashSet<MischiefCategory>(categories ?? Enumerable.Empty<MischiefCategory>());
        Everyone = everyone;
        Players = new HashSet<string>(players ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
    }

    /// <summary>Every category, for admins only.</summary>
    public static MischiefPolicy AdminsOnly { get; } = new(Enum.GetValues<MischiefCategory>());

    /// <summary>Whether every player may use the category without being listed.</summary>
    public bool PlayersMay(MischiefCategory category) => Everyone && Categories.Contains(category);
}

public sealed class MischiefDecision
{
    public bool Allowed { get; }
    public string Reason { get; }
    public MischiefDecision(bool allowed, string reason) { Allowed = allowed; Reason = reason; }
}

public static class MischiefGate
{
    /// <summary>The authority itself may always use its cheats; a client only what the
    /// server's policy grants it.</summary>
    public static MischiefDecision Decide(MischiefCategory category, AuthorityFacts facts, MischiefPolicy policy, string platformId)
    {
        if (!AuthorityGate.ProductActive(facts, out var reason)) return new MischiefDecision(false, reason);
        if (facts.Role != SessionRole.Client) return new MischiefDecision(true, "");
        if (!policy.Categories.Contains(category)) return new MischiefDecision(false, "CategoryNotGranted");
        return facts.Admin || policy.Everyone || platformId != null && policy.Players.Contains(platformId)
            ? new MischiefDecision(true, "") : new MischiefDecision(false, "NotPermitted");
    }
}
