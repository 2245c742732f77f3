// Stand-in for BepInEx's ConfigEntry, ConfigDefinition, ConfigDescription and acceptable-value limits (BepInEx cannot be had here).
using System;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public abstract partial class ConfigEntryBase
{
    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
    {
        ConfigFile = configFile; Definition = definition; SettingType = settingType;
        Description = configDescription ?? ConfigDescription.Empty;
        if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
        DefaultValue = defaultValue;
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    static Logging.ManualLogSource configLog;
    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
    public void SetSerializedValue(string value)
    {
        try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
        catch (Exception e) { (configLog ??= Logging.Logger.CreateLogSource("BepInEx")).LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
    }

    protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

    public void WriteDescription(StringBuilder text)
    {
        if (!string.IsNullOrEmpty(Description.Description)) text.Append("## ").AppendLine(Description.Description.Replace("\n", "\n## "));
        text.Append("# Setting type: ").AppendLine(SettingType.Name);
        text.Append("# Default value: ").AppendLine(TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
        if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
        else if (SettingType.IsEnum)
        {
            text.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(SettingType)));
            if (SettingType.IsDefined(typeof(FlagsAttribute), false)) text.AppendLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
        }
    }
}

public sealed partial class ConfigEntry<T> : ConfigEntryBase
{
    T value;
    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        : base(configFile, definition, typeof(T), defaultValue, configDescription)
    {
        value = ClampValue(defaultValue);
        configFile.SettingChanged += (sender, args) => { if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args); };
    }

    public event EventHandler SettingChanged;

    public T Value
    {
        get => value;
        set
        {
            value = ClampValue(value);
            if (Equals(this.value, value)) return;
            this.value = value;
            OnSettingChanged(this);
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

public partial class ConfigDefinition : IEquatable<ConfigDefinition>
{
    /// <summary>
    /// Section and key are taken as given here, with no checks. BepInEx throws
    /// ArgumentNullException for null and ArgumentException for a name with whitespace at either
    /// end or with = \n \t \ " ' [ or ]. A key containing '=' therefore binds here, but after Save
    /// and Reload it comes back split at that '=' as a different key.
    /// </summary>
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    public string Section { get; }
    public string Key { get; }
    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => Equals(a, b);
    public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !Equals(a, b);
    public override string ToString() => Section + "." + Key;
}

public partial class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? [];
    }
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
    public static ConfigDescription Empty { get; } = new("");
}

public abstract partial class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) => ValueType = valueType;
    public Type ValueType { get; }
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    public abstract string ToDescriptionString();
}

public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        // A null limit throws ArgumentException here, where BepInEx throws ArgumentNullException,
        // which is a subclass of ArgumentException.
        if (maxValue == null || minValue == null || minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
        MinValue = minValue; MaxValue = maxValue;
    }
    public virtual T MinValue { get; }
    public virtual T MaxValue { get; }
    public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    public override string ToDescriptionString() => $"# Acceptable value range: From {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
}

public partial class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
{
    public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
    {
        // A null array gives ArgumentException here, where BepInEx throws ArgumentNullException.
        // Only an empty array gets this message in both.
        if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
        AcceptableValues = acceptableValues;
    }
    public virtual T[] AcceptableValues { get; }
    public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
    public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
    public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
}
