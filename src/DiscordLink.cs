/*
 * Draws a clickable link made of a small rounded speech-bubble icon with two dots and a text
 * caption, and opens the community invite in a browser when clicked. The only paint state is the
 * hover flag. The mouse enter and leave handlers set it and invalidate, so OnPaint redraws in the
 * lighter hover colours. The icon body reuses GoldButton.Round for its rounded shape.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DrataVan
{
    // Small chat-bubble icon with a "Discord" caption; clicking opens the community invite.
    public class DiscordLink : Control
    {
        public const string Invite = "https://discord.gg/invite-code";
        /// <summary>
        /// Hover flag read by OnPaint. There is no animation timer here, so a repaint happens only
        /// through the Invalidate calls in the mouse handlers.
        /// </summary>
        bool _hover;
        public DiscordLink(Font f)
        {
            Font = f;
            // User painting with a transparent back colour lets the parent's background show
            // around the bubble, and double buffering avoids flicker on hover repaints.
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Click += (_, __) => OpenInvite();
        }
        // UseShellExecute hands the URL to the shell, which opens it in the default browser; Mono's
        // shell runs no URL, so there xdg-open opens it.
        public static void OpenInvite()
        {
            System.Diagnostics.Process.Start(System.Environment.OSVersion.Platform == System.PlatformID.Unix
                ? new System.Diagnostics.ProcessStartInfo("xdg-open", Invite)
                : new System.Diagnostics.ProcessStartInfo(Invite) { UseShellExecute = true });
        }
        protected override void OnMouseEnter(System.EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(System.EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // bubble icon
            Color bg = _hover ? Color.FromArgb(235, 236, 242) : Color.FromArgb(170, 172, 182);
            // The icon body spans x 2 to 28 and y 5 to 23, so the caption drawn at x 34 starts a
            // few pixels to the right of it.
            Rectangle pill = new Rectangle(2, 5, 26, 18);
            using (GraphicsPath p = GoldButton.Round(pill, 8))
            using (SolidBrush b = new SolidBrush(bg))
            {
                g.FillPath(b, p);
                g.FillEllipse(b, pill.X - 1, pill.Bottom - 7, 8, 8);      // bubble tail
                g.FillEllipse(b, pill.Right - 7, pill.Bottom - 7, 8, 8);
            }
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(14, 13, 17))) // eyes
            {
                g.FillEllipse(dim, pill.X + 6, pill.Y + 6, 5, 6);
                g.FillEllipse(dim, pill.Right - 11, pill.Y + 6, 5, 6);
            }
            // gold caption beside the icon
            using (SolidBrush gold = new SolidBrush(_hover ? Color.FromArgb(255, 220, 140) : Color.FromArgb(226, 178, 92)))
                g.DrawString("Discord", Font, gold, 34, 4);
        }
    }
}
