/*
 * Runs the program on files in fresh temp folders and checks the warnings on stderr, the exit
 * codes and the dry-run reports. Dry runs use output:json, and Sheets reads the sheet count from
 * that report. The tests cover misspelled keys and values, where settings come from and which
 * wins, a missing -inipath file, -cmdlines batches, -ini without a desktop, and the message
 * language.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Cmd4Printer.Tests
{
    /// <summary>
    /// The command-line jobs of issue 3, run through cmd4printer.exe. Dry runs go to the default
    /// printer, so they need the stand-in printers (stubs/printers.sh).
    /// </summary>
    public class CommandLineTests
    {
        /// <summary>Writes a one-page PDF, a.pdf.</summary>
        internal static string Pdf(string dir)
        {
            // PagesTests.Pdf with one empty content string gives a single blank page, written over
            // any earlier a.pdf.
            var path = Path.Combine(dir, "a.pdf");
            File.WriteAllBytes(path, PagesTests.Pdf(""));
            return path;
        }

        /// <summary>
        /// Takes the first "sheets": number on stdout. If it is missing, Groups[1].Value is empty
        /// and int.Parse throws FormatException.
        /// </summary>
        private static int Sheets(Cli.Result r) => int.Parse(Regex.Match(r.Out, "\"sheets\":\\s*(\\d+)").Groups[1].Value);

        [Fact]
        public void AnUnknownKeyAndABadEnumValueAreWarnedAboutAndTheRunGoesOn()
        {
            var dir = Cli.TempDir();
            Pdf(dir);
            // Both a misspelled key and an unknown duplex value must only warn, and the dry run
            // must still go ahead.
            var r = Cli.Run("-src a.pdf -props copis:2 duplex:sideways -options dryrun:yes lang:en-us", dir);
            Assert.Contains("Unknown parameter \"-props copis:2\" ignored. Did you mean \"copies\"?", r.Err);
            Assert.Contains("Invalid value \"-props duplex:sideways\" ignored; default \"default\" is used.", r.Err);
            // r.All is the failure message, so both streams show when the run fails.
            Assert.True(r.Exit == 0, r.All);
            Assert.Contains("Dry run: files 1", r.Out);
        }

        [Fact]
        public void AnIniPathFileSetsCopiesTheCommandLineWinsAndTheUsersIniActsAlike()
        {
            var dir = Cli.TempDir();
            Pdf(dir);
            // The settings file asks for 3 copies in [props].
            File.WriteAllText(Path.Combine(dir, "my.ini"), "[props]\r\ncopies=3\r\n");
            // The leading space lets this string be appended straight after other arguments.
            const string dry = " -src a.pdf -options dryrun:yes output:json";
            var fromFile = Cli.Run("-inipath my.ini" + dry, dir);
            Assert.True(fromFile.Exit == 0, fromFile.All);
            // One page at copies=3 gives 3 sheets. In the next run -props copies:2 on the command
            // line beats the file and gives 2.
            Assert.Equal(3, Sheets(fromFile));
            Assert.Equal(2, Sheets(Cli.Run("-inipath my.ini -props copies:2" + dry, dir)));

            var home = Cli.TempDir();
            // This is the user file under XDG_CONFIG_HOME, which Cli.Run sets to home/.config.
            // Without -inipath it still gives 3 sheets.
            Directory.CreateDirectory(Path.Combine(home, ".config", "Cmd4Printer"));
            File.Copy(Path.Combine(dir, "my.ini"), Path.Combine(home, ".config", "Cmd4Printer", "Cmd4Printer.ini"));
            Assert.Equal(3, Sheets(Cli.Run(dry, dir, home: home)));
        }

        [Fact]
        public void AMissingIniPathFileIsAUsageError()
        {
            // The working folder is new, so neither missing.ini nor a.pdf exists. The settings
            // file is reported with exit code 2.
            var r = Cli.Run("-inipath missing.ini -src a.pdf -options lang:en-us");
            Assert.Equal(2, r.Exit);
            Assert.Contains("Settings file \"missing.ini\" not found.", r.Err);
        }

        [Fact]
        public void CmdLinesRunsEveryLineGivesTheWorstCodeAndRefusesNesting()
        {
            var dir = Cli.TempDir();
            // A comment, a blank line, a line that starts with the exe name, and a failing line.
            // The batch must print the version, report missing.ini, and exit with the worse code,
            // 2.
            File.WriteAllText(Path.Combine(dir, "cmds.txt"),
                "# versions first\r\n\r\ncmd4printer.exe -version\r\n-inipath missing.ini -src a.pdf -options lang:en-us\r\n");
            var r = Cli.Run("-cmdlines cmds.txt", dir);
            Assert.Matches(@"^\d+\.\d+\.\d+\s*$", r.Out);
            Assert.Contains("\"missing.ini\"", r.Err);
            Assert.Equal(2, r.Exit);

            // A batch that calls -cmdlines again is refused with 2. No version is printed, so the
            // inner cmds.txt never runs.
            File.WriteAllText(Path.Combine(dir, "nested.txt"), "-cmdlines cmds.txt\n");
            var nested = Cli.Run("-cmdlines nested.txt", dir);
            Assert.Equal(2, nested.Exit);
            Assert.Contains("-cmdlines", nested.Err);
            Assert.DoesNotMatch(@"\d+\.\d+\.\d+", nested.Out);
        }

        [Fact]
        public void IniCannotOpenTheWindowWithoutADesktopSession()
        {
            // The test process has no desktop session, so -ini ends with exit code 3 and a message
            // instead of opening the window.
            var r = Cli.Run("-ini -options lang:en-us");
            Assert.Equal(3, r.Exit);
            Assert.Contains("settings window cannot be opened", r.Err);
        }

        [Fact]
        public void LangSwitchesTheLanguageOfMessagesAndHelp()
        {
            // "-optins" is a misspelled switch. The Chinese run checks the localized usage and
            // warning, and the English run checks the suggestion of "-options".
            var zh = Cli.Run("-help -optins -options lang:zh-cn");
            Assert.Contains("用法：", zh.Out);
            Assert.Contains("未知开关 \"-optins\"", zh.Err);
            var en = Cli.Run("-help -optins dryrun:yes -options lang:en-us");
            Assert.Contains("Usage:", en.Out);
            Assert.Contains("Unknown switch \"-optins\" ignored. Did you mean \"-options\"?", en.Err);
        }
    }
}
