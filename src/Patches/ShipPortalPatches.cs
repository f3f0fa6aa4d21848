/*
 * Holds the local player's arrival at a portal that sits on a vehicle until that vehicle has
 * loaded. UpdateTeleport's prefix finds the target portal in the vehicle mod's teleport table and
 * starts an Arrival when the game's target is near that portal's exit. It then rewrites the target
 * to the exit every frame and releases the arrival once LoadSettlePatches.HasFinishedLoading says
 * yes or MaxWaitSeconds pass. IsAreaReady's postfix reads the same static _arrival and reports the
 * area around the exit as not ready until release, which keeps the player in the loading screen.
 */
using HarmonyLib;
using UnityEngine;
using ValheimVehicles.Components;
using ValheimVehicles.Controllers;
using ValheimVehicles.Patches;
using ValheimVehicles.Shared.Constants;

namespace RaftNpsBridge.Patches
{
    [HarmonyPatch]
    internal static class ShipPortalPatches
    {
        /// <summary>
        /// StartTargetToleranceMetres decides whether the game's teleport target belongs to this
        /// portal. TargetRadiusMetres is how far around the exit IsAreaReady is held false.
        /// </summary>
        private const float MaxWaitSeconds = 60f;
        private const float StartTargetToleranceMetres = 50f;
        private const float TargetRadiusMetres = 16f;
        /// <summary>
        /// A single slot, since only the local player's teleport is tracked. It is set to null
        /// whenever that player is not teleporting to a vehicle portal.
        /// </summary>
        private static Arrival _arrival;

        // While the local player teleports to a portal built on a vehicle, the teleport target is kept at
        // the portal's current exit and the arrival is held (see IsAreaReady_Postfix) until the vehicle has
        // finished loading or MaxWaitSeconds have passed.
        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static void UpdateTeleport_Prefix(Player __instance,
            bool ___m_teleporting, ref Vector3 ___m_teleportTargetPos, ref Quaternion ___m_teleportTargetRot)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            ZDOID portalId;
            // The vehicle mod's table maps a player to the ZDOID of the portal they are
            // teleporting to; no entry means an ordinary teleport, and nothing is held.
            if (!___m_teleporting || !Teleport_Patch.m_teleportTarget.TryGetValue(__instance, out portalId))
            {
                _arrival = null;
                return;
            }

            var zdo = ZDOMan.instance.GetZDO(portalId);
            // MBParentId gives the vehicle the portal belongs to; 0, also the default, means the
            // portal is not on a vehicle.
            int vehicleId = zdo?.GetInt(VehicleZdoVars.MBParentId, 0) ?? 0;
            if (zdo == null || vehicleId == 0)
            {
                _arrival = null;
                return;
            }

            Vector3 exitPos;
            Quaternion exitRot;
            GetExit(zdo, out exitPos, out exitRot);

            var now = Time.time;
            // A new Arrival starts when none exists or the target portal has changed. Example: a
            // target 30 m from the exit gives 900 against 2500 square metres and is adopted; one
            // 60 m away gives 3600 and is left alone.
            if (_arrival == null || _arrival.PortalId != portalId)
            {
                // A target far from this portal's exit is left alone.
                if ((___m_teleportTargetPos - exitPos).sqrMagnitude > StartTargetToleranceMetres * StartTargetToleranceMetres)
                {
                    _arrival = null;
                    return;
                }

                _arrival = new Arrival { PortalId = portalId, StartTime = now };
                Plugin.Log.LogInfo($"Teleporting to a portal on vehicle {vehicleId}: arrival waits until the vehicle has loaded (at most {MaxWaitSeconds:F0}s).");
            }

            var arrival = _arrival;
            // The target follows the exit on every frame, also after release, so a vehicle that
            // moved while loading still puts the player at its portal.
            ___m_teleportTargetPos = exitPos;
            ___m_teleportTargetRot = exitRot;
            arrival.Target = exitPos;

