// Stand-in for the game's SE_Rested status effect (the host game is not here).
using System.Runtime.CompilerServices;

public class SE_Rested : StatusEffect
{
    public float m_baseTTL = 300f, m_TTLPerComfortLevel = 60f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Setup(Character character)
    {
        base.Setup(character);
        int comfort = character is Player player ? player.GetComfortLevel() : 0;
        m_ttl = m_baseTTL + (comfort - 1) * m_TTLPerComfortLevel;
    }
}
