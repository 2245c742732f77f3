// Stand-in for Valheim's ZNet, World, ZNetPeer, ZRpc, ZNetScene and ZNetView (the game is not available here):
// one process is the server or a client of one world; an object's remote procedure calls run its registered
// handler in this process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class World
{
    public string m_name = "";
    public long m_uid;
}

public class ZRpc
{
    public bool IsConnected() => true;
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public ZRpc m_rpc = new();
    public bool IsReady() => true;
}

/// <summary>The session: server or client, the loaded world and the network clock (advanced each frame).</summary>
public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    public static ZNet instance;
    public bool m_isServer = true;
    public World m_world;
    public double m_netTime = 2040; // a new world's clock starts here, not at 0
    public List<ZNetPeer> m_peers = new();
    public List<PlayerInfo> m_players = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() => m_netTime += Time.deltaTime;

    public bool IsServer() => m_isServer;
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world?.m_uid ?? 0L;
    public static long GetUID() => ZDOMan.GetSessionID();
    public DateTime GetTime() => new((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
    public List<ZNetPeer> GetPeers() => m_peers;
    public List<PlayerInfo> GetPlayerList() => m_players;
    public void GetNetStats(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = remoteQuality = 1f;
        ping = 0;
        outByteSec = inByteSec = 0f;
    }
}

/// <summary>The network prefabs by name and the live object of each ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public Dictionary<int, GameObject> m_namedPrefabs = new();
    readonly Dictionary<ZDO, ZNetView> m_instances = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) =>
        m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab ? prefab : m_prefabs.Find(p => p && p.name.GetStableHashCode() == hash);
    public bool IsAreaReady(Vector3 point) => true;
    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;
    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view ? view.gameObject : null;
    }

    /// <summary>Removes the object and, when this process owns it, its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

/// <summary>Gives its object a ZDO when it wakes, unless network setup is switched off (placement ghosts).</summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public bool m_persistent;
    ZDO m_zdo;
    readonly Dictionary<string, Delegate> m_functions = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null || !ZNetScene.instance)
        {
            UnityEngine.Object.Destroy(this);
            return;
        }
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.m_persistent = m_persistent;
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    internal static string GetPrefabName(GameObject go)
    {
        int clone = go.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? go.name : go.name.Substring(0, clone).TrimEnd();
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ResetZDO() => m_zdo = null;
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID()); }

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    /// <summary>Runs the named handler here, with this process as the sender.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null && m_functions.TryGetValue(method, out Delegate handler))
            handler.DynamicInvoke(parameters.Prepend(ZNet.GetUID()).ToArray());
    }
}
