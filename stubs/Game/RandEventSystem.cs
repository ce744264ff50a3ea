// Stand-in for the game's RandEventSystem class, which runs raids (the host game is not here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    public RandomEvent m_randomEvent;
    public float m_eventRange = 96f;
    public string m_sentEvent;

    public void Awake() { instance = this; }

    public RandomEvent GetEvent(string name) => m_events.Find(e => e.m_name == name);
    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;
    public RandomEvent m_forcedEvent;
    public RandomEvent GetActiveEvent() => m_forcedEvent ?? m_randomEvent;
    public List<SpawnSystem.SpawnData> GetCurrentSpawners() => m_randomEvent != null && m_randomEvent.m_active ? m_randomEvent.m_spawn : null;

    // Starts the named raid at a point: the event becomes current, is sent, and the spawn systems in range spawn its rows.
    public void StartRandomEvent(string name, Vector3 pos)
    {
        var ev = GetEvent(name);
        if (ev == null) return;
        SetRandomEvent(ev.Clone(), pos);
        foreach (var spawner in new List<SpawnSystem>(SpawnSystem.m_instances)) spawner.UpdateSpawning();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (m_randomEvent != null) m_randomEvent.m_active = false;
        m_randomEvent = ev;
        if (ev != null) { ev.m_pos = pos; ev.m_time = 0f; ev.m_active = true; }
        SendCurrentRandomEvent();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendCurrentRandomEvent() => m_sentEvent = m_randomEvent == null ? "" : m_randomEvent.m_name;

    public bool IsInsideRandomEventArea(RandomEvent re, Vector3 position)
        => re != null && Utils.DistanceXZ(position, re.m_pos) < m_eventRange;

    // Each frame the running raid's time passes and the server sends its state.
    public void Update() { if (m_randomEvent == null) return; UpdateEvent(Time.deltaTime); SendCurrentRandomEvent(); }

    public void UpdateEvent(float dt)
    {
        if (m_randomEvent == null) return;
        m_randomEvent.m_time += dt;
        if (m_randomEvent.m_time > m_randomEvent.m_duration) SetRandomEvent(null, Vector3.zero);
    }

    // Reads the running raid back from a saved world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg, int version)
    {
        string name = pkg.ReadString(); float time = pkg.ReadSingle(); Vector3 pos = pkg.ReadVector3();
        var ev = string.IsNullOrEmpty(name) ? null : GetEvent(name)?.Clone();
        if (ev != null) { SetRandomEvent(ev, pos); ev.m_time = time; }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_randomEvent == null ? "" : m_randomEvent.m_name);
        pkg.Write(m_randomEvent == null ? 0f : m_randomEvent.m_time);
        pkg.Write(m_randomEvent == null ? Vector3.zero : m_randomEvent.m_pos);
    }
}
