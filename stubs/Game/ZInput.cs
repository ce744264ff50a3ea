// Stand-in for the game's ZInput class; the host reports the pressed key and button names (the host game is not here).
using System.Collections.Generic;
using UnityEngine;

public static class ZInput
{
    public static readonly HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();
    public static readonly HashSet<string> s_buttonsDown = new HashSet<string>();
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_keysDown.Contains(key);
    public static bool GetButtonDown(string name) => s_buttonsDown.Contains(name);
}
