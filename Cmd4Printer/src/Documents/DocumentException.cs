/*
 * Exception whose Code, such as CORRUPTED_FILE, also becomes the message when no detail is given.
 */
using System;

namespace Cmd4Printer.Documents
{
    public sealed class DocumentException : Exception
    {
        public string Code { get; }
        public DocumentException(string code, string detail = null, Exception inner = null)
            : base(detail ?? code, inner) { Code = code; }
    }
}
