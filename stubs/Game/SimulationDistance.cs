// Stand-in for the game's SimulationDistance struct, the zone reach of a sector search (the host game is not here).
public struct SimulationDistance
{
    public int m_area, m_distantArea; public bool m_includeDistant;
    public SimulationDistance(int area, int distantArea, bool includeDistant) { m_area = area; m_distantArea = distantArea; m_includeDistant = includeDistant; }
}
