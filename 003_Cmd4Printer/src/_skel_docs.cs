// TEMPORARY skeleton owned by the documents helper: replace with real files, then delete.
namespace Cmd4Printer.Documents { public class PdfDocument {} public static class Markdown{} public static class Epub{} public static class EmailReader{} public class TextDocument{} }
