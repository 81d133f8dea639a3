// Stand-in for the code protector's string table that the updater calls (ResourceLookup.Jgcjrkhjup).
// The product's table is not in the source: the table is read from a plain file, ResourceLookup.txt,
// beside this assembly, one entry a line: the id, '=', the rest of the line as the text.
// An id that is not in the table throws.
using System.Collections.Generic;
using System.IO;

namespace wLo7QdjuCa2vw8WJAJc
{
    public static class ResourceLookup
    {
        public const string FileName = "ResourceLookup.txt";
        static readonly object sync = new object();
        static Dictionary<int, string> table;

        /// <summary>The text stored under <paramref name="id"/>; throws when the table has no such id.</summary>
        public static string Jgcjrkhjup(int id)
        {
            string text;
            if (!Load().TryGetValue(id, out text))
                throw new KeyNotFoundException("String " + id + " is not in " + FileName);
            return text;
        }

        static Dictionary<int, string> Load()
        {
            lock (sync)
            {
                if (table != null)
                    return table;
                var path = Path.Combine(Path.GetDirectoryName(typeof(ResourceLookup).Assembly.Location), FileName);
                var entries = new Dictionary<int, string>();
                foreach (var line in File.ReadAllLines(path))
                {
                    var split = line.IndexOf('=');
                    int id;
                    if (split > 0 && int.TryParse(line.Substring(0, split).Trim(), out id))
                        entries[id] = line.Substring(split + 1);
                }
                return table = entries;
            }
        }
    }
}
