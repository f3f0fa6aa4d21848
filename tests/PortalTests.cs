/*
 * Checks how portals built on a vehicle treat a player who teleports to them: the arrival is held
 * until the vehicle has loaded or 60 s have passed, and only the game that owns a portal writes
 * its rotation. Each test wakes a fresh session-1 world through Harness, builds a Vehicle, adds a
 * portal piece and drives the player's private UpdateTeleport one frame at a time, setting
 * Time.time itself so waits and timeouts fall at exact seconds.
 */
using System.Reflection;
using UnityEngine;
using ValheimVehicles.Patches;
using Xunit;

namespace RaftNpsBridge.Tests
{
    public class PortalTests
    {
        private static ZNetView AddPortal(Vehicle vehicle, Vector3 position)
        {
            var portal = Harness.Spawn("portal_wood", position);
            // With a 2 m exit distance, the tests expect the player to land 2 m along the portal's
            // +z from its position, keeping the target's height.
            portal.gameObject.AddComponent<TeleportWorld>().m_exitDistance = 2f;
            vehicle.Pieces.AddPiece(portal);
            return portal;
        }

        private static Player TeleportingPlayer(ZNetView portal, Vector3 target)
        {
            var player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = player;
            // The player's frames run before the teleport starts, as in the game.
            Frame(player, Time.time);
            // Ties this player's teleport to the portal's ZDO id, so its arrival can be matched
            // with the portal on the vehicle.
            Teleport_Patch.m_teleportTarget[player] = portal.GetZDO().m_uid;
            player.TeleportTo(target, Quaternion.identity, true);
            return player;
        }

        // One frame of the player's teleport, as Unity calls it.
        private static string Frame(Player player, float time)
        {
            Time.time = time;
            // UpdateTeleport is a non-public instance method, so it is reached by reflection; each
            // call passes a 0.02 s frame.
            var update = typeof(Player).GetMethod("UpdateTeleport", BindingFlags.Instance | BindingFlags.NonPublic);
            return Harness.Capture(() => update.Invoke(player, new object[] { 0.02f }));
        }

        [Fact]
        public void AnArrival_WaitsForTheVehicleToLoad_ThenLandsAtThePortalsCurrentExit()
        {
            Harness.Wake();
            var vehicle = new Vehicle();
            var portal = AddPortal(vehicle, new Vector3(10f, 0f, 0f));
            var player = TeleportingPlayer(portal, new Vector3(10f, 1f, 3f));
            // Loading completes at time 0, so the pieces have been quiet for 2 s only from time 2.
            vehicle.Pieces.CompleteInitialActivation();

            // At 0.5 s the vehicle is still settling, so the player stays mid-teleport.
            Assert.Contains("arrival waits until the vehicle has loaded", Frame(player, 0.5f));
            Assert.True(player.IsTeleporting());

            // The vehicle moves while it loads.
            portal.transform.position = new Vector3(12f, 0f, 0f);
            // Steps at 1 s and 2 s settle the vehicle, as LoadAndSettle does.
            vehicle.Step(1f);
            vehicle.Step(2f);
            Assert.Contains("Vehicle 7 has loaded after", Frame(player, 2.1f));

            Assert.False(player.IsTeleporting());
            // 12 is the moved portal's x, 1 the target's y and 2 the exit distance along +z: the
            // landing uses the exit at arrival, not at departure.
            Assert.Equal("(12.0, 1.0, 2.0)", player.transform.position.ToString());
        }

        [Fact]
        public void AnArrival_IsLetGoAfter60s_AndATargetFarFromTheExitIsLeftAlone()
        {
            Harness.Wake();
            var vehicle = new Vehicle();
            var portal = AddPortal(vehicle, new Vector3(10f, 0f, 0f));
            var player = TeleportingPlayer(portal, new Vector3(10f, 1f, 3f));

            // Initial activation is never completed here, so only the 60 s limit can end the wait.
            Frame(player, 0f);
            Assert.True(player.IsTeleporting());
            Assert.Contains("had not loaded after 60s", Frame(player, 60f));
            // Even after timing out, the player lands at the exit of the portal at x 10.
            Assert.Equal("(10.0, 1.0, 2.0)", player.transform.position.ToString());

            Frame(player, 61f);
            // A second teleport, to a spot about 90 m from the exit, is not moved.
            player.TeleportTo(new Vector3(100f, 0f, 0f), Quaternion.identity, true);
            Frame(player, 62f);
            Assert.Equal("(100.0, 0.0, 0.0)", player.transform.position.ToString());
        }

        [Fact]
        public void OnlyThePortalsOwner_WritesItsRotation_AndLinkChangesAreLogged()
        {
            Harness.Wake();
            var vehicle = new Vehicle();
            var portal = AddPortal(vehicle, Vector3.zero);
            var zdo = portal.GetZDO();
            zdo.Set(ZDOVars.s_tag, "home");
            // Owner 99 is not session 1, so this game does not own the portal.
            zdo.SetOwner(99L);
            portal.transform.rotation = new Quaternion(0f, 0.7071f, 0f, 0.7071f);
            // An unchanged DataRevision after the sync shows no rotation was written.
            uint revision = zdo.DataRevision;

            var log = Harness.Capture(vehicle.Pieces.SyncVehiclePortals);
            Assert.Equal(revision, zdo.DataRevision);
            Assert.Contains($"Portal 'home' on a vehicle ({zdo.m_uid}): not linked; another player or the server owns it.", log);

            var other = Harness.Spawn("portal_wood", Vector3.zero).GetZDO();
            zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
            // Owner 1 is the session Wake created, so this game now writes the portal.
            zdo.SetOwner(1L);
            log = Harness.Capture(vehicle.Pieces.SyncVehiclePortals);
            Assert.Equal(0.7071f, zdo.GetRotation().y);
            Assert.Contains($"linked to {other.m_uid}; this game owns it.", log);
            // A third sync with no link change logs nothing.
            Assert.Equal("", Harness.Capture(vehicle.Pieces.SyncVehiclePortals));
        }
    }
}
