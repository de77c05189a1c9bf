/*
 * Starts the built program under Mono, as a person would, and checks what reaches standard output
 * and the files it writes: usage and argument errors, the QR matrix printed for --qr against one
 * from another encoder, the PNG's size and quiet zone, mask choice, and a screenshot tour of the
 * wizard run on a virtual display. These tests need the build output and the mono and xvfb-run
 * commands to be available.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace HedgeSetup.Tests
{
    /// <summary>The modes as a user starts them: the built program under Mono.</summary>
    public class ProgramTests
    {
        [Fact]
        public void HelpPrintsUsageAndBadArgumentsExitWith2()
        {
            string output;
            Assert.Equal(0, Helpers.RunExe("--help", out output));
            Assert.Contains("Hedge Setup 1.0.0: sets up Hedge", output);
            Assert.Contains("described in README.md (example-settings.json)", output);

            // Each misuse exits with 2 and names the problem: two modes at once, a non-number for
            // --account-wait, and a pretend phone without --dry-run.
            Assert.Equal(2, Helpers.RunExe("--status --undo", out output));
            Assert.Contains("Use only one of --headless, --status and --undo.", output);
            Assert.Equal(2, Helpers.RunExe("--account-wait soon", out output));
            Assert.Contains("--account-wait needs a number.", output);
            Assert.Equal(2, Helpers.RunExe("--fake-phone hedge", out output));
            Assert.Contains("only work with --dry-run", output);
        }

        // The matrix that another encoder (the npm package qrcode, byte mode, level M, mask 5) makes for "Hedge".
        static readonly string[] Hedge = {
            "111111100010001111111", "100000101100001000001", "101110101010001011101", "101110101010001011101",
            "101110100110101011101", "100000100111001000001", "111111101010101111111", "000000001110000000000",
            "100000101001011001110", "110001011101110111100", "010001101000101101110", "100100010101111101100",
            "100110101011111111010", "000000001010100001100", "111111100101010010110", "100000100110001001111",
            "101110100011010010010", "101110100001111001100", "101110100001110110011", "100000100001111101100",
            "111111101100100000010" };

        [Fact]
        public void QrPrintsTheStandardMatrixAndWritesAPngWithAQuietZone()
        {
            string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png"), output;
            Assert.Equal(0, Helpers.RunExe("--qr Hedge --qr-mask 5 --qr-png \"" + png + "\"", out output));
            // The first line gives version, mask and size; 21 is 17 + 4 × 1 for version 1.
            // Carriage returns are dropped so the comparison holds whatever line ending the
            // program writes.
            Assert.Equal("version 1 mask 5 size 21\n" + string.Join("\n", Hedge) + "\n", output.Replace("\r", ""));
            using (var bitmap = new Bitmap(png))
            {
                // (21 + 8) × 8 = 232 pixels: 8 pixels a module and 4 quiet modules on each side.
                // The quiet zone spans pixels 0 to 31, so pixel 31 is its last light one and pixel
                // 32 the first of the top-left finder pattern, which is dark.
                Assert.Equal((21 + 8) * 8, bitmap.Width);
                Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(31, 31).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(32, 32).ToArgb());
            }
            File.Delete(png);
        }

        [Fact]
        public void QrWithoutAMaskTakesTheOneOfLowestPenalty()
        {
            // The other encoder picks mask 2 for this link too.
            string link = "https://hedge.example/claim/abcdef0123456789", chosen, given;
            Helpers.RunExe("--qr " + link, out chosen);
            Helpers.RunExe("--qr " + link + " --qr-mask 2", out given);
            // 33 is 17 + 4 × 4 for version 4. Forcing mask 2 must give identical output, so the
            // penalty choice settled on 2.
            Assert.StartsWith("version 4 mask 2 size 33\n", chosen);
            Assert.Equal(given, chosen);
        }

        [Fact]
        public void ScreenshotTourWalksTheWizardToTheFinishPage()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), log = folder + ".log", output;
            // screen is true because the tour opens the wizard's window, which needs the virtual
            // display.
            Assert.Equal(0, Helpers.RunExe("--dry-run --screenshots \"" + folder + "\" --log \"" + log + "\"", out output, true));
            // Exactly these twelve pages are captured, compared after sorting by name.
            Assert.Equal(new[] { "01-welcome", "02-connect", "03-check", "04-start-fresh", "05-choose-internet", "06-choose-apps",
                "07-monitoring", "08-manager", "09-review", "10-doit-test-call", "11-doit-done", "12-finish" },
                Directory.GetFiles(folder).Select(Path.GetFileNameWithoutExtension).OrderBy(name => name).ToArray());
            string text = File.ReadAllText(log);
            // The log file shows the tour answered the test call, reached the Finish page and
            // never logged that it had no QR code.
            Assert.Contains("Test call: yes", text);
            Assert.Contains("wizard    Page: Finish", text);
            Assert.DoesNotContain("No QR code", text);
        }
    }
}
