/*
 * Draws a button from an embedded image at a fixed 300 by 84 size, with a breathing warm glow
 * around a plaque region, press and hover overlays, a periodic light sweep and a shadowed caption.
 * The image is loaded once for all instances. A 33 ms timer invalidates continuously, and OnPaint
 * derives each animated value from Environment.TickCount.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;

namespace DrataVan
{
    // Play button: wooden plaque image with a breathing glow, hover/press shading and a periodic light sweep.
    public class WoodButton : Control
    {
        static readonly Image Plate = Load("playbutton.png");
        /// <summary>
        /// Any failure while loading yields null. OnPaint then skips the image but still draws the
        /// glow, overlays and caption.
        /// </summary>
        static Image Load(string n)
        {
            try
            { return Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream(n)); }
            catch { return null; }
        }
        bool _hover, _down;
        readonly Timer _anim = new Timer { Interval = 33 };

        public WoodButton(Font f)
        {
            Font = f;
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            _anim.Tick += (_, __) => Invalidate();
            _anim.Start();
        }

        protected override void Dispose(bool disposing)
        { if (disposing) _anim.Dispose(); base.Dispose(disposing); }
        /// <summary>
        /// No Invalidate here or in the other mouse handlers: the next timer tick, at most about 33
        /// ms later, repaints with the new state.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e)
        { _hover = true; base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e)
        { _hover = false; _down = false; base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        { _down = true; base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e)
        { _down = false; base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            double t = Environment.TickCount / 1000.0;
            double breathe = (Math.Sin(t * 2.2) + 1) / 2.0;
            double glow = !Enabled ? 0.0 : (_hover ? 0.8 + 0.2 * breathe : 0.2 + 0.5 * breathe);

            // image area inside the control margin
            Rectangle box = new Rectangle(8, 8, Width - 16, Height - 16);

            // plaque inside the image; warm glow around it
            Rectangle plate = new Rectangle(box.X + 34, box.Y + 14, 231, 55);
            // The layers are filled, not outlined, outermost first, so the centre accumulates
            // every layer while the rim gets only the faint ones. At full glow, alpha runs from 22
            // at i = 1 down to about 2 at i = 8.
            for (int i = 8; i >= 1; i--)
            {
                using (GraphicsPath p = GoldButton.Round(
                    new Rectangle(plate.X - i, plate.Y - i, plate.Width + 2 * i, plate.Height + 2 * i), 8 + i))
                using (SolidBrush b = new SolidBrush(
                    Color.FromArgb((int)(glow * 22 * (9 - i) / 8.0), 255, 186, 90)))
                    g.FillPath(b, p);
            }
            // The image is stretched to 300 by 84 at the box origin regardless of control size.
            // The plaque rectangle and the caption centring assume that size. Pressing shifts the
            // image down 1 px.
            if (Plate != null)
                g.DrawImage(Plate, new Rectangle(box.X, box.Y + (_down ? 1 : 0), 300, 84));
            if (_down)
                using (SolidBrush b = new SolidBrush(Color.FromArgb(60, 0, 0, 0)))
                    g.FillRectangle(b, plate);
            else if (_hover)
                using (SolidBrush b = new SolidBrush(Color.FromArgb(22, 255, 220, 160)))
                    g.FillRectangle(b, new Rectangle(plate.X + 10, plate.Y + 10, plate.Width - 20, plate.Height - 20));

            // periodic light sweep across the plate
            Rectangle ar = new Rectangle(plate.X + 10, plate.Y + 10, plate.Width - 20, plate.Height - 20);
            // The sweep runs during the first 1.3 seconds of each 4-second period. The band centre
            // moves from 40 px left of ar to 40 px past its right edge, so the 50-px band starts
            // and ends hidden by the clip.
            double sw = t % 4.0 / 1.3;
            if (Enabled && sw <= 1.0)
            {
                int sx = (int)(ar.X - 40 + (ar.Width + 80) * sw);
                // The clip is restored and its saved copy disposed so the caption drawn next is
                // not confined to the sweep rectangle.
                Region oldClip = g.Clip;
                g.SetClip(ar);
                using (LinearGradientBrush gb = new LinearGradientBrush(
                    new Rectangle(sx - 25, ar.Y, 50, ar.Height),
                    Color.Transparent, Color.Transparent, 0f))
                {
                    ColorBlend cb = new ColorBlend();
                    cb.Positions = new float[] { 0f, 0.5f, 1f };
                    cb.Colors = new Color[] { Color.FromArgb(0, 255, 240, 210),
                                              Color.FromArgb(70, 255, 240, 210),
                                              Color.FromArgb(0, 255, 240, 210) };
                    gb.InterpolationColors = cb;
                    g.FillRectangle(gb, sx - 25, ar.Y, 50, ar.Height);
                }
                g.Clip = oldClip;
                oldClip.Dispose();
            }

            string text = Enabled ? Text : "Updating...";
            // For example, a four-character caption keeps Font, a six-character one uses 85%, and
            // the disabled status text uses 62%. Only the derived fonts are disposed at the end.
            Font textFont = Enabled ? // longer captions are drawn smaller
                (Text.Length > 4 ? new Font(Font.FontFamily, Font.Size * 0.85f, Font.Style) : Font) :
                new Font(Font.FontFamily, Font.Size * 0.62f, Font.Style);
            SizeF sz = g.MeasureString(text, textFont);
            // The caption is centred on the 300 by 84 image rather than the control, and is
            // lowered 2 px while pressed, one more than the image shift.
            float tx = box.X + (300f - sz.Width) / 2f, ty = box.Y + (84f - sz.Height) / 2f + (_down ? 2 : 0);
            using (SolidBrush sh = new SolidBrush(Color.FromArgb(230, 20, 8, 2)))
                g.DrawString(text, textFont, sh, tx + 2, ty + 2);
            using (SolidBrush fill = new SolidBrush(
                !Enabled ? Color.FromArgb(170, 150, 120) :
                _hover ? Color.FromArgb(255, 236, 190) : Color.FromArgb(240, 214, 160)))
                g.DrawString(text, textFont, fill, tx, ty);
            if (textFont != Font) textFont.Dispose();
        }
    }
}
