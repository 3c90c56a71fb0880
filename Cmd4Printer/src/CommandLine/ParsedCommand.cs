using System;
using System.Collections.Generic;

namespace Cmd4Printer.CommandLine
{
    /// <summary>What the parser found on one command line: switches, their key:value pairs, warnings and errors.</summary>
    public sealed class ParsedCommand
    {
        public readonly List<string> Warnings = new List<string>();
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> Sources = new List<string>();
        public string Printer;
        public string HelpTopic;
        public string CmdLinesPath;
        public string IniPath;
        public string RegisterKey;
        public readonly List<OperSpec> Operations = new List<OperSpec>();
        /// <summary>One dictionary per -engine switch.</summary>
        public readonly List<Dictionary<string, string>> Engines = new List<Dictionary<string, string>>();
        /// <summary>Known switches given, lower case.</summary>
        public readonly HashSet<string> SwitchesSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Values by "switch key"; a repeatable key keeps every value, any other only the last.</summary>
        internal readonly Dictionary<string, List<string>> Values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public void Set(string sw, string key, string value, bool repeatable)
        {
            if (!repeatable || !Values.TryGetValue(sw + " " + key, out var list))
                Values[sw + " " + key] = list = new List<string>();
            list.Add(value);
        }

        /// <summary>The value given on the command line (the last one for a repeatable key), or null.</summary>
        public string Get(string sw, string key)
        {
            return Values.TryGetValue(sw + " " + key, out var list) ? list[list.Count - 1] : null;
        }

        public bool Has(string sw)
        {
            return SwitchesSeen.Contains(sw == "?" || sw == "-?" ? "help" : sw.TrimStart('-'));
        }

        /// <summary>No known switch was given.</summary>
        public bool IsEmpty { get { return SwitchesSeen.Count == 0; } }
    }
}
