// Stand-in: working replacement for Crucible's plug-in entry, product registry, capabilities and step-aside (the maker's framework, not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>
///     Crucible's entry point. The host marks it ready, drives the session and calls
///     <see cref="Update"/> once per frame so pending operations are polled.
/// </summary>
public static class Plugin
{
    public static bool IsReady { get; private set; }
    public static CrucibleSession Session { get; } = new();
    public static OperationClient RequestClient { get; } = new();
    public static PeerCommandClient PeerCommandClient { get; } = new();

    public static void SetReady(bool ready) => IsReady = ready;

    /// <summary>Polls every pending operation and peer command once.</summary>
    public static void Update() => PendingCalls.Poll();

    public static class Services
    {
        private static readonly Dictionary<string, ProductRegistration> products = new(StringComparer.Ordinal);
        public static StepAsideRegistry StepAside { get; } = new();
        public static CapabilityRegistry Capabilities { get; } = new();
        public static OperationRegistry Operations { get; } = new();
        public static PeerCommandRegistry PeerCommands { get; } = new();

        /// <summary>Registers a product; one live registration per product id.</summary>
        public static ProductRegistration Register(ProductMetadata metadata)
        {
            if (metadata == null || string.IsNullOrEmpty(metadata.Id)) throw new ArgumentException("Product metadata required.");
            if (products.ContainsKey(metadata.Id)) throw new InvalidOperationException("Product already registered: " + metadata.Id);
            var registration = new ProductRegistration(metadata, () => products.Remove(metadata.Id));
            products.Add(metadata.Id, registration);
            return registration;
        }

        internal static ProductMetadata Product(string id) => products.TryGetValue(id, out var r) ? r.Metadata : null;
    }
}

/// <summary>Whether and how a product's peers must match in multiplayer.</summary>
public enum MultiplayerPolicy { RequiredMatching }

public sealed class ProductMetadata
{
    public string Id { get; }
    public string Name { get; }
    public Version Version { get; }
    public Version ConfigVersion { get; }
    public Version ProtocolVersion { get; }
    public MultiplayerPolicy Policy { get; }
    public string Suite { get; }
    public ProductMetadata(string id, string name, Version version, Version configVersion, Version protocolVersion, MultiplayerPolicy policy, string suite)
    { Id = id; Name = name; Version = version; ConfigVersion = configVersion; ProtocolVersion = protocolVersion; Policy = policy; Suite = suite; }
}

/// <summary>A live product registration; operations and commands are registered under it.</summary>
public sealed class ProductRegistration : IDisposable
{
    private Action release;
    public ProductMetadata Metadata { get; }
    public bool Disposed => release == null;
    internal ProductRegistration(ProductMetadata metadata, Action release) { Metadata = metadata; this.release = release; }
    public void Dispose() { release?.Invoke(); release = null; }
}

internal sealed class Unregister : IDisposable
{
    private Action release;
    internal Unregister(Action release) => this.release = release;
    public void Dispose() { release?.Invoke(); release = null; }
}

/// <summary>Services other mods offer, by id and version. A request for version a.b is
/// met by the newest registration a.c with c ≥ b.</summary>
public sealed class CapabilityRegistry
{
    private readonly List<(string Id, Version Version, object Instance)> entries = new();

    public IDisposable Register<T>(string id, Version version, T instance) where T : class
    {
        var entry = (id, version, (object)instance);
        entries.Add(entry);
        return new Unregister(() => entries.Remove(entry));
    }

    public bool TryResolve<T>(string id, Version version, out T value) where T : class
    {
        value = entries.Where(e => e.Id == id && e.Version.Major == version.Major && e.Version >= version && e.Instance is T)
            .OrderByDescending(e => e.Version).Select(e => (T)e.Instance).FirstOrDefault();
        return value != null;
    }
}

/// <summary>Products that stand aside while a source mod they replace is installed.
/// The host sets the installed plug-in ids.</summary>
public sealed class StepAsideRegistry
{
    private readonly Dictionary<string, List<SourceMod>> declared = new(StringComparer.Ordinal);
    private HashSet<string> installed = new(StringComparer.Ordinal);

    public IReadOnlyCollection<string> Installed => installed;

    public void SetInstalled(IEnumerable<string> pluginIds) => installed = new HashSet<string>(pluginIds, StringComparer.Ordinal);

    public IReadOnlyList<SourceMod> Declared(string productId) => declared.TryGetValue(productId, out var mods) ? mods : new List<SourceMod>();

    public void Declare(string productId, IEnumerable<SourceMod> mods)
    {
        if (!declared.TryGetValue(productId, out var list)) declared[productId] = list = new List<SourceMod>();
        list.AddRange(mods.Where(m => list.All(o => o.Guid != m.Guid)));
    }

    public bool ShouldYield(string productId) => Declared(productId).Any(m => installed.Contains(m.Guid));
}

public static class CyribexStepAside
{
    /// <summary>Declares the source mods a product replaces; <paramref name="productName"/> names it to players.</summary>
    public static void Declare(string productId, string productName, IEnumerable<SourceMod> mods)
        => Plugin.Services.StepAside.Declare(productId, mods);

    /// <summary>True while one of the product's declared source mods is installed.</summary>
    public static bool ShouldYield(string productId) => Plugin.Services.StepAside.ShouldYield(productId);
}
