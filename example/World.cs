/*
 * The stand-in world the example plays in, and the start of the plug-in as BepInEx does it: a
 * GameObject with CreaturesPlugin and Awake before any world loads; then the game's singletons,
 * creature and item templates under a hidden root, the local player, the altars of Eikthyr and the
 * Elder, and a wooden chest; Start on the first tick; then a forest crypt generated with its chest.
 */
using CyriBex.Creatures;
using UnityEngine;

internal static class World
{
    internal static Player Player;
    internal static readonly System.Collections.Generic.Dictionary<string, OfferingBowl> Altars = new System.Collections.Generic.Dictionary<string, OfferingBowl>();
    internal static Container Chest;
    internal static DungeonGenerator Crypt;
    static CreaturesPlugin _plugin;

    internal static CreaturesPlugin Start()
    {
        if (_plugin != null) return _plugin;
        _plugin = new GameObject("BepInEx_Manager").AddComponent<CreaturesPlugin>();
        BuildWorld();
        EngineLoop.Tick(0.02f);
        BuildCrypt();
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
        hud.m_baseHud = HudTemplate(templates, "BaseHud");
        hud.m_baseHudBoss = HudTemplate(templates, "BaseHudBoss");
        foreach (var item in new[] { "Coins", "LeatherScraps", "TrophyBoar", "Resin", "BoneFragments", "TrophyEikthyr", "HardAntler", "TrophyTheElder", "CryptKey" })
        {
            var drop = Template(templates, item);
            drop.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = item;
            scene.AddPrefab(drop);
            ObjectDB.instance.m_items.Add(drop);
        }
        ObjectDB.instance.UpdateRegisters();
        Weapon(templates, "skeleton_sword", 20f);
        var boar = Creature(templates, "Boar", 10f, false, "LeatherScraps", "TrophyBoar").gameObject;
        boar.AddComponent<Tameable>();
        boar.AddComponent<Procreation>().m_offspring = boar;
        Creature(templates, "Greydwarf", 40f, false, "Resin");
        Creature(templates, "Skeleton", 40f, false, "BoneFragments");
        Creature(templates, "Eikthyr", 500f, true, "TrophyEikthyr", "HardAntler").m_defeatSetGlobalKey = "defeated_eikthyr";
        Creature(templates, "gd_king", 2500f, true, "TrophyTheElder", "CryptKey").m_defeatSetGlobalKey = "defeated_gdking";
        var player = Template(templates, "Player");
        player.AddComponent<ZNetView>();
        player.AddComponent<CapsuleCollider>();
        // Well fed, the player stands a few blows.
        player.AddComponent<Player>().m_health = 200f;
        scene.AddPrefab(player);
        Player = UnityEngine.Object.Instantiate(player, Vector3.zero, Quaternion.identity).GetComponent<Player>();
        Player.SetLocalPlayer();
        // As the game spawns the player: its id from the profile, on its object too.
        Player.m_playerID = Game.instance.GetPlayerProfile().GetPlayerID();
        Player.m_nview.GetZDO().Set(ZDOVars.s_playerID, Player.m_playerID);
        // The game's camera, behind the player and facing the spot where creatures are spawned at its side.
        Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
        Camera.main.transform.position = new Vector3(3f, 1.6f, -6f);
        Altar("offeraltar_deer", "Eikthyr");
        Altar("offeraltar_elder", "gd_king");
        var chest = new GameObject("piece_chest_wood");
        chest.AddComponent<ZNetView>();
        Chest = chest.AddComponent<Container>();
        // Donors of the plug-in's own creatures: a draugr with its sword, a goblin brute with its attack, an elite
        // draugr with its axe and iron, a serpent with its bite and head, the root staff whose tendrils it wears, and the parts of
        // the wooden chest.
        Creature(templates, "Draugr", 100f, false);
        Weapon(templates, "draugr_sword", 20f);
        Creature(templates, "GoblinBrute", 800f, false);
        Weapon(templates, "GoblinBrute_Attack", 60f);
        Creature(templates, "Draugr_Elite", 200f, false);
        Weapon(templates, "draugr_axe", 30f);
        var iron = Template(templates, "Iron").AddComponent<ItemDrop>();
        iron.m_itemData.m_shared.m_name = "Iron";
        scene.AddPrefab(iron.gameObject);
        var head = Creature(templates, "Serpent", 400f, false).m_visual;
        foreach (string bone in new[] { "Armature", "Root", "Main", "Tail2", "Tail1", "Head" }) head = Template(head.gameObject, bone).transform;
        Weapon(templates, "serpent_bite", 40f);
        var staff = Template(templates, "staff_greenroots_tentaroot");
        Template(staff, "tentaroot").AddComponent<SkinnedMeshRenderer>();
        scene.AddPrefab(staff);
        // More donors: the skeleton's bow and mace, the greydwarf shaman and its thrown stone, the flint spear's projectile
        // (the one projectile of this small world, which the bow and the stone fire too) and the battleaxe whose head the
        // headsman's thrown axe wears.
        var spear = Template(templates, "flintspear_projectile");
        spear.AddComponent<ZNetView>();
        spear.AddComponent<Projectile>();
        scene.AddPrefab(spear);
        Mesh(Weapon(templates, "skeleton_bow", 20f, spear), "attach/bow/Cube");
        Weapon(templates, "skeleton_mace", 25f);
        Creature(templates, "Greydwarf_Shaman", 60f, false);
        Weapon(templates, "Greydwarf_throw", 10f, spear);
        Mesh(Weapon(templates, "Battleaxe", 50f), "attach");
        // The game's damage over time that fire, poison and spirit damage start.
        string[] kinds = { "Burning", "Poison", "Spirit" };
        StatusEffect[] overTime = { ScriptableObject.CreateInstance<SE_Burning>(), ScriptableObject.CreateInstance<SE_Poison>(), ScriptableObject.CreateInstance<SE_Burning>() };
        for (int i = 0; i < kinds.Length; i++)
        {
            overTime[i].name = kinds[i];
            overTime[i].m_ttl = 5f;
            ObjectDB.instance.m_StatusEffects.Add(overTime[i]);
        }
        // The game's effects that mutations play, blank.
        foreach (string effect in MutationVisualRules.AllPrefabNames()) scene.AddPrefab(Template(templates, effect));
        var wood = Template(templates, "piece_chest_wood");
        Mesh(wood, "New/woodchest");
        Mesh(wood, "New/woodchesttop_closed");
        scene.AddPrefab(wood);
    }

