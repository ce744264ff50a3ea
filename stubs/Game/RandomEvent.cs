// Stand-in for the game's RandomEvent class, a raid and its spawn rows (the host game is not here).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public float m_duration = 60f;
    public bool m_nearBaseOnly = true;
    public bool m_pauseIfNoPlayerInArea = true;
    public Heightmap.Biome m_biome;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_notRequiredGlobalKeys = new List<string>();
    public string m_startMessage = "", m_endMessage = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public Vector3 m_pos;
    public float m_time;
    public bool m_active;
    public RandomEvent Clone()
    {
        var copy = (RandomEvent)MemberwiseClone();
        copy.m_spawn = new List<SpawnSystem.SpawnData>(m_spawn.Count);
        foreach (var spawn in m_spawn) copy.m_spawn.Add(spawn.Clone());
        return copy;
    }
    public string GetHudText() => m_name;
    /// <summary>
    /// Always true in this stub, unlike the game, where the event runs only while the current biome
    /// matches m_biome.
    /// </summary>
    public bool InEventBiome() => true;
}
