// Stand-in for the game's Hud class (the host game is not here).
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }
}
