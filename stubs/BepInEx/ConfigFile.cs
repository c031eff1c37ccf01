// Stand-in for BepInEx's configuration file: the .cfg text file with its sections, bound entries and orphaned entries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

/// <summary>A settings file: entries bound by code, plus the entries read from the file that nothing has bound yet.</summary>
public class ConfigFile
{
    private readonly object _lock = new object();
    private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
    private readonly BepInPlugin _owner;
    // True while values come from the file text: they change without saving the file.
    private bool _loading;

    internal ConfigFile(string configPath, BepInPlugin owner)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = owner;
        if (File.Exists(ConfigFilePath))
        {
            Reload();
        }
    }

    /// <summary>Where the file lives.</summary>
    public string ConfigFilePath { get; }

    /// <summary>While true, every change of a value (and every Bind) writes the file.</summary>
    public bool SaveOnConfigSet { get; set; } = true;

    /// <summary>Entries read from the file that nothing has bound (read by reflection, as in the real loader).</summary>
    internal Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

    /// <summary>The bound entries, in the order they were bound.</summary>
    public IEnumerable<ConfigEntryBase> Values
    {
        get
        {
            lock (_lock)
            {
                return _entries.ToList();
            }
        }
    }

    /// <summary>Raised after any bound entry's value changed.</summary>
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    /// <summary>
    /// Binds an entry: a value saved in the file (kept as an orphan until now) becomes its value,
    /// text that does not parse leaves the default.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!TomlTypeConverter.CanConvert(typeof(T)))
        {
            throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
        }
        var definition = new ConfigDefinition(section, key);
        ConfigEntry<T> entry;
        lock (_lock)
        {
            ConfigEntryBase existing = _entries.FirstOrDefault(e => e.Definition.Equals(definition));
            if (existing != null)
            {
                if (existing is ConfigEntry<T> same)
                {
                    return same;
                }
                throw new ArgumentException("The setting " + definition + " is already bound with the type " + existing.SettingType.Name + ".");
            }
            entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries.Add(entry);
            if (OrphanedEntries.Remove(definition, out string saved))
            {
                _loading = true;
                try
                {
                    entry.LoadSerializedValue(saved);
                }
                finally
                {
                    _loading = false;
                }
            }
        }
        if (SaveOnConfigSet)
        {
            Save();
        }
        return entry;
    }

    /// <summary>Reads the file again: bound entries take its values, the rest become orphans.</summary>
    public void Reload()
    {
        lock (_lock)
        {
            _loading = true;
            try
            {
                ReadFile();
            }
            finally
            {
                _loading = false;
            }
        }
    }

    private void ReadFile()
    {
        OrphanedEntries.Clear();
        string section = "";
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals < 0)
            {
                continue;
            }
            var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
            string value = line.Substring(equals + 1).Trim();
            ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Definition.Equals(definition));
            if (entry != null)
            {
                entry.LoadSerializedValue(value);
            }
            else
            {
                OrphanedEntries[definition] = value;
            }
        }
    }

    /// <summary>
    /// Writes every section (sorted by name) with its entries in the order they were bound, each with its
    /// description, type, default and acceptable values; orphans still held are written back after them.
    /// </summary>
    public void Save()
    {
        lock (_lock)
        {
            var text = new StringBuilder();
            text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
            text.AppendLine("## Plugin GUID: " + _owner.GUID);
            text.AppendLine();
            IEnumerable<string> sections = _entries.Select(e => e.Definition.Section)
                .Concat(OrphanedEntries.Keys.Select(d => d.Section))
                .Distinct()
                .OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]");
                text.AppendLine();
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Definition.Section == section))
                {
                    entry.WriteDescription(text);
                    text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    text.AppendLine();
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                {
                    text.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                    text.AppendLine();
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    // Called by an entry whose value changed.
    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        if (SaveOnConfigSet && !_loading)
        {
            Save();
        }
    }
}

/// <summary>A setting's place in the file: its section and key (compared by value).</summary>
public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public ConfigDefinition(string section, string key)
    {
        Section = section ?? "";
        Key = key ?? "";
    }

    public string Section { get; }
    public string Key { get; }

    public bool Equals(ConfigDefinition other)
    {
        return other != null && Section == other.Section && Key == other.Key;
    }

    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

    public override int GetHashCode() => HashCode.Combine(Section, Key);

    public override string ToString() => Section + "." + Key;
}

/// <summary>A setting's description and the values it accepts.</summary>
public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description ?? "";
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

/// <summary>Which entry changed.</summary>
public sealed class SettingChangedEventArgs : EventArgs
{
    public SettingChangedEventArgs(ConfigEntryBase changedSetting)
    {
        ChangedSetting = changedSetting;
    }

    public ConfigEntryBase ChangedSetting { get; }
}
