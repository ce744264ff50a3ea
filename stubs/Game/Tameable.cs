// Stand-in for the game's Tameable class (the host game is not here).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public float m_fedDuration = 30f, m_tamingTime = 1800f;
    public bool m_commandable;
    public ItemDrop m_saddleItem;
    public Character m_character;
    public MonsterAI m_monsterAI;
    public ZNetView m_nview;
    /// <summary>
    /// Taming time left is kept only in this field, so it is neither synced nor saved; the game
    /// keeps it in the object's ZDO.
    /// </summary>
    public float m_remainingTime = -1f;
    public float m_lastFedTime = -9999f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character.IsTamed()) return;
        if (IsHungry()) return;
        DecreaseRemainingTime(Time.deltaTime);
        if (GetRemainingTime() <= 0f) Tame();
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();
    public bool IsHungry() => Time.time - m_lastFedTime > m_fedDuration;
    public void OnConsumedItem(ItemDrop item) { m_lastFedTime = Time.time; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DecreaseRemainingTime(float time) { m_remainingTime = Mathf.Max(0f, GetRemainingTime() - time); }

    public float GetRemainingTime() => m_remainingTime < 0f ? m_tamingTime : m_remainingTime;
    // Taming progress in percent.
    public int GetTameness() => m_tamingTime > 0f ? (int)(100f * (1f - Mathf.Clamp01(GetRemainingTime() / m_tamingTime))) : 100;

    public void Tame()
    {
        if (m_character.IsTamed()) return;
        if (m_monsterAI != null) m_monsterAI.MakeTame(); else m_character.SetTamed(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = GetHoverName();
        if (!m_character.IsTamed()) text += " ( " + GetTameness() + "% )";
        return text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_character.GetHoverName();

    /// <summary>
    /// Always false here, while the game's Interact lets a player pet or command a tamed animal.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
