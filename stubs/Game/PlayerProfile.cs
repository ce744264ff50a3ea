// Stand-in for the game's PlayerProfile class (the host game is not here).
public class PlayerProfile
{
    public long m_playerID = 1L;
    public string m_playerName = "Player";

    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;
}
