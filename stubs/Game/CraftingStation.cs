// Stand-in for the game's CraftingStation class (the host game is not here).
using System.Runtime.CompilerServices;
using UnityEngine;

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public float m_useDistance = 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName();
    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
