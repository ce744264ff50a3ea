// Stand-in for the game's TimedDestruction class (the host game is not here).
using UnityEngine;

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    public float m_timer;

    public void Update()
    {
        if (!m_triggerOnAwake) return;
        m_timer += Time.deltaTime;
        if (m_timer >= m_timeout) Destroy(gameObject);
    }
}
