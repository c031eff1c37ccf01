/*
 * Groups one vehicle's settings. What and DefaultCost are plain strings, and every other field is
 * a ConfigEntry whose current value is read through .Value at the point of use.
 */
using BepInEx.Configuration;

namespace YabbaDabbaDoo
{
    internal sealed class VehicleSettings
    {
        internal string What;
        /// <summary>
        /// Passed with Cost.Value to MainConfig.ParseCost when BikePrefab.Register builds the piece
        /// requirements.
        /// </summary>
        internal string DefaultCost;
        internal ConfigEntry<float> CruiseSpeed;
        internal ConfigEntry<float> RunSpeed;
        internal ConfigEntry<float> ReverseSpeed;
        internal ConfigEntry<float> Acceleration;
        internal ConfigEntry<float> HillPower;
        internal ConfigEntry<float> Coasting;
        internal ConfigEntry<float> TurnRate;
        internal ConfigEntry<float> TurnInPlace;
        internal ConfigEntry<float> Grip;
        internal ConfigEntry<float> SlideGrip;
        internal ConfigEntry<bool> Smash;
        internal ConfigEntry<bool> DriveOnWater;
        internal ConfigEntry<float> SmashSpeed;
        internal ConfigEntry<bool> SmashCreatures;
        internal ConfigEntry<bool> AllowMoving;
        /// <summary>
        /// Read once at registration for the bike, so changing it later does not alter a piece that
        /// is already registered.
        /// </summary>
        internal ConfigEntry<string> Cost;
        /// <summary>
        /// Turned into a crafting station name by CarPrefab.StationName in BikePrefab.Register.
        /// </summary>
        internal ConfigEntry<string> Station;
        internal ConfigEntry<string> HornSound;
        internal ConfigEntry<string> FuelItem;
        internal ConfigEntry<int> FuelCapacity;
        internal ConfigEntry<float> FuelDistance;
        internal ConfigEntry<bool> RefuelFromChest;
    }
}
