/* Stand-in for the game's networked object data: ZDOID, ZDO, the ZDOVars keys and ZDOMan, which
   keeps every ZDO of the world on this one machine (not the game's code; written from the mod's
   calls). */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A ZDO's id: the session that made it and a number. Compared by value.</summary>
public partial struct ZDOID : IEquatable<ZDOID>
{
    /// <summary>No object.</summary>
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

/// <summary>One networked object's data: owner, prefab, place, and typed values by key hash.</summary>
public partial class ZDO
{
    /// <summary>This object's id.</summary>
    public ZDOID m_uid;

    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    internal bool m_valid = true;
    internal bool m_persistent = true;

    /// <summary>Values by key and type: the same key may hold an int and a float apart, as in the game.</summary>
    private readonly Dictionary<(int, Type), object> m_data = new Dictionary<(int, Type), object>();

    public ZDO(ZDOID uid, long owner, int prefab, Vector3 position)
    {
        m_uid = uid;
        m_owner = owner;
        m_prefab = prefab;
        m_position = position;
    }

    private T Get<T>(int hash, T defaultValue) => m_data.TryGetValue((hash, typeof(T)), out object v) ? (T)v : defaultValue;
    private void Put<T>(int hash, T value) => m_data[(hash, typeof(T))] = value;

    // okForNotOwner is the game's guard against writes by a peer that does not own the object; on
    // one machine every write lands.
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(int hash, ZDOID value) => Put(hash, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    /// <summary>Removed by ZDOMan.DestroyZDO.</summary>
    public bool IsValid() => m_valid;

    /// <summary>The session that may write it; 0 for none.</summary>
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();

    /// <summary>The prefab name's stable hash.</summary>
    public int GetPrefab() => m_prefab;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public override string ToString() => $"ZDO {m_uid}";
}

/// <summary>The game's ZDO keys, hashed once.</summary>
public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_bossCount = "bosscount".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tagauthor = "tagauthor".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_type = "type".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    /// <summary>The portal a portal leads to, set when ZDOMan pairs portals.</summary>
    public static readonly int s_target = "target".GetStableHashCode();
}

/// <summary>Every ZDO of the world. On one machine the host's table is the only one.</summary>
public partial class ZDOMan
{
    public static ZDOMan instance;

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    /// <summary>The table for the session with this id (never 0).</summary>
    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    /// <summary>This machine's session id: the owner of the ZDOs it makes.</summary>
    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    /// <summary>A new ZDO owned by this session.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), m_sessionID, prefab, position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>The ZDO with this id, or null when there is none.</summary>
    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Deletes the ZDO, and the object showing it if one is loaded.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.m_valid) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
        ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view) ZNetScene.instance.Destroy(view.gameObject);
    }

    /// <summary>Adds to zdos every ZDO of the prefab from index on, and reports whether the walk
    /// is done; the table is small here, so one call walks it all.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        List<ZDO> all = new List<ZDO>(m_objectsByID.Values);
        for (; index < all.Count; index++)
        {
            if (all[index].GetPrefab() == hash) zdos.Add(all[index]);
        }
        return true;
    }

    /// <summary>Pairs the portals: each one leads to another portal with the same tag, or nowhere.</summary>
    public void SetDirtyPortals()
    {
        List<ZDO> portals = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (prefab && prefab.GetComponent<TeleportWorld>()) portals.Add(zdo);
        }
        foreach (ZDO portal in portals)
        {
            string tag = portal.GetString(ZDOVars.s_tag, "");
            ZDO other = portals.Find(p => p != portal && p.GetString(ZDOVars.s_tag, "") == tag);
            portal.Set(ZDOVars.s_target, other != null ? other.m_uid : ZDOID.None);
        }
    }
}
