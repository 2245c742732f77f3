using System;

namespace ZalraRia.Wildroot;

/// <summary>
/// Time gate for the client-versus-host catalog warning: a mismatch must
/// be the same comparison for a continuous window before the caller
/// reacts once, so a differently versioned client that keeps replanting
/// warns once instead of spamming or never. Any comparison result other
/// than a difference resets it so the next mismatch gets a fresh window.
/// Pure decision, no IO: deterministic and testable without Unity or
/// Crucible.
/// </summary>
public sealed class CatalogMismatchGate
{
    /// <summary>
    /// A mismatch must stay Different with the same server/local pair for this many seconds before
    /// Observe reports it.
    /// </summary>
    public const double SettleSeconds = 10.0;

    private string pending = "";
    private string warned = "";
    private double since;

    public bool Pending => pending.Length > 0 && !string.Equals(pending, warned, StringComparison.Ordinal);
    public double Since => since;

    /// <summary>Returns the comparison key exactly once per settled window; null otherwise.</summary>
    public string Observe(CatalogMatch match, string server, string local, double now)
    {
        if (match != CatalogMatch.Different)
        {
            pending = "";
            warned = "";
            return null;
        }
        string key = server + "/" + local;
        // A changed server/local pair restarts the window instead of inheriting the old start.
        if (!string.Equals(key, pending, StringComparison.Ordinal))
        {
            pending = key;
            since = now;
            return null;
        }
        // Example: the first Different at t=0 only opens the window. A call at t=9.9 returns null
        // and one at t=10 returns the key. Later calls with that key return null until a
        // non-Different result clears warned.
        if (now - since < SettleSeconds || string.Equals(key, warned, StringComparison.Ordinal)) return null;
        warned = key;
        return key;
    }
}
