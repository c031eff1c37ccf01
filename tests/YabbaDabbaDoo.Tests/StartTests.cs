/*
 * Tests plugin start-up and the hammer pieces. Host.Start loads the plugin with optional config
 * text or a bundle edit. The config file, the hammer's piece table, localization and Harmony
 * patches are then checked. Piece cost and crafting station come from settings, and changing those
 * settings updates the piece already registered; ParseCost and StationName are also called
 * directly.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;
using YabbaDabbaDoo.Vehicles;

namespace YabbaDabbaDoo.Tests
{
    // Job 1 (start) and job 2 (the hammer pieces).
    public class StartTests
    {
        /// <summary>
        /// Single throws unless exactly one piece in the table has that name.
        /// </summary>
        private static Piece PieceOf(string prefab) =>
            World.PieceTable("_HammerPieceTable").m_pieces.Single(p => p.name == prefab).GetComponent<Piece>();

        /// <summary>
        /// Cost as "Item:amount" pairs, in recipe order.
        /// </summary>
        private static string Cost(Piece piece) =>
            string.Join(", ", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

        [Fact]
        public void LoadedByTheLoader_BindsItsSettingsAndRegistersThePieces()
        {
            Host.Start();

            string config = File.ReadAllText(Host.ConfigPath);
            Assert.Contains("[Two Seat Car]", config);
            Assert.Contains("Enable Plugin = true", config);
            // Exactly three pieces, in this order.
            Assert.Equal(new[] { CarPrefab.PrefabName, CarPrefab.SinglePrefabName, BikePrefab.PrefabName },
                World.PieceTable("_HammerPieceTable").m_pieces.Select(p => p.name));
            Assert.Equal("YabbaDoo Car", Localization.instance.Localize("$piece_mm_flintstone_car"));
            Assert.True(Harmony.HasAnyPatches(YabbaDabbaDooMod.PluginGUID));
        }

        [Fact]
        public void EnablePluginOff_DoesNothingMore()
        {
            Host.Start("[General Settings]\nEnable Plugin = false\n");

            Assert.Empty(World.PieceTable("_HammerPieceTable").m_pieces);
            Assert.False(Harmony.HasAnyPatches(YabbaDabbaDooMod.PluginGUID));
            Assert.False(Directory.Exists(Path.Combine(Host.PluginFolder, "Translations")));
        }

        [Theory]
        [InlineData("mm_flintstone_bike", "[Warning] [YabbaDabbaDoo] mm_flintstone_bike is not in the asset bundle: no bike.")]
        [InlineData("mm_flintstone_car", "[Error] [YabbaDabbaDoo] mm_flintstone_car is not in the asset bundle.")]
        public void APrefabMissingFromTheBundle_IsLoggedAndTheOthersRegister(string missing, string logged)
        {
            // The regex removes the prefab line and its following add, box and empty lines from
            // the bundle's text. A missing bike is a warning and a missing car is an error; the
            // other two pieces still register.
            Host.Start(bundle: text => Regex.Replace(text, "prefab " + missing + "\n(?:(?:add|box|empty) .*\n)*", ""));

            Assert.True(Host.Logged(logged));
            Assert.Equal(2, World.PieceTable("_HammerPieceTable").m_pieces.Count);
        }

        [Fact]
        public void ThePieces_CarryTheirSettings_AndPlacingOneSpawnsAWorkingVehicle()
        {
            Host.Start();

            Piece car = PieceOf(CarPrefab.PrefabName);
            Assert.Equal("YabbaDoo Car", Localization.instance.Localize(car.m_name));
            Assert.Equal("A stone-age car with stone rollers. Feet not included.", Localization.instance.Localize(car.m_description));
            Assert.Equal("Wood:20, Stone:20, LeatherScraps:6, Iron:4", Cost(car));
            Assert.Equal("forge", car.m_craftingStation.name);
            // true includes inactive children when looking for the chest.
            Container chest = car.GetComponentInChildren<Container>(true);
            Assert.Equal("sfx_chest_open", chest.m_openEffects.m_effectPrefabs.Single().m_prefab.name);
            Piece bike = PieceOf(BikePrefab.PrefabName);
            Assert.Equal("piece_stonecutter", bike.m_craftingStation.name);
            Assert.Equal("sfx_build_hammer_wood", bike.m_placeEffect.m_effectPrefabs.Single().m_prefab.name);

            FlintstoneCar placed = Host.Build();
            Assert.True(placed.enabled);
            Assert.Equal(2, placed.m_seats.Length);
            Assert.NotNull(placed.m_frontAxle);
            Assert.NotNull(placed.m_backAxle);
            Assert.NotNull(placed.m_headSwitch);
            Assert.NotEmpty(placed.m_tailLights);
        }

        [Fact]
        public void AChangedCostOrStation_ReachesThePieceAlreadyInTheGame()
        {
            // "nonsense" cannot be read, so the default recipe is used, while the station is taken
            // as given.
            Host.Start("[Two Seat Car]\nCost = nonsense\nCrafting Station = piece_stonecutter\n");
            Piece car = PieceOf(CarPrefab.PrefabName);
            Assert.Equal("Wood:20, Stone:20, LeatherScraps:6, Iron:4", Cost(car));
            Assert.Equal("piece_stonecutter", car.m_craftingStation.name);

            // Changed mid-game, the settings reach the existing piece. "Stone:x" is dropped and
            // logged, and "Workbench" becomes piece_workbench.
            MainConfig.Car.Cost.Value = "Wood:5, Stone:x";
            MainConfig.Car.Station.Value = "Workbench";
            Assert.Equal("Wood:5", Cost(car));
            Assert.Equal("piece_workbench", car.m_craftingStation.name);
            Assert.True(Host.Logged("Could not read the cost entry \"Stone:x\""));

            // "None" and an unknown name both clear the station; only the unknown name is logged.
            MainConfig.Car.Station.Value = "None";
            Assert.Null(car.m_craftingStation);
            MainConfig.Car.Station.Value = "Nowhere";
            Assert.Null(car.m_craftingStation);
            Assert.True(Host.Logged("Unknown crafting station for the car: Nowhere (it keeps none)."));
        }

        [Theory]
        [InlineData("Wood:20, Stone:x, Iron:0, :3, Tin:1:2", "Wood:1", "Wood:20")]
        [InlineData("nonsense", "Wood:1", "Wood:1")]
        [InlineData("", "Wood:1", "Wood:1")]
        [InlineData("bad", "also bad", "")]
        public void ParseCost_LeavesOutBadEntries_AndFallsBackWhenNothingIsReadable(string text, string fallback, string expected)
        {
            // First row: "Stone:x" has no number, "Iron:0" has a zero amount, ":3" has no item and
            // "Tin:1:2" has an extra part, so only Wood:20 is left. When nothing is readable the
            // fallback is parsed instead, and an unreadable fallback gives an empty recipe.
            var recipe = MainConfig.ParseCost(text, fallback);

            Assert.Equal(expected, string.Join(", ", recipe.Select(r => r.Item + ":" + r.Amount)));
            // Every entry is recoverable. This holds trivially when the recipe is empty.
            Assert.All(recipe, r => Assert.True(r.Recover));
        }

        [Theory]
        [InlineData("Workbench", "piece_workbench")]
        [InlineData("PIECE_STONECUTTER", "piece_stonecutter")]
        [InlineData("None", "")]
        [InlineData("my_station", "my_station")]
        public void StationName_TakesAStationNameAPrefabNameOrNone(string setting, string expected)
        {
            // Station names match regardless of case, "None" gives an empty string, and an unknown
            // name passes through unchanged.
            Assert.Equal(expected, CarPrefab.StationName(setting));
        }
    }
}
