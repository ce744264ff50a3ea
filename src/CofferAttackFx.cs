/*
 * Makes the chest creature's bite, lash and slam moves readable and physical. The effects class
 * plays sounds and seeded particle bursts using prefab assets looked up once by name. It reuses
 * twelve voices and four dust/chip emitter pairs under one root object, and Clear destroys that
 * root and resets every cache. The physics class plans slam landings by sweeping the creature's
 * capsule and stepping along the ground, picks the nearest lash hit, gathers slam victims and
 * displaces them through casts that share static buffers. The chest tag delays waking by one frame
 * and unregisters its chest when destroyed.
 */
using System;
using System.Collections.Generic;
using CyriBex.Creatures.Content;
using UnityEngine;

namespace CyriBex.Creatures;

/// <summary>The hostile moves need reading, not just harmless animations. Native VFX and audio prefabs resolve
/// once; every pooled emitter and voice stays under one root and is destroyed with it.</summary>
internal static class CofferAttackFx
{
    /// <summary>
    /// A slot is free when it is null or its Until has passed. When all four are busy, a new burst
    /// is skipped.
    /// </summary>
    private static readonly Burst[] Bursts = new Burst[4];
    /// <summary>
    /// A sound takes the first empty or idle voice. When all twelve are playing, the sound is
    /// dropped.
    /// </summary>
    private static readonly AudioSource[] Sounds = new AudioSource[12];
    /// <summary>
    /// A failed lookup stores null under the name, so the lookup is not retried until Clear empties
    /// the cache.
    /// </summary>
    private static readonly Dictionary<string, ZSFX> NativeAudio = new();
    private static readonly Dictionary<string, Material> NativePaint = new();
    private static GameObject _root;
    /// <summary>
    /// One material shared by every Ring line. It is destroyed only in Clear, not with the lines.
    /// </summary>
    private static Material _ringPaint;

    private sealed class Burst
    {
        internal ParticleSystem Dust, Chips;
        /// <summary>
        /// Time.time after which the pair may be reused. It is set 0.65 s after each use, which
        /// equals the emitter duration.
        /// </summary>
        internal float Until;
    }

    private static Transform Root
    {
        get
        {
            // Unity's == treats a destroyed object as null, so a root destroyed elsewhere is
            // recreated on next use.
            if (_root == null) _root = new("MW_CofferAttackEffects");
            return _root.transform;
        }
    }

    internal static void Clear()
    {
        // Destroying the root also destroys every pooled voice and emitter under it. The arrays
        // are cleared so those dead references are not handed out again.
        if (_root != null) UnityEngine.Object.Destroy(_root);
        if (_ringPaint != null) UnityEngine.Object.Destroy(_ringPaint);
        _root = null;
        _ringPaint = null;
        NativeAudio.Clear();
        NativePaint.Clear();
        Array.Clear(Bursts, 0, Bursts.Length);
        Array.Clear(Sounds, 0, Sounds.Length);
    }

    /// <summary>
    /// Only a sound marks the windup, and each move has its own clip, volume and pitch. Any other
    /// move value plays nothing.
    /// </summary>
    internal static void Windup(CofferMoveRules.LidMove move, Vector3 point)
    {
        switch (move)
        {
            case CofferMoveRules.LidMove.Bite: Sound("sfx_chest_open", point, .32f, .88f); break;
            case CofferMoveRules.LidMove.Lash: Sound("sfx_serpent_attack_trigger", point, .42f, .78f); break;
            case CofferMoveRules.LidMove.Slam: Sound("sfx_fenring_jump_trigger", point, .38f, .82f); break;
        }
    }

    /// <summary>
    /// The same sequence value always gives the same particle layout. Bite sprays 10 dust and 8
    /// chips forward, Lash only sounds, and Slam throws a ring of 26 dust and 14 chips.
    /// </summary>
    internal static void Contact(CofferMoveRules.LidMove move, Vector3 point, Vector3 forward, int sequence)
    {
        switch (move)
        {
            case CofferMoveRules.LidMove.Bite:
                Sound("sfx_wood_hit", point, .65f, 1.06f);
                Create("vfx_SawDust", point, forward, sequence, 10, 8, false, false);
                break;
            case CofferMoveRules.LidMove.Lash: Sound("sfx_fenring_claw_trailstart", point, .63f, 1.1f); break;
            case CofferMoveRules.LidMove.Slam:
                Sound("sfx_troll_footstep", point, .54f, 1.19f);
                Create("vfx_troll_groundslam", point, forward, sequence, 26, 14, true, false);
                break;
        }
    }

