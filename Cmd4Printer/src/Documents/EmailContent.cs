using System.Collections.Generic;

namespace Cmd4Printer.Documents
{
    /// <summary>Email message content prepared for rendering.</summary>
    public sealed class EmailContent
    {
        /// <summary>
        /// Path of the rendered message body.
        /// </summary>
        public string HtmlFile;
        public List<string> Attachments = new List<string>();
    }
}
