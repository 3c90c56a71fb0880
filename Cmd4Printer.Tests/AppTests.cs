/*
 * Runs the program through Cli.Run and checks the exit codes and texts of help, version, about,
 * register and the host executable. Each run gets a fresh profile unless the test passes its own
 * home, so the license starts as a trial.
 */
using System.IO;
using Xunit;

namespace Cmd4Printer.Tests
{
    /// <summary>The program starts and answers its informational switches; the Office host starts.</summary>
    public class AppTests
    {
        [Fact]
        public void HelpVersionAndAboutPrintTheirTexts()
        {
            // lang:en-us fixes the language so the English texts can be matched.
            var help = Cli.Run("-help -options lang:en-us");
            Assert.Equal(0, help.Exit);
            Assert.Contains("Usage: cmd4printer", help.Out);

            var topic = Cli.Run("-help copies -options lang:en-us");
            Assert.Equal(0, topic.Exit);
            Assert.Contains("copies", topic.Out);
            // Help on one topic must print something other than the general help.
            Assert.NotEqual(help.Out, topic.Out);

            var version = Cli.Run("-version");
            Assert.Equal(0, version.Exit);
            // The version output is a single three-part number and nothing else.
            Assert.Matches(@"^\d+\.\d+\.\d+\s*$", version.Out);

            var about = Cli.Run("-about -options lang:en-us");
            Assert.Equal(0, about.Exit);
            Assert.Contains("License: trial", about.Out);
        }

        [Fact]
        public void AnInvalidKeyIsRefusedAndTheRunStaysATrial()
        {
            // All three runs share one home, so any license state would carry from one run to the
            // next.
            var home = Cli.TempDir();
            var bad = Cli.Run("-register ABCDE -options lang:en-us", home: home);
            // A refused key exits with 2 and leaves the license as a trial.
            Assert.Equal(2, bad.Exit);
            Assert.Contains("Error", bad.Err, System.StringComparison.OrdinalIgnoreCase);
            Assert.Contains("License: trial", Cli.Run("-about -options lang:en-us", home: home).Out);

            var removed = Cli.Run("-register remove -options lang:en-us", home: home);
            Assert.Equal(0, removed.Exit);
            Assert.Contains("License removed", removed.Out);
        }

        [Fact]
        public void TheOfficeHostPrintsItsUsage()
        {
            // With no arguments the host exits with 2 and prints its usage on stdout.
            var r = Cli.Run("", exe: "cmd4printer.officehost.exe");
            Assert.Equal(2, r.Exit);
            Assert.Contains("usage: cmd4printer.officehost", r.Out);
        }
    }
}
