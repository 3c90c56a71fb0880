// TEMPORARY skeleton owned by the command-line helper: replace with real files, then delete.
namespace Cmd4Printer.CommandLine { public class Token {} public class ParsedCommand {} }
namespace Cmd4Printer.Config { public class Settings {} public static class TextDecoder {} }
