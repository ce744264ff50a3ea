// Stand-in for the CyriBex.UI kit (Kit and its parts, Glyphs): plain GameObjects holding what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.UI
{
    public class KitPart : MonoBehaviour
    {
        public Transform Content => transform;
    }

    public class KitPanel : KitPart { public string Title; public float Width; public bool Hud; }

    public class KitList : KitPart
    {
        public float Height; public bool Bare;
        public void Clear() { for (int i = transform.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(transform.GetChild(i).gameObject); }
        public KitSection AddGroup(string title, int count) => Kit.Section(transform, title, count.ToString(System.Globalization.CultureInfo.InvariantCulture), true);
        public KitRow AddRow(string text)
        {
            var row = new GameObject(text).AddComponent<KitRow>();
            row.transform.SetParent(transform, false);
            row.Label = Kit.Label(row.transform, "Label", text);
            row.Lead = new GameObject("Lead").transform;
            row.Lead.SetParent(row.transform, false);
            return row;
        }
    }

    public class KitWrap : KitPart { public float LineHeight; }

    public class KitRow : KitPart
    {
        public TextMeshProUGUI Label; public TextMeshProUGUI Value; public Transform Lead;
        public bool Faint; public string Meta; public bool Selected; public Action OnClick;
    }
    public class KitSection : KitPart { public string Title; public string Meta; public bool Open; }

    public class KitStat : KitPart
    {
        public TextMeshProUGUI Label; public TextMeshProUGUI Value;
        public StatMath.Tone Tone;
        public void Set(string value) { if (Value != null) Value.text = value; }
        public void Set(string value, string hint, StatMath.Tone tone) { Set(value); Tone = tone; }
    }

    public class KitToggle : KitPart
    {
        public string Label; public bool Value; public bool Locked; public Action<bool> OnChanged;
        public void SetValueWithoutNotify(bool value) => Value = value;
        public void Set(bool value) { if (Locked || Value == value) return; Value = value; OnChanged?.Invoke(value); }
    }

    public class KitGrid : KitPart
    {
        public int Columns; private int _next;
        public Transform Next() { var cell = new GameObject("Cell" + _next++); cell.transform.SetParent(transform, false); return cell.transform; }
    }

    public class KitProgress : KitPart
    {
        public enum Kind { Bar, Chance }
        public Kind Style; public float Value; public bool Accent = true;
        public void Set(float value) => Value = value;
    }

    public enum SlotSize { Small, Strip, Large }
    public class KitSlot : KitPart { public SlotSize Size; public Sprite Icon; public bool Dimmed; }

    public static class Kit
    {
        private static T Part<T>(Transform parent, string name) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        public static KitPanel Window(string title, float width) { var p = Part<KitPanel>(null, title); p.Title = title; p.Width = width; return p; }
        public static KitPanel Panel(Transform parent, string title, float width) { var p = Part<KitPanel>(parent, title); p.Title = title; p.Width = width; return p; }
        public static KitList List(Transform parent, float height) { var l = Part<KitList>(parent, "List"); l.Height = height; return l; }
        public static KitGrid Grid(Transform parent, int columns) { var g = Part<KitGrid>(parent, "Grid"); g.Columns = columns; return g; }
        public static KitWrap Wrap(Transform parent) => Part<KitWrap>(parent, "Wrap");

        public static TextMeshProUGUI Label(Transform parent, string name, string text)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var label = go.AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        public static readonly HashSet<TextMeshProUGUI> Wrapped = new HashSet<TextMeshProUGUI>();
        public static TextMeshProUGUI WrapText(TextMeshProUGUI text) { Wrapped.Add(text); return text; }

        public static KitSection Section(Transform parent, string title, string meta = null, bool open = true)
        { var s = Part<KitSection>(parent, title); s.Title = title; s.Meta = meta; s.Open = open; return s; }

        public static KitStat Stat(Transform parent, string label, string value)
        { var s = Part<KitStat>(parent, label); s.Label = Label(s.transform, "Label", label); s.Value = Label(s.transform, "Value", value); return s; }

        public static KitToggle Toggle(Transform parent, string label, bool value, Action<bool> changed)
        { var t = Part<KitToggle>(parent, label); t.Label = label; t.Value = value; t.OnChanged = changed; return t; }

        public static KitPart Button(Transform parent, string label, Action press, bool primary = true)
        { var b = Part<KitPart>(parent, label); Label(b.transform, "Label", label); return b; }

        public static KitProgress Progress(Transform parent, KitProgress.Kind kind) { var p = Part<KitProgress>(parent, "Progress"); p.Style = kind; return p; }

        public static KitSlot Slot(Transform parent, SlotSize size) { var s = Part<KitSlot>(parent, "Slot"); s.Size = size; return s; }

        public static string Word(string key, string text) => text;
    }

    // The HUD root the module's windows hang under: a canvas made on first use.
    public static class Root
    {
        private static Canvas _canvas;
        public static Canvas Canvas => _canvas != null ? _canvas : (_canvas = new GameObject("CyriBex.UI").AddComponent<Canvas>());
        public static Transform Transform => Canvas.transform;
    }

    public static class Glyphs
    {
        public static readonly Dictionary<string, Sprite> Known = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        public static Sprite Get(string name) => name != null && Known.TryGetValue(name, out Sprite s) ? s : null;
        public static Sprite GetDamage(string path) => Get(path);
    }
}
