/*
 * Keeps the Easy Relocate plugin away from the car, when that plugin is loaded, and adds small
 * Harmony patches that tie player input, piece removal, dismounting and logout to the car's state.
 * EasyRelocateCompat.Apply finds the plugin's members by name through reflection and patches only
 * those it finds. It also exposes the plugin's busy flag as Busy. The other patches read the
 * static flags CarMover.QuietCombat and CarMover.ScrollTaken, and the car's own queries, to change
 * the game's results.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using YabbaDabbaDoo.Vehicles;
using Logger = Jotunn.Logger;

namespace YabbaDabbaDoo.Patches
{
    internal static class EasyRelocateCompat
    {
        internal const string Guid = "ModdedWolf.EasyRelocate";

        /// <summary>
        /// Holds the delegate for the plugin's static busy getter. It stays null when the plugin or
        /// the getter is absent.
        /// </summary>
        private static Func<bool> s_busy;

        internal static bool Busy
        {
            get
            {
                // If the delegate throws even once, it is dropped, so every later read returns
                // false without calling into the plugin again.
                try { return s_busy != null && s_busy(); }
                catch { s_busy = null; return false; }
            }
        }

        internal static void Apply(Harmony harmony)
        {
            // Without a loaded plugin under this GUID that has a live instance, nothing is patched
            // and Busy stays false.
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null)
                return;
            try
            {
                Assembly assembly = info.Instance.GetType().Assembly;
                // All members are looked up by name with public and non-public flags, so any
                // renamed or removed member comes back null and is skipped.
                Type utils = assembly.GetType("EasyRelocate.RelocateUtils");
                Type controller = assembly.GetType("EasyRelocate.RelocateController");
                MethodInfo pieceTest = utils?.GetMethod("IsRelocatablePiece", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                MethodInfo startMove = controller?.GetMethod("TryBeginRelocate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                MethodInfo busyGetter = controller?.GetProperty("ShouldSuppressCombatInput", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetGetMethod(true);
                if (pieceTest != null)
                    harmony.Patch(pieceTest, postfix: new HarmonyMethod(typeof(EasyRelocateCompat), nameof(NotTheCar)));
                if (startMove != null)
                    harmony.Patch(startMove, prefix: new HarmonyMethod(typeof(EasyRelocateCompat), nameof(NotWhileMovingCar)));
                // The delegate is only built for a bool getter, because CreateDelegate to
                // Func<bool> would fail for any other return type.
                if (busyGetter != null && busyGetter.ReturnType == typeof(bool))
                    s_busy = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), busyGetter);
                // A warning follows if any one of the three hooks is missing, because the car is
                // then only partly shielded from the plugin.
                if (pieceTest == null || startMove == null || s_busy == null)
                {
                    Logger.LogWarning("[YabbaDabbaDoo] Easy Relocate " + info.Metadata.Version + " has changed: it may also pick up the car.");
                }
                else
                {
                    Logger.LogInfo("[YabbaDabbaDoo] Easy Relocate found: it leaves the car to its own move key.");
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("[YabbaDabbaDoo] Could not make Easy Relocate leave the car alone: " + e.Message);
            }
        }

        private static void NotTheCar(Piece piece, ref bool __result)
        {
            // Only turns a true result into false, for pieces that carry a FlintstoneCar, so the
            // plugin's verdict on every other piece is untouched.
            if (__result && piece != null && piece.GetComponent<FlintstoneCar>() != null)
                __result = false;
        }

        private static bool NotWhileMovingCar()
        {
            // As a Harmony prefix, returning false skips TryBeginRelocate entirely while
            // CarMover.QuietCombat is set.
            return !CarMover.QuietCombat;
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    internal static class ZInput_GetMouseScrollWheel_Patch
    {
        private static void Postfix(ref float __result)
        {
            // While CarMover.ScrollTaken is set, every caller of GetMouseScrollWheel reads 0.
            if (CarMover.ScrollTaken)
                __result = 0f;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class Player_SetControls_Patch
    {
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump)
        {
            // Only the local player's inputs are changed.
            if (__instance != Player.m_localPlayer)
                return;
            // Jump is cleared whenever the player's current doodad controller is a FlintstoneCar.
            if (__instance.GetDoodadController() is FlintstoneCar)
                jump = false;
            // While CarMover.QuietCombat is set, every attack and block input, both the single
            // press and the held state, is cleared before SetControls sees it.
            if (CarMover.QuietCombat)
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
        }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
    internal static class Piece_CanBeRemoved_Patch
    {
        private static void Postfix(Piece __instance, ref bool __result)
        {
            if (!__result)
                return;
            FlintstoneCar car = __instance.GetComponent<FlintstoneCar>();
            // A car that is enabled and occupied cannot be removed. Results that were already
            // false stay false.
            if (car != null && car.enabled && car.Occupied())
                __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), "AttachStop")]
    internal static class Player_AttachStop_Patch
    {
        /// <summary>
        /// Field accessors for Player's private attach point and attached flag, resolved once when
        /// the class loads.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, Transform> AttachPoint =
            AccessTools.FieldRefAccess<Player, Transform>("m_attachPoint");
        private static readonly AccessTools.FieldRef<Player, bool> Attached =
            AccessTools.FieldRefAccess<Player, bool>("m_attached");

        /// <summary>
        /// Harmony passes __state from this prefix to the postfix. It is set only when the local
        /// player is attached to a point that lies under a FlintstoneCar.
        /// </summary>
        private static void Prefix(Player __instance, out Transform __state)
        {
            __state = null;
            if (__instance == Player.m_localPlayer && Attached(__instance))
            {
                Transform point = AttachPoint(__instance);
                if (point != null && point.GetComponentInParent<FlintstoneCar>() != null)
                    __state = point;
            }
        }

        private static void Postfix(Player __instance, Transform __state)
        {
            // Nothing happens unless AttachStop really detached the player. A player still
            // attached afterwards is left where they are.
            if (__state == null || Attached(__instance))
                return;
            FlintstoneCar car = __state.GetComponentInParent<FlintstoneCar>();
            // PlaceOutside gets the seat transform the player left, which was captured before
            // AttachStop cleared the attach point.
            if (car != null)
                car.PlaceOutside(__instance, __state);
        }
    }

    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SaveLogoutPoint))]
    internal static class PlayerProfile_SaveLogoutPoint_Patch
    {
        private static void Postfix(PlayerProfile __instance)
        {
            Player player = Player.m_localPlayer;
            // Dead players and players still in the intro keep the logout point the game just
            // saved.
            if (player == null || player.IsDead() || player.InIntro())
                return;
            // Only when SatIn finds a car for this player, and that car returns a spot, is the
            // saved logout point replaced with that spot.
            Vector3? spot = FlintstoneCar.SatIn(player)?.LogoutSpot(player);
            if (spot.HasValue)
                __instance.SetLogoutPoint(spot.Value);
        }
    }
}
