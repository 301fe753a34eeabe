// Stand-in for the game's networking and world objects (global namespace, as in the game): the
// server (ZNet) and its peers, routed RPCs, packages that really serialize, ZDOs and their manager,
// the scene's prefabs and network views, and the platform's user id (Splatform). This process is
// always the server; a remote peer is a record whose incoming calls the host hands in and whose
// outgoing calls are printed. A remote client's code that this process runs for it (ZNet.AsClient)
// runs under that client's uid.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// A hash of the text that is the same in every run (unlike string.GetHashCode).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public class World
{
    public string m_name = "";
    public long m_uid;
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }

    /// A package read from its start, holding what another package wrote.
    public ZPackage(byte[] data) : this() { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }

    public byte[] GetArray() => m_stream.ToArray();

    // Each value goes out behind a one-letter type tag, so a reader that reads another type than
    // was written fails at once.
    private BinaryWriter W(char tag) { m_writer.Write(tag); return m_writer; }
    private BinaryReader R(char tag)
    {
        char got = m_reader.ReadChar();
        if (got != tag) throw new InvalidDataException($"ZPackage: read '{tag}' where '{got}' was written");
        return m_reader;
    }

    public void Write(int v) => W('i').Write(v);
    public void Write(long v) => W('l').Write(v);
    public void Write(float v) => W('f').Write(v);
    public void Write(bool v) => W('b').Write(v);
    public void Write(string v) => W('s').Write(v ?? "");
    public void Write(ZDOID v) { W('z').Write(v.UserID); m_writer.Write(v.ID); }

    public int ReadInt() => R('i').ReadInt32();
    public long ReadLong() => R('l').ReadInt64();
    public float ReadSingle() => R('f').ReadSingle();
    public bool ReadBool() => R('b').ReadBoolean();
    public string ReadString() => R('s').ReadString();
    public ZDOID ReadZDOID() => new ZDOID(R('z').ReadInt64(), m_reader.ReadUInt32());

    /// Every value the package holds, in order, read from a copy.
    public List<object> Values()
    {
        var copy = new ZPackage(GetArray());
        var list = new List<object>();
        while (copy.m_stream.Position < copy.m_stream.Length)
        {
            switch ((char)copy.m_stream.GetBuffer()[copy.m_stream.Position])
            {
                case 'i': list.Add(copy.ReadInt()); break;
                case 'l': list.Add(copy.ReadLong()); break;
                case 'f': list.Add(copy.ReadSingle()); break;
                case 'b': list.Add(copy.ReadBool()); break;
                case 's': list.Add(copy.ReadString()); break;
                default: list.Add(copy.ReadZDOID()); break;
            }
        }
        return list;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public static ZDOID None => default;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly int m_prefab;
    private Vector3 m_position;
    private long m_owner;
    internal bool m_valid = true;
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();

    internal ZDO(ZDOID uid, int prefab, Vector3 position) { m_uid = uid; m_prefab = prefab; m_position = position; m_owner = uid.UserID; }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 p) => m_position = p;
    public Quaternion GetRotation() => Quaternion.identity;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;

    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_longs.TryGetValue(hash, out var v) ? (int)v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_longs.TryGetValue(hash, out var v) ? v != 0L : defaultValue;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, bool value) => m_longs[hash] = value ? 1L : 0L;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    public uint m_nextUid = 1u;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    /// The remote client whose code runs at the moment (ZNet.AsClient), else 0.
    internal static long s_client;

    public static long GetSessionID() => s_client != 0L ? s_client : instance.m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), prefab, position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var z) ? z : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZDOMan.GetSessionID();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;

    /// A live object for a ZDO: the view is tied to it, and found again by FindInstance.
    public ZNetView AddInstance(GameObject go, ZDO zdo)
    {
        var view = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
        view.m_zdo = zdo;
        m_instances[zdo] = view;
        return view;
    }

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out var v) && v != null ? v : null;

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.m_zdo != null)
        {
            m_instances.Remove(view.m_zdo);
            ZDOMan.instance.DestroyZDO(view.m_zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

public class ZRpc { }

public interface ISocket
{
    string GetHostName();
}

/// A remote player's connection; its host name is the player's platform id.
public class ZSocket : ISocket
{
    private readonly string m_hostName;
    public ZSocket(string hostName) { m_hostName = hostName; }
    public string GetHostName() => m_hostName;
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc = new ZRpc();
    public ISocket m_socket;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public long m_playerID;
    public Vector3 m_refPos;
    public bool IsReady() => true;
    public Vector3 GetRefPos() => m_refPos;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public readonly long m_id;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc(long id) { m_id = id; instance = this; }

    /// This process is the server.
    public long GetServerPeerID() => m_id;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, p) => f(sender, (T)p[0]);

    /// To the own id or to 0 (everybody) the handler runs here; to a remote peer, or to
    /// everybody, the call is printed for each peer it reaches.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long client = ZDOMan.s_client;
        if (client != 0L)
        {
            // A remote client's call to the server: the server handles it as itself.
            ZDOMan.s_client = 0L;
            try { if (targetPeerID == m_id) HandleRoutedRPC(client, methodName, parameters); }
            finally { ZDOMan.s_client = client; }
            return;
        }
        if (targetPeerID == m_id || targetPeerID == 0L) HandleRoutedRPC(m_id, methodName, parameters);
        if (targetPeerID == m_id || ZNet.instance == null) return;
        foreach (var peer in ZNet.instance.GetPeers())
            if (targetPeerID == 0L || peer.m_uid == targetPeerID)
                StandIn.Print($"[to {peer.m_playerName}] {methodName}: " +
                    string.Join(", ", parameters.SelectMany(p => p is ZPackage z ? z.Values() : new List<object> { p })));
    }

    /// A call arriving from sender: each package is a copy, read from its start.
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName, out var f)) return;
        f(sender, parameters.Select(p => p is ZPackage z ? new ZPackage(z.GetArray()) : p).ToArray());
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World { get; set; }
    /// The game folder's admin list: one platform id a line.
    public static string AdminListPath { get; set; } = "adminlist.txt";
    /// This server's own id; ZDOMan and the routed RPCs use it.
    public static long SessionID { get; set; } = 1L;

    public struct CrossNetworkUserInfo { public Splatform.PlatformUserID m_id; }
    public struct PlayerInfo { public ZDOID m_characterID; public CrossNetworkUserInfo m_userInfo; }

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        new ZRoutedRpc(SessionID);
        new ZDOMan(SessionID);
    }

    public bool IsServer() => true;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);

    public List<PlayerInfo> GetPlayerList() => m_peers.Select(p => new PlayerInfo
    {
        m_characterID = p.m_characterID,
        m_userInfo = new CrossNetworkUserInfo { m_id = new Splatform.PlatformUserID("Steam", p.m_socket.GetHostName()) },
    }).ToList();

    public bool IsAdmin(string hostName) =>
        File.Exists(AdminListPath) && File.ReadAllLines(AdminListPath).Any(l => l.Trim() == hostName);

    /// Steps a routine as the remote client uid runs it on its own machine.
    public static IEnumerator AsClient(long uid, IEnumerator routine)
    {
        while (true)
        {
            ZDOMan.s_client = uid;
            bool more;
            try { more = routine.MoveNext(); }
            finally { ZDOMan.s_client = 0L; }
            if (!more) yield break;
            yield return routine.Current;
        }
    }

    public void Connect(ZNetPeer peer) => m_peers.Add(peer);
    public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);

    /// A connected client tells the server which character it now plays.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        var peer = GetPeer(rpc);
        if (peer != null) peer.m_characterID = characterID;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        m_peers.Clear();
        instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }
}

namespace Splatform
{
    public readonly struct PlatformUserID
    {
        public readonly string m_platform, m_userID;
        public PlatformUserID(string platform, string userID) { m_platform = platform; m_userID = userID; }
        public override string ToString() => m_platform + "_" + m_userID;
    }

    public class LocalUser
    {
        public PlatformUserID PlatformUserID { get; set; }
    }

    public class DistributionPlatform
    {
        public LocalUser LocalUser { get; } = new LocalUser();
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; } = new DistributionPlatform();
    }
}
