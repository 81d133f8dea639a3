// Stand-in for the code protector's runtime: its string tables (ResourceHost.ResourceStrings, which vpnlib calls,
// and ResourceHost.ResourceLookup, which the updater calls) and its start-up calls. The product's tables are
// not in the source: each table is read from a plain file beside this assembly (ResourceStrings.txt,
// ResourceLookup.txt), one entry a line: the id, '=', the rest of the line as the text. An id that is not in the
// table throws.
using System;
using System.Collections.Generic;
using System.IO;

namespace ResourceHost
{
    public static class ResourceStrings
    {
        static readonly StringTable table = new StringTable("ResourceStrings.txt");

        /// <summary>The text stored under <paramref name="id"/>; throws when the table has no such id.</summary>
        public static string GetString(int id)
        {
            return table.Get(id);
        }

        internal static void Load()
        {
            table.Load();
        }
    }

    /// <summary>
    /// One table file beside this assembly, read once on first use.
    /// </summary>
    internal sealed class StringTable
    {
        readonly string fileName;
        readonly object sync = new object();
        Dictionary<int, string> entries;

        public StringTable(string fileName)
        {
            this.fileName = fileName;
        }

        public string Get(int id)
        {
            string text;
            if (!Load().TryGetValue(id, out text))
                throw new KeyNotFoundException("String " + id + " is not in " + fileName);
            return text;
        }

        public Dictionary<int, string> Load()
        {
            lock (sync)
            {
                if (entries != null)
                    return entries;
                // CodeBase, not Location: under shadow copying (test runners) Location is the copy's folder.
                var assembly = new Uri(typeof(StringTable).Assembly.CodeBase).LocalPath;
                var path = Path.Combine(Path.GetDirectoryName(assembly), fileName);
                var table = new Dictionary<int, string>();
                foreach (var line in File.ReadAllLines(path))
                {
                    var split = line.IndexOf('=');
                    int id;
                    if (split > 0 && int.TryParse(line.Substring(0, split).Trim(), out id))
                        table[id] = line.Substring(split + 1);
                }
                return entries = table;
            }
        }
    }

    public static class ResourceLookup
    {
        static readonly StringTable table = new StringTable("ResourceLookup.txt");

        /// <summary>The text stored under <paramref name="id"/>; throws when the table has no such id.</summary>
        public static string GetString(int id)
        {
            return table.Get(id);
        }
    }
}

namespace BootstrapHost
{
    public static class Bootstrapper
    {
        /// <summary>The protector's start-up: loads the string table.</summary>
        public static void Initialize()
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
        public static void Run()
        {
        }
    }
}
