/*
 * Recalculates a vehicle's centre of mass right after each hull it generates successfully.
 */
using HarmonyLib;
using ValheimVehicles.Controllers;

namespace RaftNpsBridge.Patches
{
    // Recalculates the centre of mass every time a hull has been generated successfully.
    [HarmonyPatch(typeof(VehiclePiecesController), nameof(VehiclePiecesController.OnConvexHullGenerated))]
    internal static class CenterOfMassPatch
    {
        /// <summary>
        /// A failed hull generation changes nothing here. When the movement controller or its body
        /// does not exist yet, the recalculation is skipped.
        /// </summary>
        private static void Postfix(VehiclePiecesController __instance, bool hasSucceeded)
        {
            if (!hasSucceeded)
            {
                return;
            }

            var movement = __instance.MovementController;
            if (movement != null && movement.m_body != null)
            {
                movement.UpdateCenterOfMass();
            }
        }
    }
}
