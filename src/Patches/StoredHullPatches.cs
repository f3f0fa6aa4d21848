/*
 * Checks every load of the hull stored with a vehicle against the hull built from its pieces.
 * While the vehicle loads, the hull is always rebuilt from the pieces and the comparison is
 * logged; afterwards, a stored hull that falls more than MaxShortfallMetres short of the pieces
 * on any axis is refused and the hull is rebuilt from the pieces.
 */
using HarmonyLib;
using UnityEngine;
using ValheimVehicles.Controllers;

namespace RaftNpsBridge.Patches
{
    // ValheimRAFT cannot save hulls with more than 255 triangles per part, so a vehicle that grew past that
    // keeps an old, smaller stored hull and loads it after a portal or when someone takes the wheel.
    [HarmonyPatch(typeof(VehiclePiecesController), nameof(VehiclePiecesController.LoadConvexHullFromZdo))]
    internal static class StoredHullPatches
    {
        private const float MaxShortfallMetres = 1f;

        /// <summary>
        /// Runs after the stored hull has been loaded, so the hull in use is the stored one; a
        /// false __result means none was stored and nothing is compared.
        /// </summary>
        private static void Postfix(VehiclePiecesController __instance, bool __result)
        {
            if (!__result)
            {
                return;
            }

            var stored = __instance.convexHullBounds.size;
            var built = __instance.GetPiecesBounds().size;
            bool isShort = built.x - stored.x > MaxShortfallMetres
                           || built.y - stored.y > MaxShortfallMetres
                           || built.z - stored.z > MaxShortfallMetres;
            var id = __instance.Manager?.PersistentZdoId;

            // A vehicle counts as loading until LoadSettlePatches has released it, or, without
            // those patches, until its initial piece activation is complete.
            var movement = __instance.MovementController;
            if (movement == null || !LoadSettlePatches.HasFinishedLoading(movement, __instance))
            {
                Plugin.Log.LogInfo($"Vehicle {id}: stored hull {stored} m, hull built from its pieces {built} m"
                                   + (isShort ? $", more than {MaxShortfallMetres:F0} m short" : "")
                                   + "; building it from the pieces while the vehicle loads.");
                __instance.RebuildBounds();
                return;
            }

            if (isShort)
            {
                Plugin.Log.LogWarning($"Vehicle {id}: refused the stored hull {stored} m, more than {MaxShortfallMetres:F0} m short of the {built} m built from its pieces; keeping the hull built from the pieces.");
                __instance.RebuildBounds();
            }
        }
    }
}
