/*
 * Turns the process command line into a ParsedCommand. GetRawArguments strips the executable path
 * from Environment.CommandLine, and Tokenize splits the rest into tokens, noting whether each one
 * began with an unquoted dash. Parse then walks the tokens as a small state machine: each
 * recognized switch sets the context for the values that follow it. Key:value values are resolved
 * against ParamCatalog, or OperCatalog for -oper, normalized by Validate and stored on the
 * command. Bad input is collected in cmd.Warnings or cmd.Errors, with invalid Enum and Bool values
 * downgraded to warnings, and parsing carries on with the next token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Cmd4Printer.CommandLine
{
    /// <summary>
    /// Windows command line parser.
    /// Works on the whole command line as one string, so quoted paths with spaces are kept intact.
    /// Token rules: a token is a switch iff it starts with an unquoted '-', is longer than one char
    /// and is not a number; negative numbers are values, so no escaping is needed.
    /// </summary>
    public static class CommandLineParser
    {
        /// <summary>Get the arguments part of Environment.CommandLine (everything after the executable path)</summary>
        public static string GetRawArguments()
        {
            // A null command line is treated as empty, so the scan below needs no further null
            // checks.
            string cl = Environment.CommandLine ?? "";
            int i = 0;
            while (i < cl.Length && char.IsWhiteSpace(cl[i])) i++;
            // A leading quote means the executable path may contain spaces, so the path ends at
            // the next quote rather than at the next whitespace.
            if (i < cl.Length && cl[i] == '"')
            {
                // quoted executable path
                int close = cl.IndexOf('"', i + 1);
                // With no closing quote, the whole line is taken as the path and no arguments are
                // returned. For "C:\Program Files\app.exe" -src a.pdf, i lands just after the
                // closing quote.
                i = close < 0 ? cl.Length : close + 1;
            }
            else
            {
                while (i < cl.Length && !char.IsWhiteSpace(cl[i])) i++;   // unquoted executable path
            }
            // The remainder keeps its leading whitespace, for example " -src a.pdf"; Tokenize
            // skips that space because no token has started yet.
            return i < cl.Length ? cl.Substring(i) : "";
        }

        /// <summary>Tokenization: a quoted span is kept as a whole; the quotes themselves are dropped.</summary>
        public static List<Token> Tokenize(string args)
        {
            var tokens = new List<Token>();
            // Null or empty input yields an empty list, which Parse treats as a command with no
            // switches at all.
            if (string.IsNullOrEmpty(args)) return tokens;
            var sb = new StringBuilder();
            // inQuote flips on every quote character. tokenStarted lets an empty quoted pair ""
            // produce an empty token. bare records that the token's first real character was an
            // unquoted dash.
            bool inQuote = false, tokenStarted = false, bare = false;
            foreach (char c in args)
            {
                // No escape character is recognized: a backslash before a quote is kept as text
                // and the quote still toggles. Quotes may also sit mid-token, so ab"c d"e becomes
                // the single token abc de.
                if (c == '"')
                {
                    inQuote = !inQuote;
                    // Marking the token as started here is what makes a quoted "-x" a plain value:
                    // the dash arrives after the token began, so bare stays false.
                    tokenStarted = true;
                }
                else if (!inQuote && char.IsWhiteSpace(c))
                {
                    // Runs of whitespace produce no empty tokens, because a token is emitted only
                    // once something has started it.
                    if (tokenStarted)
                    {
                        tokens.Add(new Token { Text = sb.ToString(), BareDash = bare });
                        sb.Clear();
                        tokenStarted = false;
                        bare = false;
                    }
                }
                else
                {
                    if (!tokenStarted && !inQuote && c == '-') bare = true;
                    sb.Append(c);
                    tokenStarted = true;
                }
            }
            // Flushes the last token, including one left inside an unclosed quote, which then runs
            // to the end of the input.
            if (tokenStarted) tokens.Add(new Token { Text = sb.ToString(), BareDash = bare });
            return tokens;
        }

        public static ParsedCommand Parse(string args)
        {
            return Parse(Tokenize(args));
        }

        public static ParsedCommand Parse(IList<Token> tokens)
        {
            var cmd = new ParsedCommand();
            // currentSwitch is the context that decides where each value goes. skipping swallows
            // the values of an unknown switch. The oper, fls and engine variables carry per-switch
            // sub-state from one token to the next.
            string currentSwitch = null;
            bool skipping = false;
            var printerPieces = new List<string>();
            OperSpec currentOper = null;
            string currentFlsSub = null;
            Dictionary<string, string> currentEngine = null;

            foreach (var tok in tokens)
            {
                // -5 and -0.5 parse as numbers, and a lone - fails the length test, so all three
                // fall through as values, while -src becomes a switch.
                if (tok.BareDash && tok.Text.Length > 1 && !LooksLikeNumber(tok.Text))
                {
                    // A lone "-" is a value, not a switch.
                    string name = tok.Text.Substring(1);
                    if (name == "?") name = "help";   // -? asks for help
                    // IsSwitch ignores case; the name is then lowercased so the value routing
                    // below can match exact case labels.
                    if (ParamCatalog.IsSwitch(name))
                    {
                        currentSwitch = name.ToLowerInvariant();
                        skipping = false;
                        cmd.SwitchesSeen.Add(currentSwitch);
                        // Each new -oper or -fls clears its sub-state, so a fresh operation name
                        // or fls subgroup must come before its key:value pairs. Each -engine adds
                        // a new dictionary to Engines at once, even if no values follow it.
                        if (currentSwitch == "oper") currentOper = null;
                        if (currentSwitch == "fls") currentFlsSub = null;
                        if (currentSwitch == "engine")
                        {
                            currentEngine = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            cmd.Engines.Add(currentEngine);
                        }
                    }
                    else
                    {
                        string hint = ParamCatalog.SuggestSwitch(name);
                        cmd.Warnings.Add(Messages.Format("warn.unknown_switch", "-" + name,
                            hint == null ? "" : Messages.Format("warn.did_you_mean", "-" + hint)));
                        // Clearing the switch and setting skipping drops the unknown switch's
                        // values quietly, instead of raising one stray-value warning for each.
                        currentSwitch = null;
                        skipping = true;   // skip this parameter's value
                    }
                    continue;
                }
                // a value
                if (skipping) continue;
                // Values before any switch, such as a bare file name as the first token, are only
                // warned about and are not taken as sources.
                if (currentSwitch == null)
                {
                    cmd.Warnings.Add(Messages.Format("warn.stray_value", tok.Text));
                    continue;
                }
                switch (currentSwitch)
                {
                    case "src":
                        cmd.Sources.Add(tok.Text);
                        break;
                    case "prn":
                        printerPieces.Add(tok.Text);   // repeatable: join with one space
                        break;
                    // For cmdlines, inipath, register and help, a later value overwrites an
                    // earlier one.
                    case "cmdlines":
                        cmd.CmdLinesPath = tok.Text;
                        break;
                    case "inipath":
                        cmd.IniPath = tok.Text;
                        break;
                    case "register":
                        cmd.RegisterKey = tok.Text;
                        break;
                    case "help":
                        cmd.HelpTopic = tok.Text;
                        break;
                    // These switches take no value, so anything that follows them is reported as
                    // stray.
                    case "ini": case "version": case "about":
                        cmd.Warnings.Add(Messages.Format("warn.stray_value", tok.Text));
                        break;
                    case "oper":
                        currentOper = AddOper(cmd, currentOper, tok.Text);
                        break;
                    case "engine":
                        AddEngine(cmd, currentEngine, tok.Text);
                        break;
                    case "fls":
                        // For -fls html width:800, html has no colon and becomes the subgroup.
                        // width:800 is then looked up as key html_width, while warnings still show
                        // the text as typed.
                        if (tok.Text.IndexOf(':') < 0)
                        {
                            currentFlsSub = tok.Text.Trim().ToLowerInvariant();
                        }
                        else if (currentFlsSub == null)
                        {
                            // A key:value that arrives before any subgroup name cannot be mapped
                            // to a catalog key.
                            cmd.Warnings.Add(Messages.Format("warn.stray_value", tok.Text));
                        }
                        else
                        {
                            AddPair(cmd, "fls", currentFlsSub + "_" + tok.Text, tok.Text);
                        }
                        break;
                    default:
                        // The switches left here are props, options, spops, multipps, postproc and
                        // stat; all of them hold key:value pairs resolved against ParamCatalog.
                        AddPair(cmd, currentSwitch, tok.Text);
                        break;
                }
            }
            // The join happens once, after all tokens, so pieces from several -prn switches also
            // combine. An unquoted -prn My Printer gives two tokens joined back into My Printer,
            // with any run of spaces collapsed to one.
            if (printerPieces.Count > 0)
            {
                cmd.Printer = string.Join(" ", printerPieces);
            }
            return cmd;
        }

        private static bool LooksLikeNumber(string s)
        {
            double d;
            // The invariant culture keeps the decimal point fixed whatever the locale. Float
            // styles do not allow thousands separators, so -1,5 is not a number and is treated as
            // a switch named 1,5.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        /// <summary>
        /// Returns the operation that later key:value tokens attach to; Parse stores it back into
        /// currentOper.
        /// </summary>
        private static OperSpec AddOper(ParsedCommand cmd, OperSpec op, string text)
        {
            int colon = text.IndexOf(':');
            if (colon < 0)
            {
                // a new operation name
                string name = text.Trim().ToLowerInvariant();
                // A known name always opens a new OperSpec, so naming two operations after one
                // -oper queues both in order, each taking the pairs that follow it.
                if (OperCatalog.Ops.ContainsKey(name))
                {
                    var newOp = new OperSpec { Name = name };
                    cmd.Operations.Add(newOp);
                    return newOp;
                }
                // An unknown bare word after an operation counts as a stray value; only when no
                // operation is current is it reported as an unknown operation, with a suggestion.
                if (op != null)
                {
                    cmd.Warnings.Add(Messages.Format("warn.stray_value", text));
                }
                else
                {
                    string hint = OperCatalog.SuggestOp(name);
                    cmd.Warnings.Add(Messages.Format("warn.unknown_param", "-oper " + text,
                        hint == null ? "" : Messages.Format("warn.did_you_mean", hint)));
                }
                return op;
            }
            if (op == null)
            {
                cmd.Warnings.Add(Messages.Format("warn.stray_value", "-oper " + text));
                // Returning null keeps the following pairs stray until a valid operation name
                // appears.
                return null;
            }
            string key = text.Substring(0, colon).Trim();
            // Only the key is trimmed. Validate trims the typed kinds itself, and Text values keep
            // their spacing.
            string value = text.Substring(colon + 1);
            var def = OperCatalog.Find(op.Name, key);
            if (def == null)
            {
                string h = OperCatalog.SuggestKey(op.Name, key);
                cmd.Warnings.Add(Messages.Format("warn.unknown_param", "-oper " + op.Name + " " + text,
                    h == null ? "" : Messages.Format("warn.did_you_mean", h)));
                return op;
            }
            string err = Validate(def, ref value);
            if (err != null)
            {
                // enum-like parameters downgrade to Warn
                if (def.Type == ParamType.Enum || def.Type == ParamType.Bool)
                {
                    cmd.Warnings.Add(Messages.Format("warn.invalid_ignored", "-oper " + op.Name + " " + text,
                        def.Default, string.Join(" | ", def.Values)));
                }
                else
                {
                    cmd.Errors.Add(err);
                }
                return op;
            }
            // The value is stored under the catalog's key spelling, so a repeated key overwrites
            // the earlier value.
            op.Params[def.Key] = value;
            return op;
        }

        /// <summary>
        /// Adds one pair to the dictionary of the latest -engine switch. Unlike AddPair and
        /// AddOper, a failed validation here is always an error, Bool included, and unknown keys
        /// get no suggestion.
        /// </summary>
        private static void AddEngine(ParsedCommand cmd, Dictionary<string, string> engine, string text)
        {
            int colon = text.IndexOf(':');
            string key = colon < 0 ? text : text.Substring(0, colon);
            var def = ParamCatalog.Find("engine", key.Trim());
            // A bare key with no colon is rejected here rather than defaulting to yes as it does
            // in AddPair.
            if (def == null || colon < 0 || engine == null)
            {
                cmd.Warnings.Add(Messages.Format("warn.unknown_param", "-engine " + text, ""));
                return;
            }
            string value = text.Substring(colon + 1);
            string err = Validate(def, ref value);
            if (err != null) { cmd.Errors.Add(err); return; }
            engine[def.Key] = value;
        }

        /// <summary>
        /// shownText lets -fls report the text as the user typed it, while text carries the
        /// subgroup-prefixed catalog key.
        /// </summary>
        private static void AddPair(ParsedCommand cmd, string sw, string text, string shownText = null)
        {
            int colon = text.IndexOf(':');
            string key = colon < 0 ? text : text.Substring(0, colon);
            string value = colon < 0 ? null : text.Substring(colon + 1);
            key = key.Trim();
            // Input such as :yes, or a lone space, leaves an empty key and is reported as stray.
            if (key.Length == 0)
            {
                cmd.Warnings.Add(Messages.Format("warn.stray_value", text));
                return;
            }
            var def = ParamCatalog.Find(sw, key);
            if (def == null)
            {
                string hint = ParamCatalog.Suggest(sw, key);
                cmd.Warnings.Add(Messages.Format("warn.unknown_param", "-" + sw + " " + (shownText ?? text),
                    hint == null ? "" : Messages.Format("warn.did_you_mean", hint)));
                return;
            }
            // Known keys that are not implemented are warned about, and their value is discarded.
            if (!def.Implemented)
            {
                cmd.Warnings.Add(Messages.Format("warn.not_implemented", "-" + sw + " " + key));
                return;
            }
            if (value == null)
            {
                // a bare flag/bool taken as "yes"
                if (def.Type == ParamType.Flag || def.Type == ParamType.Bool ||
                    (def.Type == ParamType.Enum && def.Values.Contains("yes")))
                    value = "yes";
                else
                {
                    cmd.Errors.Add(Messages.Format("err.missing_value", "-" + sw + " " + key));
                    return;
                }
            }
            string err = Validate(def, ref value);
            if (err != null)
            {
                // Only Enum and Bool are downgraded to warnings, and those mention the default; a
                // malformed Int or Flag is an error. In both cases the value is not stored.
                if (def.Type == ParamType.Enum || def.Type == ParamType.Bool)
                {
                    cmd.Warnings.Add(Messages.Format("warn.invalid_ignored", "-" + sw + " " + (shownText ?? text),
                        def.Default, string.Join(" | ", def.Values)));
                }
                else
                {
                    cmd.Errors.Add(err);
                }
                return;
            }
            // The canonical key and normalized value are passed on, along with def.Repeatable, so
            // Set can tell keys marked repeatable, such as srcpwd, from single-valued ones.
            cmd.Set(sw, def.Key, value, def.Repeatable);
        }

        /// <summary>
        /// Validate a value. Returns an error message (Err level) or null (success).
        /// Enum-like parameters return the error so the caller can downgrade it to Warn.
        /// </summary>
        public static string Validate(ParamDef def, ref string value)
        {
            // Definitions whose Switch starts with oper. are labeled "-oper name key" in messages;
            // all others are labeled "-switch key".
            string shown = def.Switch.StartsWith("oper.") ? "-oper " + def.Switch.Substring(5) + " " + def.Key
                                                          : "-" + def.Switch + " " + def.Key;
            switch (def.Type)
            {
                case ParamType.Bool:
                case ParamType.Flag:
                {
                    string v = value.Trim().ToLowerInvariant();
                    // The accepted spellings are case-insensitive and are rewritten to yes or no,
                    // so later code only ever sees those two.
                    if (v == "yes" || v == "true" || v == "1" || v == "on") { value = "yes"; return null; }
                    if (v == "no" || v == "false" || v == "0" || v == "off") { value = "no"; return null; }
                    return Messages.Format("err.invalid_value", shown, value, "yes | no", Example(def, "yes"));
                }
                case ParamType.Int:
                {
                    int n;
                    // NumberStyles.Integer allows surrounding whitespace and a leading sign, and
                    // both bounds are inclusive. copies:0 fails the minimum of 1, while " 007"
                    // passes and is rewritten to 7.
                    if (!int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ||
                        n < def.Min || n > def.Max)
                    {
                        // A Min of int.MinValue means no stated bound, so the range part of the
                        // message is left empty.
                        string range = def.Min == int.MinValue ? "" : def.Min + " – " + def.Max;
                        return Messages.Format("err.invalid_value", shown, value, range, Example(def, def.Default));
                    }
                    value = n.ToString(CultureInfo.InvariantCulture);
                    return null;
                }
                case ParamType.Enum:
                {
                    string v = value.Trim().ToLowerInvariant();
                    // Input is lowercased before the membership test, so catalog values must be
                    // lowercase; lang:zh-CN matches and is stored as zh-cn.
                    if (def.Values.Contains(v)) { value = v; return null; }
                    // The sample uses the first allowed value, not the default, so the collation
                    // message shows bypages even though its default is bydocuments.
                    return Messages.Format("err.invalid_value", shown, value,
                        string.Join(" | ", def.Values), Example(def, def.Values[0]));
                }
                default:
                    // Text, Path and any other kind are accepted unchanged.
                    return null;
            }
        }

        private static string Example(ParamDef def, string v)
        {
            // For props copies with v = 1, this yields cmd4printer.exe -src "C:\In\*.pdf" -prn
            // "Printer" -props copies:1. For fls the key is split at its first underscore, so
            // html_width becomes -fls html width:v.
            return "cmd4printer.exe -src \"C:\\In\\*.pdf\" -prn \"Printer\" " +
                   (def.Switch.StartsWith("oper.") ? "-oper " + def.Switch.Substring(5) :
                    def.Switch == "fls" ? "-fls " + def.Key.Split('_')[0] : "-" + def.Switch) +
                   " " + (def.Switch == "fls" ? def.Key.Substring(def.Key.IndexOf('_') + 1) : def.Key) + ":" + v;
        }
    }
}
