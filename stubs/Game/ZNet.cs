// Stand-in for the game's network layer: ZNet (server, peers), ZNetPeer, ZRpc, ZRoutedRpc (local delivery, recorded sends), ZNetView and ZNetScene.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZRpc
{
}

public partial class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZRpc m_rpc = new ZRpc();
    public ZDOID m_characterID = ZDOID.None;
    public bool m_server;
    public Vector3 m_refPos;
}

public partial class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public long m_userID;
    }

    public static ZNet instance;

    /// <summary>Set by the host before Awake: a server (single-player or host) or a client.</summary>
    public bool m_isServer = true;
    public bool m_isDedicated;
    /// <summary>This peer's session id; Awake picks one when the host left it 0.</summary>
    public long m_sessionID;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZDOID m_characterID = ZDOID.None;

    protected virtual void Awake()
    {
        instance = this;
        if (m_sessionID == 0L) m_sessionID = new System.Random().NextInt64(1L, long.MaxValue);
        new ZDOMan(m_sessionID);
        new ZRoutedRpc(m_isServer);
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public static long GetUID() => ZDOMan.GetSessionID();
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public int GetNrOfPlayers() => m_peers.Count + (m_isDedicated ? 0 : 1);
    public double GetTimeSeconds() => Time.time;
    public ZDOID LocalPlayerCharacterID => m_characterID;

    public ZNetPeer GetServerPeer()
    {
        if (m_isServer) return null;
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_server) return peer;
        return null;
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_uid == uid) return peer;
        return null;
    }

    /// <summary>The host's way to connect another peer (a joining client, or the server when this peer is a client).</summary>
    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
    }

    public List<PlayerInfo> GetPlayerList()
    {
        List<PlayerInfo> list = new List<PlayerInfo>();
        if (!m_isDedicated)
            list.Add(new PlayerInfo { m_name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "", m_characterID = m_characterID, m_userID = GetUID() });
        foreach (ZNetPeer peer in m_peers)
            list.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID, m_userID = peer.m_uid });
        return list;
    }

    public Vector3 GetReferencePosition()
    {
        return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
    }

    /// <summary>The local character's id, told to the server when the player spawns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
    }

    /// <summary>A peer told this server its character id (the host calls this when a peer's player spawns).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_rpc == rpc) peer.m_characterID = characterID;
    }
}

/// <summary>Routed RPCs: handlers by name; a call is packed into a ZPackage and unpacked for the local handler.</summary>
public partial class ZRoutedRpc
{
    public const long Everybody = 0L;

    /// <summary>One call that went out to another peer (Target 0 = everybody).</summary>
    public class RoutedCall
    {
        public long Sender;
        public long Target;
        public string Method;
        public object[] Args;
        public ZPackage Parameters;
    }

    public static ZRoutedRpc instance;

    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();
    /// <summary>What went to other peers, in order; the host reads (and may clear) it.</summary>
    public readonly List<RoutedCall> m_sent = new List<RoutedCall>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZRoutedRpc(bool server)
    {
        instance = this;
    }

    public void Register(string name, Action<long> f) => Add(name, (s, p) => f(s));
    public void Register<T>(string name, Action<long, T> f) =>
        Add(name, (s, p) => f(s, (T)p.ReadObject(typeof(T))));
    public void Register<T, U>(string name, Action<long, T, U> f) =>
        Add(name, (s, p) => { T t = (T)p.ReadObject(typeof(T)); U u = (U)p.ReadObject(typeof(U)); f(s, t, u); });
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        Add(name, (s, p) =>
        {
            T t = (T)p.ReadObject(typeof(T));
            U u = (U)p.ReadObject(typeof(U));
            V v = (V)p.ReadObject(typeof(V));
            f(s, t, u, v);
        });
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) =>
        Add(name, (s, p) =>
        {
            T t = (T)p.ReadObject(typeof(T));
            U u = (U)p.ReadObject(typeof(U));
            V v = (V)p.ReadObject(typeof(V));
            B b = (B)p.ReadObject(typeof(B));
            f(s, t, u, v, b);
        });

    private void Add(string name, Action<long, ZPackage> call)
    {
        int hash = name.GetStableHashCode();
        if (m_functions.ContainsKey(hash)) throw new InvalidOperationException("RPC " + name + " is already registered");
        m_functions.Add(hash, call);
    }

    public bool IsRegistered(string name) => m_functions.ContainsKey(name.GetStableHashCode());

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(Everybody, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        ZPackage pkg = Pack(parameters);
        if (targetPeerID != self)
            m_sent.Add(new RoutedCall { Sender = self, Target = targetPeerID, Method = methodName, Args = parameters, Parameters = pkg });
        if (targetPeerID == self || targetPeerID == Everybody)
            Deliver(self, methodName, new ZPackage(pkg.GetArray()));
    }

    /// <summary>The host's way to hand this peer a call that came from another peer.</summary>
    public bool HandleRoutedRPC(long sender, string methodName, params object[] parameters) =>
        Deliver(sender, methodName, Pack(parameters));

    private static ZPackage Pack(object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        foreach (object arg in parameters ?? Array.Empty<object>()) pkg.WriteObject(arg);
        pkg.SetPos(0);
        return pkg;
    }

    private bool Deliver(long sender, string methodName, ZPackage pkg)
    {
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out Action<long, ZPackage> call)) return false;
        pkg.SetPos(0);
        call(sender, pkg);
        return true;
    }
}

public partial class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    /// <summary>The stored ZDO the next ZNetView wakes with (set by ZNetScene.CreateObject around its Instantiate).</summary>
    internal static ZDO m_initZDO;

    public bool m_persistent = true;
    [NonSerialized] private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.Persistent = m_persistent;
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    protected virtual void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (s, p) => f(s, (T)p.ReadObject(typeof(T)));
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    /// <summary>Every networked prefab; fill before Awake (as the game's scene does), or call AddPrefab after.</summary>
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) Index(prefab);
        foreach (GameObject prefab in m_nonNetViewPrefabs) Index(prefab);
    }

    private void Index(GameObject prefab)
    {
        if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        Index(prefab);
    }

    public GameObject GetPrefab(string name) => name != null ? GetPrefab(name.GetStableHashCode()) : null;
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public bool HaveInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) =>
        zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    /// <summary>Spawns a prefab; its ZNetView gets a new ZDO in Awake.</summary>
    public GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation) =>
        UnityEngine.Object.Instantiate(prefab, position, rotation);

    /// <summary>Creates the object of a stored ZDO, as loading the world does: its prefab at the ZDO's position and rotation, its ZNetView waking with that ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        try { return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
    }

    /// <summary>
    /// Takes an object out of the scene as a session end does: its ZDO stays stored if persistent (as a world save
    /// keeps it, with the position and rotation the owner kept synced), else it goes with the object.
    /// </summary>
    public void Unload(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            zdo.SetPosition(go.transform.position);
            zdo.SetRotation(go.transform.rotation);
            m_instances.Remove(zdo);
            view.ResetZDO();
            if (!zdo.Persistent && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            view.ResetZDO();
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Whether a point is within the zones kept active around a reference point.</summary>
    public static bool InActiveArea(Vector3 point, Vector3 reference) =>
        Math.Abs(ZoneOf(point.x) - ZoneOf(reference.x)) <= ActiveArea && Math.Abs(ZoneOf(point.z) - ZoneOf(reference.z)) <= ActiveArea;

    private const int ActiveArea = 2;
    private const float ZoneSize = 64f;

    private static int ZoneOf(float coordinate) => Mathf.FloorToInt((coordinate + ZoneSize / 2f) / ZoneSize);
}
