/*
 * The stand-in world the example plays in, and the start of the plug-in as BepInEx does it: the
 * game's singletons, creature and item templates under a hidden root, the local player, the altars
 * of Eikthyr and the Elder, and a wooden chest; then a GameObject with CreaturesPlugin, Awake, and Start on the first
 * tick.
 */
using CyriBex.Creatures;
using UnityEngine;

internal static class World
{
    internal static Player Player;
    internal static readonly System.Collections.Generic.Dictionary<string, OfferingBowl> Altars = new System.Collections.Generic.Dictionary<string, OfferingBowl>();
    internal static Container Chest;
    static CreaturesPlugin _plugin;

    internal static CreaturesPlugin Start()
    {
        if (_plugin != null) return _plugin;
        BuildWorld();
        _plugin = new GameObject("BepInEx_Manager").AddComponent<CreaturesPlugin>();
        EngineLoop.Tick(0.02f);
        return _plugin;
    }

    // The game's part: singletons, templates under a hidden root, the player, an altar and a chest.
    // A creature of the prefab at the player's side, at a star level.
    internal static Character Spawn(string prefab, int level)
    {
        var creature = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Player.transform.position + new Vector3(3f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
        creature.SetLevel(level);
        EngineLoop.Tick(0.1f);
        return creature;
    }

    // The player hits the target for an amount of one damage kind.
    internal static void Hit(Character target, float amount, string kind)
    {
        var hit = new HitData { m_point = target.GetCenterPoint() };
        switch (kind)
        {
            case "blunt": hit.m_damage.m_blunt = amount; break;
            case "pierce": hit.m_damage.m_pierce = amount; break;
            case "fire": hit.m_damage.m_fire = amount; break;
            case "frost": hit.m_damage.m_frost = amount; break;
            case "lightning": hit.m_damage.m_lightning = amount; break;
            case "poison": hit.m_damage.m_poison = amount; break;
            case "spirit": hit.m_damage.m_spirit = amount; break;
            default: hit.m_damage.m_slash = amount; break;
        }
        hit.SetAttacker(Player);
        target.Damage(hit);
        EngineLoop.Tick(0.1f);
    }


    static void BuildWorld()
    {
        var world = new GameObject("World");
        world.AddComponent<ZNet>();
        var scene = world.AddComponent<ZNetScene>();
        world.AddComponent<ObjectDB>();
        world.AddComponent<ZoneSystem>();
        world.AddComponent<EnvMan>();
        world.AddComponent<RandEventSystem>();
        world.AddComponent<MessageHud>();
        world.AddComponent<Hud>();
        world.AddComponent<Game>();
        world.AddComponent<DamageText>();
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Direct3D11;
        var hud = world.AddComponent<EnemyHud>();
        var templates = new GameObject("Templates");
        templates.SetActive(false);
        hud.m_baseHud = new GameObject("BaseHud");
        hud.m_baseHud.transform.SetParent(templates.transform, false);
        var label = new GameObject("Name");
        label.transform.SetParent(hud.m_baseHud.transform, false);
        label.AddComponent<TMPro.TextMeshProUGUI>();
        foreach (var item in new[] { "Coins", "LeatherScraps", "TrophyBoar", "Resin", "BoneFragments", "TrophyEikthyr", "HardAntler", "TrophyTheElder", "CryptKey" })
        {
            var drop = Template(templates, item);
            drop.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = item;
            scene.AddPrefab(drop);
            ObjectDB.instance.m_items.Add(drop);
        }
        ObjectDB.instance.UpdateRegisters();
        Creature(templates, "Boar", 10f, false, "LeatherScraps", "TrophyBoar");
        Creature(templates, "Greydwarf", 40f, false, "Resin");
        Creature(templates, "Skeleton", 40f, false, "BoneFragments");
        Creature(templates, "Eikthyr", 500f, true, "TrophyEikthyr", "HardAntler").m_defeatSetGlobalKey = "defeated_eikthyr";
        Creature(templates, "gd_king", 2500f, true, "TrophyTheElder", "CryptKey").m_defeatSetGlobalKey = "defeated_gdking";
        var player = Template(templates, "Player");
        player.AddComponent<ZNetView>();
        player.AddComponent<Player>();
        scene.AddPrefab(player);
        Player = UnityEngine.Object.Instantiate(player, Vector3.zero, Quaternion.identity).GetComponent<Player>();
        Player.SetLocalPlayer();
        // The game's camera, behind the player and facing the spot where creatures are spawned at its side.
        Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
        Camera.main.transform.position = new Vector3(3f, 1.6f, -6f);
        Altar("offeraltar_deer", "Eikthyr");
        Altar("offeraltar_elder", "gd_king");
        var chest = new GameObject("piece_chest_wood");
        chest.AddComponent<ZNetView>();
        Chest = chest.AddComponent<Container>();
    }

    static GameObject Template(GameObject root, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        return go;
    }

    static void Altar(string name, string boss)
    {
        var altar = new GameObject(name);
        altar.AddComponent<ZNetView>();
        var bowl = altar.AddComponent<OfferingBowl>();
        bowl.m_bossPrefab = ZNetScene.instance.GetPrefab(boss);
        Altars[boss] = bowl;
    }

    static Humanoid Creature(GameObject root, string name, float health, bool boss, params string[] drops)
    {
        var go = Template(root, name);
        go.AddComponent<ZNetView>();
        var humanoid = go.AddComponent<Humanoid>();
        humanoid.m_name = name;
        humanoid.m_health = health;
        humanoid.m_boss = boss;
        humanoid.m_faction = boss ? Character.Faction.Boss : Character.Faction.ForestMonsters;
        humanoid.m_visual = Template(go, "Visual").transform;
        humanoid.m_visual.gameObject.AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Creature"));
        go.AddComponent<MonsterAI>();
        var drop = go.AddComponent<CharacterDrop>();
        foreach (string item in drops)
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab(item), m_amountMin = 1, m_amountMax = 2 });
        ZNetScene.instance.AddPrefab(go);
        return humanoid;
    }
}
