// Stand-in for Valheim's Plant, TreeBase and Vine (the game is not available here): a planted sapling or crop checks
// its biome, soil, sky, space, support and temperature, and once its grow time has passed the owner replaces it with
// one of its grown prefabs.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Plant : MonoBehaviour, Hoverable
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NotCultivated, NoAttachPiece, TooHot, TooCold }

    static readonly int s_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
    static readonly int s_roofMask = LayerMask.GetMask("Default", "static_solid", "piece");

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_attachDistance;
    public GameObject m_healthy;
    public GameObject m_unhealthy;
    public Status m_status;
    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
    }

    /// <summary>
    /// Health and growth are checked every frame in this stub, whereas Valheim's plant runs these
    /// checks on a repeating timer, so a change of status shows up sooner here.
    /// </summary>
    void Update()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        double time = TimeSincePlanted();
        UpdateHealth(time);
        if (!m_nview.IsOwner() || time <= GetGrowTime()) return;
        if (m_status == Status.Healthy) Grow();
        else if (m_destroyIfCantGrow) ZNetScene.instance.Destroy(gameObject);
    }

    public Status GetStatus() => m_status;

    public double TimeSincePlanted()
    {
        DateTime now = ZNet.instance.GetTime();
        return (now - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, now.Ticks))).TotalSeconds;
    }

    /// <summary>Between m_growTime and m_growTimeMax, the same for each plant every time it is asked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetGrowTime()
    {
        ZDOID id = m_nview.GetZDO().m_uid;
        float roll = (float)new System.Random(unchecked((int)id.ID + (int)id.UserID)).NextDouble();
        return Mathf.Lerp(m_growTime, m_growTimeMax, roll);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealth(double timeSincePlanted)
    {
        m_status = CurrentStatus();
        if (m_healthy) m_healthy.SetActive(m_status == Status.Healthy);
        if (m_unhealthy) m_unhealthy.SetActive(m_status != Status.Healthy);
    }

    Status CurrentStatus()
    {
        Vector3 position = transform.position;
        Heightmap heightmap = Heightmap.FindHeightmap(position);
        Heightmap.Biome biome = heightmap ? heightmap.GetBiome(position) : Heightmap.Biome.None;
        bool shielded = ShieldGenerator.IsInsideShield(position);
        if ((biome & m_biome) == 0) return Status.WrongBiome;
        if (m_needCultivatedGround && !heightmap.IsCultivated(position)) return Status.NotCultivated;
        if (HaveRoof()) return Status.NoSun;
        if (!HaveGrowSpace()) return Status.NotEnoughSpace;
        if (m_attachDistance > 0f && !GetClosestAttachPosRot(out _, out _, out _)) return Status.NoAttachPiece;
        if (!m_tolerateHeat && biome == Heightmap.Biome.AshLands && !shielded) return Status.TooHot;
        if (!m_tolerateCold && (biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth) && !shielded) return Status.TooCold;
        return Status.Healthy;
    }

    /// <summary>Anything solid straight above the plant keeps the sun off.</summary>
    public bool HaveRoof()
    {
        foreach (RaycastHit hit in Physics.RaycastAll(transform.position + Vector3.up * 0.1f, Vector3.up, 100f, s_roofMask))
            if (!hit.collider.transform.IsChildOf(transform)) return true;
        return false;
    }

    /// <summary>No other solid object within the grow radius.</summary>
    public bool HaveGrowSpace()
    {
        foreach (Collider other in Physics.OverlapSphere(transform.position, m_growRadius, s_spaceMask))
            if (!other.transform.IsChildOf(transform)) return false;
        return true;
    }

    /// <summary>The nearest piece within m_attachDistance for a vine to climb.</summary>
    public bool GetClosestAttachPosRot(out Vector3 pos, out Quaternion rot, out Vector3 normal)
    {
        pos = normal = Vector3.zero;
        rot = Quaternion.identity;
        float best = float.MaxValue;
        foreach (Collider other in Physics.OverlapSphere(transform.position, m_attachDistance, LayerMask.GetMask("piece")))
        {
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (other.transform.IsChildOf(transform) || distance >= best) continue;
            best = distance;
            pos = other.transform.position;
            normal = (transform.position - pos).normalized;
            rot = other.transform.rotation;
        }
        return best < float.MaxValue;
    }

    /// <summary>Replaces the plant with one of its grown prefabs at a random scale.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Grow()
    {
        Vector3 position = transform.position;
        GameObject grown = UnityEngine.Object.Instantiate(m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)], position, transform.rotation);
        TreeBase tree = grown.GetComponent<TreeBase>();
        if (tree) tree.Grow();
        float scale = UnityEngine.Random.Range(m_minScale, m_maxScale);
        grown.transform.localScale = new Vector3(scale, scale, scale);
        ZNetScene.instance.Destroy(gameObject);
    }

    public string GetHoverName() => m_name;

    public string GetHoverText() => Localization.instance.Localize(m_name + " ( " + m_status switch
    {
        Status.NoSun => "$piece_plant_nosun",
        Status.NotEnoughSpace => "$piece_plant_nospace",
        Status.WrongBiome => "$piece_plant_wrongbiome",
        Status.NotCultivated => "$piece_plant_notcultivated",
        Status.NoAttachPiece => "$piece_plant_nowall",
        Status.TooHot => "$piece_plant_toohot",
        Status.TooCold => "$piece_plant_toocold",
        _ => "$piece_plant_healthy"
    } + " )");
}

public class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new();
    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Starts the growing tree; its growth animation is not played here.</summary>
    public void Grow() { }
}

/// <summary>Stand-in for Valheim's Vine: marks a grown vine (its growth along walls is not simulated).</summary>
public class Vine : MonoBehaviour
{
}
