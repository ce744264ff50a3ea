// Stand-in for the game's VisEquipment class (the host game is not here).
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand, m_rightHand, m_helmet;
}
