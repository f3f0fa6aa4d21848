/*
 * Tests the vehicle patches on a Vehicle built as ValheimRAFT assembles one (id 7 unless given):
 * taking the wheel hands ownership of the vehicle, its pieces and rams to the sender, a loading
 * vehicle stays kinematic until its pieces have been quiet for 2 s and a hull covers them, hull
 * saves are held meanwhile, rebuilds are retried, the centre of mass follows each hull, destroyed
 * ammo trackers are skipped, and stored hulls are checked against the pieces. Time only moves
 * through Time.time and Vehicle.Step.
 */
using HarmonyLib;
using UnityEngine;
using ValheimVehicles.Controllers;
using ValheimVehicles.SharedScripts;
using Xunit;

namespace RaftNpsBridge.Tests
{
    public class VehicleTests
    {
        [Fact]
        public void TakingTheWheel_GivesVehiclePiecesAndRamToTheSendersConnection_AndTellsThePlayer()
        {
            Harness.Wake();
            var vehicle = new Vehicle();
            var piece = vehicle.AddPiece(Vector3.zero);
            var ram = Harness.Spawn("ram", Vector3.zero);
            vehicle.Pieces.m_ramPieces.Add(ram);
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();

            // 42 is the sender that should end up owning everything.
            var log = Harness.Capture(() => vehicle.Movement.RPC_RequestControl(42L, 9001L));

            Assert.Equal(42L, vehicle.Zdo.GetOwner());
            Assert.Equal(42L, piece.GetZDO().GetOwner());
            Assert.Equal(42L, ram.GetZDO().GetOwner());
            // A local player exists here, so the message is shown to them.
            Assert.Contains("[Player] You have the wheel.", log);
        }

        [Fact]
        public void ARefusedRequest_ChangesNoOwner()
        {
            Harness.Wake();
            var vehicle = new Vehicle();
            var piece = vehicle.AddPiece(Vector3.zero);
            // Another user (5) already holds the wheel, so the request is refused.
            vehicle.Movement.m_wheelUser = 5L;

            vehicle.Movement.RPC_RequestControl(42L, 9001L);

            // 1 is the session Wake created, which made every ZDO here.
            Assert.Equal(1L, vehicle.Zdo.GetOwner());
            Assert.Equal(1L, piece.GetZDO().GetOwner());
            Assert.False(vehicle.Movement.m_hasControl);
        }

        [Fact]
        public void OnADedicatedServer_TheHandoffCompletesWithoutAPlayerMessage()
        {
            Harness.Wake();
            var vehicle = new Vehicle();

            // Wake leaves no local player, as on a dedicated server, yet control is still granted.
            vehicle.Movement.RPC_RequestControl(42L, 9001L);

            Assert.True(vehicle.Movement.m_hasControl);
        }

