/*
 * Binds every setting of the mod to a BepInEx config file through Jotunn's BindConfigInOrder,
 * keeping per-player settings (sound, speedometer, keys, on-screen controls) apart from the
 * gameplay settings whose descriptions say they are synced from the server. The two-seat car's
 * entries also sit in static fields, and they are gathered with the bike's and one-seat car's
 * entries into three VehicleSettings objects that the rest of the mod reads. After binding, values
 * left in the file under renamed sections are found through reflection and written into the
 * matching new entries that still hold their defaults. Small helpers read keyboard shortcuts with
 * their modifiers and turn cost text into recipe requirements. InitConfigs must run before Car,
 * Single or Bike are read, since those fields stay null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Extensions;
using UnityEngine;
using YabbaDabbaDoo.Vehicles;

namespace YabbaDabbaDoo
{
    internal class MainConfig
    {
        /// <summary>
        /// Each text serves twice: as the default of its vehicle's Cost entry and as the
        /// DefaultCost stored in its VehicleSettings. These texts must parse cleanly through
        /// ParseCost. When it is given one of them as its fallback and that fallback yields
        /// nothing, it returns an empty recipe and does not try again.
        /// </summary>
        internal const string DefaultCost = "Wood:20, Stone:20, LeatherScraps:6, Iron:4";
        internal const string DefaultBikeCost = "Wood:8, Stone:10, Iron:2";
        internal const string DefaultSingleCost = "Wood:14, Stone:14, LeatherScraps:4, Iron:3";

        // Settings that do not affect how the game plays.
        public static ConfigEntry<bool> modEnabled;
        public static ConfigEntry<bool> showControls;
        public static ConfigEntry<float> controlsTime;
        public static ConfigEntry<float> engineVolume;
        public static ConfigEntry<KeyboardShortcut> hornKey;
        public static ConfigEntry<float> hornVolume;
        public static ConfigEntry<float> reverseBeepVolume;
        public static ConfigEntry<bool> speedometer;
        public static ConfigEntry<bool> speedometerKmh;
        public static ConfigEntry<float> speedometerScale;
        public static ConfigEntry<float> speedometerOffset;

        // Settings that affect how the game plays (synced from the server).
        public static ConfigEntry<float> cruiseSpeed;
        public static ConfigEntry<float> runSpeed;
        public static ConfigEntry<float> reverseSpeed;
        public static ConfigEntry<float> acceleration;
        public static ConfigEntry<float> hillPower;
        public static ConfigEntry<float> coasting;
        public static ConfigEntry<float> turnRate;
        public static ConfigEntry<float> turnInPlace;
        public static ConfigEntry<float> grip;
        public static ConfigEntry<float> slideGrip;
        public static ConfigEntry<string> buildCost;
        public static ConfigEntry<string> craftingStation;
        public static ConfigEntry<bool> smashEnabled;
        public static ConfigEntry<float> smashSpeed;
        public static ConfigEntry<bool> smashCreatures;
        public static ConfigEntry<bool> driveOnWater;
        public static ConfigEntry<bool> allowMoving;
        public static ConfigEntry<KeyboardShortcut> moveKey;

        // The shared settings of each kind of vehicle (filled by InitConfigs).
        internal static VehicleSettings Car;
        internal static VehicleSettings Single;
        internal static VehicleSettings Bike;

        // (current section name -> the section names its settings were saved under before).
        private static readonly Dictionary<string, string[]> OldSections = new Dictionary<string, string[]>
        {
            { "Two Seat Car", new[] { "Driving", "Building" } },
        };

        /// <summary>
        /// Binds in a fixed order: local settings first, then the bike's, the two-seat car's and
        /// the one-seat car's sections. The carry-over from old section names runs last. It must
        /// come after every bind, because it matches leftover file lines against config.Values, and
        /// an entry not yet bound could not receive its old value.
        /// </summary>
        public static void InitConfigs(ConfigFile config)
        {
            // Settings that do not affect how the game plays: read only in this
            // player's game, set from their config file, never synced.
            modEnabled = config.BindConfigInOrder("General Settings", "Enable Plugin", true, "Enable the YabbaDabbaDoo plugin.\n(Restart required. It is read before connecting to a server, so it is a local setting).\n", false);
            engineVolume = config.BindConfigInOrder("General Settings", "Engine Volume", 1f, "How loud the vehicles engine is, from 0 (silent) to 2 (twice as loud). The game's own volume settings apply on top.",
                false, true, true, new AcceptableValueRange<float>(0f, 2f));
            hornKey = config.BindConfigInOrder("General Settings", "Horn Key", new KeyboardShortcut(KeyCode.H), "Hold this key while driving to sound the horn. Everyone nearby hears it.", false);
            hornVolume = config.BindConfigInOrder("General Settings", "Horn Volume", 0.5f, "How loud the vehicles horn is, from 0 (silent) to 2 (twice as loud). The game's own volume settings apply on top.",
                false, true, true, new AcceptableValueRange<float>(0f, 2f));
            reverseBeepVolume = config.BindConfigInOrder("General Settings", "Reversing Beep Volume", 0.5f, "How loud the beep is while the vehicle backs up, from 0 (off) to 2 (twice as loud). The game's own volume settings apply on top.",
                false, true, true, new AcceptableValueRange<float>(0f, 2f));
            speedometer = config.BindConfigInOrder("Speedometer", "Show Speedometer", true, "Show a speedometer at the bottom of the screen while you use the vehicles.", false);
            speedometerKmh = config.BindConfigInOrder("Speedometer", "Kilometres Per Hour", false, "On: the speedometer reads in km/h. Off: in miles per hour.", false);
            speedometerScale = config.BindConfigInOrder("Speedometer", "Size", 1f, "How big the speedometer is. It is sized from the height of your screen, so this is only needed if the default is not to your taste.",
                false, true, true, new AcceptableValueRange<float>(0.4f, 2.5f));
            speedometerOffset = config.BindConfigInOrder("Speedometer", "Height", 0f, "Moves the speedometer up the screen, in pixels (raise it if another mod has put something at the bottom of the screen).",
                false, true, true, new AcceptableValueRange<float>(-200f, 600f));
            // Only the key is per player. Whether a vehicle may be picked up at all is each
            // vehicle's synced Allow Moving entry, so a player can rebind this key but cannot turn
            // moving back on when the server has it off.
            moveKey = config.BindConfigInOrder("General Settings", "Move Key", new KeyboardShortcut(KeyCode.U), "Look at the vehicle (with no one using it) and press this key to pick it up and put it down somewhere else: aim where it should go, scroll to turn it, attack to put it down, block or this key again to leave it where it was.", false);
            showControls = config.BindConfigInOrder("General Settings", "Show Controls", true, "Show the driving controls each time you take the driver's seat.", false);
            controlsTime = config.BindConfigInOrder("General Settings", "Controls Time", 12f, "How many seconds the driving controls stay on screen (the last two fading out). They go sooner if you get out or another message takes their place.",
                false, true, true, new AcceptableValueRange<float>(4f, 60f));
            // The bike starts with only its label and default cost. Each entry below is then
            // assigned to it one by one, under the "Bike" section.
            Bike = new VehicleSettings { What = "bike", DefaultCost = DefaultBikeCost };

            // Cruise Speed (2–25) and Full Speed (2–30) are range-checked on their own, so a file
            // can hold a Full Speed below the Cruise Speed. For example, 20 and 10 are both
            // accepted.
            Bike.CruiseSpeed = config.BindConfigInOrder("Bike", "Cruise Speed", 7f, "How fast the bike goes holding W, in metres per second (a running player does about 7). Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(2f, 25f));

            Bike.RunSpeed = config.BindConfigInOrder("Bike", "Full Speed", 11f, "How fast the bike goes holding Shift+W, in metres per second. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(2f, 30f));
            Bike.ReverseSpeed = config.BindConfigInOrder("Bike", "Reverse Speed", 3f, "How fast the bike backs up holding S once stopped, in metres per second. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(1f, 10f));
            Bike.Acceleration = config.BindConfigInOrder("Bike", "Acceleration", 5f, "How quickly the bike picks up speed, in metres per second each second. Braking is twice as strong. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(1f, 20f));

            // How the bike feels on the ground.
            Bike.HillPower = config.BindConfigInOrder("Bike", "Hill Power", 1f, "Extra pull on hills. 0: the slope slows it as plain physics would (it struggles up steep hills). 1: it climbs (and brakes going down) much as it rides on the flat. Above 1: it even speeds up going uphill. Slopes steeper than 45 degrees get less of it, and none past 67. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(0f, 2f));
            Bike.Coasting = config.BindConfigInOrder("Bike", "Coasting", 3f, "How quickly the bike slows down with nothing held, in metres per second each second. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(0.5f, 10f));
            Bike.TurnRate = config.BindConfigInOrder("Bike", "Turn Rate", 70f, "The fastest the bike can turn while moving, in degrees per second. At speed it turns on a wider circle. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(10f, 180f));
            Bike.TurnInPlace = config.BindConfigInOrder("Bike", "Turn On The Spot", 35f, "How fast the bike can turn while standing still, in degrees per second (0: only while moving). Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(0f, 120f));
            Bike.Grip = config.BindConfigInOrder("Bike", "Grip", 6f, "How much the bike holds its line in a turn instead of sliding sideways (higher grips more). Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(0.5f, 10f));

            // What the bike does to things and people.
            Bike.SmashCreatures = config.BindConfigInOrder("Bike", "Run Over Creatures", false, "On: creatures smaller than the bike (shorter and narrower than it) in its path are killed when it hits them at 3 metres per second or faster. Players, tamed animals, bosses and anything as big as the bike are never hurt. Synced from the server.", synced: true);
            // Stored per vehicle, so the server can allow moving bikes while forbidding it for
            // cars.
            Bike.AllowMoving = config.BindConfigInOrder("Bike", "Allow Moving", true, "On: players can pick the bike up with the move key and put it down somewhere else nearby (not inside a ward they have no access to). Synced from the server.", synced: true);

            // The bike's own recipe and how it is built (Bike and Car are different
            // pieces, so one setting cannot cover both).
            Bike.Cost = config.BindConfigInOrder("Bike", "Cost", DefaultBikeCost, "What the bike costs to build with the hammer, as Item:Amount pairs separated by commas (item prefab names, e.g. Wood, Stone, Iron). Bikes already built keep what they cost. Synced from the server.", synced: true);
            // Free text with no list check here. Any station prefab name, or "None", is stored
            // exactly as typed, and it is only interpreted by the code that builds the piece.
            Bike.Station = config.BindConfigInOrder("Bike", "Crafting Station", "Stonecutter", "The crafting station the bike must be built near: Workbench, Forge, Stonecutter, ArtisanTable, BlackForge, GaldrTable, Cauldron, MeadKetill or FoodPreparationTable, a modded station's prefab name, or None to build it anywhere. Synced from the server.", synced: true);

            // Which horn sound the bike uses (Built-in keeps the stock horn).
            Bike.HornSound = config.BindConfigInOrder(
                "Bike",
                "Horn Sound",
                "Built-in",
                "The bike's horn: Built-in (the horn it has always had), or Horn 1 to Horn 6 (the mod's recorded horns). Everyone hears the one the server has. Synced from the server.",
                true, true, true, new AcceptableValueList<string>(CarSound.HornChoices));

            // How the bike is fuelled (its own item and tank, as above).
            Bike.FuelItem = config.BindConfigInOrder("Bike", "Fuel Item", "Resin", "What the bike runs on: an item's prefab name (e.g. Resin, Coal, SurtlingCore, BlackCore), or None to drive it without fuel. Add it with Shift+E on the bike, or by using the item on it from the hotbar. Out of fuel, it only rolls and brakes. Synced from the server.", synced: true);
            // The range starts at 1, so a tank can never be set to hold nothing. Driving with no
            // fuel at all is done by setting Fuel Item to None instead.
            Bike.FuelCapacity = config.BindConfigInOrder("Bike", "Fuel Capacity", 20, "How many of its fuel item the bike holds when full. Synced from the server.",
                true, true, true, new AcceptableValueRange<int>(1, 200));
            // A full bike tank on defaults covers 20 fuel × 200 m = 4000 m of driving. The same
            // sum gives 5 × 1500 = 7500 m for the two-seat car and 10 × 500 = 5000 m for the
            // one-seat car.
            Bike.FuelDistance = config.BindConfigInOrder("Bike", "Distance Per Fuel", 200f, "How far the bike goes on one of its fuel item, in metres, while you drive it (coasting and standing still use none). Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(10f, 10000f));

            // What the car can do.
            cruiseSpeed = config.BindConfigInOrder("Two Seat Car", "Cruise Speed", 8f, "How fast the car goes holding W, in metres per second (a running player does about 7). Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(2f, 25f));

            // These two-seat car entries are kept in the public static fields as well as in Car.
            // Code can therefore reach them either way, and both ways lead to the same entry.
            runSpeed = config.BindConfigInOrder("Two Seat Car", "Full Speed", 13f, "How fast the car goes holding Shift+W, in metres per second. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(2f, 30f));
            reverseSpeed = config.BindConfigInOrder("Two Seat Car", "Reverse Speed", 4f, "How fast the car backs up holding S once stopped, in metres per second. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(1f, 10f));
            acceleration = config.BindConfigInOrder("Two Seat Car", "Acceleration", 5f, "How quickly the car picks up speed, in metres per second each second. Braking is twice as strong. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(1f, 20f));

            // How the car feels on the ground.
            hillPower = config.BindConfigInOrder("Two Seat Car", "Hill Power", 1f, "Extra pull on hills. 0: the slope slows it as plain physics would (it struggles up steep hills). 1: it climbs (and brakes going down) much as it drives on the flat. Above 1: it even speeds up going uphill. Slopes steeper than 45 degrees get less of it, and none past 67. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(0f, 2f));
            coasting = config.BindConfigInOrder("Two Seat Car", "Coasting", 3f, "How quickly the car slows down with nothing held, in metres per second each second. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(0.5f, 10f));
            turnRate = config.BindConfigInOrder("Two Seat Car", "Turn Rate", 70f, "The fastest the car can turn while moving, in degrees per second. At speed it turns on a wider circle. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(10f, 180f));
            turnInPlace = config.BindConfigInOrder("Two Seat Car", "Turn On The Spot", 35f, "How fast the car can turn while standing still, in degrees per second (0: only while moving). Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(0f, 120f));
            grip = config.BindConfigInOrder("Two Seat Car", "Grip", 6f, "How much the car holds its line in a turn instead of sliding sideways (higher grips more). Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(0.5f, 10f));
            // Its range (0.1–10) is separate from Grip's (0.5–10). Handbrake Grip may therefore be
            // set above Grip, for example 8 against 6.
            slideGrip = config.BindConfigInOrder("Two Seat Car", "Handbrake Grip", 1f, "How much the car still holds its line while it slides on the handbrake (Jump, Space by default) at speed. Lower slides further; as high as Grip and it hardly slides at all. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(0.1f, 10f));
            // Only the two-seat car's VehicleSettings is given a DriveOnWater entry. Nothing here
            // binds one for the bike or the one-seat car.
            driveOnWater = config.BindConfigInOrder("Two Seat Car", "Drive On Water", true, "On: the car floats and can be driven on water (a little slower, and it drifts a little in turns). Off: in deep water it floats but stalls. (The one-seat car and the bike never drive on water.) Synced from the server.", synced: true);

            // What the car does to the world.
            smashEnabled = config.BindConfigInOrder("Two Seat Car", "Smash Trees And Stone", true, "On: the car smashes standing trees, logs, stumps, rocks and bushes in its path (they drop wood and stone as if chopped or mined). Synced from the server.", synced: true);
            // Smash Speed belongs to the two-seat car alone. The bike's and one-seat car's Run
            // Over Creatures descriptions quote a fixed 3 metres per second, since neither has a
            // speed entry of its own.
            smashSpeed = config.BindConfigInOrder("Two Seat Car", "Smash Speed", 3f, "How fast the car must be going to smash through, in metres per second. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(0.5f, 20f));
            smashCreatures = config.BindConfigInOrder("Two Seat Car", "Run Over Creatures", false, "On: creatures smaller than the car (shorter and narrower than it) in its path are killed when it hits them at the smash speed or faster. Players, tamed animals, bosses and anything as big as the car are never hurt. Synced from the server.", synced: true);
            allowMoving = config.BindConfigInOrder("Two Seat Car", "Allow Moving", true, "On: players can pick the car up with the move key and put it down somewhere else nearby (not inside a ward they have no access to). Synced from the server.", synced: true);

            // What the car needs to be built with the hammer.
            buildCost = config.BindConfigInOrder("Two Seat Car", "Cost", DefaultCost, "What the car costs to build with the hammer, as Item:Amount pairs separated by commas (item prefab names, e.g. Wood, Stone, FineWood). Cars already built keep what they cost. Synced from the server.", synced: true);
            craftingStation = config.BindConfigInOrder("Two Seat Car", "Crafting Station", "Forge", "The crafting station the car must be built near: Workbench, Forge, Stonecutter, ArtisanTable, BlackForge, GaldrTable, Cauldron, MeadKetill or FoodPreparationTable, a modded station's prefab name, or None to build it anywhere. Synced from the server.", synced: true);
            // Built only after the static entries above are bound, so every member copied here is
            // already a live entry. HornSound and the fuel entries have no static field and are
            // attached to Car after the initializer.
            Car = new VehicleSettings
            {
                What = "car",
                DefaultCost = DefaultCost,
                CruiseSpeed = cruiseSpeed,
                RunSpeed = runSpeed,
                ReverseSpeed = reverseSpeed,
                Acceleration = acceleration,
                HillPower = hillPower,
                Coasting = coasting,
                TurnRate = turnRate,
                TurnInPlace = turnInPlace,
                Grip = grip,
                SlideGrip = slideGrip,
                Smash = smashEnabled,
                SmashSpeed = smashSpeed,
                SmashCreatures = smashCreatures,
                AllowMoving = allowMoving,
                DriveOnWater = driveOnWater,
                Cost = buildCost,
                Station = craftingStation
            };

            // Which horn sound the car uses (Built-in keeps the stock horn).
            Car.HornSound = config.BindConfigInOrder(
                "Two Seat Car",
                "Horn Sound",
                "Built-in",
                "The car's horn: Built-in (the horn it has always had), or Horn 1 to Horn 6 (the mod's recorded horns). Everyone hears the one the server has. Synced from the server.",
                true, true, true, new AcceptableValueList<string>(CarSound.HornChoices));

            // How the car is fuelled (its own item and tank, as above).
            Car.FuelItem = config.BindConfigInOrder("Two Seat Car", "Fuel Item", "BlackCore", "What the car runs on: an item's prefab name (e.g. Resin, Coal, SurtlingCore, BlackCore), or None to drive it without fuel. Add it with Shift+E on the car, or by using the item on it from the hotbar. Out of fuel, it only rolls and brakes. Synced from the server.", synced: true);
            // The two-seat car's fuel entries are stored only in Car, not in static fields.
            Car.FuelCapacity = config.BindConfigInOrder("Two Seat Car", "Fuel Capacity", 5, "How many of its fuel item the car holds when full. Synced from the server.",
                true, true, true, new AcceptableValueRange<int>(1, 200));
            Car.FuelDistance = config.BindConfigInOrder("Two Seat Car", "Distance Per Fuel", 1500f, "How far the car goes on one of its fuel item, in metres, while you drive it (coasting and standing still use none). Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(10f, 10000f));
            // Refuel From Chest is bound only for the two-seat and one-seat cars. The bike gets no
            // such entry here.
            Car.RefuelFromChest = config.BindConfigInOrder("Two Seat Car", "Refuel From Chest", true, "On: the car tops its tank up by itself from its fuel item kept in its own chest (never while someone has the chest open). Off: only what you add by hand goes in. Synced from the server.", synced: true);

            // The one-seat car's settings, its own sections.
            Single = new VehicleSettings { What = "one-seat car", DefaultCost = DefaultSingleCost };
            // The one-seat car repeats the two-seat car's ranges and defaults under its own
            // "Single Seat Car" section. A change to one car's entry therefore never reaches the
            // other.
            Single.CruiseSpeed = config.BindConfigInOrder("Single Seat Car", "Cruise Speed", 8f, "How fast the one-seat car goes holding W, in metres per second (a running player does about 7). Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(2f, 25f));
            Single.RunSpeed = config.BindConfigInOrder("Single Seat Car", "Full Speed", 13f, "How fast the one-seat car goes holding Shift+W, in metres per second. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(2f, 30f));
            Single.ReverseSpeed = config.BindConfigInOrder("Single Seat Car", "Reverse Speed", 4f, "How fast the one-seat car backs up holding S once stopped, in metres per second. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(1f, 10f));
            Single.Acceleration = config.BindConfigInOrder("Single Seat Car", "Acceleration", 5f, "How quickly the one-seat car picks up speed, in metres per second each second. Braking is twice as strong. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(1f, 20f));
            Single.HillPower = config.BindConfigInOrder("Single Seat Car", "Hill Power", 1f, "Extra pull on hills. 0: the slope slows it as plain physics would (it struggles up steep hills). 1: it climbs (and brakes going down) much as it drives on the flat. Above 1: it even speeds up going uphill. Slopes steeper than 45 degrees get less of it, and none past 67. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(0f, 2f));
            Single.Coasting = config.BindConfigInOrder("Single Seat Car", "Coasting", 3f, "How quickly the one-seat car slows down with nothing held, in metres per second each second. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(0.5f, 10f));
            Single.TurnRate = config.BindConfigInOrder("Single Seat Car", "Turn Rate", 70f, "The fastest the one-seat car can turn while moving, in degrees per second. At speed it turns on a wider circle. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(10f, 180f));
            Single.TurnInPlace = config.BindConfigInOrder("Single Seat Car", "Turn On The Spot", 35f, "How fast the one-seat car can turn while standing still, in degrees per second (0: only while moving). Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(0f, 120f));
            Single.Grip = config.BindConfigInOrder("Single Seat Car", "Grip", 6f, "How much the one-seat car holds its line in a turn instead of sliding sideways (higher grips more). Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(0.5f, 10f));
            Single.SlideGrip = config.BindConfigInOrder("Single Seat Car", "Handbrake Grip", 1f, "How much the one-seat car still holds its line while it slides on the handbrake (Jump, Space by default) at speed. Lower slides further; as high as Grip and it hardly slides at all. Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(0.1f, 10f));
            Single.SmashCreatures = config.BindConfigInOrder("Single Seat Car", "Run Over Creatures", false, "On: creatures smaller than the one-seat car (shorter and narrower than it) in its path are killed when it hits them at 3 metres per second or faster. Players, tamed animals, bosses and anything as big as the car are never hurt. Synced from the server.", synced: true);
            Single.AllowMoving = config.BindConfigInOrder("Single Seat Car", "Allow Moving", true, "On: players can pick the one-seat car up with the move key and put it down somewhere else nearby (not inside a ward they have no access to). Synced from the server.", synced: true);
            Single.Cost = config.BindConfigInOrder("Single Seat Car", "Cost", DefaultSingleCost, "What the one-seat car costs to build with the hammer, as Item:Amount pairs separated by commas (item prefab names, e.g. Wood, Stone, FineWood). Cars already built keep what they cost. Synced from the server.", synced: true);
            Single.Station = config.BindConfigInOrder("Single Seat Car", "Crafting Station", "Forge", "The crafting station the one-seat car must be built near: Workbench, Forge, Stonecutter, ArtisanTable, BlackForge, GaldrTable, Cauldron, MeadKetill or FoodPreparationTable, a modded station's prefab name, or None to build it anywhere. Synced from the server.", synced: true);
            Single.HornSound = config.BindConfigInOrder(
                "Single Seat Car",
                "Horn Sound",
                "Built-in",
                "The one-seat car's horn: Built-in (the horn it has always had), or Horn 1 to Horn 6 (the mod's recorded horns). Everyone hears the one the server has. Synced from the server.",
                true, true, true, new AcceptableValueList<string>(CarSound.HornChoices));
            Single.FuelItem = config.BindConfigInOrder("Single Seat Car", "Fuel Item", "SurtlingCore", "What the one-seat car runs on: an item's prefab name (e.g. Resin, Coal, SurtlingCore, BlackCore), or None to drive it without fuel. Add it with Shift+E on the one-seat car, or by using the item on it from the hotbar. Out of fuel, it only rolls and brakes. Synced from the server.", synced: true);
            Single.FuelCapacity = config.BindConfigInOrder("Single Seat Car", "Fuel Capacity", 10, "How many of its fuel item the one-seat car holds when full. Synced from the server.",
                true, true, true, new AcceptableValueRange<int>(1, 200));
            Single.FuelDistance = config.BindConfigInOrder("Single Seat Car", "Distance Per Fuel", 500f, "How far the one-seat car goes on one of its fuel item, in metres, while you drive it (coasting and standing still use none). Synced from the server.",
                true, true, true, new AcceptableValueRange<float>(10f, 10000f));
            Single.RefuelFromChest = config.BindConfigInOrder("Single Seat Car", "Refuel From Chest", true, "On: the one-seat car tops its tank up by itself from its fuel item kept in its own chest (never while someone has the chest open). Off: only what you add by hand goes in. Synced from the server.", synced: true);

            // Must stay the last step: it needs every current entry bound so it can find where
            // each old value belongs.
            CarryOverOldSections(config);
        }

        // Settings saved under a section that has since been renamed are carried
        // over to the setting of the same key in its new section, as long as that
        // setting still holds its default. Numbered old sections are handled first,
        // highest number first. The carried entries are dropped from the orphaned
        // entries and the file is saved without them.
        private static void CarryOverOldSections(ConfigFile config)
        {
            // This is BepInEx's map of lines found in the file that no bound entry claimed, keyed
            // by section and key and holding the raw saved text.
            Dictionary<ConfigDefinition, string> orphans;
            try
            {
                // OrphanedEntries is reached through reflection, looking at both public and
                // non-public instance members. A missing property leaves null through the ?.
                // operator, a value of another type leaves null through the as cast, and both
                // cases end at the check below. Any exception from the lookup is logged, and the
                // carry-over is skipped.
                orphans = typeof(ConfigFile)
                    .GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                    .GetValue(config) as Dictionary<ConfigDefinition, string>;
            }
            catch (Exception error)
            {
                Jotunn.Logger.LogWarning($"[YabbaDabbaDoo] Could not look for settings under old section names: {error.Message}");
                return;
            }
            // With no leftover lines there is nothing to carry over, and the file is neither
            // touched nor saved.
            if (orphans == null || orphans.Count == 0)
            {
                return;
            }
            // changed counts values actually written into new entries. left counts leftover lines
            // that matched a current entry, including those skipped because that entry already
            // took a value or was no longer at its default. Only left decides whether the file is
            // saved.
            int changed = 0;
            int left = 0;
            // Ensures each current entry takes at most one old value, namely the first in the
            // loop's order.
            var applied = new HashSet<ConfigEntryBase>();
            // Saving on every set is turned off so that each written value does not rewrite the
            // file. The finally block restores the caller's setting even if the loop throws, and
            // one Save follows afterwards.
            bool save = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                // Ordered by leading number, highest first, so "2 - Driving" (2) comes before "1 -
                // Driving" (1), which comes before a plain "Driving" (-1). The ToList snapshot is
                // needed because orphans.Remove inside the loop would otherwise break the
                // enumeration of the dictionary's keys.
                foreach (ConfigDefinition old in orphans.Keys.OrderByDescending(d => SectionNumber(d.Section)).ToList())
                {
                    // Strips the numbering, so "2 - Driving" becomes "Driving".
                    string oldName = SectionName(old.Section);
                    // Matches a bound entry with the same key but different section text, in one
                    // of two ways. Either its section is the old name with the number stripped: "1
                    // - Bike"/"Cost" goes to "Bike"/"Cost". Or OldSections lists the old name
                    // under its section: "Driving"/"Cruise Speed" goes to "Two Seat Car"/"Cruise
                    // Speed" and not to the bike's or one-seat car's Cruise Speed. FirstOrDefault
                    // takes the first such entry in config.Values order.
                    ConfigEntryBase current = config.Values.FirstOrDefault(e =>
                        e.Definition.Key == old.Key
                        && e.Definition.Section != old.Section
                        && (SectionName(e.Definition.Section) == oldName
                            || (OldSections.TryGetValue(SectionName(e.Definition.Section), out string[] chain)
                                && chain.Contains(oldName))));
                    // Lines that match nothing stay orphaned and are left in the file as they
                    // were.
                    if (current != null)
                    {
                        // The saved text may no longer fit the setting (e.g. a
                        // changed type or range), so reading it can fail; then the
                        // current value stands.
                        if (applied.Add(current) && Equals(current.BoxedValue, current.DefaultValue))
                        {
                            try
                            {
                                // Parses the saved text with the entry's own type converter. A
                                // failure here is caught below, leaving the entry's current value
                                // in place.
                                current.SetSerializedValue(orphans[old]);
                                changed++;
                            }
                            catch (Exception error)
                            {
                                Jotunn.Logger.LogWarning($"[YabbaDabbaDoo] Could not carry over {old.Section} / {old.Key}: {error.Message}");
                            }
                        }
                        // Removed even when the value was skipped. A lower-numbered duplicate of
                        // an entry that already took a value is therefore dropped from the file
                        // too, instead of lingering.
                        orphans.Remove(old);
                        left++;
                    }
                }
            }
            finally
            {
                // Restores the caller's save-on-set choice before the explicit Save below.
                config.SaveOnConfigSet = save;
            }
            // The file is written only when at least one leftover line matched. changed can still
            // be 0 here, when every matching entry had already been changed from its default, and
            // the message then reports 0.
            if (left > 0)
            {
                config.Save();
                Jotunn.Logger.LogInfo($"[YabbaDabbaDoo] Carried {changed} setting(s) over from old section names in the config file.");
            }
        }

        /// <summary>
        /// The part of a section name after its optional leading number ("1 - Driving" gives "Driving").
        /// </summary>
        private static string SectionName(string section)
        {
            // Strips leading digits, a dash and any spaces around it: "12-Bike" and "1 - Driving"
            // become "Bike" and "Driving". A name without a dash, such as "3 Bike", is left whole,
            // and null becomes "".
            return Regex.Replace(section ?? "", @"^\d+\s*-\s*", "");
        }

        /// <summary>
        /// The number at the start of a section name (for "1 - Driving" and similar), or -1 for an un-numbered one.
        /// </summary>
        private static int SectionNumber(string section)
        {
            // Needs the same digits-then-dash start as SectionName. For example, "3 - Bike" gives
            // 3, while "3 Bike" and "Bike" give -1, so the two helpers agree on which names count
            // as numbered.
            Match number = Regex.Match(section ?? "", @"^(\d+)\s*-");
            return number.Success ? int.Parse(number.Groups[1].Value) : -1;
        }

        /// <summary>
        /// True while the shortcut and any modifiers (Ctrl, Shift, Alt) down with it are held.
        /// </summary>
        internal static bool Held(KeyboardShortcut shortcut)
        {
            // An unbound shortcut (MainKey None) never counts as held. Only the listed modifiers
            // are tested, so extra keys held at the same time do not stop a match. For example,
            // holding Shift with a plain H horn key still sounds the horn.
            return shortcut.MainKey != KeyCode.None && BepInEx.UnityInput.Current.GetKey(shortcut.MainKey) && ModifiersHeld(shortcut);
        }

        /// <summary>
        /// True once the shortcut and its modifiers come down together (not while held).
        /// </summary>
        internal static bool Pressed(KeyboardShortcut shortcut)
        {
            // GetKeyDown is true only on the frame the main key goes down, so the modifiers must
            // already be held by then. Pressing Ctrl after U does not trigger a Ctrl+U shortcut.
            return shortcut.MainKey != KeyCode.None && BepInEx.UnityInput.Current.GetKeyDown(shortcut.MainKey) && ModifiersHeld(shortcut);
        }

        /// <summary>
        /// A shortcut with no modifiers passes at once. Otherwise every listed modifier must be
        /// down, and the first one that is up ends the check as false.
        /// </summary>
        private static bool ModifiersHeld(KeyboardShortcut shortcut)
        {
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!BepInEx.UnityInput.Current.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads a cost text ("Wood:20, Stone:20") into the recipe a piece uses.
        /// Bad entries are left out and logged; an empty result falls back to the
        /// fallback cost.
        /// </summary>
        internal static RequirementConfig[] ParseCost(string text, string fallback)
        {
            // Builds the requirements in the order the pairs appear in the text. Duplicate items,
            // such as "Wood:5, Wood:3", are kept as two separate entries and are not merged.
            var recipe = new List<RequirementConfig>();
            // A null text is treated as empty. Splitting on commas gives one part per Item:Amount
            // pair, and blank parts, such as the one after a trailing comma, are passed over
            // without a warning.
            foreach (string part in (text ?? "").Split(','))
            {
                // A part with more than one colon, such as "Wood:20:5", splits into three pieces
                // and is rejected as unreadable.
                string[] pair = part.Split(':');
                // Spaces around both halves are trimmed, so " Stone : 20 " gives Item "Stone" and
                // Amount 20. An empty item name, or an amount that is not a positive integer
                // ("Wood:0", "Wood:-3", "Wood:x"), is rejected. Item names are not checked against
                // the game's items here. Recover = true is set on every requirement.
                if (pair.Length == 2 && pair[0].Trim().Length > 0 && int.TryParse(pair[1].Trim(), out int amount) && amount > 0)
                {
                    recipe.Add(new RequirementConfig { Item = pair[0].Trim(), Amount = amount, Recover = true });
                }
                else if (part.Trim().Length > 0)
                {
                    // Only non-blank parts are logged, so a stray comma stays silent while "Wood"
                    // without an amount is reported.
                    Jotunn.Logger.LogWarning($"[YabbaDabbaDoo] Could not read the cost entry \"{part.Trim()}\" (it should look like Wood:20).");
                }
            }
            // The fallback is used only when nothing at all was readable. "Wood:20, Stonee" keeps
            // just Wood and logs Stonee, whereas "Wood" alone falls back to the default cost.
            // Comparing the text with the fallback stops the recursive call from recursing again:
            // if the fallback itself yields nothing, an empty recipe is returned.
            if (recipe.Count == 0 && text != fallback)
            {
                return ParseCost(fallback, fallback);
            }
            return recipe.ToArray();
        }
    }
}
