/*
 * Checks, packs and fingerprints creature definitions. Validate tests every definition against
 * fixed ranges and name rules and returns a short reason, or null when all pass. Fingerprint reads
 * Ai, Spawns and Attacks without null checks, so it belongs after a passing Validate. Pack and
 * TryUnpack put a SHA-256 hex hash in front of a payload so that an altered or cut blob is
 * refused. PickCrypt splits one roll between vanilla and weighted custom crypt spawns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using UnityEngine;
using CyriBex.Core;
namespace CyriBex.Creatures.Content
{
/// <summary>
/// Each range may be null, which passes validation and is fingerprinted with a length of -1; a set
/// value must lie in 0 to 10000.
/// </summary>
public sealed class CreatureAi { public float? ViewRange,HearRange,AlertRange,CircleDistance,CircleInterval; public bool AttackPlayerObjects; }
public static class CreatureDefRules { public const int MaxDefinitions=64,MaxBlobBytes=65536;
public static readonly string[] CryptNames={"Spawner_Skeleton","Spawner_Skeleton_poison","Spawner_Skeleton_Meadows","Spawner_Draugr","Spawner_Draugr_Elite","Spawner_Draugr_Ranged"};
static bool Number(float value,float min,float max){return !float.IsNaN(value)&&value>=min&&value<=max;}
static bool Name(string value){return !string.IsNullOrEmpty(value)&&value.Length<=128&&System.Linq.Enumerable.All(value,c=>char.IsLetterOrDigit(c)||c=='_');}
static bool AiNumber(float? value){return value==null||Number(value.Value,0f,10000f);}
/// <summary>
/// The names set holds RuntimePrefabRules hashes of creature and attack names together. A clash
/// between any two of them, even across definitions, is refused, and settings keys must differ by
/// ordinal comparison.
/// </summary>
public static string Validate(CreatureDef[] definitions){ if(definitions==null||definitions.Length>MaxDefinitions)return "definition count"; var names=new HashSet<int>(); var keys=new HashSet<string>(StringComparer.Ordinal);
foreach(var d in definitions){ if(d==null||!RuntimePrefabRules.ValidName(d.Name)||!Name(d.BasePrefab)||d.BasePrefab.StartsWith("MW_",StringComparison.Ordinal)||!Name(d.SettingsKey)||!names.Add(RuntimePrefabRules.Hash(d.Name))||!keys.Add(d.SettingsKey))return "name collision or invalid name";
// A tint, when present, needs exactly four components, each in 0 to 1. Attacks, spawns and crypt
// spawners allow at most 16 entries each. Every attack name must start with MW_Atk, and the names
// gathered in attacks feed the item check below.
if(!Number(d.Scale,.1f,10)||!Number(d.HealthRatio,.01f,100)||!Number(d.DamageRatio,.01f,100)||!Number(d.CryptWeight,0,100))return "ratio or weight"; if(d.Tint!=null&&(d.Tint.Length!=4||Array.Exists(d.Tint,c=>!Number(c,0,1))))return "tint"; if(d.Ai==null||!AiNumber(d.Ai.ViewRange)||!AiNumber(d.Ai.HearRange)||!AiNumber(d.Ai.AlertRange)||!AiNumber(d.Ai.CircleDistance)||!AiNumber(d.Ai.CircleInterval))return "AI"; if(d.Attacks==null||d.Attacks.Length>16||d.Spawns==null||d.Spawns.Length>16||d.CryptSpawners==null||d.CryptSpawners.Length>16)return "entry count"; var attacks=new HashSet<string>(StringComparer.Ordinal); foreach(var a in d.Attacks){ if(a==null||!RuntimePrefabRules.ValidName(a.Name)||!a.Name.StartsWith("MW_Atk",StringComparison.Ordinal)||!names.Add(RuntimePrefabRules.Hash(a.Name))||!Name(a.BaseItem)||(a.VisualItem!=null&&!Name(a.VisualItem))||(a.Projectile!=null&&!Name(a.Projectile))||!Number(a.DamageRatio,.01f,100)||!Number(a.RangeRatio,.1f,10)||!Number(a.IntervalRatio,.1f,10)||!Number(a.StaggerRatio,.1f,10)||a.AttackAngle!=null&&!Number(a.AttackAngle.Value,1,360)||a.TargetDamage!=null&&!Number(a.TargetDamage.Value,1,1000))return "attack item"; attacks.Add(a.Name); }
// DefaultItems and RandomItems are checked alike. With DamageRatio exactly 1, either list may be
// null. Any other ratio needs both lists, and every item must be one of this definition's own
// attacks: ratio 1.5 with DefaultItems {"MW_AtkA"} passes only if MW_AtkA is in Attacks.
foreach(var list in new[]{d.DefaultItems,d.RandomItems}) if(list==null){if(d.DamageRatio!=1f)return "damage scaling requires explicit owned attacks";} else if(list.Length>16||Array.Exists(list,i=>!Name(i)||(d.DamageRatio!=1f&&!attacks.Contains(i))))return "items";
if(d.Drops!=null){ if(d.Drops.Length>16)return "drops"; foreach(var drop in d.Drops)if(drop==null||!Name(drop.Item)||drop.Item.StartsWith("MW_Atk",StringComparison.Ordinal)||drop.Min<1||drop.Max<drop.Min||drop.Max>999||!Number(drop.Chance,0,1))return "drop"; }
// Each max altitude and max ocean depth is checked against its own minimum, so an inverted pair
// fails; GroupMax must lie between GroupMin and 10.
foreach(var spawn in d.Spawns) if(spawn==null||!KnownBiome(spawn.Biome)||Array.IndexOf(new[]{"Everything","Median","Edge"},spawn.BiomeArea)<0||!Number(spawn.SpawnDistance,0,10000)||!Number(spawn.Chance,0,100)||!Number(spawn.Interval,1,86400)||spawn.MaxSpawned<1||spawn.MaxSpawned>100||spawn.GroupMin<1||spawn.GroupMax<spawn.GroupMin||spawn.GroupMax>10||!Number(spawn.MinAltitude,-1000,10000)||!Number(spawn.MaxAltitude,spawn.MinAltitude,10000)||!Number(spawn.MinOceanDepth,0,1000)||!Number(spawn.MaxOceanDepth,spawn.MinOceanDepth,1000))return "spawn";
foreach(var s in d.CryptSpawners) if(Array.IndexOf(CryptNames,s)<0)return "crypt spawner"; }
return null; }
static bool KnownBiome(string value){return Array.IndexOf(new[]{"Meadows","BlackForest","Swamp","Mountain","Plains","Mistlands","Ocean","AshLands","DeepNorth"},value)>=0;}
/// <summary>
/// Vanilla takes the first share of the roll, then each weight in order. With weights {2,3} and
/// vanilla 5 the total is 10. A roll of .3 gives target -2, so -1 (vanilla). A roll of .6 gives 1,
/// which drops below zero after subtracting 2, so index 0. A roll of .8 gives 3, so index 1. A roll
/// of exactly 1, or an all-zero total, ends at 0 and returns -1.
/// </summary>
public static int PickCrypt(float[] weights,float vanilla,float roll){ float total=vanilla; foreach(var w in weights)total+=w; float target=roll*total-vanilla; if(target<0)return -1; for(int i=0;i<weights.Length;i++){target-=weights[i];if(target<0)return i;} return -1;}
/// <summary>
/// Outputs the 64-character lowercase hash, a newline, then the payload; a null payload or one over
/// 65536 UTF-8 bytes throws ArgumentException.
/// </summary>
public static string Pack(string payload){ if(payload==null||Encoding.UTF8.GetByteCount(payload)>MaxBlobBytes)throw new ArgumentException("definition blob exceeds 64 KiB"); return Hash(payload)+"\n"+payload;}
/// <summary>
/// Reverses Pack: the first 64 characters must equal the hash of all text after the newline at
/// index 64. An empty payload gives the shortest valid blob of 65 characters, and payload stays
/// null on any failure.
/// </summary>
public static bool TryUnpack(string blob,out string payload){ payload=null; if(blob==null||blob.Length<65||blob.Length>MaxDefinitions+1+MaxBlobBytes||blob[MaxDefinitions]!='\n')return false; var text=blob.Substring(MaxDefinitions+1); if(Encoding.UTF8.GetByteCount(text)>MaxBlobBytes||!string.Equals(blob.Substring(0,MaxDefinitions),Hash(text),StringComparison.Ordinal))return false; payload=text; return true;}
static string Hash(string text){ using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant();}
/// <summary>
/// Writes each value as |length:text, with -1 as the length for null, so "ab" becomes |2:ab and
/// neighbouring values cannot run together. Floats use round-trip R format in the invariant
/// culture, so the hash does not change with locale. Arrays are preceded by their count, and
/// reordering fields or entries, or changing the seed string, changes the hash.
/// </summary>
public static string Fingerprint(CreatureDef[] definitions){ var builder=new StringBuilder("creature-builder-v4-preserved-creatures"); Action<object> add=v=>{var text=v as IFormattable==null?(v==null?null:v.ToString()):((IFormattable)v).ToString(v is float?"R":null,System.Globalization.CultureInfo.InvariantCulture); builder.Append('|').Append(text==null?-1:text.Length).Append(':').Append(text);}; foreach(var d in definitions){add(d.Name);add(d.BasePrefab);add(d.SettingsKey);add(d.Enabled);add(d.ClearShields);add(d.InteriorOnly);add(d.OncePerDungeon);add(d.RemapAttackSets);add(d.ColdOnly);add(d.TendrilerVisuals);add(d.CofferVisuals);add(d.Scale);add(d.HealthRatio);add(d.DamageRatio);add(d.CryptWeight);add(d.Tint==null?null:(int?)d.Tint.Length);if(d.Tint!=null)foreach(var c in d.Tint)add(c);foreach(var list in new[]{d.DefaultItems,d.RandomItems,d.CryptSpawners}){add(list==null?null:(int?)list.Length);if(list!=null)foreach(var item in list)add(item);}add(d.Ai.ViewRange);add(d.Ai.HearRange);add(d.Ai.AlertRange);add(d.Ai.CircleDistance);add(d.Ai.CircleInterval);add(d.Ai.AttackPlayerObjects);add(d.Spawns.Length);foreach(var s in d.Spawns){add(s.BiomeArea);add(s.SpawnDistance);add(s.Biome);add(s.Chance);add(s.Interval);add(s.MinAltitude);add(s.MaxAltitude);add(s.MaxSpawned);add(s.GroupMin);add(s.GroupMax);add(s.Day);add(s.Night);add(s.InForest);add(s.OutsideForest);add(s.MinOceanDepth);add(s.MaxOceanDepth);}add(d.Drops==null?null:(int?)d.Drops.Length);if(d.Drops!=null)foreach(var drop in d.Drops){add(drop.Item);add(drop.Min);add(drop.Max);add(drop.Chance);add(drop.PerStar);}add(d.Attacks.Length);foreach(var a in d.Attacks){add(a.Name);add(a.BaseItem);add(a.VisualItem);add(a.Projectile);add(a.DamageRatio);add(a.RangeRatio);add(a.IntervalRatio);add(a.StaggerRatio);add(a.AttackAngle);add(a.BowAttach);add(a.AreaAttack);add(a.TargetDamage);}} return Hash(builder.ToString());}
/// <summary>
/// Builds one sample per base prefab and reads biomes by the same index, so both arrays must keep
/// the same length. Only Troll is scaled up, and only Ghost has Day false.
/// </summary>
public static CreatureDef[] Examples(){ string[] prefabs={"Boar","Greydwarf","Skeleton","Draugr","Wolf","Fenring","Goblin","Lox","Seeker","Troll","Ghost"}; string[] biomes={"Meadows","BlackForest","BlackForest","Swamp","Mountain","Mountain","Plains","Plains","Mistlands","BlackForest","Swamp"}; var result=new CreatureDef[prefabs.Length]; for(int i=0;i<result.Length;i++)result[i]=new CreatureDef{Name="MW_Example"+prefabs[i],BasePrefab=prefabs[i],SettingsKey="example_"+prefabs[i].ToLowerInvariant(),Scale=prefabs[i]=="Troll"?1.25f:1f,Tint=new[]{.65f,.85f,1f,1f},Spawns=new[]{new CreatureSpawnDef{Biome=biomes[i],Day=prefabs[i]!="Ghost"}}}; return result;}
}
/// <summary>
/// Tries the registered lookup first and, only when it returns null, takes the first non-null
/// embedded entry whose name matches ordinally; returns null if neither finds one.
/// </summary>
public static class CreatureDonorLookupRules { public static T Resolve<T>(string name,Func<string,T> registered,IEnumerable<T> embedded,Func<T,string> itemName)where T:class{var exact=registered(name);if(exact!=null)return exact;foreach(var candidate in embedded)if(candidate!=null&&string.Equals(itemName(candidate),name,StringComparison.Ordinal))return candidate;return null;}}
}
