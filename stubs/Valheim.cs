/*
 * Stand-in for the game's own types (global namespace): the player's teleport, the network
 * objects (ZDO, ZDOID, ZDOMan), the scene of loaded objects (ZNetScene, ZNetView) and the
 * portal component. Nothing goes over a network: every game shares one ZDOMan here, and the
 * session id says which game this is.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private bool m_teleporting;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        m_teleporting = true;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    // Shows a message on the player's screen; here it is printed.
    public void Message(string text)
    {
        System.Console.Out.WriteLine($"[{name}] {text}");
    }

    // Called each frame while teleporting: the player stays in the loading screen until the area
    // around the target is ready, then stands at the target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting || !ZNetScene.instance.IsAreaReady(m_teleportTargetPos))
        {
            return;
        }
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_teleporting = false;
    }
}

public readonly struct ZDOID
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public static ZDOID None => default;

    public bool IsNone() => UserID == 0 && ID == 0;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object other) => other is ZDOID id && id == this;
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOVars
{
    public const string s_tag = "tag";
}

public class ZDOExtraData
{
    public enum ConnectionType
    {
        None,
        Portal,
    }
}

// One networked object's data. Every write raises DataRevision, which is how the network tells
// a newer copy from an older one.
public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private int m_prefab;
    public ZDOID m_uid;
    public uint DataRevision { get; private set; }

    public ZDO(ZDOID uid, Vector3 position, int prefab)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
    }

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public int GetInt(string key, int defaultValue = 0) => m_values.TryGetValue(key, out var v) ? (int)v : defaultValue;
    public string GetString(string key, string defaultValue = "") => m_values.TryGetValue(key, out var v) ? (string)v : defaultValue;
    public Vector3 GetVec3(string key, Vector3 defaultValue) => m_values.TryGetValue(key, out var v) ? (Vector3)v : defaultValue;
    public bool Has(string key) => m_values.ContainsKey(key);
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out var id) ? id : ZDOID.None;

    public void Set(string key, int value) => Write(() => m_values[key] = value);
    public void Set(string key, string value) => Write(() => m_values[key] = value);
    public void Set(string key, Vector3 value) => Write(() => m_values[key] = value);
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => Write(() => m_connections[type] = target);
    public void SetRotation(Quaternion rotation) => Write(() => m_rotation = rotation);
    public void SetOwner(long owner) => Write(() => m_owner = owner);

    private void Write(System.Action change)
    {
        change();
        DataRevision++;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance.m_sessionID;
    public IEnumerable<ZDO> Objects => m_objectsByID.Values;

    // A new object is owned by the game that creates it.
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
}

// The loaded objects of the scene, each the instance of a networked object, and the prefabs
// they are made from.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private const float AreaRadius = 64f;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    public int AddPrefab(GameObject prefab)
    {
        int hash = System.StringComparer.Ordinal.GetHashCode(prefab.name);
        m_namedPrefabs[hash] = prefab;
        return hash;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out var view) ? view : null;

    // Makes go the loaded instance of zdo.
    public ZNetView CreateObject(ZDO zdo, GameObject go)
    {
        var view = go.AddComponent<ZNetView>();
        view.m_zdo = zdo;
        go.transform.position = zdo.GetPosition();
        go.transform.rotation = zdo.GetRotation();
        m_instances[zdo] = view;
        return view;
    }

    // An area is ready once every networked object near the point has been loaded.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAreaReady(Vector3 point)
    {
        return ZDOMan.instance.Objects.All(zdo => (zdo.GetPosition() - point).sqrMagnitude > AreaRadius * AreaRadius || FindInstance(zdo) != null);
    }
}

public class TeleportWorld : MonoBehaviour
{
    public float m_exitDistance = 1f;
}
