using System;

namespace Cmd4Printer.CommandLine
{
    /// <summary>
    /// Enum and Bool validation failures are downgraded to warnings by the parser, while Int
    /// failures stay errors and Text and Path are never checked.
    /// </summary>
    public enum ParamType { Bool, Int, Text, Path, Enum, Flag }

    /// <summary>
    /// One command-line parameter: its switch, key, type, default value, allowed values and help texts.
    /// </summary>
    public sealed class ParamDef
    {
        public string Switch { get; }               // e.g. "src", "oper.watermark"
        public string Key { get; }                  // e.g. "pages", "halign"
        public ParamType Type { get; }
        /// <summary>
        /// Validate compares lower-cased input against these entries, so they must be lower case;
        /// an empty array is used when none are given.
        /// </summary>
        public string[] Values { get; }             // enums (lower case)
        public string Default { get; }              // catalog default
        /// <summary>
        /// int.MinValue marks an Int as unbounded, and Validate then shows no range.
        /// </summary>
        public int Min { get; }                     // Int: >= Min
        public int Max { get; }                     // Int: <= Max
        public bool Implemented { get; }
        public bool Enhanced { get; }               // enhanced behaviour
        public bool Repeatable { get; }             // may be given several times

        public string HelpZh { get; }               // help text, Chinese
        public string HelpEn { get; }               // help text, English

        public ParamDef(string sw, string key, ParamType type, string def, string helpZh, string helpEn,
                       string[] values = null, int minInt = int.MinValue, int maxInt = int.MaxValue,
                       bool implemented = true, bool enhanced = false, bool repeatable = false)
        {
            Switch = sw; Key = key; Type = type; Default = def; HelpZh = helpZh; HelpEn = helpEn;
            // Values is never null, so callers can call Contains and Join without a null check.
            Values = values ?? new string[0]; Min = minInt; Max = maxInt;
            Implemented = implemented; Enhanced = enhanced; Repeatable = repeatable;
        }

        /// <summary>
        /// Gives the form "switch key"; e.g. "oper.crop left".
        /// </summary>
        public string Id { get { return Switch + " " + Key; } }
    }
}
