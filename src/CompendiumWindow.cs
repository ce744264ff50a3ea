/*
 * Builds the creature tab of the shared compendium window and the detail page shown for a creature
 * entry. Register wires the tab, hotkey, entry-detail builder and glossary into CompendiumHost,
 * and gives Ledger a callback that closes the window and drops cached state. Entry lists come from
 * CreatureCatalog, with discovery and kill records read from the local player's custom data
 * through CompendiumRules. The static _list, _page and _selectedCreature fields are shared by the
 * list and page builders, and Refresh rebuilds both from them. The remaining private helpers
 * create plain Unity UI objects with layout components.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Creatures
{
    public static class CompendiumWindow
    {
        /// <summary>
        /// Tab key passed to CompendiumHost.AddTab and Open. It must match in both places or Open
        /// targets another tab.
        /// </summary>
        private const string TabId = "creatures";
        /// <summary>
        /// Fixed minimum and preferred height that Column gives every column.
        /// </summary>
        private const float BodyHeight = 780f;
        private const float ListWidth = 300f;
        private const float Gap = 14f;
        private const float RowHeight = 30f;
        private const float IconSize = 24f;
        private static KitList _list;
        private static KitList _page;
        private static CreatureDef _selectedCreature;
        /// <summary>
        /// Prefab requested by Open. It waits here until BuildBody turns it into an entry id and
        /// consumes it.
        /// </summary>
        private static string _wanted;
        /// <summary>
        /// Set by Register and cleared by the Ledger callback. Open, AddTab and MutationGlossary
        /// all read it, so clearing it turns the tab off without unregistering anything.
        /// </summary>
        private static bool _live;
        /// <summary>
        /// Case-insensitive, so BuildList matches a prefab name whatever its letter case.
        /// </summary>
        private static HashSet<string> _visible = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static bool IsOpen
        {
            get { return CompendiumHost.IsOpen; }
        }

        public static void Register(SettingsPage page)
        {
            _live = true;
            page.Key("compendium_key", "creatures.compendium", "Creature compendium key", false);
            // The first Ledger callback only clears _live. The second, registered below, closes
            // the window and empties the catalog.
            Ledger.Add("compendium setting", () => _live = false);
            Keys.Register("creatures.compendium", "F7", Toggle);
            // Two sources are handed over: ReadEntries for direct reads and ReadSteps for reads
            // spread over several steps. The lambda lets the host check _live each time it is
            // called.
            CompendiumHost.AddTab(TabId, "Creatures", BuildBody, Cleanup, ReadEntries, () => _live, true, ReadSteps);
            CompendiumHost.AddEntryDetail(BookKind.Creature, BuildEntryDetail);
            MutationGlossary.Register(() => _live);
            Ledger.Add("creatures compendium window", delegate
            {
                Close();
                _selectedCreature = null;
                // Clearing the catalog also resets its cached scene, so the next Refresh or
                // Prepare rebuilds it from scratch.
                CreatureCatalog.Clear();
            });
        }

        /// <summary>
        /// Yields the catalog's preparation steps first and then the finished entries. A caller
        /// that advances it a little at a time spreads the prefab scan across several steps. By the
        /// time ReadEntries runs, the cache is usually current and Refresh returns at once.
        /// </summary>
        private static IEnumerable<BookEntry> ReadSteps()
        {
            foreach (BookEntry step in CreatureCatalog.Prepare())
            {
                yield return step;
            }
            foreach (BookEntry step in ReadEntries())
            {
                yield return step;
            }
        }

        /// <summary>
        /// Each catalog creature becomes one BookEntry. Its biome is the group and its faction the
        /// detail. With no local player, saved is null and Known comes from IsDiscovered(null, …).
        /// </summary>
        public static List<BookEntry> ReadEntries()
        {
            CreatureCatalog.Refresh();
            var saved = Player.m_localPlayer?.m_customData;
            return CreatureCatalog.Current.Select(c => new BookEntry
            {
                Id = CompendiumBookRules.IdFor(BookKind.Creature, c.Prefab),
                Kind = BookKind.Creature,
                Name = c.DisplayName,
                Prefab = c.Prefab,
                Group = c.Biome,
                Detail = c.Faction,
                Known = CompendiumRules.IsDiscovered(saved, c.Prefab)
            }).ToList();
        }

        private static void BuildEntryDetail(Transform parent, BookEntry entry)
        {
            CreatureCatalog.Refresh();
            // Prefab match is exact and case-sensitive here. BuildList matches rows with
            // OrdinalIgnoreCase.
            var creature = CreatureCatalog.Current.FirstOrDefault(c => c.Prefab == entry.Prefab);
            if (creature != null)
            {
                BuildCreaturePage(parent, creature);
            }
        }

        public static void Toggle()
        {
            if (IsOpen)
            {
                Close();
                return;
            }
            Open();
        }

        /// <summary>
        /// A null or empty prefab keeps any earlier request in _wanted. That request is then used
        /// by the next BuildBody.
        /// </summary>
        public static void Open(string prefab = null)
        {
            if (!_live)
            {
                return;
            }
            if (!string.IsNullOrEmpty(prefab))
            {
                // Only a non-empty prefab replaces the pending selection.
                _wanted = prefab;
            }
            CompendiumHost.Open(TabId);
        }

        public static void Close()
        {
            CompendiumHost.Close();
        }

        private static void Cleanup()
        {
            // Dropping the references makes BuildList and BuildPage return early until new
            // containers are set.
            _list = null;
            _page = null;
        }

        public static void Refresh()
        {
            // Nothing is rebuilt while the window is closed. The list and page are built again
            // when it next opens.
            if (!IsOpen)
            {
                return;
            }
            BuildList();
            BuildPage();
        }

        private static void BuildBody(RectTransform host)
        {
            // Converts the pending prefab into the creature entry id so the catalog opens on it. A
            // null _wanted passes null.
            CompendiumHost.BuildCatalog(host, TabId, _wanted == null ? null : CompendiumBookRules.IdFor(BookKind.Creature, _wanted));
            // Consumed, so a later open with no prefab does not jump back to the same creature.
            _wanted = null;
        }

        private static RectTransform Column(Transform parent, string name, float width)
        {
            RectTransform box = Stack(parent, name, false, 0f);
            LayoutElement sizing = box.gameObject.AddComponent<LayoutElement>();
            // A positive width fixes the column width. Zero or less makes it take leftover space
            // through flexibleWidth.
            if (width > 0f)
            {
                sizing.preferredWidth = sizing.minWidth = width;
            }
            else
            {
                sizing.flexibleWidth = 1f;
            }
            sizing.preferredHeight = sizing.minHeight = BodyHeight;
            return box;
        }

        private static RectTransform Stack(Transform parent, string name, bool horizontal, float spacing)
        {
            GameObject box = new GameObject(name, typeof(RectTransform));
            box.transform.SetParent(parent, false);
            // Rows align children middle-left and do not stretch their width. Columns align
            // upper-left and force children to full width.
            HorizontalOrVerticalLayoutGroup layout = horizontal
                ? box.AddComponent<HorizontalLayoutGroup>()
                : box.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing;
            layout.childAlignment = horizontal ? TextAnchor.MiddleLeft : TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = !horizontal;
            layout.childForceExpandHeight = false;
            return (RectTransform)box.transform;
        }

        private static void Space(Transform parent, float height)
        {
            GameObject gap = new GameObject("Gap", typeof(RectTransform));
            gap.transform.SetParent(parent, false);
            LayoutElement sizing = gap.AddComponent<LayoutElement>();
            sizing.preferredHeight = sizing.minHeight = height;
        }

        private static Image Icon(Transform parent, Sprite sprite, float size)
        {
            GameObject box = new GameObject("Icon", typeof(RectTransform));
            box.transform.SetParent(parent, false);
            LayoutElement sizing = box.AddComponent<LayoutElement>();
            sizing.preferredWidth = sizing.minWidth = size;
            sizing.preferredHeight = sizing.minHeight = size;
            Image image = box.AddComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;
            SetIcon(image, sprite);
            return image;
        }

        private static void SetIcon(Image image, Sprite sprite)
        {
            if (image == null)
            {
                return;
            }
            image.sprite = sprite;
            // A null sprite also turns the image transparent, so an empty icon slot shows nothing
            // instead of a white square.
            image.color = sprite != null ? Color.white : Color.clear;
        }

        private static TextMeshProUGUI Label(Transform parent, string name, string value, float size, Color color, bool bold, TextAlignmentOptions align)
        {
            // The Body text role is applied first, so size, color and alignment passed in override
            // it. The bold flag is not applied here.
            TextMeshProUGUI text = Kit.Label(parent, name, value);
            Theme.StyleText(text, TextRole.Body);
            text.fontSize = size;
            text.color = color;
            text.alignment = align;
            return text;
        }

        private static void BuildList()
        {
            if (_list == null)
            {
                return;
            }
            _list.Clear();
            // Null when no local player exists. CompendiumRules.Load and IsDiscovered receive that
            // null.
            var saved = Player.m_localPlayer != null ? Player.m_localPlayer.m_customData : null;
            Func<string, bool> visible = prefab => _visible.Contains(prefab);
            var groups = CompendiumRules.GroupByBiome(CreatureCatalog.Current);
            // Groups are emitted in the order of CompendiumRules.Groups, not the order of the
            // catalog. A biome missing from that list never shows.
            foreach (string group in CompendiumRules.Groups)
            {
                List<CreatureDef> creatures;
                // A group is skipped when it has no creatures or none of them pass the visibility
                // check. Its header then never appears with a zero count.
                if (!groups.TryGetValue(group, out creatures) || creatures.Count == 0)
                {
                    continue;
                }
                int seen = CompendiumRules.CountSeen(creatures, visible);
                if (seen == 0)
                {
                    continue;
                }
                _list.AddGroup(group, seen);
                // SeenFirst sets the order, and the visibility check is repeated, so only visible
                // creatures get rows.
                foreach (CreatureDef creature in CompendiumRules.SeenFirst(creatures, visible))
                {
                    if (!visible(creature.Prefab))
                    {
                        continue;
                    }
                    // Holds this row's creature for the click handler below.
                    CreatureDef picked = creature;
                    KitRow row = _list.AddRow(creature.DisplayName);
                    // Rows with zero kills are drawn faint. The meta text two lines down shows the
                    // same kill count.
                    row.Faint = CompendiumRules.Load(saved, creature.Prefab).Kills == 0;
                    Image icon = Icon(row.Lead, null, IconSize);
                    // Starts with a blank icon. The callback writes to the same Image, so a sprite
                    // delivered through it also lands on this row.
                    SetIcon(icon, Compendium.GetCreatureIcon(creature, sprite => SetIcon(icon, sprite)));
                    row.Meta = CompendiumRules.Load(saved, creature.Prefab).Kills.ToString(CultureInfo.InvariantCulture);
                    // Case-insensitive prefab comparison keeps the highlight on the chosen
                    // creature after a rebuild.
                    row.Selected = _selectedCreature != null && string.Equals(_selectedCreature.Prefab, creature.Prefab, StringComparison.OrdinalIgnoreCase);
                    // A click selects the creature, marks its entry read and rebuilds both list
                    // and page. The new row is then highlighted and its page shown.
                    row.OnClick = delegate
                    {
                        _selectedCreature = picked;
                        CompendiumHost.MarkRead(CompendiumBookRules.IdFor(BookKind.Creature, picked.Prefab));
                        Refresh();
                    };
                }
            }
        }

        private static void BuildPage()
        {
            if (_page == null)
            {
                return;
            }
            _page.Clear();
            // The page is cleared first, so deselecting leaves it blank.
            if (_selectedCreature == null)
            {
                return;
            }
            BuildCreaturePage(_page.Content, _selectedCreature);
        }

        private static void BuildCreaturePage(Transform page, CreatureDef creature)
        {
            var saved = Player.m_localPlayer != null ? Player.m_localPlayer.m_customData : null;
            bool seen = CompendiumRules.IsDiscovered(saved, creature.Prefab);
            // Undiscovered creatures get no content at all. The caller's container stays empty.
            if (!seen)
            {
                return;
            }
            CreatureRecord stats = CompendiumRules.Load(saved, creature.Prefab);
            RectTransform head = Stack(page, "Head", true, 12f);
            KitSlot trophy = Kit.Slot(head, SlotSize.Strip);
            trophy.Icon = seen ? Compendium.GetCreatureIcon(creature, sprite => { if (trophy != null) trophy.Icon = sprite; }) : null;
            // The trophy slot is dimmed with zero kills, or when CreaturePortraitRules.Dim says so
            // for the trophy prefab and whether the player has it.
            trophy.Dimmed = stats.Kills == 0 || seen && CreaturePortraitRules.Dim(creature.TrophyPrefab, Compendium.HasTrophy(creature.TrophyPrefab));
            RectTransform texts = Stack(head, "Texts", false, 2f);
            texts.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // Zero minimum and preferred width with flexibleWidth 1 lets the name column shrink
            // and wrap, instead of pushing the trophy slot aside.
            LayoutElement textBounds = texts.GetComponent<LayoutElement>(); textBounds.minWidth = textBounds.preferredWidth = 0f;
            Kit.WrapText(Label(texts, "Name", creature.DisplayName, Theme.TextSize(TextRole.Title), Theme.Text, false, TextAlignmentOptions.Left));
            // Shows "Biome · Faction", or just the biome when the faction is empty.
            Kit.WrapText(Label(texts, "Biome", string.IsNullOrEmpty(creature.Faction) ? creature.Biome : creature.Biome + " · " + creature.Faction, Theme.TextSize(TextRole.Small), Theme.TextDim, false, TextAlignmentOptions.Left));
            Space(page, 12f);
            KitWrap figures = Kit.Wrap(page);
            figures.LineHeight = 72f;
            Figure(figures.transform, Lang.T("creatures.kills", "Kills"), stats.Kills.ToString(CultureInfo.InvariantCulture));
            Figure(figures.transform, Lang.T("creatures.elite_kills", "Elite kills"), stats.EliteKills.ToString(CultureInfo.InvariantCulture));
            // A negative FirstSeenDay shows a dash. Day 3, for example, goes through the
            // "creatures.day" template with "3".
            Figure(figures.transform, Lang.T("creatures.first_seen", "First seen"), stats.FirstSeenDay < 0 ? "—" : Lang.T("creatures.day", "Day {0}", stats.FirstSeenDay.ToString(CultureInfo.InvariantCulture)));
            // The first-kill figure only appears when FirstDay is above zero.
            if (stats.FirstDay > 0)
            {
                Figure(figures.transform, Lang.T("creatures.first_kill", "First kill"), CompendiumRules.FirstSeenText(stats.FirstDay));
            }
            Figure(figures.transform, Lang.T("creatures.highest", "Highest"), CompendiumRules.LevelText(CompendiumRules.Highest(stats.Levels)));
            List<DropInfo> drops = CompendiumRules.OrderDrops(Compendium.GetDropsFor(creature.Prefab));
            // Only drops whose item is a known material stay. The section count below is taken
            // after this filter, so unknown drops neither show nor count.
            drops.RemoveAll(drop => !KnownDrop(drop.PrefabName));
            Section(page, "Drops", drops.Count.ToString(CultureInfo.InvariantCulture));
            foreach (DropInfo drop in drops)
            {
                DropRow(page, drop);
            }
            List<BodyRow> body = Compendium.GetBody(creature.Prefab);
            if (body.Count > 0)
            {
                Section(page, "Body", null);
                StatGrid grid = new StatGrid(page);
                foreach (BodyRow row in body)
                {
                    // The sign of Tone picks the tone: positive is Good, negative Bad, zero
                    // Normal.
                    grid.Add(row.Label, row.Value, row.Tone > 0 ? StatMath.Tone.Good : (row.Tone < 0 ? StatMath.Tone.Bad : StatMath.Tone.Normal));
                }
            }
            List<MutationDef> eligible = CompendiumRules.EligibleMutations(creature.BiomeMask);
            // Header shows mutations seen against those eligible for the creature's biome mask.
            Section(page, Lang.T("creatures.mutations_seen", "Mutations seen"), CompendiumRules.SeenText(CompendiumRules.CountMutationsSeen(eligible, stats.Mutations), eligible.Count));
            foreach (MutationDef mutation in eligible)
            {
                int count;
                // A chip is only added for eligible mutations recorded with a count above zero.
                // Missing or non-positive counts are skipped.
                if (!stats.Mutations.TryGetValue(mutation.Id, out count) || count <= 0)
                {
                    continue;
                }
                KitStat chip = Kit.Stat(page, mutation.ShownName, "×" + count.ToString(CultureInfo.InvariantCulture));
                MutationTooltip.Attach(chip.gameObject, () => new[] { mutation.Id });
            }
            Section(page, Lang.T("creatures.elites_seen", "Elites seen"), null);
            StatGrid levels = new StatGrid(page);
            // Levels run from 1 to LevelCount and are stored from index 0, so level 1 reads
            // Levels[0].
            for (int i = 1; i <= CreatureRecord.LevelCount; i++)
            {
                levels.Add(CompendiumRules.LevelText(i), stats.Levels[i - 1].ToString(CultureInfo.InvariantCulture), StatMath.Tone.Normal);
            }
        }

        private static void Section(Transform page, string label, string meta)
        {
            // The 16-unit gap before and the 4-unit gap after keep every section header spaced the
            // same way.
            Space(page, 16f);
            Kit.Section(page, label, meta, true);
            Space(page, 4f);
        }

        private static void Figure(Transform parent, string label, string value)
        {
            GameObject box = new GameObject("Figure", typeof(RectTransform));
            box.transform.SetParent(parent, false);
            RoundedBox chrome = RoundedBox.Attach(box, false);
            chrome.Fill.color = Theme.Raised;
            chrome.Border.color = Theme.Line;
            chrome.Refresh();
            VerticalLayoutGroup layout = box.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 8, 8);
            layout.spacing = 4f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            TextMeshProUGUI heading = Kit.Label(box.transform, "Label", label);
            Theme.StyleText(heading, TextRole.SmallTitle);
            TextMeshProUGUI shown = Label(box.transform, "Value", value, Theme.TextSize(TextRole.Body), Theme.Text, true, TextAlignmentOptions.Left);
            LayoutElement sizing = box.AddComponent<LayoutElement>();
            // The box is as wide as its wider text, rounded up, plus 20 for the 10 + 10 horizontal
            // padding. A label 48.3 wide over a value 30 wide gives ceil(48.3) + 20 = 69.
            sizing.minWidth = sizing.preferredWidth = Mathf.Ceil(Mathf.Max(heading.GetPreferredValues(label).x, shown.GetPreferredValues(value).x)) + 20f;
        }

        private static bool KnownDrop(string prefab)
        {
            // Any missing link in the chain gives null: no ObjectDB, unknown prefab, no ItemDrop,
            // or no item data.
            var shared = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            // Without a local player, every drop counts as unknown and is hidden.
            return shared != null && Player.m_localPlayer != null && Player.m_localPlayer.IsKnownMaterial(shared.m_name);
        }

        private static void DropRow(Transform parent, DropInfo drop)
        {
            RectTransform row = Stack(parent, "Drop", true, 10f);
            row.gameObject.AddComponent<LayoutElement>().minHeight = RowHeight;
            Icon(row, Compendium.GetItemIcon(drop.PrefabName), IconSize);
            Kit.WrapText(Label(row, "Name", drop.Name, Theme.TextSize(TextRole.Small), Theme.Text, false, TextAlignmentOptions.MidlineLeft));
            KitProgress chance = Kit.Progress(row, KitProgress.Kind.Chance);
            chance.Accent = false;
            chance.Set(drop.Chance);
            LayoutElement sizing = chance.GetComponent<LayoutElement>();
            sizing.flexibleWidth = 1f;
            // The chance bar takes spare width but never drops below 32 units.
            sizing.preferredWidth = sizing.minWidth = 32f;
            TextMeshProUGUI amount = Label(row, "Chance", drop.FormatChanceAndAmount(), Theme.TextSize(TextRole.Small), Theme.TextDim, false, TextAlignmentOptions.MidlineRight);
            LayoutElement amountSize = amount.gameObject.AddComponent<LayoutElement>();
            // The amount label is pinned to its measured text width so the flexible bar cannot
            // squeeze it.
            amountSize.minWidth = amountSize.preferredWidth = amount.GetPreferredValues(amount.text).x;
        }

        /// <summary>
        /// Lays stats out in two columns, filled alternately.
        /// </summary>
        private sealed class StatGrid
        {
            private readonly RectTransform _left;
            private readonly RectTransform _right;
            private int _count;

            public StatGrid(Transform parent)
            {
                // IconSize doubles as the gap between the two columns.
                RectTransform grid = Stack(parent, "Stats", true, IconSize);
                HorizontalLayoutGroup layout = grid.GetComponent<HorizontalLayoutGroup>();
                layout.childForceExpandWidth = true;
                layout.childAlignment = TextAnchor.UpperLeft;
                _left = Stack(grid, "Left", false, 0f);
                _right = Stack(grid, "Right", false, 0f);
            }

            public void Add(string label, string value, StatMath.Tone tone)
            {
                // Even positions go to the left column and odd ones to the right. Items 0, 1, 2
                // land left, right, left.
                KitStat stat = Kit.Stat(_count++ % 2 == 0 ? _left : _right, label, value);
                stat.Set(value, null, tone);
            }
        }
    }
}
