using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using RaftNpsBridge;
using UnityEngine;
using ValheimVehicles.Components;
using ValheimVehicles.Controllers;
using ValheimVehicles.Patches;
using ValheimVehicles.Shared.Constants;
using Xunit;

// Harmony patches and the game's singletons are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaftNpsBridge.Tests
{
    internal static class Harness
    {
        /// <summary>
        /// Starts a new game world (session 1, Time.time 0, no local player) and wakes the
        /// plug-in through the example loader, after undoing the last wake's patches. A given
        /// config text is written to the plug-in's config file first. Returns the log.
        /// </summary>
        public static string Wake(bool withNps = false, string config = null)
        {
            new Harmony("tests").UnpatchAll(Plugin.Guid);
            new ZDOMan(1);
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            Time.time = 0f;
            Player.m_localPlayer = null;
            Teleport_Patch.m_teleportTarget.Clear();
            VehicleManager.VehicleInstances.Clear();
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            if (config != null)
            {
                File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), config);
            }
            return Capture(() => Loader.Program.Load(true, withNps));
        }

        public static string Capture(Action action)
        {
            var old = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(old);
            }
            return log.ToString();
        }

        public static ZNetView Spawn(string name, Vector3 position)
        {
            var zdo = ZDOMan.instance.CreateNewZDO(position, ZNetScene.instance.AddPrefab(new GameObject(name)));
            return ZNetScene.instance.CreateObject(zdo, new GameObject(name));
        }
    }

    /// <summary>
    /// A loaded vehicle as ValheimRAFT puts it together: one object with its manager, both
    /// controllers and a body, registered under its persistent id.
    /// </summary>
    internal sealed class Vehicle
    {
        public readonly VehicleManager Manager;
        public readonly VehiclePiecesController Pieces;
        public readonly VehicleMovementController Movement;
        public readonly Rigidbody Body;
        public readonly ZDO Zdo;

        public Vehicle(int id = 7)
        {
            var view = Harness.Spawn(PrefabNames.WaterVehicle, Vector3.zero);
            var go = view.gameObject;
            Zdo = view.GetZDO();
            Manager = go.AddComponent<VehicleManager>();
            Pieces = go.AddComponent<VehiclePiecesController>();
            Movement = go.AddComponent<VehicleMovementController>();
            Body = go.AddComponent<Rigidbody>();
            Manager.PersistentZdoId = id;
            Manager.PiecesController = Movement.PiecesController = Pieces;
            Manager.MovementController = Pieces.MovementController = Movement;
            Pieces.Manager = Movement.Manager = Manager;
            Pieces.m_zdo = Zdo;
            Movement.m_body = Body;
            VehicleManager.VehicleInstances[id] = Manager;
        }

        public ZNetView AddPiece(Vector3 position, string name = "wood_floor")
        {
            var piece = Harness.Spawn(name, position);
            Pieces.AddPiece(piece);
            return piece;
        }

        /// <summary>Runs one physics step at the given time and returns its log.</summary>
        public string Step(float time)
        {
            Time.time = time;
            return Harness.Capture(Movement.GuardedFixedUpdate);
        }

        /// <summary>Completes loading at time 0 and steps until the pieces have been quiet for 2 s.</summary>
        public string LoadAndSettle()
        {
            var log = Harness.Capture(Pieces.CompleteInitialActivation);
            return log + Step(1f) + Step(2f);
        }
    }
}
