// Stand-in for the game's SoftReferenceableAssets.SoftReference, a lazily loaded asset, and its scene load mode (the host game is not here).
namespace SoftReferenceableAssets
{
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public T m_asset;
        int m_loads;
        public SoftReference(T asset) { m_asset = asset; m_loads = 0; }
        public T Asset => m_loads > 0 ? m_asset : null;
        public bool IsValid => m_asset != null;
        public void Load() => m_loads++;
        public void Release() { if (m_loads > 0) m_loads--; }
    }
}

namespace SoftReferenceableAssets.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
}
