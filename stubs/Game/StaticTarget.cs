// Stand-in for the game's StaticTarget class (the host game is not here).
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget = true, m_randomTarget = true;
    public Vector3 GetCenter() => transform.position;
    public bool IsValid() => this != null;
}
