// Stand-in for the CyriBex.Core look (Theme, TextRole, HudText, HudParts, HudShell, TipParts, RoundedBox): colours and sizes held as values; nothing is drawn.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace CyriBex.Core
{
    public enum TextRole { Body, Small, SmallTitle, Title, Item, DisplaySmall, Label }

    public static class Theme
    {
        public static Color Text = new Color(0.92f, 0.9f, 0.85f, 1f);
        public static Color TextDim = new Color(0.65f, 0.63f, 0.6f, 1f);
        public static Color Heading = new Color(1f, 0.85f, 0.55f, 1f);
        public static Color Accent = new Color(1f, 0.7f, 0.25f, 1f);
        public static string AccentHex = "#FFB340";
        public static Color Good = new Color(0.45f, 0.85f, 0.45f, 1f);
        public static Color Bad = new Color(0.9f, 0.35f, 0.3f, 1f);
        public static Color Health = new Color(0.8f, 0.2f, 0.2f, 1f);
        public static Color Track = new Color(0.1f, 0.1f, 0.1f, 0.8f);
        public static Color PanelHud = new Color(0.05f, 0.05f, 0.06f, 0.75f);
        public static Color Border = new Color(0.4f, 0.35f, 0.28f, 1f);
        public static Color Line = new Color(0.3f, 0.28f, 0.25f, 1f);
        public static Color Raised = new Color(0.12f, 0.12f, 0.13f, 0.9f);
        public static float Radius = 6f;

        public static float TextSize(TextRole role)
        {
            switch (role)
            {
                case TextRole.Title: return 22f;
                case TextRole.SmallTitle: return 16f;
                case TextRole.Item: return 15f;
                case TextRole.Small: return 12f;
                case TextRole.DisplaySmall: return 18f;
                default: return 14f;
            }
        }

        public static readonly Dictionary<TMP_Text, TextRole> Styled = new Dictionary<TMP_Text, TextRole>();
        public static void StyleText(TMP_Text text, TextRole role) { Styled[text] = role; text.fontSize = TextSize(role); text.color = role == TextRole.Small ? TextDim : Text; }
    }

    public static class HudShell
    {
        public static bool Enabled = true;
    }

    public static class HudText
    {
        public static readonly HashSet<TMP_Text> Shadowed = new HashSet<TMP_Text>();
        public static void Style(TMP_Text text, bool bold = false, bool shadow = false) { text.color = Theme.Text; if (shadow) Shadowed.Add(text); }
        public static void StyleChildren(Transform root, bool shadow) { foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true)) Style(text, false, shadow); }
        public static void Shadow(TMP_Text text) => Shadowed.Add(text);
    }

    public sealed class RoundedBox : MonoBehaviour
    {
        public float Radius; public bool Raised; public bool raycastTarget = true;
        private UnityEngine.UI.Image _fill, _border;
        // The fill and the border are child images, made on first use.
        public UnityEngine.UI.Image Fill => _fill != null ? _fill : (_fill = Layer("Fill"));
        public UnityEngine.UI.Image Border => _border != null ? _border : (_border = Layer("Border"));
        public void Refresh() { Fill.raycastTarget = raycastTarget; Border.raycastTarget = raycastTarget; }
        private UnityEngine.UI.Image Layer(string name) { var go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(transform, false); return go.AddComponent<UnityEngine.UI.Image>(); }
        public static RoundedBox Attach(GameObject target, bool raised) { var box = target.AddComponent<RoundedBox>(); box.Raised = raised; box.Radius = Theme.Radius; return box; }
    }

    public static class HudParts
    {
        public static RoundedBox Box(Transform parent, Color fill, Color edge, float radius, float edgeWidth)
        {
            var go = new GameObject("Box", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var box = go.AddComponent<RoundedBox>();
            box.Fill.color = fill; box.Border.color = edge; box.Radius = radius;
            return box;
        }

        public static TextMeshProUGUI Label(Transform parent, string name, string text, float size, float width)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var label = go.AddComponent<TextMeshProUGUI>();
            label.text = text; label.fontSize = size;
            return label;
        }
    }

    public static class TipParts
    {
        public static RectTransform Card(Transform parent, string name, float width)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var card = (RectTransform)go.transform;
            card.sizeDelta = new Vector2(width, card.sizeDelta.y);
            return card;
        }
    }
}
