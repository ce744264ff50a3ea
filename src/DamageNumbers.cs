/*
 * Shows short-lived, rising and fading numbers on a HUD canvas for damage and healing that involve
 * the local player, and hides or replaces the game's own floating text in those cases. Harmony
 * patches on Character.Damage, ApplyDamage and Heal and on DamageText.AddInworldText feed Spawn,
 * which takes a pooled item, styles it by kind, tone and elite status, and adds it to the active
 * list. A persistent Watcher moves every active item each LateUpdate, fades it over its duration
 * and returns it to the pool when it expires. Two shared buffers link the paths: Spawn records
 * each shown amount and position and consumes recorded local-player hit points, and the text patch
 * checks both before drawing anything. Init must run first to create the setting, patches and
 * host, and TearDown destroys the UI objects and clears the shared state.
 */
using CyriBex.Core;
using CyriBex.UI;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;

namespace CyriBex.Creatures {
    public static class DamageNumbers {

        /// <summary>
        /// Stays null before Init and after TearDown, and Enabled treats null as on.
        /// </summary>
        private static Setting<bool> _show;
        private static Harmony _harmony;

        /// <summary>
        /// Both fields refer to the canvas object built by EnsureCanvas, and every item is parented
        /// under it.
        /// </summary>
        private static GameObject _poolRoot;
        private static Transform _canvasRoot;
        /// <summary>
        /// Incremented once per spawn and used only by ComputeOffset, so an item's screen offset
        /// depends on spawn order.
        /// </summary>
        private static int _spawnIndex;

        /// <summary>
        /// One reusable on-screen number: a root whose horizontal layout holds an optional glyph
        /// image and a text field, plus the animation state the Watcher updates.
        /// </summary>
        private sealed class NumberItem {
            public GameObject Root;
            public RectTransform RectTransform;
            public GameObject GlyphObject;
            public Image GlyphImage;
            public RectTransform GlyphRect;
            public TextMeshProUGUI TextField;
            /// <summary>
            /// World anchor that Spawn jitters and the Watcher raises each frame before projecting
            /// it to the screen.
            /// </summary>
            public Vector3 WorldPos;
            /// <summary>
            /// Seconds since spawn; the item expires once this reaches Duration.
            /// </summary>
            public float Timer;
            public float Duration;
            /// <summary>
            /// Colour chosen at spawn; the Watcher reapplies it each frame with only the alpha
            /// changed.
            /// </summary>
            public Color BaseColor;
            public DamageKind Kind;
            /// <summary>
            /// Added after projection, so it stays fixed on screen while the world anchor rises.
            /// </summary>
            public DamageNumberRules.ScreenPoint Offset;
        }

        /// <summary>
        /// Spawn moves items from Pool to Active, and the Watcher moves expired ones back.
        /// </summary>
        private static readonly Stack<NumberItem> Pool = new Stack<NumberItem>();
        private static readonly List<NumberItem> Active = new List<NumberItem>();
        /// <summary>
        /// _dedupe holds the position and amount of every spawned number so the game's text for the
        /// same event can be recognised; _localHits holds points the local player has hit, so text
        /// about other victims is shown only when it matches one.
        /// </summary>
        private static readonly DamageNumberRules.DedupeBuffer _dedupe = new DamageNumberRules.DedupeBuffer(32);
        private static readonly DamageNumberRules.LocalHitBuffer _localHits = new DamageNumberRules.LocalHitBuffer(32);
        /// <summary>
        /// Items created up front the first time the canvas is built.
        /// </summary>
        private const int PreloadCount = 24;

        /// <summary>
        /// True until Init creates the toggle, then follows the toggle.
        /// </summary>
        public static bool Enabled {
            get { return _show == null || _show.Value; }
        }

        /// <summary>
        /// Must run once before any patch fires: it adds the toggle on the HUD page's World group,
        /// applies the nested Patches class, and creates the persistent host whose Watcher drives
        /// the animation.
        /// </summary>
        public static void Init(SettingsPage page) {
            page.ShowOn("hud");
            page.Group("World");
            _show = page.Toggle("damage_numbers", "Damage numbers", true);
            page.Group(null);
            page.ShowOn(null);

            _harmony = new Harmony("miteren.cyribex.creatures.damagenumbers");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "creatures damage numbers");

            var host = new GameObject("CyriBex.DamageNumbersHost");
            // DontDestroyOnLoad keeps the Watcher alive across scene loads, while the canvas is
            // rebuilt lazily when needed.
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<Watcher>();
            LedgerTrack.Object(host, "creatures damage numbers host");