    // A forest crypt as the game places it once the world runs: a location with its interior high above,
    // one room holding a crypt chest, generated with a fixed seed.
    static void BuildCrypt()
    {
        ZNetView.m_forceDisableInit = true;
        var room = new GameObject("forestcrypt_room");
        room.AddComponent<Room>().m_theme = Room.Theme.ForestCrypt;
        var chest = new GameObject("TreasureChest_forestcrypt");
        chest.transform.SetParent(room.transform, false);
        chest.transform.localPosition = new Vector3(0f, 0f, 4f);
        chest.AddComponent<ZNetView>();
        chest.AddComponent<Container>();
        ZNetView.m_forceDisableInit = false;
        var db = new GameObject("DungeonDB").AddComponent<DungeonDB>();
        db.m_rooms.Add(new DungeonDB.RoomData { m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(room), m_theme = Room.Theme.ForestCrypt });
        var location = new GameObject("Crypt2");
        location.transform.position = new Vector3(200f, 0f, 0f);
        var site = location.AddComponent<Location>();
        site.m_hasInterior = true;
        var dungeon = new GameObject("Interior");
        dungeon.transform.SetParent(location.transform, false);
        dungeon.transform.localPosition = new Vector3(0f, 5000f, 0f);
        dungeon.AddComponent<ZNetView>();
        Crypt = site.m_generator = dungeon.AddComponent<DungeonGenerator>();
        Crypt.m_themes = Room.Theme.ForestCrypt;
        Crypt.Generate(14, ZoneSystem.SpawnMode.Full);
        EngineLoop.Tick(0.02f);
    }

    // A weapon; with a projectile, one that fires it.
    static GameObject Weapon(GameObject root, string name, float slash, GameObject projectile = null)
    {
        var item = Template(root, name).AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = name;
        item.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        item.m_itemData.m_shared.m_damages.m_slash = slash;
        item.m_itemData.m_shared.m_attack.m_attackAnimation = "attack";
        if (projectile != null)
        {
            item.m_itemData.m_shared.m_attack.m_attackType = Attack.AttackType.Projectile;
            item.m_itemData.m_shared.m_attack.m_attackProjectile = projectile;
        }
        ZNetScene.instance.AddPrefab(item.gameObject);
        ObjectDB.instance.m_items.Add(item.gameObject);
        ObjectDB.instance.UpdateRegisters();
        return item.gameObject;
    }

    static void Mesh(GameObject root, string path)
    {
        var part = root.transform;
        foreach (string name in path.Split('/'))
            part = part.Find(name) ?? Template(part.gameObject, name).transform;
        part.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { new Vector3(-0.5f, 0f, -0.3f), new Vector3(0.5f, 0.6f, 0.3f) } };
        part.gameObject.AddComponent<MeshRenderer>();
    }

    static GameObject Template(GameObject root, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        return go;
    }

    // A creature hud: its name label.
    static GameObject HudTemplate(GameObject root, string name)
    {
        var hud = Template(root, name);
        var label = new GameObject("Name", typeof(RectTransform));
        label.transform.SetParent(hud.transform, false);
        label.AddComponent<TMPro.TextMeshProUGUI>();
        return hud;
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
