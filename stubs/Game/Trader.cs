// Stand-in for the game's Trader class (the host game is not here).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Trader";
    public float m_standRange = 15f, m_greetRange = 5f, m_byeRange = 5f;
    public bool m_didGreet, m_didGoodbye;
    public string m_lastSaid = "";

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float distance = Vector3.Distance(player.transform.position, transform.position);
        if (!m_didGreet && distance < m_greetRange) { m_didGreet = true; m_didGoodbye = false; Say("$npc_haldor_greet", "Greet"); }
        if (m_didGreet && !m_didGoodbye && distance > m_byeRange) { m_didGoodbye = true; m_didGreet = false; Say("$npc_haldor_goodbye", "Greet"); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Say(string text, string trigger)
    {
        m_lastSaid = text;
        Chat.instance?.SetNpcText(gameObject, Vector3.up * 1.5f, 20f, 5f, "", text, false);
    }

    public string GetHoverText() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    public string GetHoverName() => GetHoverText();
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
