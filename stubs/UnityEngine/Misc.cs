// Stand-in for the engine's small services (Random, Application, Screen, Input, AssetBundle): plain values the host can set.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Random
    {
        private static System.Random s_random = new System.Random();
        public static void InitState(int seed) => s_random = new System.Random(seed);
        /// <summary>
        /// Never returns 1, nor max below, as NextDouble stays under 1; Unity's value and float
        /// Range include both ends.
        /// </summary>
        public static float value => (float)s_random.NextDouble();
        public static float Range(float min, float max) => min + (float)s_random.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : s_random.Next(min, max);
        public static Vector2 insideUnitCircle
        {
            get { double a = s_random.NextDouble() * System.Math.PI * 2, r = System.Math.Sqrt(s_random.NextDouble()); return new Vector2((float)(System.Math.Cos(a) * r), (float)(System.Math.Sin(a) * r)); }
        }
        public static Vector3 insideUnitSphere
        {
            get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; }
        }
        public static Vector3 onUnitSphere => insideUnitSphere.normalized;
    }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isBatchMode => true;
        public static bool QuitRequested { get; private set; }
        /// <summary>
        /// Only sets a flag; Unity closes the player.
        /// </summary>
        public static void Quit() => QuitRequested = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, LeftShift = 304, LeftControl = 306, LeftAlt = 308, Mouse0 = 323, Mouse1, Mouse2 }

    public static class Input
    {
        // Keys pressed this tick and keys held; the host fills them.
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> KeysHeld = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }
        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
        public static bool GetKey(KeyCode key) => KeysHeld.Contains(key) || KeysDown.Contains(key);
        /// <summary>
        /// Always false here; Unity reports a key released this frame.
        /// </summary>
        public static bool GetKeyUp(KeyCode key) => false;
        public static bool GetMouseButtonDown(int button) => KeysDown.Contains(KeyCode.Mouse0 + button);
    }

    public class AssetBundle : Object
    {
        // Assets a bundle holds, by name; the host may fill them.
        public readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();
        public byte[] Bytes { get; private set; }
        /// <summary>
        /// Keeps the bytes unread, so the bundle holds only what the host puts in Assets; Unity
        /// loads the bundle's contents.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary) => binary == null || binary.Length == 0 ? null : new AssetBundle { Bytes = binary };
        public T LoadAsset<T>(string name) where T : Object => Assets.TryGetValue(name, out var o) ? o as T : null;
        public Object LoadAsset(string name) => Assets.TryGetValue(name, out var o) ? o : null;
        public string[] GetAllAssetNames() => new List<string>(Assets.Keys).ToArray();
        public void Unload(bool unloadAllLoadedObjects) { if (unloadAllLoadedObjects) foreach (var o in Assets.Values) Object.DestroyImmediate(o); Assets.Clear(); }
    }
}
