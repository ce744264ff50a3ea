/*
 * Restyles the game's EnemyHud nameplates. A Harmony postfix on UpdateHuds calls Sync after every
 * HUD update. Sync gives each ordinary creature HUD a pooled Plate, kept in Live, that shows
 * mutation rows, and it gives each boss HUD a BossName entry that rewrites its name line, HP text
 * and aspect chips. Any game-owned label, bar or star icon that gets changed first has its prior
 * state saved (Pose, BarLook, the Hidden maps and saved font fields), so RestorePlate, Unslim and
 * RestoreBoss can put it back when a HUD is removed, when lines mode turns off or when TearDown
 * runs. Hover-name and hover-text prefixes put chest wording on dormant creatures and the cached
 * mutation list on creatures whose plate is on screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using CyriBex.Core;

namespace CyriBex.Creatures
{
    /// <summary>
    /// Shows a creature's level, mutations and taming state on its overhead nameplate.
    ///
    /// Known limitation: EnemyHud only makes nameplates for characters near a player.
    /// </summary>
    public static class Nameplates
    {
        /// <summary>
        /// Settings toggle for showing mutations. It is null before Init and after TearDown, and
        /// Enabled treats null as switched on.
        /// </summary>
        private static Setting<bool> _show;
        /// <summary>
        /// Harmony instance whose PatchAll applied the nested Patches class, kept so the ledger can
        /// track its patches.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// Lines-mode value seen on the previous Sync pass. Sync acts only when LinesOn() differs
        /// from it.
        /// </summary>
        private static bool _lines;
        /// <summary>
        /// Registered with the ledger in Init. It first undoes bar and boss restyling while
        /// EnemyHud.instance can still be reached. It then releases every live plate with destroy
        /// set, so those plates are destroyed rather than pooled. Last, it destroys the roots of
        /// the pooled plates and the pool root itself, leaving every collection empty.
        /// </summary>
        private static void TearDown()
        {
            Scratch.Clear();
            Plates.Clear();
            Bands.Clear();
            RestoreLines(EnemyHud.instance);
            ClearBossNames();
            _lines = false;
            // Release with destroy=true restores the game's name label and star icons before it
            // destroys the plate root.
            foreach (KeyValuePair<Character, Nameplates.Plate> pair in Live)
            {
                Release(pair.Value, true);
            }
            Live.Clear();
            // Pooled plates were already restored when they were pooled, so only their root
            // objects are left to destroy. Null entries and roots that are already destroyed are
            // skipped.
            while (Pool.Count > 0)
            {
                Nameplates.Plate plate = Pool.Pop();
                if (plate != null && plate.Root != null)
                {
                    UnityEngine.Object.Destroy(plate.Root);
                }
            }
            if (_poolRoot != null)
            {
                UnityEngine.Object.Destroy(_poolRoot);
            }
            _poolRoot = null;
            _show = null;
            _harmony = null;
        }

        /// <summary>
        /// Lines mode follows the shared HudShell switch. When it is on, health bars are slimmed,
        /// boss names are restyled and plates are pushed clear of boss bands.
        /// </summary>
        private static bool LinesOn()
        {
            return HudShell.Enabled;
        }
        /// <summary>
        /// Reports true until Init has created the toggle, so code that runs early behaves as if
        /// mutations are shown.
        /// </summary>
        public static bool Enabled { get { return _show == null || _show.Value; } }
        /// <summary>
        /// Returns an Elite with an empty mutation array when the character has no valid network
        /// view or ZDO, so callers can read MutationIds without a null check. The other fields keep
        /// their default values in that case.
        /// </summary>
        private static EliteRules.Elite ReadElite(Character c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid())
            {
                return new EliteRules.Elite { Mutations = Array.Empty<string>() };
            }
            ZDO zdo = c.m_nview.GetZDO();
            if (zdo == null)
            {
                return new EliteRules.Elite { Mutations = Array.Empty<string>() };
            }
            return Elites.Read(zdo);
        }
        /// <summary>
        /// Returns null when the HUD or the character is null, or when the character has no HUD
        /// entry.
        /// </summary>
        private static GameObject HudGui(EnemyHud hud, Character c)
        {
            if (hud == null || c == null || hud.m_huds == null || !hud.m_huds.ContainsKey(c))
            {
                return null;
            }
            return hud.m_huds[c].m_gui;
        }
        /// <summary>
        /// Same lookup as HudGui, but it returns the entry's name label.
        /// </summary>
        private static TextMeshProUGUI HudName(EnemyHud hud, Character c)
        {
            if (hud == null || c == null || hud.m_huds == null || !hud.m_huds.ContainsKey(c))
            {
                return null;
            }
            return hud.m_huds[c].m_name;
        }
        /// <summary>
        /// Transform.Find with a plain name searches direct children only. The result is null when
        /// the gui is null, has no "Health" child, or that child is not a RectTransform.
        /// </summary>
        private static RectTransform Health(GameObject gui)
        {
            return gui == null ? null : gui.transform.Find("Health") as RectTransform;
        }
        /// <summary>
        /// Slims a HUD health bar to the given width and height once per bar. The added BarLook
        /// component marks the bar and holds the look it had before, which Unslim uses to put it
        /// back. Each scale factor comes from NameplateRules.BarScale(target, current size) and
        /// multiplies the saved scale.
        /// </summary>
        private static RectTransform Slim(GameObject gui, float width, float height)
        {
            RectTransform health = Health(gui);
            // A BarLook already present means this bar was slimmed. Returning here keeps the scale
            // from compounding on every pass.
            if (health == null || health.GetComponent<BarLook>() != null)
            {
                return health;
            }
            Rect normal = health.rect;
            // A bar whose rect is under one unit has not been sized by layout yet. No BarLook is
            // added, so the next pass tries again.
            if (normal.width < 1f || normal.height < 1f)
            {
                return health;
            }
            BarLook look = health.gameObject.AddComponent<BarLook>();
            look.Scale = health.localScale;
            // Only x and y are rescaled. Because the factors multiply the saved scale, a repeat
            // after Unslim gives the same result.
            health.localScale = new Vector3(look.Scale.x * NameplateRules.BarScale(width, normal.width), look.Scale.y * NameplateRules.BarScale(height, normal.height), look.Scale.z);
            Image image = health.GetComponent<Image>();
            if (image != null)
            {
                look.HasImage = true;
                look.Sprite = image.sprite;
                look.Type = image.type;
                look.Color = image.color;
                // Clearing the sprite and using the Simple type turns the bar background into a
                // flat fill in the theme Track color.
                image.sprite = null;
                image.type = Image.Type.Simple;
                image.color = CyriBex.Core.Theme.Track;
            }
            // The "health_fast" overlay is optional. When it has a GuiBar, its color is saved and
            // replaced with the theme Health color.
            Transform overlay = health.Find("health_fast");
            look.Fast = overlay == null ? null : overlay.GetComponent<GuiBar>();
            if (look.Fast != null)
            {
                look.FastColor = look.Fast.GetColor();
                look.Fast.SetColor(CyriBex.Core.Theme.Health);
            }
            return health;
        }
        /// <summary>
        /// Reverses Slim using the values saved in BarLook. DestroyImmediate removes the marker at
        /// once, whereas Destroy is deferred to the end of the frame. With a deferred removal, a
        /// Slim later in the same frame would still find the marker and skip restyling.
        /// </summary>
        private static void Unslim(GameObject gui)
        {
            RectTransform health = Health(gui);
            BarLook look = health == null ? null : health.GetComponent<BarLook>();
            if (look == null)
            {
                return;
            }
            health.localScale = look.Scale;
            Image image = health.GetComponent<Image>();
            if (image != null && look.HasImage)
            {
                image.sprite = look.Sprite;
                image.type = look.Type;
                image.color = look.Color;
            }
            if (look.Fast != null)
            {
                look.Fast.SetColor(look.FastColor);
            }
            UnityEngine.Object.DestroyImmediate(look);
        }

        /// <summary>
        /// Unslims every HUD bar that has a BarLook and then undoes all boss restyling. A null hud
        /// still clears the boss entries.
        /// </summary>
        private static void RestoreLines(EnemyHud hud)
        {
            Dictionary<Character, EnemyHud.HudData> huds = hud == null ? null : hud.m_huds;
            if (huds != null)
            {
                foreach (KeyValuePair<Character, EnemyHud.HudData> pair in huds)
                {
                    if (pair.Value != null)
                    {
                        Unslim(pair.Value.m_gui);
                    }
                }
            }
            ClearBossNames();
        }

        /// <summary>
        /// Restores each boss label before emptying the map, so no restyled boss label is left
        /// without an entry.
        /// </summary>
        private static void ClearBossNames()
        {
            foreach (BossName entry in BossNames.Values)
            {
                RestoreBoss(entry);
            }
            BossNames.Clear();
        }

        /// <summary>
        /// Per-boss record. Key, HoverName, MutationsShown, Lines and Aspects drive the name cache
        /// in BossNameText. Name, Size, Spacing, Color, Auto and Original hold the name label's
        /// prior state. Hp and Chips are objects created here and destroyed by RestoreBoss. Hidden
        /// maps each star icon to the active state it had.
        /// </summary>
        private sealed class BossName
        {
            public NameplateRules.BossNameKey Key;
            public string Text;
            public GameObject Chips;
            public string ChipText;
            public TextMeshProUGUI Name;
            public float Size;
            public float Spacing;
            public Color Color;
            public bool Auto;
            public TextMeshProUGUI Hp;
            /// <summary>
            /// -1 marks that no HP value has been written yet, so the cached pair cannot match a
            /// real health reading.
            /// </summary>
            public float HpNow = -1f;
            public float HpMax = -1f;
            public string Original;
            public string HoverName;
            public bool MutationsShown;
            public bool Lines;
            public string Aspects;
            public readonly Dictionary<GameObject, bool> Hidden = new Dictionary<GameObject, bool>();
        }

        /// <summary>
        /// Destroys the HP label and chips this code created, reactivates star icons to their saved
        /// state, and restores the name label's font, color, spacing, auto-sizing and text. Name
        /// and Original are cleared before the label is touched, so a second call leaves the label
        /// alone.
        /// </summary>
        private static void RestoreBoss(BossName entry)
        {
            if (entry.Chips != null)
            {
                UnityEngine.Object.Destroy(entry.Chips);
            }
            if (entry.Hp != null)
            {
                UnityEngine.Object.Destroy(entry.Hp.gameObject);
            }
            entry.Chips = null;
            // Resetting the HP cache goes with dropping the label, so a new label made by BossLine
            // starts from no cached value.
            entry.Hp = null; entry.ChipText = null; entry.HpNow = entry.HpMax = -1f;
            foreach (KeyValuePair<GameObject, bool> pair in entry.Hidden)
            {
                if (pair.Key != null)
                {
                    pair.Key.SetActive(pair.Value);
                }
            }
            entry.Hidden.Clear();
            TextMeshProUGUI name = entry.Name;
            string original = entry.Original;
            entry.Name = null; entry.Original = null;
            if (name == null)
            {
                return;
            }
            name.fontSize = entry.Size;
            name.color = entry.Color;
            name.characterSpacing = entry.Spacing;
            name.enableAutoSizing = entry.Auto;
            // Original stays null when it was never captured. In that case the label keeps
            // whatever text it has.
            if (original != null)
            {
                name.text = original;
            }
            entry.Text = null;
        }

        /// <summary>
        /// Snapshot of a label's font asset, size, spacing, style and weight. Matches tells whether
        /// the label still renders the same way, so widths measured earlier can be reused. A key
        /// built from a null label holds a null font, and Matches(null) is true only for a key
        /// whose font is null.
        /// </summary>
        private readonly struct FontKey
        {
            private readonly TMP_FontAsset font;
            private readonly float size;
            private readonly float spacing;
            private readonly FontStyles style;
            private readonly FontWeight weight;

            public FontKey(TMP_Text text)
            {
                font = text == null ? null : text.font;
                size = text == null ? 0f : text.fontSize;
                spacing = text == null ? 0f : text.characterSpacing;
                style = text == null ? 0 : text.fontStyle;
                weight = text == null ? 0 : text.fontWeight;
            }

            public bool Matches(TMP_Text text)
            {
                return text == null
                    ? font == null
                    : font == text.font && size == text.fontSize && spacing == text.characterSpacing
                        && style == text.fontStyle && weight == text.fontWeight;
            }
        }

        /// <summary>
        /// Saves a RectTransform's anchors, pivot, sizeDelta and local position so Restore can put
        /// them back. A pose built from null does nothing on Restore.
        /// </summary>
        private sealed class Pose
        {
            private readonly RectTransform rect;
            private readonly Vector2 anchorMin;
            private readonly Vector2 anchorMax;
            private readonly Vector2 pivot;
            private readonly Vector2 size;
            private readonly Vector3 position;

            public Pose(RectTransform rect)
            {
                this.rect = rect;
                if (rect == null)
                {
                    return;
                }
                anchorMin = rect.anchorMin;
                anchorMax = rect.anchorMax;
                pivot = rect.pivot;
                size = rect.sizeDelta;
                position = rect.localPosition;
            }

            public void Restore()
            {
                if (rect == null)
                {
                    return;
                }
                rect.anchorMin = anchorMin;
                rect.anchorMax = anchorMax;
                rect.pivot = pivot;
                rect.sizeDelta = size;
                rect.localPosition = position;
            }
        }

        /// <summary>
        /// Per-creature plate state. Root is a GameObject created here and parented under the HUD
        /// gui, and it holds the Mutations rows. The name label's pose, color, alignment and
        /// wrapping are saved for RestorePlate. The cached fields (MutationIds, HidesVeiled,
        /// Language, the tame fields, Level, Creature, LastName, NameWidth, HealthTop,
        /// HealthCenter, the FontKeys) let Apply skip text and layout work when nothing changed.
        /// </summary>
        private sealed class Plate
        {
            public GameObject Root;
            public TextMeshProUGUI Name;
            public TMP_Text AlertedText;
            public TMP_Text AwareText;
            public FontKey MutationFont;
            public FontKey NameFont;
            public FontKey StatusFont;
            public bool NameAuto;
            public Pose NamePose;
            public Pose Alerted;
            public Pose Aware;
            public Color NameColor;
            public TextAlignmentOptions Alignment;
            public TextWrappingModes Wrapping;
            public RectTransform Alert;
            public float NameWidth;
            public float HealthTop;
            public float HealthCenter;
            public readonly List<TextMeshProUGUI> Mutations = new List<TextMeshProUGUI>();
            public Tameable Tameable;
            public bool TameKnown;
            public bool Tamed;
            public bool Frightened;
            public int Tameness;
            /// <summary>
            /// Space-joined mutation names that TryGetPlateInfo reports.
            /// </summary>
            public string Plain;
            public string[] MutationIds;
            public bool HasVeiled;
            public bool HidesVeiled;
            public int VisibleCount;
            /// <summary>
            /// Newline-joined mutation lines with their group names, returned by the hover-text
            /// prefixes.
            /// </summary>
            public string HoverMutations;
            /// <summary>
            /// Formatted name row last written to the label. Setting it to null forces Apply to
            /// rebuild and re-measure the row.
            /// </summary>
            public string LastName;
            public int Level;
            /// <summary>
            /// Label text seen at the last name-row rebuild. RestorePlate writes it back to the
            /// label.
            /// </summary>
            public string Creature;
            public string Tag;
            public string Language;
            public string StatusText;
            public readonly Dictionary<GameObject, bool> Hidden = new Dictionary<GameObject, bool>();
        }

        /// <summary>
        /// Maps each creature to the plate currently attached to its HUD. Entries are removed
        /// before their plate is released.
        /// </summary>
        private static readonly Dictionary<Character, Plate> Live = new Dictionary<Character, Plate>();
        private static readonly Dictionary<Character, BossName> BossNames = new Dictionary<Character, BossName>();
        /// <summary>
        /// Released plates wait here, inactive under the pool root, until Acquire reuses them.
        /// </summary>
        private static readonly Stack<Plate> Pool = new Stack<Plate>();
        /// <summary>
        /// Shared buffer for copying dictionary keys, so Live and BossNames are never changed while
        /// they are being enumerated. Sync, BossNameText, ReleaseAll and TearDown each clear it
        /// before use.
        /// </summary>
        private static readonly List<Character> Scratch = new List<Character>();
        private static Transform _poolRoot;
        /// <summary>
        /// Child names of the star icons that BossLine hides on boss HUDs.
        /// </summary>
        private static readonly string[] LevelStars = new string[] { "level_2", "level_3" };
        /// <summary>
        /// A non-boss HUD collected during a lines-mode pass, for SeparatePlates to move.
        /// </summary>
        private struct PlateRef
        {
            public Character Creature;
            public GameObject Gui;
            public TextMeshProUGUI Name;
        }

        /// <summary>
        /// Filled during Sync and cleared both before and after each pass, so it never carries HUDs
        /// over to the next frame.
        /// </summary>
        private static readonly List<PlateRef> Plates = new List<PlateRef>();
        /// <summary>
        /// Screen bands that boss name blocks take up, rebuilt on each SeparatePlates call.
        /// </summary>
        private static readonly List<DamageNumberRules.ScreenRect> Bands = new List<DamageNumberRules.ScreenRect>();
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills bottom-left, top-left, top-right and
        /// bottom-right in that order.
        /// </summary>
        private static readonly Vector3[] BandCorners = new Vector3[4];
        /// <summary>
        /// Delegates created once for CofferLookRules.Conceal, so no new closures are made each
        /// frame.
        /// </summary>
        private static readonly Func<object, bool> IsDormant = key => CofferLook.Dormant(key as Character);
        /// <summary>
        /// Called for a dormant creature's HUD: it hides the gui and, when the creature has a live
        /// plate, removes it from Live and returns it to the pool.
        /// </summary>
        private static readonly Action<object, object> HideDormant = delegate (object key, object data)
        {
            GameObject gui = data == null ? null : ((EnemyHud.HudData)data).m_gui;
            if (gui != null)
            {
                gui.SetActive(false);
            }
            Character creature = (Character)key;
            if (!Live.TryGetValue(creature, out Plate plate))
            {
                return;
            }
            Live.Remove(creature);
            Release(plate, false);
        };

        /// <summary>
        /// Runs after every EnemyHud.UpdateHuds. The order is: drop plates whose HUD is gone,
        /// conceal dormant creatures, handle a lines-mode change, then walk every HUD. Bosses get
        /// name and line styling, other creatures get a plate through Apply, and in lines mode
        /// plates are finally moved clear of boss bands. A null hud releases every plate.
        /// </summary>
        private static void Sync(EnemyHud hud)
        {
            if (hud == null)
            {
                ReleaseAll();
                return;
            }
            // Read through the non-generic IDictionary so Contains can be called with a possibly
            // destroyed key, and so it can be handed to Conceal.
            System.Collections.IDictionary huds = hud.m_huds;
            Scratch.Clear();
            // Keys are copied first because Release paths remove entries from Live.
            foreach (Character key in Live.Keys)
            {
                Scratch.Add(key);
            }
            foreach (Character key in Scratch)
            {
                // The Unity null check catches creatures that were destroyed. Their plates, and
                // plates whose creature no longer has a HUD entry, go back to the pool.
                if (key == null || huds == null || !huds.Contains(key))
                {
                    if (Live.TryGetValue(key, out Plate plate))
                    {
                        Live.Remove(key);
                        Release(plate, false);
                    }
                }
            }
            CofferLookRules.Conceal(huds, IsDormant, HideDormant);

            bool lines = LinesOn();
            // Handles a lines-mode change only. Turning lines off unslims bars and restores
            // bosses. Turning lines on drops the boss entries so each boss is rebuilt with lines
            // formatting.
            if (_lines != lines)
            {
                if (!lines)
                {
                    RestoreLines(hud);
                }
                else
                {
                    ClearBossNames();
                }
                _lines = lines;
            }
            if (huds == null)
            {
                return;
            }
            // With mutations and lines both off, every plate is pooled. The loop below still
            // visits bosses and skips plates through the matching check further down.
            if (!Enabled && !lines)
            {
                ReleaseAll();
            }
            Plates.Clear();
            foreach (KeyValuePair<Character, EnemyHud.HudData> row in hud.m_huds)
            {
            Character creature = row.Key;
            // Players never get plates. Dormant creatures were already handled by Conceal.
            if (creature == null || creature.IsPlayer() || CofferLook.Dormant(creature))
            {
                continue;
            }
            EnemyHud.HudData data = row.Value;
            if (data == null)
            {
                continue;
            }
            GameObject gui = data.m_gui;
            TextMeshProUGUI name = data.m_name;
            // Mount HUDs and HUDs without a gui or name label are left as the game draws them.
            if (gui == null || name == null || data.m_isMount)
            {
                continue;
            }
            // Bosses never get a Plate. Their name text comes from BossNameText when
            // NameplateRules.OwnsBossName allows it, and in lines mode BossLine restyles the HUD.
            if (creature.IsBoss())
            {
                string finalName = NameplateRules.OwnsBossName(Enabled, lines) ? BossNameText(creature, lines, name.text) : null;
                if (lines)
                {
                    BossLine(creature, gui, name);
                }
                // The label is written only when the text differs, which avoids a text rebuild
                // every frame.
                if (finalName != null && name.text != finalName && name.text != finalName)
                {
                    name.text = finalName;
                }
                continue;
            }
            // Collected before the plate is applied, so SeparatePlates sees every non-boss HUD in
            // this pass.
            if (lines)
            {
                Plates.Add(new PlateRef { Creature = creature, Gui = gui, Name = name });
            }
            if (lines)
            {
                // Non-boss bars use the regular bar size. Bosses were sized in BossLine with the
                // boss constants.
                Slim(gui, NameplateRules.BarWidth, NameplateRules.BarHeight);
            }
            if (!Enabled && !lines)
            {
                continue;
            }
            // An inactive gui keeps whatever plate it has in Live, so the plate is reused once the
            // gui shows again.
            if (!gui.activeSelf)
            {
                continue;
            }
            EliteRules.Elite elite;
            // A failed read skips this creature for this pass only. Any plate it already has stays
            // attached.
            try { elite = ReadElite(creature); } catch { continue; }
            // A creature without a plate takes one from the pool. A plate whose root sits under a
            // different gui object is moved under the current one.
            if (!Live.TryGetValue(creature, out Plate plate))
            {
                plate = Acquire(gui.transform);
                Live[creature] = plate;
            }
            else if (plate.Root != null && plate.Root.transform.parent != gui.transform)
            {
                plate.Root.transform.SetParent(gui.transform, false);
            }
            Apply(plate, creature, data, elite);
            }
            if (lines)
            {
                // Runs only after every plate in the pass has been laid out, because it measures
                // the final rects.
                SeparatePlates();
            }
            Plates.Clear();
        }

        /// <summary>
        /// Builds one band per visible boss that has an HP label. Horizontally the band covers the
        /// union of the name and HP label. Vertically it runs from the HP label's lower edge, or
        /// lower when chips are shown, up to the name's top edge. Each collected plate is then
        /// measured as the union of its name, health bar, mutation root and alert marker, and
        /// NameplateRules.PlateOffset gives the vertical world shift that keeps it clear of every
        /// band.
        /// </summary>
        private static void SeparatePlates()
        {
            Bands.Clear();
            float gap = 0f;
            foreach (BossName entry in BossNames.Values)
            {
                if (entry.Name == null || !entry.Name.gameObject.activeInHierarchy || entry.Hp == null)
                {
                    continue;
                }
                entry.Name.rectTransform.GetWorldCorners(BandCorners);
                float left = BandCorners[0].x;
                float right = BandCorners[3].x;
                float bottom = BandCorners[1].y;
                entry.Hp.rectTransform.GetWorldCorners(BandCorners);
                left = Mathf.Min(left, BandCorners[0].x);
                right = Mathf.Max(right, BandCorners[3].x);
                float top = BandCorners[0].y;
                // lossyScale.y turns the fixed local offsets into world units.
                float scale = entry.Name.transform.lossyScale.y;
                if (entry.Chips != null)
                {
                    // When chips are shown, the lower edge extends by the chip offset that
                    // BossLine uses, or to the chips' own lower edge if that is lower.
                    top -= 28f * scale;
                    ((RectTransform)entry.Chips.transform).GetWorldCorners(BandCorners);
                    left = Mathf.Min(left, BandCorners[0].x);
                    right = Mathf.Max(right, BandCorners[3].x);
                    top = Mathf.Min(top, BandCorners[0].y);
                }
                // The largest scaled gap wins. For example, a lossy scale of 0.5 halves
                // NameplateRules.BossPlateGap for that boss.
                gap = Mathf.Max(gap, NameplateRules.BossPlateGap * scale);
                Bands.Add(new DamageNumberRules.ScreenRect(left, top, right, bottom));
            }
            // Without any boss band there is nothing to keep clear of, so plates are not moved.
            if (Bands.Count == 0)
            {
                return;
            }
            foreach (PlateRef plate in Plates)
            {
                if (plate.Gui == null || plate.Name == null || !plate.Gui.activeInHierarchy)
                {
                    continue;
                }
                plate.Name.rectTransform.GetWorldCorners(BandCorners);
                float left = BandCorners[0].x;
                float bottom = BandCorners[0].y;
                float right = BandCorners[3].x;
                float top = BandCorners[1].y;
                RectTransform health = Health(plate.Gui);
                if (health != null)
                {
                    Widen(health, ref left, ref bottom, ref right, ref top);
                }
                if (Live.TryGetValue(plate.Creature, out Plate mutation) && mutation != null
                    && mutation.Root != null && mutation.Root.activeInHierarchy)
                {
                    Widen(mutation.Root.transform as RectTransform, ref left, ref bottom, ref right, ref top);
                }
                // The alert marker is included even when the mutation root is inactive, because it
                // sits beside the name row.
                if (mutation != null && mutation.Alert != null)
                {
                    Widen(mutation.Alert, ref left, ref bottom, ref right, ref top);
                }
                float offset = NameplateRules.PlateOffset(Bands, new DamageNumberRules.ScreenRect(left, bottom, right, top), gap);
                if (offset != 0f)
                {
                    // The shift moves the whole HUD gui in world y, so its name, bar and plate
                    // move together.
                    plate.Gui.transform.position += new Vector3(0f, offset, 0f);
                }
            }
        }

        /// <summary>
        /// Grows the given bounds to also cover the part's world rect, using corner 0 for the
        /// minimum, 1 for the top edge and 3 for the right edge.
        /// </summary>
        private static void Widen(RectTransform part, ref float left, ref float bottom, ref float right, ref float top)
        {
            part.GetWorldCorners(BandCorners);
            left = Mathf.Min(left, BandCorners[0].x);
            bottom = Mathf.Min(bottom, BandCorners[0].y);
            right = Mathf.Max(right, BandCorners[3].x);
            top = Mathf.Max(top, BandCorners[1].y);
        }

        /// <summary>
        /// Marker component on a slimmed bar. It holds the scale, image sprite, type and color, and
        /// the fast overlay's color from before Slim.
        /// </summary>
        private sealed class BarLook : MonoBehaviour
        {
            public Vector3 Scale;
            public bool HasImage;
            public Sprite Sprite;
            public Image.Type Type;
            public Color Color;
            public GuiBar Fast;
            public Color FastColor;
        }

        /// <summary>
        /// Returns the cached boss row unless NameplateRules.BossNameStale says the name key or
        /// hover name changed, or the cache was built with another mutation or lines setting. On a
        /// rebuild the entry records the new key, hover name and mode flags, reloads the aspect
        /// names, and formats the row with aspects only when mutations are shown.
        /// </summary>
        private static string BossNameText(Character c, bool lines, string hoverName)
        {
            NameplateRules.BossNameKey key = BossAspects.NameKey(c);
            bool cached = BossNames.TryGetValue(c, out BossName entry);
            NameplateRules.BossNameKey previous = cached ? entry.Key : default;
            // The cache counts as current only when text exists and was built under the same
            // Enabled and lines values as now.
            bool current = cached && entry.Text != null && entry.MutationsShown == Enabled && entry.Lines == lines;
            if (!NameplateRules.BossNameStale(current, in previous, in key,
                cached ? entry.HoverName : null, hoverName))
            {
                return entry.Text;
            }
            if (!cached)
            {
                // Before a new boss is added, entries whose Character was destroyed are restored
                // and removed, so restyled labels do not pile up.
                Scratch.Clear();
                foreach (Character stored in BossNames.Keys)
                {
                    if (stored == null)
                    {
                        Scratch.Add(stored);
                    }
                }
                foreach (Character stored in Scratch)
                {
                    if (BossNames.TryGetValue(stored, out BossName old))
                    {
                        RestoreBoss(old);
                    }
                    BossNames.Remove(stored);
                }
                Scratch.Clear();
                entry = new BossName();
                BossNames[c] = entry;
            }
            entry.Key = key; entry.HoverName = hoverName; entry.MutationsShown = Enabled; entry.Lines = lines;
            entry.Aspects = BossAspects.Names(c);
            // The accent color is passed without its leading '#'.
            entry.Text = NameplateRules.BossRow(hoverName, Enabled ? entry.Aspects : "", lines, CyriBex.Core.Theme.AccentHex.TrimStart('#'));
            return entry.Text;
        }

        /// <summary>
        /// Restyles one boss HUD in lines mode. It slims the bar to boss size. On a new name label
        /// it restores the previous capture, saves the label's font state and hides the level
        /// stars. It creates the HP label once and reapplies name styling on every pass. The HP
        /// text is rewritten only when health changed. HP and chips are placed below the bar at 6
        /// and 28 units.
        /// </summary>
        private static void BossLine(Character c, GameObject gui, TextMeshProUGUI name)
        {
            if (!BossNames.TryGetValue(c, out BossName entry))
            {
                BossNames[c] = entry = new BossName();
            }
            RectTransform health = Slim(gui, NameplateRules.BossBarWidth, NameplateRules.BossBarHeight);
            // A new label object means any saved state belongs to another label, so it must be
            // restored before a new capture is taken.
            bool newName = entry.Name != name;
            if (newName)
            {
                RestoreBoss(entry);
                entry.Name = name;
                entry.Size = name.fontSize;
                entry.Color = name.color;
                entry.Spacing = name.characterSpacing;
                entry.Auto = name.enableAutoSizing;
                CyriBex.Core.HudText.Style(name, false, true);
                // Original is taken from the localized hover name when Localization exists, so
                // RestoreBoss writes back the plain name rather than a row built here.
                entry.Original = Localization.instance == null ? name.text : Localization.instance.Localize(c.GetHoverName());
                foreach (string stars in LevelStars)
                {
                    Transform part = gui.transform.Find(stars);
                    // RestoreBoss has just cleared Hidden, and the ContainsKey check guards
                    // against adding a star object twice.
                    if (part != null && !entry.Hidden.ContainsKey(part.gameObject))
                    {
                        entry.Hidden.Add(part.gameObject, part.gameObject.activeSelf);
                    }
                }
            }
            if (entry.Hp == null)
            {
                // Reset together with the new label, so the cached values do not describe text
                // this label never showed.
                entry.HpNow = entry.HpMax = -1f;
                entry.Hp = CyriBex.UI.Kit.Label(gui.transform, "CyriBex.BossHp", "");
                CyriBex.Core.HudText.Style(entry.Hp, false, false);
                entry.Hp.fontSize = NameplateRules.BossHpSize;
                entry.Hp.color = CyriBex.Core.Theme.TextDim;
                entry.Hp.alignment = TextAlignmentOptions.Center;
                entry.Hp.raycastTarget = false;
                // Fixed size for the HP line. Below places it by its top-center pivot.
                entry.Hp.rectTransform.sizeDelta = new Vector2(600f, 16f);
            }
            // Reapplied on every pass, not only when the label is first captured.
            name.fontSize = NameplateRules.BossNameSize;
            name.enableAutoSizing = false;
            name.characterSpacing = 0f;
            name.color = Color.white;
            // Stars stay hidden on every pass while their saved states wait in Hidden for
            // RestoreBoss.
            foreach (KeyValuePair<GameObject, bool> star in entry.Hidden)
            {
                if (star.Key != null && star.Key.activeSelf)
                {
                    star.Key.SetActive(false);
                }
            }
            // BossHpChanged updates the cached pair through ref, and the label text is rebuilt
            // only when it reports a change.
            if (NameplateRules.BossHpChanged(c.GetHealth(), c.GetMaxHealth(), ref entry.HpNow, ref entry.HpMax))
            {
                entry.Hp.text = NameplateRules.BossHp(entry.HpNow, entry.HpMax);
            }
            Below(entry.Hp.rectTransform, health, 6f);
            // Chips show aspects only while mutations are enabled. An empty string leads to no
            // chips.
            string aspects = !Enabled ? "" : (entry.Aspects ?? "");
            // Chips are rebuilt when the label is new, or when NameplateHudRules.BossChipsStale
            // finds that the chip text no longer matches the aspects.
            if (NameplateHudRules.BossChipsStale(newName, entry.Chips != null, entry.ChipText, aspects))
            {
                if (entry.Chips != null)
                {
                    UnityEngine.Object.Destroy(entry.Chips);
                }
                entry.Chips = Chips(gui.transform, NameplateRules.AspectChips(aspects));
                entry.ChipText = aspects;
            }
            if (entry.Chips != null)
            {
                Below(entry.Chips.transform as RectTransform, health, 28f);
            }
        }

        /// <summary>
        /// Returns null for an empty list, which callers treat as no chips. The host uses a
        /// horizontal layout and a content size fitter, so it shrinks to fit its chips. Each chip
        /// is a themed box with 10 units of side padding, a fixed layout height and a centered,
        /// non-wrapping label.
        /// </summary>
        private static GameObject Chips(Transform parent, string[] names)
        {
            if (names.Length == 0)
            {
                return null;
            }
            GameObject host = new GameObject("CyriBex.BossAspects", typeof(RectTransform));
            host.transform.SetParent(parent, false);
            HorizontalLayoutGroup layout = host.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = NameplateRules.ChipGap; layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            ContentSizeFitter fit = host.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            foreach (string name in names)
            {
                GameObject chip = new GameObject("Aspect", typeof(RectTransform));
                chip.transform.SetParent(host.transform, false);
                CyriBex.Core.HudParts.Box(chip.transform, CyriBex.Core.Theme.PanelHud, CyriBex.Core.Theme.Border, CyriBex.Core.Theme.Radius, 1f).raycastTarget = false;
                int pad = 10;
                HorizontalLayoutGroup pill = chip.AddComponent<HorizontalLayoutGroup>();
                pill.padding = new RectOffset(pad, pad, 0, 0);
                pill.childAlignment = TextAnchor.MiddleCenter;
                pill.childControlWidth = pill.childControlHeight = true;
                pill.childForceExpandWidth = pill.childForceExpandHeight = false;
                LayoutElement fixedHeight = chip.AddComponent<LayoutElement>();
                fixedHeight.preferredHeight = fixedHeight.minHeight = NameplateRules.ChipHeight;
                TextMeshProUGUI label = CyriBex.UI.Kit.Label(chip.transform, "Label", name);
                CyriBex.Core.HudText.Style(label, false, false);
                label.fontSize = NameplateRules.ChipSize;
                label.color = CyriBex.Core.Theme.Text;
                label.alignment = TextAlignmentOptions.Center;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.raycastTarget = false;
            }
            return host;
        }

        /// <summary>
        /// Pins a part's top edge below the health bar in the bar's parent space. Its pivot moves
        /// to (align, 1). x is the point at fraction align across the bar, and y is the bar's lower
        /// edge minus gap. Example: a bar at local (0, 20) with pivot (0.5, 0.5), height 8 and
        /// scale 1 gives x = 0 and y = 20 − 4 − 6 = 10 for a gap of 6.
        /// </summary>
        private static void Below(RectTransform part, RectTransform health, float gap, float align = 0.5f)
        {
            if (part.pivot.x != align || part.pivot.y != 1f)
            {
                part.pivot = new Vector2(align, 1f);
            }
            // With no health bar, only the pivot is set and the part stays where it is.
            if (health == null)
            {
                return;
            }
            Rect rect = health.rect;
            Vector3 scale = health.localScale;
            float x = health.localPosition.x + (align - health.pivot.x) * rect.width * scale.x;
            float y = health.localPosition.y - health.pivot.y * rect.height * scale.y - gap;
            // Only real moves write the position, so the canvas is not rebuilt for nothing.
            Vector3 current = part.localPosition;
            if (Mathf.Abs(current.x - x) > 0.1f || Mathf.Abs(current.y - y) > 0.1f)
            {
                part.localPosition = new Vector3(x, y, 0f);
            }
        }

        /// <summary>
        /// Builds the same tame tag that Apply shows, from the same inputs: tamed on the character
        /// or its Tameable, alerted AI counted as scared, and the tameness value. Returns null for
        /// a null character or one without a Tameable.
        /// </summary>
        public static string GetTameTag(Character c)
        {
            if (c == null)
            {
                return null;
            }
            Tameable tame = c.GetComponent<Tameable>();
            if (tame == null)
            {
                return null;
            }
            bool tamed = c.IsTamed() || tame.IsTamed();
            BaseAI ai = c.GetBaseAI();
            bool scared = ai != null && ai.IsAlerted();
            int tameness = tame.GetTameness();
            return NameplateRules.FormatTameTag(tamed, scared, tameness, CyriBex.UI.Kit.Word);
        }

        /// <summary>
        /// Checks only the game's HUD entry and its active gui. It does not need a plate in Live.
        /// </summary>
        public static bool IsPlateOnScreen(Character c)
        {
            if (EnemyHud.instance == null || c == null)
            {
                return false;
            }
            var huds = EnemyHud.instance.m_huds;
            if (huds == null || !huds.ContainsKey(c))
            {
                return false;
            }
            GameObject gui = huds[c].m_gui;
            return gui != null && gui.activeInHierarchy;
        }

        /// <summary>
        /// Returns the screen rect of the active HUD gui closest to screenPos within maxDistance,
        /// widened by its name, plate root and alert marker. The search radius shrinks to each
        /// accepted distance. Example: with 250 the first limit is 62500, and a HUD at dx 100, dy
        /// 50 (12500) lowers the limit to 12500. A later HUD at the same distance also replaces it,
        /// because only larger distances are skipped.
        /// </summary>
        public static DamageNumberRules.ScreenRect? GetNearbyPlateScreenRect(Vector3 screenPos, float maxDistance = 250f)
        {
            if (EnemyHud.instance == null)
            {
                return null;
            }
            var huds = EnemyHud.instance.m_huds;
            if (huds == null)
            {
                return null;
            }
            DamageNumberRules.ScreenRect? best = null;
            float bestDistSq = maxDistance * maxDistance;
            foreach (var kvp in huds)
            {
                EnemyHud.HudData data = kvp.Value;
                GameObject gui = data.m_gui;
                if (gui == null || !gui.activeInHierarchy) continue;
                RectTransform rt = gui.transform as RectTransform;
                if (rt == null) continue;

                // Check distance first (cheap circle test).
                Vector3 rtPos = rt.position;
                float dx = rtPos.x - screenPos.x;
                float dy = rtPos.y - screenPos.y;
                float distSq = dx * dx + dy * dy;
                if (distSq > bestDistSq) continue;
                bestDistSq = distSq;

                rt.GetWorldCorners(BandCorners);
                float left = BandCorners[0].x;
                float right = BandCorners[3].x;
                float bottom = BandCorners[0].y;
                float top = BandCorners[1].y;

                TextMeshProUGUI name = data.m_name;
                if (name != null)
                {
                    Widen(name.rectTransform, ref left, ref bottom, ref right, ref top);
                }
                if (Live.TryGetValue(kvp.Key, out Plate plate) && plate != null
                    && plate.Root != null && plate.Root.activeInHierarchy)
                {
                    Widen(plate.Root.transform as RectTransform, ref left, ref bottom, ref right, ref top);
                }
                if (plate != null && plate.Alert != null)
                {
                    Widen(plate.Alert, ref left, ref bottom, ref right, ref top);
                }
                best = new DamageNumberRules.ScreenRect(left, bottom, right, top);
            }
            return best;
        }

        /// <summary>
        /// All outputs start at defaults. Level and mutation ids come from the creature's ZDO even
        /// when there is no plate, but the method returns true only when a live plate with a root
        /// exists, which also fills the plate's text, active state, rect and sibling index.
        /// </summary>
        public static bool TryGetPlateInfo(Character c, out int level, out string[] mutations, out string mutationText, out bool active, out string rectStr, out int sibling)
        {
            level = 0;
            mutations = Array.Empty<string>();
            mutationText = "";
            active = false;
            rectStr = "";
            sibling = -1;
            if (c == null)
            {
                return false;
            }
            EliteRules.Elite elite = ReadElite(c);
            level = elite.Level;
            mutations = elite.MutationIds;
            if (Live.TryGetValue(c, out Plate plate) && plate != null && plate.Root != null)
            {
                active = plate.Root.activeInHierarchy;
                mutationText = plate.Plain ?? "";
                Rect rect = ((RectTransform)plate.Root.transform).rect;
                // Rect is formatted as x, y, width and height, each to one decimal place.
                rectStr = $"[{rect.x:0.0},{rect.y:0.0},{rect.width:0.0},{rect.height:0.0}]";
                sibling = plate.Root.transform.GetSiblingIndex();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pops pooled plates until one with a living root appears and drops the rest. It builds a
        /// new plate when the pool runs dry. The cleared caches force Apply to rebuild the mutation
        /// text, tame tag and name row for the new creature. Mutation rows from earlier use stay
        /// under the root and are reused.
        /// </summary>
        private static Plate Acquire(Transform parent)
        {
            Plate plate = null;
            while (Pool.Count > 0 && plate == null)
            {
                plate = Pool.Pop();
                if (plate == null || plate.Root == null)
                {
                    plate = null;
                }
            }
            if (plate == null)
            {
                plate = Build();
            }
            plate.Plain = null;
            plate.MutationIds = null;
            plate.LastName = null;
            plate.TameKnown = false;
            // Place runs after reparenting and makes the root the last sibling, so it draws above
            // the HUD's other children.
            plate.Root.transform.SetParent(parent, false);
            Place(plate.Root.transform);
            plate.Root.SetActive(true);
            return plate;
        }

        /// <summary>
        /// Creates only the root. Mutation rows are added by Apply as they are needed.
        /// </summary>
        private static Plate Build()
        {
            GameObject go = new GameObject("CyriBex.Nameplate", typeof(RectTransform));
            Place(go.transform);
            return new Plate { Root = go };
        }

        /// <summary>
        /// Puts the captured name label back: pose, color, auto-sizing, alignment, wrapping and its
        /// last raw text. It also restores the alert and aware poses and reactivates the star
        /// icons. Name is set to null so the next Apply captures the label fresh. The plate's own
        /// mutation rows are left alone.
        /// </summary>
        private static void RestorePlate(Plate plate)
        {
            if (plate.Name != null)
            {
                if (plate.NamePose != null)
                {
                    plate.NamePose.Restore();
                }
                plate.Name.color = plate.NameColor;
                plate.Name.enableAutoSizing = plate.NameAuto;
                plate.Name.alignment = plate.Alignment;
                plate.Name.textWrappingMode = plate.Wrapping;
                if (plate.Creature != null)
                {
                    plate.Name.text = plate.Creature;
                }
            }
            if (plate.Alerted != null)
            {
                plate.Alerted.Restore();
            }
            if (plate.Aware != null)
            {
                plate.Aware.Restore();
            }
            foreach (KeyValuePair<GameObject, bool> hidden in plate.Hidden)
            {
                if (hidden.Key != null)
                {
                    hidden.Key.SetActive(hidden.Value);
                }
            }
            plate.Hidden.Clear();
            plate.Name = null;
        }

        /// <summary>
        /// Centers the anchors, puts the pivot at bottom-center, sets width 236 and the mutation
        /// row height, and resets the scale.
        /// </summary>
        private static void Place(Transform t)
        {
            RectTransform rt = t as RectTransform;
            if (rt == null) return;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(236f, NameplateRules.MutationHeight);
            rt.localScale = Vector3.one;
            t.SetAsLastSibling();
        }

        /// <summary>
        /// Updates one creature's plate. It captures a new name label, hides stars, rebuilds the
        /// mutation rows when the ids, veiled visibility or language change, refreshes the tame
        /// tag, rebuilds the name row when its inputs or font change, and finally lays out the
        /// name, mutation root and alert marker against the current health bar. Each block compares
        /// against cached fields, so a pass with no change writes almost nothing.
        /// </summary>
        private static void Apply(Plate plate, Character creature, EnemyHud.HudData data, EliteRules.Elite elite)
        {
            if (plate == null || plate.Root == null)
            {
                return;
            }
            TextMeshProUGUI name = data.m_name;
            // A different label object means the HUD was rebuilt. The previous capture is undone
            // before the new label's state is saved.
            if (plate.Name != name)
            {
                RestorePlate(plate);
                plate.Name = name;
                plate.NamePose = new Pose(name.rectTransform);
                plate.NameColor = name.color;
                plate.NameAuto = name.enableAutoSizing;
                name.enableAutoSizing = false;
                plate.Alignment = name.alignment;
                plate.Wrapping = name.textWrappingMode;
                plate.Alerted = new Pose(data.m_alerted);
                plate.Aware = new Pose(data.m_aware);
                plate.AlertedText = data.m_alerted == null ? null : data.m_alerted.GetComponent<TMP_Text>();
                plate.AwareText = data.m_aware == null ? null : data.m_aware.GetComponent<TMP_Text>();
                plate.Tameable = creature.GetComponent<Tameable>();
                // The level 2 and level 3 star icons are saved with their active state and hidden
                // by the block below.
                foreach (RectTransform part in new[] { data.m_level2, data.m_level3 })
                {
                    if (part != null)
                    {
                        plate.Hidden.Add(part.gameObject, part.gameObject.activeSelf);
                    }
                }
                plate.LastName = null;
            }
            // Stars stay hidden unless Elites.StandingDown is set. In that case they are left in
            // their current state.
            if (!Elites.StandingDown)
            {
                foreach (KeyValuePair<GameObject, bool> hidden in plate.Hidden)
                {
                    if (hidden.Key != null && hidden.Key.activeSelf)
                    {
                        hidden.Key.SetActive(false);
                    }
                }
            }

            string lang = Localization.instance == null ? null : Localization.instance.GetSelectedLanguage();
            // The ids are cloned so later changes to the elite's array cannot alter the cached
            // copy.
            bool mutationsChanged = !NameplateRules.SameMutations(plate.MutationIds, elite.MutationIds);
            if (mutationsChanged)
            {
                plate.MutationIds = (string[])elite.MutationIds.Clone();
                // Records whether the id list contains this one mutation id, because visibility
                // depends on it.
                plate.HasVeiled = Array.IndexOf(plate.MutationIds, "M94") >= 0;
            }
            // Re-evaluated each pass against the local player, so the visible list can change
            // without the mutations changing.
            bool veiled = plate.HasVeiled && Elites.VeiledHiddenFrom(creature, Player.m_localPlayer);
            // Language is stored only in the tame block below, after this comparison, so a
            // language change rebuilds both the mutation text and the tame tag in the same pass.
            bool veiledChanged = mutationsChanged || veiled != plate.HidesVeiled || plate.Language != lang;
            if (veiledChanged)
            {
                plate.HidesVeiled = veiled;
                string[] shown = NameplateRules.VisibleMutations(plate.MutationIds, veiled);
                plate.VisibleCount = shown.Length;
                plate.Plain = string.Join(" ", Array.ConvertAll(shown, NameplateRules.MutationName));
                List<string> lines = new List<string>(shown.Length);
                foreach (string id in shown)
                {
                    if (MutationCatalog.TryGet(id, out MutationDef mutation))
                    {
                        lines.Add(NameplateRules.MutationText(id) + " · " + MutationGlossary.GroupName(mutation.DisplayCategory));
                    }
                }
                plate.HoverMutations = string.Join("\n", lines);
                // NameplateRules decides how many rows to show. A row at or beyond
                // NameplateMutationLimit shows "+N" for the rest, so with a limit of 3 and 5
                // visible mutations that row reads +2.
                int visibleRows = NameplateRules.NameplateMutationRows(shown.Length);
                for (int i = 0; i < visibleRows; i++)
                {
                    // Rows are only ever appended, one at a time as the index reaches the count.
                    // Rows that are not needed stay under the root and are switched off below.
                    if (i == plate.Mutations.Count)
                    {
                        TextMeshProUGUI row = CyriBex.Core.HudParts.Label(plate.Root.transform, "Mutation", "", NameplateRules.MutationSize, 0f);
                        row.alignment = TextAlignmentOptions.Center;
                        row.textWrappingMode = TextWrappingModes.NoWrap;
                        plate.Mutations.Add(row);
                    }
                    plate.Mutations[i].text = i < NameplateRules.NameplateMutationLimit ? NameplateRules.MutationText(shown[i]) : CyriBex.Core.Lang.T("creatures.more_mutations", "+{0}", shown.Length - NameplateRules.NameplateMutationLimit);
                }
                for (int i = 0; i < plate.Mutations.Count; i++)
                {
                    plate.Mutations[i].gameObject.SetActive(i < visibleRows);
                }
            }
            // The rows are also laid out again when their font no longer matches the key from the
            // last layout, because the measured widths would be out of date.
            if (veiledChanged || (plate.Mutations.Count > 0 && !plate.MutationFont.Matches(plate.Mutations[0])))
            {
                LayoutMutations(plate);
            }
            // NameplateRules.ShowsMutationRow decides whether the root shows, from the mutation
            // setting and how many mutations are visible.
            plate.Root.SetActive(NameplateRules.ShowsMutationRow(Enabled, plate.VisibleCount));

            // Taming state is read fresh each pass; the label is only repainted on change.
            Tameable tameable = plate.Tameable;
            bool tamed = tameable != null && (creature.IsTamed() || tameable.IsTamed());
            bool scared = tameable != null && data.m_ai != null && data.m_ai.IsAlerted();
            int tameness = tameable != null ? tameable.GetTameness() : 0;
            // Any change in tame state or language rebuilds the tag and clears LastName, so the
            // name row picks up the new tag.
            if (!plate.TameKnown || plate.Tamed != tamed || plate.Frightened != scared || plate.Tameness != tameness || plate.Language != lang)
            {
                plate.TameKnown = true;
                plate.Tamed = tamed;
                plate.Frightened = scared;
                plate.Tameness = tameness;
                plate.Language = lang;
                plate.Tag = tameable == null ? null : NameplateRules.FormatTameTag(tamed, scared, tameness, CyriBex.UI.Kit.Word);
                plate.LastName = null;
            }

            string creatureName = name.text;
            string tag = plate.Tag;
            bool movedTarget = false;
            // StarModRules.ShownLevel gives the level shown in the row, which depends on whether
            // elites are standing down.
            int shownLevel = StarModRules.ShownLevel(elite.Level, Elites.StandingDown);
            // The row is rebuilt when the level or raw name changes, when LastName was cleared, or
            // when the label's font changed. Its preferred width is measured then and reused for
            // layout, and movedTarget forces the layout block to run.
            if (plate.Level != shownLevel || plate.Creature != creatureName
                || plate.LastName == null || !plate.NameFont.Matches(name))
            {
                plate.Level = shownLevel;
                plate.Creature = creatureName;
                plate.LastName = NameplateRules.FormatNameRow(shownLevel, creatureName, tag,
                    CyriBex.Core.Theme.AccentHex.TrimStart('#'));
                plate.NameWidth = name.GetPreferredValues(plate.LastName).x;
                plate.NameFont = new FontKey(name);
                movedTarget = true;
            }
            // Text is assigned only when it differs, so TextMeshPro does not re-mesh every frame.
            if (name.text != plate.LastName)
            {
                name.text = plate.LastName;
            }
            name.color = CyriBex.Core.Theme.Heading;
            // The alerted marker is preferred over the aware marker. Neither is used unless
            // active.
            RectTransform alert = data.m_alerted != null && data.m_alerted.gameObject.activeSelf ? data.m_alerted
                : data.m_aware != null && data.m_aware.gameObject.activeSelf ? data.m_aware : null;
            // Picks the cached text component that belongs to the chosen marker, or null when
            // there is no marker.
            TMP_Text alertText = alert == data.m_alerted ? plate.AlertedText : alert == data.m_aware ? plate.AwareText : null;

            // Lay the plate out against the live health bar.
            RectTransform health = Health(data.m_gui);
            // Upper edge and center of the health bar in gui-local space. For example, local y 20,
            // pivot y 0.5, height 8 and scale 1 give a top of 20 + 0.5·8 = 24.
            float healthTop = health == null ? 0f : health.localPosition.y + (1f - health.pivot.y) * health.rect.height * health.localScale.y;
            float healthCenter = health == null ? 0f : health.localPosition.x + (0.5f - health.pivot.x) * health.rect.width * health.localScale.x;
            // Layout is redone when the name row changed, the chosen marker or its text or font
            // changed, or the health bar moved.
            if (movedTarget || plate.Alert != alert || !plate.StatusFont.Matches(alertText)
                || plate.StatusText != (alertText == null ? null : alertText.text)
                || plate.HealthTop != healthTop || plate.HealthCenter != healthCenter)
            {
                plate.Alert = alert;
                plate.HealthTop = healthTop;
                plate.HealthCenter = healthCenter;
                plate.StatusFont = new FontKey(alertText);
                plate.StatusText = alertText == null ? null : alertText.text;
                // The status width is the marker text's preferred width. It falls back to the
                // marker's rect width when the marker has no text component, and is 0 when there
                // is no marker. The width used in layout is scaled by the marker's absolute x
                // scale.
                float statusWidth = alertText == null ? alert == null ? 0f : alert.rect.width : alertText.GetPreferredValues(alertText.text).x;
                float status = alert == null ? 0f : statusWidth * Mathf.Abs(alert.localScale.x);
                // NameplateRules.RowLayout turns the bar top, name width and status width into the
                // name center offset, name bottom, mutation bottom and alert center offset used
                // below.
                NameplateRules.RowLayout layout = new NameplateRules.RowLayout(healthTop, plate.NameWidth, status);
                name.rectTransform.anchorMax = name.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                name.rectTransform.pivot = new Vector2(0.5f, 0f);
                // The name box is never narrower than the 236 units that Place gives the mutation
                // root.
                name.rectTransform.sizeDelta = new Vector2(Mathf.Max(236f, plate.NameWidth), NameplateRules.NameHeight);
                name.rectTransform.localPosition = new Vector3(healthCenter + layout.NameCenter, layout.NameBottom, 0f);
                name.alignment = TextAlignmentOptions.Center;
                name.textWrappingMode = TextWrappingModes.NoWrap;
                ((RectTransform)plate.Root.transform).localPosition = new Vector3(healthCenter, layout.MutationBottom, 0f);
                if (alert != null)
                {
                    // The marker keeps its own height. Only its width, anchors, pivot and position
                    // are set, 12 units above the name's lower edge.
                    float height = alert.rect.height;
                    alert.anchorMin = alert.anchorMax = new Vector2(0.5f, 0.5f);
                    alert.sizeDelta = new Vector2(statusWidth, height);
                    alert.pivot = new Vector2(0.5f, 0.5f);
                    alert.localPosition = new Vector3(healthCenter + layout.AlertCenter, layout.NameBottom + 12f, 0f);
                }
            }
        }

        /// <summary>
        /// Measures each visible row's preferred width, gets the total width and row centers from
        /// NameplateRules.MeasuredRow, sizes the root to that width and anchors each row
        /// bottom-center at its center offset. It needs at least
        /// NameplateMutationRows(VisibleCount) rows, and Apply's rebuild block creates them before
        /// this runs. The first row's font is saved so later passes can tell when widths need
        /// measuring again.
        /// </summary>
        private static void LayoutMutations(Plate plate)
        {
            float[] widths = new float[NameplateRules.NameplateMutationRows(plate.VisibleCount)];
            for (int i = 0; i < widths.Length; i++)
            {
                widths[i] = plate.Mutations[i].GetPreferredValues(plate.Mutations[i].text).x;
            }
            NameplateRules.MeasuredRow layout = new NameplateRules.MeasuredRow(widths);
            ((RectTransform)plate.Root.transform).sizeDelta = new Vector2(layout.Width, NameplateRules.MutationHeight);
            for (int i = 0; i < widths.Length; i++)
            {
                RectTransform rt = plate.Mutations[i].rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.sizeDelta = new Vector2(widths[i], NameplateRules.MutationHeight);
                rt.anchoredPosition = new Vector2(layout.Centers[i], 0f);
            }
            if (plate.Mutations.Count > 0)
            {
                plate.MutationFont = new FontKey(plate.Mutations[0]);
            }
        }

        /// <summary>
        /// Restores the game label first, in both modes. When pooled, the plate keeps its root and
        /// rows, becomes inactive under the pool root and has its text caches cleared. When
        /// destroyed, or when its root is already gone, the plate loses both its root and its row
        /// list.
        /// </summary>
        private static void Release(Plate plate, bool destroy)
        {
            if (plate == null)
            {
                return;
            }
            RestorePlate(plate);
            if (plate.Root != null)
            {
                if (destroy)
                {
                    UnityEngine.Object.Destroy(plate.Root);
                }
                else
                {
                    EnsurePoolRoot();
                    plate.Root.SetActive(false);
                    plate.Root.transform.SetParent(_poolRoot, false);
                    plate.Plain = null;
                    plate.LastName = null;
                    Pool.Push(plate);
                    return;
                }
            }
            plate.Root = null;
            plate.Mutations.Clear();
        }

        /// <summary>
        /// Keys are copied into Scratch because each release removes its entry from Live.
        /// </summary>
        private static void ReleaseAll()
        {
            Scratch.Clear();
            foreach (Character c in Live.Keys)
            {
                Scratch.Add(c);
            }
            foreach (Character c in Scratch)
            {
                if (Live.TryGetValue(c, out Plate plate))
                {
                    Live.Remove(c);
                    Release(plate, false);
                }
            }
        }

        /// <summary>
        /// The pool root is created inactive, so every pooled plate under it stays hidden whatever
        /// its own active flag is. DontDestroyOnLoad keeps the pool across scene loads, and the
        /// ledger tracks the object.
        /// </summary>
        private static void EnsurePoolRoot()
        {
            if (_poolRoot != null) return;
            GameObject root = new GameObject("CyriBex.NameplatePool");
            UnityEngine.Object.DontDestroyOnLoad(root);
            root.SetActive(false);
            _poolRoot = root.transform;
            LedgerTrack.Object(root, "creatures nameplate pool");
        }

        /// <summary>
        /// Creates the mutation toggle with a default of on, applies every patch in Patches, and
        /// registers TearDown with the ledger so all plate state can be undone.
        /// </summary>
        public static void Init(SettingsPage page)
        {
            _show = page.Toggle("nameplate_mutations", "Show mutations on nameplates", true);
            _harmony = new Harmony("modder.cyribex.creatures.nameplates");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "creatures nameplates");
            CyriBex.Core.Ledger.Add("creatures nameplates state", TearDown);
        }

        private static class Patches
        {
            /// <summary>
            /// Falls back to the raw token when localization is not available yet.
            /// </summary>
            private static string ChestLine(string token)
            {
                return Localization.instance == null ? token : Localization.instance.Localize(token);
            }

            /// <summary>
            /// The prefix and postfix share __state. It is true only when ShowHud is about to
            /// create a HUD entry for this character, so the text styling runs once per new HUD and
            /// not on every call.
            /// </summary>
            [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
            [HarmonyPrefix]
            private static void BeforeShow(EnemyHud __instance, Character c, out bool __state)
            {
                __state = c != null && !__instance.m_huds.ContainsKey(c);
            }

            [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
            [HarmonyPostfix]
            private static void StyleNewHud(EnemyHud __instance, Character c, bool __state)
            {
                if (!__state || c == null || !__instance.m_huds.TryGetValue(c, out EnemyHud.HudData data)
                    || data.m_gui == null)
                {
                    return;
                }
                CyriBex.Core.HudText.StyleChildren(data.m_gui.transform, true);
            }

            /// <summary>
            /// Exceptions are swallowed here, so a failed Sync skips only this frame's plate work.
            /// </summary>
            [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
            [HarmonyPostfix]
            private static void AfterUpdate(EnemyHud __instance)
            {
                // A stale plate must never halt the game loop.
                try
                {
                    Nameplates.Sync(__instance);
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// When the game drops a character's HUD, its boss styling is undone and its plate goes
            /// back to the pool.
            /// </summary>
            [HarmonyPatch(typeof(EnemyHud), "RemoveCharacterHud")]
            [HarmonyPostfix]
            private static void AfterRemove(Character character)
            {
                if (character == null)
                {
                    return;
                }
                if (BossNames.TryGetValue(character, out BossName boss))
                {
                    RestoreBoss(boss);
                    BossNames.Remove(character);
                }
                if (!Live.TryGetValue(character, out Plate plate))
                {
                    return;
                }
                Live.Remove(character);
                Release(plate, false);
            }

            /// <summary>
            /// EnemyHud going away ends every plate and boss entry. ReleaseAll pools plates, and
            /// ClearBossNames restores boss labels.
            /// </summary>
            [HarmonyPatch(typeof(EnemyHud), "OnDestroy")]
            [HarmonyPostfix]
            private static void AfterDestroy()
            {
                ReleaseAll();
                ClearBossNames();
            }

            /// <summary>
            /// __runOriginal false means an earlier prefix already skipped the game method.
            /// Returning false keeps it skipped. A dormant creature's hover name becomes the
            /// localized chest line and the game method is skipped. Other creatures fall through to
            /// the game method.
            /// </summary>
            [HarmonyPatch(typeof(Character), "GetHoverName")]
            [HarmonyPrefix]
            private static bool CharacterGetHoverNamePrefix(Character __instance, ref string __result, bool __runOriginal = true)
            {
                if (!__runOriginal)
                {
                    return false;
                }
                if (!CofferLook.Dormant(__instance))
                {
                    return true;
                }
                __result = ChestLine(CofferLookRules.HoverName(true, false, __result));
                return false;
            }

            [HarmonyPatch(typeof(Tameable), "GetHoverName")]
            [HarmonyPrefix]
            private static bool TameableGetHoverNamePrefix(Tameable __instance, ref string __result, bool __runOriginal = true)
            {
                if (!__runOriginal)
                {
                    return false;
                }
                // The Tameable's sibling Character decides dormancy, and a null instance gives a
                // null character.
                Character character = __instance == null ? null : __instance.GetComponent<Character>();
                if (!CofferLook.Dormant(character))
                {
                    return true;
                }
                __result = ChestLine(CofferLookRules.HoverName(true, false, __result));
                return false;
            }

            // An untamed creature with a plate on screen shows its mutations as hover text.
            [HarmonyPatch(typeof(Tameable), "GetHoverText")]
            [HarmonyPrefix]
            private static bool TameableGetHoverTextPrefix(Tameable __instance, ref string __result, bool __runOriginal = true)
            {
                if (!__runOriginal)
                {
                    return false;
                }
                // Dormancy is checked before the mutation setting, so dormant creatures show chest
                // text even with mutations off.
                Character character = __instance == null ? null : __instance.GetComponent<Character>();
                if (CofferLook.Dormant(character))
                {
                    __result = ChestLine(CofferLookRules.HoverText(true, false, __result));
                    return false;
                }
                if (!Enabled || __instance == null)
                {
                    return true;
                }
                // Tamed creatures keep the game's hover text. An untamed creature with a visible
                // HUD gets its plate's mutation lines, or an empty string when it has no plate in
                // Live.
                if (character != null && !character.IsTamed() && IsPlateOnScreen(character))
                {
                    __result = Live.TryGetValue(character, out Plate plate) ? plate.HoverMutations ?? "" : "";
                    return false;
                }
                return true;
            }

            // If EnemyHud has a plate on screen, show its mutations as hover text.
            [HarmonyPatch(typeof(Character), "GetHoverText")]
            [HarmonyPrefix]
            private static bool CharacterGetHoverTextPrefix(Character __instance, ref string __result, bool __runOriginal = true)
            {
                if (!__runOriginal)
                {
                    return false;
                }
                // Dormant characters show the localized chest hover text instead of the game's.
                if (CofferLook.Dormant(__instance))
                {
                    __result = ChestLine(CofferLookRules.HoverText(true, false, __result));
                    return false;
                }
                if (!Enabled || __instance == null)
                {
                    return true;
                }

                // Any character with a visible HUD, tamed or not, shows its plate's mutation
                // lines, or an empty string when it has no plate in Live.
                if (IsPlateOnScreen(__instance))
                {
                    __result = Live.TryGetValue(__instance, out Plate plate) ? plate.HoverMutations ?? "" : "";
                    return false;
                }
                return true;
            }
        }
    }
}
