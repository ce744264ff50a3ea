// Stand-in for the game's ZSFX (sound effect) class (the host game is not here).
using UnityEngine;

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f, m_maxPitch = 1f, m_minVol = 1f, m_maxVol = 1f;
    public float m_maxConcurrentSources = 0f;
    public bool m_playOnAwake = true;
}
