/*
 * Checks the plug-in's start-up through Harness.Wake: each patch class reports whether it was
 * applied, a class whose target method has lost the code it patches is reported and skipped while
 * the rest still apply, and config entries can switch patches off. It also checks which ZDOs
 * OwnershipPolicy counts as directly controlled when NetworkPerformanceSystem is loaded.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using NetworkPerformanceSystem.Runtime;
using RaftNpsBridge.Patches;
using UnityEngine;
using ValheimVehicles.Controllers;
using Xunit;

namespace RaftNpsBridge.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The eight patch classes a default wake should report as applied.
        /// </summary>
        private static readonly string[] Classes =
        {
            "VehicleOwnerPatches", "ServerControlResponsePatch", "LoadSettlePatches", "CenterOfMassPatch",
            "AmmoControllerPatch", "StoredHullPatches", "ShipPortalPatches", "ShipPortalLinkPatch",
        };

        [Fact]
        public void Wake_AppliesEveryClass_AndWritesTheDefaultsToItsConfigFile()
        {
            var log = Harness.Wake();

            Assert.All(Classes, name => Assert.Contains($"{name}: applied.", log));
            Assert.Contains("NetworkPerformanceSystem not installed: its ownership patch is not needed here.", log);
            Assert.True(LoadSettlePatches.IsActive);
            var config = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));
            // Wake points the config path at a new temporary folder, so this file holds only the
            // defaults written by this wake.
            Assert.Contains("LeaveRaftVehiclesAlone = True", config);
        }

        [Fact]
        public void Wake_ReportsAClassWhoseTargetChangedShape_AndAppliesTheRest()
        {
            // Its own Harmony id keeps this patch in place through Wake's UnpatchAll of the
            // plug-in's id; the finally removes it so later tests see the unchanged method.
            var reshape = new Harmony("tests.reshape");
            reshape.Patch(AccessTools.Method(typeof(VehiclePiecesController), nameof(VehiclePiecesController.SyncVehiclePortals)),
                transpiler: new HarmonyMethod(typeof(StartTests), nameof(DropSetRotation)));
            try
            {
                var log = Harness.Wake();

                Assert.Contains("ShipPortalLinkPatch: NOT applied", log);
                // Seven of the eight report applied; only ShipPortalLinkPatch fails.
                Assert.Equal(Classes.Length - 1, Classes.Count(name => log.Contains($"{name}: applied.")));
            }
            finally
            {
                reshape.UnpatchAll("tests.reshape");
            }
        }

        // A SyncVehiclePortals that no longer writes the rotation: its arguments are dropped.
        private static IEnumerable<CodeInstruction> DropSetRotation(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                // ZDO.SetRotation is an instance call with one argument, so two stack values must
                // be discarded in its place.
                if (instruction.Calls(AccessTools.Method(typeof(ZDO), nameof(ZDO.SetRotation))))
                {
                    // The call becomes a Pop, and the extra Pop yielded before it, so together
                    // they drop the Quaternion and the ZDO.
                    instruction.opcode = OpCodes.Pop;
                    instruction.operand = null;
                    yield return new CodeInstruction(OpCodes.Pop);
                }
                yield return instruction;
            }
        }

        [Fact]
        public void Wake_SkipsWhatTheConfigFileSwitchesOff()
        {
            // Both entries are switched off, with NetworkPerformanceSystem present so its patch is
            // reached by the config.
            var log = Harness.Wake(withNps: true, config:
                "[ValheimRAFT fixes]\nWaitForPiecesAfterLoad = false\n[NetworkPerformanceSystem]\nLeaveRaftVehiclesAlone = false\n");

            Assert.Contains("LoadSettlePatches: disabled in config.", log);
            Assert.Contains("NpsOwnershipPatch: disabled in config.", log);
            Assert.Contains("CenterOfMassPatch: applied.", log);
            Assert.False(LoadSettlePatches.IsActive);
            // With LeaveRaftVehiclesAlone off, even a vehicle's ZDO is not counted as directly
            // controlled.
            Assert.False(OwnershipPolicy.IsDirectlyControlled(new Vehicle().Zdo));
        }

        [Fact]
        public void WithNps_VehiclesAndTheirPiecesCountAsDirectlyControlled()
        {
            var log = Harness.Wake(withNps: true);
            var vehicle = new Vehicle();
            var piece = vehicle.AddPiece(Vector3.zero);
            var player = Harness.Spawn("Player", Vector3.zero);
            // Adds a Player component to the spawned prefab so this ZDO is recognised as a
            // player's.
            ZNetScene.instance.GetPrefab(player.GetZDO().GetPrefab()).AddComponent<Player>();

            Assert.Contains("NpsOwnershipPatch: applied.", log);
            Assert.True(OwnershipPolicy.IsDirectlyControlled(vehicle.Zdo));
            Assert.True(OwnershipPolicy.IsDirectlyControlled(piece.GetZDO()));
            Assert.True(OwnershipPolicy.IsDirectlyControlled(player.GetZDO()));
            // A plain object that is neither vehicle, piece nor player is left out.
            Assert.False(OwnershipPolicy.IsDirectlyControlled(Harness.Spawn("Rock", Vector3.zero).GetZDO()));
        }
    }
}
