// Stand-in for the game's ZSyncAnimation class (the host game is not here).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Records triggers and the last set values instead of driving an Animator.
/// </summary>
public class ZSyncAnimation : MonoBehaviour
{
    public float m_speed = 1f;
    public readonly List<string> m_triggers = new List<string>();
    public readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public void SetTrigger(string name) { m_triggers.Add(name); }
    public void SetSpeed(float speed) { m_speed = speed; }
    public float GetSpeed() => m_speed;
    public void SetBool(string name, bool value) { m_values[name] = value; }
    public void SetFloat(string name, float value) { m_values[name] = value; }
    public void SetInt(string name, int value) { m_values[name] = value; }
}
