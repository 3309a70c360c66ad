/*
 * Draws a rounded button with a dark gradient body, a pulsing gold halo, a periodic light sweep, a
 * bezel, two rivets and a shadowed, centred caption. A 33 ms timer invalidates continuously, and
 * each OnPaint derives its animated values from Environment.TickCount, so motion follows elapsed
 * time rather than tick count. Mouse and Enabled changes only flip flags and invalidate. The
 * static Round helper builds the rounded path that WoodButton and DiscordLink also use.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DrataVan
{
    // Rounded steel-style button with animated gold halo and gold caption.
    public class GoldButton : Control
    {
        bool _hover, _down;
        /// <summary>
        /// Ticks about 30 times a second only to force repaints. It runs from construction until
        /// Dispose releases it.
        /// </summary>
        readonly Timer _anim = new Timer { Interval = 33 };

        public GoldButton(Font f)
        {
            Font = f;
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            BackColor = Color.Transparent;
            _anim.Tick += (_, __) => Invalidate();
            _anim.Start();
        }

        protected override void Dispose(bool disposing)
        { if (disposing) _anim.Dispose(); base.Dispose(disposing); }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            double t = Environment.TickCount / 1000.0;
            double breathe = (Math.Sin(t * 2.2) + 1) / 2.0;
            // Halo strength: a hovered button pulses between 0.75 and 1.0, an idle one between
            // 0.25 and 0.70, and a disabled one is 0.
            double glow = Enabled ? (_hover ? 0.75 + 0.25 * breathe : 0.25 + 0.45 * breathe) : 0;
            // The inset is eight pixels on the left and top and nine on the right and bottom,
            // which leaves room for the halo rings drawn outside r. For a 200-wide control, r runs
            // from x 8 to 191.
            Rectangle r = new Rectangle(8, 8, Width - 17, Height - 17);

            // animated gold halo
            for (int i = 7; i >= 1; i--)
            {
                // Rings grow by i pixels per side with corner radius 8 + i, drawn outermost first.
                // Alpha is glow·26·(8−i)/7, so at full glow ring i = 1 gets 26 and ring i = 7
                // about 3.
                using (GraphicsPath p = Round(new Rectangle(r.X - i, r.Y - i, r.Width + 2 * i, r.Height + 2 * i), 8 + i))
                using (Pen pen = new Pen(Color.FromArgb((int)(glow * 26 * (8 - i) / 7.0), 255, 190, 90), 2f))
                    g.DrawPath(pen, p);
            }

            using (GraphicsPath p = Round(r, 8))
            {
                // steel body
                Color top = !Enabled ? Color.FromArgb(40, 39, 44) :
                    (_down ? Color.FromArgb(38, 37, 42) : (_hover ? Color.FromArgb(86, 82, 92) : Color.FromArgb(64, 62, 70)));
                Color bot = !Enabled ? Color.FromArgb(20, 19, 23) : Color.FromArgb(22, 21, 26);
                using (LinearGradientBrush steel = new LinearGradientBrush(r, top, bot, 90f))
                    g.FillPath(steel, p);

                // restrained gold sheen
                if (Enabled)
                {
                    // Within each 4-second period this phase rises from 0 to 1 over the first 1.2
                    // seconds, then stays above 1, and no sheen is drawn, for the remaining 2.8
                    // seconds.
                    double cycle = t % 4.0 / 1.2;
                    if (cycle <= 1.0)
                    {
                        // The band centre travels from 60 px left of r to 60 px past its right
                        // edge, so the 60-px band enters and leaves fully outside the body.
                        int sx = (int)(r.X - 60 + (r.Width + 120) * cycle);
                        // The clip to the body path is undone afterwards so the bezel, rivets and
                        // caption drawn next are not cut at the path edge. The saved Region copy
                        // is then disposed.
                        Region oldClip = g.Clip;
                        g.SetClip(p);
                        using (LinearGradientBrush sh = new LinearGradientBrush(new Rectangle(sx - 30, r.Y, 60, r.Height), Color.FromArgb(0, 255, 230, 180), Color.FromArgb(0, 255, 230, 180), 0f))
                        {
                            ColorBlend cb = new ColorBlend();
                            cb.Positions = new float[] { 0f, 0.5f, 1f };
                            cb.Colors = new Color[] { Color.FromArgb(0, 255, 230, 180), Color.FromArgb(45, 255, 230, 180), Color.FromArgb(0, 255, 230, 180) };
                            sh.InterpolationColors = cb;
                            g.FillRectangle(sh, sx - 30, r.Y, 60, r.Height);
                        }
                        g.Clip = oldClip;
                        oldClip.Dispose();
                    }
                }

                // double bezel and rivets left and right
                using (Pen rim = new Pen(Enabled ? Blend(Color.FromArgb(150, 152, 162), Color.FromArgb(240, 205, 140), glow) : Color.FromArgb(90, 90, 98), 1.5f))
                    g.DrawPath(rim, p);
                using (GraphicsPath inner = Round(new Rectangle(r.X + 3, r.Y + 3, r.Width - 6, r.Height - 6), 6))
                using (Pen inP = new Pen(Color.FromArgb(110, 0, 0, 0)))
                    g.DrawPath(inP, inner);
                foreach (int cx in new[] { r.X + 12, r.Right - 12 })
                {
                    int cy = r.Y + r.Height / 2;
                    using (SolidBrush rv = new SolidBrush(Color.FromArgb(150, 152, 160))) g.FillEllipse(rv, cx - 3, cy - 3, 6, 6);
                    using (SolidBrush rs = new SolidBrush(Color.FromArgb(225, 226, 232))) g.FillEllipse(rs, cx - 2, cy - 2, 2, 2);
                }

                // caption with drop shadow
                string text = Enabled ? Text : "Updating...";
                // A disabled button shows a fixed status caption at 60% size. That temporary font
                // is disposed at the end, only when it differs from Font.
                Font textFont = Enabled ? Font : new Font(Font.FontFamily, Font.Size * 0.6f, Font.Style);
                SizeF sz = g.MeasureString(text, textFont);
                float x = (Width - sz.Width) / 2f, y = (Height - sz.Height) / 2f + (_down ? 1 : 0);
                Color txt = !Enabled ? Color.FromArgb(150, 130, 95) :
                    _down ? Color.FromArgb(185, 140, 70) : Blend(Color.FromArgb(226, 178, 92), Color.FromArgb(255, 220, 140), _hover ? 1 : breathe * 0.5);
                using (SolidBrush sh = new SolidBrush(Color.FromArgb(220, 0, 0, 0)))
                    g.DrawString(text, textFont, sh, x + 2, y + 2);
                using (SolidBrush fill = new SolidBrush(txt))
                    g.DrawString(text, textFont, fill, x, y);
                if (textFont != Font) textFont.Dispose();
            }
        }

        static Color Blend(Color a, Color b, double k)
        {
            // Linear per-channel mix that returns an opaque colour: k 0 gives a and k 1 gives b.
            // Mixing R 150 and 240 at k 0.5 gives 195.
            return Color.FromArgb((int)(a.R + (b.R - a.R) * k),
                                  (int)(a.G + (b.G - a.G) * k),
                                  (int)(a.B + (b.B - a.B) * k));
        }
        /// <summary>
        /// Adds four quarter arcs of diameter 2·rad, clockwise from the top-left corner, then
        /// closes the figure. The corners overlap unless r is at least 2·rad wide and high. The
        /// caller disposes the returned path.
        /// </summary>
        internal static GraphicsPath Round(Rectangle r, int rad)
        {
            GraphicsPath gp = new GraphicsPath();
            gp.AddArc(r.X, r.Y, rad * 2, rad * 2, 180, 90);
            gp.AddArc(r.Right - rad * 2, r.Y, rad * 2, rad * 2, 270, 90);
            gp.AddArc(r.Right - rad * 2, r.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
            gp.AddArc(r.X, r.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
            gp.CloseFigure();
            return gp;
        }
    }
}
