// Stand-in for the game's network layer (ZNet, ZNetView, ZDO, ZPackage, ZNetScene), one process that is both server and client.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

// The id of a networked object: the session that made it and a running number.
public struct ZDOID
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public override string ToString() => UserID + ":" + ID;
}

// A networked object's data: values keyed by string or by hash, owner, position and rotation.
public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private Vector3 m_position;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, long owner)
    {
        m_uid = uid;
        m_owner = owner;
    }

    // Host-facing: the session that owns this object.
    public long GetOwner() => m_owner;

    public void SetOwner(long uid) => m_owner = uid;

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos) => m_position = pos;

    // The rotation is not kept: nothing here reads it back.
    public void SetRotation(Quaternion rot)
    {
    }

    // String keys share the table with hash keys, as the game hashes its names.
    public void Set(string name, float value) => m_values[ZNet.Hash(name)] = value;
    public void Set(string name, long value) => m_values[ZNet.Hash(name)] = value;
    public void Set(string name, bool value) => m_values[ZNet.Hash(name)] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, byte[] value) => m_values[hash] = value;

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(ZNet.Hash(name), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(ZNet.Hash(name), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(ZNet.Hash(name), defaultValue);

    public float GetFloat(int hash, float defaultValue = 0f) =>
        m_values.TryGetValue(hash, out object v) && v is float f ? f : defaultValue;

    public int GetInt(int hash, int defaultValue = 0) =>
        m_values.TryGetValue(hash, out object v) ? (v is int i ? i : v is bool b ? (b ? 1 : 0) : defaultValue) : defaultValue;

    public long GetLong(int hash, long defaultValue = 0L) =>
        m_values.TryGetValue(hash, out object v) ? (v is long l ? l : v is int i ? i : defaultValue) : defaultValue;

    public bool GetBool(int hash, bool defaultValue = false) =>
        m_values.TryGetValue(hash, out object v) ? (v is bool b ? b : v is int i ? i != 0 : defaultValue) : defaultValue;

    public byte[] GetByteArray(int hash, byte[] defaultValue = null) =>
        m_values.TryGetValue(hash, out object v) && v is byte[] a ? a : defaultValue;
}

// The string hashes of the game's well-known ZDO keys.
public static class ZDOVars
{
    public static readonly int s_inUse = ZNet.Hash("inUse");
    public static readonly int s_items = ZNet.Hash("items");
}

// The network: session ids, every ZDO in the world, and the players' ZDOs.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private static readonly Dictionary<ZDOID, ZDO> s_zdos = new Dictionary<ZDOID, ZDO>();
    private static long s_localUid = 1;
    private static long s_currentUid = 1;
    private static long s_nextPeer = 2;
    private static uint s_nextId = 1;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The session id of whoever is running code now: this machine's, unless the host runs code as another peer.
    public static long GetUID() => s_currentUid;

    // Host-facing: this machine's own session id.
    public static long LocalUID => s_localUid;

    // Host-facing: a fresh session id for another peer (a second player).
    public static long NewPeer() => s_nextPeer++;

    // Host-facing: runs act as the peer uid, so the RPCs and ZDOs it makes carry that id.
    public static void As(long uid, Action act)
    {
        long before = s_currentUid;
        s_currentUid = uid;
        try
        {
            act();
        }
        finally
        {
            s_currentUid = before;
        }
    }

    // The players' ZDOs, their positions taken from their transforms.
    public List<ZDO> GetAllCharacterZDOS()
    {
        List<ZDO> result = new List<ZDO>();
        foreach (Player player in Object.Live<Player>())
        {
            ZNetView view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) continue;
            ZDO zdo = view.GetZDO();
            zdo.SetPosition(player.transform.position);
            result.Add(zdo);
        }
        return result;
    }

    internal static ZDO CreateZDO(Vector3 pos)
    {
        ZDO zdo = new ZDO(new ZDOID(s_currentUid, s_nextId++), s_currentUid);
        zdo.SetPosition(pos);
        s_zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    internal static void Forget(ZDO zdo) => s_zdos.Remove(zdo.m_uid);

    // Clears the network's statics (World.Reset calls it).
    internal static void Reset()
    {
        instance = null;
        ZNetScene.instance = null;
        s_zdos.Clear();
        s_localUid = 1;
        s_currentUid = 1;
        s_nextPeer = 2;
        s_nextId = 1;
    }

    // A stable string hash, the same in every run.
    internal static int Hash(string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text ?? "") hash = hash * 33 + c;
            return hash;
        }
    }
}

// An object's link to its ZDO, and the RPCs registered on it.
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_rpcs = new Dictionary<string, Action<long, object[]>>();

    private void Awake()
    {
        Init();
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNet.Forget(m_zdo);
        m_zdo = null;
    }

    // Makes the ZDO from the transform, owned by the current session; also on first use, if Awake has not run yet.
    private void Init()
    {
        if (m_zdo == null && this != null && gameObject.activeInHierarchy)
            m_zdo = ZNet.CreateZDO(transform.position);
    }

    public bool IsValid()
    {
        Init();
        return m_zdo != null;
    }

    public ZDO GetZDO()
    {
        Init();
        return m_zdo;
    }

    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZNet.GetUID();

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZNet.GetUID());
    }

    public void Register(string name, Action<long> f) =>
        m_rpcs[name] = (s, a) => f(s);

    public void Register<T>(string name, Action<long, T> f) =>
        m_rpcs[name] = (s, a) => f(s, Arg<T>(a, 0));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_rpcs[name] = (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1));

    // To the owner: the handler runs at once, as the owner, with the caller's id as sender.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        Deliver(m_zdo.GetOwner(), method, parameters);
    }

    // To one peer (run as that peer) or to Everybody (run once, as the caller: one process holds every copy).
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        Deliver(target == Everybody ? ZNet.GetUID() : target, method, parameters);
    }

    private void Deliver(long runAs, string method, object[] parameters)
    {
        if (!m_rpcs.TryGetValue(method, out Action<long, object[]> handler)) return;
        long sender = ZNet.GetUID();
        ZNet.As(runAs, () => handler(sender, parameters ?? Array.Empty<object>()));
    }

    private static T Arg<T>(object[] args, int i)
    {
        object v = i < args.Length ? args[i] : null;
        if (v is T t) return t;
        if (v == null) return default;
        return (T)Convert.ChangeType(v, typeof(T));
    }
}

// Keeps the owner's position in its ZDO.
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncBodyVelocity;

    private void LateUpdate()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsOwner()) return;
        if (m_syncPosition) view.GetZDO().SetPosition(transform.position);
    }
}

// A binary writer and reader over a byte array, as the game saves inventories.
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data)
        : this()
    {
        m_stream.Write(data ?? Array.Empty<byte>(), 0, data?.Length ?? 0);
        m_stream.Position = 0;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
}

// The game's table of networked prefabs by name.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name)
    {
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null && prefab.name == name) return prefab;
        return null;
    }

    // Host-facing: adds a prefab to the table.
    public void AddPrefab(GameObject prefab)
    {
        if (prefab != null && !m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
    }
}