    internal static void Flesh(CofferMoveRules.LidMove move, Vector3 point, Vector3 forward, int sequence)
    {
        // Lash uses its own hit sound. Bite and Slam share the other one.
        Sound(move == CofferMoveRules.LidMove.Lash ? "sfx_serpent_attack_hit" : "sfx_greydwarf_attack_hit",
            point, .52f, 1f);
        // Seven blood-tinted dust particles and no chips, in a narrow sideways spread.
        Create("vfx_BloodHit", point, forward, sequence, 7, 0, false, true);
    }

    /// <summary>
    /// Only the first clip of the prefab's ZSFX is used. A missing prefab or an empty or null first
    /// clip plays nothing.
    /// </summary>
    private static void Sound(string name, Vector3 point, float volume, float pitch)
    {
        if (!NativeAudio.TryGetValue(name, out ZSFX source))
            NativeAudio[name] = source = ZNetScene.instance?.GetPrefab(name)?.GetComponent<ZSFX>();
        if (source == null || source.m_audioClips.Length == 0 || source.m_audioClips[0] == null) return;
        for (int i = 0; i < Sounds.Length; i++)
        {
            AudioSource voice = Sounds[i];
            if (voice != null && voice.isPlaying) continue;
            if (voice == null)
            {
                GameObject owner = new("Coffer sound");
                owner.transform.SetParent(Root, false);
                Sounds[i] = voice = owner.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                voice.spatialBlend = 1f;
                voice.minDistance = 1.5f;
                voice.maxDistance = 22f;
                voice.rolloffMode = AudioRolloffMode.Linear;
            }
            // The mixer group is copied from the prefab's own AudioSource on each play, so the
            // voice follows the game's volume routing.
            AudioSource authored = source.GetComponent<AudioSource>();
            if (authored != null) voice.outputAudioMixerGroup = authored.outputAudioMixerGroup;
            voice.transform.position = point;
            voice.clip = source.m_audioClips[0];
            voice.pitch = pitch;
            voice.volume = volume;
            voice.Play();
            return;
        }
    }

