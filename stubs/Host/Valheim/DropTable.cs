// Stand-in for Valheim's DropTable and EffectList (the game is not available here): a weighted table of item drops,
// and a list of effect prefabs spawned at a point.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public bool IsEmpty() => m_drops.Count == 0;

    /// <summary>One item prefab per dropped unit: m_dropMin–m_dropMax weighted picks, each a stack of its size.</summary>
    public List<GameObject> GetDropList()
    {
        var drops = new List<GameObject>();
        if (IsEmpty() || UnityEngine.Random.value > m_dropChance) return drops;
        var left = new List<DropData>(m_drops);
        for (int pick = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1); pick > 0 && left.Count > 0; pick--)
        {
            float roll = UnityEngine.Random.Range(0f, left.Sum(d => Mathf.Max(0f, d.m_weight)));
            DropData chosen = left.FirstOrDefault(d => (roll -= Mathf.Max(0f, d.m_weight)) <= 0f);
            if (!chosen.m_item) chosen = left[left.Count - 1];
            for (int count = UnityEngine.Random.Range(chosen.m_stackMin, chosen.m_stackMax + 1); count > 0; count--) drops.Add(chosen.m_item);
            if (m_oneOfEach) left.Remove(chosen);
        }
        return drops;
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab).Select(e => UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot, baseParent)).ToArray();
}
