/* Stand-in for the game's network: ZNet as the host with its one local player and no other
   machines, ZNetPeer, and ZRoutedRpc delivering calls on this machine (not the game's code; written
   from the mod's calls). */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The network session: this machine hosts, with no peers connected.</summary>
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Other machines; none are simulated.</summary>
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() => true;

    /// <summary>A host that plays too, not a dedicated server.</summary>
    public bool IsDedicated() => false;

    /// <summary>Network time; one machine shares the engine's clock.</summary>
    public double GetTimeSeconds() => Time.timeAsDouble;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    /// <summary>The server's peer, as a client sees it; the host has none.</summary>
    public ZNetPeer GetServerPeer() => null;

    /// <summary>Where this machine keeps the world loaded: around its player (where they are
    /// teleporting to, while they are), else its camera.</summary>
    public Vector3 GetReferencePosition()
    {
        Player player = Player.m_localPlayer;
        if (player) return player.IsTeleporting() ? player.m_teleportTargetPos : player.transform.position;
        return GameCamera.instance ? GameCamera.instance.transform.position : Vector3.zero;
    }
}

/// <summary>Another machine in the session.</summary>
public partial class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;

    public bool IsReady() => true;
}

/// <summary>RPC handlers by name hash, shared by ZRoutedRpc and ZNetView.</summary>
internal sealed partial class RpcTable
{
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    // Registering a name again replaces its handler, as a new world's registrations must.
    public void Add(string name, Action<long, object[]> handler) => m_functions[name.GetStableHashCode()] = handler;

    // Typed handlers, as both registries take them, unpacked from the call's arguments.
    public void Add(string name, Action<long> f) => Add(name, (s, a) => f(s));
    public void Add<T>(string name, Action<long, T> f) => Add(name, (s, a) => f(s, (T)a[0]));
    public void Add<T, U>(string name, Action<long, T, U> f) => Add(name, (s, a) => f(s, (T)a[0], (U)a[1]));
    public void Add<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]));
    public void Add<T, U, V, B>(string name, Action<long, T, U, V, B> f) =>
        Add(name, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2], (B)a[3]));

    /// <summary>Runs the handler for name, if any. Each receiver gets its own fresh copy of a package,
    /// at position 0, as if it had come over the wire.</summary>
    public bool Invoke(long sender, string name, object[] args)
    {
        if (!m_functions.TryGetValue(name.GetStableHashCode(), out Action<long, object[]> handler)) return false;
        object[] copy = new object[args.Length];
        for (int i = 0; i < args.Length; i++)
        {
            copy[i] = args[i] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : args[i];
        }
        handler(sender, copy);
        return true;
    }
}

/// <summary>Calls routed to a machine, or to everybody, by name.</summary>
public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    /// <summary>The target meaning every machine.</summary>
    public const long Everybody = 0L;

    /// <summary>This machine's id, the same as its ZDOMan session id.</summary>
    public long m_id;

    private readonly RpcTable m_functions = new RpcTable();

    public ZRoutedRpc(long id)
    {
        m_id = id;
        instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions.Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions.Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions.Add(name, f);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>Delivers the call here when it is for everybody or for this machine; other machines
    /// do not exist. A call with a ZDO goes to the handler registered on that object's ZNetView.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != m_id) return;
        if (targetZDO.IsNone())
        {
            m_functions.Invoke(m_id, methodName, parameters);
            return;
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(targetZDO);
        ZNetView view = zdo != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view) view.HandleRPC(m_id, methodName, parameters);
    }
}