            Ledger.Add("creatures damage numbers state", TearDown);
        }

        /// <summary>
        /// Destroys the GameObject of every active and pooled item, then the canvas, and clears
        /// both buffers, the ApplyDamage flag and the pending hit, so the next EnsureCanvas starts
        /// from an empty pool.
        /// </summary>
        private static void TearDown() {
            for (int i = 0; i < Active.Count; i++) {
                var item = Active[i];
                if (item != null && item.Root != null) UnityEngine.Object.Destroy(item.Root);
            }
            Active.Clear();

            while (Pool.Count > 0) {
                var item = Pool.Pop();
                if (item != null && item.Root != null) UnityEngine.Object.Destroy(item.Root);
            }

            if (_poolRoot != null) UnityEngine.Object.Destroy(_poolRoot);
            _poolRoot = null;
            _canvasRoot = null;
            // With _show null, Enabled reports true again until Init runs.
            _show = null;
            _harmony = null;
            _dedupe.Clear();
            _localHits.Clear();
            _inApplyDamage = false;
            Patches.Reset();
        }

        /// <summary>
        /// Returns without effect until the HUD and the root canvas exist; Spawn and the Watcher
        /// call it again on later frames.
        /// </summary>
        private static void EnsureCanvas() {
            // Unity's overloaded null check treats a destroyed canvas as missing, so it is
            // rebuilt.
            if (_canvasRoot != null && _canvasRoot.gameObject != null) return;
            if (Hud.instance == null || Root.Canvas == null) return;

            var go = new GameObject("CyriBex.DamageNumbersCanvas", typeof(RectTransform));
            go.transform.SetParent(Root.Canvas.transform, false);
            var rt = (RectTransform)go.transform;
            // Stretch anchors with zero offsets make the container fill the root canvas.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;

            _canvasRoot = go.transform;
            _poolRoot = go;

            for (int i = 0; i < PreloadCount; i++) {
                Pool.Push(CreateItem());
            }

            // One item is briefly activated and its text meshed with these characters, then
            // emptied and hidden again before any real number is shown.
            var item = Pool.Peek();
            item.Root.SetActive(true);
            item.TextField.text = "0123456789+!";
            item.TextField.ForceMeshUpdate();
            item.TextField.text = "";
            item.Root.SetActive(false);
        }

        /// <summary>
        /// Builds one inactive item under the current canvas: a 240 by 60 root whose horizontal
        /// layout centres a glyph and a text field side by side with 6 units of spacing.
        /// </summary>
        private static NumberItem CreateItem() {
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

            var glyphObject = new GameObject("Glyph", typeof(RectTransform));
            glyphObject.transform.SetParent(go.transform, false);
            var image = glyphObject.AddComponent<Image>();
            // Turning off raycast targeting keeps the glyph from catching pointer input.
            image.raycastTarget = false;
            var glyphRect = (RectTransform)glyphObject.transform;
            glyphRect.sizeDelta = new Vector2(28, 28);

            // Create text with inactive state to avoid first-font initialization lag spike
            var textGo = new GameObject("Text", typeof(RectTransform));
            textGo.SetActive(false);
            textGo.transform.SetParent(go.transform, false);
            var textField = textGo.AddComponent<TextMeshProUGUI>();
            Theme.StyleText(textField, TextRole.DisplaySmall);
            HudText.Style(textField, false, false);
            textGo.SetActive(true);
            textField.alignment = TextAlignmentOptions.Center;
            HudText.Shadow(textField);
            // Without wrapping, a number stays on one line even if it grows wider than the
            // 240-wide root.
            textField.enableWordWrapping = false;

            go.SetActive(false);

            // Spawn overwrites Duration each time the item is reused.
            return new NumberItem {
                Root = go,
                RectTransform = rt,
                GlyphObject = glyphObject,
                GlyphImage = image,
                GlyphRect = glyphRect,
                TextField = textField,
                Duration = DamageNumberRules.Duration,
            };
        }

        /// <summary>
        /// Maps a tone onto theme colours; any tone without its own case uses the heading colour.
        /// </summary>
        private static Color ToneColor(DamageTone tone) {
            switch (tone) {
                case DamageTone.Crit: return Theme.Accent;
                case DamageTone.Good: return Theme.Good;
                case DamageTone.Taken: return Theme.Bad;
                default: return Theme.Heading;
            }
        }

