// Stand-in for the game's EnvMan class: day, night and weather (the host game is not here).
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public bool m_wet;
    public System.Collections.Generic.List<EnvSetup> m_environments = new System.Collections.Generic.List<EnvSetup>();
    public void Awake() { instance = this; }
    public float GetDayFraction() => (float)((ZNet.instance == null ? Time.timeAsDouble : ZNet.instance.GetTimeSeconds()) % m_dayLengthSec / m_dayLengthSec);
    public int GetDay() => GetDay(ZNet.instance == null ? Time.timeAsDouble : ZNet.instance.GetTimeSeconds());
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public static bool IsDay() { float f = instance == null ? 0.5f : instance.GetDayFraction(); return f >= 0.25f && f <= 0.75f; }
    public static bool IsNight() => !IsDay();
    public static bool IsWet() => instance != null && instance.m_wet;
    /// <summary>
    /// Unlike the game, whose IsDaylight is false in an always-dark environment, this stub returns
    /// IsDay unchanged.
    /// </summary>
    public static bool IsDaylight() => IsDay();
}
