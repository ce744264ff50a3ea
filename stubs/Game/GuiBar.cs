// Stand-in for the game's GuiBar class (the host game is not here).
using UnityEngine;

public class GuiBar : MonoBehaviour
{
    public Color m_color = Color.red;
    public float m_value = 1f, m_maxValue = 1f;

    public void SetValue(float value) { m_value = Mathf.Clamp(value, 0f, m_maxValue); }
    public float GetValue() => m_value;
    public void SetMaxValue(float value) { m_maxValue = value; }
    public void SetColor(Color color) { m_color = color; }
    public Color GetColor() => m_color;
}