        /// <summary>
        /// Does nothing while disabled or while the canvas cannot be built yet. Recording into the
        /// dedupe buffer first lets the text patch recognise this event later, and a matching
        /// local-hit record is consumed. A pooled item is reused when one is free; otherwise a new
        /// one is created.
        /// </summary>
        public static void Spawn(Vector3 worldPos, DamageKind kind, float amount, bool isElite, bool taken = false) {
            if (!Enabled) return;
            EnsureCanvas();
            if (_canvasRoot == null) return;

            float now = Time.time;
            _dedupe.Record(worldPos.x, worldPos.y, worldPos.z, amount, now);
            _localHits.TryMatchAndConsume(worldPos.x, worldPos.y, worldPos.z, now, DamageNumberRules.DedupeWindowSeconds, DamageNumberRules.DedupeMaxDistance);

            NumberItem item;
            if (Pool.Count > 0) {
                item = Pool.Pop();
            } else {
                item = CreateItem();
            }

            // Jitter inside a 0.25-unit sphere keeps numbers spawned at the same point from
            // stacking exactly.
            item.WorldPos = worldPos + UnityEngine.Random.insideUnitSphere * 0.25f;

            item.Timer = 0f;
            item.Duration = DamageNumberRules.Duration;
            item.BaseColor = ToneColor(DamageNumberRules.GetTone(kind, taken));
            item.Kind = kind;

            _spawnIndex++;
            // The offset is derived from the spawn counter with arguments 80 and 35, and the
            // Watcher applies it in screen space.
            item.Offset = DamageNumberRules.ComputeOffset(_spawnIndex, 80f, 35f);

            // Glyph
            string glyphPath = DamageNumberRules.GetGlyph(kind);
            // Kinds with no glyph path hide the image, and the layout then centres the text on its
            // own.
            if (!string.IsNullOrEmpty(glyphPath)) {
                item.GlyphImage.sprite = Glyphs.GetDamage(glyphPath);
                item.GlyphImage.color = item.BaseColor;
                // Shrinks the glyph to 18 by 18, replacing the 28 by 28 size set at creation.
                item.GlyphRect.sizeDelta = new Vector2(DamageNumberRules.GlyphSize, DamageNumberRules.GlyphSize);
                item.GlyphObject.SetActive(true);
            } else {
                item.GlyphObject.SetActive(false);
            }

            // Number text
            item.TextField.fontSize = DamageNumberRules.GetFontSize(kind);
            item.TextField.color = item.BaseColor;
            string formattedText = DamageNumberRules.FormatNumber(amount, kind, isElite, taken);
            // Example: an elite hit formatted as "★31" becomes a colour tag around the star
            // followed by "31"; cutting by the star's string length keeps the rest intact.
            if (isElite && formattedText.StartsWith("★")) {
                // The star gets an accent color; keep the rest inheriting the base color.
                formattedText = "<color=" + Theme.AccentHex + ">★</color>" + formattedText.Substring("★".Length);
            }
            item.TextField.text = formattedText;

            item.Root.SetActive(true);
            Active.Add(item);
        }

        /// <summary>
        /// Finds the closest living non-player character within radius of pos, comparing squared
        /// distances (a 4-unit radius gives 16), and reports whether its elite level is above zero.
        /// Only that nearest one is checked, so an elite behind a closer normal creature reads as
        /// not elite.
        /// </summary>
        private static bool IsNearElite(Vector3 pos, float radius = 4f) {
            var chars = Character.GetAllCharacters();
            if (chars == null) return false;
            float radiusSqr = radius * radius;
            int n = chars.Count;
            Character nearest = null;
            float nearestSqr = float.MaxValue;
            for (int i = 0; i < n; i++) {
                Character other = chars[i];
                if (other == null) continue;
                if (other.IsPlayer() || other.IsDead()) continue;
                float sqr = (other.transform.position - pos).sqrMagnitude;
                if (sqr <= radiusSqr && sqr < nearestSqr) {
                    nearest = other;
                    nearestSqr = sqr;
                }
            }
            if (nearest != null) {
                return Elites.Read(nearest.m_nview?.GetZDO()).Level > 0;
            }
            return false;
        }

