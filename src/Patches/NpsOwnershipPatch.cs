/*
 * Makes the performance mod's ownership check treat vehicle objects, and any object carrying a
 * vehicle parent id, as directly controlled, so that mod leaves their ownership alone. The target
 * method is looked up by name at runtime and patched by hand from Plugin.Awake, which calls Apply
 * only when that mod is installed. Prefab checks are cached by prefab hash.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimVehicles.Shared.Constants;
using ValheimVehicles.SharedScripts;

namespace RaftNpsBridge.Patches
{
    // NetworkPerformanceSystem decides on the server which peer owns each object. Reporting ValheimRAFT
    // vehicles and their pieces (anything with an MBParentId) as directly controlled keeps it from moving
    // their ownership; ValheimRAFT hands them to the player at the wheel itself.
    internal static class NpsOwnershipPatch
    {
        /// <summary>
        /// Uses Harmony's "Type:Method" form, resolved at runtime, so this assembly needs no
        /// compile-time reference to the performance mod.
        /// </summary>
        private const string TargetMethod = "NetworkPerformanceSystem.Runtime.OwnershipPolicy:IsDirectlyControlled";
        /// <summary>
        /// Both true and false answers are cached. Lookups that fail because the scene or the
        /// prefab is missing are not cached, so they are retried later.
        /// </summary>
        private static readonly Dictionary<int, bool> IsVehiclePrefabByHash = new Dictionary<int, bool>();

        public static void Apply(Harmony harmony)
        {
            // The target must take a single ZDO and return bool, since the postfix writes through
            // ref bool __result; anything else is reported and left unpatched.
            var target = AccessTools.Method(TargetMethod, new[] { typeof(ZDO) });
            if (target == null || target.ReturnType != typeof(bool))
            {
                Plugin.Log.LogWarning(
                    "NpsOwnershipPatch: NOT applied, NetworkPerformanceSystem.Runtime.OwnershipPolicy:IsDirectlyControlled(ZDO) " +
                    "was not found. NetworkPerformanceSystem may have changed; ValheimRAFT vehicles are not protected from " +
                    "its ownership moves.");
                return;
            }

            try
            {
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(NpsOwnershipPatch), nameof(Postfix)));
                Plugin.Log.LogInfo("NpsOwnershipPatch: applied.");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("NpsOwnershipPatch: NOT applied. " + e.Message);
            }
        }

        /// <summary>
        /// __0 binds the target's first argument by position, so its parameter name does not
        /// matter. The postfix only turns false into true; objects the target already calls
        /// directly controlled are left as they are.
        /// </summary>
        private static void Postfix(ZDO __0, ref bool __result)
        {
            if (__result)
            {
                return;
            }
            var zdo = __0;
            if (zdo == null)
            {
                return;
            }
            // An object counts when its prefab is a vehicle or its MBParentId is non-zero; 0 is
            // also the value read when the key is absent.
            if (IsVehiclePrefab(zdo.GetPrefab()) || zdo.GetInt(VehicleZdoVars.MBParentId, 0) != 0)
            {
                __result = true;
            }
        }

        private static bool IsVehiclePrefab(int prefabHash)
        {
            bool cached;
            if (IsVehiclePrefabByHash.TryGetValue(prefabHash, out cached))
            {
                return cached;
            }
            if (ZNetScene.instance == null)
            {
                return false;
            }

            var prefab = ZNetScene.instance.GetPrefab(prefabHash);
            if (prefab == null)
            {
                return false;
            }
            // Matches any name PrefabNames.IsVehicle accepts, and any name starting with
            // PrefabNames.AirVehicle.
            bool isVehicle = PrefabNames.IsVehicle(prefab.name) || prefab.name.StartsWith(PrefabNames.AirVehicle);
            IsVehiclePrefabByHash[prefabHash] = isVehicle;
            return isVehicle;
        }
    }
}
