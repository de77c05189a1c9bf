/*
 * Runs setup, status or undo from the command line with no window, writing every step and result
 * to the log and returning an exit code. Run fills in missing options from the settings file,
 * validates the choices, connects to one phone over adb (or a fake phone in a dry run) and reads
 * its report. It then branches to status, undo, update of an already enrolled phone, refusal of a
 * blocked phone, or a full Engine run. An instance is the engine's ISetupUi: it never asks
 * anything, polls for account removal against one deadline and skips the test-call question.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace HedgeSetup
{
    // Runs the whole setup without a window and reports through the log. Exit code 0 done,
    // 1 failed, 2 bad settings, 3 phone already set up.
    internal sealed class Headless : ISetupUi
    {
        /// <summary>
        /// How long WaitForAccountsRemoved keeps polling before it returns false.
        /// </summary>
        private readonly int accountWaitMinutes;
        /// <summary>
        /// Null until the first WaitForAccountsRemoved call, then kept, so later calls count
        /// against the same deadline instead of restarting it.
        /// </summary>
        private DateTime? accountDeadline;

        private Headless(int accountWaitMinutes) { this.accountWaitMinutes = accountWaitMinutes; }

        public static int Run(Options options)
        {
            // Started before the settings file is read, so a load error below is logged too.
            Log.Start(true, options.LogPath);

            Dictionary<string, object> settings = null;
            Choices choices = null;
            try
            {
                // Status and undo runs have no settings file, so choices stays null; only the
                // setup path further down uses it.
                if (options.Headless != null)
                {
                    choices = Choices.Load(options.Headless, out settings);
                    // Command-line values win: the file's server is used only when none was given
                    // (a trailing "/" is trimmed), its serial only when --serial is absent, and
                    // the current wait time is the default for account_wait_minutes.
                    if (!options.ServerGiven && Json.Str(settings, "server") != null) options.Server = Json.Str(settings, "server").TrimEnd('/');
                    if (options.Serial == null) options.Serial = Json.Str(settings, "serial");
                    options.AccountWaitMinutes = Json.Int(settings, "account_wait_minutes", options.AccountWaitMinutes);
                }
            }
            catch (SetupException e) { Log.Write("error", e.Title + ": " + e.Message); return Program.ExitUsage; }

            string what = options.Headless != null ? "headless setup" : options.Status ? "status" : "undo";
            Log.Write("start", "Hedge Setup " + Version.Current + " (" + what + (options.DryRun ? ", DRY RUN: no adb, no network, nothing changes" : "") + ")");
            Log.Write("start", "Server " + options.Server + (options.Apk != null ? ", APK " + options.Apk : "") +
                ", embedded APKs: core v" + Version.CoreVersionCode + ", full v" + Version.FullVersionCode);
            if (choices != null)
            {
                // Settings problems are checked after the start lines are logged, and any one of
                // them ends the run with the usage code without touching a phone.
                List<string> problems = choices.Problems();
                if (problems.Count > 0)
                {
                    foreach (string p in problems) Log.Write("error", "Settings: " + p);
                    return Program.ExitUsage;
                }
                Log.Write("settings", "Loaded " + options.Headless + ": wifi " + choices.Wifi + ", mobile data " + choices.MobileData +
                    ", websites " + choices.WebsitesMode + (choices.WebsitesMode == "allowlist" ? " (" + choices.WebsitesAllow.Count + " names)" : "") +
                    ", installs " + choices.Installs + ", factory reset " + choices.FactoryReset +
                    ", flavor " + choices.Flavor + ", manager " + choices.ManagerMode + " <" + choices.ManagerEmail + ">");
            }

            try
            {
                // Connect either returns an Adb bound to exactly one ready phone or throws, which
                // lands in the SetupException handler below.
                Adb adb = Connect(options);
                Server server = new Server(options.Server, options.DryRun, options.Insecure);
                PhoneReport phone = PhoneReader.Read(adb);
                if (options.Status) { PrintStatus(phone); return Program.ExitOk; }
                if (options.Undo)
                {
                    if (!phone.HedgeIsOwner) { Log.Write("undo", "Hedge isn't in charge of this phone; nothing to undo."); return Program.ExitOk; }
                    Engine.Undo(adb, server, true);
                    Log.Write("result", "UNDONE");
                    return Program.ExitOk;
                }

                // Checked before Blocked: an enrolled phone still gets its update attempted, then
                // the run stops with exit code 3.
                if (phone.HedgeIsOwner && phone.HedgeEnrolled)
                {
                    PrintStatus(phone);
                    string update = Engine.Update(adb, server, phone, options.Apk);
                    Log.Write("result", update);
                    Log.Write("result", "ALREADY SET UP: this phone already runs Hedge and is registered. Run --undo first (while unarmed) to set it up again.");
                    return Program.ExitAlreadySetUp;
                }
                if (phone.Blocked)
                {
                    foreach (CheckItem block in phone.Checks.Where(check => check.Level == CheckLevel.Block)) Log.Write("error", block.Title + ": " + block.Detail);
                    Log.Write("result", "FAILED: the phone can't be set up as it is (see above).");
                    return Program.ExitFailed;
                }
                // Must run before ActionFor, which the log line below uses for each app.
                choices.ResolveApps(phone);
                // Apps with AlwaysKept set are logged as "always"; the others show their chosen
                // action in lower case.
                Log.Write("settings", "Apps: " + string.Join(", ", phone.Apps.Select(app => app.Package + "=" + (app.AlwaysKept != null ? "always" : choices.ActionFor(app.Package).ToString().ToLowerInvariant()))));
                // A fresh Headless answers the engine's questions, carrying the wait time from the
                // options.
                Engine engine = new Engine(adb, server, choices, phone, new Headless(options.AccountWaitMinutes), options.Apk);
                Outcome outcome = engine.Run();
                Log.Write("result", "Claim link: " + engine.Enrolment.ClaimUrl);
                Log.Write("result", "Device id: " + engine.Enrolment.DeviceId + ". Undo while unarmed: HedgeSetup.exe --undo" + (adb.Serial != null ? " --serial " + adb.Serial : ""));
                Log.Write("result", outcome.Warnings.Count == 0 ? "DONE" : "DONE WITH " + Texts.Plural(outcome.Warnings.Count, "WARNING", "WARNINGS") + " (listed above)");
                // Warnings only change the log line; exit code 1 comes only when calling failed.
                return outcome.CallingFailed ? Program.ExitFailed : Program.ExitOk;
            }
            catch (SetupException e)
            {
                // Newlines are replaced so the error stays on one log line.
                Log.Write("error", e.Title + ": " + e.Message.Replace("\n", " "));
                Log.Write("result", "FAILED");
                return Program.ExitFailed;
            }
            catch (Exception e) { Log.Write("error", "Unexpected: " + e); Log.Write("result", "FAILED"); return Program.ExitFailed; }
        }

        private static void PrintStatus(PhoneReport phone)
        {
            foreach (string line in Engine.DescribeStatus(phone)) Log.Write("status", line);
            if (phone.HedgeStatus != null) Log.Block("status", "  ", Json.Pretty(phone.HedgeStatus), 80);
        }

        private static Adb Connect(Options options)
        {
            Adb adb;
            // A dry run never starts an adb process; the fake phone is built from the requested
            // traits.
            if (options.DryRun) adb = new Adb(new FakePhone(options.FakeTraits));
            else
            {
                // When no adb is found at the given path or elsewhere, the platform tools are
                // downloaded and used.
                string path = PlatformTools.Find(options.AdbPath);
                if (path == null)
                {
                    Log.Write("adb", "adb not found; downloading Google's Platform Tools (by downloading them you accept Google's terms: https://developer.android.com/tools/releases/platform-tools).");
                    path = PlatformTools.Download();
                }
                adb = new Adb(path);
                adb.Run("start-server", 30);
            }
            // Polls for up to 60 seconds, every 1.5 seconds.
            DateTime until = DateTime.Now.AddSeconds(60);
            string reported = null;
            while (true)
            {
                List<AdbDevice> all = adb.Devices(reported != null);
                if (options.Serial != null) all = all.Where(device => device.Serial == options.Serial).ToList();
                List<AdbDevice> ready = all.Where(device => device.State == "device").ToList();
                // Succeeds only when exactly one matching phone is listed and it is in the
                // "device" state; one ready phone beside another in any state still counts as more
                // than one.
                if (ready.Count == 1 && all.Count == 1) { adb.Serial = ready[0].Serial; Log.Write("adb", "Using phone " + adb.Serial); return adb; }
                // The message is picked in order: none, several, unauthorized, other state; for
                // example a single phone in "offline" state gives "Phone <serial> is offline;
                // waiting."
                string message = all.Count == 0 ? (options.Serial != null ? "Phone " + options.Serial + " isn't connected." : "No phone connected. Plug it in with USB debugging on.")
                    : all.Count > 1 ? "More than one phone is connected (" + string.Join(", ", all.Select(device => device.Serial + " " + device.State)) + "). Use --serial."
                    : all[0].State == "unauthorized" ? "Phone " + all[0].Serial + " is unauthorized: tap Allow on \"Allow USB debugging?\" on the phone."
                    : "Phone " + all[0].Serial + " is " + all[0].State + "; waiting.";
                // Logs only when the message changes, so waiting doesn't repeat the same line
                // every pass.
                if (message != reported) { Log.Write("adb", message); reported = message; }
                // A dry run fails on the first pass instead of waiting, since the fake phone's
                // state won't change; the last message becomes the error detail.
                if (DateTime.Now > until || options.DryRun) throw new SetupException("No phone", message);
                Thread.Sleep(1500);
            }
        }

        /// <summary>
        /// Step progress is ignored; only Say messages reach the log.
        /// </summary>
        public void Step(string id, StepState state, string detail) { }

        public void Say(string title, string text) { Log.Write("say", title + ": " + text); }

        /// <summary>
        /// Returns false once the deadline has passed; otherwise sleeps 5 seconds and returns true.
        /// The instructions are logged only on the first call.
        /// </summary>
        public bool WaitForAccountsRemoved(List<string> accounts)
        {
            if (accountDeadline == null)
            {
                accountDeadline = DateTime.Now.AddMinutes(accountWaitMinutes);
                Log.Write("accounts", "ACTION NEEDED ON THE PHONE: remove these accounts (Settings > Passwords & accounts; the screen has been opened): " + string.Join(", ", accounts));
                Log.Write("accounts", "Waiting up to " + accountWaitMinutes + " minutes, checking every 5 seconds.");
            }
            if (DateTime.Now > accountDeadline.Value) return false;
            Thread.Sleep(5000);
            return true;
        }

        /// <summary>
        /// Always returns "skip", because no one is there to answer whether the call worked.
        /// </summary>
        public string AskTestCall(CallingState before, CallingState after) { Log.Write("calling", "ACTION SUGGESTED: make a test call from the phone now (headless mode can't ask whether it worked)."); return "skip"; }
    }
}
