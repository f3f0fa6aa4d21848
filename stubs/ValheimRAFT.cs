/*
 * Stand-in for the vehicle mod ValheimRAFT 5.1.3: only the members that this plug-in's patches
 * read, call or patch, and what the handoff at the wheel and the stored hull use, with plain
 * bodies that do what their names say, the faults that the patches mend included. The hull is
 * the extents of the pieces, each a 1 m box around its position.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using ValheimVehicles.Components;
using ValheimVehicles.Enums;
using ValheimVehicles.Shared.Constants;

namespace ValheimVehicles.Shared.Constants
{
    public static class VehicleZdoVars
    {
        public const string MBParentId = "MBParentId";
    }

    public static class PrefabNames
    {
        public const string WaterVehicle = "WaterVehicle";
        public const string AirVehicle = "AirVehicle";

        public static bool IsVehicle(string name) => name.StartsWith(WaterVehicle);
    }
}

namespace ValheimVehicles.Enums
{
    public enum PendingPieceStateEnum
    {
        None,
        PendingSet,
        PendingReplace,
    }
}

namespace ValheimVehicles.Patches
{
    public static class Teleport_Patch
    {
        // The portal that each player is teleporting to; the mod's teleport patch fills it.
        public static readonly Dictionary<Player, ZDOID> m_teleportTarget = new Dictionary<Player, ZDOID>();
    }
}

namespace ValheimVehicles.SharedScripts
{
    public class AmmoController : MonoBehaviour
    {
        public int ChangeCount;

        // A chest on the vehicle changed: the tracker shows it on its own object, which a
        // destroyed tracker no longer reaches.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnContainerChanged()
        {
            gameObject.name = $"AmmoController ({++ChangeCount} changes)";
        }
    }
}

namespace ValheimVehicles.Components
{
    public class VehicleManager : MonoBehaviour
    {
        public static readonly Dictionary<int, VehicleManager> VehicleInstances = new Dictionary<int, VehicleManager>();
        public int PersistentZdoId;
        public Controllers.VehicleMovementController MovementController;
        public Controllers.VehiclePiecesController PiecesController;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsConvexHullInitialized()
        {
            return PiecesController != null && PiecesController.convexHullBounds.size.sqrMagnitude > 0f;
        }
    }
}

namespace ValheimVehicles.Controllers
{
    public class BasePiecesController : MonoBehaviour
    {
        public enum HullGenerationMode
        {
            LocalizedBounds,
            Factory,
        }

        public HullGenerationMode selectedHullGenerationMode = HullGenerationMode.Factory;
        public readonly List<ZNetView> m_pieces = new List<ZNetView>();
        public Bounds convexHullBounds;

        public Bounds GetPiecesBounds()
        {
            var bounds = new Bounds();
            for (int i = 0; i < m_pieces.Count; i++)
            {
                var half = Vector3.one * 0.5f;
                var position = m_pieces[i].transform.position;
                if (i == 0)
                {
                    bounds.min = position - half;
                    bounds.max = position + half;
                }
                bounds.Encapsulate(position - half);
                bounds.Encapsulate(position + half);
            }
            return bounds;
        }

        // Builds the hull from the pieces; without pieces there is nothing to build.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RebuildBounds()
        {
            bool hasSucceeded = m_pieces.Count > 0;
            if (hasSucceeded)
            {
                convexHullBounds = GetPiecesBounds();
            }
            OnBoundsRebuilt(hasSucceeded);
        }

        protected virtual void OnBoundsRebuilt(bool hasSucceeded)
        {
        }
    }

    public class VehiclePiecesController : BasePiecesController
    {
        // A saved hull holds at most 255 triangles; each piece's box takes 12.
        private const int MaxSavedTriangles = 255;
        private const string HullMinKey = "ConvexHullMin";
        private const string HullMaxKey = "ConvexHullMax";

        public VehicleManager Manager;
        public VehicleMovementController MovementController;
        public ZDO m_zdo;
        public bool IsInitialPieceActivationComplete;
        public PendingPieceStateEnum PendingPiecesState;
        public readonly List<ZNetView> m_ramPieces = new List<ZNetView>();
        public int PieceRevision;

        public void AddPiece(ZNetView piece)
        {
            piece.transform.parent = transform;
            piece.GetZDO().Set(VehicleZdoVars.MBParentId, Manager.PersistentZdoId);
            m_pieces.Add(piece);
            IncrementPieceRevision();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void IncrementPieceRevision()
        {
            PieceRevision++;
        }

        // A loaded vehicle takes the hull stored with it, or builds one when none is stored.
        public void CompleteInitialActivation()
        {
            if (!LoadConvexHullFromZdo())
            {
                RebuildBounds();
            }
            IsInitialPieceActivationComplete = true;
        }

        public void ForceRebuildBounds()
        {
            RebuildBounds();
        }

        protected override void OnBoundsRebuilt(bool hasSucceeded)
        {
            OnConvexHullGenerated(hasSucceeded);
        }

        // The owner stores each new hull with the vehicle.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnConvexHullGenerated(bool hasSucceeded)
        {
            if (hasSucceeded && m_zdo != null && m_zdo.IsOwner())
            {
                SaveConvexHullColliderZdoData();
            }
        }

        // A hull too large to save is dropped, and the older stored hull stays.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveConvexHullColliderZdoData()
        {
            if (m_pieces.Count * 12 > MaxSavedTriangles)
            {
                return;
            }
            m_zdo.Set(HullMinKey, convexHullBounds.min);
            m_zdo.Set(HullMaxKey, convexHullBounds.max);
        }

        // Returns false when no hull is stored on the vehicle's ZDO.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool LoadConvexHullFromZdo()
        {
            if (m_zdo == null || !m_zdo.Has(HullMinKey))
            {
                return false;
            }
            convexHullBounds = new Bounds { min = m_zdo.GetVec3(HullMinKey, Vector3.zero), max = m_zdo.GetVec3(HullMaxKey, Vector3.zero) };
            return true;
        }

        // Writes each portal's rotation on every game, owner or not.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncVehiclePortals()
        {
            foreach (var piece in m_pieces)
            {
                if (piece.GetComponent<TeleportWorld>() != null)
                {
                    piece.GetZDO().SetRotation(piece.transform.rotation);
                }
            }
        }
    }

    public class VehicleMovementController : MonoBehaviour
    {
        public Rigidbody m_body;
        public VehicleManager Manager;
        public VehiclePiecesController PiecesController;
        public long m_wheelUser;   // character id of the player at the wheel, 0 when it is free
        public bool m_hasControl;  // set by the answer to a granted request

        // The centre of mass is the average of the pieces' positions.
        public void UpdateCenterOfMass()
        {
            var pieces = PiecesController.m_pieces;
            var sum = Vector3.zero;
            foreach (var piece in pieces)
            {
                sum += piece.transform.position;
            }
            m_body.centerOfMass = pieces.Count > 0 ? sum * (1f / pieces.Count) : Vector3.zero;
        }

        // One physics step: the vehicle's physics takes the body and moves it at its velocity.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GuardedFixedUpdate()
        {
            if (m_body == null)
            {
                return;
            }
            m_body.isKinematic = false;
            m_body.transform.position += m_body.linearVelocity * Time.fixedDeltaTime;
        }

        // The server's side of taking the wheel: sender is the requesting connection, playerId
        // the character id of its player. Control goes to the player when the wheel is free, and
        // the vehicle, its pieces and its ram are handed over with it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_RequestControl(long sender, long playerId)
        {
            bool granted = m_wheelUser == 0 || m_wheelUser == playerId;
            if (granted)
            {
                m_wheelUser = playerId;
                PiecesController.m_zdo.SetOwner(playerId);
                foreach (var piece in PiecesController.m_pieces)
                {
                    piece.GetZDO().SetOwner(playerId);
                }
                foreach (var ram in PiecesController.m_ramPieces)
                {
                    ram.GetZDO().SetOwner(playerId);
                }
            }
            RPC_RequestResponse(sender, granted);
        }

        // The answer to a request: the local player is told, and with control granted the
        // vehicle's stored hull is loaded.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_RequestResponse(long sender, bool granted)
        {
            Player.m_localPlayer.Message(granted ? "You have the wheel." : "Someone else has the wheel.");
            m_hasControl = granted;
            if (granted)
            {
                PiecesController.LoadConvexHullFromZdo();
            }
        }
    }
}