    private static void Create(string materialSource, Vector3 point, Vector3 forward, int sequence,
        int dustCount, int chipCount, bool ring, bool blood)
    {
        // Only the prefab's particle material is borrowed. The particles themselves are built
        // here.
        if (!NativePaint.TryGetValue(materialSource, out Material material))
            NativePaint[materialSource] = material = ZNetScene.instance?.GetPrefab(materialSource)
                ?.GetComponent<ParticleSystemRenderer>()?.sharedMaterial;
        if (material == null) return;
        Burst burst = null;
        // The first free slot wins. A null slot, or one whose emitters were destroyed, gets a fresh
        // emitter pair stored at its index. The loop stops at the first match, so that index is
        // the first such slot.
        foreach (Burst candidate in Bursts)
        {
            bool live = candidate != null && candidate.Dust != null && candidate.Chips != null;
            if (!live || candidate.Until <= Time.time) { burst = live ? candidate : (Bursts[Array.IndexOf(Bursts, candidate)] = new() { Dust = Emitter(false), Chips = Emitter(true) }); break; }
        }
        if (burst == null) return;
        burst.Until = Time.time + .65f;
        burst.Dust.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
        burst.Chips.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
        // Restarting both emitters wipes leftovers from the slot's previous burst.
        Reset(burst.Dust);
        Reset(burst.Chips);

        // Horizontal direction across the forward axis, used to spread non-ring bursts sideways. A
        // vertical or zero forward gives zero, so every particle starts at the point.
        Vector3 sideways = Vector3.Cross(Vector3.up, forward).normalized;
        // Seeded from sequence so the spread repeats exactly for the same hit.
        System.Random random = new(sequence);
        for (int i = 0; i < dustCount + chipCount; i++)
        {
            bool chip = i >= dustCount;
            float unit = (float)random.NextDouble();
            // The index spaces particles evenly round a circle, and unit jitters each one within
            // its slice. Example for Slam with 26 dust: i = 13 and unit 0.5 give 13.5 / 26 × 2π ≈
            // 3.26 rad. Chip indices run past 2π and wrap round again.
            float angle = (i + unit) / dustCount * Mathf.PI * 2f, radius = (float)random.NextDouble();
            Vector3 around = new(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            // Ring particles start 0.68 to 1.16 m from the point. Others start up to ±0.45 m
            // sideways, or ±0.095 m for blood.
            Vector3 spawn = ring ? point + around * (.68f + radius * .48f) : point + sideways * ((unit - .5f) * (blood ? .19f : .9f));
            // Ring particles fly outward at 0.6 to 1.6. Others move along forward at 0.5 to 1.5.
            Vector3 outward = ring ? around * (.6f + radius) : forward * (.5f + radius);
            Color color = blood ? new(.78f, .39f, .35f, .68f) : chip ? new(.54f, .39f, .26f, .9f) : new(.76f, .69f, .59f, .48f);
            // Chips get a stronger upward kick of 0.65 to 1.65, which their 0.65 gravity bends
            // down. Dust rises only 0.14 to 0.38 and drifts. Particles start 0.04 m up.
            ParticleSystem.EmitParams particle = new()
            {
                position = spawn + Vector3.up * .04f,
                velocity = outward + Vector3.up * (chip ? .65f + unit : .14f + .24f * unit),
                startColor = color, startLifetime = chip ? .35f + radius * .18f : .32f + radius * .26f,
                startSize = chip ? .032f + .025f * radius : (ring ? .27f : .11f) + .11f * radius,
                rotation = unit * 180f
            };
            (chip ? burst.Chips : burst.Dust).Emit(particle, 1);
        }
    }

    private static void Reset(ParticleSystem particles)
    {
        // Clears live particles immediately and restarts the system for the new burst.
        particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        particles.Play(false);
    }

    /// <summary>Emitters are created lazily for the burst pool and reused, avoiding per-hit allocation.</summary>
    private static ParticleSystem Emitter(bool chips)
    {
        // The object stays inactive while its modules are set and is activated at the end.
        GameObject owner = new(chips ? "Coffer chips" : "Coffer dust");
        owner.SetActive(false);
        owner.transform.SetParent(Root, false);
        ParticleSystem particles = owner.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = particles.main;
        main.loop = false;
        main.duration = .65f;
        main.playOnAwake = false;
        // The limits of 14 and 26 equal Slam's counts, the largest request any burst makes.
        main.maxParticles = chips ? 14 : 26;
        // World simulation keeps particles where they were emitted, whatever the root does.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = (ParticleSystem.MinMaxCurve)(chips ? .65f : 0f);
        ParticleSystem.EmissionModule emission = particles.emission;
        // With emission and shape off, particles come only from explicit Emit calls.
        emission.enabled = false;
        ParticleSystem.ShapeModule shape = particles.shape;
        shape.enabled = false;
        ParticleSystem.ColorOverLifetimeModule fade = particles.colorOverLifetime;
        fade.enabled = true;
        Gradient color = new();
        // Alpha holds near full, from 1 to 0.9, for the first 30% of life, then fades to 0.
        color.SetKeys(
            new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
            new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(.9f, .3f), new GradientAlphaKey(0, 1) });
        fade.color = color;
        ParticleSystemRenderer renderer = owner.GetComponent<ParticleSystemRenderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        if (chips)
        {
            // A lengthScale of 3.2 with velocityScale 0 gives chips a fixed streak shape whatever
            // their speed.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 3.2f;
            renderer.velocityScale = 0;
        }
        owner.SetActive(true);
        return particles;
    }

