using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AzimuthMapper
{
    /// The masthead: an ink rule above a floating, tilted crosshair monogram, the app name and a strapline.
    internal sealed class Masthead : Surface
    {
        /// <summary>
        /// Null draws a plain red square in the logo's place, so the masthead still lays out the
        /// same without an image.
        /// </summary>
        public Image Logo;
        public const float LogicalHeight = 102f;

        protected override void Draw(Graphics g)
        {
            Palette P = Theme.P;
            Ui.Fill(g, ClientRectangle, P.Paper);
            // The ink rule sits along the bottom edge, and everything else is centred in the
            // height above it, not in the full height.
            float rule = Ui.F(4f);
            Ui.Fill(g, new RectangleF(0, Height - rule, Width, rule), P.Ink);

            float box = Ui.F(62f);
            float left = Ui.F(24f);
            // With Ui.F returning its argument and a height of 102, this gives (102 - 4 - 62) / 2
            // = 18.
            float top = ((Height - rule) - box) / 2f;

            // The translate and rotate below apply only to the logo; after Restore, the text is
            // drawn unrotated in plain client coordinates.
            GraphicsState st = g.Save();
            // Moving the origin to the box centre makes the tilt pivot about the middle of the
            // logo, so logoBox is centred on the origin.
            g.TranslateTransform(left + box / 2f, top + box / 2f);
            g.RotateTransform(-2f);
            var logoBox = new RectangleF(-box / 2f, -box / 2f, box, box);
            float off = Ui.F(4f);
            // The shadow is filled before the logo and offset down and right, so the logo covers
            // all of it but an L-shaped edge. It tilts with the box.
            using (var shadow = new SolidBrush(P.Ink)) g.FillRectangle(shadow, logoBox.X + off, logoBox.Y + off, logoBox.Width, logoBox.Height);
            if (Logo != null) g.DrawImage(Logo, logoBox);
            else using (var b = new SolidBrush(P.Red)) g.FillRectangle(b, logoBox);
            // The frame pen is never thinner than 2 px, so the outline survives small scale
            // factors.
            using (var frame = new Pen(P.Ink, Math.Max(2f, Ui.F(3f)))) g.DrawRectangle(frame, logoBox.X, logoBox.Y, logoBox.Width, logoBox.Height);
            g.Restore(st);

            // The text column starts 17 units past the logo's unrotated right edge, which leaves
            // room for the corners the tilt pushes outward.
            float x = left + box + Ui.F(17f);
            Font kicker = Fonts.Get(Face.BodyHeavy, 9f);
            Ui.Tracked(g, "COMPANION APP FOR AZIMUTH / UNOFFICIAL", kicker, P.Red, x, Ui.F(25f), Ui.F(1.8f));

            Font title = Fonts.Get(Face.Black, 46f);
            // Draw the ink word, then red "MAPPER." right after it.
            float wInk = Ui.Text(g, "AZIMUTH ", title, P.Ink, new RectangleF(x, Ui.F(34f), Ui.F(600), Ui.F(36)), HAlign.Left);
            // "MAPPER." starts at the width returned for "AZIMUTH ", so the two colored runs abut,
            // with the space coming from the first run.
            Ui.Text(g, "MAPPER.", title, P.Red, new RectangleF(x + wInk, Ui.F(34f), Ui.F(400), Ui.F(36)), HAlign.Left);

            Font sub = Fonts.Get(Face.BodyMedium, 10f);
            Ui.Text(g, "YOUR KEYBOARD. YOUR MOUSE. YOUR CONTROLLER.", sub, P.Muted, new RectangleF(x + Ui.F(1), Ui.F(74f), Ui.F(400), Ui.F(14)), HAlign.Left, true);
        }
    }

    /// The ON/OFF + status strip directly beneath the masthead.
    internal sealed class NavStrip : Widget
    {
        /// <summary>
        /// Raised only on a left-button release inside toggleRect while CanToggle is true.
        /// </summary>
        public event EventHandler ToggleClicked;
        public bool On = true;
        /// <summary>
        /// While false, the pill always reads OFF and stays inert, whatever On holds.
        /// </summary>
        public bool CanToggle = true;
        public string Status = "";
        /// <summary>
        /// Color.Empty means no dot is drawn.
        /// </summary>
        public Color StatusDot = Color.Empty;

        public NavStrip()
        {
            Backdrop = () => Theme.P.NavBg;
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Set in Draw, so hit-testing follows the last painted layout. Before the first paint it
        /// is empty and no click lands.
        /// </summary>
        RectangleF toggleRect;

        protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cursor = CanToggle && toggleRect.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Acting on release rather than press, and only on the left button.
            if (e.Button == System.Windows.Forms.MouseButtons.Left && CanToggle && toggleRect.Contains(e.Location))
                ToggleClicked?.Invoke(this, EventArgs.Empty);
        }

        protected override void Draw(Graphics g)
        {
            Palette P = Theme.P;
            // Dark mode gets a hairline along the bottom edge.
            if (P.IsDark) Ui.Fill(g, new RectangleF(0, Height - Ui.F(1f), Width, Ui.F(1f)), P.LineSoft);
            float cy = Height / 2f;
            Font onF = Fonts.Get(Face.Black, 15f);
            Font bodyF = Fonts.Get(Face.ExtraBold, 13f);
            float x = Ui.F(24f);
            // CanToggle false takes precedence over On.
            string onT = !CanToggle ? "OFF" : (On ? "ON" : "OFF");
            float pillW = Ui.Width(g, onT, onF) + Ui.F(16f);
            var pill = new RectangleF(x, cy - Ui.F(12), pillW, Ui.F(24));
            bool hot = CanToggle && Hover;
            // An active ON pill is red, or deeper red while hovered. OFF or disabled blends the
            // strip colors, 22% toward the text, or 35% when hovered. hot needs CanToggle, so a
            // disabled pill never reacts to hover.
            Ui.Fill(g, pill, CanToggle && On ? (hot ? P.RedDeep : P.Red) : Theme.Mix(P.NavBg, P.NavText, hot ? 0.35f : 0.22f));
            Ui.Text(g, onT, onF, CanToggle && On ? P.OnRed : P.NavText, pill, HAlign.Center);

            string msg = !CanToggle ? "NO CONTROLLER YET" : (On ? "SENDING TO GAME  ·  F8 PAUSES" : "PAUSED  ·  F8 RESUMES");
            float textX = pill.Right + Ui.F(10f);
            float after = Ui.Tracked(g, msg, bodyF, P.NavText, textX, cy, Ui.F(1f));
            // The click target covers the state label too — a bare pill is a small thing to miss.
            toggleRect = new RectangleF(pill.X - Ui.F(4f), 0, pill.Width + after + Ui.F(18f), Height);

            // Centered route line.
            Font routeF = Fonts.Get(Face.Bold, 13f);
            // These calls, at 0,0 with the trailing true, are used only for their widths.
            float aw = Ui.Tracked(g, "KEYBOARD IN. ", routeF, P.NavText, 0, 0, Ui.F(1.2f), true);
            float bw = Ui.Tracked(g, "XBOX OUT.", routeF, P.Yellow, 0, 0, Ui.F(1.2f), true);
            // The route line is centred on the whole strip, not on the space right of the toggle.
            float rx = (Width - aw - bw) / 2f;
            // It is dropped entirely, never clipped, when it would start within 20 of the toggle
            // target.
            if (rx > toggleRect.Right + Ui.F(20f))
            {
                Ui.Tracked(g, "KEYBOARD IN. ", routeF, Theme.Alpha(P.NavText, 170), rx, cy, Ui.F(1.2f));
                Ui.Tracked(g, "XBOX OUT.", routeF, P.Yellow, rx + aw + Ui.F(1.2f), cy, Ui.F(1.2f));
            }

            // Right: status dot + status text.
            Font smallF = Fonts.Get(Face.BodyHeavy, 10f);
            float sw = Ui.Tracked(g, Status, smallF, P.NavText, 0, 0, Ui.F(0.6f), true);
            float rightEdge = Width - Ui.F(24f);
            // The status text is right-aligned 24 from the edge.
            float sx = rightEdge - sw;
            Ui.Tracked(g, Status, smallF, P.NavText, sx, cy, Ui.F(0.6f));
            if (!StatusDot.IsEmpty)
            {
                float d = Ui.F(8f);
                // The dot sits 8 left of the text. It is outlined in NavText, so any StatusDot
                // color stands out against the strip.
                using (var b = new SolidBrush(StatusDot)) g.FillEllipse(b, sx - d - Ui.F(8f), cy - d / 2f, d, d);
                using (var p = new Pen(P.NavText, Math.Max(1f, Ui.F(1f))))
                    g.DrawEllipse(p, sx - d - Ui.F(8f), cy - d / 2f, d, d);
            }
        }
    }

    /// The status strip along the bottom of the Remap tab: legend + input state.
    internal sealed class CaptionBar : Widget
    {
        public CaptionBar()
        {
            Backdrop = () => Theme.P.PanelTint;
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Each pair is the key-cap labels (Key) followed by one caption (Value), drawn in list
        /// order.
        /// </summary>
        public List<KeyValuePair<string[], string>> Legend = new List<KeyValuePair<string[], string>>();
        public string State = "INPUT IDLE";
        /// <summary>
        /// Color.Empty means no dot is drawn.
        /// </summary>
        public Color StateDot = Color.Empty;

        protected override void Draw(Graphics g)
        {
            Palette P = Theme.P;
            Ui.Fill(g, new RectangleF(0, 0, Width, Math.Max(1.5f, Ui.F(2f))), P.Ink);
            // Nudged 1 below centre to offset the rule along the top.
            float cy = Height / 2f + Ui.F(1f);

            Font leg = Fonts.Get(Face.BodyHeavy, 10f);
            float x = Ui.F(14f);

            // State words: size to what's left of the window rather than bleeding past the edge.
            Font stateF = Fonts.Get(Face.BodyHeavy, 10f);
            float stateW = Ui.Tracked(g, State, stateF, P.Ink, 0, 0, Ui.F(0.4f), true);
            // The state text may take at most 48% of the width, e.g. 288 of a 600-wide bar. Longer
            // text goes into a box of that width via Ui.Text.
            float maxState = Width * 0.48f;
            // Right-aligned 14 from the edge, using the capped width.
            float sx = Width - Ui.F(14f) - Math.Min(stateW, maxState);
            if (stateW > maxState)
                Ui.Text(g, State, stateF, P.Ink, new RectangleF(sx, cy - Ui.F(8), maxState, Ui.F(16)), HAlign.Left, true);
            else
                Ui.Tracked(g, State, stateF, P.Ink, sx, cy, Ui.F(0.4f));
            if (!StateDot.IsEmpty)
                using (var b = new SolidBrush(StateDot)) g.FillEllipse(b, sx - Ui.F(14), cy - Ui.F(3.5f), Ui.F(7f), Ui.F(7f));

            // Legend pairs, left to right — stopping at the first pair that would run past the
            // state words.
            float xLimit = sx - Ui.F(24f);
            foreach (var pair in Legend)
            {
                // The whole pair is measured first, so it is drawn either complete or not at all.
                float w = Ui.F(8f);
                foreach (var k in pair.Key) w += Ui.Kbd(g, k, 0, 0, 0, true) + Ui.F(4f);
                w += Ui.Tracked(g, pair.Value, leg, P.Ink, 0, 0, Ui.F(0.3f), true);
                // break, not continue: once one pair does not fit, every later pair is skipped,
                // even a shorter one.
                if (x + w > xLimit) break;
                foreach (var k in pair.Key) x += Ui.Kbd(g, k, x, cy, Ui.F(19f)) + Ui.F(4f);
                x += Ui.F(3f);
                x += Ui.Tracked(g, pair.Value, leg, P.Ink, x, cy, Ui.F(0.3f)) + Ui.F(14f);
            }
        }
    }

    /// The status banner: bold headline + note + up to two action buttons.
    internal sealed class StatusBanner : Surface
    {
        public StatusBanner()
        {
            // Both buttons paint the banner color behind themselves, so they blend into it.
            Primary.Backdrop = Secondary.Backdrop = () => Theme.P.BannerBg;
            Controls.Add(Primary); Controls.Add(Secondary);
        }

        public readonly ToolButton Primary = new ToolButton { Style = BtnStyle.BannerPrimary };
        public readonly ToolButton Secondary = new ToolButton { Style = BtnStyle.BannerSecondary, Text = "Try again" };
        public string Bold = "";
        public string Rest = "";

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // The 1-unit drop matches the 1-unit drop of cy in Draw, so buttons and text share a
            // centre line.
            int h = Ui.Px(26f), y = (Height - h) / 2 + Ui.Px(1f);
            int secondaryW = Ui.Px(84f), primaryW = Primary.Visible ? Ui.Px(118f) : 0;
            Secondary.Bounds = new Rectangle(Width - Ui.Px(12f) - secondaryW, y, secondaryW, h);
            // Secondary is pinned 12 from the right edge. Primary goes 6 to its left only while
            // visible; a hidden Primary keeps its old bounds.
            if (Primary.Visible) Primary.Bounds = new Rectangle(Secondary.Left - Ui.Px(6f) - primaryW, y, primaryW, h);
        }

        protected override void Draw(Graphics g)
        {
            Palette P = Theme.P;
            Ui.Fill(g, ClientRectangle, P.BannerBg);
            Ui.Fill(g, new RectangleF(0, 0, Width, Math.Max(1.5f, Ui.F(2f))), P.Ink);
            float cy = Height / 2f + Ui.F(1f);

            float s = Ui.F(7f);
            // A diamond centred at x = 20, each point 7 from the centre.
            PointF[] pts = new[] { new PointF(Ui.F(20), cy - s), new PointF(Ui.F(20) + s, cy), new PointF(Ui.F(20), cy + s), new PointF(Ui.F(20) - s, cy) };
            using (var b = new SolidBrush(P.Red)) g.FillPolygon(b, pts);
            using (var e = new Pen(P.Ink, Math.Max(1.5f, Ui.F(2f)))) g.DrawPolygon(e, pts);

            float tx = Ui.F(36f);
            // Text stops 10 short of the leftmost visible button.
            float availEnd = (Primary.Visible ? Primary.Left : Secondary.Left) - Ui.F(10f);
            Font bold = Fonts.Get(Face.BodyHeavy, 10.5f);
            Font rest = Fonts.Get(Face.BodyMedium, 10.5f);
            // The trailing space is part of bw, so Rest starts after a gap.
            float bw = Ui.Width(g, Bold.ToUpperInvariant() + " ", bold);
            // The bold run is clamped to the room available.
            Ui.Text(g, Bold.ToUpperInvariant() + " ", bold, P.Ink, new RectangleF(tx, cy - Ui.F(8), Math.Min(bw, availEnd - tx), Ui.F(16)), HAlign.Left, true);
            // Rest is drawn only when the bold run leaves room for it.
            if (bw < availEnd - tx)
                Ui.Text(g, Rest, rest, P.Ink, new RectangleF(tx + bw, cy - Ui.F(8), availEnd - tx - bw, Ui.F(16)), HAlign.Left, true);
        }
    }

    /// The Bindings tab's hero line.
    internal sealed class BindingsHero : Widget
    {
        public BindingsHero()
        {
            Backdrop = () => Theme.P.HeroBg;
            Cursor = Cursors.Default;
        }

        protected override void Draw(Graphics g)
        {
            Palette P = Theme.P;
            Ui.Fill(g, new RectangleF(0, Height - Math.Max(1.5f, Ui.F(2f)), Width, Math.Max(1.5f, Ui.F(2f))), P.Ink);
            Font heroF = Fonts.Get(Face.ExtraBold, 20f);
            // The returned width places the red run right after the ink run.
            float w = Ui.Text(g, "YOUR KEYS. ", heroF, P.Ink, new RectangleF(Ui.F(14), Ui.F(9), Ui.F(300), Ui.F(20)), HAlign.Left);
            Ui.Text(g, "YOUR RULES.", heroF, P.Red, new RectangleF(Ui.F(14) + w, Ui.F(9), Ui.F(300), Ui.F(20)), HAlign.Left);
            Font p = Fonts.Get(Face.Body, 10.5f);
            Ui.Wrapped(g, "Click a box, then press any key, mouse button or wheel button. Right-click a box to clear it. Click anywhere else to cancel.", p, P.HelpText,
                new RectangleF(Ui.F(14), Ui.F(33), Width - Ui.F(28), Height), 1.4f);
        }
    }

    /// The Bindings tab's bottom bar: revert + save.
    internal sealed class BindingsBottom : Surface
    {
        public readonly ToolButton Revert = new ToolButton { Style = BtnStyle.Small, Text = "Revert" };
        public readonly ToolButton SaveChanges = new ToolButton { Style = BtnStyle.SmallStrong, Text = "Save changes", TrailingArrow = true };
        public string Message = "";

        public BindingsBottom()
        {
            Revert.Backdrop = SaveChanges.Backdrop = () => Theme.P.PanelTint;
            Controls.Add(Revert); Controls.Add(SaveChanges);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            int h = Ui.Px(32f), y = (Height - h) / 2 + Ui.Px(1f);
            int saveW = Ui.Px(140f), revW = Ui.Px(84f);
            // Save changes is pinned 13 from the right, with Revert 7 to its left.
            SaveChanges.Bounds = new Rectangle(Width - Ui.Px(13f) - saveW, y, saveW, h);
            Revert.Bounds = new Rectangle(SaveChanges.Left - Ui.Px(7f) - revW, y, revW, h);
        }

        protected override void Draw(Graphics g)
        {
            Palette P = Theme.P;
            Ui.Fill(g, ClientRectangle, P.PanelTint);
            float rule = Math.Max(2f, Ui.F(3f));
            Ui.Fill(g, new RectangleF(0, 0, Width, rule), P.Ink);
            // Starting at 13 with width Revert.Left - 24, the message ends 11 short of Revert.
            RectangleF msg = new RectangleF(Ui.F(13), Ui.F(10), Revert.Left - Ui.F(24), Height - Ui.F(12));
            Font mf = Fonts.Get(Face.BodyMedium, 10f);
            // The clip keeps wrapped lines that overflow the box off the rule and buttons. It is
            // reset afterward so later drawing is unaffected.
            using (var region = new Region(msg))
            {
                g.Clip = region;
                Ui.Wrapped(g, Message, mf, P.Muted, msg, 1.35f);
                g.ResetClip();
            }
        }
    }

    /// The footer: version string on the left, red-ruled tagline centred, About / Changelog on the right.
    internal sealed class FooterBar : Surface
    {
        public FooterBar()
        {
            Controls.Add(About); Controls.Add(Changelog);
        }

        public readonly ToolButton About = new ToolButton { Style = BtnStyle.Footer, Text = "About" };
        public readonly ToolButton Changelog = new ToolButton { Style = BtnStyle.Footer, Text = "Changelog" };

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            int h = Ui.Px(24f), y = (Height - h) / 2 + Ui.Px(1f);
            int changelogW = Ui.Px(96f), aboutW = Ui.Px(70f);
            // Changelog is pinned 22 from the right, with About 6 to its left.
            Changelog.Bounds = new Rectangle(Width - Ui.Px(22f) - changelogW, y, changelogW, h);
            About.Bounds = new Rectangle(Changelog.Left - Ui.Px(6f) - aboutW, y, aboutW, h);
        }

        protected override void Draw(Graphics g)
        {
            // The bar's surface is always paper, so it reads in either theme.
            Palette P = Theme.P;
            Ui.Fill(g, ClientRectangle, P.Paper);
            Ui.Fill(g, new RectangleF(0, 0, Width, Math.Max(2f, Ui.F(3f))), P.Ink);
            float cy = Height / 2f + Ui.F(1f);

            Font f = Fonts.Get(Face.BodyHeavy, 9.5f);
            float x = Ui.F(22f);
            // x advances by the drawn width, so the muted suffix follows directly.
            x += Ui.Tracked(g, "AZIMUTH MAPPER", f, P.Ink, x, cy, Ui.F(0.4f));
            Ui.Tracked(g, "  /  V1.3  “FULL LOCK”", f, P.Muted, x, cy, Ui.F(0.4f));

            string mid = "UNOFFICIAL COMPANION APP FOR AZIMUTH";
            float midW = Ui.Tracked(g, mid, f, P.Muted, 0, 0, Ui.F(0.4f), true);
            // Centred on the whole bar, regardless of the left text or the buttons.
            float midX = (Width - midW) / 2f;
            Ui.Tracked(g, mid, f, P.Muted, midX, cy, Ui.F(0.4f));
            float dash = Ui.F(22f), rule = Math.Max(1.5f, Ui.F(2f));
            // The dashes are 22 long. The left one ends 8 before the text (30 - 22), and the right
            // one starts 8 after it.
            Ui.Fill(g, new RectangleF(midX - Ui.F(30), cy - Ui.F(1), dash, rule), P.Red);
            Ui.Fill(g, new RectangleF(midX + midW + Ui.F(8), cy - Ui.F(1), dash, rule), P.Red);
        }
    }
}
