/*
 * The host's part, and no more: a small stand-in world (network, scene, one player, a few
 * creatures, an altar and a chest), the plug-in loaded the way BepInEx loads it, then one command
 * a line from stdin. Each command plays the game and prints what the plug-in made of it.
 *
 *   spawn <prefab> [level]        a creature at the player's side; prints its number
 *   hit <number> <amount> [kind]  the player hits it (blunt, slash, pierce, fire, frost, lightning, poison, spirit)
 *   kill <number>                 the player kills it; prints the drops
 *   summon [boss]                 the player offers at the boss's altar (Eikthyr, gd_king); prints the boss that rises
 *   open [crypt]                  the player opens the chest, or steps up to the forest crypt's chest and opens it; prints what woke
 *   tick <seconds>                time passes; prints the player's health
 *   compendium                    presses the compendium key
 *   list                          every creature: name, level, health, elite level, mutations, hud text
 *   quit
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyriBex.Core;
using CyriBex.Creatures;
using UnityEngine;

internal static class Program
{
    static readonly List<Character> Spawned = new List<Character>();

    static void Main()
    {
        var plugin = World.Start();
        Console.WriteLine(ModuleLife.Running.Contains("creatures") ? "plug-in started" : "plug-in did not start");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] word = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (word.Length == 0 || word[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            if (word[0] == "quit") break;
            try { Run(word); }
            catch (Exception e) { Console.WriteLine("error: " + e.GetBaseException().Message); }
        }
        UnityEngine.Object.Destroy(plugin.gameObject);
    }

    static void Run(string[] word)
    {
        switch (word[0])
        {
            case "spawn":
                if (ZNetScene.instance.GetPrefab(word[1])?.GetComponent<Character>() == null)
                {
                    Console.WriteLine("no creature is called " + word[1]);
                    break;
                }
                var creature = World.Spawn(word[1], word.Length > 2 ? int.Parse(word[2], CultureInfo.InvariantCulture) : 1);
                Spawned.Add(creature);
                Console.WriteLine("#" + (Spawned.Count - 1) + " " + Describe(creature));
                break;
            case "hit":
            case "kill":
                var target = Spawned[int.Parse(word[1], CultureInfo.InvariantCulture)];
                var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsOfType<ItemDrop>());
                World.Hit(target, word[0] == "kill" ? 100000f : float.Parse(word[2], CultureInfo.InvariantCulture), word.Length > 3 ? word[3] : "slash");
                Console.WriteLine(Describe(target));
                var drops = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => !before.Contains(d)).GroupBy(d => Utils.GetPrefabName(d.gameObject)).ToList();
                if (drops.Count > 0) Console.WriteLine("drops: " + string.Join(", ", drops.Select(g => g.Key + " x" + g.Count())));
                break;
            case "summon":
                var known = new HashSet<Character>(Character.GetAllCharacters());
                World.Altars[word.Length > 1 ? word[1] : "Eikthyr"].Interact(World.Player, false, false);
                EngineLoop.Tick(0.1f);
                var boss = Character.GetAllCharacters().FirstOrDefault(c => c.IsBoss() && !known.Contains(c));
                if (boss != null) Spawned.Add(boss);
                Console.WriteLine(boss == null ? "the altar refuses the offering" : "#" + (Spawned.Count - 1) + " " + Describe(boss));
                break;
            case "open":
                var sleepers = new HashSet<Character>(Character.GetAllCharacters());
                var chest = World.Chest;
                if (word.Length > 1 && word[1] == "crypt")
                {
                    // The player steps up to the crypt's chest first.
                    chest = World.Crypt.GetComponentInChildren<Container>();
                    World.Player.transform.position = chest.transform.position + chest.transform.forward;
                }
                chest.Interact(World.Player, false, false);
                EngineLoop.Tick(0.1f);
                var woke = Character.GetAllCharacters().FirstOrDefault(c => !sleepers.Contains(c));
                if (woke != null) Spawned.Add(woke);
                Console.WriteLine(woke != null ? "#" + (Spawned.Count - 1) + " woke from the chest: " + Describe(woke) : chest.IsInUse() ? "the chest is open" : "the chest did not open");
                break;
            case "tick":
                for (float left = float.Parse(word[1], CultureInfo.InvariantCulture); left > 0f; left -= 0.1f) EngineLoop.Tick(Math.Min(0.1f, left));
                Console.WriteLine("player health " + World.Player.GetHealth().ToString("0.#", CultureInfo.InvariantCulture) + "/" + World.Player.GetMaxHealth().ToString("0.#", CultureInfo.InvariantCulture));
                break;
            case "compendium":
                Keys.Bound["creatures.compendium"].Value();
                Console.WriteLine(CompendiumHost.IsOpen ? "compendium open on " + CompendiumHost.OpenTab : "compendium closed");
                break;
            case "list":
                foreach (Character c in Character.GetAllCharacters().Where(c => !c.IsPlayer()))
                    Console.WriteLine(Describe(c));
                break;
            default:
                Console.WriteLine("unknown command");
                break;
        }
        foreach (string message in MessageHud.instance.m_messages) Console.WriteLine("message: " + message);
        MessageHud.instance.m_messages.Clear();
    }

    static string Describe(Character c)
    {
        EliteRules.Elite elite = Elites.Of(c);
        string hud = EnemyHud.instance.m_huds.TryGetValue(c, out var data) && data.m_name != null ? data.m_name.text : "";
        return c.m_name + " level " + c.GetLevel() + " health " + c.GetHealth().ToString("0.#", CultureInfo.InvariantCulture) + "/" + c.GetMaxHealth().ToString("0.#", CultureInfo.InvariantCulture)
            + (c.IsDead() ? " dead" : "") + (elite.Is ? " elite " + elite.Level + " [" + string.Join(", ", elite.MutationIds) + "]" : "") + (hud.Length > 0 ? " hud \"" + hud + "\"" : "");
    }
}
