/*
 * Drives the engine's steps against a pretend phone chosen by trait strings, with Answers standing
 * in for the window and recording each step report as "id State". NewEngine reads the phone
 * report, resolves the app choices and builds the engine, so each test only sets traits, choices
 * and answers. The tests check that Run resumes at a failed step, that a refused test call fails
 * only the calling step, that a build picked by the server replaces the installed one, and that
 * verify warns about locks. They also check the static helpers CanUndo, ExpectedRestrictions and
 * ParseRestrictions.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace HedgeSetup.Tests
{
    /// <summary>The engine's steps against the pretend phone, with the person's answers given by the test.</summary>
    public class EngineTests
    {
        /// <summary>
        /// Gives fixed answers and keeps what the engine reported; AccountWaits is never reset, so
        /// it counts the waits across every Run of one engine.
        /// </summary>
        sealed class Answers : ISetupUi
        {
            public bool AccountsRemoved = true;
            public string TestCall = "yes";
            public int AccountWaits;
            public readonly List<string> Steps = new List<string>();
            /// <summary>
            /// A no-op by default so Step can call it unchecked; a test sets it to act when a given
            /// step is reported.
            /// </summary>
            public System.Action<string> OnStep = id => { };
            public void Step(string id, StepState state, string detail) { Steps.Add(id + " " + state); OnStep(id); }
            public void Say(string title, string text) { }
            public bool WaitForAccountsRemoved(List<string> accounts) { AccountWaits++; return AccountsRemoved; }
            public string AskTestCall(CallingState before, CallingState after) { return TestCall; }
        }

        /// <summary>
        /// The phone report comes from the pretend phone, and ResolveApps gets that report before
        /// the engine is built with the same Choices object, so a test that keeps its own reference
        /// can still change the choices during Run.
        /// </summary>
        static Engine NewEngine(string traits, Answers answers, Choices choices = null)
        {
            var adb = new Adb(new FakePhone(traits)) { Serial = "DRYRUN0001" };
            PhoneReport phone = PhoneReader.Read(adb);
            choices = choices ?? new Choices { ManagerEmail = "me@example.com" };
            choices.ResolveApps(phone);
            return new Engine(adb, new Server("https://hedge.example", true, false), choices, phone, answers, null);
        }

        [Fact]
        public void TryAgainResumesAtTheStepThatFailed()
        {
            var answers = new Answers { AccountsRemoved = false };
            Engine engine = NewEngine("accounts", answers);
            SetupException failure = Assert.Throws<SetupException>(() => engine.Run());
            Assert.Equal("The accounts are still on the phone", failure.Title);
            // The accounts step reports Running twice before Failed, and no later step is
            // reported.
            Assert.Equal(new[] { "server Running", "server Done", "accounts Running", "accounts Running", "accounts Failed" }, answers.Steps);

            answers.AccountsRemoved = true;
            answers.Steps.Clear();
            // The second Run on the same engine starts with the accounts step rather than server,
            // and AccountWaits is 2 in total over both runs.
            engine.Run();
            Assert.Equal("accounts Running", answers.Steps.First());
            Assert.Equal(2, answers.AccountWaits);
            Assert.Contains("calling Done", answers.Steps);
        }

        [Fact]
        public void AFailedTestCallFailsTheCallingStepOnly()
        {
            var answers = new Answers { TestCall = "no" };
            // Run returns an Outcome instead of throwing, and verify Done shows up before the last
            // entry, calling Failed, so verify has run by the time the calling step ends.
            Outcome outcome = NewEngine(null, answers).Run();
            Assert.True(outcome.CallingFailed);
            Assert.Equal("calling Failed", answers.Steps.Last());
            Assert.Contains("verify Done", answers.Steps);
        }

        [Fact]
        public void TheServersBuildChoiceReplacesTheInstalledOne()
        {
            // Consent to location given after the core build went on makes the dry-run server pick "full".
            var choices = new Choices { ManagerEmail = "me@example.com" };
            var answers = new Answers();
            // The closure writes to the same Choices object the engine holds, so the change is
            // seen by the steps after enrol.
            answers.OnStep = id => { if (id == "enrol") choices.Location = true; };
            string log = Helpers.Logged(() => NewEngine(null, answers, choices).Run());
            Assert.Contains("The server picked the full build but core is installed; switching.", log);
            // The quoted path is matched loosely; -r makes the install replace the app already on
            // the phone, and the file name names the full build with version code 13.
            Assert.Matches("install -r -t \"[^\"]*hedge-full-13.apk\"", log);
        }

        [Fact]
        public void VerifyWarnsAboutLocksThatAreMissing()
        {
            // The pretend phone lists the locks of blocked installs and factory reset; allowing both leaves a warning each.
            var choices = new Choices { ManagerEmail = "me@example.com", Installs = "allowed", FactoryReset = "allowed" };
            var answers = new Answers();
            // Run still returns an Outcome; the two warnings come back in Outcome.Warnings and
            // mark verify as Warning.
            Outcome outcome = NewEngine(null, answers, choices).Run();
            Assert.Contains("verify Warning", answers.Steps);
            Assert.Contains("Factory reset is blocked although you allowed it.", outcome.Warnings);
            Assert.Contains("Installing apps is blocked although you allowed it.", outcome.Warnings);
        }

        [Fact]
        public void UndoIsOfferedOnlyForAnUnarmedOwner()
        {
            // Only the hedge trait gives an owner that can be undone; armed and a phone with no
            // traits both refuse.
            Assert.True(Engine.CanUndo(new Adb(new FakePhone("hedge"))));
            Assert.False(Engine.CanUndo(new Adb(new FakePhone("armed"))));
            Assert.False(Engine.CanUndo(new Adb(new FakePhone(null))));
        }

        [Fact]
        public void ExpectedLocksFollowTheChoicesAndTheAndroidVersion()
        {
            var choices = new Choices { Wifi = "off", MobileData = "on", Installs = "allowed", FactoryReset = "blocked" };
            // The same choices read for Android versions 33 and 30: no_change_wifi_state is
            // expected only on the newer one, while allowed installs and mobile data left on add
            // no lock at version 30.
            List<string> newer = Engine.ExpectedRestrictions(choices, 33), older = Engine.ExpectedRestrictions(choices, 30);
            Assert.Contains("no_change_wifi_state", newer);
            Assert.DoesNotContain("no_change_wifi_state", older);
            Assert.Contains("no_factory_reset", older);
            Assert.DoesNotContain("no_install_apps", older);
            Assert.DoesNotContain("no_config_mobile_networks", older);

            choices = new Choices { Wifi = "on", MobileData = "blocked" };
            // With these choices the list has exactly 14 entries: Skip(12) leaves two, the Wi-Fi
            // and mobile network locks, in that order as the last ones.
            Assert.Equal(new[] { "no_config_wifi", "no_config_mobile_networks" },
                Engine.ExpectedRestrictions(choices, 30).Skip(12).ToArray());
            // Only the two names after "Restrictions:" come back, split at the comma and trimmed,
            // as a set; the indented "none" line adds nothing.
            Assert.Equal(new HashSet<string> { "no_sms", "disallow_config_private_dns" },
                Engine.ParseRestrictions("    Restrictions: no_sms, disallow_config_private_dns\n  none"));
        }
    }
}
