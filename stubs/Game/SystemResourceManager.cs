// Stand-in for the game's SystemResourceManager: a fast scene load is a scene load (the host game is not here).
public static class SystemResourceManager
{
    public static void FastLoadScene(string sceneName, SoftReferenceableAssets.SceneManagement.LoadSceneMode mode) => UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName);
}
