using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Cmd4Printer.Cli;
using Cmd4Printer.CommandLine;
using Cmd4Printer.Config;
using Xunit;

namespace Cmd4Printer.Tests
{
    /// <summary>Settings layers, legacy aliases, settings files, text decoding and the settings window.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// Only the layering test passes files as true; every other test leaves it false.
        /// </summary>
        private static Settings Resolve(string args, bool files = false) => Settings.Resolve(CommandLineParser.Parse(args), files);

        private static string Ini(string text)
        {
            // The name is fixed, and every caller resolves with the returned path before writing
            // another file.
            var path = Path.Combine(Cli.TempDir(), "s.ini");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void EachLayerOverridesTheOneBelow()
        {
            // four keys that only take effect in modes these runs do not use, so other tests are not disturbed;
            // the machine's and the user's files are put back afterwards
            var files = new[] { Settings.GlobalIniPath, Settings.UserIniPath };
            // Null marks a file that did not exist, so the finally block deletes it instead of
            // rewriting it.
            var saved = files.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
            try
            {
                // The machine and user folders may not exist yet, and WriteAllText does not create
                // them.
                foreach (var f in files) Directory.CreateDirectory(Path.GetDirectoryName(f));
                // The four keys are set by 4, 3, 2 and 1 layers in turn (global, user, -inipath,
                // command line), so each key reports the highest layer that gives it.
                File.WriteAllText(files[0], "[props]\nspjob_name=global\n[options]\nscript_params=global\n[postproc]\npassed_name=global\nfailed_name=global\n");
                File.WriteAllText(files[1], "[options]\nscript_params=user\n[postproc]\npassed_name=user\nfailed_name=user\n");
                var ini = Ini("[postproc]\npassed_name=inipath\nfailed_name=inipath\n");

                var s = Resolve("-inipath \"" + ini + "\" -postproc failed_name:cmd", true);
                Assert.Equal(new[] { "global", "user", "inipath", "cmd" },
                    new[] { s.Get("props", "spjob_name"), s.Get("options", "script_params"), s.Get("postproc", "passed_name"), s.Get("postproc", "failed_name") });
                // With no files and no arguments the built-in default shows through.
                Assert.Equal("{SrcFileName}.{SrcFileExt}", Resolve("").Get("postproc", "passed_name"));
            }
            finally
            {
                for (int i = 0; i < files.Length; i++)
                    if (saved[i] != null) File.WriteAllBytes(files[i], saved[i]); else File.Delete(files[i]);
            }
        }

        [Fact]
        public void LegacyAliasesFeedCollationAndJobNameUnlessTheNewNameIsGivenHigher()
        {
            // Neither name given: collation defaults to bydocuments.
            Assert.Equal("bydocuments", Resolve("").Collation());
            Assert.Equal("bypages", Resolve("-props collate:copies").Collation());
            // A legacy collate on the command line outranks collation in a lower layer, because
            // the higher layer wins whichever name it uses.
            Assert.Equal("bydocuments", Resolve("-props collate:documents -inipath \"" + Ini("[props]\ncollation=bypages") + "\"").Collation());
            Assert.Equal("asinprinter", Resolve("-props collation:asinprinter -inipath \"" + Ini("[props]\ncollate=copies") + "\"").Collation());

            Assert.Equal(ParamCatalog.DefaultJobName, Resolve("").JobNameTemplate());
            Assert.Equal("{SrcFileName}", Resolve("-props job_name:{SrcFileName}").JobNameTemplate());
            // prjob_name on the command line outranks job_name from the file.
            Assert.Equal("x", Resolve("-props prjob_name:x -inipath \"" + Ini("[props]\njob_name=y") + "\"").JobNameTemplate());
        }

        [Fact]
        public void ASettingsFileIsCheckedAsTheCommandLineIs()
        {
            // Each line probes one check: a misspelt key, a bad enum value, an out-of-range
            // number, upper-case text, a section other than props, and an alias written with its
            // leading dot.
            var ini = Ini("; comment\n[props]\ncopis=2\nduplex=sideways\ncopies=0\ncolor=GRAYSCALE\n[fls]\nhtml_width=5\n[options]\nsrcpwd=a\n[aliases]\n.pdfx=pdf\n");
            // The messages are matched as text, so the language is fixed.
            var s = Resolve("-inipath \"" + ini + "\" -options lang:en-us");
            Assert.Contains(s.Warnings, w => w.Contains("copis") && w.Contains("\"copies\""));
            Assert.Contains(s.Warnings, w => w.Contains("duplex:sideways"));
            // Errors name the key in command-line form even when it came from a file.
            Assert.Contains(s.Errors, e => e.Contains("-props copies"));
            Assert.Equal("default", s.Get("props", "duplex"));
            Assert.Equal("grayscale", s.Get("props", "color"));
            Assert.Equal("5", s.Get("fls", "html_width"));
            Assert.Equal("pdf", s.Aliases["pdfx"]);
            // The alias is stored without its dot and matched regardless of case.
            Assert.Equal("pdf", Documents.DocumentFactory.KindOf("x.PDFX", s.Aliases));
            // a repeatable key keeps all its values from the highest layer that gives it
            Assert.Equal(new[] { "a" }, s.GetAll("options", "srcpwd"));
            // Command-line values replace the file's values instead of being added to them.
            Assert.Equal(new[] { "b", "c" }, Resolve("-inipath \"" + ini + "\" -options srcpwd:b srcpwd:c").GetAll("options", "srcpwd"));
            // A listed extension may be written with or without its dot.
            Assert.Equal("word", Resolve("-engine file_format:.docx,rtf name:word").Engines["rtf"]);
        }

        [Fact]
        public void TextIsDecodedByByteOrderMarkElseUtf8ElseTheChineseCodePage()
        {
            // These bytes are not valid UTF-8 and have no byte order mark, so only the code-page
            // 936 fallback can read them.
            Assert.Equal("中文", TextDecoder.Decode(Encoding.GetEncoding(936).GetBytes("中文"), out var gbk));
            Assert.Equal(936, gbk.CodePage);
            Assert.Equal("中文", TextDecoder.Decode(Encoding.UTF8.GetBytes("中文"), out var utf8));
            Assert.Equal(65001, utf8.CodePage);
            Assert.Equal("中文", TextDecoder.Decode(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("中文")).ToArray(), out var utf16));
            Assert.Equal(1200, utf16.CodePage);
        }