    /// <summary>
    /// Returns null when no usable shader exists. Each call otherwise adds a new 20-point closed
    /// loop under parent, whose positions the caller sets in world space.
    /// </summary>
    internal static LineRenderer Ring(Transform parent)
    {
        if (_ringPaint == null)
        {
            Shader shader = Shader.Find("Sprites/Default");
            // An unsupported shader would paint nothing, so the marker is skipped.
            if (shader == null || !shader.isSupported) return null;
            _ringPaint = new Material(shader);
        }
        GameObject owner = new("Coffer Slam landing");
        owner.transform.SetParent(parent, false);
        LineRenderer line = owner.AddComponent<LineRenderer>();
        line.sharedMaterial = _ringPaint;
        line.positionCount = 20;
        line.useWorldSpace = true;
        line.loop = true;
        line.startWidth = line.endWidth = .022f;
        Color color = new(.77f, .63f, .48f, .56f);
        line.endColor = line.startColor = color;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }
}

/// <summary>
/// Hit detection, landing checks and victim displacement for the chest's moves. Lash and Sweep
/// share the Hits buffer, so neither runs inside the other.
/// </summary>
internal static class CofferAttackPhysics
{
    /// <summary>
    /// FloorStep is the most height change accepted from the starting ground. FloorProbe lifts each
    /// ground ray start. Skin is the gap kept before obstacles.
    /// </summary>
    private const float FloorStep = .22f, FloorProbe = .4f, Skin = .025f;
    private static readonly int Solid = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle");
    private static readonly int Actors = LayerMask.GetMask(
        "character", "character_net", "character_noenv", "hitbox", "character_ghost");
    /// <summary>
    /// Shared buffers of 48. A cast that fills Hits counts as overflow: Lash then hits nothing and
    /// Sweep allows no travel.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[48];
    private static readonly Collider[] Overlaps = new Collider[48];
    private static readonly Character[] Victims = new Character[48];

    /// <summary>
    /// Requires a valid network view before the rules judge enmity, life, boss status and taming.
    /// </summary>
    internal static bool Target(Character source, Character victim)
    {
        return victim != null && victim != source && victim.m_nview != null && victim.m_nview.IsValid()
            && Content.CofferAttackRules.Target(BaseAI.IsEnemy(source, victim),
                !victim.IsDead() && victim.GetHealth() > 0, victim.IsBoss(), victim.IsTamed());
    }

    /// <summary>
    /// Bit test on the Solid mask: for example, layer 9 passes only if bit 1 &lt;&lt; 9 is set.
    /// </summary>
    internal static bool SolidLayer(int layer) => (Solid & (1 << layer)) != 0;

    internal static Vector3 Flat(Vector3 vector) { vector.y = 0; return vector; }

