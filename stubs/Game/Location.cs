// Stand-in for the game's Location component, a placed zone location (the host game is not here).
using UnityEngine;

public class Location : MonoBehaviour
{
}
