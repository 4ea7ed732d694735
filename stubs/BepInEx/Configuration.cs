// Stand-in for BepInEx.Configuration: ConfigFile (the documented .cfg format), entries, descriptions, value ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public string Section { get; }
    public string Key { get; }
    /// <summary>
    /// Section and key are taken as given here. BepInEx's ConfigDefinition throws on characters
    /// such as =, brackets, quotes, tabs or newlines, and on surrounding whitespace.
    /// </summary>
    public ConfigDefinition(string section, string key)
    {
        Section = section;
        Key = key;
    }
    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        // A null description becomes empty text here, whereas BepInEx's ConfigDescription throws
        // ArgumentNullException for it.
        Description = description ?? "";
        AcceptableValues = acceptableValues;
        Tags = tags ?? new object[0];
    }
    public static ConfigDescription Empty { get; } = new ConfigDescription("");
}

public abstract class AcceptableValueBase
{
    public Type ValueType { get; }
    protected AcceptableValueBase(Type valueType) => ValueType = valueType;
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; }
    public T MaxValue { get; }
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        // Equal bounds pass this check. BepInEx's range throws unless the minimum is strictly
        // below the maximum.
        if (maxValue.CompareTo(minValue) < 0)
            throw new ArgumentException("maxValue has to be higher than minValue");
        MinValue = minValue;
        MaxValue = maxValue;
    }
    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0)
            return MinValue;
        return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
    public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    public override string ToDescriptionString() => $"# Acceptable value range: From {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
}

public sealed class SettingChangedEventArgs : EventArgs
{
    public ConfigEntryBase ChangedSetting { get; }
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
}

public static class TomlTypeConverter
{
    public static string ConvertToString(object value, Type valueType)
    {
        if (value is bool b)
            return b ? "true" : "false";
        if (value is IFormattable f && !valueType.IsEnum)
            return f.ToString(null, CultureInfo.InvariantCulture);
        return value?.ToString() ?? "";
    }

    /// <summary>
    /// This accepts any type that Convert.ChangeType handles, and strings pass through unescaped in
    /// both directions. BepInEx converts only types with a registered converter, throwing for any
    /// other, and escapes strings in the file.
    /// </summary>
    public static object ConvertToValue(string value, Type valueType)
    {
        if (valueType.IsEnum)
            return Enum.Parse(valueType, value.Trim(), true);
        if (valueType == typeof(string))
            return value;
        return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
    }
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        Description = description ?? ConfigDescription.Empty;
        DefaultValue = defaultValue;
    }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    public void SetSerializedValue(string value)
    {
        try
        {
            BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
        }
        catch (Exception e)
        {
            Logging.Logger.CreateLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
        }
    }

    protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

    protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

    public void WriteDescription(TextWriter writer)
    {
        if (!string.IsNullOrEmpty(Description.Description))
            writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
        writer.WriteLine("# Setting type: " + SettingType.Name);
        writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
        if (Description.AcceptableValues != null)
            writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
        else if (SettingType.IsEnum)
            writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;
    public event EventHandler SettingChanged;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        _value = ClampValue(defaultValue);
    }

    public T Value
    {
        get => _value;
        set
        {
            value = ClampValue(value);
            if (Equals(_value, value))
                return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            OnSettingChanged(this);
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    public override string ToString() => $"{Definition}: {GetSerializedValue()}";
}

public class ConfigFile
{
    /// <summary>Stand-in-only: every ConfigFile created, so the host's `config` command can find an entry.</summary>
    public static readonly List<ConfigFile> All = new();

    private readonly BepInPlugin _owner;
    private readonly List<ConfigEntryBase> _entries = new();
    private readonly Dictionary<ConfigDefinition, string> _orphans = new();
    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public event EventHandler<SettingChangedEventArgs> SettingChanged;
    public event EventHandler ConfigReloaded;

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        _owner = ownerMetadata;
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath))
            Reload();
        else if (saveOnInit)
            Save();
        All.Add(this);
    }

    public IEnumerable<ConfigEntryBase> Entries => _entries;
    public IEnumerable<ConfigDefinition> Keys => _entries.Select(e => e.Definition);
    public ConfigEntryBase this[ConfigDefinition key] => _entries.First(e => e.Definition.Equals(key));
    public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];
    public bool ContainsKey(ConfigDefinition key) => _entries.Any(e => e.Definition.Equals(key));

    public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
    {
        entry = _entries.FirstOrDefault(e => e.Definition.Equals(configDefinition)) as ConfigEntry<T>;
        return entry != null;
    }

    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        var existing = _entries.FirstOrDefault(e => e.Definition.Equals(configDefinition));
        if (existing != null)
            return existing as ConfigEntry<T> ?? throw new ArgumentException($"The setting {configDefinition} is already bound with type {existing.SettingType.Name}");
        var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
        _entries.Add(entry);
        if (_orphans.TryGetValue(configDefinition, out var text))
        {
            _orphans.Remove(configDefinition);
            entry.SetSerializedValue(text);
        }
        if (SaveOnConfigSet)
            Save();
        return entry;
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

    public void Reload()
    {
        _orphans.Clear();
        string section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
                continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2);
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq < 0)
                continue;
            var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
            string value = line.Substring(eq + 1).Trim();
            var entry = _entries.FirstOrDefault(e => e.Definition.Equals(def));
            if (entry != null)
                entry.SetSerializedValue(value);
            else
                _orphans[def] = value;
        }
        ConfigReloaded?.Invoke(this, EventArgs.Empty);
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        var sb = new StringBuilder();
        using (var w = new StringWriter(sb))
        {
            if (_owner != null)
            {
                w.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                w.WriteLine($"## Plugin GUID: {_owner.GUID}");
                w.WriteLine();
            }
            var items = _entries.Select(e => (e.Definition, e.GetSerializedValue(), (ConfigEntryBase)e))
                .Concat(_orphans.Select(o => (o.Key, o.Value, (ConfigEntryBase)null)));
            foreach (var section in items.GroupBy(i => i.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.WriteLine($"[{section.Key}]");
                w.WriteLine();
                foreach (var (def, value, entry) in section)
                {
                    entry?.WriteDescription(w);
                    w.WriteLine($"{def.Key} = {value}");
                    w.WriteLine();
                }
            }
        }
        File.WriteAllText(ConfigFilePath, sb.ToString());
    }

    internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
    {
        SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
        if (SaveOnConfigSet)
            Save();
    }
}
