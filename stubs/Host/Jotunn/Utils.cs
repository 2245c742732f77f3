// Stand-in for Jotunn's NetworkCompatibility attribute and its levels (Jotunn is not available here): the declaration
// is kept; no version handshake happens in one process.
using System;

namespace Jotunn.Utils;

public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

public enum VersionStrictness { None, Major, Minor, Patch }

[AttributeUsage(AttributeTargets.Class)]
public class NetworkCompatibilityAttribute : Attribute
{
    public CompatibilityLevel EnforceModOnClients { get; }
    public VersionStrictness EnforceSameVersion { get; }

    public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
    {
        EnforceModOnClients = enforceModOnClients;
        EnforceSameVersion = enforceSameVersion;
    }
}
