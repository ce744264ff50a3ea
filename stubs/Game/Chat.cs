// Stand-in for the game's Chat class (the host game is not here).
using System.Collections.Generic;
using UnityEngine;

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public readonly List<string> m_lines = new List<string>();

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        // Only stored and logged; placement, lifetime and size are ignored.
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        m_lines.Add(shown);
        Debug.Log((talker != null ? talker.name : "?") + ": " + shown);
    }

    public void AddString(string text) { m_lines.Add(text); }
}
