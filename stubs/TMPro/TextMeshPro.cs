// Stand-in for the TextMeshPro text classes (the engine's text package is not here): text components that hold what is set on them.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Text components only store their settings; GetPreferredValues estimates width as half the
    /// font size per character instead of measuring glyphs.
    /// </summary>
    public enum TextAlignmentOptions { Left, Center, Right, MidlineLeft, Midline, MidlineRight, TopLeft, Top, TopRight }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum FontWeight { Regular = 400, Bold = 700 }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public float fontSize = 14f;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode == TextWrappingModes.Normal; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public bool enableAutoSizing, richText = true;
        public float characterSpacing;
        public FontWeight fontWeight = FontWeight.Regular;
        public FontStyles fontStyle;
        public TMP_FontAsset font;
        public Vector2 GetPreferredValues(string value) => new Vector2((value ?? "").Length * fontSize * 0.5f, fontSize);
        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
