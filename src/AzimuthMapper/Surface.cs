/*
 * Supplies the owner-drawn panel base and the numbered section card built on it. Surface turns on
 * user painting and double buffering, prepares each Graphics through Ui.Prepare and passes it to
 * the subclass's Draw. It never erases the background, so each Draw must paint its whole area.
 * Section paints a bordered card whose head bar holds a tilted number tab, the title, and either a
 * pill or a subhead at the right. It exposes Content as the area below the head bar for laying out
 * child controls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AzimuthMapper
{
    /// <summary>A drawn panel: owner-painted and double-buffered.</summary>
    internal abstract class Surface : Panel
    {
        protected Surface()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Never takes keyboard focus, by tabbing or otherwise.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
        }

        protected abstract void Draw(Graphics g);

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Ui.Prepare(g);
            Draw(g);
        }

        protected override void OnPaintBackground(PaintEventArgs e) { }
    }

    /// <summary>A section card: thick ink border, a head bar with a red number tab and the title, and a
    /// content frame below the head bar for its controls.</summary>
    internal sealed class Section : Surface
    {
        public const float HeadH = 46f;
        public const float BorderW = 3f;

        /// <summary>
        /// Border width in pixels, never below 2.
        /// </summary>
        public int B { get { return Math.Max(2, Ui.Px(BorderW)); } }

        /// <summary>The frame where the section's controls live, inset by the border and below the head bar.</summary>
        public Rectangle Content { get { return new Rectangle(B, Ui.Px(HeadH), Width - 2 * B, Height - Ui.Px(HeadH) - B); } }

        public string Number = "01";
        public string Title = "";
        public string Subhead = "";
        public string Pill = "";
        public Color PillDot = Color.Empty;   // when set, the pill leads with a solid dot

        protected override void Draw(Graphics g)
        {
            Palette p = Theme.P;
            Ui.Fill(g, ClientRectangle, p.Ivory);
            int b = B;
            float head = Ui.F(HeadH);
            // An ink bar of border thickness closes off the bottom of the head, leaving head minus
            // b of usable height above it.
            Ui.Fill(g, new RectangleF(0f, head - b, Width, b), p.Ink);
            Ui.Border(g, ClientRectangle, p.Ink, b);

            // number tab, slightly askew, rotated as one so its edge and its digits read together
            Font tabFont = Fonts.Get(Face.Black, 17f);
            float tabW = Ui.Width(g, Number, tabFont) + Ui.F(14f);
            float tabH = Ui.F(26f);
            // The tab's centre sits 14 units plus half its width from the left, midway down the
            // head above the bar.
            float cx = Ui.F(14f) + tabW / 2f;
            float cy = (head - b) / 2f + Ui.F(1f);
            GraphicsState save = g.Save();
            // Translating before rotating tilts the tab about its own middle; Restore undoes both
            // transforms for the rest of the drawing.
            g.TranslateTransform(cx, cy);
            g.RotateTransform(-3f);
            var tab = new RectangleF(-tabW / 2f, -tabH / 2f, tabW, tabH);
            using (var red = new SolidBrush(p.Red)) g.FillRectangle(red, tab);
            using (var pen = new Pen(p.Ink, Math.Max(1.5f, Ui.F(2f)))) g.DrawRectangle(pen, tab.X, tab.Y, tab.Width, tab.Height);
            Ui.Text(g, Number, tabFont, p.OnRed, tab, HAlign.Center, false);
            g.Restore(save);

            Font title = Fonts.Get(Face.Black, 25f);
            float textLeft = Ui.F(14f) + tabW + Ui.F(11f);
            float textRight = Width - Ui.F(14f);

            // right-aligned: the pill, or else the subhead
            if (!string.IsNullOrEmpty(Pill))
            {
                Font pillFont = Fonts.Get(Face.ExtraBold, 11f);
                float dotW = PillDot.IsEmpty ? 0f : Ui.F(13f);
                // Measured first, with the last argument true, to size the pill: tracked text
                // width plus 18 of padding, plus 13 for the dot when one is set.
                float pillW = Ui.Tracked(g, Pill, pillFont, p.Ink, 0f, 0f, Ui.F(1f), true) + Ui.F(18f) + dotW;
                var pr = new RectangleF(textRight - pillW, (head - b) / 2f - Ui.F(11f), pillW, Ui.F(22f));
                Ui.Box(g, pr, p.PillBg, p.Ink, Math.Max(1f, Ui.F(1f)));
                float tx = pr.X + Ui.F(9f);
                if (!PillDot.IsEmpty)
                {
                    using (var dot = new SolidBrush(PillDot)) g.FillEllipse(dot, tx, pr.Y + pr.Height / 2f - Ui.F(4f), Ui.F(8f), Ui.F(8f));
                    tx += dotW;
                }
                Ui.Tracked(g, Pill, pillFont, p.Ink, tx, pr.Y + pr.Height / 2f, Ui.F(1f), false);
                // The title's right limit moves to 10 units left of the pill.
                textRight = pr.X - Ui.F(10f);
            }
            else if (!string.IsNullOrEmpty(Subhead))
            {
                // Reached only when Pill is empty; the subhead is right-aligned and likewise
                // pushes the title's right limit left.
                Font subFont = Fonts.Get(Face.BodyHeavy, 10f);
                float subW = Ui.Tracked(g, Subhead, subFont, p.Muted, 0f, 0f, Ui.F(0.5f), true);
                Ui.Tracked(g, Subhead, subFont, p.Muted, textRight - subW, (head - b) / 2f, Ui.F(0.5f), false);
                textRight -= subW + Ui.F(10f);
            }
            // The title fills the space between the tab and the pill or subhead, across the head
            // height above the ink bar.
            Ui.Text(g, Title.ToUpperInvariant(), title, p.Ink, new RectangleF(textLeft, 0f, textRight - textLeft, head - b), HAlign.Left, true);
        }
    }
}
