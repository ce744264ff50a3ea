// Stand-in for the game's Localization class (the host game is not here).
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    public static Localization instance = new Localization();
    public string m_language = "English";
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string text) { m_translations[key] = text; }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Groups[1].Value);
    }
}
