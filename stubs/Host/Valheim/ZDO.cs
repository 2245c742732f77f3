// Stand-in for Valheim's ZDO, ZDOID, ZDOVars, ZDOMan and its stable string hash (the game is not available here):
// every network object's key/value data lives in this one process.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every run (string.GetHashCode is not).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            // Valheim's own stable hash mixes the characters differently, so the numbers this stub
            // gives, such as the ZDOVars keys below, do not match the game's hashes for the same
            // text.
            foreach (char c in str) hash = (hash * 33) ^ c;
            return hash;
        }
    }
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode(), s_playerName = "playerName".GetStableHashCode(),
        s_dead = "dead".GetStableHashCode(), s_creator = "creator".GetStableHashCode(), s_enabled = "enabled".GetStableHashCode(),
        s_plantTime = "plantTime".GetStableHashCode(), s_picked = "picked".GetStableHashCode(), s_pickedTime = "picked_time".GetStableHashCode(),
        s_level = "level".GetStableHashCode(), s_lastTime = "lastTime".GetStableHashCode(), s_product = "product".GetStableHashCode(),
        s_stack = "stack".GetStableHashCode(), s_durability = "durability".GetStableHashCode(), s_quality = "quality".GetStableHashCode(),
        s_variant = "variant".GetStableHashCode(), s_worldLevel = "worldLevel".GetStableHashCode(),
        s_crafterID = "crafterID".GetStableHashCode(), s_crafterName = "crafterName".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    public bool m_persistent;
    readonly Dictionary<int, object> m_values = new();
    long m_owner;
    int m_prefab;
    Vector3 m_position;

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;

    /// <summary>
    /// Every value type shares one table keyed by hash here, so setting a float under a hash that
    /// already holds an int replaces the int, and GetInt then returns the default. Valheim keeps a
    /// separate table for each type, so both values would remain.
    /// </summary>
    T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
}

/// <summary>Creates, finds and removes ZDOs; this process's session id owns what it creates.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    readonly long m_sessionID;
    uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }
    public static long GetSessionID() => instance?.m_sessionID ?? 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
    /// <summary>Every peer of this process already sees every ZDO, so nothing is sent.</summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }
}
