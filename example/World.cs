/*
 * The stand-in world the example plays in, and the start of the plug-in as BepInEx does it: the
 * game's singletons, creature and item templates under a hidden root, the local player, Eikthyr's
 * altar and a wooden chest; then a GameObject with CreaturesPlugin, Awake, and Start on the first
 * tick.
 */
using CyriBex.Creatures;
using UnityEngine;

internal static class World
{
    internal static Player Player;
    internal static OfferingBowl Altar;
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
        var hud = world.AddComponent<EnemyHud>();
        var templates = new GameObject("Templates");
        templates.SetActive(false);
        hud.m_baseHud = new GameObject("BaseHud");
        hud.m_baseHud.transform.SetParent(templates.transform, false);
        var label = new GameObject("Name");
        label.transform.SetParent(hud.m_baseHud.transform, false);
        label.AddComponent<TMPro.TextMeshProUGUI>();
        foreach (var item in new[] { "Coins", "LeatherScraps", "TrophyBoar", "Resin", "BoneFragments", "TrophyEikthyr", "HardAntler" })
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
        Creature(templates, "Eikthyr", 500f, true, "TrophyEikthyr", "HardAntler");
        var player = Template(templates, "Player");
        player.AddComponent<ZNetView>();
        player.AddComponent<Player>();
        scene.AddPrefab(player);
        Player = UnityEngine.Object.Instantiate(player, Vector3.zero, Quaternion.identity).GetComponent<Player>();
        Player.SetLocalPlayer();
        var altar = new GameObject("offeraltar_deer");
        altar.AddComponent<ZNetView>();
        Altar = altar.AddComponent<OfferingBowl>();
        Altar.m_bossPrefab = scene.GetPrefab("Eikthyr");
        Altar.m_spawnBossDelay = 1f;
        var chest = new GameObject("pieceChest_wood");
        chest.AddComponent<ZNetView>();
        Chest = chest.AddComponent<Container>();
    }

    static GameObject Template(GameObject root, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        return go;
    }

    static void Creature(GameObject root, string name, float health, bool boss, params string[] drops)
    {
        var go = Template(root, name);
        go.AddComponent<ZNetView>();
        var humanoid = go.AddComponent<Humanoid>();
        humanoid.m_name = name;
        humanoid.m_health = health;
        humanoid.m_boss = boss;
        humanoid.m_faction = boss ? Character.Faction.Boss : Character.Faction.ForestMonsters;
        go.AddComponent<MonsterAI>();
        var drop = go.AddComponent<CharacterDrop>();
        foreach (string item in drops)
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab(item), m_amountMin = 1, m_amountMax = 2 });
        ZNetScene.instance.AddPrefab(go);
    }
}
