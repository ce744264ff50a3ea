// Stand-in for the game's ZSyncTransform component, which syncs a transform over the network (the host game is not here).
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true, m_syncRotation = true, m_syncScale;
}
