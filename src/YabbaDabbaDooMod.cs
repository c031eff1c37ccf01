/*
 * Sets up the plug-in in a fixed order. It binds the settings first and stops there when they turn
 * the mod off. Otherwise it loads the asset bundle from the plug-in's folder, reads and completes
 * the translations, and applies the assembly's Harmony patches. It registers the car, single car
 * and bike prefabs only once the game's prefabs are available, and only when the bundle loaded.
 * Each frame it ticks the car mover, the controls hint and the speedometer, and it draws the
 * speedometer in OnGUI. On destruction it undoes the subscription and the patches.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using YabbaDabbaDoo.Car;
using YabbaDabbaDoo.Patches;
using YabbaDabbaDoo.Vehicles;
using Logger = Jotunn.Logger;

namespace YabbaDabbaDoo
{
    /// <summary>
    /// The plug-in the loader starts: binds the settings, loads the models and texts, patches the
    /// game and registers the vehicles once the game's prefabs are there.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    internal class YabbaDabbaDooMod : BaseUnityPlugin
    {
        public const string PluginGUID = "YabbaDabbaDoo";
        public const string PluginName = "YabbaDabbaDoo";
        public const string PluginVersion = "1.0.0";

        // The models, the car's material and the recorded horns.
        public static AssetBundle ydd;

        private Harmony _harmony;
        private string _translations;

        private void Awake()
        {
            MainConfig.InitConfigs(Config);
            // When the setting turns the mod off, the component is disabled before any bundle,
            // text, patch or event is set up, which leaves _harmony null.
            if (!MainConfig.modEnabled.Value)
            {
                enabled = false;
                return;
            }

            string folder = Path.GetDirectoryName(Info.Location);
            ydd = AssetBundle.LoadFromFile(Path.Combine(folder, "ydd"));

            // The English texts the files lack are written out for translators, then added in memory.
            _translations = Path.Combine(folder, "Translations");
            try
            {
                LoadTranslations();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[YabbaDabbaDoo] Could not read the translation files: " + ex.Message);
            }
            var missing = LocalisedText.MissingEnglish();
            if (missing.Count > 0)
            {
                LocalisedText.WriteMissingEnglish(_translations, missing);
            }
            LocalisedText.AddMissingLocalisations();
            // Each change under the folder reruns the same folder scan through LoadTranslations.
            FileWatcher.WatchTranslationChanges(_translations, () => LocalisedText.Reload(LoadTranslations));

            _harmony = new Harmony(PluginGUID);
            _harmony.PatchAll(typeof(YabbaDabbaDooMod).Assembly);

            if (ydd == null)
            {
                Logger.LogError("[YabbaDabbaDoo] The asset bundle ydd is missing: no vehicles.");
            }
            else
            {
                PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
            }
            // Any setting change, whether local or received by synchronisation, re-applies the
            // car's cost, not only changes to the cost settings.
            Config.SettingChanged += (sender, args) => CarPrefab.ApplyCost();
            SynchronizationManager.Instance.OnConfigurationSynchronized += (sender, args) => CarPrefab.ApplyCost();
        }

        // Easy Relocate is looked for once every plug-in has woken.
        private void Start()
        {
            EasyRelocateCompat.Apply(_harmony);
        }

        private void LoadTranslations()
        {
            if (!Directory.Exists(_translations))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(_translations, "*.json", SearchOption.AllDirectories))
            {
                // The language is the name of the folder holding the file. So
                // Translations/German/a.json loads as "German", and a file lying directly in
                // Translations loads as "Translations".
                string language = Path.GetFileName(Path.GetDirectoryName(file));
                LocalisedText.Localization.AddJsonFile(language, File.ReadAllText(file));
            }
        }

        private static void AddPieces()
        {
            CarPrefab.Register();
            CarPrefab.RegisterSingle();
            BikePrefab.Register();
        }

        private void Update()
        {
            CarMover.Tick();
            ControlsHint.Tick();
            SpeedometerHud.Tick();
        }

        private void OnGUI()
        {
            SpeedometerHud.Draw();
        }

        private void OnDestroy()
        {
            // Only the patches under this plug-in's id are removed. The null check covers an Awake
            // that returned early.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;
            SpeedometerHud.Release();
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
