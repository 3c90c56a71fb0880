/*
 * Turns an input path into a printable document: KindOf maps the extension, optionally rewritten
 * through an alias table, to a kind name, and Open reads the bytes and builds the matching
 * document. For pdf and image kinds, a content signature can override the extension. HTML,
 * markdown, epub, URL, mail bodies and office files are first converted to a temporary PDF and
 * then loaded as a PdfDocument. Mail and PDF attachments are opened recursively with child options
 * and joined into a CompositeDocument, and Open refuses any options whose Depth exceeds 3. XPS
 * pages are paginated and rendered by WPF objects that live on one STA worker thread per document;
 * every call to them goes through StaWorker.Invoke, which blocks the caller until the work item
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Cmd4Printer.Config;

namespace Cmd4Printer.Documents
{
    /// <summary>
    /// Maps file extensions to document kinds and opens the matching document implementation.
    /// </summary>
    public static class DocumentFactory
    {
        /// <summary>
        /// KindOf returns the first kind whose set contains the extension. No extension appears in
        /// two sets, so the result does not depend on the dictionary's enumeration order; keep it
        /// that way when adding entries.
        /// </summary>
        static readonly Dictionary<string, HashSet<string>> Kinds = new Dictionary<string, HashSet<string>>
        {
            ["pdf"] = Set("pdf"),
            ["image"] = Set("jpg", "jpeg", "jpe", "jfif", "png", "bmp", "dib", "gif", "tif", "tiff", "emf", "wmf"),
            ["wic"] = Set("webp", "heic", "heif", "avif", "jxr", "wdp", "hdp", "ico"),
            ["tga"] = Set("tga"),
            ["psd"] = Set("psd", "psb"),
            ["text"] = Set("txt", "text", "log", "ini", "bat", "cmd", "c", "cpp", "h", "java", "js", "php", "ps1", "ps1m", "py", "vb", "vbs", "ics", "vcf", "json", "xml", "sql", "cs"),
            ["raw"] = Set("zpl", "prn", "pcl", "epl"),
            ["xps"] = Set("xps", "oxps"),
            ["html"] = Set("htm", "html", "xhtml", "mht", "mhtml", "svg"),
            ["markdown"] = Set("md", "markdown"),
            ["epub"] = Set("epub"),
            ["word"] = Set("doc", "docx", "docm", "dot", "dotx", "dotm", "rtf", "odt", "wps"),
            ["excel"] = Set("xls", "xlsx", "xlsm", "xlsb", "xlt", "xltx", "ods", "csv"),
            ["powerpoint"] = Set("ppt", "pptx", "pptm", "pps", "ppsx", "pot", "potx", "odp"),
            ["visio"] = Set("vsd", "vsdx", "vsdm", "vdx"),
            ["publisher"] = Set("pub"),
            ["email"] = Set("eml", "emlx", "msg"),
            ["cad"] = Set("dxf", "plt", "hpgl", "hgl"),
            ["cad-proprietary"] = Set("dwg", "dwf", "dwfx"),
        };

        /// <summary>
        /// Stores each extension with its leading dot and compares ignoring case, so Set("jpg")
        /// matches both ".jpg" and ".JPG" as returned by Path.GetExtension.
        /// </summary>
        static HashSet<string> Set(params string[] e) => new HashSet<string>(e.Select(x => "." + x), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only http and https count, in any letter case; null gives false.
        /// </summary>
        public static bool IsUrl(string s) => s != null && (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

        static string Ext(string path, IDictionary<string, string> aliases)
        {
            // Path.GetExtension returns the dot, for example ".mkd". Alias keys are looked up
            // without the dot, and the alias value may be written with or without one; for example
            // {"mkd": "md"} turns ".mkd" into ".md". The Length check skips names that have no
            // extension.
            var e = Path.GetExtension(path) ?? "";
            if (aliases != null && e.Length > 1 && aliases.TryGetValue(e.TrimStart('.'), out var a))
                e = "." + a.TrimStart('.');
            return e;
        }

        public static string KindOf(string path, IDictionary<string, string> aliases = null)
        {
            if (IsUrl(path))
                return "url";
            var ext = Ext(path, aliases);
            foreach (var k in Kinds)
                if (k.Value.Contains(ext))
                    return k.Key;
            return null;
        }

        public static bool IsSupported(string path, IDictionary<string, string> aliases = null) => KindOf(path, aliases) != null;

        /// <summary>
        /// Pairs each kind name with its dotted extensions.
        /// </summary>
        public static IEnumerable<(string, IEnumerable<string>)> Families() => Kinds.Select(k => (k.Key, (IEnumerable<string>)k.Value));

        public static IDocument Open(string path, IEnumerable<string> passwords)
        {
            // A null password list becomes an empty one.
            return Open(path, new OpenOptions { Passwords = passwords?.ToList() ?? new List<string>() });
        }

        public static IDocument Open(string path, OpenOptions o)
        {
            // Guards recursion through attachments, because every nested Open is called with
            // o.Child().
            if (o.Depth > 3)
                throw new DocumentException("UNSUPPORTED_FORMAT", "attachment nesting deeper than 3");

            var kind = KindOf(path, o.Aliases) ?? throw new DocumentException("UNSUPPORTED_FORMAT");
            string ext = Ext(path, o.Aliases).ToLowerInvariant();
            // URLs are never read from disk. The engine is looked up under the kind "html", so a
            // configured html engine also applies to URLs.
            if (kind == "url")
                return Converted(new BrowserConverter(EngineFor("html", ext, o)), path, o, "url");

            byte[] data = ReadShared(path);
            // content signature overrides the extension for pdf and image files
            string sig = Sniff(data);
            // Only files classified as pdf or image by extension are re-routed, for example a
            // ".jpg" that holds a PDF header becomes "pdf". A ".txt" with a PDF header still stays
            // "text".
            if (sig != null && sig != kind)
            {
                if (kind == "pdf" || kind == "image")
                    kind = sig;
            }
            switch (kind)
            {
                case "pdf":
                    // Embedded files are handled before returning, so the result may be a
                    // composite rather than the bare PdfDocument.
                    return WithPdfAttachments(new PdfDocument(data, o.Passwords, "pdfium"), o);
                case "image":
                    return new ImageDocument(data);
                case "wic":
                    // WicImage.Decode yields a list of bitmaps, while the TGA and PSD decoders
                    // below yield a single bitmap each.
                    return new ImageDocument(WicImage.Decode(data), "wic");
                case "tga":
                    return new ImageDocument(new List<Bitmap> { WicImage.DecodeTga(data) }, "tga");
                case "psd":
                    return new ImageDocument(new List<Bitmap> { WicImage.DecodePsd(data) }, "psd");
                case "text":
                    return new TextDocument(data, o.TextFont, o.TextFontSize);
                case "raw":
                    if (data.Length == 0) throw new DocumentException("CORRUPTED_FILE", "empty file");
                    return new RawDocument(data);
                case "xps":
                    return OpenXps(data, o);
                case "html":
                    return Converted(new BrowserConverter(EngineFor("html", ext, o)), path, o, "html");
                case "cad-proprietary":
                    // These extensions are always rejected, even though they are recognised.
                    throw new DocumentException("ENGINE_MISSING", Messages.Get("engine.dwg_missing"));
                case "cad":
                    return new CadDocument(data, ext);
                case "markdown":
                {
                    // Markdown is rendered to an HTML temp file so that the browser converter can
                    // print it. The decoder's detected-encoding output is discarded.
                    var temp = o.NewTempFile(".html");
                    var md = TextDecoder.Decode(data, out _);
                    var html = Markdown.ToHtml(md, Path.GetFileName(path));
                    // relative links resolve against the source file's directory
                    var baseDir = Path.GetDirectoryName(Path.GetFullPath(path));
                    html = html.Replace("<head>", "<head><base href=\"" + new Uri(baseDir + Path.DirectorySeparatorChar).AbsoluteUri + "\">");
                    File.WriteAllText(temp, html, new System.Text.UTF8Encoding(true));
                    // Deleting the temp file afterwards is safe, because Converted has already
                    // read the PDF bytes into memory.
                    try { return Converted(new BrowserConverter(EngineFor("html", ext, o)), temp, o, "markdown"); }
                    finally { TryDelete(temp); }
                }
                case "epub":
                {
                    // The returned HTML file sits in its own directory, and the whole directory is
                    // removed once conversion has finished or failed.
                    string temp = Epub.ToHtmlFile(path, o);
                    try
                    {
                        return Converted(new BrowserConverter(EngineFor("html", ext, o)), temp, o, "epub");
                    }
                    finally
                    {
                        try { Directory.Delete(Path.GetDirectoryName(temp), true); } catch (Exception) { }
                    }
                }
                case "word":
                case "excel":
                case "powerpoint":
                case "visio":
                case "publisher":
                {
                    var engine = EngineFor(kind, ext, o);
                    // An engine setting is accepted only when it is absent, "office" or "auto".
                    // Any other name raises ENGINE_MISSING, and the setting is not passed on to
                    // OfficeConverter.
                    if (engine != null && engine != "office" && engine != "auto")
                        throw new DocumentException("ENGINE_MISSING", Messages.Format("engine.unknown", engine, ext));
                    return Converted(new OfficeConverter(kind), path, o, "office-" + kind);
                }
                case "email":
                    return OpenEmail(path, ext, o);
                default:
                    throw new DocumentException("UNSUPPORTED_FORMAT");
            }
        }

        /// <summary>
        /// Engine chosen for the extension, falling back to the one chosen for the kind.
        /// </summary>
        static string EngineFor(string kind, string ext, OpenOptions o)
        {
            // A key matching the extension without its dot wins over a key matching the kind. With
            // Engines {"svg": "x", "html": "y"}, ".svg" gets "x" and ".htm" gets "y".
            if (o.Engines == null)
                return null;
            if (o.Engines.TryGetValue(ext.TrimStart('.'), out var e) || o.Engines.TryGetValue(kind, out e))
                return e;
            return null;
        }

        static IDocument Converted(IDocumentConverter conv, string src, OpenOptions o, string label)
        {
            // Availability is checked before any temp file is created, and the converter's reason
            // becomes the error text.
            if (!conv.IsAvailable(out var why))
                throw new DocumentException("ENGINE_MISSING", why);
            string pdf = o.NewTempFile(".pdf");
            try
            {
                // The converter's returned note is appended to the engine label; for example the
                // Id "office" with the note "pdf" gives "office (pdf)". The PDF is loaded with no
                // passwords.
                var how = conv.ConvertToPdf(src, pdf, o);
                byte[] data = File.ReadAllBytes(pdf);
                return new PdfDocument(data, null, conv.Id + (string.IsNullOrEmpty(how) ? "" : " (" + how + ")"));
            }
            finally { TryDelete(pdf); }
        }

        /// <summary>Mail body and attachments as a composite document. Unreadable mail is CORRUPTED_FILE.</summary>
        static IDocument OpenEmail(string path, string ext, OpenOptions o)
        {
            EmailContent mail;
            try
            {
                // Any non-DocumentException raised while reading a .msg, .emlx or .eml file is
                // wrapped as CORRUPTED_FILE below, while DocumentExceptions pass through
                // unchanged.
                if (ext == ".msg")
                    mail = EmailReader.ReadMsg(path, o);
                else if (ext == ".emlx")
                {
                    // EMLX: a leading byte-count line, then the EML message
                    byte[] data = File.ReadAllBytes(path);
                    // Everything up to and including the first line feed is dropped. If there is
                    // no line feed, nl is -1, Skip(0) keeps the whole file, and it is parsed as
                    // plain EML.
                    int nl = Array.IndexOf(data, (byte)0x0A);
                    var tmp = o.NewTempFile(".eml");
                    File.WriteAllBytes(tmp, data.Skip(nl + 1).ToArray());
                    try { mail = EmailReader.ReadEml(tmp, o); } finally { TryDelete(tmp); }
                }
                else
                    mail = EmailReader.ReadEml(path, o);
            }
            catch (DocumentException) { throw; }
            catch (Exception ex) { throw new DocumentException("CORRUPTED_FILE", ex.Message, ex); }

            // The body's HTML directory is handed to the composite, and it is deleted here if
            // building the composite fails.
            var dirs = new List<string> { Path.GetDirectoryName(mail.HtmlFile) };
            var docs = new List<IDocument>();
            var failed = new List<string>();
            IDocument body = null;
            var attachmentDocs = new List<IDocument>();
            try
            {
                // With "only" the body is not converted, so it is never printed.
                body = o.Attachments == "only" ? null
                    : Converted(new BrowserConverter(EngineFor("html", ".html", o)), mail.HtmlFile, o, "email");
                if (o.Attachments != "ignore")
                    foreach (var attachment in mail.Attachments)
                    {
                        // Unsupported or failing attachments are recorded in failed and skipped.
                        // Exceptions other than DocumentException reach the outer catch, which
                        // disposes everything already opened.
                        if (!IsSupported(attachment, o.Aliases))
                        { failed.Add(Path.GetFileName(attachment) + ": " + Messages.Fail("UNSUPPORTED_FORMAT")); continue; }
                        try { attachmentDocs.Add(Open(attachment, o.Child())); }
                        catch (DocumentException fe) { failed.Add(Path.GetFileName(attachment) + ": " + Messages.Fail(fe.Code)); }
                    }
                // "before" places attachments ahead of the body, and every other setting places
                // the body first.
                if (o.Attachments == "before") { docs.AddRange(attachmentDocs); if (body != null) docs.Add(body); }
                else { if (body != null) docs.Add(body); docs.AddRange(attachmentDocs); }
                // This happens, for example, with "only" when no attachment could be opened, or
                // with "ignore" when there is no body.
                if (docs.Count == 0)
                    throw new DocumentException("PAGE_RANGE_EMPTY", "no attachments");
                var c = new CompositeDocument("email", docs, dirs);
                c.PartErrors.AddRange(failed);
                return c;
            }
            catch (Exception) { foreach (var d in attachmentDocs) d.Dispose(); body?.Dispose(); foreach (var d in dirs) try { Directory.Delete(d, true); } catch (Exception) { } throw; }
        }

        /// <summary>Files embedded in a PDF, placed before or after it, alone or ignored as the attachment option says.
        /// Without embedded files the PdfDocument is returned as it is.</summary>
        static IDocument WithPdfAttachments(PdfDocument pdf, OpenOptions o)
        {
            // With "ignore" no embedded files are extracted at all.
            if (o.Attachments == "ignore")
                return pdf;
            List<(string name, byte[] data)> atts;
            // Failure to list the embedded files is not fatal, and the PDF prints alone.
            try { atts = pdf.GetAttachments(); }
            catch (Exception) { return pdf; }
            if (atts.Count == 0)
            {
                // With "only" and no attachments, the PDF is released here because nothing takes
                // ownership of it.
                if (o.Attachments == "only")
                { pdf.Dispose(); throw new DocumentException("PAGE_RANGE_EMPTY", "no attachments"); }
                return pdf;
            }

            // Attachments are written to disk so that the nested Open can classify them by
            // extension and read them by path.
            string dir = o.NewTempDir();
            var attachmentDocs = new List<IDocument>();
            var failed = new List<string>();
            int n = 0;
            foreach (var (name, att) in atts)
            {
                // Invalid filename characters are removed, not replaced, and a null name becomes
                // "attachment".
                string safe = string.Concat((name ?? "attachment").Split(Path.GetInvalidFileNameChars()));
                // The counter keeps same-named files apart; two attachments named "a.pdf" become
                // "1_a.pdf" and "2_a.pdf".
                string p = Path.Combine(dir, (++n) + "_" + safe);
                File.WriteAllBytes(p, att);
                if (!IsSupported(p, o.Aliases))
                { failed.Add(safe + ": " + Messages.Fail("UNSUPPORTED_FORMAT")); continue; }
                try { attachmentDocs.Add(Open(p, o.Child())); }
                catch (DocumentException fe) { failed.Add(safe + ": " + Messages.Fail(fe.Code)); }
                catch (Exception) { foreach (var d in attachmentDocs) d.Dispose(); pdf.Dispose(); BrowserConverter.TryDeleteDir(dir); throw; }
            }
            var docs = new List<IDocument>();
            // In "only" mode the PDF itself is disposed and left out, so only attachments print.
            if (o.Attachments == "before") { docs.AddRange(attachmentDocs); docs.Add(pdf); }
            else if (o.Attachments == "only") { docs.AddRange(attachmentDocs); pdf.Dispose(); }
            else { docs.Add(pdf); docs.AddRange(attachmentDocs); }
            // This can happen only in "only" mode when every attachment failed or was unsupported.
            if (docs.Count == 0)
            { BrowserConverter.TryDeleteDir(dir); throw new DocumentException("PAGE_RANGE_EMPTY", "no printable attachments"); }
            // The composite receives the temp directory along with the parts.
            var c = new CompositeDocument("pdfium+attachments", docs, new List<string> { dir });
            c.PartErrors.AddRange(failed);
            return c;
        }

        /// <summary>Kept out of Open so that a runtime without WPF (Mono) fails only XPS files, not every file Open handles.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static IDocument OpenXps(byte[] data, OpenOptions o) => new XpsPrintDocument(data, o);

        /// <summary>
        /// Cleanup errors are swallowed so that they cannot mask the result or the original
        /// exception.
        /// </summary>
        static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch (Exception) { } }

        /// <summary>Detects the format from the content. The PDF header is searched within the first 1024 bytes.</summary>
        static string Sniff(byte[] d)
        {
            // The PDF test runs first, so a PDF header anywhere in the first bytes wins over an
            // image signature at offset 0. The image signatures are checked only at the start of
            // the data.
            if (d.Length >= 5 && StartsWithWithin(d, new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D }, 1024))
                return "pdf";
            if (d.Length >= 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF)
                return "image"; // jpeg
            if (d.Length >= 8 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47)
                return "image"; // png
            if (d.Length >= 4 && ((d[0] == 0x49 && d[1] == 0x49 && d[2] == 0x2A) || (d[0] == 0x4D && d[1] == 0x4D && d[3] == 0x2A)))
                return "image"; // tiff
            if (d.Length >= 3 && d[0] == 0x47 && d[1] == 0x49 && d[2] == 0x46) return "image"; // gif
            if (d.Length >= 2 && d[0] == 0x42 && d[1] == 0x4D) return "image"; // bmp
            return null;
        }

        static bool StartsWithWithin(byte[] d, byte[] sig, int within)
        {
            // The signature may start at any offset from 0 to within inclusive, which is 1025
            // positions for 1024. When d is shorter than sig, max is negative, the loop does not
            // run, and the result is false.
            int max = Math.Min(d.Length - sig.Length, within);
            for (int i = 0; i <= max; i++)
            {
                bool ok = true;
                for (int j = 0; j < sig.Length && ok; j++)
                    ok = d[i + j] == sig[j];
                if (ok)
                    return true;
            }
            return false;
        }

        /// <summary>Reads a file that other applications may hold open. Missing, denied and locked files map to their error codes.</summary>
        public static byte[] ReadShared(string path)
        {
            try
            {
                // ReadWrite and Delete sharing let the read succeed while another program has the
                // file open for writing or deletion.
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    var buf = new byte[f.Length];
                    int read = 0;
                    while (read < buf.Length)
                    {
                        // Read may return fewer bytes than requested, so the loop continues until
                        // the buffer is full or the stream returns 0.
                        int n = f.Read(buf, read, buf.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    // Empty files are rejected here for every kind that is read from disk.
                    if (buf.Length == 0)
                        throw new DocumentException("CORRUPTED_FILE", "empty file");
                    return buf;
                }
            }
            catch (FileNotFoundException) { throw new DocumentException("FILE_NOT_FOUND"); }
            catch (DirectoryNotFoundException) { throw new DocumentException("FILE_NOT_FOUND"); }
            catch (UnauthorizedAccessException) { throw new DocumentException("ACCESS_DENIED"); }
            catch (IOException io) when ((io.HResult & 0xFFFF) == 32 || (io.HResult & 0xFFFF) == 33) { throw new DocumentException("FILE_LOCKED"); }
        }
    }

    /// <summary>Dedicated STA thread that runs queued work items one after another.</summary>
    internal sealed class StaWorker : IDisposable
    {
        /// <summary>
        /// Runs the queued actions one at a time in FIFO order.
        /// </summary>
        readonly Thread _thread;
        readonly System.Collections.Concurrent.BlockingCollection<Action> _queue = new System.Collections.Concurrent.BlockingCollection<Action>();

        public StaWorker()
        {
            // The loop ends only after CompleteAdding has been called and the queue is empty. As a
            // background thread, it does not keep the process alive.
            _thread = new Thread(() =>
            {
                foreach (var a in _queue.GetConsumingEnumerable())
                    a();
            })
            { IsBackground = true, Name = "Cmd4Printer STA" };
            // The apartment state must be set before Start, and WPF objects need an STA thread.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        /// <summary>
        /// Blocks the caller until the action has run on the worker thread. Calling Invoke from
        /// inside a queued action would deadlock, because the worker would wait on itself.
        /// </summary>
        public T Invoke<T>(Func<T> f)
        {
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                _queue.Add(() =>
                {
                    // Exceptions are captured on the worker thread so that the loop keeps running
                    // for later items.
                    try { result = f(); } catch (Exception e) { error = e; } finally { done.Set(); }
                });
                done.Wait();
            }
            // Every failure, including a DocumentException thrown inside f, is rewrapped as
            // ENGINE_FAILED while keeping its message.
            if (error != null)
                throw new DocumentException("ENGINE_FAILED", error.Message, error);
            return result;
        }

        public void Dispose()
        {
            // Items already queued still run. Adding after this point makes BlockingCollection
            // throw InvalidOperationException.
            _queue.CompleteAdding();
            // Waits at most 5 seconds; a stuck action leaves the background thread running.
            _thread.Join(5000);
        }
    }

    /// <summary>
    /// XPS document rendered with the WPF XPS stack (PresentationCore / ReachFramework).
    /// All WPF objects are created and used on a dedicated STA thread.
    /// </summary>
    public sealed class XpsPrintDocument : IDocument
    {
        /// <summary>
        /// Each XPS document owns its own worker thread, and every use of _xps and _pag must go
        /// through _sta.
        /// </summary>
        readonly StaWorker _sta = new StaWorker();
        /// <summary>
        /// XpsDocument opens from a path, so the bytes are written to a temp file that is kept
        /// until Dispose.
        /// </summary>
        readonly string _tempCopy;
        XpsDocument _xps;
        DocumentPaginator _pag;
        /// <summary>
        /// Page sizes are cached in points at open time, so PageCount and GetPageSize never touch
        /// the STA thread.
        /// </summary>
        readonly List<SizeF> _sizes = new List<SizeF>();

        public string Engine { get { return "xps"; } }
        public int PageCount { get { return _sizes.Count; } }
        public bool IsRaw { get { return false; } }
        public byte[] RawData { get { return null; } }

        public XpsPrintDocument(byte[] data, OpenOptions o)
        {
            _tempCopy = o.NewTempFile(".xps");
            File.WriteAllBytes(_tempCopy, data);
            try
            {
                // The lambda returns 0 only because Invoke takes a Func. The CORRUPTED_FILE thrown
                // inside it reaches the caller as ENGINE_FAILED.
                _sta.Invoke(() =>
                {
                    _xps = new XpsDocument(_tempCopy, FileAccess.Read);
                    var seq = _xps.GetFixedDocumentSequence() ?? throw new DocumentException("CORRUPTED_FILE", "no fixed document sequence");
                    _pag = seq.DocumentPaginator;
                    // The page count must be computed before reading PageCount.
                    _pag.ComputePageCount();
                    int n = _pag.PageCount;
                    for (int i = 0; i < n; i++)
                    {
                        var s = _pag.GetPage(i).Size; // WPF DIP (1/96 in)
                        // converted to points (1/72 in)
                        _sizes.Add(new SizeF((float)(s.Width * 0.75), (float)(s.Height * 0.75)));
                    }
                    return 0;
                });
                if (_sizes.Count == 0)
                    throw new DocumentException("CORRUPTED_FILE", "XPS has no pages");
            }
            // A package that fails to open releases the worker thread and the temp copy at once.
            catch (Exception) { Dispose(); throw; }
        }

        /// <summary>
        /// The index is not range-checked here, so an invalid index throws from the list.
        /// </summary>
        public SizeF GetPageSize(int index) { return _sizes[index]; }

        public Bitmap RenderBitmap(int index, int pixelW, int pixelH)
        {
            return _sta.Invoke(() =>
            {
                var page = _pag.GetPage(index);
                // The page is scaled independently on each axis to fill the pixel box. For
                // example, an 816 DIP wide page rendered 1700 pixels wide gives sx of about 2.08,
                // and the page is stretched if sx and sy differ.
                double sx = pixelW / page.Size.Width, sy = pixelH / page.Size.Height;
                var dv = new System.Windows.Media.DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, pixelW, pixelH));
                    dc.PushTransform(new System.Windows.Media.ScaleTransform(sx, sy));
                    dc.DrawRectangle(new System.Windows.Media.VisualBrush(page.Visual), null, new System.Windows.Rect(page.Size));
                    dc.Pop();
                }
                // At 96 dpi one DIP maps to one pixel, so the drawing coordinates above are
                // pixels.
                var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(pixelW, pixelH, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                rtb.Render(dv);
                return WicImage.ToBitmap(rtb);
            });
        }

        public void Render(int index, IntPtr hdc, RectangleF target)
        {
            // bitmap size is capped at 2600 pixels on the longer side
            float scale = Math.Min(1f, 2600f / Math.Max(target.Width, target.Height));
            int w = Math.Max(1, (int)(target.Width * scale));
            int h = Math.Max(1, (int)(target.Height * scale));
            using (var bmp = RenderBitmap(index, w, h))
            using (var g = Graphics.FromHdc(hdc))
            {
                // The target rectangle is taken in device pixels, and the bitmap is stretched into
                // it.
                g.PageUnit = GraphicsUnit.Pixel;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(bmp, target);
            }
        }

        public void Dispose()
        {
            // This is also called from a failed constructor, when _xps may still be null. Failures
            // while closing are ignored so that the thread is still stopped and the temp file is
            // still removed.
            try { _sta.Invoke(() => { _xps?.Close(); return 0; }); } catch (Exception) { }
            _sta.Dispose();
            // The package is closed before deletion, because the file cannot be deleted while it
            // is still open.
            try { File.Delete(_tempCopy); } catch (Exception) { }
        }
    }
}
