// Stand-in for the game's EnemyHud class with its HudData (the host game is not here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public BaseAI m_ai;
        public GameObject m_gui;
        public GameObject m_healthRoot;
        public RectTransform m_level2, m_level3, m_alerted, m_aware;
        public GuiBar m_healthFast, m_healthSlow;
        public TextMeshProUGUI m_name;
        public float m_hoverTimer = 99999f;
        public bool m_isMount;
    }

    public static EnemyHud instance;
    public GameObject m_hudRoot;
    public GameObject m_baseHud, m_baseHudBoss, m_baseHudPlayer;
    public float m_maxShowDistance = 10f, m_hoverShowDuration = 60f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this) instance = null;
        foreach (HudData hud in m_huds.Values) if (hud.m_gui != null) Destroy(hud.m_gui);
        m_huds.Clear();
    }

    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == player || !TestShow(c, true)) continue;
            ShowHud(c, false);
        }
        UpdateHuds(player, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestShow(Character c, bool isVisible)
    {
        Player player = Player.m_localPlayer;
        if (player == null || c == null || c.IsDead() || !isVisible) return false;
        float range = c.IsBoss() ? 100f : m_maxShowDistance;
        return Vector3.Distance(player.transform.position, c.transform.position) <= range;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHud(Character c, bool isMount)
    {
        if (m_huds.TryGetValue(c, out HudData existing)) { existing.m_hoverTimer = 0f; return; }
        GameObject template = c.IsBoss() ? m_baseHudBoss : c.IsPlayer() ? m_baseHudPlayer : m_baseHud;
        HudData hud = new HudData { m_character = c, m_ai = c.GetBaseAI(), m_isMount = isMount, m_hoverTimer = 0f };
        hud.m_gui = template != null ? Instantiate(template, m_hudRoot != null ? m_hudRoot.transform : transform) : new GameObject("EnemyHud_" + c.m_name);
        hud.m_gui.SetActive(true);
        // Only the name label is looked up here, so the health bars and level and alert markers
        // stay null and are skipped in UpdateHuds, whereas the game takes them from the HUD
        // template.
        hud.m_name = hud.m_gui.GetComponentInChildren<TextMeshProUGUI>();
        if (hud.m_name != null) hud.m_name.text = c.GetHoverName();
        m_huds.Add(c, hud);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt)
    {
        List<Character> removed = new List<Character>();
        foreach (KeyValuePair<Character, HudData> pair in m_huds)
        {
            HudData hud = pair.Value;
            hud.m_hoverTimer += dt;
            if (pair.Key == null || pair.Key.IsDead() || !TestShow(pair.Key, true) && hud.m_hoverTimer > m_hoverShowDuration) { removed.Add(pair.Key); continue; }
            if (hud.m_name != null) hud.m_name.text = pair.Key.GetHoverName();
            if (hud.m_healthFast != null) hud.m_healthFast.SetValue(pair.Key.GetHealthPercentage());
            if (hud.m_healthSlow != null) hud.m_healthSlow.SetValue(pair.Key.GetHealthPercentage());
            if (hud.m_alerted != null) hud.m_alerted.gameObject.SetActive(hud.m_ai != null && hud.m_ai.IsAlerted());
        }
        foreach (Character c in removed)
        {
            if (m_huds.TryGetValue(c, out HudData hud) && hud.m_gui != null) Destroy(hud.m_gui);
            m_huds.Remove(c);
            if (c != null) RemoveCharacterHud(c);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveCharacterHud(Character character)
    {
        if (!m_huds.TryGetValue(character, out HudData hud)) return;
        if (hud.m_gui != null) Destroy(hud.m_gui);
        m_huds.Remove(character);
    }
}
