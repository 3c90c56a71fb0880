using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Cmd4Printer.CommandLine;

namespace Cmd4Printer.Config
{
    /// <summary>
    /// The effective value of every catalog parameter. Layers, highest first: the command line,
    /// the file named with -inipath, the user's Cmd4Printer.ini, the machine's Cmd4Printer.ini,
    /// the catalog default. Settings files hold "[switch]" sections of "key=value" lines (the form
    /// HelpText.Topic shows), read through the command-line parser so a bad value there is treated
    /// as it would be on the command line; an [aliases] section maps extensions ("pdfx=pdf").
    /// </summary>
    public sealed class Settings
    {
        private const int DefaultLayer = 0, GlobalLayer = 1, UserLayer = 2, IniPathLayer = 3, CommandLayer = 4;

        /// <summary>The user's settings file, %APPDATA%\Cmd4Printer\Cmd4Printer.ini.</summary>
        public static string UserIniPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cmd4Printer", "Cmd4Printer.ini");

        /// <summary>The machine's settings file, %ProgramData%\Cmd4Printer\Cmd4Printer.ini.</summary>
        public static string GlobalIniPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cmd4Printer", "Cmd4Printer.ini");

        public readonly List<string> Warnings = new List<string>();
        public readonly List<string> Errors = new List<string>();
        public List<OperSpec> Operations { get; private set; }
        /// <summary>File format (extension or kind, no dot) → engine name.</summary>
        public readonly Dictionary<string, string> Engines = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Extension → extension it is opened as, both without the dot.</summary>
        public readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The file a settings window saves to: the -inipath file, else the user's.</summary>
        public string SavePath { get; private set; }

        // values and the layer that gave them, by "switch key"
        private readonly Dictionary<string, List<string>> _values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _layer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Resolves the layers for a parsed command; without readIniFiles the user's and machine's files are left out.</summary>
        public static Settings Resolve(ParsedCommand cmd, bool readIniFiles)
        {
            var s = new Settings { Operations = cmd.Operations, SavePath = string.IsNullOrEmpty(cmd.IniPath) ? UserIniPath : cmd.IniPath };
            if (readIniFiles)
            {
                s.Load(GlobalIniPath, GlobalLayer);
                s.Load(UserIniPath, UserLayer);
            }
            if (!string.IsNullOrEmpty(cmd.IniPath))
            {
                if (File.Exists(cmd.IniPath)) s.Load(cmd.IniPath, IniPathLayer);
                else s.Errors.Add(Messages.Format("err.ini_not_found", cmd.IniPath));
            }
            s.Apply(cmd, CommandLayer);
            return s;
        }

        private void Load(string path, int layer)
        {
            if (!File.Exists(path)) return;
            var tokens = new List<Token>();
            string section = null;
            foreach (var raw in TextDecoder.ReadAllText(path).Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant();
                    if (section != "aliases") tokens.Add(new Token { Text = "-" + section, BareDash = true });
                    continue;
                }
                int eq = line.IndexOf('=');
                string key = (eq < 0 ? line : line.Substring(0, eq)).Trim();
                string value = eq < 0 ? null : line.Substring(eq + 1).Trim();
                if (section == "aliases")
                {
                    if (value != null) Aliases[key.TrimStart('.')] = value.TrimStart('.');
                    continue;
                }
                // -fls takes its sub-section first: "html_width=5" is "-fls html width:5"
                if (section == "fls" && key.IndexOf('_') > 0)
                {
                    tokens.Add(new Token { Text = key.Substring(0, key.IndexOf('_')) });
                    key = key.Substring(key.IndexOf('_') + 1);
                }
                tokens.Add(new Token { Text = value == null ? key : key + ":" + value });
            }
            var parsed = CommandLineParser.Parse(tokens);
            Warnings.AddRange(parsed.Warnings.Select(w => path + ": " + w));
            Errors.AddRange(parsed.Errors.Select(e => path + ": " + e));
            Apply(parsed, layer);
        }

        private void Apply(ParsedCommand cmd, int layer)
        {
            foreach (var kv in cmd.Values)
            {
                _values[kv.Key] = kv.Value;
                _layer[kv.Key] = layer;
            }
            // each -engine names one or more formats (comma separated) for one engine
            foreach (var e in cmd.Engines)
                if (e.TryGetValue("file_format", out var formats) && e.TryGetValue("name", out var name))
                    foreach (var f in formats.Split(','))
                        Engines[f.Trim().TrimStart('.')] = name.Trim();
        }

        private int Layer(string sw, string key)
        {
            return _layer.TryGetValue(sw + " " + key, out var l) ? l : DefaultLayer;
        }

        /// <summary>The effective value, or null for a key the catalog does not have.</summary>
        public string Get(string sw, string key)
        {
            if (_values.TryGetValue(sw + " " + key, out var list)) return list[list.Count - 1];
            return ParamCatalog.Find(sw, key)?.Default;
        }

        public bool Bool(string sw, string key)
        {
            return Get(sw, key) == "yes";
        }

        public int Int(string sw, string key)
        {
            return int.Parse(Get(sw, key), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>A path value with environment variables expanded and surrounding quotes trimmed.</summary>
        public string PathValue(string sw, string key)
        {
            var v = Get(sw, key);
            return v == null ? null : Environment.ExpandEnvironmentVariables(v).Trim().Trim('"');
        }

        /// <summary>Every value of a repeatable key from the layer that gave it, else the default when not empty.</summary>
        public IList<string> GetAll(string sw, string key)
        {
            if (_values.TryGetValue(sw + " " + key, out var list)) return list;
            var d = Get(sw, key);
            return string.IsNullOrEmpty(d) ? new List<string>() : new List<string> { d };
        }

        /// <summary>collation, or the legacy collate (documents → bydocuments, copies → bypages) when given at a higher layer.</summary>
        public string Collation()
        {
            if (Layer("props", "collate") > Layer("props", "collation"))
                return Get("props", "collate") == "copies" ? "bypages" : "bydocuments";
            return Get("props", "collation");
        }

        /// <summary>prjob_name, or the legacy job_name when given at a higher layer.</summary>
        public string JobNameTemplate()
        {
            return Layer("props", "job_name") > Layer("props", "prjob_name") ? Get("props", "job_name") : Get("props", "prjob_name");
        }

        /// <summary>Each catalog parameter whose effective value differs from its default, with that value.</summary>
        public List<(ParamDef, string)> NonDefault()
        {
            return ParamCatalog.All.Select(d => (d, Get(d.Switch, d.Key))).Where(p => p.Item2 != p.d.Default).ToList();
        }
    }
}
