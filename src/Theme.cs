/*
 * Supplies the shared colours, fonts, DPI scaling and drawing helpers for the installer's forms.
 * Init reads the DPI from a control once and sets the factor that S and P apply to every pixel
 * size. Until Init runs that factor is 1, so controls sized before it stay unscaled. DrawLeaf
 * draws the leaf into any rectangle and LeafIcon reuses it for a 32-pixel window icon, while the
 * button factories apply the palette to flat buttons.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HedgeSetup {

    /// <summary>
    /// Palette, typography and the few reusable widgets.
    /// </summary>
    internal static class Theme {
        public static readonly Color Green = Color.FromArgb(0x2E, 0x7D, 0x32);
        public static readonly Color GreenDark = Color.FromArgb(0x1B, 0x5E, 0x20);
        public static readonly Color GreenLight = Color.FromArgb(0xEC, 0xF5, 0xEC);
        public static readonly Color Text = Color.FromArgb(0x1F, 0x24, 0x21);
        public static readonly Color Muted = Color.FromArgb(0x5A, 0x65, 0x60);
        public static readonly Color Border = Color.FromArgb(0xD5, 0xDD, 0xD8);
        public static readonly Color Sidebar = Color.FromArgb(0xF5, 0xF8, 0xF6);
        public static readonly Color Warn = Color.FromArgb(0xA1, 0x5C, 0x00);
        public static readonly Color WarnLight = Color.FromArgb(0xFF, 0xF6, 0xE5);
        public static readonly Color Bad = Color.FromArgb(0xB3, 0x26, 0x1E);
        public static readonly Color Info = Color.FromArgb(0x3D, 0x6E, 0x9E);
        public static readonly Color Disabled = Color.FromArgb(0xC9, 0xD1, 0xCC);

        public static readonly Font Body = new Font("Segoe UI", 10.5f);
        public static readonly Font BodyBold = new Font("Segoe UI Semibold", 10.5f);
        public static readonly Font Small = new Font("Segoe UI", 9.5f);
        public static readonly Font Title = new Font("Segoe UI Semibold", 17f);
        public static readonly Font Heading = new Font("Segoe UI Semibold", 12f);
        public static readonly Font Brand = new Font("Segoe UI Semibold", 18f);
        public static readonly Font Mono = new Font("Consolas", 9f);

        // Pixel sizes are scaled by the control's DPI; on a 100% screen it is a no-op.
        static float scale = 1f;

        public static void Init(Control control) {
            using (Graphics graphics = control.CreateGraphics())
                scale = graphics.DpiX / 96f;
        }

        /// <summary>
        /// Rounds to the nearest pixel, so at a factor of 1.5, S(22) gives 33 and S(5) gives 8.
        /// </summary>
        public static int S(int pixels) { return (int)Math.Round(pixels * scale); }
        public static Size S(int width, int height) { return new Size(S(width), S(height)); }
        public static Padding P(int left, int top, int right, int bottom) {
            return new Padding(S(left), S(top), S(right), S(bottom));
        }

        /// <summary>
        /// A leaf filled in the given colour, with a white midrib and a stem.
        /// </summary>
        public static void DrawLeaf(Graphics graphics, RectangleF box, Color color) {
            // This sets the smoothing mode on the caller's Graphics, and it stays set after
            // returning.
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The tip sits near the bottom-left corner and the point near the top-right, each
            // inset by a fraction of the box so the stem and edges fit.
            PointF tip = new PointF(box.Left + box.Width * 0.12f, box.Bottom - box.Height * 0.12f);
            PointF top = new PointF(box.Right - box.Width * 0.06f, box.Top + box.Height * 0.06f);
            using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
                // Two Bezier curves close into the leaf outline: one runs from the tip to the
                // point along the upper-left edge, and the other returns along the lower-right
                // edge.
                path.AddBezier(tip, new PointF(box.Left + box.Width * 0.02f, box.Top + box.Height * 0.35f),
                    new PointF(box.Left + box.Width * 0.45f, box.Top + box.Height * 0.02f), top);
                path.AddBezier(top, new PointF(box.Right - box.Width * 0.02f, box.Top + box.Height * 0.55f),
                    new PointF(box.Left + box.Width * 0.65f, box.Bottom - box.Height * 0.02f), tip);
                path.CloseFigure();
                using (var brush = new SolidBrush(color)) graphics.FillPath(brush, path);
            }
            // Midrib, then the stem.
            using (var rib = new Pen(Color.FromArgb(220, Color.White), Math.Max(1f, box.Width / 16f))) {
                rib.StartCap = rib.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                // The midrib is a semi-transparent white curve from the tip that stops short of
                // the point by 12% of the box in each direction.
                graphics.DrawBezier(rib, tip, new PointF(box.Left + box.Width * 0.40f, box.Top + box.Height * 0.60f),
                    new PointF(box.Left + box.Width * 0.60f, box.Top + box.Height * 0.38f),
                    new PointF(top.X - box.Width * 0.12f, top.Y + box.Height * 0.12f));
            }
            using (var stem = new Pen(color, Math.Max(1.2f, box.Width / 12f))) {
                stem.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                // The stem runs from the tip out to the box's bottom-left corner, the only part
                // drawn to the very edge.
                graphics.DrawLine(stem, tip, new PointF(box.Left, box.Bottom));
            }
        }

        public static Icon LeafIcon() {
            using (var bitmap = new Bitmap(32, 32)) {
                using (Graphics graphics = Graphics.FromImage(bitmap)) {
                    graphics.Clear(Color.Transparent);
                    DrawLeaf(graphics, new RectangleF(2, 2, 28, 28), Green);
                }
                // GetHicon makes a separate icon handle, so the icon still draws after the using
                // block disposes the bitmap.
                return Icon.FromHandle(bitmap.GetHicon());
            }
        }

        public static Button PrimaryButton(string text) {
            var button = new Button {
                Text = text,
                AutoSize = true,
                MinimumSize = S(130, 40),
                Padding = P(14, 0, 14, 0),
                Font = BodyBold,
                FlatStyle = FlatStyle.Flat,
                BackColor = Green,
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = GreenDark;
            // The colour follows each enable change, switching to the Disabled grey and back. Only
            // changes are handled, so a button starts Green as created.
            button.EnabledChanged += (sender, e) => { button.BackColor = button.Enabled ? Green : Disabled; };
            return button;
        }

        public static Button SecondaryButton(string text) {
            var button = new Button {
                Text = text,
                AutoSize = true,
                MinimumSize = S(110, 40),
                Padding = P(12, 0, 12, 0),
                Font = Body,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Text,
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            // Unlike the primary button, whose border is removed, this white button keeps a
            // visible border as its outline, and it turns light green on hover.
            button.FlatAppearance.BorderColor = Border;
            button.FlatAppearance.MouseOverBackColor = GreenLight;
            return button;
        }
    }
}
