/*
 * Rewrites the handler of a control request when it is patched, so that each ZDO.SetOwner call
 * in it hands the object to the sender of the request, the connection id, instead of the
 * player's character id. The transpiler refuses to patch when it finds no such call or the
 * handler no longer takes the sender first, which makes Plugin.Apply report the class as not
 * applied.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using ValheimVehicles.Controllers;

namespace RaftNpsBridge.Patches
{
    // ValheimRAFT 5.1.3 gives the vehicle, its pieces and its ram to the character id of the player who
    // takes the wheel. No connection has that id, so the server treats the vehicle as unowned and hands it
    // to whichever nearby player it checks first.
    [HarmonyPatch]
    internal static class VehicleOwnerPatches
    {
        [HarmonyPatch(typeof(VehicleMovementController), nameof(VehicleMovementController.RPC_RequestControl))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> RPC_RequestControl_Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // Ldarg_1 is the first parameter of an instance method; it has to be the sender's
            // connection id.
            var parameters = original.GetParameters();
            if (parameters.Length == 0 || parameters[0].ParameterType != typeof(long))
            {
                throw new System.InvalidOperationException("RPC_RequestControl no longer takes the sender's id first");
            }

            var setOwner = AccessTools.Method(typeof(ZDO), nameof(ZDO.SetOwner), new[] { typeof(long) });
            var patched = new List<CodeInstruction>();
            int count = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(setOwner))
                {
                    // The id that the handler pushed is dropped and the sender pushed in its
                    // place, so the call itself stays as it is.
                    patched.Add(new CodeInstruction(OpCodes.Pop));
                    patched.Add(new CodeInstruction(OpCodes.Ldarg_1));
                    count++;
                }
                patched.Add(instruction);
            }
            if (count == 0)
            {
                throw new System.InvalidOperationException("found no ZDO.SetOwner call in RPC_RequestControl");
            }
            return patched;
        }
    }
}