        [Fact]
        public void ALoadingVehicle_StaysFrozenUntilQuietAndCovered_ThenReleasesAndWatchesItsSpeed()
        {
            Harness.Wake();
            var vehicle = new Vehicle();
            vehicle.AddPiece(Vector3.zero);
            vehicle.AddPiece(new Vector3(4f, 0f, 0f));
            vehicle.Pieces.CompleteInitialActivation();
            vehicle.Body.linearVelocity = new Vector3(0f, 0f, 4f);
            Time.time = 1f;
            // This piece arrives at 1 s, so the quiet period runs until 3 s.
            vehicle.AddPiece(new Vector3(2f, 3f, 0f));

            vehicle.Step(1.5f);
            Assert.True(vehicle.Body.isKinematic);
            // The 4 m/s velocity has not moved the vehicle while it is kinematic.
            Assert.Equal(0f, vehicle.Body.transform.position.z);
            Assert.False(vehicle.Manager.IsConvexHullInitialized());

            // Quiet, but the hull predates the last piece: a rebuild is asked for and it waits.
            vehicle.Step(3f);
            // Pieces 1 m tall from y 0 to 3 span -0.5 to 3.5, a 4 m hull.
            Assert.Equal(4f, vehicle.Pieces.convexHullBounds.size.y);
            Assert.True(vehicle.Body.isKinematic);

            Assert.Contains("releasing it to ValheimRAFT's physics", vehicle.Step(3.5f));
            Assert.False(vehicle.Body.isKinematic);
            // Once released, the stored 4 m/s carries it forward along +z.
            Assert.True(vehicle.Body.transform.position.z > 0f);
            // The mean piece height, (0 + 0 + 3) / 3 = 1.
            Assert.Equal(1f, vehicle.Body.centerOfMass.y);
            Assert.True(vehicle.Manager.IsConvexHullInitialized());

            vehicle.Step(3.6f);
            // The speed report comes on the step at 8.6, 5 s after the step at 3.6; 4.0 m/s is the
            // velocity set at load.
            Assert.Contains("[Warning:RaftNpsBridge] Vehicle 7: top speed in the first 5s of physics was 4.0 m/s.", vehicle.Step(8.6f));
        }

        [Fact]
        public void HullSaves_AreHeldWhilePiecesArrive_AndTheOwnerMakesTheSkippedOneAtRelease()
        {
            Harness.Wake();
            var owned = new Vehicle(7);
            var other = new Vehicle(8);
            // Vehicle 8 is owned by another game, so this one must not save its hull.
            other.Zdo.SetOwner(99L);
            var log = Harness.Capture(() =>
            {
                foreach (var vehicle in new[] { owned, other })
                {
                    vehicle.AddPiece(Vector3.zero);
                    vehicle.Pieces.CompleteInitialActivation();
                    // At 1 s the pieces have been quiet for only 1 s, so hull saves are still
                    // held.
                    vehicle.Step(1f);
                }
            });
            Assert.Contains("Vehicle 7: not saving hulls built while its pieces are still arriving", log);
            Assert.False(owned.Zdo.Has("ConvexHullMin"));

            owned.Step(2f);
            other.Step(2f);

            // At 2 s the owned vehicle writes the hull it skipped; the other still has none.
            Assert.True(owned.Zdo.Has("ConvexHullMin"));
            Assert.False(other.Zdo.Has("ConvexHullMin"));
        }

        /// <summary>
        /// Counts RebuildBounds calls through a static Harmony postfix.
        /// </summary>
        private static int _rebuilds;
        private static void CountRebuild() => _rebuilds++;

        [Fact]
        public void WithoutACoveringHull_ARebuildIsAskedEvery3s_UntilTheWaitTimesOutAt30s()
        {
            Harness.Wake();
            var vehicle = new Vehicle();
            vehicle.Pieces.CompleteInitialActivation();
            var counter = new Harmony("tests.count");
            counter.Patch(AccessTools.Method(typeof(BasePiecesController), nameof(BasePiecesController.RebuildBounds)),
                postfix: new HarmonyMethod(typeof(VehicleTests), nameof(CountRebuild)));
            try
            {
                _rebuilds = 0;
                vehicle.Step(10f);
                vehicle.Step(12f);
                // One rebuild was asked for at 10 s; 12 s is within 3 s of it.
                Assert.Equal(1, _rebuilds);
                vehicle.Step(13f);
                // At 13 s, 3 s after the last request, a second rebuild is asked for.
                Assert.Equal(2, _rebuilds);
                Assert.True(vehicle.Body.isKinematic);

                // By 40 s the 30 s wait from loading at 0 has run out, so the vehicle is released
                // anyway.
                var log = vehicle.Step(40f);
                Assert.Contains("[Warning:RaftNpsBridge] Vehicle 7 was still waiting for a hull built from all its pieces after 30s.", log);
                Assert.False(vehicle.Body.isKinematic);
            }
            finally
            {
                counter.UnpatchAll("tests.count");
            }
        }

