/*
 * Holds a loading vehicle frozen by keeping two counters per pieces controller: PieceRevision,
 * raised each time a piece arrives, and LastHullRevision, the revision that the last hull built
 * from the pieces covered. RebuildBounds' prefix and finalizer bracket a rebuild with the
 * _buildingFromPieces marker, so OnConvexHullGenerated only credits hulls generated inside that
 * rebuild. On each physics step, GuardedFixedUpdate's prefix compares the counters and the quiet
 * time, and keeps the body kinematic until they agree or the wait times out. Meanwhile
 * IsConvexHullInitialized reads false and hull saves are held back.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using ValheimVehicles.Components;
using ValheimVehicles.Controllers;
using ValheimVehicles.Enums;
using ValheimVehicles.SharedScripts;

namespace RaftNpsBridge.Patches
{
    // Keeps a freshly loaded vehicle frozen until its pieces have stopped arriving (QuietSeconds with no new
    // piece) and its hull has been built from all of them (at most MaxWaitSeconds), then hands it back to
    // ValheimRAFT's physics and recalculates its centre of mass. While it waits, hulls built from pieces that
    // are still arriving are not saved over the stored one.
    [HarmonyPatch]
    internal static class LoadSettlePatches
    {
        /// <summary>
        /// QuietSeconds is measured from the last piece revision. MaxWaitSeconds is measured from
        /// the first physics step after initial piece activation finished; once it passes, the
        /// vehicle is released whatever its state.
        /// </summary>
        private const float QuietSeconds = 2f;
        private const float MaxWaitSeconds = 30f;

        /// <summary>
        /// SpeedWatchSeconds is how long WatchTopSpeed samples after physics starts.
        /// RebuildRetrySeconds is the gap between repeated rebuild requests for the same piece
        /// revision.
        /// </summary>
        private const float SpeedWatchSeconds = 5f;
        private const float RebuildRetrySeconds = 3f;

        /// <summary>
        /// Kept per pieces controller. Comparing LastHullRevision with PieceRevision tells whether
        /// the newest credited hull was built after the last piece arrived.
        /// </summary>
        private sealed class PieceState
        {
            public float LastPieceTime;        // Time.time of the last piece revision
            public int PieceRevision;          // number of piece revisions seen
            public int BuildRevision = -1;     // PieceRevision when the running rebuild started
            public int LastHullRevision = -1;  // BuildRevision of the last hull generated from a rebuild
            /// <summary>
            /// A value of -1 in both fields means no rebuild has been requested yet. Together they
            /// let GuardedFixedUpdate_Prefix throttle its ForceRebuildBounds calls.
            /// </summary>
            public int RebuildRequestedForRevision = -1;
            public float RebuildRequestedTime = -1f;
        }

        /// <summary>
        /// In this weak table an entry lives only as long as its controller does. GetOrCreateValue
        /// gives a fresh, zeroed state to a controller seen for the first time.
        /// </summary>
        private static readonly ConditionalWeakTable<VehiclePiecesController, PieceState> PieceStates =
            new ConditionalWeakTable<VehiclePiecesController, PieceState>();

        /// <summary>
        /// Holds the controller whose RebuildBounds is running at the moment, or null. It is only
        /// set between RebuildBounds_Prefix and RebuildBounds_Finalizer.
        /// </summary>
        private static VehiclePiecesController _buildingFromPieces;

        /// <summary>
        /// Set by Plugin.Awake to whether this class's patches were applied.
        /// </summary>
        internal static bool IsActive;
        /// <summary>
        /// ShipPortalPatches calls this to decide when to release a portal arrival. With the
        /// patches active, only a settled SettleState counts, so a vehicle whose movement
        /// controller has not yet run GuardedFixedUpdate_Prefix reads as not loaded.
        /// </summary>
        internal static bool HasFinishedLoading(VehicleMovementController movement, VehiclePiecesController pieces)
        {
            if (!IsActive)
            {
                return pieces.IsInitialPieceActivationComplete;
            }

            SettleState state;
            return SettleStates.TryGetValue(movement, out state) && state.HasSettled;
        }

        /// <summary>
        /// Kept per movement controller. Once HasSettled turns true it never goes back, so the
        /// freeze happens only once per controller.
        /// </summary>
        private sealed class SettleState
        {
            public bool HasSettled;
            public bool HasSkippedSave;  // a hull save was skipped while the pieces were still arriving
            /// <summary>
            /// StartTime stays -1 until the first physics step after initial piece activation;
            /// ReleaseTime stays -1 until the vehicle is released.
            /// </summary>
            public float StartTime = -1f;
            public float ReleaseTime = -1f;
            public float TopSpeed;
            public bool HasLoggedTopSpeed;
            public float PhysicsStartTime = -1f;  // Time.time when the body first ran physics, for SpeedWatchSeconds
        }

        /// <summary>
        /// Pieces count as settled when initial activation is done, no pending set or replace is
        /// queued, and no piece revision has come in for QuietSeconds. Example: with the last piece
        /// at Time.time 10.0, this gives false at 11.5 and true from 12.0. A controller that never
        /// saw a revision has LastPieceTime 0, so the time test passes once Time.time reaches 2.
        /// </summary>
        private static bool HavePiecesSettled(VehiclePiecesController pieces, float now)
        {
            return pieces.IsInitialPieceActivationComplete
                   && pieces.PendingPiecesState != PendingPieceStateEnum.PendingSet
                   && pieces.PendingPiecesState != PendingPieceStateEnum.PendingReplace
                   && now - PieceStates.GetOrCreateValue(pieces).LastPieceTime >= QuietSeconds;
        }

        /// <summary>
        /// Settle state is keyed by the movement controller, since the physics prefix and
        /// IsConvexHullInitialized reach the vehicle through it.
        /// </summary>
        private static readonly ConditionalWeakTable<VehicleMovementController, SettleState> SettleStates =
            new ConditionalWeakTable<VehicleMovementController, SettleState>();

        // Counts piece revisions and remembers when the last one happened.
        [HarmonyPatch(typeof(VehiclePiecesController), nameof(VehiclePiecesController.IncrementPieceRevision))]
        [HarmonyPostfix]
        private static void IncrementPieceRevision_Postfix(VehiclePiecesController __instance)
        {
            // Each revision restarts the quiet period and raises the count that a hull must reach
            // before the vehicle can be released.
            var state = PieceStates.GetOrCreateValue(__instance);
            state.LastPieceTime = Time.time;
            state.PieceRevision++;
        }

        [HarmonyPatch(typeof(BasePiecesController), nameof(BasePiecesController.RebuildBounds))]
        [HarmonyPrefix]
        private static void RebuildBounds_Prefix(BasePiecesController __instance)
        {
            // Only vehicle pieces controllers are tracked. The (object) cast makes the null test
            // compare the reference directly instead of going through Unity's overloaded ==.
            var vehiclePieces = __instance as VehiclePiecesController;
            if ((object)vehiclePieces == null)
            {
                return;
            }

            var state = PieceStates.GetOrCreateValue(vehiclePieces);
            // Takes a snapshot of the revision the rebuild starts from. A piece that arrives while
            // the rebuild runs raises PieceRevision past it. Example: a rebuild starting at
            // revision 7 credits 7, a piece lifts the count to 8, and the vehicle keeps waiting
            // for another rebuild.
            state.BuildRevision = state.PieceRevision;
            _buildingFromPieces = vehiclePieces;
        }

        // Clears the marker also when RebuildBounds throws.
        [HarmonyPatch(typeof(BasePiecesController), nameof(BasePiecesController.RebuildBounds))]
        [HarmonyFinalizer]
        private static void RebuildBounds_Finalizer()
        {
            _buildingFromPieces = null;
        }

        [HarmonyPatch(typeof(VehiclePiecesController), nameof(VehiclePiecesController.OnConvexHullGenerated))]
        [HarmonyPostfix]
        private static void OnConvexHullGenerated_Postfix(VehiclePiecesController __instance, bool hasSucceeded)
        {
            // Hulls that failed, or were generated outside a RebuildBounds call on this same
            // controller, leave LastHullRevision untouched, so they never count as covering the
            // pieces.
            if (!hasSucceeded || _buildingFromPieces != __instance)
            {
                return;
            }

            var state = PieceStates.GetOrCreateValue(__instance);
            state.LastHullRevision = state.BuildRevision;
        }

        // Reports the hull as not initialized until the vehicle has settled.
        [HarmonyPatch(typeof(VehicleManager), nameof(VehicleManager.IsConvexHullInitialized))]
        [HarmonyPostfix]
        private static void IsConvexHullInitialized_Postfix(VehicleManager __instance, ref bool __result)
        {
            // This only turns true into false; a hull that really is uninitialized is reported
            // unchanged.
            if (!__result)
            {
                return;
            }

            var movement = __instance.MovementController;
            if (movement == null)
            {
                return;
            }

            SettleState state;
            // A vehicle with no SettleState yet, or one still waiting, reads as uninitialized even
            // though its hull exists.
            if (SettleStates.TryGetValue(movement, out state)
                && state.HasSettled)
            {
                return;
            }

            __result = false;
        }

        // Hulls are not saved while the vehicle waits for its pieces; a skipped save is remembered so the
        // hull can be saved once the vehicle is released.
        [HarmonyPatch(typeof(VehiclePiecesController), nameof(VehiclePiecesController.SaveConvexHullColliderZdoData))]
        [HarmonyPrefix]
        private static bool SaveConvexHullColliderZdoData_Prefix(VehiclePiecesController __instance)
        {
            // Without a movement controller there is no settle state to consult, so the save goes
            // ahead.
            var movement = __instance.MovementController;
            if (movement == null)
            {
                return true;
            }

            var state = SettleStates.GetOrCreateValue(movement);
            var piecesState = PieceStates.GetOrCreateValue(__instance);
            // Saving resumes once the pieces have gone quiet and, when the hull is built from the
            // pieces, the last credited hull covers them all. The skipped flag is cleared so the
            // release step does not save a second time.
            bool hullCoversPieces = __instance.selectedHullGenerationMode != BasePiecesController.HullGenerationMode.Factory
                                    || piecesState.LastHullRevision >= piecesState.PieceRevision;
            if (state.HasSettled || (HavePiecesSettled(__instance, Time.time) && hullCoversPieces))
            {
                state.HasSkippedSave = false;
                return true;
            }

            // Only the first skip of each waiting run is logged, so a long load does not flood the
            // log.
            if (!state.HasSkippedSave)
            {
                state.HasSkippedSave = true;
                Plugin.Log.LogInfo($"Vehicle {__instance.Manager?.PersistentZdoId}: not saving hulls built while its pieces are still arriving; the stored hull stays until one is built from all of them.");
            }

            // Skips the original save, so the stored hull stays as it was.
            return false;
        }

        [HarmonyPatch(typeof(VehicleMovementController), nameof(VehicleMovementController.GuardedFixedUpdate))]
        [HarmonyPrefix]
        private static bool GuardedFixedUpdate_Prefix(VehicleMovementController __instance)
        {
            // Until initial piece activation is complete, the original physics step runs untouched
            // and no settle timer starts.
            var pieces = __instance.PiecesController;
            if (pieces == null || !pieces.IsInitialPieceActivationComplete)
            {
                return true;
            }

            var state = SettleStates.GetOrCreateValue(__instance);
            if (state.HasSettled)
            {
                WatchTopSpeed(__instance, state);
                return true;
            }

            float now = Time.time;
            // StartTime is taken on the first step after activation, so MaxWaitSeconds counts from
            // there, not from when the vehicle spawned.
            if (state.StartTime < 0f)
            {
                state.StartTime = now;
            }

            var piecesState = PieceStates.GetOrCreateValue(pieces);
            bool piecesSettled = HavePiecesSettled(pieces, now);

            // When the hull is built from the pieces, the last generated hull has to cover every piece
            // revision seen so far.
            bool usingHullBuiltFromPieces = pieces.selectedHullGenerationMode == BasePiecesController.HullGenerationMode.Factory;
            // Example: with PieceRevision 12, a LastHullRevision of 12 covers the pieces and 11
            // does not. In any other hull mode this check is dropped and only the quiet period
            // matters.
            bool hullCoversPieces = !usingHullBuiltFromPieces
                                    || piecesState.LastHullRevision >= piecesState.PieceRevision;

            bool timedOut = now - state.StartTime >= MaxWaitSeconds;
            // In the waiting branch the body is made kinematic and the original step is skipped,
            // so no physics step moves the vehicle while its pieces are still arriving.
            if (!timedOut && (!piecesSettled || !hullCoversPieces))
            {
                if (piecesSettled && !hullCoversPieces)
                {
                    // Ask for a rebuild once per piece revision, and again every RebuildRetrySeconds while
                    // no hull covering all pieces has been generated.
                    if (piecesState.RebuildRequestedForRevision != piecesState.PieceRevision
                        || now - piecesState.RebuildRequestedTime >= RebuildRetrySeconds)
                    {
                        piecesState.RebuildRequestedForRevision = piecesState.PieceRevision;
                        piecesState.RebuildRequestedTime = now;
                        try
                        {
                            // A failed request is only logged. The frame still freezes the body,
                            // and because the retry time was already recorded, the next attempt
                            // waits RebuildRetrySeconds.
                            pieces.ForceRebuildBounds();
                        }
                        catch (System.Exception ex)
                        {
                            Plugin.Log.LogWarning($"Vehicle {__instance.Manager?.PersistentZdoId}: could not request a hull rebuild. {ex.Message}");
                        }
                    }
                }
                if (__instance.m_body != null)
                {
                    __instance.m_body.isKinematic = true;
                }
                return false;
            }

            if (timedOut)
            {
                // On a timeout, quiet pieces mean only the hull was missing; otherwise pieces were
                // still arriving.
                string reason = piecesSettled ? "a hull built from all its pieces" : "its pieces";
                Plugin.Log.LogWarning($"Vehicle {__instance.Manager?.PersistentZdoId} was still waiting for {reason} after {MaxWaitSeconds}s. Starting physics anyway.");
            }
            else
            {
                Plugin.Log.LogInfo($"Vehicle {__instance.Manager?.PersistentZdoId}: pieces stopped arriving and the hull was built from all of them after {now - state.StartTime:F1}s, releasing it to ValheimRAFT's physics.");
            }

            // From here on the prefix only watches the top speed and always lets the original step
            // run.
            state.HasSettled = true;
            state.ReleaseTime = now;

            // A save skipped while waiting is made now, by the owner only, from the hull built from all pieces.
            if (!timedOut && usingHullBuiltFromPieces && state.HasSkippedSave && pieces.m_zdo != null && pieces.m_zdo.IsOwner())
            {
                pieces.SaveConvexHullColliderZdoData();
            }

            // The centre of mass is recalculated once at release, with all pieces present; the
            // body check covers vehicles without a rigidbody yet.
            if (__instance.m_body != null)
            {
                __instance.UpdateCenterOfMass();
            }

            // Returning true lets the original physics step run in this same frame.
            return true;
        }

        // Logs the top speed during the first SpeedWatchSeconds of physics after release, as a warning
        // when it is above 3 m/s.
        private static void WatchTopSpeed(VehicleMovementController movement, SettleState state)
        {
            // Runs only after a release, and only once: HasLoggedTopSpeed stops it for good after
            // the log line.
            if (state.HasLoggedTopSpeed || state.ReleaseTime < 0f)
            {
                return;
            }

            var body = movement.m_body;
            if (body == null)
            {
                return;
            }

            // The watch window starts at the first step where the body is no longer kinematic, not
            // at the moment of release.
            if (state.PhysicsStartTime < 0f)
            {
                if (body.isKinematic)
                {
                    return;
                }
                state.PhysicsStartTime = Time.time;
            }

            // Kinematic steps inside the window are not sampled, but they still use up its time.
            if (!body.isKinematic)
            {
                state.TopSpeed = Mathf.Max(state.TopSpeed, body.linearVelocity.magnitude);
            }

            if (Time.time - state.PhysicsStartTime < SpeedWatchSeconds)
            {
                return;
            }

            state.HasLoggedTopSpeed = true;
            string line = $"Vehicle {movement.Manager?.PersistentZdoId}: top speed in the first {SpeedWatchSeconds:F0}s of physics was {state.TopSpeed:F1} m/s.";
            // Example: a top speed of 4.2 m/s is logged as a warning, and 2.5 m/s as info.
            if (state.TopSpeed > 3f)
            {
                Plugin.Log.LogWarning(line);
            }
            else
            {
                Plugin.Log.LogInfo(line);
            }
        }
    }
}
