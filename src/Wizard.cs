/*
 * A setup wizard window that walks a person through connecting an Android phone over adb, reading
 * it, collecting choices for internet, apps, monitoring and manager, then running the setup engine
 * and showing a sign-up link, with an undo path. ShowPage is the single entry point for moving
 * between pages: it tears down the previous page's controls, resets the shared Back and Next
 * buttons, and calls one Build method that fills a fresh vertical stack and sets nextAction.
 * Choices, the phone report, the adb connection and the engine outlive page changes, so moving
 * back and forth keeps what was entered. Long work (adb polling, reading the phone, the engine,
 * undo) runs on worker threads, and results come back to the window through await or BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HedgeSetup {
    /// <summary>The setup wizard: a list of pages that are rebuilt as the person goes along.</summary>
    internal sealed class Wizard : Form {
        /// <summary>
        /// Pages in wizard order. Undone has no builder of its own in ShowPage; Undo fills that
        /// page itself after switching to it.
        /// </summary>
        private enum Page {
            Welcome,
            Connect,
            Check,
            StartFresh,
            Choose1,
            Choose2,
            Monitoring,
            Manager,
            Review,
            DoIt,
            Finish,
            Undone
        }

        /// <summary>
        /// Sidebar captions, one per step number returned by StepNumber; the two Choose pages share
        /// the single "Choose" entry, so there are 10 captions for 12 pages.
        /// </summary>
        private static readonly string[] SideSteps = {
            "Welcome", "Connect", "Check", "Start fresh (optional)", "Choose", "Monitoring",
            "Who manages it", "Review", "Set up", "Finish"
        };

        /// <summary>
        /// Parsed start-up settings: server address, dry-run flag, adb path, preferred serial, apk
        /// and screenshot folder are all read from here.
        /// </summary>
        private readonly Options options;
        private readonly Server server;
        private readonly FakePhone fakePhone;          // only in a dry run
        /// <summary>
        /// Created lazily on the Connect page, or after the platform tools download, and then
        /// reused for the rest of the session.
        /// </summary>
        private Adb adb;
        /// <summary>
        /// Set by the Check page and read by the choice, review and engine pages; cleared when a
        /// different serial connects or after a reset or undo so it is read again.
        /// </summary>
        private PhoneReport phone;                     // set once we've read the phone
        private readonly Choices choices;
        /// <summary>
        /// Compared with the phone's serial on the Check page so the app preset is applied only
        /// once per phone; returning to Check for the same phone keeps edits already made.
        /// </summary>
        private string appsReadyFor;                   // phone the "apps" page was filled in for
        /// <summary>
        /// Built on the first RunEngine call and reused by Try again, so the engine keeps what it
        /// already did; Undo sets it back to null.
        /// </summary>
        private Engine engine;
        /// <summary>
        /// True only while engine.Run is in progress; FormClosing asks before closing in that
        /// window of time.
        /// </summary>
        private bool engineRunning;
        /// <summary>
        /// The claim link and address come from the engine's enrolment or from saved setup state;
        /// brand remembers the chosen phone maker between visits to the Connect page.
        /// </summary>
        private string claimUrl, claimEmail, brand = "Pixel";

        // Chrome
        private readonly Panel header = new Panel(), sidebar = new Panel(), footer = new Panel(), content = new Panel();
        /// <summary>
        /// One label per SideSteps entry, indexed so that label i belongs to step number i + 1.
        /// </summary>
        private readonly List<Label> sideLabels = new List<Label>();
        private readonly Button back, next;

        // Current page content
        private FlowLayoutPanel stack;
        /// <summary>
        /// The page currently shown; async builders compare it after an await to tell whether the
        /// person has moved on.
        /// </summary>
        private Page page;
        /// <summary>
        /// Run by the Next button; ShowPage clears it, and each builder that wants Next to do
        /// something sets it again.
        /// </summary>
        private Action nextAction;

        // Connect page: watching for the phone.
        private readonly Timer poll = new Timer { Interval = 1500 };
        /// <summary>
        /// Guards against overlapping ticks: listing devices can take longer than the 1.5 second
        /// timer interval.
        /// </summary>
        private bool polling;
        /// <summary>
        /// Set by the page that wants device lists (Connect or Start fresh); ShowPage clears it so
        /// a late result is not applied to a page that is gone.
        /// </summary>
        private Action<List<AdbDevice>> onDevices;
        /// <summary>
        /// Last logged device list, so a log line is written only when the set of phones or their
        /// states changes, not on every tick.
        /// </summary>
        private string lastDeviceSummary;

        // Doing-it page
        private readonly TextBox logBox;
        /// <summary>
        /// Holds every log line written so far, so the details box can be filled with the full
        /// history whenever a page shows it; locked because lines arrive from worker threads.
        /// </summary>
        private readonly StringBuilder logBuffer = new StringBuilder();
        /// <summary>
        /// Maps an engine step id to its status dot and detail label on the setup page; rebuilt
        /// each time that page is built.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<StatusDot, Label>> stepRows =
            new Dictionary<string, KeyValuePair<StatusDot, Label>>();
        /// <summary>
        /// The message area on the setup page, through which the engine asks the person to act; set
        /// by BuildDoIt and checked for disposal in Say.
        /// </summary>
        private Label sayTitle, sayText;
        private FlowLayoutPanel sayButtons;
        private Panel sayBox;

        /// <summary>
        /// Builds the window chrome, the shared log box and the event handlers; the first page is
        /// shown only once the window is shown.
        /// </summary>
        public Wizard(Options options) {
            this.options = options;
            choices = new Choices();

            Theme.Init(this);
            Text = "Hedge Setup" + (options.DryRun ? " (dry run)" : "");
            Icon = Theme.LeafIcon();
            Font = Theme.Body;
            BackColor = Color.White;
            ForeColor = Theme.Text;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = Theme.S(960, 690);

            // The server gets the dry-run flag too; in a dry run a pretend phone stands in for a
            // real one, and the Connect page wires adb to it.
            server = new Server(options.Server, options.DryRun, options.Insecure);
            if (options.DryRun) fakePhone = new FakePhone(options.FakeTraits);

            back = Theme.SecondaryButton("Back");
            next = Theme.PrimaryButton("Next");
            BuildChrome();

            // Created once and moved between pages, so its text and scroll state survive page
            // changes; ShowPage detaches it before disposing a page.
            logBox = new TextBox {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Font = Theme.Mono, BackColor = Theme.Sidebar
            };
            // Log lines can arrive from any thread, so the buffer is locked and the text box is
            // updated through BeginInvoke; before the box has a window handle only the buffer
            // records the line, and AddDetails copies it in later.
            Log.Written += line => {
                lock (logBuffer) logBuffer.AppendLine(line);
                if (logBox.IsHandleCreated) logBox.BeginInvoke((Action)(() => logBox.AppendText(line + Environment.NewLine)));
            };

            // Each tick lists devices on a worker thread and hands the list to whichever page set
            // onDevices.
            poll.Tick += async (sender, e) => {
                // Skips the tick when one is already running, when there is no adb yet, or when no
                // page is watching.
                if (polling || adb == null || onDevices == null) return;
                polling = true;
                try {
                    var devices = await Task.Run(() => adb.Devices(true));
                    var summary = string.Join(", ", devices.Select(device => device.Serial + " " + device.State));
                    if (summary != lastDeviceSummary) {
                        Log.Write("adb", "Phones: " + (summary.Length == 0 ? "none" : summary));
                        lastDeviceSummary = summary;
                    }
                    // onDevices is read again after the await because ShowPage may have cleared it
                    // while the device list was being fetched.
                    if (onDevices != null) onDevices(devices);
                } catch (Exception ex) {
                    // Listing failures are only logged; the next tick tries again.
                    Log.Write("adb", "Couldn't list phones: " + ex.Message);
                } finally { polling = false; }
            };
            // Asks for confirmation only while the engine is running; at any other time the window
            // closes without a question.
            FormClosing += (sender, e) => {
                if (engineRunning && MessageBox.Show(this,
                        "Setup is still running. If you close now, the phone may be left half set up; running this tool again lets you finish or undo it.\n\nClose anyway?",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) {
                    e.Cancel = true;
                }
            };
            // The first page is built on Shown rather than in the constructor so that the content
            // panel already has its final size when labels are measured against PageWidth.
            Shown += async (sender, e) => {
                ShowPage(Page.Welcome);
                if (options.Screenshots != null) await Tour(options.Screenshots);
            };
        }

        #region Screenshot tour ---------------------------------------------

        /// <summary>Hidden option for the website: walks the wizard, saving a picture of each page.</summary>
        private async Task Tour(string folder) {
            // Drives the real pages by clicking Next and setting choices directly, saving the
            // window as numbered pictures; it depends on each page reaching the state the next
            // click expects.
            Directory.CreateDirectory(folder);
            int count = 0;
            // File names get a two-digit running number: the first picture is "01-welcome.png",
            // the third "03-check.png".
            Func<string, Task> shot = async name => {
                await Task.Delay(500);                 // give the page a moment to finish painting
                using (var picture = new Bitmap(Width, Height)) {
                    DrawToBitmap(picture, new Rectangle(0, 0, Width, Height));
                    picture.Save(Path.Combine(folder, (++count).ToString("00") + "-" + name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                }
            };
            // Polls a condition every 200 ms and gives up after 100 tries, about 20 seconds,
            // without reporting whether the condition was met.
            Func<Func<bool>, Task> wait = async condition => {
                for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(200);
            };

            await shot("welcome");

            next.PerformClick();                                                        // welcome -> connect
            // Next stays disabled on the Connect and Check pages until the phone is found and
            // read, so the tour waits for it before taking the picture.
            await wait(() => next.Enabled);
            await shot("connect");

            next.PerformClick();                                                        // connect -> check
            await wait(() => next.Enabled);
            await shot("check");

            // Opened directly because Start fresh is reached only through a link on the Check
            // page, not through Next.
            ShowPage(Page.StartFresh);
            await shot("start-fresh");

            // Choices are set before ShowPage so the internet page is built with an allowlist and
            // the first website preset already ticked.
            choices.WebsitesMode = "allowlist";
            choices.WebsitesAllow = Choices.WebsitePresets[0].Names.ToList();
            ShowPage(Page.Choose1);
            await shot("choose-internet");

            next.PerformClick();                                                        // -> apps
            await shot("choose-apps");

            choices.ScreenTime = true;
            choices.MessagesMeta = true;
            next.PerformClick();                                                        // -> monitoring
            await shot("monitoring");

            choices.ManagerEmail = "me@example.com";
            next.PerformClick();                                                        // -> manager
            await shot("manager");

            next.PerformClick();                                                        // -> review
            // The Review page keeps Next disabled until every confirmation box is ticked, so all
            // of them are ticked here.
            foreach (var box in stack.Controls.OfType<CheckBox>()) box.Checked = true;  // confirm everything
            await shot("review");

            next.PerformClick();                                                        // -> doing it
            // Waits until the engine asks for a test call, which is the point at which Say has put
            // buttons into the message area.
            await wait(() => sayButtons != null && sayButtons.Visible && sayButtons.Controls.Count > 0);
            await shot("doit-test-call");

            ((Button)sayButtons.Controls[0]).PerformClick();
            // The first button is "Yes, it worked"; after it the engine finishes and enables Next.
            await wait(() => next.Enabled);
            await shot("doit-done");

            next.PerformClick();                                                        // -> finish
            await shot("finish");

            Close();
        }

        #endregion
        #region Chrome ------------------------------------------------------

        /// <summary>
        /// Sets up the four docked panels and the fixed footer buttons. Controls are added content
        /// first and header last: WinForms docks later-added controls first, so header and footer
        /// take the full width and the sidebar sits between them, with content filling what
        /// remains.
        /// </summary>
        private void BuildChrome() {
            header.Dock = DockStyle.Top;
            header.Height = Theme.S(64);
            header.BackColor = Color.White;
            // The header is painted rather than built from controls; it reads the current page on
            // each paint, which is why ShowPage invalidates it.
            header.Paint += (sender, e) => {
                var graphics = e.Graphics;
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                Theme.DrawLeaf(graphics, new RectangleF(Theme.S(24), Theme.S(17), Theme.S(28), Theme.S(28)), Theme.Green);
                TextRenderer.DrawText(graphics, "Hedge", Theme.Brand, new Point(Theme.S(58), Theme.S(15)), Theme.Green);
                // Every page maps to a step from 1 to 10, so the "Step n of 10" text is shown on
                // all pages, including Finish and Undone.
                var stepText = StepNumber(page) > 0 ? "Step " + StepNumber(page) + " of 10" : "";
                if (options.DryRun) stepText = "DRY RUN (pretend phone)   " + stepText;
                // The step text is measured so it can be right-aligned with a fixed gap from the
                // header's right edge.
                var size = TextRenderer.MeasureText(stepText, Theme.Small);
                TextRenderer.DrawText(graphics, stepText, Theme.Small,
                    new Point(header.Width - size.Width - Theme.S(28), Theme.S(24)),
                    options.DryRun ? Theme.Warn : Theme.Muted);
                using (var pen = new Pen(Theme.Border)) graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
            };

            footer.Dock = DockStyle.Bottom;
            footer.Height = Theme.S(72);
            footer.BackColor = Color.White;
            footer.Paint += (sender, e) => {
                using (var pen = new Pen(Theme.Border)) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };
            footer.Controls.Add(back);
            footer.Controls.Add(next);
            // Buttons are repositioned whenever the footer or either button changes size, since
            // button text such as "Set up my phone" changes width.
            footer.Resize += delegate { PlaceButtons(); };
            back.SizeChanged += delegate { PlaceButtons(); };
            next.SizeChanged += delegate { PlaceButtons(); };
            back.Click += delegate { GoBack(); };
            // Next does nothing when the current page has set no nextAction.
            next.Click += delegate { if (nextAction != null) nextAction(); };

            sidebar.Dock = DockStyle.Left;
            sidebar.Width = Theme.S(210);
            sidebar.BackColor = Theme.Sidebar;
            sidebar.Padding = Theme.P(24, 24, 12, 12);
            int y = Theme.S(28);
            // Labels are stacked at a fixed 34-unit spacing starting at 28; ShowPage later
            // recolours them to mark done, current and later steps.
            for (int i = 0; i < SideSteps.Length; i++) {
                var label = new Label { Text = (i + 1) + "   " + SideSteps[i], AutoSize = true, Location = new Point(Theme.S(24), y),
                    Font = Theme.Body, ForeColor = Theme.Muted, BackColor = Color.Transparent };
                sidebar.Controls.Add(label);
                sideLabels.Add(label);
                y += Theme.S(34);
            }
            var version = new Label { Text = "Hedge Setup " + Version.Current, AutoSize = true, Font = Theme.Small,
                ForeColor = Theme.Muted, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            sidebar.Controls.Add(version);
            // The version label is pinned to the sidebar's bottom-left whenever the sidebar is
            // resized.
            sidebar.Resize += delegate { version.Location = new Point(Theme.S(24), sidebar.Height - version.Height - Theme.S(16)); };

            content.Dock = DockStyle.Fill;
            content.AutoScroll = true;
            content.BackColor = Color.White;
            content.Padding = Theme.P(36, 26, 24, 26);

            Controls.Add(content);
            Controls.Add(sidebar);
            Controls.Add(footer);
            Controls.Add(header);
        }

        private void PlaceButtons() {
            // Both buttons are centred vertically in the footer; Back lines up with the left edge
            // of the page content (sidebar width plus the content's left padding) and Next sits 28
            // units from the right.
            int y = (footer.Height - next.Height) / 2;
            back.Location = new Point(sidebar.Width + Theme.S(36), y);
            next.Location = new Point(footer.Width - next.Width - Theme.S(28), y);
        }

        /// <summary>
        /// Maps a page to its sidebar step; Finish and Undone both fall to the default and show as
        /// step 10.
        /// </summary>
        private static int StepNumber(Page page) {
            switch (page) {
            case Page.Welcome: return 1;
            case Page.Connect: return 2;
            case Page.Check: return 3;
            case Page.StartFresh: return 4;
            case Page.Choose1: case Page.Choose2: return 5;
            case Page.Monitoring: return 6;
            case Page.Manager: return 7;
            case Page.Review: return 8;
            case Page.DoIt: return 9;
            default: return 10;
            }
        }

        /// <summary>
        /// Gives the page Back returns to, or null where Back is hidden: Welcome, DoIt, Finish and
        /// Undone, so setup and its results cannot be backed out of.
        /// </summary>
        private static Page? BackOf(Page page) {
            switch (page) {
            case Page.Connect: return Page.Welcome;
            case Page.Check: return Page.Connect;
            case Page.StartFresh: return Page.Check;
            case Page.Choose1: return Page.Check;       // skips the optional start-fresh page
            case Page.Choose2: return Page.Choose1;
            case Page.Monitoring: return Page.Choose2;
            case Page.Manager: return Page.Monitoring;
            case Page.Review: return Page.Manager;
            default: return null;
        }
        }

        private void GoBack() {
            var back = BackOf(page);
            if (back != null) ShowPage(back.Value);
        }

        #endregion
        #region Building a page ---------------------------------------------

        /// <summary>The width a label on the current page can use.</summary>
        private int PageWidth {
            // Subtracts padding, a vertical scroll bar width and a small margin so wrapped labels
            // never force a horizontal scroll bar, even when the page grows long enough to scroll
            // vertically.
            get { return content.Width - content.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - Theme.S(8); }
        }

        /// <summary>
        /// Switches to a page: stops device polling, replaces the page stack, resets Back and Next
        /// to defaults, runs the page's builder and updates the sidebar and header. Builders rely
        /// on this reset, since each one only changes what differs from it.
        /// </summary>
        private void ShowPage(Page target) {
            // Polling stops and the device callback is cleared before the old controls go, so a
            // tick that is in flight cannot write into disposed labels.
            poll.Stop();
            onDevices = null;
            // The page is set before building so that async builders comparing it after an await
            // see the page they belong to.
            page = target;
            content.SuspendLayout();
            var pageBox = stack;
            // Clearing the panel does not dispose the removed controls, so the old stack is
            // disposed explicitly below.
            content.Controls.Clear();
            if (pageBox != null) {
                // Take the log box out before the old page is disposed, so it can be shown again later.
                if (logBox.Parent == pageBox || (logBox.Parent != null && IsInside(logBox, pageBox))) {
                    logBox.Parent.Controls.Remove(logBox);
                }
                // Disposing the stack disposes all its child controls, which is why the log box
                // has to be removed first.
                pageBox.Dispose();
            }
            stack = Flow();
            content.AutoScrollPosition = new Point(0, 0);
            // The scroll range always covers the page's bottom padding.
            stack.Location = new Point(content.Padding.Left, content.Padding.Top);
            content.AutoScrollMargin = new Size(0, content.Padding.Bottom);
            content.Controls.Add(stack);

            // Back is shown only where BackOf has a target; Enabled and the Next settings are
            // reset because earlier pages may have changed them.
            back.Visible = BackOf(target) != null;
            back.Enabled = true;
            next.Visible = true;
            next.Enabled = true;
            next.Text = "Next";
            nextAction = null;

            switch (target) {
            case Page.Welcome: BuildWelcome(); break;
            case Page.Connect: BuildConnect(); break;
            case Page.Check: BuildCheck(); break;
            case Page.StartFresh: BuildStartFresh(); break;
            case Page.Choose1: BuildChooseInternet(); break;
            case Page.Choose2: BuildChooseApps(); break;
            case Page.Monitoring: BuildMonitoring(); break;
            case Page.Manager: BuildManager(); break;
            case Page.Review: BuildReview(); break;
            case Page.DoIt: BuildDoIt(); break;
            case Page.Finish: BuildFinish(); break;
            }
            content.ResumeLayout(true);
            // Sidebar colouring: with step number 5, captions 1 to 4 use the normal text colour,
            // caption 5 is bold and green, and 6 to 10 stay muted.
            int number = StepNumber(target);
            for (int i = 0; i < sideLabels.Count; i++) {
                sideLabels[i].Font = (i + 1 == number) ? Theme.BodyBold : Theme.Body;
                sideLabels[i].ForeColor = (i + 1 == number) ? Theme.Green
                    : (i + 1 < number) ? Theme.Text : Theme.Muted;
            }
            header.Invalidate();
            PlaceButtons();
            Log.Write("wizard", "Page: " + target);
        }

        /// <summary>
        /// Walks up the parent chain so the log box is found even when nested below the page stack
        /// rather than directly in it.
        /// </summary>
        private static bool IsInside(Control control, Control container) {
            for (var parent = control.Parent; parent != null; parent = parent.Parent) {
                if (parent == container) return true;
            }
            return false;
        }

        /// <summary>
        /// A vertical, non-wrapping stack that sizes itself to its content; used for pages, groups
        /// of radio buttons and box interiors.
        /// </summary>
        private static FlowLayoutPanel Flow() {
            return new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0), Padding = new Padding(0), BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// A horizontal row that wraps once it reaches the page width, used for button rows and
        /// brand choices.
        /// </summary>
        private FlowLayoutPanel Row() {
            return new FlowLayoutPanel {
                MaximumSize = new Size(PageWidth, 0), FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = Theme.P(0, 4, 0, 4), Padding = new Padding(0), BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// A zero maximum height with a set maximum width makes an auto-sized label wrap at that
        /// width; indent narrows it for labels nested inside indented containers.
        /// </summary>
        private Label AddLabel(Control parent, string text, Font font, Color color, Padding margin, int indent) {
            var label = new Label {
                Text = text, AutoSize = true, Font = font, ForeColor = color,
                Margin = margin,
                MaximumSize = new Size(PageWidth - indent, 0), BackColor = Color.Transparent,
                UseMnemonic = false   // so an "&" in the text shows as one, not an invisible mnemonic
            };
            parent.Controls.Add(label);
            return label;
        }

        private Label Title(string text) { return AddLabel(stack, text, Theme.Title, Theme.Text, Theme.P(0, 0, 0, 12), 0); }
        /// <summary>
        /// Paragraphs and headings inside a nested container are narrowed by 28 units so they wrap
        /// within it.
        /// </summary>
        private Label Para(Control parent, string text) { return AddLabel(parent, text, Theme.Body, Theme.Text, Theme.P(0, 0, 0, 10), parent == stack ? 0 : Theme.S(28)); }
        private Label Para(string text) { return Para(stack, text); }
        private Label Note(Control parent, string text, int indent) {
            // The note is shifted right by indent through its left margin and narrowed by indent
            // plus 28, so it lines up under the text of a radio button or check box.
            return AddLabel(parent, text, Theme.Small, Theme.Muted, new Padding(indent, 0, 0, Theme.S(8)), indent + Theme.S(28));
        }
        private Label Heading(Control parent, string text) { return AddLabel(parent, text, Theme.Heading, Theme.Text, Theme.P(0, 14, 0, 6), parent == stack ? 0 : Theme.S(28)); }
        private Label Heading(string text) { return Heading(stack, text); }

        /// <summary>Each item on its own line, with a bullet down the left-hand side.</summary>
        private void Bullets(Control parent, params string[] items) {
            // Each item is a two-column table: a fixed 20-unit column for the bullet and a text
            // column whose label wraps at the page width minus 30, minus a further 28 when nested.
            foreach (var text in items) {
                var row = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = Theme.P(0, 0, 0, 6), Padding = new Padding(0) };
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.S(20)));
                row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                row.Controls.Add(new Label { Text = "•", AutoSize = true, ForeColor = Theme.Green, Font = Theme.BodyBold, Margin = new Padding(0) }, 0, 0);
                row.Controls.Add(new Label {
                    Text = text, AutoSize = true, MaximumSize = new Size(PageWidth - Theme.S(30) - (parent == stack ? 0 : Theme.S(28)), 0),
                    Margin = new Padding(0), UseMnemonic = false
                }, 1, 0);
                parent.Controls.Add(row);
            }
        }

        /// <summary>
        /// WinForms treats radio buttons in the same container as one exclusive group, so each set
        /// of options is placed in its own Flow panel. onChecked runs only when this button becomes
        /// checked, not when it is cleared.
        /// </summary>
        private RadioButton Radio(Control group, string text, string note, bool isChecked, Action onChecked) {
            var radio = new RadioButton { Text = text, AutoSize = true, Checked = isChecked,
                Margin = Theme.P(0, 4, 0, 2), Font = Theme.Body, UseMnemonic = false };
            radio.CheckedChanged += delegate { if (radio.Checked && onChecked != null) onChecked(); };
            group.Controls.Add(radio);
            if (note != null) Note(group, note, Theme.S(20));
            return radio;
        }

        /// <summary>
        /// onChange fires on every change of the box, including changes made in code, such as
        /// unticking a dependent box.
        /// </summary>
        private CheckBox Tick(Control parent, string text, string note, bool isChecked, Action<bool> onChange) {
            var box = new CheckBox { Text = text, AutoSize = true, Checked = isChecked,
                Margin = Theme.P(0, 6, 0, 2), Font = Theme.BodyBold, UseMnemonic = false };
            box.CheckedChanged += delegate { if (onChange != null) onChange(box.Checked); };
            parent.Controls.Add(box);
            if (note != null) Note(parent, note, Theme.S(20));
            return box;
        }

        private LinkLabel Link(Control parent, string text, string url) {
            var link = new LinkLabel {
                Text = text, AutoSize = true, Margin = Theme.P(0, 0, 0, 8),
                LinkColor = Theme.Green, ActiveLinkColor = Theme.GreenDark,
                MaximumSize = new Size(PageWidth, 0)
            };
            link.LinkClicked += delegate { OpenUrl(url); };
            parent.Controls.Add(link);
            return link;
        }

        /// <summary>
        /// Failure to open a link is only logged, so the person sees nothing happen.
        /// </summary>
        private static void OpenUrl(string url) {
            try { Process.Start(url); }
            catch (Exception e) { Log.Write("wizard", "Couldn't open " + url + ": " + e.Message); }
        }

        /// <summary>A bordered area to put text and buttons in under a heading.</summary>
        private FlowLayoutPanel Box(Control parent, Color background, Color border) {
            // The panel is at least the page width wide so boxes line up, and draws its own
            // one-pixel border; callers add content to the returned inner stack, not to the panel.
            var panel = new Panel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = background, Padding = Theme.P(14, 12, 14, 6), Margin = Theme.P(0, 6, 0, 12), MinimumSize = new Size(PageWidth, 0) };
            panel.Paint += (sender, e) => {
                using (var pen = new Pen(border)) e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
            };
            var inner = Flow();
            panel.Controls.Add(inner);
            parent.Controls.Add(panel);
            return inner;
        }

        private Label BoxText(FlowLayoutPanel box, string text, Font font, Color color) {
            // The 30-unit indent allows for the box's own left and right padding so the text wraps
            // inside the border.
            return AddLabel(box, text, font, color, Theme.P(0, 0, 0, 6), Theme.S(30));
        }

        /// <summary>
        /// A wrapping button row with extra space above and below.
        /// </summary>
        private FlowLayoutPanel Buttons(Control parent) {
            var row = Row();
            row.Margin = Theme.P(0, 6, 0, 10);
            parent.Controls.Add(row);
            return row;
        }

        private Button AddButton(FlowLayoutPanel row, string text, bool primary, Action click) {
            // Click handlers here take a plain Action, so async delegates passed in run as
            // fire-and-forget.
            var button = primary ? Theme.PrimaryButton(text) : Theme.SecondaryButton(text);
            button.Margin = Theme.P(0, 0, 10, 0);
            button.Click += delegate { click(); };
            row.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Adds a warning-coloured box with a red title; callers place it below whatever the page
        /// already shows.
        /// </summary>
        private void ShowError(Control parent, string title, string text) {
            var box = Box(parent, Theme.WarnLight, Theme.Warn);
            BoxText(box, title, Theme.BodyBold, Theme.Bad);
            BoxText(box, text, Theme.Body, Theme.Text);
        }

        #endregion
        #region Pages -------------------------------------------------------

        /// <summary>
        /// The welcome page only explains and moves on; Next is relabelled Start.
        /// </summary>
        private void BuildWelcome() {
            Title("Lock down your own phone");
            Para("Hedge helps you take back control of your Android phone. Switch the internet off, or allow only "
               + "the websites you choose. Hide the apps that pull you in. And make it hard to undo in a weak moment.");

            Heading("Before you start");
            Bullets(stack,
                "This is for your own phone, or a friend's phone with them sitting next to you. "
                    + "Never set it up on someone else's phone without them knowing.",
                "Calls, texts and emergency calls always keep working.",
                "You choose who holds the key: yourself, with a waiting time before anything gets looser, "
                    + "or someone you trust.",
                "You need the phone, its USB cable, about 15 minutes, and an email address.");

            Heading("How it can be undone");
            Bullets(stack,
                "Until the person managing the phone signs up with the link you get at the end, this tool can undo "
                    + "everything. Plug the phone back in and choose Undo setup.",
                "After that, changes and removing Hedge go through the Hedge control panel, with your waiting "
                    + "time or your partner's approval.",
                "As a last resort, a factory reset from the phone's recovery screen always removes Hedge. It also erases the phone.");

            Note(stack, "Works on Android 11 or newer. Made for Pixel, Samsung and Motorola phones. Server: " + server.BaseUrl, 0);

            next.Text = "Start";
            nextAction = delegate { ShowPage(Page.Connect); };
        }

        /// <summary>
        /// Finds or downloads adb, shows the brand-specific steps for USB debugging and watches for
        /// the phone; Next stays disabled until exactly one authorised phone is present.
        /// </summary>
        private void BuildConnect() {
            Title("Connect your phone");
            next.Enabled = false;
            nextAction = delegate { ShowPage(Page.Check); };

            // adb is created once: in a dry run from the pretend phone, otherwise from a found
            // platform tools folder.
            if (adb == null) {
                if (fakePhone != null) adb = new Adb(fakePhone);
                else {
                    string found = PlatformTools.Find(options.AdbPath);
                    if (found != null) adb = new Adb(found);
                }
            }
            // Without adb the page becomes the download offer instead, and no polling starts.
            if (adb == null) {
                BuildDownloadTools();
                return;
            }

            Para("Hedge Setup talks to your phone through its USB cable. For that, the phone needs USB "
               + "debugging switched on. You only do this once.");

            var brands = Row();
            stack.Controls.Add(brands);
            brands.Controls.Add(new Label { Text = "My phone is a", AutoSize = true, Margin = Theme.P(0, 6, 10, 0) });
            var instructions = Box(stack, Theme.Sidebar, Theme.Border);
            var stepsText = BoxText(instructions, "", Theme.Body, Theme.Text);
            var driver = new LinkLabel { AutoSize = true, LinkColor = Theme.Green, Margin = Theme.P(0, 2, 0, 8), MaximumSize = new Size(PageWidth - Theme.S(30), 0) };
            instructions.Controls.Add(driver);
            driver.LinkClicked += delegate { OpenUrl((string)driver.Tag); };
            // Refreshes the step text and the driver help link for the current brand; the link's
            // address is kept in its Tag so the click handler reads the latest one.
            Action showBrand = delegate {
                stepsText.Text = UsbSteps(brand);
                var help = DriverLink(brand);
                driver.Text = help.Key;
                driver.Tag = help.Value;
            };
            // Each loop iteration has its own name variable, so each radio button's handler sets
            // the brand it was created for.
            foreach (var name in new[] { "Pixel", "Samsung", "Motorola", "Other" }) {
                var radio = new RadioButton {
                    Text = name == "Other" ? "Other brand" : name, AutoSize = true,
                    Checked = brand == name, Margin = Theme.P(0, 4, 14, 0)
                };
                radio.CheckedChanged += delegate { if (radio.Checked) { brand = name; showBrand(); } };
                brands.Controls.Add(radio);
            }
            // Called once directly because the initially checked radio does not raise
            // CheckedChanged while being set up.
            showBrand();

            var status = Box(stack, Theme.GreenLight, Theme.Border);
            var statusTitle = BoxText(status, "Looking for your phone...", Theme.Heading, Theme.Text);
            var statusText = BoxText(status, "This can take a few seconds the first time.", Theme.Body, Theme.Text);

            Note(stack, "Plugged in but not found? Pull down from the top of the phone's screen, "
                      + "tap the USB notification and choose File transfer. Try another cable (some only charge) or another USB port.", 0);

            // Runs on the UI thread after each poll. Cases in order: none, several, waiting for
            // the person to allow debugging, another state (shown as is), or ready.
            onDevices = devices => {
                // With a serial given at start-up, only that phone counts; any others are ignored
                // rather than reported as extra phones.
                if (options.Serial != null) devices = devices.Where(device => device.Serial == options.Serial).ToList();
                next.Enabled = false;
                if (devices.Count == 0) {
                    statusTitle.Text = "No phone found yet";
                    statusText.Text = "Follow the steps above, then plug the phone in. This updates by itself.";
                } else if (devices.Count > 1) {
                    statusTitle.Text = "More than one phone is plugged in";
                    statusText.Text = "Unplug all but the one you want to set up.";
                } else if (devices[0].State == "unauthorized") {
                    statusTitle.Text = "Look at the phone";
                    statusText.Text = "Tap Allow on \"Allow USB debugging?\". Tick \"Always allow from this computer\" first. "
                                    + "If you don't see the message, unplug the phone and plug it back in.";
                } else if (devices[0].State != "device") {
                    statusTitle.Text = "The phone is connecting";
                    statusText.Text = "Waiting for it (" + devices[0].State + ").";
                } else {
                    // A different serial drops the old phone report so nothing from the previous
                    // phone is reused.
                    if (adb.Serial != devices[0].Serial) phone = null;
                    adb.Serial = devices[0].Serial;
                    statusTitle.Text = "Phone connected";
                    statusText.Text = "Press Next to check it.";
                    next.Enabled = true;
                }
            };
            poll.Start();
        }

        /// <summary>
        /// Offers the platform tools download; on success it builds the Connect page again, which
        /// now finds adb.
        /// </summary>
        private void BuildDownloadTools() {
            Para("This computer needs Google's Android Platform Tools to talk to phones over USB. "
               + "It's about 8 MB and only downloads once. Downloading it means you accept Google's terms.");
            Link(stack, "Google's Platform Tools page and terms", PlatformTools.TermsUrl);
            var row = Buttons(stack);
            // Declared first so the click handler can refer to the button it belongs to.
            Button download = null;
            download = AddButton(row, "Download and continue", true, async delegate {
                download.Enabled = false;
                download.Text = "Downloading...";
                try {
                    // The download runs on a worker thread; only SetupException is caught and
                    // turned into a message with a retry button.
                    string path = await Task.Run(() => PlatformTools.Download());
                    adb = new Adb(path);
                    ShowPage(Page.Connect);
                } catch (SetupException e) {
                    download.Enabled = true;
                    download.Text = "Try again";
                    ShowError(stack, e.Title, e.Message);
                }
            });
        }

        /// <summary>
        /// Builds the four numbered steps for turning on USB debugging, filling in the menu paths
        /// for the chosen brand; unknown brands get the default paths.
        /// </summary>
        private static string UsbSteps(string brand) {
            string about, developer;
            switch (brand) {
            case "Samsung":
                about = "Settings > About phone > Software information";
                developer = "Settings > Developer options (at the very bottom of Settings)";
                break;
            case "Motorola":
                about = "Settings > About phone";
                developer = "Settings > System > Developer options";
                break;
            case "Other":
                about = "Settings > About phone (sometimes under Software information)";
                developer = "Developer options (usually in Settings > System, or at the bottom of Settings)";
                break;
            default:                                    // Pixel, and a sensible guess for the rest
                about = "Settings > About phone";
                developer = "Settings > System > Developer options";
                break;
            }
            return "1.  On the phone, open " + about + " and tap Build number seven times. "
                 + "Enter your PIN if asked. You'll see \"You are now a developer\".\n"
                 + "2.  Open " + developer + " and turn on USB debugging.\n"
                 + "3.  Plug the phone into this computer with a USB cable.\n"
                 + "4.  On the phone, tap Allow on \"Allow USB debugging?\". Tick \"Always allow from this computer\" first.";
        }

        /// <summary>
        /// Gives the caption and address of the USB driver help for a brand, as a pair read by the
        /// Connect page.
        /// </summary>
        private static KeyValuePair<string, string> DriverLink(string brand) {
            switch (brand) {
            case "Samsung": return new KeyValuePair<string, string>("Not found? Install Samsung's USB driver for Windows", "https://developer.samsung.com/android-usb-driver");
            case "Motorola": return new KeyValuePair<string, string>("Not found? Install Motorola's USB driver for Windows", "https://en-us.support.motorola.com/app/usb-drivers");
            case "Other": return new KeyValuePair<string, string>("Not found? Find your phone maker's USB driver", "https://developer.android.com/studio/run/oem-usb");
            default: return new KeyValuePair<string, string>("Not found? Install Google's USB driver for Windows", "https://developer.android.com/studio/run/win-usb");
            }
        }

        /// <summary>
        /// Reads the phone on a worker thread and shows each check. The method is async void and is
        /// started by ShowPage, so it returns to ShowPage at the first await and builds the rest of
        /// the page later.
        /// </summary>
        private async void BuildCheck() {
            Title("Check your phone");
            next.Enabled = false;
            var reading = Para("Reading your phone...");
            PhoneReport report;
            try {
                report = await Task.Run(() => PhoneReader.Read(adb));
            } catch (Exception e) {
                // If the person left the page while the read was running, the error is dropped,
                // since stack now belongs to another page.
                if (page != Page.Check) return;
                reading.Text = "Couldn't read the phone.";
                ShowError(stack, "Something went wrong", e.Message + "\nCheck the phone is still plugged in and unlocked.");
                AddButton(Buttons(stack), "Check again", false, delegate { ShowPage(Page.Check); });
                return;
            }
            if (page != Page.Check) return;          // the person went back before it finished
            phone = report;
            // The "Reading" paragraph is removed so the results take its place at the top.
            stack.Controls.Remove(reading);
            Para("Your phone: " + phone.Name + ", Android " + phone.Android + ".");
            foreach (CheckItem check in phone.Checks) AddCheckRow(stack, check);
            var pageButtons = Buttons(stack);
            AddButton(pageButtons, "Check again", false, delegate { ShowPage(Page.Check); });
            // For a phone that is already owned and enrolled, the page shows status and actions
            // instead of the setup path, and Next is hidden.
            if (phone.HedgeIsOwner && phone.HedgeEnrolled) {
                // A phone Hedge already manages: show its status instead.
                BuildStatus();
                return;
            }
            var freshLink = new LinkLabel {
                Text = "Start fresh with a factory reset instead (optional)",
                AutoSize = true, LinkColor = Theme.Green, Margin = Theme.P(0, 8, 0, 8)
            };
            freshLink.LinkClicked += delegate { ShowPage(Page.StartFresh); };
            stack.Controls.Add(freshLink);
            // A blocking check leaves Next disabled; the person fixes it and uses Check again,
            // which rebuilds this page.
            if (phone.Blocked) {
                Para("Fix the items marked with a cross, then press Check again.");
                return;
            }
            // A first visit for this serial resets app choices to the keep-everything preset and
            // clears the apps allowed internet; for example, checking the same phone again keeps
            // the apps chosen earlier.
            if (appsReadyFor != phone.Serial) {
                choices.ApplyPreset("keep_everything", phone);
                choices.DataAllowedApps.Clear();
                appsReadyFor = phone.Serial;
            }
            next.Enabled = true;
            nextAction = delegate { ShowPage(Page.Choose1); };
        }

        /// <summary>
        /// A status dot beside a bold title and an optional muted detail; blocking checks get a red
        /// title.
        /// </summary>
        private void AddCheckRow(Control parent, CheckItem check) {
            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = Theme.P(0, 2, 0, 8) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var dot = new StatusDot();
            dot.Set(check.Level);
            table.Controls.Add(dot, 0, 0);
            var text = Flow();
            AddLabel(text, check.Title, Theme.BodyBold, check.Level == CheckLevel.Block ? Theme.Bad : Theme.Text,
                     new Padding(0, 0, 0, Theme.S(2)), Theme.S(40));
            if (!string.IsNullOrEmpty(check.Detail)) {
                AddLabel(text, check.Detail, Theme.Small, Theme.Muted, new Padding(0), Theme.S(40));
            }
            table.Controls.Add(text, 1, 0);
            parent.Controls.Add(table);
        }

        /// <summary>
        /// Status view for a phone already set up: lists its state and offers update, and, while
        /// the manager has not signed up, undo and the saved sign-up link.
        /// </summary>
        private void BuildStatus() {
            Heading("Hedge on this phone");
            var box = Box(stack, Theme.Sidebar, Theme.Border);
            foreach (string line in Engine.DescribeStatus(phone)) BoxText(box, line, Theme.Body, Theme.Text);
            // Saved setup state is looked up by serial for real phones only; in a dry run there is
            // none, so the sign-up link button is not offered.
            var state = adb.IsDryRun ? null : SetupState.Load(adb.Serial);
            var result = Para("");
            var row = Buttons(stack);
            Button update = null;
            // Fetches the current Hedge and installs it.
            update = AddButton(row, "Update Hedge", false, async delegate {
                // The button is disabled while the update runs so it cannot be started twice; only
                // SetupException is turned into a message.
                update.Enabled = false;
                result.Text = "Checking for a newer Hedge...";
                try {
                    string answer = await Task.Run(() => Engine.Update(adb, server, phone, options.Apk));
                    result.Text = answer;
                } catch (SetupException e) {
                    result.Text = e.Title + ": " + e.Message;
                }
                update.Enabled = true;
            });
            // Undo is offered only while the phone is not armed.
            if (!phone.HedgeArmed) AddButton(row, "Undo setup", false, delegate { Undo(); });
            if (state != null && !string.IsNullOrEmpty(state.ClaimUrl) && !phone.HedgeArmed) {
                AddButton(row, "Show the sign-up link", false, delegate {
                    // The link and address come from saved state because no engine has run in this
                    // session; the Finish page reads these fields.
                    claimUrl = state.ClaimUrl;
                    claimEmail = state.ManagerEmail;
                    ShowPage(Page.Finish);
                });
            }
            Para(phone.HedgeArmed
                ? "The manager has signed up, so this phone is armed. Changes, pauses and removing Hedge go through the Hedge control panel."
                : "The manager hasn't signed up yet, so you can still undo this setup here.");
            next.Visible = false;
        }

        /// <summary>
        /// Reset instructions plus a device watcher that tracks the phone going away and coming
        /// back while it erases itself.
        /// </summary>
        private void BuildStartFresh() {
            Title("Start fresh (optional)");
            Para("A factory reset erases everything on the phone and gives Hedge the cleanest start. "
               + "You don't need one if the checks passed. It helps when the phone has a work profile or another managing app you can't remove.");
            Heading("Before you reset");
            Bullets(stack,
                "Back up your photos (Google Photos, or copy them to this computer).",
                "Back up your chats. In WhatsApp: Settings > Chats > Chat backup.",
                "Make sure you know your Google account password.");
            Heading("Reset the phone");
            Bullets(stack,
                "Pixel and Motorola: Settings > System > Reset options > Erase all data (factory reset).",
                "Samsung: Settings > General management > Reset > Factory data reset.");
            Heading("After the reset");
            Bullets(stack,
                "Go through the phone's welcome screens and connect to Wi-Fi.",
                "When it asks you to sign in to Google, choose Skip. You can sign in once Hedge is set up, "
                    + "and it saves removing the account again.",
                "Turn on USB debugging again and plug the phone back in. The next page shows how.");
            var box = Box(stack, Theme.GreenLight, Theme.Border);
            var statusText = BoxText(box, "Watching for the phone...", Theme.Body, Theme.Text);
            // sawPhone records that a phone was seen, sawGone that it later disappeared; together
            // they tell the reset apart from a phone that was never plugged in.
            bool sawPhone = false, sawGone = false;
            onDevices = devices => {
                // Trace: phone seen (sawPhone), then no phones (sawGone), then a phone again,
                // shows the "connected again" text; if no phone is seen at first, the "No phone
                // connected" text stays.
                if (devices.Count > 0 && !sawGone) {
                    sawPhone = true;
                    statusText.Text = "The phone is still connected. When it restarts to erase itself, this tool notices.";
                } else if (devices.Count == 0 && sawPhone) {
                    sawGone = true;
                    statusText.Text = "The phone has disconnected. When it has finished resetting and you've done the steps above, press Connect again.";
                } else if (devices.Count > 0 && sawGone) {
                    statusText.Text = "A phone is connected again. Press Connect again.";
                } else {
                    statusText.Text = "No phone connected. When it has finished resetting, press Connect again.";
                }
            };
            poll.Start();
            next.Text = "Connect again";
            // A reset phone may keep its serial, so both the report and appsReadyFor are cleared
            // to make the Check page read it and apply the preset again.
            nextAction = delegate {
                phone = null;
                appsReadyFor = null;
                ShowPage(Page.Connect);
            };
        }

        /// <summary>
        /// Wi-Fi, internet for apps and website list choices; the radios write to choices at once,
        /// and the website text is only parsed and checked when Next is pressed.
        /// </summary>
        private void BuildChooseInternet() {
            Title("Choose: internet and websites");

            Heading("Wi-Fi");
            var wifi = Flow();
            stack.Controls.Add(wifi);
            Radio(wifi, "On (recommended)", "The phone can join Wi-Fi, but it follows the internet rule below, "
                + "so with internet limited only Hedge and the apps you allow get through. Saved networks are "
                + "kept; new ones are added in the Hedge app.", choices.Wifi == "on", delegate { choices.Wifi = "on"; });
            Radio(wifi, "Off", "Wi-Fi stays off and can't be switched on. Hedge then needs mobile data to reach its server.",
                  choices.Wifi == "off", delegate { choices.Wifi = "off"; });

            Heading("Internet for apps");
            var data = Flow();
            stack.Controls.Add(data);
            Radio(data, "Only Hedge and chosen apps (recommended)", "On Wi-Fi and mobile data alike, apps can't go "
                + "online. Calls and texts still work, and Hedge itself reaches its server. On the next page you can let "
                + "chosen apps keep the internet.", choices.MobileData == "blocked", delegate { choices.MobileData = "blocked"; });
            Radio(data, "All apps", "Apps use the internet as normal.", choices.MobileData == "on", delegate { choices.MobileData = "on"; });

            Heading("Websites");
            var sites = Flow();
            stack.Controls.Add(sites);
            // Created before the website radios so their handlers can enable or disable it, and
            // added to the page after them.
            var listPanel = Flow();
            Radio(sites, "Any website", "No list: every website works whenever the phone has internet.",
                  choices.WebsitesMode == "any", delegate { choices.WebsitesMode = "any"; listPanel.Enabled = false; });
            Radio(sites, "Only websites on my list", "Everything else fails to open, in every app, on Wi-Fi and mobile data.",
                  choices.WebsitesMode == "allowlist", delegate { choices.WebsitesMode = "allowlist"; listPanel.Enabled = true; });
            stack.Controls.Add(listPanel);
            listPanel.Margin = Theme.P(20, 0, 0, 0);
            listPanel.Enabled = choices.WebsitesMode == "allowlist";

            var list = new TextBox {
                Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true,
                Width = PageWidth - Theme.S(24), Height = Theme.S(130),
                Font = Theme.Body, Text = string.Join(Environment.NewLine, choices.WebsitesAllow)
            };
            list.Margin = Theme.P(0, 4, 0, 4);
            Note(listPanel, "Add common needs:", 0);
            var presets = Row();
            presets.MaximumSize = new Size(PageWidth - Theme.S(24), 0);
            listPanel.Controls.Add(presets);
            // A preset box starts ticked only when every one of its names is already in the list.
            foreach (var preset in Choices.WebsitePresets) {
                var names = preset.Names;
                var box = new CheckBox {
                    Text = preset.Name, AutoSize = true, Margin = Theme.P(0, 0, 14, 4),
                    Checked = names.All(name => choices.WebsitesAllow.Contains(name))
                };
                // Works a preset into or out of the plain list, so it can also be typed or extended by hand.
                box.CheckedChanged += delegate {
                    // The current text is parsed first so names typed by hand are kept alongside
                    // the preset's names.
                    var lines = ParseLines(list.Text);
                    if (box.Checked) lines.AddRange(names.Where(name => !lines.Contains(name)));
                    else lines.RemoveAll(name => names.Contains(name));
                    list.Text = string.Join(Environment.NewLine, lines);
                };
                presets.Controls.Add(box);
            }
            listPanel.Controls.Add(list);
            Note(listPanel, "One website per line, like example.com. A name includes its subdomains "
                          + "(example.com covers www.example.com); *.example.com means only the subdomains. "
                          + "For your bank or a shop, type its website, such as mybank.co.uk. "
                          + "Apps often need several names: if something doesn't load, the control panel shows "
                          + "what was blocked so you can add it.", 0);
            Note(listPanel, "The list works by website name, for every app. Hide other browsers (Firefox, "
                          + "Samsung Internet and the like) on the next page, because some can get around it. Chrome is handled.", 0);
            var error = AddLabel(listPanel, "", Theme.Body, Theme.Bad, Theme.P(0, 0, 0, 8), Theme.S(20));

            nextAction = delegate {
                var lines = ParseLines(list.Text);
                // Lines that NormalizeHost rejects are collected so they can be listed back to the
                // person.
                var typed = lines.Where(line => Texts.NormalizeHost(line) == null).ToList();
                // Bad names block Next only in allowlist mode; with any website allowed they are
                // dropped without a message.
                if (choices.WebsitesMode == "allowlist" && typed.Count > 0) {
                    error.Text = "These aren't website names: " + string.Join(", ", typed) + ". Use names like example.com.";
                    return;
                }
                // Stores the normalised names once each; two spellings that normalise to the same
                // host collapse into one entry.
                choices.WebsitesAllow = lines.Select(line => Texts.NormalizeHost(line)).Where(line => line != null).Distinct().ToList();
                // An empty allowlist is allowed only after the person confirms it.
                if (choices.WebsitesMode == "allowlist" && choices.WebsitesAllow.Count == 0
                    && MessageBox.Show(this, "The website list is empty, so no website will open at all. Continue?",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                    return;
                }
                ShowPage(Page.Choose2);
            };
        }

        /// <summary>
        /// Splits on line breaks, commas and spaces and drops empty and repeated entries: "a.com,
        /// b.com\r\na.com" gives "a.com" and "b.com". Repeats are compared exactly, so differently
        /// cased names both stay.
        /// </summary>
        private static List<string> ParseLines(string text) {
            return (text ?? "").Split(new[] { '\r', '\n', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim()).Where(line => line.Length > 0).Distinct().ToList();
        }

        /// <summary>
        /// The app grid edits choices.Apps and choices.DataAllowedApps directly as cells change,
        /// plus two tick boxes for installs and factory reset.
        /// </summary>
        private void BuildChooseApps() {
            Title("Choose: apps");
            Para("Every app with an icon on your phone is listed. Keep it, Hide it "
               + "(it stays on the phone, out of sight, and can be brought back later from the control panel), "
               + "or Uninstall it (removed from the phone; it would need installing again).");
            var presets = Buttons(stack);
            // Declared before the preset buttons so their handlers can refill the grid, which is
            // only created further down.
            DataGridView grid = null;
            AddButton(presets, "Keep everything", false, delegate {
                choices.ApplyPreset("keep_everything", phone);
                FillAppGrid(grid);
            });
            AddButton(presets, "Essentials only", false, delegate {
                choices.ApplyPreset("essentials", phone);
                FillAppGrid(grid);
            });
            Note(stack, "Essentials only keeps the phone, messages, contacts, camera, clock, calculator, calendar and photos, and hides the rest.", 0);

            grid = new DataGridView {
                Width = PageWidth, Height = Theme.S(300),
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                AllowUserToResizeColumns = false, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EditMode = DataGridViewEditMode.EditOnEnter, Font = Theme.Body, GridColor = Theme.Border,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                EnableHeadersVisualStyles = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                Margin = Theme.P(0, 4, 0, 8)
            };
            grid.ColumnHeadersDefaultCellStyle.Font = Theme.BodyBold;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Sidebar;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Theme.Sidebar;
            grid.DefaultCellStyle.SelectionBackColor = Theme.GreenLight;
            grid.DefaultCellStyle.SelectionForeColor = Theme.Text;
            grid.RowTemplate.Height = Theme.S(32);
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "App", ReadOnly = true, FillWeight = 34 });
            var action = new DataGridViewComboBoxColumn {
                HeaderText = "Choice", FillWeight = 20,
                FlatStyle = FlatStyle.Flat, DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox
            };
            // These item strings must match action.ToString() in FillAppGrid and the strings read
            // back in CellValueChanged.
            action.Items.AddRange(new object[] { "Keep", "Hide", "Uninstall" });
            grid.Columns.Add(action);
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Keeps internet", FillWeight = 18 });
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                HeaderText = "Note", ReadOnly = true, FillWeight = 28,
                DefaultCellStyle = new DataGridViewCellStyle { ForeColor = Theme.Muted, Font = Theme.Small }
            });
            // Data errors, such as a value not among the combo items, are swallowed instead of
            // showing the grid's default error dialog.
            grid.DataError += delegate(object sender, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            // Commits a combo or check box edit as soon as it is made, so CellValueChanged fires
            // at once instead of when the cell loses focus.
            grid.CurrentCellDirtyStateChanged += delegate { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            grid.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs e) {
                // Header rows and changes made while FillAppGrid is running (Tag set) are ignored
                // so filling does not write back into choices.
                if (e.RowIndex < 0 || grid.Tag != null) return;
                DataGridViewRow row = grid.Rows[e.RowIndex];
                string package = (string)row.Tag;
                // Rows for always-kept apps have a text cell in this column instead of a combo, so
                // they are skipped.
                if (e.ColumnIndex == 1 && row.Cells[1] is DataGridViewComboBoxCell) {
                    string value = (string)row.Cells[1].Value;
                    // Any value other than Hide or Uninstall counts as Keep.
                    choices.Apps[package] = value == "Hide" ? AppAction.Hide : (value == "Uninstall" ? AppAction.Uninstall : AppAction.Keep);
                    row.DefaultCellStyle.ForeColor = value == "Uninstall" ? Theme.Bad : Theme.Text;
                } else if (e.ColumnIndex == 2) {
                    bool on = row.Cells[2].Value is bool && (bool)row.Cells[2].Value;
                    // Removing first and then adding keeps the package in the list at most once.
                    choices.DataAllowedApps.Remove(package);
                    if (on) choices.DataAllowedApps.Add(package);
                }
            };
            stack.Controls.Add(grid);
            FillAppGrid(grid);

            Heading("Installing new apps");
            Tick(stack, "Block installing new apps (recommended)",
                "The Play Store is hidden too. To add an app later, ask for an install pause from the control panel.",
                choices.Installs == "blocked", delegate(bool value) { choices.Installs = value ? "blocked" : "allowed"; });

            Heading("Factory reset");
            Tick(stack, "Block factory reset from Settings (recommended)",
                "A reset from the phone's recovery screen (buttons held while it starts) always works. "
                    + "That is your way out if everything else fails, and it erases the phone.",
                choices.FactoryReset == "blocked", delegate(bool value) { choices.FactoryReset = value ? "blocked" : "allowed"; });

            // EndEdit commits a cell still being edited before the page is torn down.
            nextAction = delegate { grid.EndEdit(); ShowPage(Page.Monitoring); };
        }

        /// <summary>
        /// Rebuilds every row from choices and the phone's launcher apps; the package name is kept
        /// in each row's Tag for the change handler.
        /// </summary>
        private void FillAppGrid(DataGridView grid) {
            // Marks the grid as filling so CellValueChanged ignores the values added below.
            grid.Tag = "filling";
            grid.Rows.Clear();
            // The internet column is editable only when apps are blocked from the internet; with
            // internet on for all apps the column is greyed out and relabelled.
            bool mobileBlocked = choices.MobileData == "blocked";
            foreach (LauncherApp app in phone.Apps) {
                var action = choices.ActionFor(app.Package);
                // Note precedence: always-kept reason, then the browser warning when an allowlist
                // is in use, then whether the app came with the phone, else empty.
                string note = app.AlwaysKept != null ? "Always kept: " + app.AlwaysKept.ToLowerInvariant()
                    : (Choices.IsBrowser(app.Package) && choices.WebsitesMode == "allowlist"
                        ? "Browser: hide it when using a website list" : (app.IsSystem ? "Came with the phone" : ""));
                int row = grid.Rows.Add(app.Label, action.ToString(), choices.DataAllowedApps.Contains(app.Package), note);
                var r = grid.Rows[row];
                r.Tag = app.Package;
                if (app.AlwaysKept != null) {
                    // The combo cell is replaced by a read-only text cell so an always-kept app
                    // cannot be given another action.
                    r.Cells[1] = new DataGridViewTextBoxCell { Value = "Always kept" };
                    r.Cells[1].ReadOnly = true;
                    r.Cells[1].Style.ForeColor = Theme.Muted;
                }
                r.DefaultCellStyle.ForeColor = action == AppAction.Uninstall ? Theme.Bad : Theme.Text;
                r.Cells[2].ReadOnly = !mobileBlocked;
                if (!mobileBlocked) r.Cells[2].Style.BackColor = Theme.Sidebar;
            }
            if (!mobileBlocked) grid.Columns[2].HeaderText = "Mobile data (on for all)";
            grid.Tag = null;
            // Filling the grid leaves a cell looking selected; clear that once the grid has settled.
            BeginInvoke((Action)(() => {
                if (!grid.IsDisposed) {
                    grid.ClearSelection();
                    grid.CurrentCell = null;
                }
            }));
        }

        /// <summary>
        /// Monitoring options; each tick writes straight to choices. The warning about extra
        /// permissions follows choices.Flavor and is refreshed after changes to location, calls or
        /// messages.
        /// </summary>
        private void BuildMonitoring() {
            Title("Monitoring");
            Para("Everything here is off unless you tick it. Whoever manages the phone sees what you tick. "
               + "You can always see the same information yourself, and Hedge on the phone always shows what is "
               + "switched on. Information is kept for 30 days, then deleted.");

            var always = Box(stack, Theme.Sidebar, Theme.Border);
            BoxText(always, "Always shared with the manager", Theme.BodyBold, Theme.Text);
            BoxText(always, "Whether the phone is locked or paused, when it last checked in, its battery level, "
                          + "Hedge's version, attempts to get around the locks, and the list of installed apps.", Theme.Body, Theme.Text);

            // Declared before the ticks so refresh can refer to it; refresh does nothing until it
            // is set.
            Label fullNote = null;
            Action refresh = delegate { if (fullNote != null) fullNote.Visible = choices.Flavor == "full"; };

            Tick(stack, "Screen time", "The manager sees how many minutes each app was used each day.",
                 choices.ScreenTime, delegate(bool value) { choices.ScreenTime = value; });
            Tick(stack, "Websites visited", "The manager sees the names of websites the phone looked up, with the time: for example news.example.com, not the pages read. This covers every app, not only the browser.",
                 choices.Browsing, delegate(bool value) { choices.Browsing = value; });
            Tick(stack, "Location", "The manager sees where the phone was, one point every 15 minutes. Not live tracking.",
                 choices.Location, delegate(bool value) { choices.Location = value; refresh(); });
            Tick(stack, "Call log", "The manager sees the number and contact name, time, direction (in or out) and length of every call.",
                 choices.CallLog, delegate(bool value) { choices.CallLog = value; refresh(); });
            // Declared before the "who and when" box so that box's handler can enable, disable and
            // clear it.
            CheckBox text = null;
            // Turning off message metadata also unticks the message text option, whose own handler
            // then sets MessagesText to false.
            Tick(stack, "Messages: who and when", "The manager sees the number and contact name, time and direction of every text message (SMS and MMS). WhatsApp, Signal and chat (RCS) messages can't be read.",
                 choices.MessagesMeta, delegate(bool value) { choices.MessagesMeta = value; text.Enabled = value; if (!value) text.Checked = false; refresh(); });
            var textRow = Flow();
            textRow.Margin = Theme.P(24, 0, 0, 0);
            stack.Controls.Add(textRow);
            text = Tick(textRow, "Also the message text", "The manager sees the text of each message as well. This also shows what other people wrote to you, and they haven't agreed to that. It's your call.",
                 choices.MessagesText, delegate(bool value) { choices.MessagesText = value; refresh(); });
            // Follows the metadata choice when the page is built, since no handler has run yet.
            text.Enabled = choices.MessagesMeta;

            fullNote = Note(stack, "Location, calls and messages need a version of Hedge with extra permissions. "
                                 + "Google Play Protect may warn about it on the phone; that's expected.", 0);
            fullNote.ForeColor = Theme.Warn;
            // Applied once so the note matches the current choices when the page opens.
            refresh();

            Note(stack, "Switching any of these on later needs a tap of Allow on the phone itself.", 0);

            nextAction = delegate { ShowPage(Page.Manager); };
        }

        /// <summary>
        /// Chooses self or partner management, with delays for self and email addresses for either;
        /// only the panel for the chosen mode is visible.
        /// </summary>
        private void BuildManager() {
            Title("Who manages it");
            var who = Flow();
            stack.Controls.Add(who);
            var self = Flow();
            var partner = Flow();
            Radio(who, "Myself, with a waiting time", "You get the control panel. Changes that tighten the locks happen straight away. "
                + "Changes that loosen them wait first, so a weak moment can pass.",
                  choices.ManagerMode == "self", delegate { choices.ManagerMode = "self"; self.Visible = true; partner.Visible = false; });
            Radio(who, "Someone I trust (a partner)", "They get the control panel and approve what you ask for. You can ask from the phone. No waiting times.",
                  choices.ManagerMode == "partner", delegate { choices.ManagerMode = "partner"; self.Visible = false; partner.Visible = true; });
            stack.Controls.Add(self);
            stack.Controls.Add(partner);
            self.Visible = choices.ManagerMode == "self";
            partner.Visible = choices.ManagerMode == "partner";

            Heading(self, "Wait before a change that loosens the locks");
            var loosen = Flow();
            self.Controls.Add(loosen);
            // One radio per allowed delay; 24 hours is marked as recommended.
            foreach (int hours in Choices.LoosenDelays) {
                Radio(loosen, Texts.Delay(hours) + (hours == 24 ? " (recommended)" : ""), null,
                      choices.LoosenDelayHours == hours, delegate { choices.LoosenDelayHours = hours; });
            }
            Note(self, "For example turning Wi-Fi on, adding a website or showing an app. Shortening this waiting time later also waits.", 0);
            Heading(self, "Wait before a pause starts");
            var pause = Flow();
            self.Controls.Add(pause);
            foreach (int minutes in Choices.PauseDelays) {
                Radio(pause, Texts.DelayMinutes(minutes) + (minutes == 60 ? " (recommended)" : ""), null,
                      choices.PauseDelayMinutes == minutes, delegate { choices.PauseDelayMinutes = minutes; });
            }
            Note(self, "A pause lifts the internet locks for 15 minutes to 4 hours, then they come back by themselves.", 0);

            Heading(self, "Your email address");
            // In self mode this shows the manager address; in partner mode the owner's, so the
            // person's own address follows them when switching modes.
            var selfEmail = new TextBox { Width = Theme.S(380), Text = choices.ManagerMode == "self" ? choices.ManagerEmail : choices.OwnerEmail, Margin = Theme.P(0, 2, 0, 4) };
            self.Controls.Add(selfEmail);
            Note(self, "The sign-up link for the control panel is sent here.", 0);

            Heading(partner, "Your partner's email address");
            var partnerEmail = new TextBox { Width = Theme.S(380), Text = choices.ManagerMode == "partner" ? choices.ManagerEmail : "", Margin = Theme.P(0, 2, 0, 4) };
            partner.Controls.Add(partnerEmail);
            Note(partner, "The sign-up link for the control panel is sent to them.", 0);
            Heading(partner, "Your email address (optional)");
            // Mirrors the self field: in partner mode the stored owner address, otherwise the
            // manager address from self mode.
            var ownerEmail = new TextBox { Width = Theme.S(380), Text = choices.ManagerMode == "partner" ? choices.OwnerEmail : choices.ManagerEmail, Margin = Theme.P(0, 2, 0, 4) };
            partner.Controls.Add(ownerEmail);
            Note(partner, "Lets you see the phone's status in the control panel, without changing anything.", 0);

            var error = AddLabel(stack, "", Theme.Body, Theme.Bad, Theme.P(0, 8, 0, 8), 0);
            nextAction = delegate {
                // Emails are read from the fields of the chosen mode only; in self mode the owner
                // address is cleared.
                if (choices.ManagerMode == "self") { choices.ManagerEmail = selfEmail.Text.Trim(); choices.OwnerEmail = ""; }
                else {
                    choices.ManagerEmail = partnerEmail.Text.Trim();
                    choices.OwnerEmail = ownerEmail.Text.Trim();
                }
                // Validation is left to choices.Problems, and any messages it returns are shown
                // one per line, keeping Next on this page.
                var problems = choices.Problems();
                if (problems.Count > 0) { error.Text = string.Join("\n", problems); return; }
                ShowPage(Page.Review);
            };
        }

        /// <summary>
        /// A two-column summary of every choice, then confirmation boxes that must all be ticked
        /// before setup can start.
        /// </summary>
        private void BuildReview() {
            Title("Review and confirm");
            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = Theme.P(0, 0, 0, 8) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.S(200)));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Always-kept apps count as kept whatever their stored action, and are left out of the
            // hidden and uninstall lists.
            var kept = phone.Apps.Where(app => app.AlwaysKept != null || choices.ActionFor(app.Package) == AppAction.Keep).ToList();
            var hidden = phone.Apps.Where(app => app.AlwaysKept == null && choices.ActionFor(app.Package) == AppAction.Hide).ToList();
            var removed = phone.Apps.Where(app => app.AlwaysKept == null && choices.ActionFor(app.Package) == AppAction.Uninstall).ToList();
            // Only the labels of apps on the phone that are in the internet list are shown.
            var dataOn = phone.Apps.Where(app => choices.DataAllowedApps.Contains(app.Package)).Select(app => app.Label).ToList();
            var monitoringOn = new List<string>();
            if (choices.ScreenTime) monitoringOn.Add("screen time");
            if (choices.Browsing) monitoringOn.Add("websites visited");
            if (choices.Location) monitoringOn.Add("location");
            if (choices.CallLog) monitoringOn.Add("call log");
            if (choices.MessagesMeta) monitoringOn.Add(choices.MessagesText ? "messages with their text" : "messages (who and when)");
            // Website list example: with 15 names the row reads "Only 15 names: " followed by the
            // first 12 and ", ...".
            var rows = new List<KeyValuePair<string, string>> {
                Pair("Phone", phone.Name + ", Android " + phone.Android),
                Pair("Wi-Fi", choices.Wifi == "off" ? "Off" : "On"),
                Pair("Internet for apps", choices.MobileData == "on" ? "All apps"
                    : ("Only Hedge" + (dataOn.Count > 0 ? " and " + string.Join(", ", dataOn) : "")
                        + (choices.Wifi == "on" ? ", on Wi-Fi and mobile data" : "") + ". Calls and texts still work.")),
                Pair("Websites", choices.WebsitesMode == "any" ? "Any website"
                    : "Only " + Texts.Plural(choices.WebsitesAllow.Count, "name", "names") + ": "
                      + string.Join(", ", choices.WebsitesAllow.Take(12)) + (choices.WebsitesAllow.Count > 12 ? ", ..." : "")),
                Pair("Apps", kept.Count + " kept, " + hidden.Count + " hidden, " + removed.Count + " to uninstall"
                                + (removed.Count > 0 ? " (" + string.Join(", ", removed.Select(app => app.Label)) + ")" : "")),
                Pair("Installing new apps", choices.Installs == "blocked" ? "Blocked" : "Allowed"),
                Pair("Factory reset in Settings", choices.FactoryReset == "blocked" ? "Blocked" : "Allowed"),
                Pair("Monitoring", monitoringOn.Count == 0 ? "Only the basics (status, battery, installed apps)"
                              : ("The basics, plus " + string.Join(", ", monitoringOn))),
                Pair("Managed by", choices.ManagerMode == "self"
                    ? "You. Loosening waits " + Texts.Delay(choices.LoosenDelayHours) + "; a pause waits " + Texts.DelayMinutes(choices.PauseDelayMinutes) + "."
                    : "Your partner, who approves what you ask for."),
                Pair("Sign-up link goes to", choices.ManagerEmail + (choices.ManagerMode == "partner" && choices.OwnerEmail.Length > 0
                    ? " (read-only view for " + choices.OwnerEmail + ")" : "")),
                Pair("Hedge version", choices.Flavor == "full" ? "With monitoring permissions (for location, calls or messages)"
                                     : "Core (no sensitive permissions)")
            };
            int row = 0;
            foreach (var item in rows) {
                table.Controls.Add(new Label { Text = item.Key, AutoSize = true, ForeColor = Theme.Muted, Margin = Theme.P(0, 3, 8, 7), UseMnemonic = false }, 0, row);
                table.Controls.Add(new Label { Text = item.Value, AutoSize = true, MaximumSize = new Size(PageWidth - Theme.S(210), 0), Margin = Theme.P(0, 3, 0, 7), UseMnemonic = false }, 1, row);
                row++;
            }
            stack.Controls.Add(table);

            Heading("What happens next");
            Para("Setup takes a few minutes. You'll be asked to take the accounts off the phone for a moment. "
               + "The locks go on straight away. Until the manager signs up with the link, you can undo "
               + "everything by plugging the phone back in and running this tool.");
            next.Text = "Set up my phone";
            next.Enabled = false;
            var confirms = new List<CheckBox>();
            // Next is enabled only when every box in confirms is ticked; the uninstall box is
            // added only when some app is marked Uninstall.
            Action update = delegate { next.Enabled = confirms.All(box => box.Checked); };
            confirms.Add(Tick(stack, "This is my phone, or its owner is here and agrees.", null, false, delegate { update(); }));
            if (removed.Count > 0) {
                confirms.Add(Tick(stack, "I understand the apps marked Uninstall will be removed.",
                    "Apps that came with the phone can be put back with Undo setup; others need installing again.",
                    false, delegate { update(); }));
            }
            nextAction = delegate { ShowPage(Page.DoIt); };
        }

        /// <summary>
        /// Builds a caption and value pair for the summary table.
        /// </summary>
        private static KeyValuePair<string, string> Pair(string key, string value) {
            return new KeyValuePair<string, string>(key, value);
        }

        /// <summary>
        /// Lists the engine's steps with status dots and a message area, then starts the engine;
        /// Next waits until it finishes.
        /// </summary>
        private void BuildDoIt() {
            Title("Setting up your phone");
            Para("Keep the phone plugged in and unlocked until this is finished.");
            next.Enabled = false;
            next.Text = "Finish";
            nextAction = delegate { ShowPage(Page.Finish); };

            // The dictionary is rebuilt from Engine.Steps so SetStep finds a row for each step id
            // of this page.
            stepRows.Clear();
            foreach (SetupStep step in Engine.Steps) {
                var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = Theme.P(0, 0, 0, 4) };
                table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                var dot = new StatusDot();
                table.Controls.Add(dot, 0, 0);
                var text = Flow();
                AddLabel(text, step.Title, Theme.Body, Theme.Text, new Padding(0), Theme.S(40));
                var detail = AddLabel(text, "", Theme.Small, Theme.Muted, new Padding(0), Theme.S(40));
                detail.Visible = false;
                table.Controls.Add(text, 1, 0);
                stack.Controls.Add(table);
                stepRows[step.Id] = new KeyValuePair<StatusDot, Label>(dot, detail);
            }
            var box = Box(stack, Theme.GreenLight, Theme.Border);
            // The bordered panel around the message area is kept so Say can scroll it into view.
            sayBox = (Panel)box.Parent;
            sayTitle = BoxText(box, "Starting", Theme.Heading, Theme.Text);
            sayText = BoxText(box, "", Theme.Body, Theme.Text);
            sayButtons = Row();
            box.Controls.Add(sayButtons);
            AddDetails();
            RunEngine();
        }

        /// <summary>
        /// Adds a Show details link and the shared log box, filled with everything logged so far;
        /// new lines are appended by the Log.Written handler.
        /// </summary>
        private void AddDetails() {
            var toggle = new LinkLabel {
                Text = "Show details", AutoSize = true, LinkColor = Theme.Green, Margin = Theme.P(0, 6, 0, 4)
            };
            stack.Controls.Add(toggle);
            logBox.Width = PageWidth;
            logBox.Height = Theme.S(220);
            logBox.Visible = false;
            // The buffer is copied under its lock because worker threads may be appending to it.
            lock (logBuffer) logBox.Text = logBuffer.ToString();
            stack.Controls.Add(logBox);
            // The note text is empty when no log file is in use, and the toggle keeps it hidden
            // then.
            var where = Note(stack, Log.FilePath != null ? "The full log is saved in " + Log.FilePath : "", 0);
            where.Visible = false;
            toggle.LinkClicked += delegate {
                logBox.Visible = !logBox.Visible;
                where.Visible = logBox.Visible && Log.FilePath != null;
                toggle.Text = logBox.Visible ? "Hide details" : "Show details";
                // Scrolls to the end so the latest lines are visible when the box is opened.
                if (logBox.Visible) { logBox.SelectionStart = logBox.TextLength; logBox.ScrollToCaret(); }
            };
        }

        /// <summary>
        /// Updates a step's dot and detail text; ids with no row on the page are ignored. The
        /// detail is hidden when empty and coloured by state.
        /// </summary>
        private void SetStep(string id, StepState state, string detail) {
            KeyValuePair<StatusDot, Label> row;
            if (!stepRows.TryGetValue(id, out row)) return;
            row.Key.Set(state);
            row.Value.Text = detail ?? "";
            row.Value.Visible = !string.IsNullOrEmpty(detail);
            row.Value.ForeColor = state == StepState.Failed ? Theme.Bad
                : (state == StepState.Warning ? Theme.Warn : Theme.Muted);
        }

        /// <summary>
        /// Replaces the message area's title, text and buttons; the first button is the primary
        /// one. Does nothing once the setup page's controls are gone.
        /// </summary>
        private void Say(string title, string text, params KeyValuePair<string, Action>[] buttons) {
            if (sayTitle == null || sayTitle.IsDisposed) return;
            sayTitle.Text = title;
            sayText.Text = text;
            sayButtons.Controls.Clear();
            bool first = true;
            foreach (var pair in buttons) {
                AddButton(sayButtons, pair.Key, first, pair.Value);
                first = false;
            }
            sayButtons.Visible = buttons.Length > 0;
            content.ScrollControlIntoView(sayBox);
        }

        #endregion
        #region Running setup -----------------------------------------------

        /// <summary>The engine talks to this wizard through the same interface its command-line version uses.</summary>
        private sealed class GuiUi : ISetupUi {
            /// <summary>
            /// Adapts the engine's callbacks to the window. The engine runs on a worker thread, so
            /// each call is marshalled to the UI thread with BeginInvoke.
            /// </summary>
            private readonly Wizard wizard;
            public GuiUi(Wizard wizard) { this.wizard = wizard; }

            /// <summary>
            /// Nothing is queued once the window has been disposed.
            /// </summary>
            private void OnWindow(Action action) { if (!wizard.IsDisposed) wizard.BeginInvoke(action); }

            public void Step(string id, StepState state, string detail) {
                OnWindow(() => wizard.SetStep(id, state, detail));
            }
            public void Say(string title, string text) { OnWindow(() => wizard.Say(title, text)); }

            /// <summary>
            /// Blocks the engine's worker thread until the person presses one of the two buttons;
            /// true means check again, false means stop. TrySetResult ignores a second click.
            /// </summary>
            public bool WaitForAccountsRemoved(List<string> accounts) {
                var answer = new TaskCompletionSource<bool>();
                OnWindow(delegate {
                    wizard.Say("Take the accounts off the phone",
                        "Android only lets Hedge in while the phone has no accounts. The accounts screen is open "
                        + "on the phone. Tap each one and choose Remove account:\n\n"
                        + string.Join("\n", accounts.Select(account => "    " + account))
                        + "\n\nThis only takes the account off this phone: nothing in the account is deleted, and you "
                        + "can sign back in as soon as setup is finished. Have the passwords handy.",
                        Pair("I removed them, check again", delegate { answer.TrySetResult(true); }),
                        Pair("Stop", delegate { answer.TrySetResult(false); }));
                });
                return answer.Task.Result;
            }

            /// <summary>
            /// Same blocking pattern as above, returning "yes", "no" or "skip" for the button
            /// pressed.
            /// </summary>
            public string AskTestCall(CallingState before, CallingState after) {
                var answer = new TaskCompletionSource<string>();
                OnWindow(delegate {
                    wizard.Say("Make a test call",
                        "Before setup: " + before.Plain + "\nNow: " + after.Plain + "\n\n"
                        + "Make a short call from the phone now, for example to a friend or your voicemail. Did it connect?",
                        Pair("Yes, it worked", delegate { answer.TrySetResult("yes"); }),
                        Pair("No, it didn't", delegate { answer.TrySetResult("no"); }),
                        Pair("Skip (no SIM card)", delegate { answer.TrySetResult("skip"); }));
                });
                return answer.Task.Result;
            }
        }

        /// <summary>
        /// Runs the engine on a worker thread and turns the result into a message with buttons. Try
        /// again calls this method again, reusing the same engine.
        /// </summary>
        private async void RunEngine() {
            // The engine is created only on the first run so a retry continues with the same
            // state.
            if (engine == null) engine = new Engine(adb, server, choices, phone, new GuiUi(this), options.Apk);
            engineRunning = true;
            back.Visible = false;
            next.Enabled = false;
            Outcome outcome;
            try {
                outcome = await Task.Run(() => engine.Run());
            } catch (SetupException e) {
                engineRunning = false;
                var buttons = new List<KeyValuePair<string, Action>> {
                    Pair("Try again", RunEngine)
                };
                // Undo is offered after a failure only when the phone is already owned or an
                // enrolment exists, meaning there is something to take off.
                if (engine.Phone.HedgeIsOwner || engine.Enrolment != null) {
                    buttons.Add(Pair("Undo setup", Undo));
                }
                Say(e.Title, e.Message, buttons.ToArray());
                return;
            }
            engineRunning = false;
            // The claim link and address are kept in fields for the Finish page.
            claimUrl = engine.Enrolment.ClaimUrl;
            claimEmail = engine.Enrolment.ManagerEmail;
            // When the test call failed, Next stays disabled; the person chooses Undo or goes on
            // to Finish with Keep it anyway.
            if (outcome.CallingFailed) {
                Say("Calls didn't work",
                    "Hedge is set up, but the test call failed. Undo setup takes Hedge off the phone and puts it back as it was.",
                    Pair("Undo setup", Undo),
                    Pair("Keep it anyway", delegate { ShowPage(Page.Finish); }));
                return;
            }
            Say("All done", outcome.Warnings.Count == 0
                ? "Everything worked. Press Finish for the sign-up link."
                : "Setup worked, with " + Texts.Plural(outcome.Warnings.Count, "thing", "things") + " to look at on the next page.");
            next.Enabled = true;
        }

        /// <summary>
        /// Builds a button caption and click action pair for Say.
        /// </summary>
        private static KeyValuePair<string, Action> Pair(string text, Action action) {
            return new KeyValuePair<string, Action>(text, action);
        }

        /// <summary>
        /// Shows the claim link with a copy button and a QR code, any engine warnings and an Undo
        /// button. Reached from setup or from the status view, where engine is null.
        /// </summary>
        private void BuildFinish() {
            Title("Done: your phone is set up");
            Para("Hedge is in charge of your phone and the locks are on.");

            Heading("Last step: sign up for the control panel");
            // Without an engine in this session, the manager mode in choices may not match the
            // phone, so generic wording is used.
            string who = (choices.ManagerMode == "partner" && engine != null) ? "Your partner" : "The person managing the phone";
            Para(who + " creates their control panel account with this link. It has been emailed to "
               + (claimEmail ?? "the manager") + " as well.");
            var linkRow = Row();
            stack.Controls.Add(linkRow);
            var link = new LinkLabel {
                Text = claimUrl ?? "", AutoSize = true, LinkColor = Theme.Green, Font = Theme.BodyBold,
                Margin = Theme.P(0, 8, 12, 0), MaximumSize = new Size(PageWidth - Theme.S(120), 0)
            };
            link.LinkClicked += delegate { OpenUrl(claimUrl); };
            linkRow.Controls.Add(link);
            var copy = Theme.SecondaryButton("Copy");
            // Copies an empty string when there is no link.
            copy.Click += delegate { Clipboard.SetText(claimUrl ?? ""); copy.Text = "Copied"; };
            linkRow.Controls.Add(copy);

            if (!string.IsNullOrEmpty(claimUrl)) {
                try {
                    // The QR code is made only when there is a link; any failure in making it is
                    // logged and the picture is left out.
                    var code = QrCode.Encode(claimUrl, -1);
                    // Each module is drawn at least 3 pixels wide, so the code stays scannable on
                    // small scale settings.
                    var picture = new PictureBox {
                        Image = code.ToBitmap(Math.Max(3, Theme.S(4)), Color.Black, Color.White),
                        SizeMode = PictureBoxSizeMode.AutoSize, Margin = Theme.P(0, 8, 0, 4)
                    };
                    stack.Controls.Add(picture);
                    Note(stack, "Or scan this with a phone's camera.", 0);
                } catch (Exception e) { Log.Write("wizard", "No QR code: " + e.Message); }
            }

            Heading("When they sign up");
            Para("The phone arms itself: USB debugging is switched off, and from then on changes go through the control panel.");

            // engine.Outcome is read only when an engine ran in this session.
            if (engine != null && engine.Outcome.Warnings.Count > 0) {
                Heading("Things to look at");
                var warnings = Box(stack, Theme.WarnLight, Theme.Warn);
                foreach (string warning in engine.Outcome.Warnings) BoxText(warnings, warning, Theme.Body, Theme.Text);
            }

            Heading("Changed your mind?");
            Para("Until the link is used, you can undo everything: keep the phone plugged in and press Undo setup. "
               + "Apps that came with the phone and were removed are put back.");
            AddButton(Buttons(stack), "Undo setup", false, Undo);
            next.Text = "Close";
            nextAction = Close;
        }

        /// <summary>
        /// Confirms, switches to the Undone page and undoes setup on a worker thread, then lists
        /// what was done or shows the error. The details link is added in both cases.
        /// </summary>
        private async void Undo() {
            if (MessageBox.Show(this, "Undo the setup?\n\nHedge lets go of the phone and every lock comes off. The sign-up link stops working. "
                    + "Apps that came with the phone and were removed are put back. The Hedge app is then uninstalled.",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Undone has no builder, so ShowPage leaves an empty stack and sets Back from BackOf,
            // and this method adds the title and text itself.
            ShowPage(Page.Undone);
            Title("Undoing the setup");
            var waiting = Para("Keep the phone plugged in. This takes a few seconds.");
            back.Visible = false;
            next.Enabled = false;
            next.Text = "Close";
            nextAction = Close;
            try {
                List<string> lines = await Task.Run(() => Engine.Undo(adb, server, true));
                stack.Controls.Remove(waiting);
                // The heading is first, added when the "Undoing" page was built; rewrite it.
                ((Label)stack.Controls[0]).Text = "Setup undone";
                Bullets(stack, lines.ToArray());
                Para("You can unplug the phone now.");
                // The engine is dropped so a later setup starts with a new one.
                engine = null;
                // Start over clears the phone report and the app preset marker so the next phone,
                // or the same one, is read and prepared from scratch.
                AddButton(Buttons(stack), "Start over", false, delegate { phone = null; appsReadyFor = null; ShowPage(Page.Connect); });
            } catch (SetupException e) {
                stack.Controls.Remove(waiting);
                ShowError(stack, e.Title, e.Message);
            } catch (Exception e) {
                stack.Controls.Remove(waiting);
                ShowError(stack, "Something went wrong", e.Message);
            }
            AddDetails();
            next.Enabled = true;
        }

        #endregion
    }
}
