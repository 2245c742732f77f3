// Stand-in for Valheim's Heightmap, PrivateArea, Location, ShieldGenerator, ZoneSystem, EnvMan and Floating (the game
// is not available here): flat square terrain tiles with one biome each and cultivated patches the host paints,
// wards with their permitted players, no-build locations, shields, the vegetation list and wet weather.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>A flat terrain tile m_width × m_scale metres square at its transform's height.</summary>
public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    static readonly List<Heightmap> s_heightmaps = new();
    public int m_width = 32;
    public float m_scale = 1f;
    /// <summary>The tile's biome, set by the host.</summary>
    public Biome m_biome = Biome.Meadows;
    readonly List<(Vector3 Center, float Radius)> m_cultivated = new();

    void Awake() => s_heightmaps.Add(this);
    void OnDestroy() => s_heightmaps.Remove(this);

    public bool IsPointInside(Vector3 point)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 center = transform.position;
        return Mathf.Abs(point.x - center.x) <= half && Mathf.Abs(point.z - center.z) <= half;
    }

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(h => h && h.IsPointInside(point));
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap heightmap = FindHeightmap(worldPos);
        height = heightmap ? heightmap.transform.position.y : 0f;
        return heightmap;
    }

    public Biome GetBiome(Vector3 point) => m_biome;
    public bool IsCultivated(Vector3 worldPos) => m_cultivated.Any(c => Utils.DistanceXZ(c.Center, worldPos) <= c.Radius);
    /// <summary>Cultivates the ground within the radius, as the cultivator's hoe does.</summary>
    public void Cultivate(Vector3 center, float radius) => m_cultivated.Add((center, radius));
}

/// <summary>A ward: while enabled, only its creator and permitted players may build or take within its radius.</summary>
public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> m_allAreas = new();
    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public Piece m_piece;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview && m_nview.GetZDO() != null) m_allAreas.Add(this);
    }
    void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);
    public void SetEnabled(bool enabled) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled); }
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    public List<KeyValuePair<long, string>> GetPermittedPlayers()
    {
        ZDO zdo = m_nview.GetZDO();
        return Enumerable.Range(0, zdo.GetInt("permitted"))
            .Select(i => new KeyValuePair<long, string>(zdo.GetLong("pu_id" + i), zdo.GetString("pu_name" + i))).ToList();
    }
    public bool IsPermitted(long playerID) => GetPermittedPlayers().Any(p => p.Key == playerID);
    public bool HaveLocalAccess() => (m_piece && m_piece.IsCreator()) || (Player.m_localPlayer && IsPermitted(Player.m_localPlayer.GetPlayerID()));

    /// <summary>
    /// Whether the local player may act at the point: with wardCheck every enabled ward covering it must grant access,
    /// otherwise one granting ward is enough.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        var covering = m_allAreas.Where(a => a && a.IsEnabled() && a.IsInside(point, radius)).ToList();
        return covering.Count == 0 || (wardCheck ? covering.All(a => a.HaveLocalAccess()) : covering.Any(a => a.HaveLocalAccess()));
    }
}

public class Location : MonoBehaviour
{
    static readonly List<Location> s_allLocations = new();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    void Awake() => s_allLocations.Add(this);
    void OnDestroy() => s_allLocations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        s_allLocations.Any(l => l && l.m_noBuild && Utils.DistanceXZ(l.transform.position, point) < l.m_exteriorRadius);
}

public class ShieldGenerator : MonoBehaviour
{
    static readonly List<ShieldGenerator> s_instances = new();
    public float m_maxShieldRadius = 30f;

    void Awake() => s_instances.Add(this);
    void OnDestroy() => s_instances.Remove(this);

    public static bool IsInsideShield(Vector3 point) =>
        s_instances.Any(s => s && Vector3.Distance(s.transform.position, point) < s.m_maxShieldRadius);
}

public class ZoneSystem : MonoBehaviour
{
    [System.Serializable]
    public class ZoneVegetation
    {
        public string m_name = "";
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
    }

    public static ZoneSystem instance;
    public List<ZoneVegetation> m_vegetation = new();

    void Awake() => instance = this;
}

/// <summary>The weather is just wet or dry, as the host sets it.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_wet;

    void Awake() => instance = this;
    public static bool IsWet() => instance && instance.m_wet;
}

/// <summary>There is no tar or water here, so nothing floats in it.</summary>
public class Floating : MonoBehaviour
{
    public bool IsInTar() => false;
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1) => new Vector2(v1.x - v0.x, v1.z - v0.z).magnitude;
}
