/*
 * Rewrites the handler of a control response when it is patched, so that its message to the
 * local player goes through ShowIfPlayer, which skips it where there is no local player. The rest
 * of the handoff runs as it is. The transpiler refuses to patch when it finds no such message,
 * which makes Plugin.Apply report the class as not applied.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using ValheimVehicles.Controllers;

namespace RaftNpsBridge.Patches
{
    // A dedicated server has no local player, so ValheimRAFT 5.1.3's message in the wheel handoff throws a
    // NullReferenceException there (ValheimRAFT issue 363) and the rest of the handoff never runs.
    [HarmonyPatch]
    internal static class ServerControlResponsePatch
    {
        [HarmonyPatch(typeof(VehicleMovementController), nameof(VehicleMovementController.RPC_RequestResponse))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> RPC_RequestResponse_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var message = AccessTools.Method(typeof(Player), nameof(Player.Message));
            var guarded = AccessTools.Method(typeof(ServerControlResponsePatch), nameof(ShowIfPlayer));
            var patched = new List<CodeInstruction>(instructions);
            int count = 0;
            foreach (var instruction in patched)
            {
                if (instruction.Calls(message))
                {
                    // The static method takes the player first, as the instance call did, so
                    // only the opcode and target change.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = guarded;
                    count++;
                }
            }
            if (count == 0)
            {
                throw new System.InvalidOperationException("found no player message in RPC_RequestResponse");
            }
            return patched;
        }

        /// <summary>
        /// A game with a local player shows the message as before.
        /// </summary>
        private static void ShowIfPlayer(Player player, string text)
        {
            if (player != null)
            {
                player.Message(text);
            }
        }
    }
}
