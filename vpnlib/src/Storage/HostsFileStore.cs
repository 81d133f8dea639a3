/*
 * Edits a text file, by default one in the system folder, line by line: AppendEntry adds an
 * address and host name ending in a resource suffix, and the removal methods drop lines ending in
 * that suffix and rewrite the file with the rest, held in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ResourceHost;

namespace Storage
{
    internal class HostsFileStore
    {
        public HostsFileStore() : this(null)
        {
        }

        internal HostsFileStore(string path = null)
        {
            // A null path falls back to the system folder joined with a file name from the
            // resource strings.
            this.hostsFilePath = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), GetResourceString(7430));
        }

        public void AppendEntry(string address, string hostName)
        {
            using (StreamWriter streamWriter = File.AppendText(this.hostsFilePath))
            {
                // The leading newline keeps the entry off an unterminated last line; the trailing
                // suffix is what the removal methods test for with EndsWith.
                streamWriter.Write("{0}{1} {2}{3}", Environment.NewLine, address, hostName, GetResourceString(7500));
            }
        }

        public int RemoveEntriesContaining(string value)
        {
            int result = 0;
            List<string> list = new List<string>();
            using (StreamReader streamReader = new StreamReader(this.hostsFilePath))
            {
                while (streamReader.Peek() != -1)
                {
                    string text = streamReader.ReadLine();
                    if (text == null)
                    {
                        continue;
                    }
                    // A line is dropped only if it both contains value and ends with the suffix;
                    // for example, three lines with one match returns 1 and rewrites two lines.
                    if (text.Contains(value) && text.EndsWith(GetResourceString(7500)))
                    {
                        result++;
                    }
                    else
                    {
                        list.Add(text);
                    }
                }
            }
            this.WriteLines(list);
            return result;
        }

        public int RemoveEntriesEndingWith()
        {
            int result = 0;
            List<string> list = new List<string>();
            using (StreamReader streamReader = new StreamReader(this.hostsFilePath))
            {
                while (streamReader.Peek() != -1)
                {
                    string text = streamReader.ReadLine();
                    if (text == null)
                    {
                        continue;
                    }
                    // Drops every suffixed line, whatever else it contains.
                    if (text.EndsWith(GetResourceString(7500)))
                    {
                        result++;
                    }
                    else
                    {
                        list.Add(text);
                    }
                }
            }
            this.WriteLines(list);
            return result;
        }

        internal IEnumerable<string> ReadLines()
        {
            return File.ReadAllLines(this.hostsFilePath);
        }

        private void WriteLines(IList<string> lines)
        {
            // File.Create truncates the existing file, so the kept lines replace everything that
            // was there.
            using (FileStream stream = File.Create(this.hostsFilePath))
            {
                using (StreamWriter streamWriter = new StreamWriter(stream))
                {
                    for (int i = 0; i < lines.Count; i++)
                    {
                        // Each line goes through a resource format string; every line but the last
                        // gets a newline as the second argument, and the last gets null.
                        streamWriter.Write(GetResourceString(7548), lines[i], i != lines.Count - 1
                            ? Environment.NewLine
                            : null);
                    }
                }
            }
        }

        private static string GetResourceString(int id)
        {
            return ResourceStrings.GetString(id);
        }

        private readonly string hostsFilePath;
    }
}
