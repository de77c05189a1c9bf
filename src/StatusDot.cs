/*
 * Paints a small status bullet for one step. The owner pushes a StepState as the step progresses
 * and may then push a CheckLevel. A level that has been set takes precedence in OnPaint, and
 * setting a StepState again clears it. Each Set call invalidates the control, and OnPaint maps the
 * current value to a colour and one of seven antialiased marks. Sizes come from Theme.S, so
 * Theme.Init must run before the control is created for the size to be scaled.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace HedgeSetup {

    /// <summary>
    /// The result-list bullet: a pending ring, a ring with a dot while a step
    /// runs, or a check / warning / cross / dash / info mark once it settles.
    /// </summary>
    internal sealed class StatusDot : Control {
        StepState state;
        CheckLevel? level;

        public StatusDot() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Size = Theme.S(22, 22);
            Margin = Theme.P(0, 2, 10, 0);
        }

        /// <summary>
        /// Clears any check level so that the step state shows again.
        /// </summary>
        public void Set(StepState value) { state = value; level = null; Invalidate(); }
        public void Set(CheckLevel value) { level = value; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The box sits one pixel in on each side and is 3 pixels smaller, so the stroke stays
            // inside the client area.
            var box = new RectangleF(1, 1, Width - 3, Height - 3);
            Color color; string mark;
            if (level.HasValue) {
                switch (level.Value) {
                    case CheckLevel.Ok: color = Theme.Green; mark = "tick"; break;
                    case CheckLevel.Warn: color = Theme.Warn; mark = "!"; break;
                    case CheckLevel.Block: color = Theme.Bad; mark = "cross"; break;
                    // Any level other than Ok, Warn or Block is shown as the blue info mark.
                    default: color = Theme.Info; mark = "i"; break;
                }
            } else {
                switch (state) {
                    case StepState.Done: color = Theme.Green; mark = "tick"; break;
                    case StepState.Warning: color = Theme.Warn; mark = "!"; break;
                    case StepState.Failed: color = Theme.Bad; mark = "cross"; break;
                    case StepState.Skipped: color = Theme.Muted; mark = "dash"; break;
                    case StepState.Running: color = Theme.Green; mark = "dot"; break;
                    // Any other state draws the plain grey ring.
                    default: color = Theme.Border; mark = "ring"; break;
                }
            }

            if (mark == "ring" || mark == "dot") {
                // The stroke width scales with the control, giving 2 pixels at 22 wide, but it
                // never drops below 1.5.
                using (var pen = new Pen(color, Math.Max(1.5f, Width / 11f)))
                    graphics.DrawEllipse(pen, box.X + 1, box.Y + 1, box.Width - 2, box.Height - 2);
                if (mark == "dot")
                    using (var fill = new SolidBrush(color)) {
                        // Insetting 30% on each side leaves an inner dot 40% of the ring's width.
                        float inset = box.Width * 0.3f;
                        graphics.FillEllipse(fill, box.X + inset, box.Y + inset, box.Width - inset * 2, box.Height - inset * 2);
                    }
            } else {
                using (var fill = new SolidBrush(color)) graphics.FillEllipse(fill, box);
                // Mark coordinates are fractions of the box width, used for both axes, so they
                // scale with the control and assume it is square.
                float s = box.Width;
                using (var pen = new Pen(Color.White, Math.Max(1.6f, s / 9f))) {
                    pen.StartCap = pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    switch (mark) {
                        case "tick":
                            graphics.DrawLines(pen, new PointF[] {
                                new PointF(box.X + s * 0.27f, box.Y + s * 0.52f),
                                new PointF(box.X + s * 0.44f, box.Y + s * 0.68f),
                                new PointF(box.X + s * 0.74f, box.Y + s * 0.34f)});
                            break;
                        case "cross":
                            graphics.DrawLine(pen, box.X + s * 0.32f, box.Y + s * 0.32f, box.X + s * 0.68f, box.Y + s * 0.68f);
                            graphics.DrawLine(pen, box.X + s * 0.68f, box.Y + s * 0.32f, box.X + s * 0.32f, box.Y + s * 0.68f);
                            break;
                        case "dash":
                            graphics.DrawLine(pen, box.X + s * 0.30f, box.Y + s * 0.5f, box.X + s * 0.70f, box.Y + s * 0.5f);
                            break;
                        case "!":
                            graphics.DrawLine(pen, box.X + s * 0.5f, box.Y + s * 0.25f, box.X + s * 0.5f, box.Y + s * 0.56f);
                            // A segment one hundredth of the width long, drawn with round caps,
                            // renders as a dot under the exclamation bar.
                            graphics.DrawLine(pen, box.X + s * 0.5f, box.Y + s * 0.74f, box.X + s * 0.5f, box.Y + s * 0.75f);
                            break;
                        // The info mark is the same dot and bar, flipped so the dot sits on top.
                        default:
                            graphics.DrawLine(pen, box.X + s * 0.5f, box.Y + s * 0.26f, box.X + s * 0.5f, box.Y + s * 0.27f);
                            graphics.DrawLine(pen, box.X + s * 0.5f, box.Y + s * 0.45f, box.X + s * 0.5f, box.Y + s * 0.74f);
                            break;
                    }
                }
            }
        }
    }
}
