// Stand-in for UnityEngine.Time: advanced by EngineLoop.Tick (the engine itself is not here).
namespace UnityEngine
{
    public static class Time
    {
        private static double s_time, s_unscaled;
        public static float timeScale { get; set; } = 1f;
        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => (float)s_unscaled;
        public static double unscaledTimeAsDouble => s_unscaled;
        /// <summary>
        /// Unity reads the wall clock here; this stub returns the unscaled time summed by Advance.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_unscaled;
        public static double realtimeSinceStartupAsDouble => s_unscaled;
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            deltaTime = seconds * timeScale;
            s_unscaled += seconds;
            s_time += deltaTime;
            frameCount++;
        }
    }
}
