// Stand-in for the game's DamageText class (the host game is not here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public class WorldTextInstance
    {
        public Vector3 m_worldPos;
        public GameObject m_gui;
        public float m_timer;
        public TextType m_type;
        public string m_text;
    }

    public static DamageText instance;
    public float m_textDuration = 1.5f, m_maxTextDistance = 30f, m_smallFontDistance = 10f;
    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    public void Awake() { instance = this; }

    public void LateUpdate()
    {
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            m_worldTexts[i].m_timer += Time.deltaTime;
            if (m_worldTexts[i].m_timer > m_textDuration) m_worldTexts.RemoveAt(i);
        }
    }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        TextType textType = TextType.Normal;
        switch (type)
        {
            case HitData.DamageModifier.Resistant: case HitData.DamageModifier.VeryResistant: case HitData.DamageModifier.SlightlyResistant: textType = TextType.Resistant; break;
            case HitData.DamageModifier.Weak: case HitData.DamageModifier.VeryWeak: case HitData.DamageModifier.SlightlyWeak: textType = TextType.Weak; break;
            case HitData.DamageModifier.Immune: textType = TextType.Immune; break;
        }
        ShowText(textType, pos, dmg, player);
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        string text = type == TextType.Immune ? "$msg_immune" : type == TextType.Heal ? "+" + Mathf.RoundToInt(dmg) : Mathf.RoundToInt(dmg).ToString();
        ShowText(type, pos, text, player);
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        Player local = Player.m_localPlayer;
        float distance = local != null ? Vector3.Distance(local.transform.position, pos) : 0f;
        AddInworldText(type, pos, distance, text, player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        if (distance > m_maxTextDistance) return;
        // Only the entry is recorded, so m_gui stays null, whereas the game creates a visible text
        // label.
        m_worldTexts.Add(new WorldTextInstance { m_worldPos = pos, m_type = type, m_text = text });
    }
}
