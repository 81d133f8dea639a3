using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace Calmedor.Localization
{
    /// <summary>
    /// The texts of the user interface in one language, for code (<c>Dynamic[key]</c>) and for XAML bindings to
    /// <c>Dynamic</c>. A language's table is the file Lang.&lt;language&gt;.txt beside the program, one entry a line:
    /// the key, '=', the text. A language without a table falls back to English; a key without a text reads as the key.
    /// </summary>
    public static class XamlLocalization
    {
        public const string FallbackLanguage = "en";

        public static LocalizedTexts Dynamic { get; } = new LocalizedTexts();

        public static void Set(string language)
        {
            string folder = Path.GetDirectoryName(typeof(XamlLocalization).Assembly.Location);
            string file = Path.Combine(folder, "Lang." + language + ".txt");
            if (!File.Exists(file))
                file = Path.Combine(folder, "Lang." + FallbackLanguage + ".txt");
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

    public class LocalizedTexts : INotifyPropertyChanged
    {
        private volatile Dictionary<string, string> texts = new Dictionary<string, string>();

        public event PropertyChangedEventHandler PropertyChanged;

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
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs("Item[]"));
        }
    }
}
