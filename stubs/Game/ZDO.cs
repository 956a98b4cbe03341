// Stand-in for the game's networked object records: ZDOID, ZDO (typed keys and values), ZDOMan, ZDOVars and the stable string hash.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0u;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ((int)ID * 397);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class StringExtensionMethods
{
    /// <summary>A hash of the string that is the same in every process (FNV-1a over the chars).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The result differs from the game's own stable hash, so hashes made here do not match
            // the ones the game uses or saves.
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619u;
            }
            return (int)hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_drops = "drops".GetStableHashCode();
    public static readonly int s_initVel = "InitVel".GetStableHashCode();
    public static readonly int s_visual = "visual".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
}

public partial class ZDO
{
    public ZDOID m_uid;
    public bool Persistent;
    public uint DataRevision;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    /// <summary>
    /// All value types share one table, so setting a float under a key replaces an int stored under
    /// it, and a get of the other type then returns the default, unlike the game, which keeps a
    /// table for each type.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    internal bool m_valid = true;

    public ZDO(ZDOID id)
    {
        m_uid = id;
    }

    public bool IsValid() => m_valid;

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => m_owner = uid;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    private void SetValue(int hash, object value)
    {
        m_values[hash] = value;
        DataRevision++;
    }

    private T GetValue<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public void Set(string name, int value) => SetValue(name.GetStableHashCode(), value);
    public void Set(string name, float value) => SetValue(name.GetStableHashCode(), value);
    public void Set(string name, long value) => SetValue(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => SetValue(name.GetStableHashCode(), value);
    public void Set(string name, string value) => SetValue(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => SetValue(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => SetValue(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => SetValue(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => SetValue(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => SetValue(hash, value);
    public void Set(int hash, float value) => SetValue(hash, value);
    public void Set(int hash, long value) => SetValue(hash, value);
    public void Set(int hash, bool value) => SetValue(hash, value);
    public void Set(int hash, string value) => SetValue(hash, value);
    public void Set(int hash, Vector3 value) => SetValue(hash, value);
    public void Set(int hash, Quaternion value) => SetValue(hash, value);
    public void Set(int hash, ZDOID value) => SetValue(hash, value);
    public void Set(int hash, byte[] value) => SetValue(hash, value);

    public int GetInt(string name, int defaultValue = 0) => GetValue(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetValue(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetValue(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetValue(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetValue(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetValue(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetValue(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetValue(name.GetStableHashCode(), ZDOID.None);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetValue(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => GetValue(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => GetValue(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => GetValue(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetValue(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => GetValue(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => GetValue(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => GetValue(hash, defaultValue);
    public ZDOID GetZDOID(int hash) => GetValue(hash, ZDOID.None);

    public bool GetString(int hash, out string value)
    {
        bool found = m_values.TryGetValue(hash, out object v) && v is string;
        value = found ? (string)v : null;
        return found;
    }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => GetValue(hash, defaultValue);
}

/// <summary>The table of every ZDO this peer knows, by id.</summary>
public partial class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++));
        zdo.SetOwner(m_sessionID);
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        // No owner check and nothing is sent to other peers, unlike the game, which sends the
        // destruction only for objects this peer owns.
        if (zdo == null) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }

    public void SetDirtySector(ZDO zdo)
    {
        if (zdo != null) zdo.DataRevision++;
    }
}
