// Stand-in for the game's Game class (the host game is not here).
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_playerDamageRate = 1f, m_enemyDamageRate = 1f;
    public static float m_enemySpeedSize = 1f, m_enemyLevelUpRate = 1f;
    public float m_difficultyScaleRange = 200f, m_damageScalePerPlayer = 0.04f;
    public int m_difficultyScaleMaxPlayers = 5;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    public string m_startScene = "start";
    public bool m_shuttingDown;

    /// <summary>
    /// Only raises the flag and ignores save here; the game's Shutdown also saves the player
    /// profile when asked and leaves the world.
    /// </summary>
    public void Shutdown(bool save = true)
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
    }

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public int GetPlayerDifficulty(Vector3 pos)
    {
        int count = 0;
        foreach (Player player in Player.GetAllPlayers())
            if (Vector3.Distance(player.transform.position, pos) < m_difficultyScaleRange) count++;
        return Mathf.Clamp(count, 1, m_difficultyScaleMaxPlayers);
    }

    public float GetDifficultyDamageScalePlayer(Vector3 pos) => 1f / (1f + (GetPlayerDifficulty(pos) - 1) * m_damageScalePerPlayer);
    public float GetDifficultyDamageScaleEnemy(Vector3 pos) => 1f + (GetPlayerDifficulty(pos) - 1) * m_damageScalePerPlayer;
}
