// Stand-in for the game's MessageHud class (the host game is not here).
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }

    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();

    // As the game's, it answers the routed message that any peer sends to show.
    public void Awake()
    {
        instance = this;
        ZRoutedRpc.instance?.Register<int, string>("ShowMessage", (sender, type, text) => ShowMessage((MessageType)type, text));
    }
    public void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 0) shown += " x" + amount;
        m_messages.Add(shown);
        Debug.Log("[" + type + "] " + shown);
    }
}
