using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;
using YabbaDabbaDoo.Vehicles;

// The engine, the game and the add-on keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YabbaDabbaDoo.Tests
{
    /// <summary>
    /// The host's part, as the game does it: a fresh world, the loader loading the built plug-in
    /// from its own folder (with the placeholder bundle beside it), then the game's prefabs.
    /// </summary>
    internal static class Host
    {
        internal static string PluginFolder;
        internal static string ConfigFolder;
        internal static string ConfigPath => Path.Combine(ConfigFolder, YabbaDabbaDooMod.PluginGUID + ".cfg");

        internal static void Start(string config = null, Func<string, string> bundle = null, bool easyRelocate = false,
            Action<string> plugin = null)
        {
            Engine.Reset();
            World.Reset();
            Chainloader.Reset();
            // A new game is a new process: the last one's file watchers go with it.
            var watchers = (List<FileSystemWatcher>)Static(typeof(FileWatcher), "Watchers");
            watchers.ForEach(watcher => watcher.Dispose());
            watchers.Clear();
            // The add-on's caches of the game's prefabs outlive a world, as the prefabs do in the game.
            ((IDictionary)Static(typeof(FlintstoneCar), "s_fuelItems")).Clear();
            ((IDictionary)Static(typeof(CarSound), "s_recordedHorns")).Clear();
            SetStatic(typeof(PieceAssets), "s_built", false);
            SetStatic(typeof(CarSplash), "s_looked", false);
            // The game's clock never goes back; a new world's does.
            SetStatic(typeof(CarMover), "s_quietUntil", 0f);
            string root = Path.Combine(Path.GetTempPath(), "ydd-tests", Guid.NewGuid().ToString("N"));
            PluginFolder = Path.Combine(root, "plugins");
            ConfigFolder = Path.Combine(root, "config");
            Directory.CreateDirectory(PluginFolder);
            Directory.CreateDirectory(ConfigFolder);
            File.Copy(typeof(YabbaDabbaDooMod).Assembly.Location, Path.Combine(PluginFolder, "YabbaDabbaDoo.dll"));
            string ydd = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ydd"));
            File.WriteAllText(Path.Combine(PluginFolder, "ydd"), bundle != null ? bundle(ydd) : ydd);
            plugin?.Invoke(PluginFolder);
            if (config != null)
            {
                File.WriteAllText(ConfigPath, config);
            }
            if (easyRelocate)
            {
                Chainloader.LoadPlugin(typeof(EasyRelocate.EasyRelocatePlugin), typeof(EasyRelocate.EasyRelocatePlugin).Assembly.Location, ConfigFolder);
            }
            Chainloader.LoadPlugins(PluginFolder, ConfigFolder);
            World.Create();
            Engine.Frame();
        }

        private static object Static(Type type, string name) =>
            type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private static void SetStatic(Type type, string name, object value) =>
            type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        internal static Player Me => Player.m_localPlayer;

        // The local player builds a piece with the hammer beside them, facing their way.
        internal static FlintstoneCar Build(string prefab = CarPrefab.PrefabName, float right = 2.2f)
        {
            Transform me = Me.transform;
            GameObject go = World.Build(prefab, me.position + me.right * right, me.rotation);
            Engine.Run(1f);
            return go.GetComponent<FlintstoneCar>();
        }

        // Looks at the vehicle and presses E (with Shift for the alternate use).
        internal static void Use(GameObject target, bool alt = false)
        {
            World.Look(target);
            if (alt)
            {
                Engine.Press(KeyCode.LeftShift);
            }
            Engine.Tap(KeyCode.E);
            Engine.Frame();
            Engine.Release(KeyCode.LeftShift);
            Engine.Run(0.2f);
        }

        // Fuels the vehicle from the inventory and takes the driver's seat.
        internal static FlintstoneCar Drive(string prefab = CarPrefab.PrefabName)
        {
            FlintstoneCar car = Build(prefab);
            Me.GetInventory().AddItem("BlackCore", 2);
            Use(car.gameObject, alt: true);
            Use(car.gameObject);
            Assert.True(Me.IsAttached());
            return car;
        }

        internal static void Hold(KeyCode key, float seconds)
        {
            Engine.Press(key);
            Engine.Run(seconds);
            Engine.Release(key);
        }

        internal static float Speed(FlintstoneCar car) => car.GetComponent<Rigidbody>().linearVelocity.magnitude;

        internal static bool Logged(string text) => Jotunn.Logger.Lines.Any(line => line.Contains(text));
    }
}
