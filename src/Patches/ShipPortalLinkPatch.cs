/*
 * Rewrites SyncVehiclePortals when it is patched, so that its one ZDO.SetRotation call goes to
 * SetRotationIfOwner instead. That method writes only on the game that owns the portal and checks
 * the portal's link on every call. The transpiler refuses to patch if it finds anything other than
 * exactly one such call, which makes Harmony's patch fail and Plugin.Apply report the class as not
 * applied.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using ValheimVehicles.Controllers;

namespace RaftNpsBridge.Patches
{
    // ValheimRAFT 5.1.3's VehiclePiecesController.SyncVehiclePortals writes a vehicle portal's rotation on every
    // game, owner or not, which makes each game's copy look newer than the server's, so the portal link the
    // server sets never arrives. The write is routed through an owner check instead.
    [HarmonyPatch]
    internal static class ShipPortalLinkPatch
    {
        [HarmonyPatch(typeof(VehiclePiecesController), nameof(VehiclePiecesController.SyncVehiclePortals))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> SyncVehiclePortals_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var setRotation = AccessTools.Method(typeof(ZDO), nameof(ZDO.SetRotation), new[] { typeof(Quaternion) });
            var guarded = AccessTools.Method(typeof(ShipPortalLinkPatch), nameof(SetRotationIfOwner));
            var patched = new List<CodeInstruction>(instructions);
            int count = 0;
            foreach (var instruction in patched)
            {
                if (instruction.Calls(setRotation))
                {
                    // A static method that takes the ZDO first matches the stack the instance call
                    // left behind (the object, then the rotation), so only the opcode and target
                    // change. Call replaces the instance call because the new target is static.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = guarded;
                    count++;
                }
            }
            // Zero calls, or several, mean the method has changed shape. Throwing aborts the patch
            // rather than guessing which call to reroute.
            if (count != 1)
            {
                throw new System.InvalidOperationException(
                    $"expected one ZDO.SetRotation call in SyncVehiclePortals, found {count}");
            }
            return patched;
        }

        /// <summary>
        /// Non-owners skip the write, so their copy does not look newer than the owner's. The link
        /// check runs on every call, owned or not.
        /// </summary>
        private static void SetRotationIfOwner(ZDO zdo, Quaternion rotation)
        {
            if (zdo.IsOwner())
            {
                zdo.SetRotation(rotation);
            }
            LogLinkChange(zdo);
        }

        /// <summary>
        /// Holds the last link logged for each portal id, so that only changes are logged.
        /// </summary>
        private static readonly Dictionary<ZDOID, ZDOID> LoggedLinks = new Dictionary<ZDOID, ZDOID>();

        private static void LogLinkChange(ZDO zdo)
        {
            var link = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            ZDOID logged;
            // The first call for a portal always logs, since it has no entry yet; later calls log
            // only when the portal's connection differs from the one logged.
            if (LoggedLinks.TryGetValue(zdo.m_uid, out logged) && logged == link)
            {
                return;
            }
            LoggedLinks[zdo.m_uid] = link;
            var tag = zdo.GetString(ZDOVars.s_tag, "");
            var owner = zdo.IsOwner() ? "this game owns it" : (zdo.HasOwner() ? "another player or the server owns it" : "nobody owns it");
            var state = link.IsNone() ? "not linked" : $"linked to {link}";
            Plugin.Log.LogInfo($"Portal '{tag}' on a vehicle ({zdo.m_uid}): {state}; {owner}.");
        }
    }
}
