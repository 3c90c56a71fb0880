// TEMPORARY skeleton owned by the printing helper: replace with real files, then delete.
namespace Cmd4Printer.Reporting { public interface IReporter {} }
namespace Cmd4Printer.Printing { internal static partial class NativeMethods { public struct PRINTER_INFO_2 {} } }
