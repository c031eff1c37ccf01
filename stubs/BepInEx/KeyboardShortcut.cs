// Stand-in for BepInEx's keyboard shortcut setting type ("H", "H + LeftShift": main key, then modifiers).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

/// <summary>A main key and the modifier keys held with it.</summary>
public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
{
    public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

    private readonly KeyCode[] _modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        _modifiers = (modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
    }

    public KeyCode MainKey { get; }

    public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

    /// <summary>"None" for no key, else the main key then " + " and each modifier.</summary>
    public override string ToString()
    {
        if (MainKey == KeyCode.None)
        {
            return "None";
        }
        return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
    }

    // Reads the text ToString writes; throws on a key name that is not a KeyCode.
    internal static KeyboardShortcut Deserialize(string text)
    {
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0 || trimmed.Equals("None", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("Not set", StringComparison.OrdinalIgnoreCase))
        {
            return Empty;
        }
        KeyCode[] keys = trimmed.Split('+').Select(part => Parse(part.Trim())).ToArray();
        return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
    }

    private static KeyCode Parse(string name)
    {
        if (name.Length == 0 || char.IsDigit(name[0]) || name[0] == '-' || !Enum.TryParse(name, true, out KeyCode key))
        {
            throw new FormatException("\"" + name + "\" is not a key name.");
        }
        return key;
    }

    public bool Equals(KeyboardShortcut other)
    {
        return MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));
    }

    public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

    public override int GetHashCode()
    {
        int hash = (int)MainKey;
        foreach (KeyCode key in Modifiers.OrderBy(k => k))
        {
            hash = hash * 31 + (int)key;
        }
        return hash;
    }
}
