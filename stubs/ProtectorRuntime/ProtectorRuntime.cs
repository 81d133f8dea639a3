// Stand-in for the code protector's runtime that vpnlib calls: its string table (ResourceHost.ResourceStrings)
// and its start-up calls. The product's table is not in the source: the table is read from a plain file,
// ResourceStrings.txt, beside this assembly, one entry a line: the id, '=', the rest of the line as the text.
// An id that is not in the table throws.
using System;
using System.Collections.Generic;
using System.IO;

namespace ResourceHost
{
    public static class ResourceStrings
    {
        public const string FileName = "ResourceStrings.txt";
        static readonly object sync = new object();
        static Dictionary<int, string> table;

        /// <summary>The text stored under <paramref name="id"/>; throws when the table has no such id.</summary>
        public static string GetString(int id)
        {
            string text;
            if (!Load().TryGetValue(id, out text))
                throw new KeyNotFoundException("String " + id + " is not in " + FileName);
            return text;
        }

        internal static Dictionary<int, string> Load()
        {
            lock (sync)
            {
                if (table != null)
                    return table;
                // CodeBase, not Location: under shadow copying (test runners) Location is the copy's folder.
                var assembly = new Uri(typeof(ResourceStrings).Assembly.CodeBase).LocalPath;
                var path = Path.Combine(Path.GetDirectoryName(assembly), FileName);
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

namespace BootstrapHost
{
    public static class Bootstrapper
    {
        /// <summary>The protector's start-up: loads the string table.</summary>
        public static void kLjw4iIsCLsZtxc4lksN0j()
        {
            ResourceHost.ResourceStrings.Load();
        }
    }
}

namespace Bootstrap
{
    public static class BootstrapRunner
    {
        /// <summary>The protector's second start-up call: the stand-in has nothing to do here.</summary>
        public static void A9aIJmrzASucf()
        {
        }
    }
}
