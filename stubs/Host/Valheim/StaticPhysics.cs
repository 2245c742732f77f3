// Stand-in for Valheim's StaticPhysics (the game is not available here): once placed, an object that may fall drops
// onto the ground below it (as the game's default, which does not check solids: a bush set on a building falls).
using UnityEngine;

public class StaticPhysics : MonoBehaviour
{
    public bool m_fall = true;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    void Start()
    {
        if (!m_fall || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Vector3 position = transform.position;
        float ground = Heightmap.GetHeight(position, out float height) ? height : position.y;
        if (position.y > ground) transform.position = new Vector3(position.x, ground, position.z);
    }
}
