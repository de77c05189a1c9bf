/*
 * Runs adb for the setup flow and writes each call to the log. Run decides how a call goes: on a
 * dry run it asks a FakePhone, otherwise Execute starts the adb process with a timeout. Shell,
 * Read, ShellText, Install and Broadcast add the pinned Serial through Target, so every command
 * hits the same device. Broadcast sends a JSON payload as base64 in an am broadcast extra and
 * decodes the base64 JSON that comes back in the result data. PlatformTools finds an adb
 * executable or downloads one, and FakePhone keeps state between answers so later commands see the
 * effects of earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace HedgeSetup {
    // The ADB commands this setup runs against the phone, each one written to the log.
    internal sealed class AdbResult {
        /// <summary>
        /// Only set true when the process exits with code 0; a timeout or a dry-run stub answer
        /// sets it directly.
        /// </summary>
        public bool Ok;                 // adb exited 0
        public int ExitCode;            // -1 when it timed out
        public string Output;           // stdout + stderr, trimmed
    }

    internal sealed class AdbDevice {
        public string Serial;           // USB serial, ip:port or an mDNS name
        public string State;            // device, unauthorized, offline, authorizing, connecting, recovery
    }

    /// <summary>
    /// An instance has either a real adb path or a FakePhone. Every public call goes through Run,
    /// or through Execute when nothing should be logged.
    /// </summary>
    internal sealed class Adb {
        public const string Package = "com.sollatix.hedge";
        public const string AdminComponent = "com.sollatix.hedge/.AdminReceiver";
        public const string SetupReceiver = "com.sollatix.hedge/.SetupReceiver";
        /// <summary>
        /// Broadcast appends the action name to this, so the action "STATUS" is sent as
        /// ActionPrefix followed by STATUS.
        /// </summary>
        public const string ActionPrefix = "com.sollatix.hedge.";

        private readonly string path;                   // "adb" on a dry run
        private readonly FakePhone fake;                 // null on a real run
        /// <summary>
        /// Target reads this on every call, so changing it between calls moves later commands to
        /// another device. Null or empty adds no -s, which leaves the device choice to adb.
        /// </summary>
        public string Serial;                            // pinned when the op asks for one device

        public Adb(string path) { this.path = path; }
        /// <summary>
        /// The path is set only so it is not null; Execute never starts a process while fake is
        /// set.
        /// </summary>
        public Adb(FakePhone fake) { this.fake = fake; this.path = "adb"; }

        public bool IsDryRun { get { return fake != null; } }

        // One adb invocation, timed out after `timeoutSeconds` (adb can sit behind an
        // approval dialog forever), with its raw output in the log unless the caller
        // parses it itself.
        public AdbResult Run(string arguments, int timeoutSeconds, bool quiet, string display) {
            // The display text replaces only what is logged, and the real arguments still run.
            // Broadcast uses it to keep the base64 payload out of the log.
            var shown = "adb " + (display ?? arguments);
            // On a dry run there is no timeout and no exit-code line, because the stub answers at
            // once with exit 0.
            if (fake != null) {
                Log.Write("adb", "DRY-RUN $ " + shown);
                AdbResult a = fake.Answer(arguments);
                if (!quiet) Log.Block("adb", "  | ", a.Output, 12);
                return a;
            }
            Log.Write("adb", "$ " + shown);
            AdbResult r = Execute(arguments, timeoutSeconds);
            // -1 is the exit code Execute sets when the wait ran out. Quiet callers get only a
            // line count here because they log the parsed result themselves.
            if (r.ExitCode == -1) Log.Write("adb", "  timed out after " + timeoutSeconds + " s");
            else if (quiet) Log.Write("adb", "  exit " + r.ExitCode + ", " + Texts.Plural(r.Output.Split('\n').Length, "line", "lines") + " (parsed below)");
            else { Log.Write("adb", "  exit " + r.ExitCode); Log.Block("adb", "  | ", r.Output, 25); }
            return r;
        }
        /// <summary>
        /// Unlike Run, this writes nothing to the log. Devices(true) uses it to poll for phones
        /// without filling the log.
        /// </summary>
        private AdbResult Execute(string arguments, int timeoutSeconds) {
            if (fake != null) return fake.Answer(arguments);      // dry run: the phone is a stub
            // UseShellExecute must be false for stdout and stderr to be redirected. Both are
            // decoded as UTF-8 so device text with non-ASCII characters survives.
            var psi = new ProcessStartInfo(path, arguments) {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            using (var p = Process.Start(psi)) {
                // Both streams are read asynchronously before waiting. Reading them only after
                // WaitForExit could stall adb once a pipe buffer fills, and the wait would then
                // time out.
                Task<string> stdout = p.StandardOutput.ReadToEndAsync(), stderr = p.StandardError.ReadToEndAsync();
                // The timeout is given in seconds and converted to milliseconds, so 30 becomes a
                // 30000 ms wait.
                if (!p.WaitForExit(timeoutSeconds * 1000)) {
                    // Kill throws InvalidOperationException if adb exited between the wait and the
                    // kill; that case is ignored.
                    try { p.Kill(); } catch (InvalidOperationException) { }
                    return new AdbResult { Ok = false, ExitCode = -1, Output = "Timed out waiting for the phone." };
                }
                // Once the process has exited, the readers get at most 2 s to finish. A stream
                // still unread adds an empty string instead of blocking.
                Task.WaitAll(new[] { stdout, stderr }, 2000);
                // Stdout comes first and stderr after it, not interleaved. Carriage returns are
                // removed so that splitting on '\n' gives clean lines.
                string o = ((stdout.IsCompleted ? stdout.Result : "") + (stderr.IsCompleted ? stderr.Result : "")).Replace("\r", "").Trim();
                return new AdbResult { Ok = p.ExitCode == 0, ExitCode = p.ExitCode, Output = o };
            }
        }
        /// <summary>
        /// These overloads log the full output and use a 30 s default timeout.
        /// </summary>
        public AdbResult Run(string arguments) { return Run(arguments, 30, false, null); }
        public AdbResult Run(string arguments, int timeoutSeconds) { return Run(arguments, timeoutSeconds, false, null); }

        /// <summary>
        /// The trailing space lets callers concatenate directly: Serial "ABC" with "shell ls" gives
        /// "-s ABC shell ls".
        /// </summary>
        private string Target { get { return string.IsNullOrEmpty(Serial) ? "" : "-s " + Serial + " "; } }

        // A device shell command on the pinned device.
        public AdbResult Shell(string command, int timeoutSeconds, bool quiet) {
            return Run(Target + "shell " + command, timeoutSeconds, quiet, null);
        }
        /// <summary>
        /// Read logs only a line count because its caller parses the text; ShellText logs the full
        /// output.
        /// </summary>
        public string Read(string command) { return Shell(command, 30, true).Output; }
        public string ShellText(string command) { return Shell(command, 30, false).Output; }

        public List<AdbDevice> Devices(bool silent) {
            // The silent path goes through Execute, so repeated polling leaves no log lines.
            AdbResult r = silent ? Execute("devices", 20) : Run("devices", 20, false, null);
            var list = new List<AdbDevice>();
            foreach (string line in r.Output.Split('\n')) {
                // A line must be one serial token, whitespace, and a known state, or "no
                // permissions" with any text after it. "DRYRUN0001\tdevice" gives Serial
                // DRYRUN0001 and State device. The "List of devices attached" header never
                // matches.
                Match m = Regex.Match(line.Trim(), @"^(\S+)\s+(device|unauthorized|offline|authorizing|connecting|recovery|sideload|bootloader|no permissions.*)$");
                if (m.Success) list.Add(new AdbDevice { Serial = m.Groups[1].Value, State = m.Groups[2].Value });
            }
            return list;
        }

        // Reinstall in place, keeping its data; -t also accepts test builds.
        public AdbResult Install(string apkPath) {
            // The 240 s timeout leaves room for large APKs. The path is quoted so folders with
            // spaces pass as one argument.
            return Run(Target + "install -r -t \"" + apkPath + "\"", 240, false, null);
        }

        // Send an explicit broadcast to Hedge's setup receiver, the payload as base64 JSON,
        // and decode the base64 JSON it hands back in the result data.
        public Dictionary<string, object> Broadcast(string action) { return Broadcast(action, null, 30); }
        /// <summary>
        /// When the answer is missing or unreadable this returns a dictionary with "ok" false and
        /// an "error" text instead of throwing, so callers check "ok".
        /// </summary>
        public Dictionary<string, object> Broadcast(string action, Dictionary<string, object> payload, int timeoutSeconds) {
            // -n names the receiver component explicitly, and -a carries the prefixed action.
            string spelled = "am broadcast -f 268435488 -n " + SetupReceiver + " -a " + ActionPrefix + action;
            // The logged form matches the real command except for the payload extra.
            string displayed = spelled;
            if (payload != null) {
                string json = Json.Write(payload);
                string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
                // Base64 has no spaces, so the payload reaches the device shell as a single
                // argument.
                spelled += " --es payload " + base64;
                displayed += " --es payload <base64 of " + json.Length + " bytes of JSON, shown below>";
                // The pretty, secret-masked JSON is logged instead of the base64 that is actually
                // sent.
                Log.Block("adb", "  payload> ", Json.MaskSecrets(Json.Pretty(payload)), 80);
            }
            // The call is quiet because the next line logs the output itself, with the data
            // shortened.
            AdbResult run = Run(Target + "shell " + spelled, timeoutSeconds, true, Target + "shell " + displayed);
            // A data value is cut to its first 24 characters followed by "..."; values shorter
            // than 24 characters do not match and are logged whole.
            Log.Block("adb", "  | ", Regex.Replace(run.Output, "data=\"([^\"]{24})[^\"]*\"", "data=\"$1...\""), 8);
            Match m = Regex.Match(run.Output, "data=\"([^\"]*)\"");
            if (!m.Success) {
                // A failed adb run reports its raw output. "result=0" with no data means nothing
                // in the app handled the broadcast. Any other case is an empty answer.
                string why = !run.Ok ? run.Output : (run.Output.Contains("result=0")
                    ? "Hedge didn't answer. It may be an older version without the setup receiver."
                    : "Hedge's answer was empty.");
                return new Dictionary<string, object> { { "ok", false }, { "error", why } };
            }
            // Bad base64 (FormatException) and JSON that won't parse both land in the catch below.
            try {
                string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value));
                Dictionary<string, object> r = Json.ParseObject(decoded);
                Log.Block("adb", "  answer< ", Json.MaskSecrets(Json.Pretty(r)), 60);
                return r;
            } catch (Exception ex) {
                Log.Write("adb", "  couldn't decode the answer: " + ex.Message);
                return new Dictionary<string, object> { { "ok", false }, { "error", "Hedge's answer couldn't be read: " + ex.Message } };
            }
        }
    }

    internal static class PlatformTools {
        // Google's "latest" Platform Tools for Windows.
        private const string ZipUrl = "https://dl.google.com/android/repository/platform-tools-latest-windows.zip";

        public static string Folder {
            // The downloaded tools sit in a folder beside the log's default folder.
            get { return System.IO.Path.Combine(Log.DefaultFolder, "platform-tools"); }
        }

        // An explicit path, then %HEDGE_ADB%, then the downloaded copy. Never the PATH.
        public static string Find(string overridePath) {
            // An explicit path is returned without checking that it exists. Null means no adb was
            // found and the caller has to download one.
            if (!string.IsNullOrEmpty(overridePath)) return overridePath;
            string env = Environment.GetEnvironmentVariable("HEDGE_ADB");
            if (!string.IsNullOrEmpty(env)) return env;
            string own = System.IO.Path.Combine(Folder, "adb.exe");
            return System.IO.File.Exists(own) ? own : null;
        }

        public static string Download() {
            Log.Write("adb", "Downloading Google's Android Platform Tools from " + ZipUrl);
            // |= adds TLS 1.2 to the enabled protocols without turning off the ones already set.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            // GetTempFileName creates an empty file; the finally block removes it whether or not
            // the download works.
            string temp = System.IO.Path.GetTempFileName();
            try {
                using (var client = new System.Net.WebClient()) client.DownloadFile(ZipUrl, temp);
                System.IO.Directory.CreateDirectory(Folder);
                using (var zip = System.IO.Compression.ZipFile.OpenRead(temp)) {
                    // Only adb.exe and its two USB DLLs are taken from the archive; everything
                    // else in it is left out.
                    foreach (string need in new[] { "AdbWinApi.dll", "AdbWinUsbApi.dll", "adb.exe" }) {
                        // Files sit under a "platform-tools/" folder inside the zip.
                        var entry = zip.GetEntry("platform-tools/" + need);
                        string dest = System.IO.Path.Combine(Folder, need);
                        // Overwrite is on, so a repeat download replaces an older copy.
                        System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, dest, true);
                    }
                }
                Log.Write("adb", "Platform Tools saved in " + Folder);
                return System.IO.Path.Combine(Folder, "adb.exe");
            } catch (Exception ex) {
                // Any failure, network or zip, becomes a SetupException whose text tells the user
                // to check the connection.
                throw new SetupException("The download failed",
                    "Couldn't download Google's Platform Tools: " + ex.Message +
                    "\nCheck this computer's internet connection and try again.");
            } finally {
                // Only IOException is swallowed, so a leftover temp file does not hide the real
                // outcome.
                try { System.IO.File.Delete(temp); } catch (System.IO.IOException) { }
            }
        }

        public const string TermsUrl = "https://developer.android.com/tools/releases/platform-tools";
    }

    // --dry-run's phone: the same strings a real device answers with, driven off
    // --fake-phone traits, so every branch of the flow can be tried without
    // plugging anything in.
    internal sealed class FakePhone {
        /// <summary>
        /// This list is shown when a trait is unknown; the constructor's switch accepts exactly
        /// these names.
        /// </summary>
        public const string Traits = "hedge, armed, accounts, other-owner, work-profile, android10, no-sim, no-receiver";
        /// <summary>
        /// Without "android10" the stub reports Android 13 at SDK 33.
        /// </summary>
        private string sdk = "33", release = "13";
        private bool installed, owner, enrolled, armed, noReceiver, noSim;
        private string otherOwner;
        private bool workProfile;
        /// <summary>
        /// Each dumpsys account read uses one of these. After three reads with "accounts" the phone
        /// reports none, as if the user had removed them.
        /// </summary>
        private int accountReads;
        private int settingsVersion;
        /// <summary>
        /// Null until an ENROL broadcast sets it, and while null STATUS hides no app.
        /// </summary>
        private List<string> allowed;
        /// <summary>
        /// Holds packages removed for user 0 by "pm uninstall --user 0"; install-existing takes
        /// them out again.
        /// </summary>
        private readonly HashSet<string> removed = new HashSet<string>();

        public FakePhone(string traits) {
            // Traits may be split by commas, spaces or both, and empty pieces are dropped. Null
            // gives a phone with no traits, and matching is case-sensitive.
            foreach (string raw in (traits ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
                switch (raw) {
                case "hedge": installed = owner = enrolled = true; settingsVersion = 1; break;
                // Traits apply in order: "hedge, armed" ends with settingsVersion 3, while "armed,
                // hedge" ends with 1 and armed still true.
                case "armed": installed = owner = enrolled = armed = true; settingsVersion = 3; break;
                case "accounts": accountReads = 3; break;
                case "other-owner": otherOwner = "com.example.mdm"; break;
                case "work-profile": workProfile = true; break;
                case "android10": sdk = "29"; release = "10"; break;
                case "no-sim": noSim = true; break;
                // The app is installed and is device owner but not enrolled, and every broadcast
                // comes back with result=0 and no data.
                case "no-receiver": installed = owner = noReceiver = true; break;
                default: throw new SetupException("Unknown pretend-phone trait", raw + " (use: " + Traits + ")");
                }
            }
        }

        /// <summary>
        /// A package is the part before '/'. The first 13 entries also count as system packages for
        /// "pm list packages -s".
        /// </summary>
        private static readonly string[] LauncherApps = {
            "com.google.android.dialer/.extensions.GoogleDialtactsActivity", "com.google.android.apps.messaging/.ui.ConversationListActivity", "com.google.android.contacts/com.android.contacts.activities.PeopleActivity",
            "com.android.settings/.Settings", "com.google.android.GoogleCamera/com.android.camera.CameraLauncher", "com.google.android.deskclock/com.android.deskclock.DeskClock",
            "com.google.android.calculator/com.android.calculator2.Calculator", "com.google.android.calendar/com.android.calendar.AllInOneCalendarActivity", "com.google.android.apps.photos/.home.HomeActivity",
            "com.google.android.apps.maps/com.google.android.maps.MapsActivity", "com.android.chrome/com.google.android.apps.chrome.Main", "com.android.vending/.AssetBrowserActivity",
            "com.google.android.youtube/.app.honeycomb.Shell\u0024HomeActivity", "com.google.android.gm/.ConversationListActivityGmail", "com.whatsapp/.Main",
            "com.instagram.android/.activity.MainTabActivity" };

        /// <summary>
        /// The checks run in order on substrings of the argument string and the first match wins.
        /// Anything unrecognised gets an empty success, and every answer has exit code 0.
        /// </summary>
        public AdbResult Answer(string arguments) {
            string a = arguments;
            if (a == "start-server" || a.StartsWith("version")) return Ok("");
            if (a.StartsWith("devices")) return Ok("List of devices attached\nDRYRUN0001\tdevice");
            // The spaces around "install" keep "install-existing" and "uninstall" from matching
            // here.
            if (a.Contains(" install ")) { installed = true; return Ok("Performing Streamed Install\nSuccess"); }
            if (a.Contains(" uninstall com.sollatix.hedge")) { installed = false; return Ok("Success"); }
            if (a.Contains("shell getprop"))
                return Ok("[ro.product.model]: [Pixel 4a]\n[ro.product.manufacturer]: [Google]\n[ro.product.brand]: [google]\n[ro.build.version.release]: [" + release + "]\n[ro.build.version.sdk]: [" + sdk + "]\n[ro.serialno]: [DRYRUN0001]");
            if (a.Contains("dumpsys device_policy"))
                return Ok(otherOwner != null
                    ? "Current Device Policy Manager state:\n  Device Owner: \n    admin=ComponentInfo{" + otherOwner + "/" + otherOwner + ".Admin}\n"
                    : (owner ? "Current Device Policy Manager state:\n  Device Owner: \n    admin=ComponentInfo{com.sollatix.hedge/com.sollatix.hedge.AdminReceiver}\n    name=\n    package=com.sollatix.hedge"
                            : "Current Device Policy Manager state:\n  Immutable state:\n    mHasFeature=true"));
            if (a.Contains("dumpsys account")) {
                // Each read that still has accounts uses one of the remaining reads.
                if (accountReads > 0) { accountReads--; return Ok("User UserInfo{0:Owner:c13}:\n  Accounts: 2\n    Account {name=someone@gmail.com, type=com.google}\n    Account {name=+44 7700 900123, type=com.whatsapp}\n"); }
                return Ok("User UserInfo{0:Owner:c13}:\n  Accounts: 0\n");
            }
            if (a.Contains("pm list users")) return Ok("Users:\n\tUserInfo{0:Owner:c13} running" + (workProfile ? "\n\tUserInfo{10:Work profile:1030} running" : ""));
            if (a.Contains("dumpsys package com.sollatix.hedge"))
                return Ok(installed ? "Packages:\n  Package [com.sollatix.hedge] (6f2a1b0):\n    versionCode=" + FakeVersionCode + " minSdk=30 targetSdk=34\n    versionName=1.0.3" : "Dexopt state:\n  Unable to find package: com.sollatix.hedge");
            if (a.Contains("query-activities")) {
                // Launchers are filtered by package name, so removing a package hides its
                // activity.
                var apps = new List<string>(Array.FindAll(LauncherApps, c => !removed.Contains(c.Split('/')[0])));
                if (installed) apps.Add("com.sollatix.hedge/.MainActivity");
                return Ok(string.Join("\n", apps));
            }
            if (a.Contains("get-default-dialer")) return Ok("com.google.android.dialer");
            if (a.Contains("sms_default_application")) return Ok("com.google.android.apps.messaging");
            if (a.Contains("resolve-activity")) return Ok("priority=0 preferredOrder=0 match=0x108000\ncom.google.android.apps.nexuslauncher/.NexusLauncherActivity");
            if (a.Contains("default_input_method") || a.Contains("enabled_input_methods")) return Ok("com.google.android.inputmethod.latin/com.android.inputmethod.latin.LatinIME");
            // Only the first 13 launcher entries are listed, so the last three look like
            // user-installed apps.
            if (a.Contains("pm list packages -s")) return Ok(string.Join("\n", System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(LauncherApps, 13), c => "package:" + c.Split('/')[0])));
            if (a.Contains("dumpsys telephony.registry"))
                return Ok(noSim
                    ? "last known state:\n  Phone Id=0\n  mServiceState={mVoiceRegState=1(OUT_OF_SERVICE), mDataRegState=1(OUT_OF_SERVICE), mOperatorAlphaLong=}"
                    : "last known state:\n  Phone Id=0\n  mCallState=0\n  mServiceState={mVoiceRegState=0(IN_SERVICE), mDataRegState=0(IN_SERVICE), mOperatorAlphaLong=Dry Run Mobile}");
            if (a.Contains("dumpsys phone")) return Ok(noSim ? "" : "ImsPhone extends:\n  isImsRegistered()=true\n  mImsRegistered=true");
            if (a.Contains("remove-active-admin")) { owner = false; return Ok("Success: Admin removed ComponentInfo{com.sollatix.hedge/com.sollatix.hedge.AdminReceiver}"); }
            if (a.Contains("set-device-owner")) { owner = true; return Ok("Success: Device owner set to package com.sollatix.hedge\nActive admin set to component {com.sollatix.hedge/com.sollatix.hedge.AdminReceiver}"); }
            // The package is the last space-separated word of the command.
            if (a.Contains("pm uninstall --user 0 ")) { removed.Add(a.Substring(a.LastIndexOf(' ') + 1)); return Ok("Success"); }
            if (a.Contains("install-existing")) { removed.Remove(a.Substring(a.LastIndexOf(' ') + 1)); return Ok("Package " + a.Substring(a.LastIndexOf(' ') + 1) + " installed for user: 0"); }
            if (a.Contains("dumpsys user"))
                return Ok(enrolled
                    ? "Users:\n  UserInfo{0:Owner:c13} running\n    Device policy local restrictions:\n      no_install_apps\n      no_install_unknown_sources_globally\n      no_factory_reset\n      no_config_tethering\n      no_config_vpn\n      no_data_roaming\n      no_config_date_time\n      no_safe_boot\n      no_add_user\n      no_add_managed_profile\n      no_network_reset\n      disallow_config_private_dns\n      no_change_wifi_state\n      no_config_wifi\n      no_add_wifi_config\n      no_config_mobile_networks"
                    : "Users:\n  UserInfo{0:Owner:c13} running\n    Restrictions:\n      none");
            // Every broadcast to the setup receiver is answered by Receiver.
            if (a.Contains("SetupReceiver")) return Receiver(a);
            if (a.Contains("am start")) return Ok("Starting: Intent { act=android.settings.SYNC_SETTINGS }");
            return Ok("");
        }

        /// <summary>
        /// The output takes the same form the real phone gives: result=-1 with base64 JSON in
        /// data="...". When the app is missing or has no receiver it gives result=0 with no data,
        /// which Broadcast reports as "didn't answer".
        /// </summary>
        private AdbResult Receiver(string a) {
            Dictionary<string, object> r;
            if (!installed || noReceiver) return Ok("Broadcasting: Intent { flg=0x10000020 }\nBroadcast completed: result=0");
            // An app is hidden only when enrolled with an allowed list that lacks it; packages
            // containing "dialer" or "messaging" and com.android.settings always stay visible.
            if (a.Contains(".STATUS")) {
                var apps = new List<object>(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(System.Array.ConvertAll(LauncherApps, c => c.Split('/')[0]), p => !removed.Contains(p)),
                    package => new Dictionary<string, object> { { "package", package }, { "label", Choices.FriendlyName(package) }, { "hidden", enrolled && allowed != null && !allowed.Contains(package) && !package.Contains("dialer") && !package.Contains("messaging") && package != "com.android.settings" } }));
                r = new Dictionary<string, object> { { "ok", true }, { "version_code", FakeVersionCode }, { "flavor", "core" }, { "device_owner", owner }, { "enrolled", enrolled }, { "armed", armed }, { "settings_version", settingsVersion }, { "launcher_apps", apps }, { "last_sync_at", enrolled ? "2026-11-14T08:15:00Z" : null }, { "last_sync_ok", enrolled } };
            } else if (a.Contains(".ENROL")) {
                // The payload is decoded the same way Broadcast encoded it. settings.version
                // becomes the settings version, defaulting to 0, and settings.apps.allowed becomes
                // the allowed list.
                var settings = Json.ParseObject(Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Match(a, @"--es payload (\S+)").Groups[1].Value)));
                var s = Json.Obj(settings, "settings");
                settingsVersion = Json.Int(s, "version", 0);
                allowed = Json.StrList(Json.Obj(s, "apps"), "allowed");
                enrolled = true;
                r = new Dictionary<string, object> { { "ok", true } };
            } else if (a.Contains(".SYNC")) {
                r = new Dictionary<string, object> { { "ok", true }, { "result", "dry run: no sync" } };
            } else if (a.Contains(".SETUP_RELEASE") && armed) {
                r = new Dictionary<string, object> { { "ok", false }, { "error", "armed" } };
            } else if (a.Contains(".SETUP_RELEASE")) { owner = false; enrolled = false; r = new Dictionary<string, object> { { "ok", true } }; } else {
                r = new Dictionary<string, object> { { "ok", false }, { "error", "unknown action" } };
            }
            // The answer is encoded the way Broadcast expects, so its data regex and base64
            // decoding go through unchanged.
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(r)));
            return Ok("Broadcasting: Intent { flg=0x10000020 cmp=com.sollatix.hedge/.SetupReceiver }\nBroadcast completed: result=-1, data=\"" + encoded + "\"");
        }
        /// <summary>
        /// dumpsys package and STATUS both report this one value, so the two views of the version
        /// agree.
        /// </summary>
        private const int FakeVersionCode = 13;
        private static AdbResult Ok(string output) { return new AdbResult { Ok = true, ExitCode = 0, Output = output }; }
    }
}
