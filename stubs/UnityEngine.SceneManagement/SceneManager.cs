// Stand-in for UnityEngine.SceneManagement: loading a scene records its name.
namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Loading only renames the active scene; nothing is loaded.
    /// </summary>
    public struct Scene { public string name { get; internal set; } }
    public static class SceneManager
    {
        private static Scene s_active = new Scene { name = "start" };
        public static Scene GetActiveScene() => s_active;
        public static void LoadScene(string sceneName) => s_active = new Scene { name = sceneName };
        public static void LoadScene(int sceneBuildIndex) => s_active = new Scene { name = sceneBuildIndex.ToString() };
    }
}
