/*
 * Funnels all installer messages through one locked Write. Write stamps each line with the seconds
 * since the class was first used and a padded tag, then sends it to stdout when enabled, to the
 * append-mode file opened by Start, and to Written listeners. Block trims long output before
 * handing it to Write.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace HedgeSetup {

    /// <summary>
    /// One timestamped record of everything the installer does: to listeners,
    /// optionally on stdout, and in a log file when one is given.
    /// </summary>
    internal static class Log {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static readonly object Gate = new object();
        static TextWriter file;
        static bool toConsole;

        public static event System.Action<string> Written;
        public static string FilePath { get; private set; }

        public static void Start(bool console, string path) {
            toConsole = console;
            if (string.IsNullOrEmpty(path)) return;
            try {
                string directory = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // Appends rather than overwrites, and writes no byte-order mark; AutoFlush keeps
                // the file current if the process dies.
                file = new StreamWriter(path, true, new UTF8Encoding(false)) { AutoFlush = true };
                FilePath = path;
            } catch (Exception error) {
                // The file is still null here, so this report reaches only the console and
                // listeners.
                Write("log", "Couldn't open the log file " + path + ": " + error.Message);
            }
        }

        public static string DefaultFolder {
            get {
                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "HedgeSetup");
            }
        }

        public static void Write(string tag, string text) {
            // Carriage returns and trailing newlines are stripped first, so empty or null text
            // still yields one empty line.
            string[] lines = (text ?? "").Replace("\r", "").TrimEnd('\n').Split('\n');
            lock (Gate) {
                // The prefix is computed once per call, so every line of a record shares one
                // timestamp; 12.4 seconds with tag "net" gives "[   12.4s] net       ".
                string prefix = string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0,7:0.0}s] {1,-9} ", Clock.Elapsed.TotalSeconds, tag);
                foreach (string entry in lines) {
                    string line = prefix + entry;
                    if (toConsole) { System.Console.Out.WriteLine(line); System.Console.Out.Flush(); }
                    if (file != null)
                        file.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture) + line);
                    // Listeners run inside the lock, so a handler that blocks holds up every other
                    // writer.
                    var written = Written;
                    if (written != null) written(line);
                }
            }
        }

        /// <summary>One record for a chunk of output, capped at maxLines.</summary>
        public static void Block(string tag, string prefix, string text, int maxLines) {
            string[] lines = (text ?? "").Replace("\r", "").TrimEnd('\n').Split('\n');
            var shown = lines.Take(maxLines).Select(line => prefix + line).ToList();
            // With 25 lines and maxLines 20, twenty lines are shown, followed by "... (5 more
            // lines)".
            if (lines.Length > maxLines) shown.Add(prefix + "... (" + (lines.Length - maxLines) + " more lines)");
            Write(tag, string.Join("\n", shown));
        }
    }
}