    /// <summary>A Slam pounce lands only on reachable, level and unobstructed ground, with the target inside
    /// the impact radius of the landing.</summary>
    internal static bool PlanLanding(Character source, Vector3 at, out Vector3 landing)
    {
        // landing starts at the creature. It is left there whenever planning fails.
        landing = source.transform.position;
        Vector3 request = Flat(at - landing);
        // Reach is clamped to 2.5 m, and under 1.35 m is refused. Example: a target 4 m away gives
        // a 2.5 m jump, leaving it 1.5 m off, inside the 1.7 m impact radius. At 5 m it would be
        // 2.5 m off and the plan fails.
        float distance = Mathf.Min(request.magnitude, Content.CofferAttackRules.SlamTravel);
        if (distance < 1.35f) return false;
        Vector3 direction = request.normalized;
        // The low sweep must clear to within 0.04 m of the reach. The ground walk must reach
        // within 0.01 m.
        float solid = Sweep(source, direction, distance, Solid, .08f);
        float travel = GroundedTravel(landing, direction, distance, out float landingY);
        if (solid < distance - .04f || travel < distance - .01f) return false;
        // The upper body is checked twice: a capsule sweep raised 0.47 m over the first half, then
        // an eye-height line over the second half.
        Vector3 eye = landing + Vector3.up * .42f;
        float claim = distance * .5f;
        if (Sweep(source, direction, claim, Solid, .47f) < claim - .04f ||
            Physics.Linecast(eye + direction * claim, eye + direction * distance, Solid, QueryTriggerInteraction.Ignore)) return false;
        landing += direction * distance;
        landing.y = landingY;

        // Eight probes at 45° steps, 0.95 m round the landing, each need ground and a clear line
        // from the landing at 0.42 m height.
        Vector3 standing = Vector3.up * .42f;
        const float ActorWidth = .95f;
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI * .25f;
            Vector3 probe = landing + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * ActorWidth;
            if (!Ground(probe, out _) || Physics.Linecast(landing + standing, probe + standing,
                    Solid, QueryTriggerInteraction.Ignore)) return false;
        }
        // The impact area is measured from the committed landing, separately from forward reach.
        return Mathf.Abs(at.y - landing.y) <= Content.CofferAttackRules.VerticalOverlap && Flat(at - landing).sqrMagnitude <= Content.CofferAttackRules.SlamRadius * Content.CofferAttackRules.SlamRadius;
    }

    /// <summary>
    /// The ray starts 0.4 m above and reaches 0.8 m down, so floors 0.4 m above to 0.4 m below
    /// count. y falls back to the probe height on failure.
    /// </summary>
    internal static bool Ground(Vector3 at, out float y)
    {
        bool found = Physics.Raycast(at + Vector3.up * FloorProbe, Vector3.down, out RaycastHit hit,
            .8f, Solid, QueryTriggerInteraction.Ignore) &&
            Content.CofferAttackRules.Floor(at.y, hit.point.y, hit.normal.y, FloorStep);
        y = found ? hit.point.y : at.y;
        return found;
    }

    /// <summary>
    /// Samples the ground at most every 0.2 m. Each sample is compared with the starting height,
    /// not the previous one, so total rise or drop stays within FloorStep. Example: 2.5 m gives 13
    /// stages; a failure at stage 5 returns 4 / 13 × 2.5 ≈ 0.77 m.
    /// </summary>
    private static float GroundedTravel(Vector3 start, Vector3 direction, float distance, out float finalY)
    {
        finalY = start.y;
        if (!Ground(start, out float initial)) return 0;
        int stages = Mathf.Max(1, Mathf.CeilToInt(distance / .2f));
        for (int i = 1; i <= stages; i++)
        {
            Vector3 test = start + direction * (distance * i / stages);
            // Each probe starts from the last found floor height, which lets it follow gentle
            // slopes.
            test.y = finalY;
            if (!Ground(test, out float y) || Mathf.Abs(initial - y) > FloorStep) return distance * (i - 1) / stages;
            finalY = y;
        }
        return distance;
    }

    /// <summary>The nearest solid or valid victim along the reach defines the visible stopping point,
    /// so a Lash cannot pass through a solid barrier.</summary>
    internal static Character Lash(Character source, Vector3 origin, Vector3 aim,
        out Vector3 at, out Collider collider)
    {
        collider = null;
        // A 0.2-radius capsule, 0.24 tall, is cast 2.7 m. at stays at full reach when nothing is
        // kept.
        float range = Content.CofferAttackRules.LashReach;
        at = origin + aim * range;
        int count = Physics.CapsuleCastNonAlloc(origin, origin + Vector3.up * .24f, .2f, aim, Hits,
            range, Solid | Actors, QueryTriggerInteraction.Ignore);
        if (count == Hits.Length) { at = origin; return null; }
        // shown is the nearest accepted distance. It starts just past range so a hit at exactly
        // 2.7 m still counts.
        float shown = range + .001f;
        Character victim = null;
        bool solid = false;
        // Hits come unsorted, so the loop keeps the smallest distance. Example: an enemy at 2.0 m
        // is kept first, then a wall at 1.2 m replaces it and no victim is returned.
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = Hits[i];
            if (hit.collider.attachedRigidbody == source.m_body || hit.distance > shown) continue;
            bool occludes = SolidLayer(hit.collider.gameObject.layer);
            // At an equal distance, a solid already chosen is not replaced by a non-solid.
            if (hit.distance == shown && solid && !occludes) continue;
            // Solid-layer colliders never yield a victim. A non-solid collider with no attached
            // character is ignored.
            Character found = occludes ? null : Actor(hit.collider);
            if (found != null)
            {
                Vector3 offset = found.transform.position - source.transform.position;
                Vector3 flat = Flat(offset);
                if (!Target(source, found) || !Content.CofferAttackRules.Contacts(offset.y,
                    Mathf.Max(0, flat.magnitude - found.GetRadius()), range, Vector3.Dot(flat.normalized, aim),
                    11f,
                    false)) continue;
            }
            else if (!occludes) continue;
            shown = hit.distance;
            solid = occludes;
            victim = found;
            collider = occludes ? null : hit.collider;
            // A zero hit point, reported when the cast starts overlapping, falls back to a point
            // along the aim.
            at = hit.point == Vector3.zero ? origin + aim * hit.distance : hit.point;
        }
        return victim;
    }

    /// <summary>The horizontal sphere is the whole gameplay area. Each victim in it that is level with the contact
    /// and not behind a solid is damaged once at its center. Trigger volumes do not occlude it.</summary>
    internal static void Slam(Character source, Vector3 contact, Action<Character, Vector3, Collider> damage)
    {
        // The sphere sits 0.35 m above contact and finds only actor layers, so walls cannot end
        // the search early.
        int count = Physics.OverlapSphereNonAlloc(contact + Vector3.up * .35f, Content.CofferAttackRules.SlamRadius, Overlaps,
            Actors, QueryTriggerInteraction.Ignore);
        int victims = 0;
        for (int i = 0; i < count; i++)
        {
            Character victim = Actor(Overlaps[i]);
            if (!Target(source, victim)) continue;
            Vector3 position = victim.transform.position, offset = position - contact;
            // The victim must be within 0.7 m vertically and 1.7 m horizontally, with no solid on
            // the line between at 0.45 m height.
            if (Mathf.Abs(offset.y) > Content.CofferAttackRules.VerticalOverlap || Flat(offset).sqrMagnitude > Content.CofferAttackRules.SlamRadius * Content.CofferAttackRules.SlamRadius ||
                Physics.Linecast(contact + Vector3.up * .45f, position + Vector3.up * .45f,
                    Solid, QueryTriggerInteraction.Ignore)) continue;
            bool duplicate = false;
            // One character may own several overlapping colliders. The list makes sure it is
            // damaged once.
            for (int j = 0; j < victims; j++) if (Victims[j] == victim) { duplicate = true; break; }
            if (duplicate) continue;
            Victims[victims++] = victim;
            damage(victim, victim.GetCenterPoint(), Overlaps[i]);
        }
        // Clears only the used entries so no character reference outlives the call.
        Array.Clear(Victims, 0, victims);
    }

    private static Character Actor(Collider collider)
    {
        // Prefers the rigidbody's Character, else searches the collider's parents.
        return collider.attachedRigidbody != null ? collider.attachedRigidbody.GetComponent<Character>() :
            collider.GetComponentInParent<Character>();
    }

    internal static void Displace(Character victim, Vector3 origin, Character source,
        CofferMoveRules.LidMove move, Vector3 impactDirection)
    {
        // Only grounded, free victims move. Swimming, attached or teleporting ones stay put.
        if (!victim.IsOnGround() || victim.IsSwimming() || victim.IsAttached() || victim.IsTeleporting()) return;
        // Work from the rigidbody position, limited by the victim's collider sweep and stepwise floor checks.
        Vector3 before = victim.m_body.position;
        Vector3 away = Flat(before - origin);
        // A victim within 0.01 m horizontally of the origin has no direction and is left alone.
        if (away.sqrMagnitude < .0001f) return;
        bool pull = move == CofferMoveRules.LidMove.Lash;
        // Lash pulls toward the origin. Other moves push along the flattened impact direction, and
        // a vertical impact flattens to zero and stops here.
        Vector3 direction = (pull ? -away : Flat(impactDirection)).normalized;
        if (direction == Vector3.zero) return;
        // Pushes try 1 m. Pulls use the rules' distance for the gap and both radii.
        float distance = pull ? Content.CofferAttackRules.PullDistance(away.magnitude, source.GetRadius(), victim.GetRadius()) :
            Content.CofferAttackRules.SlamPushLimit;
        // Travel is limited by solids and other actors in the path, then by where the ground
        // holds.
        float allowed = Sweep(victim, direction, distance, Solid | Actors, .035f);
        float travel = GroundedTravel(before, direction, allowed, out float supportY);
        if (travel <= Skin) return;
        if (pull)
        {
            Vector3 moved = before + direction * travel;
            moved.y = supportY;
            victim.m_body.MovePosition(moved);
            return;
        }
        // The hit pushes back by whole fixed steps of the allowed travel.
        float fixedStep = Time.fixedDeltaTime;
        // Example: fixedDeltaTime 0.02 and travel 1 give floor(1 / 0.4) × 0.02 = 0.04, so the
        // force is 1.6 × mass / control. Travel under 0.4 m gives no push.
        float target = Mathf.Floor(travel / (20f * fixedStep)) * fixedStep;
        // An equipment modifier of -0.2 gives a control of 0.8, strengthening the push. A control
        // of 0.05 or less cancels it.
        float control = Mathf.Clamp01(1 + victim.GetEquipmentMovementModifier());
        if (target <= 0 || control <= .05f) return;
        victim.ApplyPushback(direction, target * 40f * victim.m_body.mass / control);
    }

    private static float Sweep(Character character, Vector3 direction, float distance, int mask, float clearance)
    {
        // Distances within Skin, or a missing capsule, allow no travel.
        if (distance <= Skin) return 0;
        CapsuleCollider capsule = character.GetCollider();
        if (capsule == null) return 0;
        Transform owner = capsule.transform;
        // The actor's own capsule, scaled by its transform's lossy scale.
        float radius = capsule.radius * Mathf.Max(Mathf.Abs(owner.lossyScale.x), Mathf.Abs(owner.lossyScale.z));
        // Half the scaled height minus that radius gives the offset of the end spheres, never
        // below zero.
        float extent = Mathf.Max(0, capsule.height * Mathf.Abs(owner.lossyScale.y) * .5f - radius);
        Vector3 center = owner.TransformPoint(capsule.center) + Vector3.up * clearance;
        Vector3 axis = owner.up * extent;
        // Casts Skin further than asked so an obstacle right at the end is still seen.
        int count = Physics.CapsuleCastNonAlloc(center + axis, center - axis, radius, direction,
            Hits, distance + Skin, mask, QueryTriggerInteraction.Ignore);
        if (count == Hits.Length) return 0;
        float allowed = distance;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = Hits[i];
            if (hit.collider.attachedRigidbody == character.m_body) continue;
            // Each hit caps travel at its distance minus Skin. Example: a hit at 0.5 m allows
            // 0.475 m.
            allowed = Mathf.Min(allowed, Mathf.Max(0, hit.distance - Skin));
        }
        return allowed;
    }
}

/// <summary>
/// Marks a chest object that can wake as a creature and keeps its registry entries in step with its
/// lifetime.
/// </summary>
internal sealed class CofferChestTag : MonoBehaviour
{
    internal WearNTear Shell;
    /// <summary>
    /// Blocks further wake requests while one is pending, so repeated calls start one coroutine.
    /// </summary>
    private bool _waking;

    internal void WakeAfterCall(Player waker)
    {
        if (_waking) return;
        _waking = true;
        StartCoroutine(Wake(waker));
    }

    private System.Collections.IEnumerator Wake(Player waker)
    {
        yield return null;  // Wake on the next frame.
        // Cleared before waking, so a call during the wake can queue another.
        _waking = false;
        CreatureDefs.CofferChestWake(GetComponent<Container>(), waker);
    }

    private void OnDestroy()
    {
        // Removes this chest's entries from both registries, keyed by Shell and by the Container.
        if (Shell is not null) CreatureDefs.CofferChests.Remove(Shell);
        Container container = GetComponent<Container>();
        if (container is not null) CreatureDefs.CofferBlows.Remove(container);
    }
}