        /// <summary>
        /// Spawns ten numbers around center, each at its own fixed offset, covering every damage
        /// kind, one elite hit and one damage-taken hit.
        /// </summary>
        public static void ShowTestSet(Vector3 center) {
            Spawn(center + new Vector3(-1.2f, 0.5f, 0), DamageKind.Normal, 14f, false);
            Spawn(center + new Vector3(-0.6f, 1.2f, 0), DamageKind.Crit, 47f, false);
            Spawn(center + new Vector3(0.0f, 0.4f, 0), DamageKind.Fire, 22f, false);
            Spawn(center + new Vector3(0.6f, 0.8f, 0), DamageKind.Frost, 19f, false);
            Spawn(center + new Vector3(1.2f, 0.3f, 0), DamageKind.Lightning, 26f, false);
            Spawn(center + new Vector3(-0.9f, -0.4f, 0), DamageKind.Poison, 4f, false);
            Spawn(center + new Vector3(-0.3f, -0.6f, 0), DamageKind.Spirit, 15f, false);
            Spawn(center + new Vector3(0.4f, -0.3f, 0), DamageKind.Normal, 31f, true);
            Spawn(center + new Vector3(1.0f, -0.5f, 0), DamageKind.Heal, 14f, false);
            Spawn(center + new Vector3(0f, -1f, 0), DamageKind.Normal, 12f, false, true);
        }

        public static int ActiveCount {
            get { return Active.Count; }
        }

        /// <summary>
        /// One-line summary of the toggle and the active and pooled counts.
        /// </summary>
        public static string Status() {
            return "on=" + Enabled + " active=" + Active.Count + " pooled=" + Pool.Count;
        }

        /// <summary>
        /// Runs on the persistent host; LateUpdate places numbers after the frame's Update calls.
        /// </summary>
        private sealed class Watcher : MonoBehaviour {
            private void LateUpdate() {
                // Builds the canvas as soon as it becomes possible, so the preload and warm-up can
                // happen before the first spawn.
                if (Enabled && _canvasRoot == null) EnsureCanvas();
                if (Active.Count == 0) return;

                Camera cam = Utils.GetMainCamera();
                // With no camera, nothing advances, so timers pause until a camera exists.
                if (cam == null) return;

                float dt = Time.deltaTime;
                // Iterates backwards so that RemoveAt does not shift items that have not been
                // visited yet.
                for (int i = Active.Count - 1; i >= 0; i--) {
                    NumberItem item = Active[i];
                    item.Timer += dt;
                    if (item.Timer >= item.Duration) {
                        item.Root.SetActive(false);
                        Pool.Push(item);
                        Active.RemoveAt(i);
                        continue;
                    }

                    // Over the 1-second duration, this lifts the anchor by 1.2 units.
                    item.WorldPos.y += dt * DamageNumberRules.RiseSpeed; // Rise speed

                    Vector3 screenPos = Utils.WorldToScreenPointScaled(cam, item.WorldPos);
                    // Items behind the camera (negative z) or off screen are hidden but keep their
                    // timer running, so they can reappear if they come back into view before
                    // expiring.
                    if (screenPos.z < 0 || screenPos.x < 0 || screenPos.x > Screen.width || screenPos.y < 0 || screenPos.y > Screen.height) {
                        if (item.Root.activeSelf) {
                            item.Root.SetActive(false);
                        }
                        continue;
                    }

                    // The spawn offset is added before clamping, so the clamp works on the final
                    // on-screen spot.
                    screenPos.x += item.Offset.X;
                    screenPos.y += item.Offset.Y;

                    // Avoid Nameplates
                    var screenCenter = new DamageNumberRules.ScreenPoint(Screen.width * 0.5f, Screen.height * 0.5f);
                    DamageNumberRules.ScreenRect? obstacle = Nameplates.GetNearbyPlateScreenRect(screenPos, 220f);

                    var clampedPos = DamageNumberRules.ClampPosition(new DamageNumberRules.ScreenPoint(screenPos.x, screenPos.y), screenCenter, 40f, obstacle, 15f);
                    screenPos.x = clampedPos.X;
                    screenPos.y = clampedPos.Y;

                    // Shows items again that were hidden while off screen.
                    if (!item.Root.activeSelf) {
                        item.Root.SetActive(true);
                    }

                    item.RectTransform.position = screenPos;
                    
                    // Alpha falls as 1 minus t squared: 0.75 at t = 0.5 and about 0.19 at t = 0.9,
                    // so most of the fade happens near the end.
                    float t = item.Timer / item.Duration;
                    float alpha = Mathf.Clamp01(1.0f - t * t); // Fades out ease-in
                    
                    var textColor = item.BaseColor;
                    textColor.a = alpha;
                    item.TextField.color = textColor;

                    // The glyph's alpha follows the text only while the glyph is shown.
                    if (item.GlyphObject.activeSelf) {
                        var glyphColor = item.GlyphImage.color;
                        glyphColor.a = alpha;
                        item.GlyphImage.color = glyphColor;
                    }
                }
            }
        }

