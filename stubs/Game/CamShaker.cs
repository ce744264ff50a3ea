// Stand-in for the game's CamShaker component, which shakes the camera near an effect (the host game is not here; nothing is drawn).
using UnityEngine;

public class CamShaker : MonoBehaviour
{
}
