// Stand-in: working replacement for Crucible's cheat ("mischief") policy on the playing machine (the maker's framework, not available here).
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>The server's cheat policy as this machine knows it, and the local player's use of cheats.</summary>
public static class CyribexMischief
{
    /// <summary>The authority's cheat policy; the host sets the one the server announced. Admins only until then.</summary>
    public static MischiefPolicy Policy { get; set; } = MischiefPolicy.AdminsOnly;

    /// <summary>The local player's platform id (e.g. Steam_…), set by the host; null when unknown.</summary>
    public static string PlatformId { get; set; }

    public static string LocalPlatformId() => PlatformId;

    /// <summary>True when the policy lets every player decide this cheat switch for themselves.</summary>
    public static bool PlayersMay(ConfigEntryBase entry)
        => CyribexConfig.TryGetTracked(entry, out var t) && t.Category is { } category && Policy.PlayersMay(category);

    /// <summary>Asks the cheat gate for a use; a refusal is shown to the local player.</summary>
    public static bool TryUse(string productId, string entryId, MischiefCategory category, string label)
    {
        var decision = MischiefGate.Decide(category, CyribexAuthority.Facts(productId), Policy, LocalPlatformId());
        if (!decision.Allowed && Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, label + " is not allowed here (" + entryId + ": " + decision.Reason + ").");
        return decision.Allowed;
    }
}
