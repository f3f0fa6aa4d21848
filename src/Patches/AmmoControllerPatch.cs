/*
 * Keeps the vehicle mod's chest change callbacks from running on an ammo tracker that has already
 * been destroyed.
 */
using HarmonyLib;
using ValheimVehicles.SharedScripts;

namespace RaftNpsBridge.Patches
{
    // Skips chest change callbacks that reach an AmmoController which has been destroyed. Unity's == treats
    // a destroyed object as null, so the comparison goes through UnityEngine.Object.
    [HarmonyPatch(typeof(AmmoController), nameof(AmmoController.OnContainerChanged))]
    internal static class AmmoControllerPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the original callback; a live tracker gets true and
        /// runs normally.
        /// </summary>
        private static bool Prefix(AmmoController __instance)
        {
            return __instance != null;
        }
    }
}
