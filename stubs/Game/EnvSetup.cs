// Stand-in for the game's EnvSetup, one weather environment (the host game is not here).
public class EnvSetup
{
    public string m_name = "";
    public bool m_isCold, m_isFreezing;
}