        /// <summary>
        /// True between ApplyDamage's prefix and postfix, so game text raised during ApplyDamage is
        /// hidden while the postfix spawns the number for that hit.
        /// </summary>
        private static bool _inApplyDamage = false;

        /// <summary>
        /// Harmony patches that route the game's damage, heal and text calls into Spawn. Damage's
        /// prefix stores a PendingHit that ApplyDamage's postfix reads, and the two join only for
        /// the same victim within 1.5 seconds.
        /// </summary>
        private static class Patches {
            /// <summary>
            /// Snapshot of the elemental parts and crit state of a hit on or by the local player,
            /// taken in Character.Damage before ApplyDamage runs.
            /// </summary>
            private struct PendingHit {
                public Character Victim;
                public float Time;
                public float Fire;
                public float Frost;
                public float Lightning;
                public float Poison;
                public float Spirit;
                public bool IsCrit;
                public bool InvolvesLocalPlayer;
            }
            /// <summary>
            /// Holds only one hit; a newer Damage call overwrites it, and the default value (null
            /// victim, zeros) means none is pending.
            /// </summary>
            private static PendingHit _pending;

            public static void Reset() {
                _pending = default;
            }

            [HarmonyPatch(typeof(Character), "Damage")]
            [HarmonyPrefix]
            private static void CharacterDamagePrefix(Character __instance, HitData hit) {
                if (!Enabled || __instance == null || hit == null) return;
                Player localPlayer = Player.m_localPlayer;
                Character attacker = hit.GetAttacker();

                // The local player counts as involved both as attacker and as victim.
                bool attackerIsLocal = localPlayer != null && attacker == localPlayer;
                bool involvesLocalPlayer = attackerIsLocal || (localPlayer != null && __instance == localPlayer);

                if (attackerIsLocal && __instance != null) {
                    // Uses the victim's position when the hit carries a zero point.
                    Vector3 hitPoint = hit.m_point != Vector3.zero ? hit.m_point : __instance.transform.position;
                    _localHits.Record(hitPoint.x, hitPoint.y, hitPoint.z, Time.time);
                }

                // Hits that do not involve the local player clear the snapshot, so a stale one
                // cannot pair with a later ApplyDamage on the same victim.
                if (!involvesLocalPlayer) {
                    _pending = default;
                    return;
                }

                // A crit is either a staggering non-player victim, or a victim whose AI is not
                // alerted and whose hit has a backstab bonus above 1.
                bool isCrit = (__instance.IsStaggering() && !__instance.IsPlayer()) ||
                    (__instance.m_baseAI != null && !__instance.m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f);

                _pending = new PendingHit {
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
            private static void CharacterApplyDamagePrefix() {
                _inApplyDamage = true;
            }

            [HarmonyPatch(typeof(Character), "ApplyDamage")]
            [HarmonyPostfix]
            private static void CharacterApplyDamagePostfix(Character __instance, HitData hit) {
                // The flag is cleared before any early return, so later game text is never left
                // blocked.
                _inApplyDamage = false;
                if (!Enabled || __instance == null || hit == null) return;

                Player localPlayer = Player.m_localPlayer;
                Character attacker = hit.GetAttacker();
                bool isLocalAttacker = localPlayer != null && attacker == localPlayer;

                // The snapshot counts only for the same victim and only if it was taken within the
                // last 1.5 seconds.
                bool pendingMatch = _pending.InvolvesLocalPlayer &&
                                   _pending.Victim == __instance &&
                                   (Time.time - _pending.Time <= 1.5f);

                // Without a matching snapshot, a direct check on the attacker and the victim can
                // still let the hit through.
                bool involvesLocalPlayer = pendingMatch || (localPlayer != null && (isLocalAttacker || __instance == localPlayer));
                if (!involvesLocalPlayer) return;

                float total = hit.GetTotalDamage();
                // Totals of 0.1 or less show nothing.
                if (total <= 0.1f) return;

                bool isElite = !__instance.IsPlayer() && Elites.Read(__instance.m_nview?.GetZDO()).Level > 0;
                if (!pendingMatch) _pending = default;

                // Each element takes the larger of its value here and its value from the snapshot;
                // with no matching snapshot, the defaults are zero and the current values are used.
                float fire = Mathf.Max(hit.m_damage.m_fire, _pending.Fire);
                float frost = Mathf.Max(hit.m_damage.m_frost, _pending.Frost);
                float lightning = Mathf.Max(hit.m_damage.m_lightning, _pending.Lightning);
                float poison = Mathf.Max(hit.m_damage.m_poison, _pending.Poison);
                float spirit = Mathf.Max(hit.m_damage.m_spirit, _pending.Spirit);

                bool isCrit = _pending.IsCrit || (__instance.IsStaggering() && !__instance.IsPlayer());

                DamageKind kind = DamageNumberRules.ClassifyHit(fire, frost, lightning, poison, spirit, isCrit);
                // A number on the local player is coloured as damage taken.
                bool taken = __instance == localPlayer;

                Spawn(hit.m_point != Vector3.zero ? hit.m_point : __instance.transform.position, kind, total, isElite, taken);
                // Clearing the snapshot keeps it from pairing with another ApplyDamage call.
                _pending = default;
            }

            /// <summary>
            /// Only heals on the local player show a number, placed at its top point; a dedupe
            /// match means a number for this heal was already spawned, and the record is consumed
            /// instead.
            /// </summary>
            [HarmonyPatch(typeof(Character), "Heal")]
            [HarmonyPostfix]
            private static void CharacterHealPostfix(Character __instance, float hp, bool showText) {
                if (!Enabled || __instance == null || hp <= 0.1f) return;
                if (__instance == Player.m_localPlayer) {
                    Vector3 pos = __instance.GetTopPoint();
                    if (!_dedupe.TryMatchAndConsume(pos.x, pos.y, pos.z, hp, Time.time, DamageNumberRules.DedupeWindowSeconds, DamageNumberRules.DedupeMaxDistance, DamageNumberRules.DedupeAmountTolerance)) {
                        Spawn(pos, DamageKind.Heal, hp, false);
                    }
                }
            }

            /// <summary>
            /// Returning true lets the game draw its own floating text, and returning false hides
            /// it. Whenever this prefix spawns a number itself, it returns false so the game's text
            /// does not appear as well.
            /// </summary>
            [HarmonyPatch(typeof(DamageText), "AddInworldText")]
            [HarmonyPrefix]
            private static bool DamageTextAddInworldTextPrefix(DamageText.TextType type, Vector3 pos, float distance, string text, bool mySelf, bool __runOriginal = true) {
                // If an earlier prefix already skipped the original, this one skips it too.
                if (!__runOriginal) return false;
                if (!Enabled) return true;

                // Normal, Resistant, Weak and Heal texts are handled for any victim; other types
                // are handled only when mySelf is set.
                bool isOverride = type == DamageText.TextType.Normal ||
                                 type == DamageText.TextType.Resistant ||
                                 type == DamageText.TextType.Weak ||
                                 type == DamageText.TextType.Heal;

                if (!mySelf && !isOverride) return true;

                if (_inApplyDamage) return false;

                // The amount is parsed from the text with the invariant culture; text that is not
                // a number above 0.1 is hidden.
                if (!float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount <= 0.1f) return false;

                float now = Time.time;

                // A match means Spawn already showed this amount here, so the game's text is
                // hidden and the record is consumed.
                if (_dedupe.TryMatchAndConsume(pos.x, pos.y, pos.z, amount, now, DamageNumberRules.DedupeWindowSeconds, DamageNumberRules.DedupeMaxDistance, DamageNumberRules.DedupeAmountTolerance)) return false;

                // For other victims, heals are hidden, and damage shows only when it matches a
                // recorded hit by the local player; that match is consumed.
                if (!mySelf) {
                    if (type == DamageText.TextType.Heal) {
                        return false;
                    }
                    if (!_localHits.TryMatchAndConsume(pos.x, pos.y, pos.z, now, DamageNumberRules.DedupeWindowSeconds, DamageNumberRules.DedupeMaxDistance)) {
                        return false;
                    }
                }

                DamageKind kind = type == DamageText.TextType.Heal ? DamageKind.Heal : DamageKind.Normal;
                // No Character is available here, so elite status is taken from the nearest
                // creature to the text position.
                bool isElite = kind != DamageKind.Heal && IsNearElite(pos);
                Spawn(pos, kind, amount, isElite, mySelf && kind != DamageKind.Heal);
                return false;
            }
        }
    }
}
