// Stand-in for BepInEx's acceptable-value rules for settings (a range or a list).
using System;
using System.Linq;

namespace BepInEx.Configuration;

/// <summary>A rule on the values a setting takes.</summary>
public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType)
    {
        ValueType = valueType;
    }

    public Type ValueType { get; }

    // A value that fits the rule (the nearest one, or the first allowed).
    internal abstract object Clamp(object value);

    internal abstract bool IsValid(object value);

    // The comment line written above the setting in the file.
    internal abstract string ToDescriptionString();
}

/// <summary>Values from MinValue to MaxValue; others are clamped to the nearer end.</summary>
public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (maxValue.CompareTo(minValue) < 0)
        {
            throw new ArgumentException("maxValue has to be bigger than minValue");
        }
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    internal override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0)
        {
            return MinValue;
        }
        if (MaxValue.CompareTo(value) < 0)
        {
            return MaxValue;
        }
        return value;
    }

    internal override bool IsValid(object value)
    {
        return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    }

    internal override string ToDescriptionString()
    {
        return "# Acceptable value range: From " + Text(MinValue) + " to " + Text(MaxValue);
    }

    private static string Text(T value) => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Only the listed values; any other falls back to the first.</summary>
public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
{
    public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
    {
        if (acceptableValues == null || acceptableValues.Length == 0)
        {
            throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
        }
        AcceptableValues = acceptableValues;
    }

    public T[] AcceptableValues { get; }

    internal override object Clamp(object value)
    {
        return IsValid(value) ? value : AcceptableValues[0];
    }

    internal override bool IsValid(object value)
    {
        return value is T typed && AcceptableValues.Any(v => v.Equals(typed));
    }

    internal override string ToDescriptionString()
    {
        return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => v.ToString()));
    }
}
