/*
 * Stops a player from opening a container inside a FlintstoneCar while someone else drives that
 * car. Held interactions and non-player characters fall through to the normal Interact.
 */
using HarmonyLib;
using YabbaDabbaDoo.Vehicles;

namespace YabbaDabbaDoo.Patches
{
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class Container_Interact_Patch
    {
        private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            if (hold || !(character is Player player))
                return true;
            FlintstoneCar car = __instance.GetComponentInParent<FlintstoneCar>();
            if (car == null || !car.enabled || !car.DrivenByOther(player))
                return true;
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            // Returning false skips the original Interact, and __result true reports the
            // interaction as handled.
            __result = true;
            return false;
        }
    }
}
