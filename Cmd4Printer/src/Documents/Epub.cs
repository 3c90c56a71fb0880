using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using VersOne.Epub;

namespace Cmd4Printer.Documents
{
    /// <summary>EPUB books (VersOne.Epub) as one HTML file that a browser prints.</summary>
    public static class Epub
    {
        /// <summary>
        /// Writes the book's files into a new temp folder at their paths inside the EPUB, and the
        /// spine's chapters, one after another with a page break between them, into book.html at
        /// its root; links in a chapter are rewritten to be relative to that root. Returns the
        /// path of book.html; the caller deletes its folder. A book that cannot be read is
        /// CORRUPTED_FILE.
        /// </summary>
        public static string ToHtmlFile(string path, OpenOptions o)
        {
            EpubBook book;
            try { book = EpubReader.ReadBook(path); }
            catch (Exception e) { throw new DocumentException("CORRUPTED_FILE", e.Message, e); }
            string dir = o.NewTempDir();
            foreach (var f in book.Content.AllFiles.Local)
            {
                string p = Path.Combine(dir, f.FilePath);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                if (f is EpubLocalByteContentFile b) File.WriteAllBytes(p, b.Content);
                else if (f is EpubLocalTextContentFile t) File.WriteAllText(p, t.Content, new UTF8Encoding(false));
            }
            var sb = new StringBuilder("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<title>" + WebUtility.HtmlEncode(book.Title ?? "") + "</title>\n");
            foreach (var css in book.Content.Css.Local)
                sb.Append("<link rel=\"stylesheet\" href=\"" + Uri.EscapeUriString(css.FilePath) + "\">\n");
            sb.Append("</head>\n<body>\n");
            bool first = true;
            foreach (var ch in book.ReadingOrder)
            {
                var m = Regex.Match(ch.Content, "<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                string body = m.Success ? m.Groups[1].Value : ch.Content;
                // Relative src/href values resolve against the chapter's own place in the book.
                var baseUri = new Uri("http://epub/" + ch.FilePath);
                body = Regex.Replace(body, "(\\s(?:src|href|xlink:href)\\s*=\\s*\")([^\"#:][^\":]*)\"", x =>
                    x.Groups[1].Value + new Uri(baseUri, x.Groups[2].Value).PathAndQuery.TrimStart('/') + "\"", RegexOptions.IgnoreCase);
                sb.Append(first ? "<div>" : "<div style=\"page-break-before:always\">").Append(body).Append("</div>\n");
                first = false;
            }
            sb.Append("</body>\n</html>\n");
            string html = Path.Combine(dir, "book.html");
            File.WriteAllText(html, sb.ToString(), new UTF8Encoding(true));
            return html;
        }
    }
}
