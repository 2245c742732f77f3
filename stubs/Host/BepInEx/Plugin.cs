// Stand-in for BepInEx's plug-in base, attributes, Paths and Chainloader (BepInEx cannot be had here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; MinimumVersion = new Version(); }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) => MinimumVersion = new Version(MinimumDependencyVersion);
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = [];
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";

        /// <summary>Host side: the metadata BepInEx reads from a plug-in class's attributes.</summary>
        public static PluginInfo For(Type pluginType) => new()
        {
            Metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin)),
            Dependencies = pluginType.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
            Location = pluginType.Assembly.Location,
        };
    }

    /// <summary>Folder layout; the host sets the root before creating plug-ins.</summary>
    public static partial class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");

        /// <summary>Points every folder at one BepInEx root (config/ and plugins/ beneath it).</summary>
        public static void SetRoot(string bepInExRoot)
        {
            BepInExRootPath = bepInExRoot;
            ConfigPath = Path.Combine(bepInExRoot, "config");
            PluginPath = Path.Combine(bepInExRoot, "plugins");
        }
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = PluginInfo.For(GetType());
            // Without a BepInPlugin attribute, this stub falls back to the type's full name as
            // GUID and config file name. BepInEx throws InvalidOperationException when that
            // attribute is missing.
            var guid = info.Metadata?.GUID ?? GetType().FullName;
            if (Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out var known) && known.Instance == null) info = known;
            info.Instance = this;
            Bootstrap.Chainloader.PluginInfos[guid] = info;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(info.Metadata?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false, info.Metadata);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loaded plug-ins by GUID; plug-ins add themselves when created, the host may add others it pretends are installed.</summary>
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = [];

        /// <summary>Host side: records a plug-in as installed without loading it (e.g. a reference mod).</summary>
        public static PluginInfo Register(string guid, string name, string version)
            => PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };
    }
}
