/*
 * Reads one on/off setting for each behaviour, all defaulting to on, and applies the matching
 * Harmony patch classes through one shared Harmony instance when the plugin wakes. Each patch
 * class is applied on its own, so a failure in one is logged and the others stay in place. The
 * result of applying the load-settle patches is stored in LoadSettlePatches.IsActive, which the
 * portal-arrival code reads to decide how to tell that a vehicle has loaded. The ownership patch
 * for the performance mod is applied last, and only when that mod is installed and its setting is
 * on.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RaftNpsBridge.Patches;

namespace RaftNpsBridge
{
    /// <summary>
    /// The hard dependency keeps this plugin from loading without the vehicle mod. The soft one
    /// only makes the performance mod load first when it is installed; this plugin still loads
    /// without it.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(RaftGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(NpsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is also the Harmony id created in Awake, so every patch made here is registered
        /// under it.
        /// </summary>
        public const string Guid = "local.RaftNpsBridge";
        public const string Name = "RaftNpsBridge";
        public const string Version = "0.3.0";

        /// <summary>
        /// These are the plugin ids of the two mods this one depends on. NpsGuid is also the key
        /// looked up in the chainloader's plugin list before the ownership patch is applied.
        /// </summary>
        public const string RaftGuid = "zolantris.ValheimRAFT";
        public const string NpsGuid = "MidnightsFX.NetworkPerformanceSystem";

        /// <summary>
        /// Log is assigned first thing in Awake. The patch classes log through it, so it has to be
        /// set before any patch is applied.
        /// </summary>
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;

            // Each entry's Value is read only once, below, and patches are applied only here, so
            // changing a setting takes effect only on the next start.
            var ownerFix = Config.Bind(
                "ValheimRAFT fixes", "VehicleOwnerUsesConnectionId", true,
                "When a player takes the wheel, give the vehicle, its pieces and its ram to that player's connection id. "
                + "ValheimRAFT 5.1.3 uses the character id, which no connection matches, so the server hands the vehicle "
                + "to whichever nearby player it checks first.");
            var safeResponse = Config.Bind(
                "ValheimRAFT fixes", "ServerSafeControlResponse", true,
                "On a dedicated server, run the wheel handoff without the player message that throws a "
                + "NullReferenceException there (ValheimRAFT issue 363).");
            var waitAfterLoad = Config.Bind(
                "ValheimRAFT fixes", "WaitForPiecesAfterLoad", true,
                "Keep a freshly loaded vehicle frozen until its pieces stop arriving (2s quiet) and its hull has been "
                + "built from all of them (at most 30s), then recalculate its centre of mass. While it waits, the hull "
                + "is built from the pieces instead of loading the one stored with the vehicle, and hulls built while "
                + "pieces are still arriving are not saved over the stored one.");
            var rebuildCom = Config.Bind(
                "ValheimRAFT fixes", "CenterOfMassAfterHullRebuild", true,
                "Recalculate the centre of mass whenever the vehicle hull is rebuilt, instead of only on "
                + "ValheimRAFT's 30s timer.");
            var ammoGuard = Config.Bind(
                "ValheimRAFT fixes", "IgnoreChestCallbacksToRemovedAmmoTracker", true,
                "Skip chest change callbacks that reach an ammo tracker which no longer exists. Without this the "
                + "callback throws inside the chest's inventory load.");
            var storedHull = Config.Bind(
                "ValheimRAFT fixes", "RefuseOutdatedStoredHull", true,
                "Build a loading vehicle's hull from its pieces instead of loading the hull stored with it, and afterwards "
                + "refuse a stored hull that falls more than 1 m short of the hull built from the pieces. ValheimRAFT cannot "
                + "save hulls with more than 255 triangles per part, so a vehicle that grew past that keeps an old, smaller "
                + "hull and loads it when it loads after a portal and when someone takes the wheel: it jumps vertically, "
                + "parts of it sink into the ground and the player at the wheel is thrown off. Also logs how the stored hull "
                + "compares when the vehicle loads.");
            var portalArrival = Config.Bind(
                "ValheimRAFT fixes", "WaitForVehicleOnPortalArrival", true,
                "When you teleport to a portal built on a vehicle, stay in the loading screen until that vehicle has "
                + "finished loading (at most 60s), and arrive at the portal's current position and rotation. Without this "
                + "Valheim can end the teleport before the deck exists and puts you on the ground or seabed under it.");
            var portalLink = Config.Bind(
                "ValheimRAFT fixes", "KeepShipPortalLinks", true,
                "Only the game that owns a portal built on a vehicle writes that portal's rotation. ValheimRAFT 5.1.3 "
                + "writes it on every player's game every frame, which makes each player's copy look newer than the "
                + "server's, so the link the server sets never arrives: the portal on the vehicle stays 'Not connected' "
                + "and you can teleport to it but not back. Also logs when a vehicle portal's link changes.");
            var npsVehicles = Config.Bind(
                "NetworkPerformanceSystem", "LeaveRaftVehiclesAlone", true,
                "Stop NetworkPerformanceSystem moving the ownership of ValheimRAFT vehicles and their pieces. "
                + "ValheimRAFT hands them to the player at the wheel itself. Only has an effect where "
                + "NetworkPerformanceSystem is installed (it arbitrates on the server).");

            // One Harmony instance serves every patch class, including the ownership patch applied
            // by hand at the end.
            var harmony = new Harmony(Guid);

            Apply(harmony, typeof(VehicleOwnerPatches), ownerFix.Value);
            Apply(harmony, typeof(ServerControlResponsePatch), safeResponse.Value);
            // This keeps the result of applying the class, not the setting. If the class fails to
            // apply, IsActive stays false and LoadSettlePatches.HasFinishedLoading falls back to
            // the vehicle mod's own initial-activation flag, instead of waiting for a settle that
            // would never be recorded.
            LoadSettlePatches.IsActive = Apply(harmony, typeof(LoadSettlePatches), waitAfterLoad.Value);
            Apply(harmony, typeof(CenterOfMassPatch), rebuildCom.Value);
            Apply(harmony, typeof(AmmoControllerPatch), ammoGuard.Value);
            Apply(harmony, typeof(StoredHullPatches), storedHull.Value);
            Apply(harmony, typeof(ShipPortalPatches), portalArrival.Value);
            Apply(harmony, typeof(ShipPortalLinkPatch), portalLink.Value);

            // The ownership patch class has no Harmony attributes and is applied by hand, because
            // its target lives in the optional mod and is found by name at runtime. Without that
            // mod installed there is nothing to patch.
            if (!Chainloader.PluginInfos.ContainsKey(NpsGuid))
            {
                Log.LogInfo("NetworkPerformanceSystem not installed: its ownership patch is not needed here.");
                return;
            }
            if (!npsVehicles.Value)
            {
                Log.LogInfo("NpsOwnershipPatch: disabled in config.");
                return;
            }
            NpsOwnershipPatch.Apply(harmony);
        }

        /// <summary>
        /// Applies every Harmony-attributed method in patchClass and returns true only when that
        /// succeeded; a disabled setting or any exception returns false. Catching the exception
        /// here lets the remaining classes still be applied when one target method has changed
        /// shape.
        /// </summary>
        private static bool Apply(Harmony harmony, System.Type patchClass, bool enabled)
        {
            if (!enabled)
            {
                Log.LogInfo(patchClass.Name + ": disabled in config.");
                return false;
            }
            try
            {
                harmony.CreateClassProcessor(patchClass).Patch();
                Log.LogInfo(patchClass.Name + ": applied.");
                return true;
            }
            catch (System.Exception e)
            {
                Log.LogError(patchClass.Name + ": NOT applied, the ValheimRAFT method it patches may have changed. " + e.Message);
                return false;
            }
        }
    }
}
