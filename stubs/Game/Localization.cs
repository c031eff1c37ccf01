// Stand-in for the game's localization: $keys replaced by the words of the selected language.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    public static Localization instance;

    // Keys without the leading $.
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    internal string m_language = "English";

    private static readonly Regex s_key = new Regex(@"\$(\w+)");

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    // Each $key with a word is replaced by it; the rest is left as it is.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return s_key.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}