        [Fact]
        public void EachSuccessfulHull_RecalculatesTheCentreOfMass_AndAFailedOneChangesNothing()
        {
            Harness.Wake();
            var vehicle = new Vehicle();
            vehicle.Body.centerOfMass = new Vector3(5f, 5f, 5f);
            // With no pieces the hull cannot be built, so the centre of mass stays at 5.
            vehicle.Pieces.RebuildBounds();
            Assert.Equal(5f, vehicle.Body.centerOfMass.x);

            vehicle.AddPiece(Vector3.zero);
            vehicle.AddPiece(new Vector3(2f, 0f, 0f));
            vehicle.Pieces.RebuildBounds();

            // Mean x of pieces at 0 and 2 is 1.
            Assert.Equal(1f, vehicle.Body.centerOfMass.x);
        }

        [Fact]
        public void AChestChange_ThatReachesADestroyedAmmoTracker_IsSkipped()
        {
            Harness.Wake();
            var live = new GameObject("cannon").AddComponent<AmmoController>();
            var removed = new GameObject("cannon").AddComponent<AmmoController>();
            Object.Destroy(removed);

            live.OnContainerChanged();
            removed.OnContainerChanged();

            Assert.Equal(1, live.ChangeCount);
            // The destroyed tracker's change is never counted.
            Assert.Equal(0, removed.ChangeCount);
        }

        /// <summary>
        /// A vehicle of 22 pieces in a row, 22 m long, too large for ValheimRAFT to save, with an
        /// older stored hull that reaches storedLength metres.
        /// </summary>
        private static Vehicle LongVehicleWithStoredHull(float storedLength)
        {
            var vehicle = new Vehicle();
            for (int i = 0; i < 22; i++)
            {
                // Pieces 1 m wide at x 0 to 21 give a hull from -0.5 to 21.5, 22 m long.
                vehicle.AddPiece(new Vector3(i, 0f, 0f));
            }
            vehicle.Zdo.Set("ConvexHullMin", new Vector3(-0.5f, -0.5f, -0.5f));
            // The stored hull runs from -0.5 to storedLength - 0.5, so it is storedLength metres
            // long.
            vehicle.Zdo.Set("ConvexHullMax", new Vector3(storedLength - 0.5f, 0.5f, 0.5f));
            return vehicle;
        }

        [Fact]
        public void AStoredHullMoreThan1mShort_IsReplacedAtLoad_AndRefusedAtTheWheel()
        {
            Harness.Wake();
            // 4 m stored against 22 m built is 18 m short.
            var vehicle = LongVehicleWithStoredHull(4f);

            var log = vehicle.LoadAndSettle();
            Assert.Contains("Vehicle 7: stored hull (4.0, 1.0, 1.0) m, hull built from its pieces (22.0, 1.0, 1.0) m, more than 1 m short", log);
            Assert.Equal(22f, vehicle.Pieces.convexHullBounds.size.x);

            log = Harness.Capture(() => vehicle.Movement.RPC_RequestControl(42L, 9001L));
            Assert.Contains("refused the stored hull (4.0, 1.0, 1.0) m", log);
            // The refusal at the wheel keeps the 22 m hull built from the pieces.
            Assert.Equal(22f, vehicle.Pieces.convexHullBounds.size.x);
        }

        [Fact]
        public void AStoredHullWithin1m_IsAcceptedOnceLoaded()
        {
            Harness.Wake();
            // 21.5 m stored is only 0.5 m short, so it is kept.
            var vehicle = LongVehicleWithStoredHull(21.5f);
            vehicle.LoadAndSettle();

            var log = Harness.Capture(() => vehicle.Pieces.LoadConvexHullFromZdo());

            Assert.DoesNotContain("refused", log);
            Assert.Equal(21.5f, vehicle.Pieces.convexHullBounds.size.x);
        }
    }
}
