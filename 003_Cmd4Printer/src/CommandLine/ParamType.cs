namespace Cmd4Printer.CommandLine
{
    /// <summary>
    /// Flag parameters take no value. Help shows them as the bare key, without a default.
    /// </summary>
    public enum ParamType { Bool, Int, Enum, Text, Path, Flag }
}
