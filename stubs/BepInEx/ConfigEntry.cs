// Stand-in for BepInEx's config entries and the converters between values and the text of the .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

/// <summary>One bound setting, untyped.</summary>
public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription("");
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    /// <summary>The value as the file holds it.</summary>
    public string GetSerializedValue()
    {
        return TomlTypeConverter.ToText(BoxedValue, SettingType);
    }

    /// <summary>
    /// Sets the value from file text. Throws when the text does not parse as the setting's type or
    /// is outside its acceptable values.
    /// </summary>
    public void SetSerializedValue(string value)
    {
        object parsed = TomlTypeConverter.FromText(value, SettingType);
        AcceptableValueBase acceptable = Description.AcceptableValues;
        if (acceptable != null && !acceptable.IsValid(parsed))
        {
            throw new ArgumentException("\"" + value + "\" is not an acceptable value for " + Definition + " (" + acceptable.ToDescriptionString().TrimStart('#', ' ') + ").");
        }
        BoxedValue = parsed;
    }

    // Loading from the file is lenient: text that does not parse leaves the value, one out of range is clamped.
    internal void LoadSerializedValue(string value)
    {
        try
        {
            BoxedValue = TomlTypeConverter.FromText(value, SettingType);
        }
        catch (Exception error)
        {
            Jotunn.Logger.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored: " + error.Message);
        }
    }

    protected object ClampValue(object value)
    {
        return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    internal void WriteDescription(StringBuilder text)
    {
        if (Description.Description.Length > 0)
        {
            foreach (string line in Description.Description.TrimEnd('\n', '\r').Split('\n'))
            {
                text.AppendLine("## " + line.TrimEnd('\r'));
            }
        }
        text.AppendLine("# Setting type: " + SettingType.Name);
        text.AppendLine("# Default value: " + TomlTypeConverter.ToText(DefaultValue, SettingType));
        if (Description.AcceptableValues != null)
        {
            text.AppendLine(Description.AcceptableValues.ToDescriptionString());
        }
        text.AppendLine();
    }
}

/// <summary>One bound setting of type T.</summary>
public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        _value = (T)ClampValue(defaultValue);
    }

    /// <summary>Raised after the value changed.</summary>
    public event EventHandler SettingChanged;

    /// <summary>The value; setting it clamps it to the acceptable values and, when it changed, raises SettingChanged.</summary>
    public T Value
    {
        get => _value;
        set
        {
            T clamped = (T)ClampValue(value);
            if (Equals(_value, clamped))
            {
                return;
            }
            _value = clamped;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged(this);
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}

/// <summary>The text form of each setting type the file supports.</summary>
internal static class TomlTypeConverter
{
    private static readonly Dictionary<Type, (Func<object, string> write, Func<string, object> read)> Converters =
        new Dictionary<Type, (Func<object, string>, Func<string, object>)>
        {
            { typeof(bool), (v => (bool)v ? "true" : "false", s => bool.Parse(s.Trim())) },
            { typeof(int), (v => ((int)v).ToString(CultureInfo.InvariantCulture), s => int.Parse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture)) },
            { typeof(float), (v => ((float)v).ToString(CultureInfo.InvariantCulture), s => float.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)) },
            { typeof(string), (v => Escape((string)v), s => Unescape(s)) },
            { typeof(KeyboardShortcut), (v => ((KeyboardShortcut)v).ToString(), s => KeyboardShortcut.Deserialize(s)) },
        };

    internal static bool CanConvert(Type type) => Converters.ContainsKey(type);

    internal static string ToText(object value, Type type) => Converters[type].write(value);

    /// <summary>Parses the text as the type; throws FormatException when it does not parse.</summary>
    internal static object FromText(string text, Type type)
    {
        try
        {
            return Converters[type].read(text ?? "");
        }
        catch (Exception error) when (error is not FormatException)
        {
            throw new FormatException("\"" + text + "\" is not a valid " + type.Name + ": " + error.Message, error);
        }
    }

    private static string Escape(string value)
    {
        return (value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
    }

    private static string Unescape(string text)
    {
        var result = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\\' && i + 1 < text.Length)
            {
                char next = text[++i];
                result.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
            }
            else
            {
                result.Append(c);
            }
        }
        return result.ToString();
    }
}
