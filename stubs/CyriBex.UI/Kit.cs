// Stand-in for the CyriBex.UI kit (Kit and its parts, Glyphs): plain GameObjects holding what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace CyriBex.UI
{
    public class KitPart : MonoBehaviour
    {
        public Transform Content => transform;
    }

    public class KitPanel : KitPart { public string Title; public float Width; }
    public class KitList : KitPart { public float Height; }
    public class KitWrap : KitPart { }
    public class KitRow : KitPart { public TextMeshProUGUI Label; public TextMeshProUGUI Value; }
    public class KitSection : KitPart { public string Title; public string Meta; public bool Open; }

    public class KitStat : KitPart
    {
        public TextMeshProUGUI Label; public TextMeshProUGUI Value;
        public void Set(string value) { if (Value != null) Value.text = value; }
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
        public Kind Style; public float Value;
    }

    public enum SlotSize { Small, Strip, Large }
    public class KitSlot : KitPart { public SlotSize Size; public UnityEngine.UI.Image Icon; }

    public static class Kit
    {
        private static T Part<T>(Transform parent, string name) where T : Component
        {
            var go = new GameObject(name);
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

        public static KitSection Section(Transform parent, string title, string meta, bool open)
        { var s = Part<KitSection>(parent, title); s.Title = title; s.Meta = meta; s.Open = open; return s; }

        public static KitStat Stat(Transform parent, string label, string value)
        { var s = Part<KitStat>(parent, label); s.Label = Label(s.transform, "Label", label); s.Value = Label(s.transform, "Value", value); return s; }

        public static KitToggle Toggle(Transform parent, string label, bool value, Action<bool> changed)
        { var t = Part<KitToggle>(parent, label); t.Label = label; t.Value = value; t.OnChanged = changed; return t; }

        public static KitPart Button(Transform parent, string label, Action press, bool primary = true)
        { var b = Part<KitPart>(parent, label); Label(b.transform, "Label", label); return b; }

        public static KitProgress Progress(Transform parent, KitProgress.Kind kind) { var p = Part<KitProgress>(parent, "Progress"); p.Style = kind; return p; }

        public static KitSlot Slot(Transform parent, SlotSize size) { var s = Part<KitSlot>(parent, "Slot"); s.Size = size; return s; }

        public static string Word(string text) => text;
    }

    public static class Glyphs
    {
        public static readonly Dictionary<string, Sprite> Known = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        public static Sprite Get(string name) => name != null && Known.TryGetValue(name, out Sprite s) ? s : null;
        public static Sprite GetDamage(string path) => Get(path);
    }
}
