/*
 * Walks a phone through a fixed setup sequence over adb: check the server, get the accounts
 * removed, install the Hedge APK, make it device owner, register with the server, send the
 * settings by broadcast, remove chosen apps, verify the locks and check calling. Run goes through
 * the static Steps array in order and dispatches each id through RunStep. Finished ids go into
 * done, so calling Run again on the same instance resumes at the step that failed. The steps share
 * state through fields: installedFlavor (install → enrol), Enrolment (enrol → apply, verify,
 * SaveState) and Uninstalled (uninstall → SaveState). The static members serve the other screens
 * and work from an Adb and the saved SetupState instead of an instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace HedgeSetup
{
    /// <summary>
    /// One instance holds the progress of one setup attempt, so a retry must reuse the same
    /// instance for the done set and Enrolment to carry over.
    /// </summary>
    internal sealed class Engine
    {
        private readonly Adb adb;
        private readonly Server server;
        private readonly Choices choices;
        private readonly ISetupUi ui;
        private readonly string apkOverride;
        /// <summary>
        /// Step ids that returned without throwing; a failed step is never added, so the next Run
        /// starts again at that step.
        /// </summary>
        private readonly HashSet<string> done = new HashSet<string>();
        /// <summary>
        /// Calling state captured from the PhoneReport before anything changed on the phone;
        /// StepCalling compares against it and substitutes a new CallingState when it is null.
        /// </summary>
        private CallingState callingBefore;
        /// <summary>
        /// Flavor the phone is known to carry after InstallFlavor returns; it stays null until the
        /// install step succeeds, which makes StepEnrol skip its flavor switch.
        /// </summary>
        private string installedFlavor;

        /// <summary>
        /// Updated in place by PhoneReader.ReadHedgeVersion and by StepOwner, so later steps see
        /// fresh version and owner facts.
        /// </summary>
        public PhoneReport Phone;
        /// <summary>
        /// Null until StepEnrol registers the phone; StepApply, StepVerify and SaveState
        /// dereference it, so they must run after enrol.
        /// </summary>
        public Enrolment Enrolment;
        /// <summary>
        /// Packages actually removed for user 0; saved through SaveState so Undo can bring them
        /// back.
        /// </summary>
        public List<string> Uninstalled = new List<string>();
        public Outcome Outcome = new Outcome();

        public Engine(Adb adb, Server server, Choices choices, PhoneReport phone, ISetupUi ui, string apkOverride)
        {
            this.adb = adb;
            this.server = server;
            this.choices = choices;
            this.ui = ui;
            this.apkOverride = apkOverride;
            Phone = phone;
            // The baseline is taken here, at construction, and not when the calling step runs, so
            // it reflects the phone before any step touched it.
            callingBefore = phone.Calling;
        }

        /// <summary>
        /// Returns the shared Outcome once every step has run; it throws a SetupException at the
        /// first failing step, leaving that step out of done.
        /// </summary>
        public Outcome Run()
        {
            Log.Write("setup", "Starting setup: flavor " + choices.Flavor + ", manager " + choices.ManagerMode + " (" + choices.ManagerEmail + ")");
            foreach (SetupStep step in Steps)
            {
                // This is what makes Try again resume: steps finished by an earlier Run on this
                // instance are not repeated.
                if (done.Contains(step.Id)) continue;
                Log.Write("step", "== " + step.Title + " (" + step.Id + ")");
                ui.Step(step.Id, StepState.Running, null);
                try
                {
                    // The key is the state shown to the user and the value is an optional detail
                    // line; a step can return Failed (the calling step does) without throwing, and
                    // Run still marks it done and continues.
                    var result = RunStep(step.Id);
                    done.Add(step.Id);
                    ui.Step(step.Id, result.Key, result.Value);
                    Log.Write("step", "   " + result.Key.ToString().ToUpperInvariant() + (string.IsNullOrEmpty(result.Value) ? "" : ": " + result.Value));
                }
                catch (SetupException failure)
                {
                    ui.Step(step.Id, StepState.Failed, failure.Title);
                    Log.Write("step", "   FAILED: " + failure.Title + " - " + failure.Message.Replace("\n", " "));
                    // A SetupException already carries text for the user, so it is rethrown
                    // unchanged.
                    throw;
                }
                catch (Exception error)
                {
                    ui.Step(step.Id, StepState.Failed, error.Message);
                    Log.Write("step", "   FAILED with an unexpected error: " + error);
                    // Any other exception, including RunStep's InvalidOperationException for an
                    // unknown id, is turned into a SetupException with a generic title; the full
                    // error only reaches the log.
                    throw new SetupException("Something unexpected went wrong",
                        error.Message + "\n\nPress Try again. If it keeps happening, the details below help find out why.");
                }
            }
            // For example, two warnings log "Setup finished with 2 warnings:", with each warning
            // on its own line after it.
            Log.Write("setup", "Setup finished" + (Outcome.Warnings.Count == 0 ? " with no warnings." : " with " + Texts.Plural(Outcome.Warnings.Count, "warning", "warnings") + ":"));
            foreach (string warning in Outcome.Warnings) Log.Write("setup", "  WARNING: " + warning);
            return Outcome;
        }

        /// <summary>
        /// Maps a step id to its method; an id with no case falls through to the exception below.
        /// </summary>
        private KeyValuePair<StepState, string> RunStep(string id)
        {
            switch (id)
            {
                case "server": return StepServer();
                case "accounts": return StepAccounts();
                case "install": return StepInstall();
                case "owner": return StepOwner();
                case "enrol": return StepEnrol();
                case "apply": return StepApply();
                case "uninstall": return StepUninstall();
                case "verify": return StepVerify();
                case "calling": return StepCalling();
            }
            throw new InvalidOperationException(id);
        }

        private static KeyValuePair<StepState, string> Result(StepState state, string detail)
        {
            return new KeyValuePair<StepState, string>(state, detail);
        }

        /// <summary>
        /// Guards the shell commands that are built by concatenation: only letters, digits,
        /// underscore and dot pass, so "com.example.app" is accepted while "a b", "x;y", an empty
        /// string or null are rejected.
        /// </summary>
        private static bool IsPackageName(string package)
        {
            return !string.IsNullOrEmpty(package) && Regex.IsMatch(package, @"^[A-Za-z0-9_.]+$");
        }

        // 1. The server must be reachable before anything changes on the phone.
        private KeyValuePair<StepState, string> StepServer()
        {
            ui.Say("Checking the Hedge server", "One moment.");
            server.CheckReachable();
            // The base URL becomes the detail line shown for this step.
            return Result(StepState.Done, server.BaseUrl);
        }

        // 2. Android doesn't let Hedge in while the phone has accounts. The user removes them in Settings; this step
        //    waits, then double-checks.
        private KeyValuePair<StepState, string> StepAccounts()
        {
            // On a rerun after Hedge has already become owner, the no-accounts rule no longer
            // matters, so the check is skipped.
            if (PhoneReader.ReadOwner(adb) == "com.sollatix.hedge") return Result(StepState.Skipped, "Hedge is already in charge, so accounts can stay.");

            var accounts = PhoneReader.ReadAccounts(adb);
            bool opened = false;
            // The loop ends only when a fresh read finds no accounts; each pass asks the UI to
            // wait and then reads the list again.
            while (accounts.Count > 0)
            {
                Log.Write("accounts", "Still on the phone: " + string.Join(", ", accounts));
                if (!opened)
                {
                    // Sync settings are opened on the phone only once, on the first pass, not on
                    // every recheck.
                    adb.ShellText("am start -a android.settings.SYNC_SETTINGS");
                    opened = true;
                }
                ui.Step("accounts", StepState.Running, Texts.Plural(accounts.Count, "account", "accounts") + " to remove");
                // A false answer from the UI means the user gave up waiting, and the step fails
                // with instructions.
                if (!ui.WaitForAccountsRemoved(accounts))
                    throw new SetupException("The accounts are still on the phone",
                        "Android only lets Hedge in while the phone has no accounts. Remove them on the phone (Settings > Passwords & accounts), then press Try again. You can sign back in right after setup.");
                accounts = PhoneReader.ReadAccounts(adb);
            }
            // Other users or profiles are checked only after the accounts are gone, and any of
            // them fails the step.
            var users = PhoneReader.ReadOtherUsers(adb);
            if (users.Count > 0)
            {
                // Builds text such as: guest "Visitor", work profile "Office" from each user's
                // kind and name.
                string names = string.Join(", ", users.Select(user => user.Kind + " \"" + user.Name + "\""));
                throw new SetupException("The phone has another user or profile",
                    "Remove the " + names + " first (the Check step says how), then press Try again.");
            }
            return Result(StepState.Done, "No accounts on the phone.");
        }

        // 3. Install the build the user chose, unless the phone already has it at this version or newer.
        private KeyValuePair<StepState, string> StepInstall()
        {
            return InstallFlavor(choices.Flavor);
        }

        /// <summary>
        /// Used by the install step and again by StepEnrol when the server picks a different build;
        /// every path that returns sets installedFlavor.
        /// </summary>
        private KeyValuePair<StepState, string> InstallFlavor(string flavor)
        {
            ui.Say("Getting the Hedge app ready", "One moment.");
            Apk apk = Apks.Choose(flavor, server, apkOverride);
            PhoneReader.ReadHedgeVersion(adb, Phone);
            // STATUS is asked only when some Hedge version is already installed; otherwise status
            // stays null.
            var status = Phone.HedgeVersionCode > 0 ? adb.Broadcast("STATUS") : null;
            // The flavor reported by the phone, or null when there was no answer or ok was not
            // true.
            string installed = (Json.Bool(status, "ok") ?? false) ? Json.Str(status, "flavor") : null;
            // Skips only when the APK's version is known, the phone's is at least that, and the
            // installed flavor matches or is unknown. For example, APK 12 with phone 12 reporting
            // "core" while "full" is wanted reinstalls; phone 14 with no flavor reported skips.
            if (apk.VersionCode > 0 && Phone.HedgeVersionCode >= apk.VersionCode && (installed == null || installed == flavor))
            {
                installedFlavor = installed ?? flavor;
                return Result(StepState.Skipped, "The phone already has Hedge version " + Phone.HedgeVersionCode + ".");
            }
            ui.Say("Installing Hedge on the phone", "This takes a few seconds. If the phone shows a Google Play Protect message, tap \"More details\" and then \"Install anyway\". Hedge is not in the Play Store, so Play Protect doesn't know it yet.");
            // The file has to be readable by the USB client; the system temp folder always is.
            string path = Path.Combine(Path.GetTempPath(), "hedge-" + flavor + "-" + apk.VersionCode + ".apk");
            // In dry run no file is written, and none is deleted below.
            if (!adb.IsDryRun) File.WriteAllBytes(path, apk.Bytes);
            Log.Write("apk", "Installing " + flavor + " version " + apk.VersionCode + " (" + apk.Origin + ") from " + path);
            AdbResult installResult;
            try
            {
                installResult = adb.Install(path);
            }
            finally
            {
                // The temp file is removed even when Install throws; only an IOException from the
                // delete is ignored.
                if (!adb.IsDryRun) { try { File.Delete(path); } catch (IOException) { } }
            }
            string output = installResult.Output ?? "";

            // A downgrade refusal means the phone holds a newer build, so it is reported as a skip
            // and not as a failure; installedFlavor may then differ from the chosen flavor, which
            // lets StepEnrol switch builds.
            if (output.Contains("INSTALL_FAILED_VERSION_DOWNGRADE"))
            {
                installedFlavor = installed ?? flavor;
                return Result(StepState.Skipped, "The phone already has a newer Hedge.");
            }
            // Both adb's own result and a "Success" line in the output are required.
            if (!installResult.Ok || !output.Contains("Success"))
                throw new SetupException("Hedge didn't install", InstallFailure(output));

            // The version is read back because adb's success text alone does not prove the package
            // is listed.
            PhoneReader.ReadHedgeVersion(adb, Phone);
            if (Phone.HedgeVersionCode == 0) throw new SetupException("Hedge didn't install",
                "adb said it worked, but the phone doesn't list Hedge. Press Try again.");
            installedFlavor = flavor;
            return Result(StepState.Done, "Hedge " + (apk.VersionName ?? "") + " (" +
                (flavor == "full" ? "with monitoring permissions" : "core") + ") installed.");
        }

        /// <summary>
        /// Turns adb install output into advice; checks run in order, the first match wins, and
        /// unmatched output is quoted as is.
        /// </summary>
        private string InstallFailure(string output)
        {
            if (output.Contains("INSTALL_FAILED_UPDATE_INCOMPATIBLE") || output.Contains("signatures do not match"))
            {
                // The advice depends on whether Hedge already owns the phone, because an owner app
                // cannot simply be uninstalled from Settings.
                if (!Phone.HedgeIsOwner) return "A different copy of Hedge (signed with another key) is already on this phone. On the phone, open Settings > Apps > Hedge > Uninstall, then press Try again.";
                return "A different copy of Hedge (signed with another key) is in charge of this phone. Undo it first: go back to the Check step and use Undo setup, or factory reset the phone.";
            }
            if (output.Contains("INSTALL_FAILED_USER_RESTRICTED"))
                return "The phone refused an install over USB. Look at the phone for a question and allow it. On Xiaomi phones, turn on \"Install via USB\" in Developer options.";
            if (output.Contains("INSTALL_FAILED_VERIFICATION_FAILURE") || output.Contains("INSTALL_FAILED_ABORTED"))
                return "The install was stopped on the phone, usually by Google Play Protect. Press Try again and, when the phone asks, tap \"More details\" and \"Install anyway\". You can also turn off \"Verify apps over USB\" in Developer options.";
            if (output.Contains("INSTALL_FAILED_INSUFFICIENT_STORAGE"))
                return "The phone is out of storage space. Free up a little space, then press Try again.";
            if (output.Contains("INSTALL_FAILED_OLDER_SDK"))
                return "This phone's Android is too old for Hedge (it needs Android 11 or newer).";
            if (output.Contains("Timed out"))
                return "The phone didn't finish the install. Look at the phone for a question (such as Play Protect) and answer it, then press Try again.";
            return "The phone said: " + output;
        }

        // 4. Android only sets a device owner while the phone has no accounts. A different owner cannot be taken over.
        private KeyValuePair<StepState, string> StepOwner()
        {
            // A null answer means the phone has no device owner at all.
            string current = PhoneReader.ReadOwner(adb);
            if (current == "com.sollatix.hedge") return Result(StepState.Skipped, "Hedge is already in charge of the phone.");
            // Any owner other than Hedge stops setup; it is never replaced.
            if (current != null)
                throw new SetupException("Another app manages this phone",
                    current + " is in charge of this phone, so Hedge can't be. Remove that app's control, or start fresh with a factory reset.");

            ui.Say("Putting Hedge in charge", "One moment.");
            string result = adb.ShellText("dpm set-device-owner com.sollatix.hedge/.AdminReceiver");
            // Android can refuse while it is still finishing setting up a new user or clearing accounts; wait and retry.
            var retryUntil = DateTime.UtcNow.AddMinutes(4);
            while (!IsOwnerSuccess(result) && DateTime.UtcNow < retryUntil && !adb.IsDryRun &&
                   (result.Contains("being removed") || result.ToLowerInvariant().Contains("account")))
            {
                ui.Say("Putting Hedge in charge", "The phone is still finishing starting up. Trying again in a few seconds.");
                Thread.Sleep(5000);
                result = adb.ShellText("dpm set-device-owner com.sollatix.hedge/.AdminReceiver");
            }
            // The same test as IsOwnerSuccess, negated.
            if (!result.StartsWith("Success", StringComparison.OrdinalIgnoreCase) && !result.Contains("Success: Device owner set"))
                throw new SetupException("Android didn't put Hedge in charge", OwnerFailure(result));
            // The owner is read back because the command's reply alone is not taken as proof.
            if (PhoneReader.ReadOwner(adb) != "com.sollatix.hedge")
                throw new SetupException("Android didn't put Hedge in charge",
                    "The phone said yes, but doesn't list Hedge as its manager. Press Try again.\n\n" + result);
            // Keeps the shared PhoneReport in step, since it is not reread here.
            Phone.DeviceOwner = "com.sollatix.hedge";
            return Result(StepState.Done, "Hedge is in charge of the phone. Nothing is locked yet.");
        }

        private static bool IsOwnerSuccess(string result)
        {
            return result.StartsWith("Success", StringComparison.OrdinalIgnoreCase) || result.Contains("Success: Device owner set");
        }

        /// <summary>
        /// The order matters: any output naming a user together with "already" is classed as the
        /// multiple-users case before the "already set" owner case, and "account" is matched before
        /// it as well.
        /// </summary>
        private static string OwnerFailure(string output)
        {
            string lower = output.ToLowerInvariant();
            if (lower.Contains("several users") || lower.Contains("multiple users") ||
                (lower.Contains("user") && lower.Contains("already")))
                return "This phone has a guest, a second user, a work profile or a Secure Folder. Remove it (Settings > System > Multiple users, or the Work tab in Accounts), then press Try again.";
            if (lower.Contains("account"))
                return "Android says the phone still has an account. Check Settings > Passwords & accounts, including Samsung and carrier accounts, then press Try again.";
            if (lower.Contains("device owner is already set") || lower.Contains("already has a device owner") || lower.Contains("already set"))
                return "Another app is already in charge of this phone. Remove it, or start fresh with a factory reset.";
            if (lower.Contains("provisioned"))
                return "Android only allows this on this phone right after a factory reset. Go back to the Check step and choose Start fresh.";
            if (lower.Contains("unknown admin"))
                return "Hedge isn't fully installed. Press Try again.";
            return "The phone said: " + output;
        }

        // 5. Register with the server: settings document version 1 server-side, sign-up link to the email the user gave.
        private KeyValuePair<StepState, string> StepEnrol()
        {
            // Registration happens only once per instance; a retry after a later failure reuses
            // the stored Enrolment and does not register again.
            if (Enrolment == null)
            {
                ui.Say("Registering the phone", "Sending your choices to the Hedge server.");
                Enrolment = server.Enrol(choices.EnrolRequest(Phone));
                // The trimmed email the user typed replaces whatever the server returned, and it
                // is the address shown in the result.
                Enrolment.ManagerEmail = choices.ManagerEmail.Trim();
                Log.Write("enrol", "Registered as device " + Enrolment.DeviceId + ", settings version " + Json.Int(Enrolment.Settings, "version", 0) +
                    ", flavor " + (Enrolment.Flavor ?? "(not given)") + ", claim link " + (string.IsNullOrEmpty(Enrolment.ClaimUrl) ? "(none)" : "received"));
                // Saved straight away so that Undo can delete the server record even if a later
                // step fails.
                SaveState();
            }
            // Keep the installed build in step with the build the server picked.
            if (installedFlavor != null && !string.IsNullOrEmpty(Enrolment.Flavor) && Enrolment.Flavor != installedFlavor && string.IsNullOrEmpty(apkOverride))
            {
                Log.Write("enrol", "The server picked the " + Enrolment.Flavor + " build but " + installedFlavor + " is installed; switching.");
                // The result of this reinstall is not used; if it throws, the enrol step fails,
                // and the retry skips registration because Enrolment is already set.
                InstallFlavor(Enrolment.Flavor);
            }
            return Result(StepState.Done, "Registered. The sign-up link goes to " + Enrolment.ManagerEmail + ".");
        }

        // The broadcasts below carry the server's document when there is one, and only fall back to rebuilding it,
        // version 1, if the server didn't send one back.
        private Dictionary<string, object> SettingsForPhone()
        {
            // The server's document is used unchanged whenever its version is at least 1.
            Dictionary<string, object> settings = Enrolment.Settings;
            if (settings == null || Json.Int(settings, "version", 0) <= 0)
            {
                Log.Write("enrol", "The server didn't send settings back; using ours as version 1.");
                settings = new Dictionary<string, object> { { "version", 1 } };
                // Keys from the choices are copied over the fresh dictionary, so a "version" key
                // in them would replace the 1.
                foreach (var pair in choices.SettingsDocument(Phone)) settings[pair.Key] = pair.Value;
            }
            return settings;
        }

        // 6. Hand the registration and the settings to the Hedge app on the phone.
        private KeyValuePair<StepState, string> StepApply()
        {
            ui.Say("Sending your choices to the phone", "The locks go on now.");
            // The device token and secret from enrolment travel to the phone in this broadcast
            // together with the settings document.
            var extras = new Dictionary<string, object>
            {
                { "server_url", server.BaseUrl },
                { "device_id", Enrolment.DeviceId },
                { "device_token", Enrolment.DeviceToken },
                { "device_secret", Enrolment.DeviceSecret },
                { "settings", SettingsForPhone() },
                { "monitoring_consent", choices.Monitoring() }
            };
            // This broadcast is given a wait of 90, longer than the default STATUS calls use.
            var response = adb.Broadcast("ENROL", extras, 90);
            // A missing or null ok counts as a refusal, the same as false.
            if (!(Json.Bool(response, "ok") ?? false))
                throw new SetupException("The phone didn't take the settings",
                    "Hedge on the phone said: " + (Json.Str(response, "error") ?? "no answer") + "\nPress Try again. If it keeps failing, use Undo setup.");

            object screenTime;
            // Usage access is granted only when the screen_time consent value is literally the
            // boolean true.
            if (choices.Monitoring().TryGetValue("screen_time", out screenTime) && screenTime is bool && (bool)screenTime)
                adb.ShellText("appops set com.sollatix.hedge GET_USAGE_STATS allow");
            return Result(StepState.Done, "The phone has your settings.");
        }

        // 7. uninstall --user 0 removes an app for the main user only, so Undo can bring it back.
        private KeyValuePair<StepState, string> StepUninstall()
        {
            // Packages already removed in an earlier pass are left out, so a retry only tries the
            // ones still pending.
            var pending = choices.ToUninstall.Where(package => !Uninstalled.Contains(package)).ToList();
            // Skipped only when nothing is pending and nothing was removed before; a rerun after
            // every app was removed reports Done with the count.
            if (pending.Count == 0 && Uninstalled.Count == 0) return Result(StepState.Skipped, "No apps to remove.");

            var failed = new List<string>();
            foreach (string package in pending)
            {
                ui.Say("Removing apps", "Removing " + Choices.FriendlyName(package) + ".");
                // A name that fails IsPackageName never reaches the shell and is counted as a
                // failure with that reason.
                string result = IsPackageName(package) ? adb.ShellText("pm uninstall --user 0 " + package) : "not a valid package name";
                // State is saved after each success, so Undo knows every removed app even if a
                // later one stops the run.
                if (result.Contains("Success")) { Uninstalled.Add(package); SaveState(); }
                else failed.Add(Choices.FriendlyName(package) + " (" + result + ")");
            }
            // Failures do not throw; the step ends as a Warning, is still marked done and is not
            // retried.
            if (failed.Count > 0)
            {
                Outcome.Warnings.Add("These apps couldn't be removed, so they are hidden instead: " + string.Join("; ", failed));
                return Result(StepState.Warning, "Some apps couldn't be removed; they are hidden instead.");
            }
            return Result(StepState.Done, Texts.Plural(Uninstalled.Count, "app", "apps") + " removed.");
        }

        // ---- Verification and the outcome facts --------------------------------------------------------------------

        public static List<string> ExpectedRestrictions(Choices choices, int sdk)
        {
            var expected = new List<string>
            {
                "no_config_tethering", "no_config_vpn", "no_data_roaming", "no_config_date_time", "no_safe_boot",
                "no_add_user", "no_add_managed_profile", "no_network_reset", "disallow_config_private_dns"
            };
            if (choices.Installs == "blocked")
            {
                expected.Add("no_install_apps");
                expected.Add("no_install_unknown_sources_globally");
            }
            if (choices.FactoryReset == "blocked") expected.Add("no_factory_reset");
            if (choices.Wifi == "off" && sdk >= 33) { expected.Add("no_change_wifi_state"); expected.Add("no_add_wifi_config"); }
            // Wi-Fi stays on but mobile data is blocked: the Wi-Fi settings are locked too.
            if (choices.Wifi == "on" && choices.MobileData == "blocked")
            {
                expected.Add("no_config_wifi");
                if (sdk >= 33) expected.Add("no_add_wifi_config");
            }
            if (choices.MobileData == "blocked") expected.Add("no_config_mobile_networks");
            return expected;
        }

        /// <summary>
        /// Collects every token of the form no_… or disallow_… wherever it appears in the dumpsys
        /// text; the set drops repeats, and null input gives an empty set.
        /// </summary>
        public static HashSet<string> ParseRestrictions(string dumpsysUser)
        {
            return new HashSet<string>(
                Regex.Matches(dumpsysUser ?? "", @"\b((?:no|disallow)_[a-z_]+)\b").Cast<Match>().Select(match => match.Groups[1].Value));
        }

        // 8. Checks what Android says is blocked, what Hedge says it has done and whether the phone can check in,
        // then collects the facts the last screen needs.
        private KeyValuePair<StepState, string> StepVerify()
        {
            ui.Say("Checking the locks", "Asking Hedge on the phone what it has done.");
            // The expected version comes from the same document StepApply sent, falling back to 1
            // when no version is present.
            int expectedVersion = Json.Int(SettingsForPhone(), "version", 1);
            Dictionary<string, object> status = null;
            HashSet<string> restrictions = null;
            List<string> missing = null;
            // Up to six reads spaced three seconds apart (no wait in dry run), stopping early once
            // Hedge reports everything applied and no expected restriction is missing; after the
            // loop, the values from the last read are used.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                if (attempt > 0) Thread.Sleep(adb.IsDryRun ? 0 : 3000);
                status = adb.Broadcast("STATUS");
                restrictions = ParseRestrictions(adb.Read("dumpsys user"));
                var expected = ExpectedRestrictions(choices, Phone.Sdk);
                missing = expected.Where(name => !restrictions.Contains(name)).ToList();
                bool applied = (Json.Bool(status, "ok") ?? false) && (Json.Bool(status, "device_owner") ?? false) &&
                    (Json.Bool(status, "enrolled") ?? false) && Json.Int(status, "settings_version", 0) >= expectedVersion;
                if (applied && missing.Count == 0) break;
            }
            // Sorted so the logged list is stable from run to run.
            Log.Write("verify", "Restrictions on the phone: " + (restrictions.Count == 0 ? "none" : string.Join(" ", restrictions.OrderBy(name => name))));

            // Only these three states fail the step; everything checked after them becomes a
            // warning.
            if (!(Json.Bool(status, "ok") ?? false))
                throw new SetupException("Hedge on the phone isn't answering", "Its status check said: " + (Json.Str(status, "error") ?? "nothing") + ". Press Try again.");
            if (!(Json.Bool(status, "device_owner") ?? false))
                throw new SetupException("Hedge isn't in charge of the phone", "Hedge says it isn't the device owner. Press Try again.");
            if (!(Json.Bool(status, "enrolled") ?? false))
                throw new SetupException("Hedge didn't keep the registration", "Hedge says it isn't enrolled. Press Try again.");

            var warnings = new List<string>();
            int phoneVersion = Json.Int(status, "settings_version", 0);
            // A lower version than expected is only a warning here, even though it kept the loop
            // above retrying.
            if (phoneVersion < expectedVersion)
                warnings.Add("Hedge reports settings version " + phoneVersion + ", expected " + expectedVersion + ".");
            if (Json.Bool(status, "armed") ?? false) warnings.Add("Hedge already says it is armed, so this tool can't undo it over USB.");
            if (missing.Count > 0) warnings.Add("Android doesn't list these locks yet: " + string.Join(", ", missing) + ".");
            if (restrictions.Contains("no_debugging_features")) warnings.Add("USB debugging is already blocked (no_debugging_features), before the manager has signed up.");
            if (choices.FactoryReset == "allowed" && restrictions.Contains("no_factory_reset"))
                warnings.Add("Factory reset is blocked although you allowed it.");
            if (choices.Installs == "allowed" && restrictions.Contains("no_install_apps")) warnings.Add("Installing apps is blocked although you allowed it.");
            // Apps you chose to hide that Hedge doesn't list as hidden among its launcher apps.
            var hiddenOnPhone = new HashSet<string>(Json.List(status, "launcher_apps").OfType<Dictionary<string, object>>()
                .Where(item => Json.Bool(item, "hidden") ?? false).Select(item => Json.Str(item, "package")));
            var wantedHidden = choices.Apps.Where(pair => pair.Value == AppAction.Hide).Select(pair => pair.Key).ToList();
            var missingHidden = wantedHidden.Where(package => !hiddenOnPhone.Contains(package)).ToList();
            // When Hedge sends no launcher_apps list, nothing can be compared, so no hidden-app
            // warning is raised.
            if (Json.List(status, "launcher_apps").Count > 0 && missingHidden.Count > 0)
                warnings.Add("Hedge doesn't report these apps as hidden: " + string.Join(", ", missingHidden) + ".");

            // A check-in is asked for with a wait of 45; failing it never fails the step.
            var sync = adb.Broadcast("SYNC", null, 45);
            if (!(Json.Bool(sync, "ok") ?? false))
                warnings.Add("The phone couldn't check in with the Hedge server yet (" + (Json.Str(sync, "error") ?? Json.Str(sync, "result") ?? "no answer") + "). It tries again every 15 minutes.");
            else Log.Write("verify", "Phone check-in: " + (Json.Str(sync, "result") ?? "ok"));

            // Warnings go into the shared Outcome as well as deciding the step state.
            foreach (string warning in warnings) Outcome.Warnings.Add(warning);
            if (warnings.Count > 0) return Result(StepState.Warning, Texts.Plural(warnings.Count, "thing", "things") + " to look at (see the details).");
            return Result(StepState.Done, "Hedge is in charge, registered and the locks are on.");
        }

        // 9. Compare with this phone's own baseline: only a mobile service that got worse than before counts, and
        //    "No test call made" is never shown as a failure.
        private KeyValuePair<StepState, string> StepCalling()
        {
            ui.Say("Checking calls", "Reading the phone's mobile service.");
            // With no baseline, a new CallingState is compared against instead.
            CallingState before = callingBefore ?? new CallingState();
            CallingState after = PhoneReader.ReadCalling(adb);
            // Waits up to ten rechecks three seconds apart for service to recover before comparing
            // for real.
            for (int attempt = 0; attempt < 10 && Worse(before, after); attempt++)
            {
                Log.Write("calling", "Not back to how it was yet (" + after.Summary + "); waiting.");
                Thread.Sleep(adb.IsDryRun ? 0 : 3000);
                after = PhoneReader.ReadCalling(adb);
            }
            Log.Write("calling", "Before setup: " + before.Summary);
            Log.Write("calling", "After setup:  " + after.Summary);
            foreach (string line in after.ImsLines) Log.Write("calling", "  ims> " + line);
            if (Worse(before, after)) Outcome.Warnings.Add("Mobile service changed during setup: before " + before.Summary + "; after " + after.Summary + ".");

            // Only "no" and "yes" are acted on; any other answer counts as no test call made.
            string confirm = ui.AskTestCall(before, after);
            Log.Write("calling", "Test call: " + confirm);
            if (confirm == "no")
            {
                // A failed test call returns Failed without throwing, so Run still finishes and
                // hands this Outcome back.
                Outcome.CallingFailed = true;
                Outcome.Warnings.Add("The test call didn't work. Use Undo setup to take Hedge off this phone, and tell us the phone model.");
                return Result(StepState.Failed, "The test call didn't work.");
            }
            if (confirm == "yes") return Result(Worse(before, after) ? StepState.Warning : StepState.Done, "Test call worked. " + after.Plain);
            return Result(Worse(before, after) ? StepState.Warning : StepState.Skipped, "No test call made. " + after.Plain);
        }

        /// <summary>
        /// True when the phone lost mobile service, or when IMS was "registered" before and is
        /// anything else after. For example, before in service and registered, after in service and
        /// "not registered" is worse; if IMS was not registered before, its later value never
        /// counts.
        /// </summary>
        private static bool Worse(CallingState before, CallingState after)
        {
            return (before.InService && !after.InService) || (before.Ims == "registered" && after.Ims != "registered");
        }

        // ---- Whole-device operations reused by the Check, Update and Undo screens ----------------------------------

        private void SaveState()
        {
            var state = new SetupState
            {
                Serial = adb.Serial, Server = server.BaseUrl, DeviceId = Enrolment.DeviceId,
                DeviceToken = Enrolment.DeviceToken, ClaimUrl = Enrolment.ClaimUrl, ManagerEmail = Enrolment.ManagerEmail,
                Uninstalled = Uninstalled.ToList()
            };
            // Dry run only logs where the record would go.
            if (adb.IsDryRun) Log.Write("state", "DRY-RUN: would save the undo information to " + SetupState.FileFor(adb.Serial));
            else state.Save();
        }

        /// <summary>
        /// Builds plain status lines from a PhoneReport, stopping early when Hedge is not installed
        /// or gave no status.
        /// </summary>
        public static List<string> DescribeStatus(PhoneReport phone)
        {
            var lines = new List<string>();
            var status = phone.HedgeStatus;
            lines.Add("Phone: " + phone.Name + ", Android " + phone.Android);
            if (phone.HedgeVersionCode == 0) { lines.Add("Hedge isn't installed on this phone."); return lines; }
            lines.Add("Hedge app: version " + phone.HedgeVersionCode + (phone.HedgeVersionName != null ? " (" + phone.HedgeVersionName + ")" : "") +
                (status != null ? ", " + (Json.Str(status, "flavor") ?? "?") + " build" : ""));
            lines.Add("In charge of the phone: " + (phone.HedgeIsOwner ? "yes" : "no"));
            if (status == null) { lines.Add("Hedge didn't answer the status check."); return lines; }
            lines.Add("Registered with a manager: " + ((Json.Bool(status, "enrolled") ?? false) ? "yes" : "no"));
            lines.Add("Armed (manager has signed up, USB changes blocked): " + ((Json.Bool(status, "armed") ?? false) ? "yes" : "no"));
            lines.Add("Settings version: " + Json.Int(status, "settings_version", 0));
            string lastSync = Json.Str(status, "last_sync_at");
            // The sync is marked failed only when last_sync_ok is explicitly false; a missing
            // value shows no mark.
            lines.Add("Last check-in: " + (string.IsNullOrEmpty(lastSync) ? "never" : lastSync + (Json.Bool(status, "last_sync_ok") == false ? " (failed)" : "")));
            return lines;
        }

        // Update is a plain install over the top: same package, same keys, same device owner.
        public static string Update(Adb adb, Server server, PhoneReport phone, string apkOverride)
        {
            // With no status answer, the core build is assumed.
            string flavor = Json.Str(phone.HedgeStatus, "flavor") ?? "core";
            Apk apk = Apks.Choose(flavor, server, apkOverride);
            // Nothing is installed when the APK's version is known and not newer; an unknown
            // version (0) always installs.
            if (apk.VersionCode > 0 && apk.VersionCode <= phone.HedgeVersionCode) return "Hedge is up to date (version " + phone.HedgeVersionCode + ").";
            // Same temp-file handling as InstallFlavor: written, installed, then deleted in
            // finally, with no file use in dry run.
            string path = Path.Combine(Path.GetTempPath(), "hedge-" + flavor + "-" + apk.VersionCode + ".apk");
            if (!adb.IsDryRun) File.WriteAllBytes(path, apk.Bytes);
            AdbResult result;
            try { result = adb.Install(path); }
            finally { if (!adb.IsDryRun) { try { File.Delete(path); } catch (IOException) { } } }
            if (!result.Ok || !(result.Output ?? "").Contains("Success"))
                throw new SetupException("The update didn't install", "The phone said: " + result.Output);
            return "Updated Hedge to version " + apk.VersionCode + ". The locks stayed on throughout.";
        }

        // Undo is offered only while Hedge answers, is in charge and says it is not armed.
        public static bool CanUndo(Adb adb)
        {
            var status = adb.Broadcast("STATUS");
            // Armed must be explicitly false; a status without an armed value gives false.
            return (Json.Bool(status, "ok") ?? false) && Json.Bool(status, "armed") == false && (Json.Bool(status, "device_owner") ?? false);
        }

        public static List<string> Undo(Adb adb, Server server, bool removeApp)
        {
            var lines = new List<string>();
            // In dry run no saved record is read, so server unenrolment and app restore below are
            // skipped.
            var state = adb.IsDryRun ? null : SetupState.Load(adb.Serial);
            Log.Write("undo", state == null ? "No saved setup for " + adb.Serial + " on this computer." :
                "Saved setup: device " + state.DeviceId + " on " + state.Server + ", removed apps: " + (state.Uninstalled.Count == 0 ? "none" : string.Join(", ", state.Uninstalled)));

            var status = adb.Broadcast("STATUS");
            // Checked before the release broadcast so an armed phone is refused without trying.
            if ((Json.Bool(status, "ok") ?? false) && (Json.Bool(status, "armed") ?? false))
                throw new SetupException("Too late to undo it here", "The manager has already signed up, so the phone is armed and only the control panel can release it (Release this phone).");

            var release = adb.Broadcast("SETUP_RELEASE", null, 60);
            if (!(Json.Bool(release, "ok") ?? false))
            {
                // The phone can also refuse the release as armed, which is reported the same way.
                if (Json.Str(release, "error") == "armed")
                    throw new SetupException("Too late to undo it here", "The manager has already signed up, so the phone is armed and only the control panel can release it (Release this phone).");
                Log.Write("undo", "SETUP_RELEASE failed; trying to remove Hedge's control directly (works for test builds only).");
                // The fallback runs on any other refusal; whether it succeeds is judged by the
                // owner poll below.
                adb.ShellText("dpm remove-active-admin com.sollatix.hedge/.AdminReceiver");
            }
            // Give the phone a moment to let go.
            string owner = null;
            // Polls the owner up to ten times, a second apart, until it is no longer Hedge.
            for (int i = 0; i < 10; i++)
            {
                owner = PhoneReader.ReadOwner(adb);
                if (owner != "com.sollatix.hedge") break;
                Thread.Sleep(adb.IsDryRun ? 0 : 1000);
            }
            if (owner == "com.sollatix.hedge")
                throw new SetupException("Hedge is still in charge of the phone", "Hedge didn't let go: " + (Json.Str(release, "error") ?? "no reason given") + ". A factory reset always works as a last resort.");
            lines.Add("Hedge has let go of the phone and the locks are off.");

            // Release the record on the server so the sign-up link stops working.
            string serverUsed = state != null ? state.Server : server.BaseUrl;
            if (state != null && !string.IsNullOrEmpty(state.DeviceToken))
            {
                var backend = serverUsed == server.BaseUrl ? server : new Server(serverUsed, adb.IsDryRun, false);
                // A null return is taken as success; otherwise the text is shown as the reason.
                string error = backend.Unenrol(state.DeviceToken);
                lines.Add(error == null ? "The phone's record on the Hedge server is deleted, so the sign-up link no longer works."
                                       : "The server record couldn't be deleted (" + error + "). The sign-up link may still work; just don't use it.");
            }
            else if (!adb.IsDryRun) lines.Add("This computer has no record of the setup, so the phone's entry on the Hedge server stays until it expires. Don't use its sign-up link.");

            if (state != null)
                foreach (string package in state.Uninstalled)
                {
                    // Restores a package removed for user 0; success is recognised by "installed
                    // for user", and a name failing IsPackageName yields an empty result, reported
                    // as removed for good.
                    string result = IsPackageName(package) ? adb.ShellText("cmd package install-existing --user 0 " + package) : "";
                    lines.Add(result.Contains("installed for user") ? Choices.FriendlyName(package) + " is back." : Choices.FriendlyName(package) + " was removed for good; reinstall it from the Play Store if you want it.");
                }

            if (removeApp)
            {
                // Targets the device with -s only when a serial is known.
                string result = adb.Run((string.IsNullOrEmpty(adb.Serial) ? "" : "-s " + adb.Serial + " ") + "uninstall com.sollatix.hedge").Output ?? "";
                lines.Add(result.Contains("Success") ? "The Hedge app is uninstalled." : "The Hedge app is still on the phone; you can uninstall it in Settings > Apps.");
            }

            // The saved record is deleted after the undo steps finish, including when some
            // restores failed.
            if (!adb.IsDryRun) SetupState.Delete(adb.Serial);
            foreach (string line in lines) Log.Write("undo", line);
            return lines;
        }

        /// <summary>
        /// The order is required: accounts before install and owner, owner before enrol, enrol
        /// before apply, uninstall and SaveState, which need Enrolment, and verify before the final
        /// calling check.
        /// </summary>
        public static readonly SetupStep[] Steps = new[]
        {
            new SetupStep { Id = "server", Title = "Reach the Hedge server" },
            new SetupStep { Id = "accounts", Title = "Take the accounts off the phone" },
            new SetupStep { Id = "install", Title = "Install the Hedge app" },
            new SetupStep { Id = "owner", Title = "Put Hedge in charge of the phone" },
            new SetupStep { Id = "enrol", Title = "Register the phone with Hedge" },
            new SetupStep { Id = "apply", Title = "Send your choices to the phone" },
            new SetupStep { Id = "uninstall", Title = "Remove the apps you chose" },
            new SetupStep { Id = "verify", Title = "Check the locks are on" },
            new SetupStep { Id = "calling", Title = "Check calls still work" }
        };
    }
}
