/*
 * Starts the built program as a child process and returns its exit code and its complete stdout
 * and stderr. Off Windows it runs under mono. HOME, the XDG folders and TEMP are pointed into one
 * per-run folder, so no settings or license leak between tests. Tests share state only when they
 * pass the same home or working folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace Cmd4Printer.Tests
{
    /// <summary>
    /// Runs the built cmd4printer.exe as a process, the way a user starts it (under Mono off
    /// Windows), with the environment that the README's start command sets, and a fresh user
    /// profile per run unless the test gives one.
    /// </summary>
    public static class Cli
    {
        public sealed class Result
        {
            /// <summary>
            /// Exit is the process exit code. Out and Err hold the whole streams, and All joins
            /// them for assertion messages.
            /// </summary>
            public int Exit;
            public string Out, Err;
            public string All => Out + Err;
        }

        /// <summary>The checkout this test file was compiled from.</summary>
        public static string RepoRoot => Path.GetDirectoryName(Path.GetDirectoryName(SourceFile()));

        /// <summary>
        /// No argument is ever passed, so CallerFilePath fills in the compile-time path of this
        /// file, two folders below the repository root.
        /// </summary>
        private static string SourceFile([CallerFilePath] string path = null) => path;

        /// <summary>
        /// The executables are looked up beside the test assembly.
        /// </summary>
        public static string Exe(string name = "cmd4printer.exe") => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

        /// <summary>A new empty folder under the temp folder.</summary>
        public static string TempDir()
        {
            // Eight hex digits of a new GUID keep the names unique. Nothing here deletes these
            // folders.
            var d = Path.Combine(Path.GetTempPath(), "c4p-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static Result Run(string args, string workDir = null, string stdin = null, string home = null,
            IDictionary<string, string> env = null, string exe = "cmd4printer.exe", int timeoutMs = 120000)
        {
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // On Windows the exe is started directly. Otherwise mono gets the quoted exe path
            // first. args is passed through as is, so paths with spaces must be quoted by the
            // caller.
            var psi = new ProcessStartInfo
            {
                FileName = windows ? Exe(exe) : "mono",
                Arguments = windows ? args : "\"" + Exe(exe) + "\" " + args,
                WorkingDirectory = workDir ?? TempDir(),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // A home folder is made even on Windows, but it is only applied off Windows.
            home = home ?? TempDir();
            if (!windows)
            {
                psi.EnvironmentVariables["HOME"] = home;
                psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
                psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
                psi.EnvironmentVariables["TEMP"] = Path.Combine(home, "tmp");
                Directory.CreateDirectory(Path.Combine(home, "tmp"));
                // MONO_IOMAP=all lets Mono accept Windows-style paths, with backslashes and
                // differing case.
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
                // ProgramFiles points into the repository's stubs/browser folder for the child
                // process.
                psi.EnvironmentVariables["ProgramFiles"] = Path.Combine(RepoRoot, "stubs", "browser");
            }
            // Entries from the caller are applied last, so they override the ones set above.
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(psi))
            {
                // Both output streams are read asynchronously before stdin is written and before
                // waiting. A child that fills a pipe therefore cannot block and deadlock the run.
                var err = p.StandardError.ReadToEndAsync();
                var outText = p.StandardOutput.ReadToEndAsync();
                if (stdin != null) p.StandardInput.Write(stdin);
                // Closing stdin gives the child end of input, so a program that reads it does not
                // wait forever.
                p.StandardInput.Close();
                // After the timeout (2 minutes by default) the child is killed. Errors from Kill
                // are ignored, since the process may already be gone, and the arguments go into
                // the TimeoutException.
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } throw new TimeoutException("cmd4printer " + args); }
                // The parameterless WaitForExit also waits for the redirected streams to drain, so
                // the two Results are complete.
                p.WaitForExit();
                return new Result { Exit = p.ExitCode, Out = outText.Result, Err = err.Result };
            }
        }
    }
}
