using System;
using System.Collections.Generic;
using System.IO;

namespace Calmedor.Localization
{
    /// <summary>
    /// The texts of the user interface in one language, read as <c>Dynamic[key]</c>. A language's table is the
    /// file Lang.&lt;language&gt;.txt beside the program, one entry a line: the key, '=', the text. A language without a table falls back to English; a key without a text reads as the key.
    /// </summary>
    public static class XamlLocalization
    {
        public static LocalizedTexts Dynamic { get; } = new LocalizedTexts();

        public static void Set(string language)
        {
            string folder = Path.GetDirectoryName(typeof(XamlLocalization).Assembly.Location);
            string file = Path.Combine(folder, "Lang." + language + ".txt");
            if (!File.Exists(file))
                file = Path.Combine(folder, "Lang.en.txt");
            var texts = new Dictionary<string, string>(StringComparer.Ordinal);
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    int split = line.IndexOf('=');
                    if (split > 0)
                        texts[line.Substring(0, split)] = line.Substring(split + 1);
                }
            }
            Dynamic.Replace(texts);
        }
    }

    public class LocalizedTexts
    {
        private Dictionary<string, string> texts = new Dictionary<string, string>();

        public object this[string key]
        {
            get
            {
                string text;
                return texts.TryGetValue(key, out text) ? text : key;
            }
        }

        internal void Replace(Dictionary<string, string> newTexts)
        {
            texts = newTexts;
        }
    }
}
