namespace Cmd4Printer.CommandLine
{
    /// <summary>One token of the command line, as Tokenize splits it.</summary>
    public sealed class Token
    {
        /// <summary>The text with its quotes removed.</summary>
        public string Text;
        /// <summary>The token starts with an unquoted '-', so it may be a switch.</summary>
        public bool BareDash;
    }
}
