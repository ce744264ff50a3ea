// Stand-in for the game's LocationProxy component, a placeholder for a zone location (the host game is not here).
using UnityEngine;

public class LocationProxy : MonoBehaviour
{
}
