// Stand-in for the game's TeleportWorld component, a portal (the host game is not here).
using System.Runtime.CompilerServices;
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public ZNetView m_nview;
    public Vector3 m_target;
    public bool m_hasTarget;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (m_hasTarget && player != null) player.transform.position = m_target;
    }
}
