// Stand-in for BepInEx's chain loader: finds plug-in classes in a folder's assemblies and starts each one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using UnityEngine;

namespace BepInEx.Bootstrap;

/// <summary>Loads plug-ins and lists them by id. LoadPlugins, LoadPlugin and Reset are the host's calls.</summary>
public static class Chainloader
{
    private static GameObject s_manager;
    private static PluginInfo s_loading;

    /// <summary>Every plug-in loaded, by its GUID.</summary>
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

    // Where plug-ins' .cfg files go (the last folder the host named).
    internal static string ConfigFolder { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

    /// <summary>
    /// Loads every .dll under the folder (an assembly already loaded by name is used as it is; the
    /// stand-ins' own assembly is skipped) and starts each plug-in class in it.
    /// </summary>
    public static List<PluginInfo> LoadPlugins(string pluginFolder, string configFolder)
    {
        ConfigFolder = Path.GetFullPath(configFolder);
        var found = new List<(Type type, string location)>();
        string stubs = typeof(Chainloader).Assembly.GetName().Name;
        foreach (string path in Directory.GetFiles(pluginFolder, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
        {
            // Only assemblies built against the loader can hold plug-ins; the others are not loaded.
            (string name, bool usesLoader) = ReadReferences(path);
            if (name == null || name == stubs || !usesLoader)
            {
                continue;
            }
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Load(name, path);
            foreach (Type type in PluginTypes(assembly))
            {
                found.Add((type, path));
            }
        }

        var loaded = new List<PluginInfo>();
        foreach (var item in found)
        {
            PluginInfo info = LoadPlugin(item.type, item.location, configFolder);
            if (info != null)
            {
                loaded.Add(info);
            }
        }
        return loaded;
    }

    /// <summary>Starts one plug-in class on the loader's GameObject (null when its GUID is already loaded).</summary>
    public static PluginInfo LoadPlugin(Type pluginType, string location, string configFolder = null)
    {
        if (configFolder != null)
        {
            ConfigFolder = Path.GetFullPath(configFolder);
        }
        BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>();
        if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(pluginType))
        {
            throw new ArgumentException(pluginType + " is not a plug-in class with [BepInPlugin].");
        }
        if (PluginInfos.ContainsKey(metadata.GUID))
        {
            Jotunn.Logger.LogWarning("Skipping " + metadata.Name + ": a plug-in with the GUID " + metadata.GUID + " is already loaded.");
            return null;
        }
        Jotunn.Managers.PrefabManager.Hook();
        if (s_manager == null)
        {
            s_manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(s_manager);
        }
        var info = new PluginInfo { Metadata = metadata, Location = location };
        PluginInfos[metadata.GUID] = info;
        s_loading = info;
        try
        {
            s_manager.AddComponent(pluginType);
        }
        catch (Exception error)
        {
            PluginInfos.Remove(metadata.GUID);
            Jotunn.Logger.LogError("Error loading " + metadata.Name + ": " + (error.InnerException ?? error));
            return null;
        }
        finally
        {
            s_loading = null;
        }
        return info;
    }

    /// <summary>Forgets every plug-in and the helper library's state (call after Engine.Reset).</summary>
    public static void Reset()
    {
        PluginInfos.Clear();
        s_manager = null;
        s_loading = null;
        Jotunn.Managers.PrefabManager.ResetAll();
    }

    // The info the plug-in being constructed gets.
    internal static PluginInfo TakeLoading()
    {
        PluginInfo info = s_loading;
        s_loading = null;
        return info;
    }

    // The assembly's name and whether it references the stand-ins' assembly (null name: not a managed assembly).
    private static (string name, bool usesLoader) ReadReferences(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            using var pe = new PEReader(stream);
            if (!pe.HasMetadata)
            {
                return (null, false);
            }
            MetadataReader metadata = pe.GetMetadataReader();
            if (!metadata.IsAssembly)
            {
                return (null, false);
            }
            string stubs = typeof(Chainloader).Assembly.GetName().Name;
            bool usesLoader = metadata.AssemblyReferences.Any(r => metadata.GetString(metadata.GetAssemblyReference(r).Name) == stubs);
            return (metadata.GetString(metadata.GetAssemblyDefinition().Name), usesLoader);
        }
        catch (BadImageFormatException)
        {
            return (null, false);
        }
    }

    // The copy the application itself would load by that name, else the file.
    private static Assembly Load(string name, string path)
    {
        try
        {
            return Assembly.Load(new AssemblyName(name));
        }
        catch (IOException)
        {
            return Assembly.LoadFrom(path);
        }
    }

    private static IEnumerable<Type> PluginTypes(Assembly assembly)
    {
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException error)
        {
            types = error.Types.Where(t => t != null).ToArray();
        }
        return types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
    }
}
