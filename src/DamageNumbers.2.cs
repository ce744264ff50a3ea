/*
 * Shows floating damage and heal numbers on a HUD canvas for hits that involve the local player,
 * driven by Harmony patches on Character and DamageText. The Damage prefix stores elemental and
 * crit details in a pending hit, and the ApplyDamage postfix merges it with the final hit and
 * calls Spawn. The AddInworldText prefix either swallows the built-in text or re-spawns it in this
 * style, using the dedupe and local-hit buffers so one hit is not shown twice. Spawn takes items
 * from a pool into the Active list, and the Watcher's LateUpdate raises, fades, places and returns
 * them. EliteAuthorityRules keeps the first elite roll seen for each id and hands out copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using TMPro;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Creatures
{
    public static class DamageNumbers
    {
        /// <summary>
        /// Null before Init and after TearDown; Enabled treats null as on.
        /// </summary>
        private static Setting<bool> _show;
        private static Harmony _harmony;
        private static GameObject _poolRoot;
        private static Transform _canvasRoot;
        /// <summary>
        /// Only ever increments, so each spawn passes a new index to ComputeOffset and numbers
        /// spawned close together get different screen offsets.
        /// </summary>
        private static int _spawnIndex;
        /// <summary>
        /// True only while Character.ApplyDamage runs, so the text prefix can drop built-in text
        /// raised inside it, because the ApplyDamage postfix spawns its own number.
        /// </summary>
        private static bool _inApplyDamage;

        /// <summary>
        /// Items built when the canvas is first created; Spawn creates more on demand if the pool
        /// runs dry.
        /// </summary>
        private const int PreloadCount = 24;

        public static bool Enabled => _show == null || _show.Value;

        /// <summary>
        /// Registers the toggle (default on), patches the nested Patches class, and creates a host
        /// that survives scene loads to run the Watcher. TearDown is registered with the Ledger so
        /// everything made here can be undone.
        /// </summary>
        public static void Init(SettingsPage page)
        {
            _show = page.Toggle("damage_numbers", "Damage numbers", true);
            _harmony = new Harmony("miteren.cyribex.creatures.damagenumbers");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "creatures damage numbers");

            var host = new GameObject("CyriBex.DamageNumbersHost");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<Watcher>();
            LedgerTrack.Object(host, "creatures damage numbers host");
            Ledger.Add("creatures damage numbers state", TearDown);
        }

        /// <summary>
        /// Destroys active items first, then pooled ones, then the canvas object that parents them,
        /// and resets all shared state including the pending hit.
        /// </summary>
        private static void TearDown()
        {
            for (var i = 0; i < Active.Count; i++)
            {
                var it = Active[i];
                if (it?.Root != null) UnityEngine.Object.Destroy(it.Root);
            }
            Active.Clear();

            while (Pool.Count > 0)
            {
                var it = Pool.Pop();
                if (it?.Root != null) UnityEngine.Object.Destroy(it.Root);
            }

            if (_poolRoot != null) UnityEngine.Object.Destroy(_poolRoot);
            _poolRoot = null;
            _canvasRoot = null;
            _show = null;
            _harmony = null;
            _dedupe.Clear();
            _localHits.Clear();
            _inApplyDamage = false;
            Patches.Reset();
        }

        /// <summary>
        /// Runs every frame; it also builds the canvas lazily, since the HUD may not exist yet when
        /// Init runs.
        /// </summary>
        private sealed class Watcher : MonoBehaviour
        {
            private void LateUpdate()
            {
                if (Enabled && _canvasRoot == null)
                {
                    EnsureCanvas();
                }

                if (Active.Count == 0) return;

                var cam = Utils.GetMainCamera();
                // With no camera, the loop is skipped and item timers do not advance, so numbers
                // freeze rather than expire.
                if (cam == null) return;

                var dt = Time.deltaTime;
                // Iterates backwards so RemoveAt does not skip the next item.
                for (var i = Active.Count - 1; i >= 0; i--)
                {
                    var it = Active[i];
                    it.Timer += dt;
                    // Expired items are hidden and pushed back to the pool for reuse by Spawn.
                    if (it.Timer >= it.Duration)
                    {
                        it.Root.SetActive(false);
                        Pool.Push(it);
                        Active.RemoveAt(i);
                        continue;
                    }

                    // World position rises 1.2 units per second, so a 1 s number climbs 1.2 units.
                    it.WorldPos.y += dt * 1.2f; // rise upward

                    var screen = Utils.WorldToScreenPointScaled(cam, it.WorldPos);
                    // Items behind the camera (z < 0) or outside the screen are hidden but keep
                    // ageing, and show again if they come back into view.
                    if (screen.z < 0 || screen.x < 0 || screen.x > Screen.width || screen.y < 0 || screen.y > Screen.height)
                    {
                        if (it.Root.activeSelf) it.Root.SetActive(false);
                        continue;
                    }

                    // The pixel offset is added after the visibility test, so a number near the
                    // edge can still be pushed partly off screen.
                    screen.x += it.Offset.X;
                    screen.y += it.Offset.Y;

                    // The screen centre stands in for the player; ClampPosition gets a 40 px
                    // distance, any nameplate rect found within 220 px, and a 15 px margin.
                    var playerPos = new DamageNumberRules.ScreenPoint(Screen.width * 0.5f, Screen.height * 0.5f);
                    var avoid = Nameplates.GetNearbyPlateScreenRect(screen, 220f);
                    var clamped = DamageNumberRules.ClampPosition(
                        new DamageNumberRules.ScreenPoint(screen.x, screen.y),
                        playerPos,
                        40f,
                        avoid,
                        15f);
                    screen.x = clamped.X;
                    screen.y = clamped.Y;

                    if (!it.Root.activeSelf) it.Root.SetActive(true);

                    it.RectTransform.position = screen;

                    // Alpha is 1 - t², so fading starts slowly and speeds up: t = 0.5 gives 0.75,
                    // and t = 0.9 gives 0.19.
                    var t = it.Timer / it.Duration;
                    var alpha = Mathf.Clamp01(1f - t * t);
                    var c = it.BaseColor;
                    c.a = alpha;
                    it.TextField.color = c;
                    if (it.GlyphObject.activeSelf)
                    {
                        var gc = it.GlyphImage.color;
                        gc.a = alpha;
                        it.GlyphImage.color = gc;
                    }
                }
            }
        }

        /// <summary>
        /// Pool holds hidden, reusable items; Active holds those on screen, and an item is in only
        /// one of them at a time.
        /// </summary>
        private static readonly Stack<NumberItem> Pool = new Stack<NumberItem>();
        private static readonly List<NumberItem> Active = new List<NumberItem>();
        /// <summary>
        /// Spawn records every shown number here, so the heal postfix and the in-world text prefix
        /// can skip an amount already on screen.
        /// </summary>
        private static readonly DamageNumberRules.DedupeBuffer _dedupe = new DamageNumberRules.DedupeBuffer(32);
        /// <summary>
        /// Positions of recent hits by the local player, which decide whether another client's
        /// in-world text may be shown.
        /// </summary>
        private static readonly DamageNumberRules.LocalHitBuffer _localHits = new DamageNumberRules.LocalHitBuffer(32);

        private sealed class NumberItem
        {
            public GameObject Root;
            public RectTransform RectTransform;
            public GameObject GlyphObject;
            public Image GlyphImage;
            public RectTransform GlyphRect;
            public TextMeshProUGUI TextField;
            public Vector3 WorldPos;
            public float Timer;
            public float Duration;
            public Color BaseColor;
            public DamageKind Kind;
            public DamageNumberRules.ScreenPoint Offset;
        }

        /// <summary>
        /// Snapshot taken by the Damage prefix before resistances apply, read by the ApplyDamage
        /// postfix for the same victim.
        /// </summary>
        private struct PendingHit
        {
            public Character Victim;
            public float Time;
            public float Fire, Frost, Lightning, Poison, Spirit;
            public bool IsCrit;
            public bool InvolvesLocalPlayer;
        }

        private static class Patches
        {
            /// <summary>
            /// A single slot: each Damage call on any character overwrites or clears it.
            /// </summary>
            private static PendingHit _pending;

            public static void Reset()
            {
                _pending = default;
            }

            [HarmonyPatch(typeof(Character), "Damage")]
            [HarmonyPrefix]
            private static void CharacterDamagePrefix(Character __instance, HitData hit)
            {
                if (!Enabled || __instance == null || hit == null) return;

                var player = Player.m_localPlayer;
                var attacker = hit.GetAttacker();
                var isLocalPlayerAttacking = player != null && attacker == player;
                var isLocalPlayerDefending = player != null && __instance == player;
                var involvesLocalPlayer = isLocalPlayerAttacking || isLocalPlayerDefending;
                // The hit point falls back to the victim's position when the hit carries a zero
                // point.
                if (isLocalPlayerAttacking && __instance != null)
                {
                    var hitPoint = hit.m_point != Vector3.zero ? hit.m_point : __instance.transform.position;
                    _localHits.Record(hitPoint.x, hitPoint.y, hitPoint.z, Time.time);
                }

                // Cleared so an older pending hit cannot be paired with a later ApplyDamage.
                if (!involvesLocalPlayer)
                {
                    _pending = default;
                    return;
                }

                // Crit when a non-player victim is staggering, or when an unalerted AI is hit with
                // a backstab bonus above 1.
                var isCrit = (__instance.IsStaggering() && !__instance.IsPlayer()) ||
                             (__instance.m_baseAI != null && !__instance.m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f);

                _pending = new PendingHit
                {
                    Victim = __instance,
                    Time = Time.time,
                    Fire = hit.m_damage.m_fire,
                    Frost = hit.m_damage.m_frost,
                    Lightning = hit.m_damage.m_lightning,
                    Poison = hit.m_damage.m_poison,
                    Spirit = hit.m_damage.m_spirit,
                    IsCrit = isCrit,
                    InvolvesLocalPlayer = true
                };
            }

            [HarmonyPatch(typeof(Character), "ApplyDamage")]
            [HarmonyPrefix]
            private static void CharacterApplyDamagePrefix()
            {
                // Set before ApplyDamage so any in-world text it raises is suppressed by the text
                // prefix.
                _inApplyDamage = true;
            }

            [HarmonyPatch(typeof(Character), "ApplyDamage")]
            [HarmonyPostfix]
            private static void CharacterApplyDamagePostfix(Character __instance, HitData hit)
            {
                // Cleared before any early return, so the flag never stays set.
                _inApplyDamage = false;
                if (!Enabled || __instance == null || hit == null) return;

                var player = Player.m_localPlayer;
                var attacker = hit.GetAttacker();

                // The pending hit counts only for the same victim and within 1.5 s of the Damage
                // call.
                var pendingValid = _pending.InvolvesLocalPlayer &&
                                   _pending.Victim == __instance &&
                                   (Time.time - _pending.Time <= 1.5f);

                var involvesLocal = pendingValid || (player != null && (attacker == player || __instance == player));
                if (!involvesLocal) return;

                var total = hit.GetTotalDamage();
                // Totals of 0.1 or less are never shown.
                if (total <= 0.1f) return;

                var elite = !__instance.IsPlayer() && Elites.Read(__instance.m_nview?.GetZDO()).Level > 0;
                // An invalid pending hit is zeroed, so the Max calls below use only this hit's
                // values and IsCrit starts false.
                if (!pendingValid) _pending = default;

                // Taking the larger of pre- and post-resistance amounts lets a hit whose element
                // was resisted down to zero still be classified by that element.
                var fire = Mathf.Max(hit.m_damage.m_fire, _pending.Fire);
                var frost = Mathf.Max(hit.m_damage.m_frost, _pending.Frost);
                var lightning = Mathf.Max(hit.m_damage.m_lightning, _pending.Lightning);
                var poison = Mathf.Max(hit.m_damage.m_poison, _pending.Poison);
                var spirit = Mathf.Max(hit.m_damage.m_spirit, _pending.Spirit);

                var isCrit = _pending.IsCrit || (__instance.IsStaggering() && !__instance.IsPlayer());

                var kind = DamageNumberRules.ClassifyHit(fire, frost, lightning, poison, spirit, isCrit);
                // The last argument marks damage taken by the local player, which changes tone and
                // formatting.
                Spawn(hit.m_point != Vector3.zero ? hit.m_point : __instance.transform.position, kind, total, elite, __instance == player);
                _pending = default;
            }

            [HarmonyPatch(typeof(Character), "Heal")]
            [HarmonyPostfix]
            private static void CharacterHealPostfix(Character __instance, float hp, bool showText)
            {
                // Only heals above 0.1 on the local player are shown, placed at the top point.
                if (!Enabled || __instance == null || hp <= 0.1f) return;
                if (__instance == Player.m_localPlayer)
                {
                    var pos = __instance.GetTopPoint();
                    // Skips the heal if a matching number was already spawned, such as one from
                    // the in-world text path.
                    if (_dedupe.TryMatchAndConsume(
                        pos.x,
                        pos.y,
                        pos.z,
                        hp,
                        Time.time,
                        ownPresentationPositionEpsilon: 1.5f,
                        ownPresentationAmountEpsilon: 2f,
                        announcedPositionEpsilon: 0.5f))
                    {
                        return;
                    }
                    Spawn(pos, DamageKind.Heal, hp, false);
                }
            }

            /// <summary>
            /// Returning false skips the game's own in-world text; returning true lets it show.
            /// </summary>
            [HarmonyPatch(typeof(DamageText), "AddInworldText")]
            [HarmonyPrefix]
            private static bool DamageTextAddInworldTextPrefix(
                DamageText.TextType type,
                Vector3 pos,
                float distance,
                string text,
                bool mySelf,
                bool __runOriginal = true)
            {
                // Another prefix already skipped the original, so this one stays out of the way
                // too.
                if (!__runOriginal)
                {
                    return false;
                }

                if (!Enabled) return true;
                // These four types count as local; any other type is passed to the game unless
                // mySelf is set.
                var involvesLocal = type == DamageText.TextType.Normal ||
                                    type == DamageText.TextType.Resistant ||
                                    type == DamageText.TextType.Weak ||
                                    type == DamageText.TextType.Heal;
                if (!mySelf && !involvesLocal) return true;
                if (_inApplyDamage) return false;

                // Text that does not parse as a number, or is 0.1 or less, is hidden without a
                // replacement.
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount) || amount <= 0.1f)
                {
                    return false;
                }

                var now = Time.time;
                // Hidden when the same amount near the same place was already spawned.
                if (_dedupe.TryMatchAndConsume(
                    pos.x,
                    pos.y,
                    pos.z,
                    amount,
                    now,
                    ownPresentationPositionEpsilon: 1.5f,
                    ownPresentationAmountEpsilon: 2f,
                    announcedPositionEpsilon: 0.5f)) return false;

                // For text not about the player, heals are dropped and damage shows only if it
                // matches a recorded local hit within 1.5 units and 2 s.
                if (!mySelf)
                {
                    if (type == DamageText.TextType.Heal) return false;
                    if (!_localHits.TryMatchAndConsume(pos.x, pos.y, pos.z, now, 1.5f, 2f)) return false;
                }

                var kind = type == DamageText.TextType.Heal ? DamageKind.Heal : DamageKind.Normal;
                var elite = kind != DamageKind.Heal && IsNearElite(pos);
                // Damage marked mySelf is shown as taken; heals never are.
                Spawn(pos, kind, amount, elite, mySelf && kind != DamageKind.Heal);
                return false;
            }
        }

        private static Color ToneColor(DamageTone tone)
        {
            switch (tone)
            {
                case DamageTone.Crit: return Theme.Accent;
                case DamageTone.Good: return Theme.Good;
                case DamageTone.Taken: return Theme.Bad;
                default: return Theme.Heading;
            }
        }

        /// <summary>
        /// Does nothing until both the HUD and Root.Canvas exist, then builds a child stretched
        /// over the whole canvas and fills the pool.
        /// </summary>
        private static void EnsureCanvas()
        {
            if (_canvasRoot != null && _canvasRoot.gameObject != null) return;
            if (Hud.instance == null || Root.Canvas == null) return;

            var go = new GameObject("CyriBex.DamageNumbersCanvas", typeof(RectTransform));
            go.transform.SetParent(Root.Canvas.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;

            _canvasRoot = go.transform;
            // The canvas object is also the pool root, so destroying it in TearDown removes every
            // item parented under it.
            _poolRoot = go;

            for (var i = 0; i < PreloadCount; i++)
            {
                Pool.Push(CreateItem());
            }

            // Renders the digits and signs once on a pooled item, then clears and hides it again.
            var warm = Pool.Peek();
            warm.Root.SetActive(true);
            warm.TextField.text = "0123456789+!";
            warm.TextField.ForceMeshUpdate();
            warm.TextField.text = string.Empty;
            warm.Root.SetActive(false);
        }

        /// <summary>
        /// Each item is a 240x60 box with a horizontal layout that puts the glyph image beside the
        /// text; it starts hidden, with a 1 s duration.
        /// </summary>
        private static NumberItem CreateItem()
        {
            var go = new GameObject("DmgNum", typeof(RectTransform));
            go.transform.SetParent(_canvasRoot, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(240, 60);

            var layout = go.AddComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = false;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            layout.spacing = 6f;

            var glyphGo = new GameObject("Glyph", typeof(RectTransform));
            glyphGo.transform.SetParent(go.transform, false);
            var img = glyphGo.AddComponent<Image>();
            img.raycastTarget = false;
            var glyphRt = (RectTransform)glyphGo.transform;
            glyphRt.sizeDelta = new Vector2(28, 28);

            var textGo = new GameObject("Text", typeof(RectTransform));
            textGo.SetActive(false);
            textGo.transform.SetParent(go.transform, false);
            var tmp = textGo.AddComponent<TextMeshProUGUI>();
            Theme.StyleText(tmp, TextRole.Body);
            HudText.Style(tmp);
            textGo.SetActive(true);
            tmp.alignment = TextAlignmentOptions.Center;
            HudText.Shadow(tmp);
            tmp.enableWordWrapping = false;

            go.SetActive(false);

            return new NumberItem
            {
                Root = go,
                RectTransform = rt,
                GlyphObject = glyphGo,
                GlyphImage = img,
                GlyphRect = glyphRt,
                TextField = tmp,
                Duration = 1.0f
            };
        }

        /// <summary>
        /// Finds the nearest living non-player within the radius (4 units gives a squared limit of
        /// 16) and reports whether that one has an elite level above 0.
        /// </summary>
        private static bool IsNearElite(Vector3 pos, float radius = 4f)
        {
            var list = Character.GetAllCharacters();
            if (list == null) return false;
            var sq = radius * radius;
            var count = list.Count;
            Character best = null;
            var bestDist = float.MaxValue;
            for (var i = 0; i < count; i++)
            {
                var c = list[i];
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                var d = (c.transform.position - pos).sqrMagnitude;
                // Strict comparison keeps the first of several characters at equal distance.
                if (d > sq || d >= bestDist) continue;
                best = c;
                bestDist = d;
            }

            return best != null && Elites.Read(best.m_nview?.GetZDO()).Level > 0;
        }

        /// <summary>
        /// Records the number for dedupe and consumes any matching local hit, so later text for the
        /// same hit is suppressed, then reuses or creates an item.
        /// </summary>
        public static void Spawn(Vector3 worldPos, DamageKind kind, float amount, bool isElite, bool taken = false)
        {
            if (!Enabled) return;
            EnsureCanvas();
            if (_canvasRoot == null) return;

            var now = Time.time;
            _dedupe.Record(worldPos.x, worldPos.y, worldPos.z, amount, now);
            _localHits.TryMatchAndConsume(worldPos.x, worldPos.y, worldPos.z, now, 1.5f, 2f);

            var item = Pool.Count > 0 ? Pool.Pop() : CreateItem();

            // A random jitter of up to 0.25 units spreads numbers spawned at the same point.
            item.WorldPos = worldPos + UnityEngine.Random.insideUnitSphere * 0.25f;
            item.Timer = 0;
            item.Duration = 1.0f;
            item.BaseColor = ToneColor(DamageNumberRules.GetTone(kind, taken));
            item.Kind = kind;

            _spawnIndex++;
            item.Offset = DamageNumberRules.ComputeOffset(_spawnIndex, 80f, 35f);

            var glyphName = DamageNumberRules.GetGlyph(kind);
            // The glyph is shown only for kinds with a glyph name, resized to 18x18 from the 28x28
            // set in CreateItem.
            if (!string.IsNullOrEmpty(glyphName))
            {
                item.GlyphImage.sprite = CyriBex.UI.Glyphs.Get(glyphName);
                item.GlyphImage.color = item.BaseColor;
                item.GlyphRect.sizeDelta = new Vector2(18, 18);
                item.GlyphObject.SetActive(true);
            }
            else
            {
                item.GlyphObject.SetActive(false);
            }

            item.TextField.fontSize = DamageNumberRules.GetFontSize(kind);
            item.TextField.color = item.BaseColor;
            var amountText = DamageNumberRules.FormatNumber(amount, kind, isElite, taken);
            // When the formatted text starts with a star, the star alone is recoloured with the
            // accent colour.
            if (isElite && amountText.StartsWith("★"))
                amountText = $"<color={Theme.AccentHex}>★</color>{amountText.Substring("★".Length)}";
            item.TextField.text = amountText;

            item.Root.SetActive(true);
            Active.Add(item);
        }

        /// <summary>
        /// Spawns ten sample numbers around a point, one per kind plus an elite and a taken hit.
        /// </summary>
        public static void ShowTestSet(Vector3 center)
        {
            Spawn(center + new Vector3(-1.2f, 0.5f, 0), DamageKind.Normal, 14f, false);
            Spawn(center + new Vector3(-0.6f, 1.2f, 0), DamageKind.Crit, 47f, false);
            Spawn(center + new Vector3(0f, 0.4f, 0), DamageKind.Fire, 22f, false);
            Spawn(center + new Vector3(0.6f, 0.8f, 0), DamageKind.Frost, 19f, false);
            Spawn(center + new Vector3(1.2f, 0.3f, 0), DamageKind.Lightning, 26f, false);
            Spawn(center + new Vector3(-0.9f, -0.4f, 0), DamageKind.Poison, 4f, false);
            Spawn(center + new Vector3(-0.3f, -0.6f, 0), DamageKind.Spirit, 15f, false);
            Spawn(center + new Vector3(0.4f, -0.3f, 0), DamageKind.Normal, 31f, true);
            Spawn(center + new Vector3(1.0f, -0.5f, 0), DamageKind.Heal, 14f, false);
            Spawn(center + new Vector3(0f, -1.0f, 0), DamageKind.Normal, 12f, false, taken: true);
        }

        public static int ActiveCount => Active.Count;

        public static string Status()
            => $"on={Enabled} active={Active.Count} pooled={Pool.Count}";
    }

    /// <summary>
    /// Keeps, for each id, the first elite seen together with its prefab and a stamp, and returns
    /// copies so callers cannot change the stored arrays.
    /// </summary>
    public sealed class EliteAuthorityRules<T>
    {
        /// <summary>
        /// Compact summary of an elite: clamped level, encoded mutations and whether the lucky
        /// mutation is present.
        /// </summary>
        public readonly struct Stamp
        {
            public readonly int Level;
            private readonly string _mutations;
            public readonly bool HasLucky;
            public string Mutations => _mutations ?? string.Empty;

            public Stamp(EliteRules.Elite elite)
            {
                Level = EliteRules.ClampLevel(elite.Level);
                // Level 0 always gives empty mutations and no lucky flag.
                _mutations = Level > 0 ? MutationRules.Encode(elite.MutationIds) : string.Empty;
                HasLucky = Level > 0 && MutationRules.Has(elite.MutationIds, "M115");
            }

            /// <summary>
            /// Affix must be 0, and lucky must equal HasLucky &amp;&amp; luckyEnabled; with
            /// HasLucky true and luckyEnabled false, only lucky == false matches.
            /// </summary>
            public bool Matches(int level, string mutations, bool lucky, int affix, bool luckyEnabled)
            {
                return level == Level &&
                    mutations == Mutations &&
                    affix == 0 &&
                    lucky == (HasLucky && luckyEnabled);
            }
        }

        private sealed class Record
        {
            public int Prefab;
            public EliteRules.Elite Elite;
            public Stamp Stamp;
        }

        private readonly Dictionary<T, Record> _rolls = new Dictionary<T, Record>();

        /// <summary>
        /// The first observation for an id wins; later calls return a copy of that record, or a
        /// default elite when the prefab differs, and never replace it.
        /// </summary>
        public EliteRules.Elite Observe(
            T id,
            int prefab,
            EliteRules.Elite asserted,
            bool worldLoad,
            bool serverRoll,
            Func<EliteRules.Elite> roll)
        {
            if (_rolls.TryGetValue(id, out var existing))
            {
                var prior = existing.Prefab == prefab ? existing.Elite : default;
                return Copy(prior);
            }

            // On world load or a server roll the asserted elite is kept; otherwise roll is called
            // once, and its level is clamped before storing.
            var authoritative = worldLoad || serverRoll ? asserted : roll();
            authoritative.Level = EliteRules.ClampLevel(authoritative.Level);
            _rolls.Add(id, new Record
            {
                Prefab = prefab,
                Elite = Copy(authoritative),
                Stamp = new Stamp(authoritative)
            });
            return Copy(authoritative);
        }

        public bool TryRead(T id, int prefab, out EliteRules.Elite elite)
        {
            elite = default;
            // Returns false both for unknown ids and for a different prefab.
            if (!_rolls.TryGetValue(id, out var record) || record.Prefab != prefab) return false;
            elite = Copy(record.Elite);
            return true;
        }

        public bool TryReadStamp(T id, int prefab, out Stamp stamp)
        {
            stamp = default;
            if (!_rolls.TryGetValue(id, out var record) || record.Prefab != prefab) return false;
            stamp = record.Stamp;
            return true;
        }

        public void Remove(T id)
        {
            _rolls.Remove(id);
        }

        public void Clear()
        {
            _rolls.Clear();
        }

        /// <summary>
        /// Drops the id's record; the tamed flag does not change the outcome.
        /// </summary>
        public void Retire(T id, bool tamed)
        {
            _rolls.Remove(id);
        }

        /// <summary>
        /// Unlike TryRead, ignores the prefab.
        /// </summary>
        public bool TryReadLineage(T id, out EliteRules.Elite elite)
        {
            elite = default;
            if (!_rolls.TryGetValue(id, out var record)) return false;

            elite = Copy(record.Elite);
            return true;
        }

        /// <summary>
        /// Sender and server must be non-zero, and the sender must be the server or the owner:
        /// sender 5, server 1, owner 5 gives true.
        /// </summary>
        public static bool CanRequest(long sender, long server, long owner)
        {
            return sender != 0 && server != 0 && (sender == server || sender == owner);
        }

        /// <summary>
        /// Accepts only stamps sent by the server, applied by the owner on a machine that is not
        /// itself the server.
        /// </summary>
        public static bool CanApplyStamp(long sender, long server, bool owner, bool isServer)
        {
            return server != 0 && sender == server && owner && !isServer;
        }

        /// <summary>
        /// Clones the mutation array so the stored record and returned values never share it.
        /// </summary>
        private static EliteRules.Elite Copy(EliteRules.Elite elite)
        {
            return new EliteRules.Elite
            {
                Level = elite.Level,
                Mutations = (string[])elite.MutationIds.Clone()
            };
        }
    }
}
