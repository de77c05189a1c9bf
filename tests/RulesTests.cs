/*
 * Unit tests that pin down the setup tool's rules without a phone or a server: checking and
 * resolving the user's choices, reading the settings file, parsing the text the phone prints,
 * judging whether setup may go ahead, the per-phone undo file, text helpers and QR code limits.
 * Each test builds its input in memory or through Helpers, calls the methods directly and compares
 * exact strings and values, so any change to user-facing wording breaks these tests. The
 * saved-state test writes a real file under a random serial and deletes it again at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace HedgeSetup.Tests
{
    /// <summary>The rules the jobs rest on: settings, the phone's answers, the saved state.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Apps keep the order of the given packages and the first one is marked always kept, so
        /// callers must pass at least one package and put the protected one first.
        /// </summary>
        static PhoneReport Phone(params string[] packages)
        {
            var phone = new PhoneReport { Apps = packages.Select(p => new LauncherApp { Package = p }).ToList() };
            phone.Apps[0].AlwaysKept = "Phone calls";
            return phone;
        }

        [Fact]
        public void ProblemsListEveryMistakeInTheChoices()
        {
            // The two addresses differ only in case and are still reported as the same, so the
            // email comparison ignores case; the expected list also fixes the order in which
            // problems come back, and it shows that a capitalised website name is refused rather
            // than lowered.
            var choices = new Choices { ManagerMode = "partner", ManagerEmail = "Sam@example.com", OwnerEmail = "sam@example.com",
                MessagesText = true, LoosenDelayHours = 2, WebsitesAllow = new List<string> { "Example.com", "news.example.com" } };
            Assert.Equal(new[] {
                "Your partner's email must be different from yours.",
                "\"Example.com\" isn't a website name (use example.com or *.example.com).",
                "Message text can only be shared together with who and when." }, choices.Problems());
            // The 2-hour delay is only reported once the mode is self, so in partner mode the
            // waiting time goes unchecked.
            choices.ManagerMode = "self";
            Assert.Contains("The waiting time for changes must be 1, 24, 72 or 168 hours.", choices.Problems());
        }

        [Fact]
        public void AppChoicesApplyAllowedThenHideThenUninstallAndNeverTouchAlwaysKeptApps()
        {
            // com.dialer comes first, so Phone marks it always kept.
            PhoneReport phone = Phone("com.dialer", "com.a", "com.b", "com.c");
            var choices = new Choices { AppsAllowedExplicit = new List<string> { "com.a", "com.b" },
                AppsHide = new List<string> { "com.b", "com.dialer" }, AppsUninstall = new List<string> { "com.b", "com.gone" } };
            // Traced: com.a is only allowed, so it is Keep; com.b is in all three lists and
            // Uninstall wins; com.c is in no list and comes out as Hide; com.dialer is left out of
            // Apps even though the hide list names it.
            choices.ResolveApps(phone);
            Assert.False(choices.Apps.ContainsKey("com.dialer"));
            Assert.Equal(AppAction.Keep, choices.ActionFor("com.a"));
            Assert.Equal(AppAction.Uninstall, choices.ActionFor("com.b"));
            Assert.Equal(AppAction.Hide, choices.ActionFor("com.c"));
            // ToUninstall keeps com.gone although the phone doesn't list it, and it is sorted here
            // because its own order is not part of the rule.
            Assert.Equal(new[] { "com.b", "com.gone" }, choices.ToUninstall.OrderBy(p => p).ToArray());
            // In the settings document the always-kept app comes before the explicitly allowed
            // one.
            Assert.Equal(new object[] { "com.dialer", "com.a" },
                Json.List(Json.Obj(choices.SettingsDocument(phone), "apps"), "allowed").ToArray());

            // With the essentials preset, the vendor camera package is expected to be kept and
            // com.game to be hidden.
            choices = new Choices { AppPreset = "essentials" };
            choices.ResolveApps(Phone("com.dialer", "com.vendor.camera.pro", "com.game"));
            Assert.Equal(AppAction.Keep, choices.ActionFor("com.vendor.camera.pro"));
            Assert.Equal(AppAction.Hide, choices.ActionFor("com.game"));
        }

        [Fact]
        public void TheSettingsFileFillsInDefaultsAndTheFlavorFollowsConsent()
        {
            Dictionary<string, object> file;
            // Only websites and location are given, so wifi and factory reset must come from
            // defaults, and the allow entry loses its scheme, path and upper case.
            Choices choices = Choices.Load(Helpers.WriteSettings("{\"settings\": {\"websites\": {\"mode\": \"allowlist\", \"allow\": [\"https://WWW.Example.com/page\"]}, " +
                "\"monitoring\": {\"location\": \"yes\"}}}"), out file);
            Assert.Equal("on", choices.Wifi);
            Assert.Equal("blocked", choices.FactoryReset);
            Assert.Equal(new[] { "www.example.com" }, choices.WebsitesAllow);
            // Flavor is worked out from consent each time it is read: location alone still gives
            // core, and turning on the call log makes it full.
            Assert.Equal("core", choices.Flavor);
            choices.CallLog = true;
            Assert.Equal("full", choices.Flavor);
            choices.MessagesText = true;
            // Message text was asked for on its own, and Monitoring reports it as false, which
            // matches the rule checked by Problems.
            Assert.Equal(false, choices.Monitoring()["messages_text"]);
            // A missing file comes back as a SetupException with a fixed title, not as an IO
            // exception.
            Assert.Equal("Can't read the settings file", Assert.Throws<SetupException>(() => Choices.Load("/nonexistent.json", out file)).Title);
        }

        [Fact]
        public void ThePhonesAnswersAreParsed()
        {
            // The owner is the package before the slash inside ComponentInfo, and the result is
            // null when the text has no owner line.
            Assert.Equal("com.example.mdm", PhoneReader.ParseOwner("  Device Owner: \n    admin=ComponentInfo{com.example.mdm/com.example.mdm.Admin}"));
            Assert.Null(PhoneReader.ParseOwner("  Immutable state:"));
            // The duplicate account is listed once, com.google becomes a friendly label while
            // other types are shown as they are, and reading stops at the blank line, so the later
            // account is ignored.
            Assert.Equal(new[] { "a@gmail.com (Google)", "x (com.other)" }, PhoneReader.ParseAccounts(
                "  Accounts: 3\n    Account {name=a@gmail.com, type=com.google}\n    Account {name=a@gmail.com, type=com.google}\n    Account {name=x, type=com.other}\n\n" +
                "  Account {name=later@gmail.com, type=com.google}"));
            // One kind comes back for each user line, in input order.
            var users = PhoneReader.ParseUsers("\tUserInfo{0:Owner:c13} running\n\tUserInfo{10:Work:1030}\n\tUserInfo{11:Guest:24}\n\tUserInfo{150:Secure Folder:1030}");
            Assert.Equal(new[] { "second user", "work profile", "work profile", "Secure Folder" }, users.Select(u => u.Kind).ToArray());
            // When a key repeats, the last value wins, and only the outer brackets are stripped,
            // so [[ro.b]] yields [ro.b].
            Assert.Equal("[ro.b]", PhoneReader.ParseProps("[ro.a]: [1]\n[ro.a]: [[ro.b]]")["ro.a"]);

            // With both IMS lines present, the mImsRegistered=false line decides; OUT_OF_SERVICE
            // makes InService false and picks the no-service sentence.
            CallingState calling = PhoneReader.ParseCalling("mVoiceRegState=1(OUT_OF_SERVICE), mOperatorAlphaLong= Net }", "mImsRegistered=false\nImsRegistrationState=REGISTERED");
            Assert.Equal("not registered", calling.Ims);
            Assert.False(calling.InService);
            Assert.Equal("No mobile service right now (no SIM card, or no signal).", calling.Plain);
            // Without that line, ImsRegistrationState: 1 counts as registered, and null inputs
            // give a null Ims instead of an exception.
            Assert.Equal("registered", PhoneReader.ParseCalling("", "ImsRegistrationState: 1").Ims);
            Assert.Null(PhoneReader.ParseCalling(null, null).Ims);
        }

        [Fact]
        public void TheCheckBlocksOldAndroidOtherOwnersAndOtherUsers()
        {
            var report = new PhoneReport { Sdk = 29, Android = "10", DeviceOwner = "com.example.mdm",
                OtherUsers = { new OtherUser { Id = 10, Name = "Work", Flags = 0x30 } }, Accounts = { "a (Google)" },
                Calling = new CallingState { Voice = "IN_SERVICE" } };
            // Evaluating twice must still give five checks, so Evaluate replaces the list instead
            // of adding to it.
            PhoneReader.Evaluate(report);
            PhoneReader.Evaluate(report);
            Assert.Equal(new[] { CheckLevel.Block, CheckLevel.Block, CheckLevel.Block, CheckLevel.Warn, CheckLevel.Ok },
                report.Checks.Select(c => c.Level).ToArray());
            Assert.True(report.Blocked);

            // An owner equal to Hedge's own package with an enrolled status does not block: the
            // third check says Hedge is already set up and HedgeArmed becomes true.
            report = new PhoneReport { Sdk = 33, DeviceOwner = Adb.Package, Manufacturer = "Xiaomi", Accounts = { "a (Google)" },
                HedgeStatus = new Dictionary<string, object> { { "enrolled", true } } };
            PhoneReader.Evaluate(report);
            Assert.False(report.Blocked);
            Assert.Equal("Hedge is already set up on this phone", report.Checks[2].Title);
            Assert.True(report.HedgeArmed);
        }

        [Fact]
        public void BroadcastAnswersThatCannotBeReadBecomeErrors()
        {
            // A phone without a receiver gives an ok=false map with a readable error instead of an
            // exception, and an unknown action comes back as the error text.
            var adb = new Adb(new FakePhone("no-receiver"));
            Dictionary<string, object> answer = adb.Broadcast("STATUS");
            Assert.Equal(false, answer["ok"]);
            Assert.StartsWith("Hedge didn't answer. It may be an older version", (string)answer["error"]);
            Assert.Equal("unknown action", Json.Str(new Adb(new FakePhone("hedge")).Broadcast("PING"), "error"));
            Assert.Equal(new[] { "DRYRUN0001 device" }, adb.Devices(false).Select(d => d.Serial + " " + d.State).ToArray());
        }

        [Fact]
        public void TheUndoInformationIsSavedPerPhoneAndReadBack()
        {
            // A random serial keeps runs apart, and the colon becomes an underscore in the file
            // name.
            string serial = "TEST:" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.Equal(serial.Replace(':', '_') + ".dat", Path.GetFileName(SetupState.FileFor(serial)));
            // The token must come back from Load but must not appear as plain text in the file.
            new SetupState { Serial = serial, Server = "http://127.0.0.1:1", DeviceToken = "token", Uninstalled = { "com.a", "com.b" } }.Save();
            SetupState state = SetupState.Load(serial);
            Assert.Equal("token", state.DeviceToken);
            Assert.Equal(new[] { "com.a", "com.b" }, state.Uninstalled);
            Assert.DoesNotContain("token", File.ReadAllText(SetupState.FileFor(serial)));

            // A file that can't be read back loads as null instead of throwing, and Delete removes
            // the file.
            File.WriteAllText(SetupState.FileFor(serial), "not encrypted");
            Assert.Null(SetupState.Load(serial));
            SetupState.Delete(serial);
            Assert.False(File.Exists(SetupState.FileFor(serial)));
        }

        [Fact]
        public void NamesDelaysAndSecretsAreWrittenForPeople()
        {
            // Scheme, port, path and the trailing dot are dropped and the name is lowered, while
            // the leading wildcard stays; localhost gives null.
            Assert.Equal("*.example.co.uk", Texts.NormalizeHost(" HTTPS://*.Example.co.uk.:443/x"));
            Assert.Null(Texts.NormalizeHost("localhost"));
            // 72 hours reads as 3 days, 1440 minutes reads as 24 hours rather than a day, and 90
            // minutes stays in minutes.
            Assert.Equal(new[] { "1 hour", "24 hours", "3 days", "90 minutes", "24 hours" },
                new[] { Texts.Delay(1), Texts.Delay(24), Texts.Delay(72), Texts.DelayMinutes(90), Texts.DelayMinutes(1440) });
            // Secrets are cut to a short prefix followed by dots: abcdefgh becomes abcd..., while
            // ab keeps both letters.
            Assert.Equal("{\"device_token\": \"abcd...\", \"device_secret\": \"ab...\"}",
                Json.MaskSecrets("{\"device_token\": \"abcdefgh\", \"device_secret\": \"ab\"}"));
            // Output is compact, null is written as null, and U+2028 is escaped along with the
            // newline.
            Assert.Equal("{\"a\":[1,\"\\u2028\\n\"],\"b\":null}", Json.Write(new Dictionary<string, object> { { "a", new object[] { 1, "\u2028\n" } }, { "b", null } }));
            // The maker is capitalised before the model, and FriendlyName turns the last dotted
            // part into capitalised words.
            Assert.Equal("Google Pixel 8", new PhoneReport { Manufacturer = "google", Model = "Pixel 8" }.Name);
            Assert.Equal("My Notes", Choices.FriendlyName("com.example.my_notes"));
        }

        [Fact]
        public void QrCodesRefuseAMaskOutOfRangeAndATextTooLong()
        {
            // Masks run from 0 to 7, so 8 is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => QrCode.Encode("x", 8));
            // 2331 characters still fit in version 40, the largest QR version, and one more
            // character is refused.
            Assert.Equal(40, QrCode.Encode(new string('x', 2331), 0).Version);
            Assert.Throws<ArgumentException>(() => QrCode.Encode(new string('x', 2332), 0));
        }
    }
}
