/*
 * Entry point that parses the command line and sends the run to exactly one path: help text, QR
 * printing, the console modes (headless, status or undo), or the wizard window. Argument errors
 * stop everything with exit code 2 before any other work. The console paths first attach to the
 * launching console, because the program starts as a GUI app with none of its own. The wizard path
 * sets up DPI awareness, visual styles and a per-run log file before opening the window.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace HedgeSetup
{
    static class Program
    {
        /// <summary>
        /// These are the values Main returns; the usage text promises the same meanings to callers
        /// that check the exit code.
        /// </summary>
        public const int ExitOk = 0;
        public const int ExitFailed = 1;
        public const int ExitUsage = 2;
        public const int ExitAlreadySetUp = 3;

        /// <summary>
        /// %VERSION% is replaced with Version.Current when the help text is printed.
        /// </summary>
        const string Usage =
            "Hedge Setup %VERSION%: sets up Hedge on an Android phone over USB.\n" +
            "\n" +
            "Usage:\n" +
            "  HedgeSetup.exe                          open the setup wizard\n" +
            "  HedgeSetup.exe --headless settings.json run the whole setup without a window\n" +
            "  HedgeSetup.exe --status                 show the plugged-in phone's Hedge status\n" +
            "  HedgeSetup.exe --undo                   undo an unarmed setup over USB\n" +
            "\n" +
            "Options:\n" +
            "  --server <url>         Hedge server (default https://hedge.example;\n" +
            "                         local: https://hedge.ddev.site). Overrides \"server\" in the file.\n" +
            "  --dry-run              print the adb commands and HTTP calls it would make, against a\n" +
            "                         pretend phone and server. Touches nothing. Works with the wizard too.\n" +
            "  --serial <serial>      the phone to use when more than one is plugged in\n" +
            "  --apk <file.apk>       install this APK instead of the built-in or newest one\n" +
            "  --adb <adb.exe>        use this adb (also the HEDGE_ADB environment variable)\n" +
            "  --insecure             accept any HTTPS certificate (local testing only)\n" +
            "  --account-wait <min>   headless: how long to wait for accounts to be removed (default 10)\n" +
            "  --log <file>           also write the log to this file\n" +
            "  --qr <text> [--qr-mask N] [--qr-png file]\n" +
            "                         print a QR code as rows of 0/1 (tests)\n" +
            "  --fake-phone <traits>  with --dry-run: start the pretend phone in a given state, any of\n" +
            "                         hedge, armed, accounts, other-owner, work-profile, android10, no-sim, no-receiver\n" +
            "  --screenshots <dir>    with --dry-run: walk through every wizard page, save a PNG of\n" +
            "                         each in <dir>, then close (for reviewing the look)\n" +
            "  --help                 this text\n" +
            "\n" +
            "Exit codes: 0 done, 1 failed, 2 bad arguments or settings, 3 phone already set up.\n" +
            "From cmd.exe use \"start /wait HedgeSetup.exe ...\" to wait for the exit code.\n" +
            "The headless settings file is described in README.md (example-settings.json).\n";

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int processId);

        [STAThread]
        static int Main(string[] args)
        {
            Options options;
            string error;
            // Parse errors are written to standard error, so the error stream is the one checked
            // for redirection.
            if (!TryParse(args, out options, out error))
            {
                UseConsole(true);
                Console.Error.WriteLine(error);
                Console.Error.WriteLine("Run HedgeSetup.exe --help for usage.");
                return ExitUsage;
            }
            // When several options are given, help wins over --qr, which wins over the console
            // modes, which win over the wizard.
            if (options.Help)
            {
                UseConsole(false);
                Console.Out.Write(Usage.Replace("%VERSION%", Version.Current));
                return ExitOk;
            }
            if (options.QrText != null)
            {
                UseConsole(false);
                return RunQr(options);
            }
            if (options.Headless != null || options.Status || options.Undo)
            {
                UseConsole(false);
                return Headless.Run(options);
            }

            // Must run before any window is created so Windows does not bitmap-scale the wizard on
            // high-DPI screens.
            SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Without --log, each run gets its own file named from local time to the second, in a
            // "logs" folder under Log.DefaultFolder.
            string logFile = options.LogPath ?? Path.Combine(Path.Combine(Log.DefaultFolder, "logs"),
                "setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".log");
            Log.Start(false, logFile);
            Log.Write("start", "Hedge Setup " + Version.Current + " (wizard" + (options.DryRun ? ", dry run" : "") + "), server " + options.Server);
            Application.Run(new Wizard(options));
            // The wizard path returns ExitOk however the window is closed.
            return ExitOk;
        }

        static void UseConsole(bool error)
        {
            // GUI apps don't come with a console, so grab the one that launched us,
            // and put a blank line between its prompt and our output.
            if (!(error ? Console.IsErrorRedirected : Console.IsOutputRedirected))
            {
                AttachConsole(-1);
                Console.WriteLine();
            }
        }

        static bool TryParse(string[] args, out Options options, out string error)
        {
            options = new Options();
            error = null;
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // The lambda captures the loop variable, so ++i makes the for loop skip the
                // consumed value: for "--serial X --dry-run", next() at i=0 returns "X" and leaves
                // i at 1, and the loop goes on to "--dry-run" at 2.
                Func<string> next = () =>
                {
                    // A flag at the end with no value throws here, and the catch below turns the
                    // message into the error text.
                    if (i + 1 >= args.Length) throw new ArgumentException(arg + " needs a value.");
                    return args[++i];
                };
                try
                {
                    switch (arg)
                    {
                        case "--help": case "-h": case "/?": options.Help = true; break;
                        case "--headless": options.Headless = next(); break;
                        case "--dry-run": options.DryRun = true; break;
                        case "--server":
                            options.Server = next().TrimEnd('/');
                            options.ServerGiven = true;
                            if (!options.Server.StartsWith("https://") && !options.Server.StartsWith("http://"))
                                throw new ArgumentException("--server needs a URL starting with https://");
                            break;
                        case "--status": options.Status = true; break;
                        case "--undo": options.Undo = true; break;
                        case "--insecure": options.Insecure = true; break;
                        case "--serial": options.Serial = next(); break;
                        case "--apk": options.Apk = next(); break;
                        case "--adb": options.AdbPath = next(); break;
                        case "--log": options.LogPath = next(); break;
                        // A non-numeric value raises FormatException and reports "needs a number";
                        // a number too large for int raises OverflowException and falls to the
                        // general catch with its own message.
                        case "--account-wait": options.AccountWaitMinutes = int.Parse(next(), CultureInfo.InvariantCulture); break;
                        case "--qr": options.QrText = next(); break;
                        case "--qr-mask": options.QrMask = int.Parse(next(), CultureInfo.InvariantCulture); break;
                        case "--qr-png": options.QrPng = next(); break;
                        case "--fake-phone": options.FakeTraits = next(); break;
                        case "--screenshots": options.Screenshots = next(); break;
                        default: throw new ArgumentException("Unknown option " + arg + ".");
                    }
                }
                catch (FormatException) { error = arg + " needs a number."; return false; }
                catch (Exception e) { error = e.Message; return false; }
            }
            // Mode conflicts are checked only after every argument is read. Repeating the same
            // flag counts once, and a repeated --headless keeps its last file.
            int modes = (options.Headless != null ? 1 : 0) + (options.Status ? 1 : 0) + (options.Undo ? 1 : 0);
            if (modes > 1) { error = "Use only one of --headless, --status and --undo."; return false; }
            // Both options only make sense against the pretend phone, so they are refused without
            // --dry-run.
            if (options.Screenshots != null || options.FakeTraits != null)
            {
                if (!options.DryRun) { error = "--screenshots and --fake-phone only work with --dry-run."; return false; }
            }
            return true;
        }

        static int RunQr(Options options)
        {
            // Prints a header line with version, mask and size, then the grid as text rows; the
            // PNG file is written only if --qr-png was given.
            QrCode code = QrCode.Encode(options.QrText, options.QrMask);
            Console.Out.WriteLine("version " + code.Version + " mask " + code.Mask + " size " + code.Size);
            Console.Out.Write(code.ToText());
            if (options.QrPng != null)
            {
                using (Bitmap bitmap = code.ToBitmap(8, Color.Black, Color.White)) bitmap.Save(options.QrPng, System.Drawing.Imaging.ImageFormat.Png);
            }
            return ExitOk;
        }
    }
}
