// Stand-in for Valheim's StaticPhysics (the game is not available here): once placed, an object that may fall drops
// onto the ground or the first solid thing below it.
using UnityEngine;

public class StaticPhysics : MonoBehaviour
{
    static readonly int s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
    public bool m_fall = true;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    void Start()
    {
        if (!m_fall || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Vector3 position = transform.position;
        float ground = Heightmap.GetHeight(position, out float height) ? height : position.y;
        foreach (RaycastHit hit in Physics.RaycastAll(position, Vector3.down, Mathf.Max(0f, position.y - ground), s_solidMask))
            if (!hit.collider.transform.IsChildOf(transform)) ground = Mathf.Max(ground, hit.point.y);
        if (position.y > ground) transform.position = new Vector3(position.x, ground, position.z);
    }
}
