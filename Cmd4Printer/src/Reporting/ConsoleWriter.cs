/*
 * Writes text either directly to the console through the wide-character Win32 call, or, when a
 * stream is redirected, as UTF-8 bytes without a byte-order mark to the standard stream. The
 * choice is made separately for standard output and standard error when an instance is created.
 * All instances serialize their writes on one static lock.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Cmd4Printer.Reporting
{
    /// <summary>
    /// Console output: WriteConsoleW (with optional colour) when attached to a console,
    /// UTF-8 bytes through the standard stream when redirected.
    /// </summary>
    public sealed class ConsoleWriter
    {
        /// <summary>
        /// Static so that separate instances, such as those in each reporter and in WriteJson,
        /// cannot interleave partial writes or colour changes. The cached redirected streams are
        /// likewise shared and opened once.
        /// </summary>
        private static readonly object Gate = new object();
        private static Stream _outStream, _errStream;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int n);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetConsoleMode(IntPtr h, out int mode);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WriteConsoleW(IntPtr h, string s, int n, out int written, IntPtr reserved);

        public bool IsTty { get; }
        private readonly IntPtr _out = GetStdHandle(-11), _err = GetStdHandle(-12);
        /// <summary>
        /// Colour is disabled whenever NO_COLOR exists at all, even with an empty value.
        /// </summary>
        private readonly bool _color = Environment.GetEnvironmentVariable("NO_COLOR") == null;

        public ConsoleWriter()
        {
            // GetConsoleMode succeeds only for a console handle, so a piped or redirected stream
            // is treated as not a terminal.
            IsTty = GetConsoleMode(_out, out _);
            _errTty = GetConsoleMode(_err, out _);
        }
        private readonly bool _errTty;

        public void Line(string s, ConsoleColor? color = null) { Write(s + Environment.NewLine, false, color); }
        public void Raw(string s) { Write(s, false, null); }
        public void Error(string s, ConsoleColor? color) { Write(s + Environment.NewLine, true, color); }

        private void Write(string s, bool err, ConsoleColor? color)
        {
            lock (Gate)
            {
                if (err ? _errTty : IsTty)
                {
                    var prev = ConsoleColor.Gray;
                    bool c = color.HasValue && _color;
                    if (c) { prev = Console.ForegroundColor; Console.ForegroundColor = color.Value; }
                    // The length passed is the UTF-16 character count of s, matching what
                    // WriteConsoleW expects. The previous colour is restored right after, while
                    // still inside the lock.
                    WriteConsoleW(err ? _err : _out, s, s.Length, out _, IntPtr.Zero);
                    if (c) Console.ForegroundColor = prev;
                    return;
                }
                var stream = err ? (_errStream ?? (_errStream = Console.OpenStandardError()))
                                 : (_outStream ?? (_outStream = Console.OpenStandardOutput()));
                // Each write is encoded and flushed immediately, so piped output appears in call
                // order without waiting for a buffer to fill.
                var bytes = new UTF8Encoding(false).GetBytes(s);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        /// <summary>Write a serialized object as JSON without console decoration.</summary>
        public static void WriteJson(object o)
        {
            new ConsoleWriter().Line(Newtonsoft.Json.JsonConvert.SerializeObject(o, Newtonsoft.Json.Formatting.Indented));
        }
    }
}
