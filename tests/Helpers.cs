/*
 * Shared test plumbing: it finds the repository root, starts the built program as a process for
 * the command-line tests, and captures what the program logs for the in-process ones through the
 * Log.Written event. DryRun and WriteSettings build the inputs those runs take.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// The program keeps its log, its saved phones and the pretend phone's traits in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HedgeSetup.Tests
{
    internal static class Helpers
    {
        public static string Root
        {
            get
            {
                // Climbs from the test output folder to the first folder holding
                // example-settings.json; at the top GetDirectoryName gives null and Path.Combine
                // then throws, so a missing file fails every caller.
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(folder, "example-settings.json"))) folder = Path.GetDirectoryName(folder);
                return folder;
            }
        }

        public static string Exe { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HedgeSetup.exe"); } }

        /// <summary>Starts the built program under Mono, as the README does; returns the exit code.</summary>
        public static int RunExe(string arguments, out string output, bool screen = false)
        {
            // With screen the program runs under xvfb-run -a, which starts a virtual X display on
            // a free number so the wizard can draw without a real screen; the exe path is quoted
            // for spaces.
            var psi = new ProcessStartInfo(screen ? "xvfb-run" : "mono", (screen ? "-a mono " : "") + "\"" + Exe + "\" " + arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root
            };
            using (var process = Process.Start(psi))
            {
                // Standard error is read in the background while standard output is read to the
                // end, so neither pipe can fill and stall the child; error text is appended after
                // all output, not interleaved.
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                // 120000 ms is two minutes; a program still running then fails the test.
                Assert.True(process.WaitForExit(120000), "the program didn't finish");
                output += error.Result;
                return process.ExitCode;
            }
        }

        /// <summary>What the program logs while the action runs.</summary>
        public static string Logged(Action action)
        {
            var lines = new StringBuilder();
            Action<string> written = line => lines.AppendLine(line);
            // The handler is removed in finally, so a throwing action doesn't leave it collecting
            // lines for later tests.
            Log.Written += written;
            try { action(); }
            finally { Log.Written -= written; }
            return lines.ToString();
        }

        /// <summary>Headless.Run as Main calls it, with what it logged.</summary>
        public static int RunHeadless(Options options, out string log)
        {
            int exit = 0;
            log = Logged(() => exit = Headless.Run(options));
            return exit;
        }

        public static Options DryRun(string traits)
        {
            return new Options { DryRun = true, FakeTraits = traits };
        }

        public static string WriteSettings(string json)
        {
            // The temp file is left behind for the program to read; no test deletes it.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, json);
            return path;
        }
    }
}
