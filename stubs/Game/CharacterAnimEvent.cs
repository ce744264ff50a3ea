// Stand-in for the game's CharacterAnimEvent class (the host game is not here).
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
}
