/*
 * Reads facts about a connected phone through adb shell commands, parses each command's text with
 * regular expressions into a PhoneReport, and turns those facts into a list of checks. Read is the
 * entry point. It fills in properties, device owner, accounts, extra users, the Hedge version and
 * status, apps and calling state in that order, then calls Evaluate. ReadApps needs the Hedge
 * status that is read before it, and Evaluate needs every field filled. Each Parse method takes
 * raw text and treats null as empty, so it needs no Adb.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace HedgeSetup
{
    /// <summary>
    /// Reads what the phone is: model, software, whether someone else manages it, what other
    /// users or apps are on it, whether calling works. Turns that into a
    /// plain-language verdict.
    /// </summary>
    internal static class PhoneReader
    {
        public static PhoneReport Read(Adb adb)
        {
            // Only the serial is set here; every other field comes from the reads below or keeps
            // its default.
            var report = new PhoneReport { Serial = adb.Serial };

            var props = ParseProps(adb.Read("getprop"));
            report.Model        = Prop(props, "ro.product.model");
            report.Manufacturer = Prop(props, "ro.product.manufacturer");
            report.Brand        = Prop(props, "ro.product.brand");
            report.Android      = Prop(props, "ro.build.version.release");
            int sdk;
            // A missing or non-numeric SDK value becomes 0, and Evaluate then reports the phone as
            // too old, because 0 is below 30.
            report.Sdk = int.TryParse(Prop(props, "ro.build.version.sdk"), out sdk) ? sdk : 0;
            Log.Write("phone", report.Name + " (" + report.Manufacturer + "), Android " + report.Android + " (SDK " + report.Sdk + "), serial " + adb.Serial);

            report.DeviceOwner = ReadOwner(adb);
            Log.Write("phone", "Device owner: " + (report.DeviceOwner ?? "none"));
            report.Accounts = ReadAccounts(adb);
            Log.Write("phone", "Accounts: " + (report.Accounts.Count == 0 ? "none" : string.Join(", ", report.Accounts)));
            report.OtherUsers = ReadOtherUsers(adb);
            Log.Write("phone", "Other users and profiles: " + (report.OtherUsers.Count == 0 ? "none" : string.Join(", ",
                report.OtherUsers.Select(u => u.Id + " " + u.Name + " (" + u.Kind + ", flags 0x" + u.Flags.ToString("x") + ")"))));
            ReadHedgeVersion(adb, report);
            // STATUS is only sent when a version code was found, since ReadHedgeVersion leaves 0
            // when the package is absent.
            if (report.HedgeVersionCode > 0)
            {
                report.HedgeStatus = adb.Broadcast("STATUS", null, 30);
                // Json.Bool yields a nullable value, so "!= true" treats both false and a missing
                // "ok" as failure. The status is then cleared, so the log line below says "no
                // status" and ReadApps gets no app list from it.
                if (Json.Bool(report.HedgeStatus, "ok") != true)
                {
                    Log.Write("phone", "Hedge is installed but STATUS failed: " + Json.Str(report.HedgeStatus, "error"));
                    report.HedgeStatus = null;
                }
            }
            Log.Write("phone", "Hedge app: " + (report.HedgeVersionCode == 0 ? "not installed"
                : "version " + report.HedgeVersionCode + (report.HedgeStatus == null ? ", no status" : ", enrolled=" + report.HedgeEnrolled + ", armed=" + report.HedgeArmed)));
            // This must come after the status read, because ReadApps merges the launcher_apps list
            // from HedgeStatus.
            ReadApps(adb, report);
            report.Calling = ReadCalling(adb);
            Log.Write("phone", "Calling: " + report.Calling.Summary);
            // Runs last because the checks read every field gathered above.
            Evaluate(report);
            foreach (var check in report.Checks)
            {
                Log.Write("check", check.Level.ToString().ToUpperInvariant() + ": " + check.Title + (string.IsNullOrEmpty(check.Detail) ? "" : " - " + check.Detail.Replace("\n", " ")));
            }
            return report;
        }

        // -- Parsers ---------------

        /// <summary>getprop prints one "[name]: [value]" per line.</summary>
        public static Dictionary<string, string> ParseProps(string text)
        {
            var props = new Dictionary<string, string>();
            // Multiline lets ^ and $ work per line, and \s* absorbs a trailing \r. For example,
            // "[ro.build.version.sdk]: [34]" gives key ro.build.version.sdk and value 34. Lines of
            // any other shape are skipped, and a repeated name keeps the later value.
            foreach (Match match in Regex.Matches(text ?? "", @"^\[([^\]]+)\]: \[(.*)\]\s*$", RegexOptions.Multiline))
            {
                props[match.Groups[1].Value] = match.Groups[2].Value;
            }
            return props;
        }

        private static string Prop(Dictionary<string, string> props, string key)
        {
            string value;
            // A missing property gives null rather than throwing, so callers must allow for null.
            return props.TryGetValue(key, out value) ? value : null;
        }

        public static string ReadOwner(Adb adb)
        {
            return ParseOwner(adb.Read("dumpsys device_policy"));
        }

        public static string ParseOwner(string text)
        {
            // Needs "Device Owner:" with "admin=ComponentInfo{" on the next line, and keeps only
            // the package before the slash. For example,
            // "admin=ComponentInfo{com.example.mdm/.Receiver}" gives "com.example.mdm". No match
            // means no owner (null).
            var match = Regex.Match(text ?? "", @"Device Owner:\s*\n\s*admin=ComponentInfo\{([^/}]+)/");
            return match.Success ? match.Groups[1].Value : null;
        }

        public static List<string> ReadAccounts(Adb adb)
        {
            return ParseAccounts(adb.Read("dumpsys account"));
        }

        /// <summary>Turns the "Accounts:" section of dumpsys account into friendly names.</summary>
        public static List<string> ParseAccounts(string text)
        {
            var section = new StringBuilder();
            var inSection = false;
            // Collects only the lines between an "Accounts: <number>" header and the next blank
            // line. Account lines elsewhere in the dump are ignored.
            foreach (var line in (text ?? "").Split('\n'))
            {
                var clean = line.TrimEnd('\r');
                // The header must carry a count. A bare "Accounts:" line does not open the
                // section.
                if (Regex.IsMatch(clean, @"^\s*Accounts:\s*\d+"))
                {
                    inSection = true;
                    continue;
                }
                // A blank line closes the section. A later header would open it again and add more
                // lines.
                if (inSection && clean.Trim().Length == 0)
                {
                    inSection = false;
                    continue;
                }
                if (inSection)
                {
                    section.AppendLine(clean);
                }
            }
            // Each "Account {name=x, type=com.google}" becomes "x (Google)". Distinct removes an
            // account that is listed twice.
            return Regex.Matches(section.ToString(), @"Account \{name=([^,]+), type=([^}]+)\}").Cast<Match>()
                .Select(match => match.Groups[1].Value + " (" + AccountType(match.Groups[2].Value) + ")")
                .Distinct().ToList();
        }

        private static string AccountType(string type)
        {
            switch (type)
            {
                case "com.google": return "Google";
                case "com.osp.app.signin": return "Samsung account";
                case "com.whatsapp": return "WhatsApp";
                case "com.microsoft.office.outlook.USER_ACCOUNT": return "Outlook";
                case "com.google.android.gm.exchange": return "Exchange";
                // Unknown types are shown exactly as the phone reports them.
                default: return type;
            }
        }

        /// <summary>pm list users: user 0 is the owner, every other entry is a separate space.</summary>
        public static List<OtherUser> ReadOtherUsers(Adb adb)
        {
            // User 0 is removed, so the list holds only extra users and profiles. An empty list
            // means a single user.
            return ParseUsers(adb.Read("pm list users")).Where(user => user.Id != 0).ToList();
        }

        public static List<OtherUser> ParseUsers(string text)
        {
            // "UserInfo{10:Work:1030}" gives Id 10, Name "Work" and Flags parsed as hex, 0x1030 =
            // 4144. An entry whose name contains a colon does not match and is left out.
            return Regex.Matches(text ?? "", @"UserInfo\{(\d+):([^:]*):([0-9a-fA-F]+)\}").Cast<Match>()
                .Select(match => new OtherUser
                {
                    Id = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                    Name = match.Groups[2].Value,
                    Flags = int.Parse(match.Groups[3].Value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture),
                }).ToList();
        }

        public static void ReadHedgeVersion(Adb adb, PhoneReport report)
        {
            var text = adb.Read("dumpsys package com.sollatix.hedge");
            // Searching from the package's own header keeps a versionCode printed earlier for
            // another package from being picked up.
            var index = text.IndexOf("Package [com.sollatix.hedge]", StringComparison.Ordinal);
            if (index < 0)
            {
                // A version code of 0 is how the rest of the code knows Hedge is not installed.
                report.HedgeVersionCode = 0;
                report.HedgeVersionName = null;
                return;
            }
            var section = text.Substring(index);
            var code = Regex.Match(section, @"versionCode=(\d+)");
            var name = Regex.Match(section, @"versionName=(\S+)");
            // If the header is there but no versionCode is found, 1 is used, so the app still
            // counts as installed (above 0).
            report.HedgeVersionCode = code.Success ? int.Parse(code.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 1;
            report.HedgeVersionName = name.Success ? name.Groups[1].Value : null;
        }

        /// <summary>
        /// Component names (Package/Class) in the answer to an intent query, in the order
        /// returned.
        /// </summary>
        public static List<string> ParseComponents(string text)
        {
            // Matches only lines made up entirely of "package/class", such as
            // "com.android.dialer/.Main", and keeps the package part. Distinct keeps the first
            // position of each package, so the original order survives.
            return Regex.Matches(text ?? "", @"^\s*([A-Za-z0-9_]+(?:\.[A-Za-z0-9_]+)+)/[A-Za-z0-9_.$]+\s*$", RegexOptions.Multiline)
                .Cast<Match>().Select(match => match.Groups[1].Value).Distinct().ToList();
        }

        /// <summary>First dotted name in a single-value answer ("null" means none).</summary>
        private static string FirstPackage(string text)
        {
            var match = Regex.Match(text ?? "", @"([A-Za-z0-9_]+(?:\.[A-Za-z0-9_]+)+)");
            // Returns null when no dotted name is found, or when the whole answer is "null" in any
            // case. The match test runs first, so a null text never reaches Trim.
            return !match.Success || text.Trim().Equals("null", StringComparison.OrdinalIgnoreCase) ? null : match.Groups[1].Value;
        }

        private static void ReadApps(Adb adb, PhoneReport report)
        {
            // Launcher apps come from user 0 only. This list is extended below with apps the Hedge
            // status reports.
            var launcherPackages = ParseComponents(adb.Read("cmd package query-activities --components --user 0 -a android.intent.action.MAIN -c android.intent.category.LAUNCHER"));
            var system = new HashSet<string>(Regex.Matches(adb.Read("pm list packages -s --user 0"), @"package:(\S+)").Cast<Match>().Select(match => match.Groups[1].Value));
            report.Dialer = FirstPackage(adb.Read("cmd telecom get-default-dialer"));
            report.Sms = FirstPackage(adb.Read("settings get secure sms_default_application"));
            var homes = ParseComponents(adb.Read("cmd package resolve-activity --components --user 0 -a android.intent.action.MAIN -c android.intent.category.HOME"));
            report.Home = homes.LastOrDefault(); // resolver picks the last one on a tie => the user's launcher
            // Both answers are joined so one regex scans them together. Each input method id
            // "pkg/class" yields the package before the slash. For example,
            // "com.a.kb/.Ime:com.b.kb/.Ime" with default "com.a.kb/.Ime" gives com.a.kb and
            // com.b.kb.
            var keyboardTexts = adb.Read("settings get secure enabled_input_methods") + ":" + adb.Read("settings get secure default_input_method");
            report.Keyboards = Regex.Matches(keyboardTexts, @"([A-Za-z0-9_]+(?:\.[A-Za-z0-9_]+)+)/").Cast<Match>()
                .Select(match => match.Groups[1].Value).Distinct().ToList();
            Log.Write("phone", "Default dialer " + (report.Dialer ?? "?") + ", SMS " + (report.Sms ?? "?") + ", home " + (report.Home ?? "?") + ", keyboards " + string.Join(" ", report.Keyboards));

            var labels = new Dictionary<string, string>();
            var hidden = new HashSet<string>();
            // Entries without a package are skipped. The others supply a label, a hidden flag, and
            // any package the launcher query missed.
            foreach (var item in Json.List(report.HedgeStatus, "launcher_apps").OfType<Dictionary<string, object>>())
            {
                var package = Json.Str(item, "package");
                if (package != null)
                {
                    labels[package] = Json.Str(item, "label");
                    if (Json.Bool(item, "hidden") == true) hidden.Add(package);
                    if (!launcherPackages.Contains(package)) launcherPackages.Add(package);
                }
            }
            // Hedge itself is left out. The label falls back to Choices.FriendlyName when the
            // status gave none or an empty one. The sort puts always-kept apps first, then orders
            // by label, ignoring case.
            report.Apps = launcherPackages
                .Where(package => package != "com.sollatix.hedge")
                .Select(package => new LauncherApp
                {
                    Package = package,
                    Label = labels.TryGetValue(package, out var label) && !string.IsNullOrEmpty(label) ? label : Choices.FriendlyName(package),
                    IsSystem = system.Contains(package),
                    AlwaysKept = AlwaysKeptReason(report, package),
                    Hidden = hidden.Contains(package),
                })
                .OrderBy(app => app.AlwaysKept != null ? 0 : 1).ThenBy(app => app.Label, StringComparer.CurrentCultureIgnoreCase).ToList();
            Log.Write("phone", "Apps with an icon: " + report.Apps.Count + " ("
                + string.Join(", ", report.Apps.Select(app => app.Package + (app.AlwaysKept != null ? "*" : "") + (app.Hidden ? " [hidden]" : ""))) + "; * = always kept)");
        }

        /// <summary>Why a package is always kept on the phone, or null if it isn't.</summary>
        private static string AlwaysKeptReason(PhoneReport report, string package)
        {
            // The order of these tests decides the reason when one package fills several roles. A
            // package that is both the default dialer and the SMS app gets "Phone calls".
            if (package == report.Dialer) return "Phone calls";
            if (package == report.Sms) return "Text messages";
            if (package == "com.android.settings") return "Settings";
            if (package == report.Home) return "Home screen";
            if (report.Keyboards.Contains(package)) return "Keyboard";
            return null;
        }

        public static CallingState ReadCalling(Adb adb)
        {
            return ParseCalling(adb.Read("dumpsys telephony.registry"), adb.Read("dumpsys phone"));
        }

        /// <summary>
        /// In service means the phone network said yes. IMS registration is shown when the
        /// phone exposes it, but on many Android 15+ phones dumpsys no longer prints that
        /// state, so its absence is not a failure.
        /// </summary>
        public static CallingState ParseCalling(string registry, string phone)
        {
            var state = new CallingState();
            // Only the first match counts. "mVoiceRegState=0(IN_SERVICE)" gives Voice
            // "IN_SERVICE", and a missing field leaves null.
            var voice = Regex.Match(registry ?? "", @"mVoiceRegState=\d+\((\w+)\)");
            var data = Regex.Match(registry ?? "", @"mDataRegState=\d+\((\w+)\)");
            // The carrier name runs up to the first comma or closing brace and is trimmed.
            var carrier = Regex.Match(registry ?? "", @"mOperatorAlphaLong=([^,}]*)");
            state.Voice = voice.Success ? voice.Groups[1].Value : null;
            state.Data = data.Success ? data.Groups[1].Value : null;
            state.Operator = carrier.Success ? carrier.Groups[1].Value.Trim() : null;

            foreach (var line in (phone ?? "").Split('\n'))
            {
                // Keeps at most 8 trimmed lines that mention "ims" and "registered" or
                // "registration", in any case, for display only. They do not decide the Ims value.
                if (Regex.IsMatch(line, "ims", RegexOptions.IgnoreCase)
                    && Regex.IsMatch(line, @"regist(ered|ration)", RegexOptions.IgnoreCase)
                    && state.ImsLines.Count < 8)
                {
                    state.ImsLines.Add(line.Trim());
                }
            }
            // A true/false form such as "imsRegistered=true" takes precedence over an
            // ImsRegistrationState value. When neither is found, Ims keeps its default.
            var old = Regex.Match(phone ?? "", @"(?i)ims\w*registered\w*(\(\))?\s*[=:]\s*(true|false)");
            var newer = Regex.Match(phone ?? "", @"(?i)ImsRegistrationState\w*\s*[=:]\s*(\w+)");
            if (old.Success)
            {
                state.Ims = old.Groups[2].Value.ToLowerInvariant() == "true" ? "registered" : "not registered";
            }
            else if (newer.Success)
            {
                var value = newer.Groups[1].Value.ToUpperInvariant();
                // Only "REGISTERED" or "1" count as registered. Any other state word counts as not
                // registered.
                state.Ims = value == "REGISTERED" || value == "1" ? "registered" : "not registered";
            }
            return state;
        }

        /// <summary>Turns the facts into the list the window shows.</summary>
        public static void Evaluate(PhoneReport report)
        {
            var checks = report.Checks;
            // The list is cleared first, so calling Evaluate again replaces the checks instead of
            // adding duplicates.
            checks.Clear();

            // SDK 30 is Android 11. An unreadable SDK (0) falls into the blocking branch, and the
            // title reads "version unknown" only when the release string is also missing.
            if (report.Sdk >= 30)
            {
                checks.Add(new CheckItem { Level = CheckLevel.Ok, Title = "Android " + report.Android, Detail = "Hedge works on Android 11 and newer." });
            }
            else
            {
                checks.Add(new CheckItem
                {
                    Level = CheckLevel.Block,
                    Title = "Android " + (report.Android ?? "version unknown") + " is too old",
                    Detail = "Hedge needs Android 11 or newer. Check Settings > System > System update; if there is no update, this phone can't use Hedge.",
                });
            }

            // Manufacturer and brand are joined and lowercased, and the pattern matches
            // substrings. A phone matching on both names still gets only one warning.
            var brand = ((report.Manufacturer ?? "") + " " + (report.Brand ?? "")).ToLowerInvariant();
            if (Regex.IsMatch(brand, "xiaomi|redmi|poco|oppo|realme|huawei|honor|vivo|oneplus"))
            {
                checks.Add(new CheckItem
                {
                    Level = CheckLevel.Warn,
                    Title = "This brand may not work",
                    Detail = "Some " + report.Manufacturer + " phones block the setup Hedge needs. You can try; if a step fails, this tool tells you and nothing is left half done. Pixel, Samsung and Motorola phones are the ones Hedge is made for.",
                });
            }

            // Three outcomes: no owner is fine, Hedge as owner gives an info item based on
            // enrolment, and any other owner blocks.
            if (report.DeviceOwner == null)
            {
                checks.Add(new CheckItem { Level = CheckLevel.Ok, Title = "No other app manages this phone" });
            }
            else if (report.HedgeIsOwner)
            {
                checks.Add(new CheckItem
                {
                    Level = CheckLevel.Info,
                    Title = report.HedgeEnrolled ? "Hedge is already set up on this phone" : "Hedge is on this phone, but setup didn't finish",
                    Detail = report.HedgeEnrolled ? "You can update it or look at its status below." : "Continue to finish setting it up.",
                });
            }
            else
            {
                checks.Add(new CheckItem
                {
                    Level = CheckLevel.Block,
                    Title = "Another app already manages this phone",
                    Detail = report.DeviceOwner + " is in charge of this phone, so Hedge can't be. If this is a work or school phone, it isn't yours to change. Otherwise remove that app's control in its own settings, or start fresh with a factory reset.",
                });
            }

            // Each extra user adds its own blocking item, with removal steps chosen by Kind.
            // Unrecognised kinds get the general multiple-users steps.
            foreach (var user in report.OtherUsers)
            {
                string detail;
                switch (user.Kind)
                {
                    case "Secure Folder":
                        detail = "Open Settings > Security and privacy > Secure Folder > More settings > Uninstall. Move anything you want to keep out of it first."; break;
                    case "work profile":
                        detail = "Open Settings > Passwords & accounts (or Accounts), choose the Work tab, and remove the work profile. Its apps and data are deleted, so check with your workplace first."; break;
                    case "private space":
                        detail = "Open Settings > Security and privacy > Private space and delete it. Move anything you want to keep out of it first."; break;
                    default:
                        detail = "Open Settings > System > Multiple users (Samsung: Settings > Accounts and backup > Users) and remove it."; break;
                }
                checks.Add(new CheckItem
                {
                    Level = CheckLevel.Block,
                    Title = "This phone has a " + user.Kind + (string.IsNullOrEmpty(user.Name) ? "" : " (\"" + user.Name + "\")"),
                    Detail = "Android only lets Hedge in when the phone has one user. " + detail,
                });
            }
            if (report.OtherUsers.Count == 0)
            {
                checks.Add(new CheckItem { Level = CheckLevel.Ok, Title = "One user, no work profile or Secure Folder" });
            }

            // When Hedge already owns the phone and accounts exist, no account item is added at
            // all.
            if (report.Accounts.Count == 0)
            {
                checks.Add(new CheckItem { Level = CheckLevel.Ok, Title = "No accounts to remove" });
            }
            else if (!report.HedgeIsOwner)
            {
                checks.Add(new CheckItem
                {
                    Level = CheckLevel.Warn,
                    Title = Texts.Plural(report.Accounts.Count, "account needs", "accounts need") + " to come off the phone for a moment",
                    Detail = string.Join("\n", report.Accounts) + "\nAndroid only lets Hedge in while the phone has no accounts. During setup this tool asks you to remove them; you can sign back in straight after. Your email, contacts and photos stay safe in the account itself.",
                });
            }

            // The calling item is always added. It is Ok only when a calling state was read and
            // reports in service; otherwise it is a warning.
            checks.Add(new CheckItem
            {
                Level = report.Calling != null && report.Calling.InService ? CheckLevel.Ok : CheckLevel.Warn,
                Title = "Calling",
                Detail = (report.Calling == null ? "Not read." : report.Calling.Plain)
                    + " Setup checks this again at the end and asks you to make a test call.",
            });
        }
    }
}
