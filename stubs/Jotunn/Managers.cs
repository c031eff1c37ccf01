// Stand-in for Jotunn's managers: localization, prefabs, pieces, asset cloning and configuration sync.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers;

/// <summary>Hands out the plug-in's CustomLocalization.</summary>
public class LocalizationManager
{
    private static LocalizationManager s_instance;
    private readonly CustomLocalization _localization = new CustomLocalization();

    public static LocalizationManager Instance => s_instance ??= new LocalizationManager();

    public CustomLocalization GetLocalization() => _localization;

    // The plug-in keeps the CustomLocalization it was handed, so a reset empties it in place.
    internal static void Reset() => s_instance?._localization.ClearAll();

    // The game's Localization exists: give it the words.
    internal void ApplyToGame()
    {
        if (Localization.instance != null)
        {
            _localization.ApplyToGame(Localization.instance);
        }
    }
}

/// <summary>The game's prefabs by name, and the event raised once they exist (on World.PrefabsReady).</summary>
public class PrefabManager
{
    private static PrefabManager s_instance;
    private static Action s_vanillaPrefabsAvailable;

    public static PrefabManager Instance
    {
        get
        {
            Hook();
            return s_instance ??= new PrefabManager();
        }
    }

    /// <summary>Raised each time the game has made its prefabs (items, stations, effects).</summary>
    public static event Action OnVanillaPrefabsAvailable
    {
        add
        {
            Hook();
            s_vanillaPrefabsAvailable += value;
        }
        remove => s_vanillaPrefabsAvailable -= value;
    }

    /// <summary>A prefab of ZNetScene or ObjectDB, or a registered piece, by name; null when there is none.</summary>
    public GameObject GetPrefab(string name)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (prefab == null && ObjectDB.instance != null)
        {
            prefab = ObjectDB.instance.GetItemPrefab(name);
        }
        if (prefab == null)
        {
            prefab = PieceManager.Instance.GetPiece(name)?.PiecePrefab;
        }
        return prefab;
    }

    /// <summary>Any object of a type by name: a prefab first, else any live one.</summary>
    public static class Cache
    {
        public static T GetPrefab<T>(string name) where T : Object
        {
            GameObject prefab = Instance.GetPrefab(name);
            if (prefab != null)
            {
                T found = prefab is T asked ? asked : prefab.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return Object.Live<T>().FirstOrDefault(o => o.name == name);
        }
    }

    // Subscribes to the world's PrefabsReady (once: a repeated call replaces the subscription).
    internal static void Hook()
    {
        World.PrefabsReady -= OnPrefabsReady;
        World.PrefabsReady += OnPrefabsReady;
    }

    // Forgets every plug-in's registrations (Chainloader.Reset).
    internal static void ResetAll()
    {
        s_vanillaPrefabsAvailable = null;
        s_instance = null;
        PieceManager.Reset();
        LocalizationManager.Reset();
        AssetManager.Reset();
        SynchronizationManager.Reset();
        Logger.Clear();
    }

    private static void OnPrefabsReady()
    {
        LocalizationManager.Instance.ApplyToGame();
        Action handlers = s_vanillaPrefabsAvailable;
        foreach (Action handler in handlers?.GetInvocationList() ?? new Delegate[0])
        {
            try
            {
                handler();
            }
            catch (Exception error)
            {
                Logger.LogError("Error in OnVanillaPrefabsAvailable: " + error);
            }
        }
        PieceManager.Instance.ApplyAll();
    }
}

/// <summary>The custom pieces, applied to the game once its prefabs exist.</summary>
public class PieceManager
{
    private static PieceManager s_instance;
    private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

    public static PieceManager Instance
    {
        get
        {
            PrefabManager.Hook();
            return s_instance ??= new PieceManager();
        }
    }

    /// <summary>Adds a piece; it is applied now if the game's prefabs exist, else when they do.</summary>
    public bool AddPiece(CustomPiece customPiece)
    {
        if (customPiece?.PiecePrefab == null || customPiece.Piece == null)
        {
            Logger.LogError("A custom piece needs a prefab with a Piece.");
            return false;
        }
        if (GetPiece(customPiece.PiecePrefab.name) != null)
        {
            Logger.LogWarning("Piece " + customPiece.PiecePrefab.name + " was already added.");
            return false;
        }
        _pieces.Add(customPiece);
        if (Ready)
        {
            customPiece.Apply();
        }
        return true;
    }

    /// <summary>The added piece whose prefab has the name, or null.</summary>
    public CustomPiece GetPiece(string pieceName)
    {
        return _pieces.FirstOrDefault(p => p.PiecePrefab != null && p.PiecePrefab.name == pieceName);
    }

    private static bool Ready => ObjectDB.instance != null && ZNetScene.instance != null;

    internal static void Reset() => s_instance = null;

    internal void ApplyAll()
    {
        foreach (CustomPiece piece in _pieces.ToList())
        {
            piece.Apply();
        }
    }
}

/// <summary>Clones prefabs.</summary>
public class AssetManager
{
    private static AssetManager s_instance;

    public static AssetManager Instance => s_instance ??= new AssetManager();

    /// <summary>A copy of the source under the parent, with the given name.</summary>
    public GameObject ClonePrefab(GameObject source, string name, Transform parent)
    {
        if (source == null)
        {
            return null;
        }
        GameObject clone = Object.Instantiate(source, parent);
        clone.name = name;
        return clone;
    }

    internal static void Reset() => s_instance = null;
}

/// <summary>Tells plug-ins that the server's settings arrived (one process has no server, so it is never raised).</summary>
public class SynchronizationManager
{
    private static SynchronizationManager s_instance;

    public static SynchronizationManager Instance => s_instance ??= new SynchronizationManager();

    public event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized
    {
        add { }
        remove { }
    }

    internal static void Reset() => s_instance = null;
}

/// <summary>The synchronization event's arguments.</summary>
public class ConfigurationSynchronizationEventArgs : EventArgs
{
}