            if (arrival.IsReleased)
            {
                return;
            }
            // Release is one-way: once set, later frames only keep the target updated.
            if (IsVehicleReady(vehicleId, zdo))
            {
                arrival.IsReleased = true;
                Plugin.Log.LogInfo($"Vehicle {vehicleId} has loaded after {now - arrival.StartTime:F1}s: arriving at its portal.");
            }
            else if (now - arrival.StartTime >= MaxWaitSeconds)
            {
                arrival.IsReleased = true;
                Plugin.Log.LogWarning($"Vehicle {vehicleId} had not loaded after {MaxWaitSeconds:F0}s. Letting the teleport finish without it.");
            }
        }

        // Reports the area around the arrival point as not ready while the local player is teleporting and
        // the arrival has not been released.
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.IsAreaReady), typeof(Vector3))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void IsAreaReady_Postfix(Vector3 point, ref bool __result)
        {
            // This only turns true into false, and only for an unreleased arrival while the local
            // player is mid-teleport. Priority.Last makes this the last postfix on IsAreaReady to
            // run.
            if (!__result || _arrival == null || _arrival.IsReleased)
            {
                return;
            }
            var player = Player.m_localPlayer;
            if (player == null || !player.IsTeleporting())
            {
                return;
            }
            // Points farther than TargetRadiusMetres from the exit are unaffected, so loading
            // elsewhere is not held up.
            if ((point - _arrival.Target).sqrMagnitude > TargetRadiusMetres * TargetRadiusMetres)
            {
                return;
            }
            __result = false;
        }

        /// <summary>
        /// Uses the loaded portal object when there is one. Otherwise it falls back to the ZDO's
        /// stored position and rotation and the prefab's exit distance, or 1 m when there is no
        /// TeleportWorld. Example: a portal at the origin facing +z with exit distance 2 gives an
        /// exit at (0, 1, 2), one metre up and two ahead.
        /// </summary>
        private static void GetExit(ZDO portalZdo, out Vector3 position, out Quaternion rotation)
        {
            var instance = ZNetScene.instance.FindInstance(portalZdo);
            var prefab = instance != null ? instance.gameObject : ZNetScene.instance.GetPrefab(portalZdo.GetPrefab());
            var teleport = prefab != null ? prefab.GetComponent<TeleportWorld>() : null;
            float exitDistance = teleport != null ? teleport.m_exitDistance : 1f;
            var rot = instance != null ? instance.transform.rotation : portalZdo.GetRotation();
            var pos = instance != null ? instance.transform.position : portalZdo.GetPosition();
            position = pos + rot * Vector3.forward * exitDistance + Vector3.up;
            rotation = rot;
        }

        /// <summary>
        /// A vehicle is ready when it is registered, has both controllers, has its portal loaded as
        /// a child of its own pieces controller, and HasFinishedLoading returns true. Any missing
        /// step reads as not ready, and the wait continues.
        /// </summary>
        private static bool IsVehicleReady(int vehicleId, ZDO portalZdo)
        {
            VehicleManager manager;
            if (!VehicleManager.VehicleInstances.TryGetValue(vehicleId, out manager) || manager == null)
            {
                return false;
            }
            var pieces = manager.PiecesController;
            var movement = manager.MovementController;
            if (pieces == null || movement == null)
            {
                return false;
            }
            // The portal has to be loaded already, as one of this vehicle's pieces.
            var instance = ZNetScene.instance.FindInstance(portalZdo);
            if (instance == null || instance.GetComponentInParent<VehiclePiecesController>() != pieces)
            {
                return false;
            }
            return LoadSettlePatches.HasFinishedLoading(movement, pieces);
        }

        /// <summary>
        /// StartTime starts the MaxWaitSeconds clock; Target is the latest exit position, which
        /// IsAreaReady_Postfix reads.
        /// </summary>
        private sealed class Arrival
        {
            public ZDOID PortalId;
            public float StartTime;
            public Vector3 Target;
            public bool IsReleased;
        }
    }
}
