using System.Collections.Generic;
using System.IO;

namespace BrigadeModMenu;

/// <summary>
/// The chosen language's translations, read from UserData/BrigadeModMenu/&lt;Language&gt;.txt, a
/// file of English=Translation lines.
/// </summary>
public static class Lang
{
    private static Dictionary<string, string> _texts = new Dictionary<string, string>();

    /// <summary>
    /// Goes up by one each time a language is loaded, so callers know to translate again.
    /// </summary>
    public static int Version { get; private set; }

    public static string T(string english) => _texts.TryGetValue(english, out string text) ? text : english;

    internal static void Load(string language)
    {
        var texts = new Dictionary<string, string>();
        string path = Path.Combine("UserData", "BrigadeModMenu", language + ".txt");
        // Without a file every text stays English.
        if (File.Exists(path))
        {
            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                if (split > 0)
                {
                    texts[line.Substring(0, split)] = line.Substring(split + 1);
                }
            }
        }
        _texts = texts;
        Version++;
    }
}
