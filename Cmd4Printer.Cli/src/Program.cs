using System;
using System.Threading;
using Cmd4Printer.App;
using Cmd4Printer.CommandLine;

namespace Cmd4Printer.Cli
{
    internal static class Program
    {
        // STA is required: the clipboard and several System.Drawing/UI subsystems used by the
        // settings dialog are only supported on a Single-Threaded Apartment thread.
        [STAThread]
        private static int Main()
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            // The first Ctrl+C only cancels the token and keeps the process alive. A second one
            // finds cancellation already requested, leaves e.Cancel false, and so ends the
            // process.
            Console.CancelKeyPress += (s, e) => { if (!cts.IsCancellationRequested) { e.Cancel = true; cts.Cancel(); } };

            CommandApp.OpenSettingsWindow = SettingsWindow.Show;
            try
            {
                return CommandApp.Run(CommandLineParser.GetRawArguments(), cts.Token, openGuiIfEmpty: true);
            }
            catch (Exception ex)
            {
                // Any exception escaping Run is printed in full and turned into exit code 1.
                Console.Error.WriteLine("Internal error: " + ex);
                return Jobs.ExitCodes.Internal;
            }
        }
    }
}
