// Stand-in for BepInEx's plug-in base class, its attributes and the loaded plug-in's info.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx;

/// <summary>Marks a plug-in class with its unique id, name and version.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : new Version(0, 0);
    }

    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
}

/// <summary>A loaded plug-in: its attribute, its instance and the file it came from.</summary>
public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public BaseUnityPlugin Instance { get; internal set; }
    public string Location { get; internal set; }

    public override string ToString() => Metadata.Name + " " + Metadata.Version;
}

/// <summary>
/// The base of every plug-in. Info and Config are set in the constructor from what the loader is
/// loading, so they are there before Awake.
/// </summary>
public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        PluginInfo info = Chainloader.TakeLoading();
        info.Instance = this;
        Info = info;
        Config = new ConfigFile(Path.Combine(Chainloader.ConfigFolder, info.Metadata.GUID + ".cfg"), info.Metadata);
    }

    public PluginInfo Info { get; }

    public ConfigFile Config { get; }
}
