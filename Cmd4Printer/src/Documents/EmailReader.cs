using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using MsgReader.Outlook;

namespace Cmd4Printer.Documents
{
    /// <summary>
    /// Reads e-mail messages into an HTML file for the browser (from, to, date and subject above
    /// the body) with the attachments saved beside it: MimeKit for EML/EMLX, MsgReader for MSG.
    /// </summary>
    public static class EmailReader
    {
        public static EmailContent ReadEml(string path, OpenOptions o)
        {
            var msg = MimeMessage.Load(path);
            string dir = o.NewTempDir();
            var c = new EmailContent();
            string html = msg.HtmlBody;
            if (html != null)
            {
                // Inline images referenced by cid: are saved beside the body and linked by name.
                int n = 0;
                foreach (var part in msg.BodyParts.OfType<MimePart>().Where(p => !string.IsNullOrEmpty(p.ContentId) && !p.IsAttachment))
                {
                    if (html.IndexOf("cid:" + part.ContentId, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string f = "inline" + (++n) + Path.GetExtension(part.FileName ?? "");
                    using (var s = File.Create(Path.Combine(dir, f))) part.Content.DecodeTo(s);
                    html = Regex.Replace(html, "cid:" + Regex.Escape(part.ContentId), f, RegexOptions.IgnoreCase);
                }
            }
            c.HtmlFile = WriteBody(dir, msg.From.ToString(), msg.To.ToString(), msg.Date == DateTimeOffset.MinValue ? "" : msg.Date.ToString("f"),
                msg.Subject, html, msg.TextBody);
            foreach (var a in msg.Attachments)
            {
                string p = AttachmentPath(dir, c, a is MessagePart ? Path.ChangeExtension(a.ContentType.Name ?? "message", ".eml") : ((MimePart)a).FileName);
                using (var s = File.Create(p))
                {
                    if (a is MessagePart mp) mp.Message.WriteTo(s);
                    else ((MimePart)a).Content.DecodeTo(s);
                }
            }
            return c;
        }

        public static EmailContent ReadMsg(string path, OpenOptions o)
        {
            using (var msg = new Storage.Message(path))
            {
                string dir = o.NewTempDir();
                var c = new EmailContent();
                string html = msg.BodyHtml;
                int n = 0;
                foreach (var a in msg.Attachments)
                {
                    if (a is Storage.Attachment at)
                    {
                        // Inline images stay with the body; the others are attachments.
                        if (html != null && !string.IsNullOrEmpty(at.ContentId) && html.IndexOf("cid:" + at.ContentId, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            string f = "inline" + (++n) + Path.GetExtension(at.FileName ?? "");
                            File.WriteAllBytes(Path.Combine(dir, f), at.Data);
                            html = Regex.Replace(html, "cid:" + Regex.Escape(at.ContentId), f, RegexOptions.IgnoreCase);
                        }
                        else if (!at.IsContactPhoto)
                            File.WriteAllBytes(AttachmentPath(dir, c, at.FileName), at.Data);
                    }
                    else if (a is Storage.Message m)
                    {
                        using (var s = File.Create(AttachmentPath(dir, c, (m.Subject ?? "message") + ".msg"))) m.Save(s);
                    }
                }
                c.HtmlFile = WriteBody(dir, msg.GetEmailSender(false, false), msg.GetEmailRecipients(RecipientType.To, false, false),
                    msg.SentOn?.ToString("f") ?? "", msg.Subject, html, msg.BodyText);
                return c;
            }
        }

        /// <summary>
        /// A unique file name in dir (the running number keeps equal names apart, as for PDF
        /// attachments); the path is added to the content's attachments.
        /// </summary>
        static string AttachmentPath(string dir, EmailContent c, string name)
        {
            string safe = string.Concat((string.IsNullOrEmpty(name) ? "attachment" : name).Split(Path.GetInvalidFileNameChars()));
            string p = Path.Combine(dir, (c.Attachments.Count + 1) + "_" + safe);
            c.Attachments.Add(p);
            return p;
        }

        /// <summary>
        /// The header block goes right after the body tag of an HTML body; a text body is shown
        /// preformatted. The file is UTF-8 with a BOM, which wins over a charset the body declares.
        /// </summary>
        static string WriteBody(string dir, string from, string to, string date, string subject, string html, string text)
        {
            var h = new StringBuilder("<div style=\"font-family:sans-serif;font-size:10pt;border-bottom:1px solid #888;padding-bottom:6px;margin-bottom:12px\">");
            foreach (var (k, v) in new[] { ("From", from), ("To", to), ("Date", date), ("Subject", subject) })
                h.Append("<div><b>" + k + ":</b> " + WebUtility.HtmlEncode(v ?? "") + "</div>");
            h.Append("</div>");
            string page;
            var body = html == null ? null : Regex.Match(html, "<body[^>]*>", RegexOptions.IgnoreCase);
            if (body != null && body.Success)
                page = html.Insert(body.Index + body.Length, h.ToString());
            else
                page = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(subject ?? "") + "</title></head><body>" + h +
                    (html ?? "<pre style=\"white-space:pre-wrap;font-family:monospace\">" + WebUtility.HtmlEncode(text ?? "") + "</pre>") + "</body></html>";
            string file = Path.Combine(dir, "message.html");
            File.WriteAllText(file, page, new UTF8Encoding(true));
            return file;
        }
    }
}