        [Fact]
        public void TheSettingsWindowSavesWhatTheNextRunReads()
        {
            // Off Windows, WinForms needs an X display; one is started on :99 when none is set.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT && Environment.GetEnvironmentVariable("DISPLAY") == null)
            {
                if (!File.Exists("/usr/bin/Xvfb")) return;   // no X server to open the window on
                Process.Start("/usr/bin/Xvfb", ":99");
                // Gives Xvfb time to accept connections before the window opens.
                System.Threading.Thread.Sleep(1500);
                Environment.SetEnvironmentVariable("DISPLAY", ":99");
            }
            var ini = Ini("[props]\ncopies=3\n[options]\nsort=name\n");
            var args = "-inipath \"" + ini + "\"";
            bool saved = false;
            // A WinForms timer ticks on the UI thread once the window's message loop runs, so it
            // can edit and close the window while Show is blocking.
            var timer = new Timer { Interval = 300 };
            timer.Tick += (o, e) =>
            {
                // Stopped at once so the edit runs a single time.
                timer.Stop();
                // The settings window is taken to be the only open form.
                var form = Application.OpenForms[0];
                var grid = All(form).OfType<DataGridView>().Single();
                grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "copies").Cells[1].Value = "5";
                // The caption depends on the interface language.
                var save = All(form).OfType<Button>().Single(b => b.Text == "Save" || b.Text == "保存");
                save.PerformClick();
                saved = true;
                form.Close();
            };
            timer.Start();
            Assert.Equal(0, SettingsWindow.Show(Resolve(args)));
            Assert.True(saved);
            // Fresh resolves read the saved file; sort checks that keys left unedited survive the
            // save.
            Assert.Equal(5, Resolve(args).Int("props", "copies"));
            Assert.Equal("name", Resolve(args).Get("options", "sort"));
        }

        /// <summary>
        /// Walks every descendant control depth-first, parent before children.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    }
}
