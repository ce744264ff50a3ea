// Stand-in for the game's Character class (the host game is not here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "", m_dreamCinematic = "";
    public float m_health = 10f;
    public float m_jumpForce = 10f;
    public float m_speed = 4f, m_runSpeed = 7f, m_walkSpeed = 1.6f, m_swimDepth = 2f, m_acceleration = 1f;
    public bool m_tolerateWater = true, m_flying;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList(), m_deathEffects = new EffectList();
    public float m_staggerDamageFactor = 0f;
    public int m_level = 1;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public BaseAI m_baseAI;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public Transform m_visual;
    public CapsuleCollider m_collider;
    public SEMan m_seman;
    public HitData m_lastHit;
    public float m_lastHealth;
    public float m_enemyAdrenalineMultiplier = 1f;
    public bool m_aiCannotTargetOthers, m_staggerWhenBlocked = true;
    public LODGroup m_lodGroup;
    public System.Action m_onDeath;
    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    public float m_staggerDamage;
    public bool m_tamed;
    public bool m_slipping;
    public float m_jumpTimer;
    public float m_backstabTime = -99999f;
    public bool m_dead;
    public bool m_visible = true;

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    public static bool InInterior(Vector3 position) => position.y > 3000f;
    public static bool InInterior(Transform me) => InInterior(me.position);
    public bool InInterior() => InInterior(transform.position);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level);
            if (m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f) <= 0f) SetupMaxHealth();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDestroy() { s_characters.Remove(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void CustomFixedUpdate(float dt)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_seman.Update(dt);
        UpdateWalking(dt);
        UpdateRotation(0f, dt);
        if (m_nview.IsOwner()) CheckDeath();
    }

    public virtual void Update() { CustomFixedUpdate(Time.deltaTime); }

    /// <summary>
    /// Moves the transform directly by m_moveDir times speed, with no acceleration and no Rigidbody
    /// velocity. The game's Character drives its body's velocity instead.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        float speed = m_speed * GetAttackSpeedFactorMovement();
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        m_slipping = IsOnGround() && GetLastGroundNormal().y < 0.6f;
        if (m_slipping) speed *= 0.5f;
        if (CanMove() && m_moveDir != Vector3.zero) transform.position += m_moveDir * speed * dt;
    }

    /// <summary>
    /// Only returns the angle to m_lookDir and never turns; here the turn happens at once in
    /// SetLookDir. The game's Character turns by turnSpeed each update.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float UpdateRotation(float turnSpeed, float dt)
    {
        return Vector3.Angle(transform.forward, m_lookDir);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir == Vector3.zero) return;
        m_lookDir = dir.normalized;
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        if (flat != Vector3.zero) transform.forward = flat.normalized;
    }
    public Vector3 GetMoveDir() => m_moveDir;
    public Vector3 GetLookDir() => m_lookDir;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool CanMove() => !IsStaggering() && !IsDead();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Jump(bool force = false)
    {
        if (!force && !IsOnGround()) return;
        m_jumpTimer = 0f;
        if (m_body != null) m_body.linearVelocity += Vector3.up * m_jumpForce;
    }

    public void ForceJump(Vector3 vel, bool resetVelocity = true)
    {
        if (m_body == null) return;
        m_body.linearVelocity = resetVelocity ? vel : m_body.linearVelocity + vel;
        m_jumpTimer = 0f;
    }

    public virtual float GetEquipmentMovementModifier() => 0f;
    public virtual void UseStamina(float stamina) { }
    /// <summary>
    /// Fixed to true, so Jump never refuses for being airborne. With GetLastGroundNormal fixed to
    /// up, m_slipping in UpdateWalking never becomes true. The game's Character checks real ground
    /// contact.
    /// </summary>
    public virtual bool IsOnGround() => true;
    /// <summary>
    /// Always false here, unlike the game's Character, which compares its position with the liquid
    /// level.
    /// </summary>
    public bool IsSwimming() => false;
    public bool IsFlying() => m_flying;
    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public bool IsMonsterFaction(float time) => m_faction != Faction.Players && m_faction != Faction.AnimalsVeg && m_faction != Faction.Dverger && !IsTamed();
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public Rigidbody GetBody() => m_body;
    public CapsuleCollider GetCollider() => m_collider;
    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;
    public float GetHeight() => m_collider != null ? m_collider.height : 2f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * GetHeight() * 0.5f;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * GetHeight();
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public virtual bool InAttack() => false;
    public virtual bool StartAttack(Character target, bool secondaryAttack) => false;
    public virtual bool IsBlocking() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsDodgeInvincible() => false;
    public virtual bool InGhostMode() => false;
    public virtual bool InCutscene() => false;
    public virtual bool InMinorAction() => false;
    public virtual bool IsKnockedBack() => false;
    public virtual bool IsAttached() => false;
    public virtual bool IsSleeping() => false;
    public virtual bool InDebugFlyMode() => false;
    public bool IsDebugFlying() => false;
    public float GetLiquidLevel() => -10000f;
    public Vector3 GetLastGroundNormal() => Vector3.up;
    public bool IsWet() => m_seman.HaveStatusEffect(SEMan.s_statusEffectWet);
    public HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;
    public ItemDrop.ItemData GetCurrentWeapon() => this is Humanoid h ? h.GetCurrentWeapon() : null;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { MessageHud.instance?.ShowMessage(type, msg, amount, icon); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsTeleporting() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisible(bool visible) { m_visible = visible; }
    public bool IsVisible() => m_visible;

    public int GetLevel() => m_level;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetupMaxHealth();
    }

    public bool IsTamed() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed;
    public void SetTamed(bool tamed) { RPC_SetTamed(0L, tamed); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetTamed(long sender, bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetupMaxHealth()
    {
        int level = GetLevel();
        SetMaxHealth(GetMaxHealthBase() * (level > 1 ? level : 1f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetMaxHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
        else if (GetHealth() <= 0f && !m_dead) SetHealth(health);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, GetMaxHealthBase()) : GetMaxHealthBase();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetMaxHealthBase() => m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_lastHealth;

    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetHealth(float health)
    {
        if (health < 0f) health = 0f;
        bool synced = m_nview != null && m_nview.IsValid();
        if (health.Equals(m_lastHealth) && synced && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) == health) return;
        m_lastHealth = health;
        if (synced) m_nview.GetZDO().Set(ZDOVars.s_health, health);
    }

    /// <summary>
    /// Always heals on this machine with sender 0. The game's Character sends the heal to the owner
    /// when this copy does not own it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(float hp, bool showText = true) { if (hp > 0f) RPC_Heal(0L, hp, showText); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Heal(long sender, float hp, bool showText)
    {
        if (IsDead()) return;
        float before = GetHealth();
        SetHealth(Mathf.Min(before + hp, GetMaxHealth()));
        if (showText && DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Heal, GetTopPoint(), GetHealth() - before, IsPlayer());
    }

    // Dead once the synced health is gone, so the death handlers already see it; m_dead marks the death handled.
    public bool IsDead() => m_dead || m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, 1f) <= 0f;

    /// <summary>
    /// Runs RPC_Damage here at once with sender 0, where the game's Character sends it as a network
    /// call to the owner. As a result, a copy that is not the owner drops the hit at the IsOwner
    /// check in RPC_Damage.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || IsTeleporting() || InCutscene()) return;
        if (m_nview == null || !m_nview.IsOwner()) return;
        Character attacker = hit.GetAttacker();
        if (IsPlayer() && attacker != null && attacker.IsPlayer()) return;
        if (IsPlayer()) hit.m_damage.m_nonPlayer = 0f;
        if (m_baseAI != null && attacker != null) m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
        if (this is Humanoid humanoid && hit.m_blockable && humanoid.IsBlocking() && humanoid.BlockAttack(hit, attacker)) return;
        ApplyPushback(hit);
        m_lastHit = hit;
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier mod);
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        float poison = hit.m_damage.m_poison, fire = hit.m_damage.m_fire, spirit = hit.m_damage.m_spirit;
        hit.m_damage.m_poison = 0f; hit.m_damage.m_fire = 0f; hit.m_damage.m_spirit = 0f;
        ApplyDamage(hit, true, true, mod);
        hit.m_damage.m_poison = poison; hit.m_damage.m_fire = fire; hit.m_damage.m_spirit = spirit;
        AddFireDamage(fire); AddSpiritDamage(spirit); AddPoisonDamage(poison);
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
        AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier, hit.m_dir, hit);
    }

    public virtual float GetBodyArmor() => 0f;

    public void AddFireDamage(float damage)
    {
        if (damage <= 0f) return;
        if (m_seman.AddStatusEffect(SEMan.s_statusEffectBurning, true) is SE_Burning b) b.AddFireDamage(damage);
    }
    public void AddSpiritDamage(float damage)
    {
        if (damage <= 0f) return;
        if (m_seman.AddStatusEffect(SEMan.s_statusEffectSpirit, true) is SE_Burning b) b.AddSpiritDamage(damage);
    }
    public void AddPoisonDamage(float damage)
    {
        if (damage <= 0f) return;
        if (m_seman.AddStatusEffect(SEMan.s_statusEffectPoison, true) is SE_Poison p) p.AddDamage(damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || IsTeleporting()) return;
        float total = hit.GetTotalDamage();
        if (showDamageText && total > 0f && DamageText.instance != null) DamageText.instance.ShowText(mod, hit.m_point, total, IsPlayer() || IsTamed());
        if (total <= 0f) return;
        SetHealth(GetHealth() - total);
        if (triggerEffects) m_hitEffects?.Create(hit.m_point, Quaternion.identity, transform);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit = null)
    {
        if (m_staggerDamageFactor <= 0f && damage > 0f) return false;
        m_staggerDamage += damage;
        float limit = GetMaxHealth() * m_staggerDamageFactor;
        if (m_staggerDamage >= limit && limit > 0f) { m_staggerDamage = 0f; Stagger(forceDirection); return true; }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stagger(Vector3 forceDirection) { RPC_Stagger(0L, forceDirection); }

    public float m_staggerTimer;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (IsDead()) return;
        m_staggerTimer = Time.time;
        if (m_zanim != null) m_zanim.SetTrigger("stagger");
    }

    /// <summary>
    /// Stagger lasts a fixed second from the time RPC_Stagger stamps, where the game's Character
    /// reads the stagger state from its animator.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsStaggering() => m_staggerTimer > 0f && Time.time - m_staggerTimer < 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(HitData hit) { ApplyPushback(hit.m_dir, hit.m_pushForce); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce == 0f || m_body == null) return;
        Vector3 push = dir; push.y = 0f;
        m_body.linearVelocity += push.normalized * pushForce / Mathf.Max(m_body.mass, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (m_dead) return;
        if (GetHealth() <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_onDeath?.Invoke();
        // A boss's death sets its key, for the world to know it was defeated.
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        GameObject[] effects = m_deathEffects != null ? m_deathEffects.Create(transform.position, transform.rotation, transform) : new GameObject[0];
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null)
        {
            foreach (GameObject effect in effects) if (drop.m_ragdoll == null) drop.m_ragdoll = effect.GetComponent<Ragdoll>();
            drop.OnDeath();
        }
        s_characters.Remove(this);
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null) m_nview.Destroy();
        else Object.Destroy(gameObject);
    }

    public virtual float GetAttackSpeedFactorMovement() => 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual DestructibleType GetDestructibleType() => DestructibleType.Character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            string over = m_nview.GetZDO().GetString(ZDOVars.s_overrideHoverName, "");
            if (over.Length > 0) return over;
        }
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }
}
