using System.Net;
using Markdig;

namespace Cmd4Printer.Documents
{
    /// <summary>Markdown to a whole HTML document (Markdig with its common extensions: tables, task lists, ...).</summary>
    public static class Markdown
    {
        static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

        /// <summary>
        /// The head is written as a literal "&lt;head&gt;" because DocumentFactory splices a base
        /// tag into it.
        /// </summary>
        public static string ToHtml(string markdown, string title)
        {
            return "<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<title>" + WebUtility.HtmlEncode(title ?? "") + "</title>\n" +
                "<style>body{font-family:sans-serif;line-height:1.4}pre,code{background:#f4f4f4}pre{padding:8px;white-space:pre-wrap}" +
                "table{border-collapse:collapse}th,td{border:1px solid #999;padding:4px}img{max-width:100%}</style>\n</head>\n<body>\n" +
                Markdig.Markdown.ToHtml(markdown ?? "", Pipeline) + "</body>\n</html>\n";
        }
    }
}
