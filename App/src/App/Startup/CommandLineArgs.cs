using System;
using System.Collections.Generic;
using System.Text;

namespace App.Startup
{
    /// <summary>
    /// The updater's command line: /client &lt;path of the client program&gt;, /url &lt;update address&gt;,
    /// /lang &lt;language&gt; and the switch /temp (already running from the temp copy). Option names are case-insensitive.
    /// </summary>
    class CommandLineArgs
    {
        private bool runFromTemp;
        private string clientPath;
        private string language;
        private string updateUrl;

        /// <summary>Parses the arguments (without the program name); an unknown argument is skipped.</summary>
        public static CommandLineArgs Parse(string[] args)
        {
            CommandLineArgs result = new CommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i].ToLowerInvariant();
                if (name == "/temp")
                    result.runFromTemp = true;
                else if (i + 1 == args.Length)
                    break;
                else if (name == "/client")
                    result.clientPath = args[++i];
                else if (name == "/lang")
                    result.language = args[++i];
                else if (name == "/url")
                    result.updateUrl = args[++i];
            }
            return result;
        }

        /// <summary>True when the updater already runs from its copy in the temp folder.</summary>
        public bool IsRunFromTemp()
        {
            return runFromTemp;
        }

        public void SetRunFromTemp(bool value)
        {
            runFromTemp = value;
        }

        /// <summary>The client program's path, or null.</summary>
        public string GetClientPath()
        {
            return clientPath;
        }

        public void SetClientPath(string value)
        {
            clientPath = value;
        }

        /// <summary>The language, or null.</summary>
        public string GetLanguage()
        {
            return language;
        }

        /// <summary>The address of the update's file list, or null.</summary>
        public string GetUpdateUrl()
        {
            return updateUrl;
        }

        /// <summary>The command line again, quoted so that it parses back to these values.</summary>
        public string ToCommandLine()
        {
            List<string> parts = new List<string>();
            if (runFromTemp)
                parts.Add("/temp");
            Add(parts, "/client", clientPath);
            Add(parts, "/lang", language);
            Add(parts, "/url", updateUrl);
            return string.Join(" ", parts);
        }

        private static void Add(List<string> parts, string name, string value)
        {
            if (value == null)
                return;
            parts.Add(name);
            parts.Add(Quote(value));
        }

        // Quotes an argument by the rules Windows programs split their command line with:
        // backslashes are literal unless they precede a quote, where each is doubled.
        private static string Quote(string value)
        {
            if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return value;
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            return sb.Append('"').ToString();
        }
    }
}
