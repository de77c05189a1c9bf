/*
 * Runs the headless modes in-process: each test builds dry-run Options with pretend-phone traits,
 * points them at a settings file or sets Status or Undo, and calls Headless.Run through
 * Helpers.RunHeadless to get the exit code and everything logged. The assertions pin the exit
 * codes named on Program and the exact log lines a person or script reads, so changing a message
 * or an exit code means changing these tests.
 */
using System.IO;
using Xunit;

namespace HedgeSetup.Tests
{
    /// <summary>--headless, --status and --undo through Headless.Run, against the pretend phone and server.</summary>
    public class HeadlessTests
    {
        /// <summary>
        /// Points at the example-settings.json that Helpers.Root finds, so every setup test uses
        /// that one file.
        /// </summary>
        static Options SetupOptions(string traits)
        {
            Options options = Helpers.DryRun(traits);
            options.Headless = Path.Combine(Helpers.Root, "example-settings.json");
            return options;
        }

        static int Setup(string traits, out string log)
        {
            return Helpers.RunHeadless(SetupOptions(traits), out log);
        }

        [Fact]
        public void SetupRunsEveryStepAndEndsDone()
        {
            // A temp file as LogPath checks that the log file gets the same final result line as
            // the logged output.
            string log, file = Path.GetTempFileName();
            Options options = SetupOptions(null);
            options.LogPath = file;
            Assert.Equal(Program.ExitOk, Helpers.RunHeadless(options, out log));
            // Every step in Engine.Steps must log its id in parentheses, so a new step is covered
            // without editing this test.
            foreach (SetupStep step in Engine.Steps) Assert.Contains("(" + step.Id + ")", log);
            Assert.Contains("pm uninstall --user 0 com.google.android.youtube", log);
            Assert.Contains("Claim link: http://127.0.0.1:8765/claim/dry-run-claim-token", log);
            // The last logged line, once trailing whitespace is trimmed, is the result.
            Assert.EndsWith("result    DONE", log.TrimEnd());
            Assert.Contains("result    DONE", File.ReadAllText(file));
        }

        [Fact]
        public void SettingsWithProblemsExitWith2()
        {
            string log;
            Options options = Helpers.DryRun(null);
            // Both problems are reported from one file, and "Using phone" never appears, so the
            // settings are checked before any phone is picked.
            options.Headless = Helpers.WriteSettings("{\"settings\": {\"wifi\": \"maybe\"}, \"manager\": {\"email\": \"nobody\"}}");
            Assert.Equal(Program.ExitUsage, Helpers.RunHeadless(options, out log));
            Assert.Contains("Settings: Wi-Fi must be \"off\" or \"on\".", log);
            Assert.Contains("Settings: Enter your email address.", log);
            Assert.DoesNotContain("Using phone", log);

            // A top-level array is rejected with the same exit code and the JSON message rather
            // than a per-field one.
            options.Headless = Helpers.WriteSettings("[1]");
            Assert.Equal(Program.ExitUsage, Helpers.RunHeadless(options, out log));
            Assert.Contains("The settings file isn't valid JSON", log);
        }

        [Fact]
        public void APhoneAlreadySetUpOnlyGetsTheUpdateCheckAndExitsWith3()
        {
            string log;
            // With the hedge trait the phone already has Hedge at version 13; no "== " line is
            // logged, which the test takes as no setup step having run.
            Assert.Equal(Program.ExitAlreadySetUp, Setup("hedge", out log));
            Assert.Contains("Hedge is up to date (version 13).", log);
            Assert.DoesNotContain("== ", log);
        }

        [Fact]
        public void ABlockedPhoneExitsWith1BeforeAnyStep()
        {
            string log;
            // The android10 trait stops the run at the check, logged with the error prefix, before
            // any step.
            Assert.Equal(Program.ExitFailed, Setup("android10", out log));
            Assert.Contains("error     Android 10 is too old", log);
            Assert.DoesNotContain("== ", log);
        }

        [Fact]
        public void StatusDescribesTheHedgeOnThePhone()
        {
            string log;
            // Status needs no settings file; each line it writes carries the status prefix.
            Options options = Helpers.DryRun("hedge");
            options.Status = true;
            Assert.Equal(Program.ExitOk, Helpers.RunHeadless(options, out log));
            Assert.Contains("status    Registered with a manager: yes", log);
            Assert.Contains("status    Hedge app: version 13 (1.0.3), core build", log);
        }

        [Fact]
        public void UndoReleasesAnUnarmedPhoneAndRefusesAnArmedOne()
        {
            string log;
            Options options = Helpers.DryRun("hedge");
            options.Undo = true;
            // The unarmed phone is released and the run ends with result UNDONE.
            Assert.Equal(Program.ExitOk, Helpers.RunHeadless(options, out log));
            Assert.Contains("Hedge has let go of the phone", log);
            Assert.Contains("result    UNDONE", log);

            options = Helpers.DryRun("armed");
            options.Undo = true;
            // For the armed phone nothing containing SETUP_RELEASE is logged, so undo stops before
            // asking Hedge to let go.
            Assert.Equal(Program.ExitFailed, Helpers.RunHeadless(options, out log));
            Assert.Contains("Too late to undo it here", log);
            Assert.DoesNotContain("SETUP_RELEASE", log);

            // When Hedge doesn't answer, its admin is removed directly.
            options = Helpers.DryRun("no-receiver");
            options.Undo = true;
            Assert.Equal(Program.ExitOk, Helpers.RunHeadless(options, out log));
            // The fallback uses dpm remove-active-admin on Hedge's admin receiver and still exits
            // with ExitOk.
            Assert.Contains("dpm remove-active-admin com.sollatix.hedge/.AdminReceiver", log);
        }

        [Fact]
        public void AnUnknownPretendPhoneTraitFails()
        {
            string log;
            // An unknown trait fails the run with ExitFailed and a message that lists the known
            // traits.
            Assert.Equal(Program.ExitFailed, Setup("pixel", out log));
            Assert.Contains("Unknown pretend-phone trait: pixel (use: hedge, armed", log);
        }
    }
}
