// Stand-in for the game's Procreation class (the host game is not here).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f, m_totalCheckRange = 10f, m_partnerCheckRange = 3f, m_pregnancyChance = 0.5f, m_pregnancyDuration = 10f;
    public int m_maxCreatures = 4;
    public GameObject m_offspring;
    public GameObject m_noPartnerOffspring;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;
    public EffectList m_birthEffects = new EffectList();
    public Character m_character;
    public Tameable m_tameable;
    public BaseAI m_baseAI;
    public ZNetView m_nview;
    public GameObject m_myPrefab, m_offspringPrefab;
    public float m_timer;
    /// <summary>
    /// The pregnancy start lives only in this field here, while the game stores it in the object's
    /// networked data, so it lasts through a save.
    /// </summary>
    public float m_pregnantSince = -1f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        m_baseAI = GetComponent<BaseAI>();
    }

    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer = 0f;
        Procreate();
    }

    public bool IsPregnant() => m_pregnantSince >= 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || !m_character.IsTamed()) return;
        if (m_offspringPrefab == null) m_offspringPrefab = m_offspring != null ? m_offspring : m_noPartnerOffspring;
        if (IsPregnant())
        {
            if (Time.time - m_pregnantSince < m_pregnancyDuration) return;
            m_pregnantSince = -1f;
            if (m_offspringPrefab == null) return;
            Vector3 pos = transform.position - transform.forward * m_spawnOffset;
            GameObject child = Object.Instantiate(m_offspringPrefab, pos, Quaternion.identity);
            Character childCharacter = child.GetComponent<Character>();
            if (childCharacter != null)
            {
                childCharacter.SetTamed(m_character.IsTamed());
                childCharacter.SetLevel(Mathf.Max(m_minOffspringLevel, m_character.GetLevel()));
            }
            m_birthEffects?.Create(pos, Quaternion.identity);
            return;
        }
        int near = 0;
        Character partner = null;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.m_name != m_character.m_name) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < m_totalCheckRange) near++;
            if (d < m_partnerCheckRange && partner == null) partner = c;
        }
        if (near >= m_maxCreatures) return;
        if (partner == null && m_noPartnerOffspring == null) return;
        // One passing roll starts pregnancy here, while the game adds a love point per passing
        // roll and starts pregnancy only once enough have gathered.
        if (Random.value <= m_pregnancyChance) m_pregnantSince = Time.time;
    }
}
