// Stand-in for the CyriBex.Core compendium host and book helpers (CompendiumHost, CompendiumFilter, CompendiumBookRules, BookKind, BookEntry, StatMath, DurationText, key bindings, icons and display names): tabs and entries held in memory; icons are whatever the game objects carry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace CyriBex.Core
{
    public enum BookKind { Creature, Item, Boss, Mutation }

    public class BookEntry
    {
        public string Id { get; set; }
        public BookKind Kind { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public bool Known { get; set; }
        public string Name { get; set; }
        public string Prefab { get; set; }
        public string Group { get; set; }
        public string Detail { get; set; }
        public bool ReferenceOnly { get; set; }
    }

    public sealed class CompendiumFilter
    {
        public CompendiumFilter(string all, string[] options, Func<BookEntry, int, bool> matches) { All = all; Options = options; Matches = matches; }
        public string All { get; }
        public string[] Options { get; }
        public Func<BookEntry, int, bool> Matches { get; }
    }

    // The compendium window: tabs with their builders and entry readers, entry detail builders by kind, and the read marks.
    public static class CompendiumHost
    {
        public sealed class Tab
        {
            public string Id, Title; public Action<RectTransform> Build; public Action Cleanup;
            public Func<List<BookEntry>> Entries; public Func<bool> Enabled; public bool Catalog; public Func<IEnumerable<BookEntry>> Steps;
        }

        public static readonly List<Tab> Tabs = new List<Tab>();
        public static readonly Dictionary<BookKind, Action<Transform, BookEntry>> Details = new Dictionary<BookKind, Action<Transform, BookEntry>>();
        public static readonly HashSet<string> Read = new HashSet<string>(StringComparer.Ordinal);
        public static string OpenTab { get; private set; }
        public static bool IsOpen => OpenTab != null;

        public static void AddTab(string id, string title, Action<RectTransform> build, Action cleanup, Func<List<BookEntry>> entries, Func<bool> enabled, bool catalog = false, Func<IEnumerable<BookEntry>> steps = null)
        {
            Tabs.RemoveAll(t => t.Id == id);
            Tabs.Add(new Tab { Id = id, Title = title, Build = build, Cleanup = cleanup, Entries = entries, Enabled = enabled, Catalog = catalog, Steps = steps });
        }

        public static void AddEntryDetail(BookKind kind, Action<Transform, BookEntry> build) => Details[kind] = build;

        // Opens the window on an enabled tab and builds its body.
        public static void Open(string id)
        {
            Tab tab = Tabs.Find(t => t.Id == id);
            if (tab == null || tab.Enabled != null && !tab.Enabled()) return;
            if (OpenTab != null) Close();
            OpenTab = id;
            var body = new GameObject(id).AddComponent<RectTransform>();
            tab.Build?.Invoke(body);
        }

        public static void Close()
        {
            Tab tab = Tabs.Find(t => t.Id == OpenTab);
            OpenTab = null;
            tab?.Cleanup?.Invoke();
        }

        public static void MarkRead(string id) => Read.Add(id);
        // Entries of the open tab are read again.
        public static void RefreshEntries() => Tabs.Find(t => t.Id == OpenTab)?.Entries?.Invoke();

        // A catalog tab lists its entries; the selected one gets its kind's detail.
        public static void BuildCatalog(RectTransform host, string tab, string selectedId)
        {
            Tab found = Tabs.Find(t => t.Id == tab);
            if (found?.Entries == null) return;
            foreach (BookEntry entry in found.Entries())
                if (entry.Id == selectedId && Details.TryGetValue(entry.Kind, out var detail)) detail(host, entry);
        }

        // A reference tab: its entries, grouped, with filters and a guide section.
        public static void BuildReference(RectTransform parent, string tab, Func<List<BookEntry>> entries, (string Name, string Hex)[] groups, CompendiumFilter[] filters, string guideTitle, Action<Transform> buildGuide)
        {
            var guide = new GameObject(guideTitle).transform;
            guide.SetParent(parent, false);
            buildGuide?.Invoke(guide);
        }
    }

    // Key bindings by id; the binding holds its default key and the action.
    public static class Keys
    {
        public static readonly Dictionary<string, KeyValuePair<string, Action>> Bound = new Dictionary<string, KeyValuePair<string, Action>>(StringComparer.Ordinal);
        public static void Register(string id, string defaultKey, Action pressed) => Bound[id] = new KeyValuePair<string, Action>(defaultKey, pressed);
    }

    // Sprites bundled with the module, by name; none are bundled here.
    public static class AssetSprites
    {
        public static readonly Dictionary<string, Sprite> Known = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        public static Sprite Get(string name) => name != null && Known.TryGetValue(name, out Sprite s) ? s : null;
    }

    // A baked creature portrait: nothing is drawn, so the placeholder stands.
    public static class IconBake
    {
        public static Sprite RequestCreature(string prefab, int size, Sprite placeholder, Action<Sprite> ready) => placeholder;
    }

    public static class ItemIcons
    {
        public static Sprite Default(ItemDrop item) { var icons = item?.m_itemData?.m_shared?.m_icons; return icons != null && icons.Length > 0 ? icons[0] : null; }
    }

    public static class DisplayNameRules
    {
        // The localized text, unless localization gave nothing or left the token as it was.
        public static string Resolve(string localized, string token)
            => string.IsNullOrEmpty(localized) || localized == token ? CompendiumBookRules.SplitWords((token ?? "").TrimStart('$')) : localized;
    }

    public static class CompendiumBookRules
    {
        public static string IdFor(BookKind kind, string key) => kind.ToString().ToLowerInvariant() + ":" + key;

        // "GreydwarfShaman" becomes "Greydwarf Shaman"; underscores become spaces.
        public static string SplitWords(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw ?? "";
            var text = new StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '_') { text.Append(' '); continue; }
                if (i > 0 && char.IsUpper(c) && char.IsLower(raw[i - 1])) text.Append(' ');
                text.Append(c);
            }
            return text.ToString();
        }
    }

    public static class StatMath
    {
        public enum Tone { Normal, Good, Bad }
    }
}

namespace CyriBex.UI
{
    using System.Globalization;

    public static class DurationText
    {
        public static string Format(float seconds)
            => seconds >= 60f ? (seconds / 60f).ToString("0.#", CultureInfo.InvariantCulture) + " min" : seconds.ToString("0.#", CultureInfo.InvariantCulture) + " s";
    }
}
