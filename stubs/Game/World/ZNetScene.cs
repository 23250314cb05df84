/* Stand-in for the game's ZNetScene (prefab table and live networked objects), ZNetView (an
   object's link to its ZDO, its place and its RPCs) and ZSyncTransform (not the game's code;
   written from the mod's calls). */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The prefabs the world can make, and every networked object alive.</summary>
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    /// <summary>Every prefab, by name; filled from the content table.</summary>
    public List<GameObject> m_prefabs = new List<GameObject>();

    /// <summary>Every live networked object, by its ZDO.</summary>
    [NonSerialized] public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    /// <summary>Prefabs by name hash; kept in step with m_prefabs.</summary>
    [NonSerialized] public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    [NonSerialized] private int m_namedCount = -1;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    /// <summary>The prefab whose name hashes to hash, or null.</summary>
    public GameObject GetPrefab(int hash)
    {
        // Prefabs are added to the list (Jotunn does so too), so the index follows its length.
        if (m_namedCount != m_prefabs.Count)
        {
            m_namedPrefabs.Clear();
            foreach (GameObject prefab in m_prefabs)
            {
                if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
            m_namedCount = m_prefabs.Count;
        }
        return m_namedPrefabs.TryGetValue(hash, out GameObject found) ? found : null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    /// <summary>The live object showing the ZDO with this id, or null.</summary>
    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view ? view.gameObject : null;
    }

    /// <summary>Destroys a networked object and its ZDO. Its view is invalid at once; the object
    /// goes at the end of the frame.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.m_zdo != null)
        {
            ZDO zdo = view.m_zdo;
            view.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Whether point is within the zones loaded around the reference point.</summary>
    public static bool InActiveArea(Vector3 point, Vector3 refPoint) =>
        ZoneSystem.InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPoint));
}

/// <summary>An object's network identity: its ZDO, ownership and RPCs. It is the first component on
/// a networked prefab's root, so its Awake binds the ZDO before any other component wakes.</summary>
public partial class ZNetView : MonoBehaviour
{
    /// <summary>The target meaning every machine.</summary>
    public const long Everybody = 0L;

    /// <summary>Whether the ZDO outlives its owner's session.</summary>
    public bool m_persistent = true;

    [NonSerialized] internal ZDO m_zdo;
    [NonSerialized] private readonly RpcTable m_functions = new RpcTable();

    private void Awake()
    {
        if (ZDOMan.instance == null || !ZNetScene.instance) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        m_zdo.m_persistent = m_persistent;
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    /// <summary>The owner keeps the ZDO where the object is, after the frame's moves, so anyone
    /// reading the ZDO sees it.</summary>
    private void LateUpdate()
    {
        if (m_zdo == null || !m_zdo.IsOwner()) return;
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
    }

    private void OnDestroy()
    {
        // Destroyed without ZNetScene.Destroy (a scene unload, say): the ZDO stays in the table.
        if (m_zdo != null && ZNetScene.instance && ZNetScene.instance.FindInstance(m_zdo) == this)
            ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;

    /// <summary>False once the object is destroyed through ZNetScene.</summary>
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    internal void ResetZDO() => m_zdo = null;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions.Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions.Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions.Add(name, f);

    /// <summary>Calls the object's owner; an object with no owner runs the call here.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        long owner = m_zdo.GetOwner();
        InvokeRPC(owner == 0L ? ZDOMan.GetSessionID() : owner, method, parameters);
    }

    /// <summary>Calls one machine, or everybody; only this machine exists.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (IsValid() && (target == Everybody || target == ZDOMan.GetSessionID()))
            HandleRPC(ZDOMan.GetSessionID(), method, parameters);
    }

    /// <summary>Runs an arriving call on this object's handler.</summary>
    internal void HandleRPC(long sender, string method, object[] parameters) => m_functions.Invoke(sender, method, parameters);
}

/// <summary>The game's transform sync for moving objects. Here every ZNetView keeps its ZDO's place
/// itself, so this only marks the objects that move.</summary>
public partial class ZSyncTransform : MonoBehaviour { }
