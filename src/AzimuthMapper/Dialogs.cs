/*
 * Shows themed modal cards over a window: a text prompt, a yes/no confirmation, and an information
 * table with an optional second button. Each public entry fills a ModalCard.Spec and passes it to
 * Run. Run first shows a translucent DimForm over the owner's client area, then shows the card
 * modally above it, and closes the dim when the card returns. The card lays itself out once at
 * construction and paints from the positions it stored. It reports back through its DialogResult
 * and, for prompts, through the cleaned and validated text in Spec.Result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AzimuthMapper
{
    /// <summary>
    /// One label/value line of an Info card: the label is drawn uppercase in a left column (a null
    /// label as empty) and the text wraps in the column beside it.
    /// </summary>
    internal sealed class InfoRow
    {
        public string Label;
        public string Text;
        public InfoRow(string label, string text) { Label = label; Text = text; }
    }

    /// <summary>
    /// Each call blocks until its card closes, and positions both the dim layer and the card from
    /// the owner's client rectangle in screen coordinates.
    /// </summary>
    internal static class Dialogs
    {
        /// <summary>Name prompt; returns the accepted text, or null when cancelled.</summary>
        public static string Ask(Form owner, string kicker, string title, string body,
            string initial, string placeholder, string confirm, Func<string, string> validate)
        {
            // Prompts get a trailing arrow on the confirm button and a validator that can keep the
            // card open: it returns null to accept the cleaned text, or a message to show.
            var spec = new ModalCard.Spec
            {
                Kicker = kicker, Title = title, Body = body, HasInput = true,
                Initial = initial, Placeholder = placeholder, Confirm = confirm,
                Cancel = "Cancel", Validate = validate, Width = 470f,
            };
            // Result is set only when input is accepted, so cancel, Escape or closing the card all
            // yield null.
            return Run(owner, spec) == DialogResult.OK ? spec.Result : null;
        }

        public static bool Confirm(Form owner, string kicker, string title, string body, string confirm, string cancel = "Cancel")
        {
            // With no input box, only the confirm button or Return give OK and so true; the cancel
            // button or Escape give false.
            var spec = new ModalCard.Spec { Kicker = kicker, Title = title, Body = body, Confirm = confirm, Cancel = cancel, Width = 470f };
            return Run(owner, spec) == DialogResult.OK;
        }

        /// <summary>Card with labelled rows; returns true when the optional extra button was pressed.</summary>
        public static bool Info(Form owner, string kicker, string title, string body, List<InfoRow> rows,
            string extraButton = null, int width = 600)
        {
            // The cancel slot doubles as the extra button: a null extraButton means no second
            // button is built, and CancelIsExtra makes that button close with Retry instead of
            // Cancel.
            var spec = new ModalCard.Spec
            {
                Kicker = kicker, Title = title, Body = body, Rows = rows,
                Confirm = "Close", Cancel = extraButton, CancelIsExtra = extraButton != null, Width = width,
            };
            // Close and Return give OK and Escape gives Cancel, so only the extra button can
            // produce Retry and hence true.
            return Run(owner, spec) == DialogResult.Retry;
        }

        /// <summary>
        /// The dim is shown first so that it lies between the owner and the card, and the card is
        /// shown modally with the dim as its owner. Once the card returns, the dim is closed and
        /// the owner is reactivated so focus goes back to it.
        /// </summary>
        static DialogResult Run(Form owner, ModalCard.Spec spec)
        {
            using (var dim = new DimForm(owner))
            using (var card = new ModalCard(spec))
            {
                dim.Show(owner);
                Rectangle r = owner.RectangleToScreen(owner.ClientRectangle);
                card.StartPosition = FormStartPosition.Manual;
                // The card is centred on the owner's client area but kept at least 20 scaled px
                // below its top. With the client at screen (100, 50), 1000 by 700, a 470 by 300
                // card lands at (365, 250); a 900-high card would get a negative offset, so it is
                // pinned at y 70 when Px(20) is 20.
                card.Location = new Point(r.X + (r.Width - card.Width) / 2, r.Y + Math.Max(Ui.Px(20f), (r.Height - card.Height) / 2));
                DialogResult result = card.ShowDialog(dim);
                dim.Close();
                owner.Activate();
                return result;
            }
        }
    }

    /// <summary>Non-interactive dim layer the size of the owner, shown before the card.</summary>
    internal sealed class DimForm : Form
    {
        /// <summary>
        /// The dim appears without taking activation, so focus stays where it was until the modal
        /// card takes it.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        public DimForm(Form owner)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(14, 12, 10);
            // A near-black layer at 62% opacity in dark themes and 55% otherwise.
            Opacity = Theme.P.IsDark ? 0.62 : 0.55;
            // Covers exactly the owner's client area in screen coordinates, the same rectangle Run
            // centres the card in.
            Bounds = owner.RectangleToScreen(owner.ClientRectangle);
        }
    }

    /// <summary>The card itself: ink border, offset red shadow, kicker, title, and right-aligned buttons
    /// with confirm last.</summary>
    internal sealed class ModalCard : Form
    {
        /// <summary>
        /// Carries the card's inputs in and, for prompts, the accepted text back out through
        /// Result. Width is in unscaled units; Measure scales it.
        /// </summary>
        internal sealed class Spec
        {
            public string Kicker = "";
            public string Title = "";
            public string Body = "";
            public bool HasInput;
            public string Initial = "";
            public string Placeholder = "";
            public string Confirm = "OK";
            public string Cancel = "Cancel";
            public bool CancelIsExtra;
            public float Width = 470f;
            public List<InfoRow> Rows;
            public Func<string, string> Validate;
            /// <summary>
            /// Written only by Accept after validation passes; stays null otherwise.
            /// </summary>
            public string Result;
        }

        readonly Spec spec;
        readonly TextBox input;
        readonly ToolButton ok, cancel;
        /// <summary>
        /// Layout positions in client pixels, computed once by Measure and read by OnPaint. rowsH
        /// is the full table height and rowsViewH the visible part of it.
        /// </summary>
        float bodyY, bodyH, rowsY, rowsH, rowsViewH, inputY, errorY, buttonsY;
        /// <summary>
        /// How far the table is scrolled, kept between 0 and rowsH minus rowsViewH by OnMouseWheel.
        /// </summary>
        float rowsScroll;
        /// <summary>
        /// Edit-control message that sets the grey hint text shown while the box is empty.
        /// </summary>
        const int EM_SETCUEBANNER = 0x1501;
        /// <summary>
        /// shadow is the width of the offset strip along the right and bottom edges; border is the
        /// card outline, at least 3 px.
        /// </summary>
        readonly int shadow, border;

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);

        /// <summary>
        /// The card proper, leaving out the shadow strip that the form's size and region add on the
        /// right and bottom.
        /// </summary>
        RectangleF Card { get { return new RectangleF(0f, 0f, Width - shadow, Height - shadow); } }

        public ModalCard(Spec s)
        {
            spec = s;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            KeyPreview = true;
            DoubleBuffered = true;
            BackColor = Theme.P.Ivory;
            // Sizes are computed through Ui.F and Ui.Px, so WinForms' own auto-scaling is off and
            // the form keeps the size Measure gives it.
            AutoScaleMode = AutoScaleMode.None;
            shadow = Ui.Px(10f);
            border = Math.Max(3, Ui.Px(4f));
            // Repaints the whole card on resize, because the shadow and border depend on the full
            // size.
            SetStyle(ControlStyles.ResizeRedraw, true);

            // The confirm button always exists and always goes through Accept, so input is
            // validated whether it is clicked or Return is pressed.
            ok = new ToolButton { Style = BtnStyle.ModalConfirm, Text = s.Confirm, TrailingArrow = s.HasInput };
            ok.Backdrop = () => Theme.P.Ivory;
            ok.LeftClicked += delegate { Accept(); };
            Controls.Add(ok);

            // A null or empty Cancel label means no second button; Measure then skips placing it.
            if (!string.IsNullOrEmpty(s.Cancel))
            {
                cancel = new ToolButton { Style = BtnStyle.Modal, Text = s.Cancel };
                cancel.Backdrop = () => Theme.P.Ivory;
                // The second button never runs validation. It closes with Retry when it is an Info
                // card's extra button, and with Cancel otherwise.
                cancel.LeftClicked += delegate { DialogResult = s.CancelIsExtra ? DialogResult.Retry : DialogResult.Cancel; Close(); };
                Controls.Add(cancel);
            }

            if (s.HasInput)
            {
                // Typing is capped at 40 characters before cleaning and validation.
                input = new TextBox
                {
                    BorderStyle = BorderStyle.None,
                    BackColor = Theme.P.Paper,
                    ForeColor = Theme.P.Ink,
                    Font = Fonts.Get(Face.BodyHeavy, 15f),
                    Text = s.Initial ?? "",
                    MaxLength = 40,
                };
                // Any edit clears a shown validation message so it does not linger over corrected
                // text; the card repaints only when there was a message.
                input.TextChanged += delegate { if (error.Length > 0) { error = ""; Invalidate(); } };
                Controls.Add(input);
            }

            // Runs last because it sets the bounds of the buttons and input box created above.
            Measure();
        }

        float Pad { get { return Ui.F(28f); } }
        /// <summary>
        /// Current validation message, drawn under the input box; empty means none.
        /// </summary>
        string error = "";
        /// <summary>
        /// Title size in points, chosen by Measure and reused by OnPaint.
        /// </summary>
        float titleSize = 38f;

        /// <summary>Size the card to its content (height grows with rows / input), then place the buttons
        /// at the right and the input box.</summary>
        void Measure()
        {
            float w = Ui.F(spec.Width);
            // A throwaway 1×1 bitmap gives a Graphics to measure with before the form has a
            // handle.
            using (var probe = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(probe))
            {
                Ui.Prepare(g);
                // Text width is the card width minus padding on both sides and minus the shadow
                // strip.
                float inner = w - Pad * 2f - shadow;
                float y = Pad;
                // Room for the kicker line, matching the 24 units OnPaint advances after drawing
                // it.
                y += Ui.F(14f) + Ui.F(10f);
                titleSize = 40f;
                while (titleSize > 22f && Ui.Width(g, spec.Title.ToUpperInvariant(), Fonts.Get(Face.Black, titleSize)) > inner) titleSize -= 1f;
                // The title box is 0.92 of the font size tall, the same height OnPaint draws it
                // in.
                y += Ui.F(titleSize * 0.92f) + Ui.F(14f);
                bodyY = y;
                // The body wraps at the text width inside a 9999-high box, so only width limits
                // it. With no body it takes no height and OnPaint skips it.
                bodyH = string.IsNullOrEmpty(spec.Body) ? 0f : Ui.Wrapped(g, spec.Body, Fonts.Get(Face.Body, 13f), Color.Black, new RectangleF(0f, 0f, inner, 9999f), 1.5f, true);
                y += bodyH;
                if (spec.Rows != null && spec.Rows.Count > 0)
                {
                    y += Ui.F(12f);
                    rowsY = y;
                    rowsH = RowsHeight(g, inner, true);
                    // The table shows at most 560 scaled px and anything taller scrolls: with 800
                    // px of rows, rowsViewH is 560 and the scroll range is 240.
                    float cap = Ui.F(560f);
                    rowsViewH = Math.Min(rowsH, cap);
                    y += rowsViewH;
                }
                // With input the layout adds a gap, the 46-high box frame, and 24 for the error
                // line, which starts 4 below the frame. Without input there is a plain gap above
                // the buttons.
                if (spec.HasInput) { y += Ui.F(14f); inputY = y; y += Ui.F(46f); errorY = y + Ui.F(4f); y += Ui.F(24f); }
                else y += Ui.F(22f);
                buttonsY = y;
                // The form height adds the shadow strip here. The width already counts it, which
                // is why inner subtracted it.
                y += Ui.F(42f) + Pad;
                Size = new Size((int)w, (int)y + shadow);
            }

            RectangleF r = Card;
            int bh = Ui.Px(42f);
            // The confirm button is at least 110 px wide: otherwise 40 of padding plus its
            // uppercase label width, plus 18 for the arrow on prompts.
            int cw = Math.Max(Ui.Px(110f), Ui.Px(40f) + (int)MeasureLabel(spec.Confirm, 17f) + (spec.HasInput ? Ui.Px(18f) : 0));
            // Right-aligned to the card's inner edge with confirm last; the second button sits 10
            // px to its left.
            ok.Bounds = new Rectangle((int)(r.Right - Pad - cw), (int)buttonsY, cw, bh);
            if (cancel != null)
            {
                int xw = Math.Max(Ui.Px(96f), Ui.Px(36f) + (int)MeasureLabel(spec.Cancel, 17f));
                cancel.Bounds = new Rectangle(ok.Left - Ui.Px(10f) - xw, (int)buttonsY, xw, bh);
            }
            if (input != null)
            {
                int h = input.PreferredHeight;
                // The borderless TextBox sits inside the painted 46-high frame, inset 12 on each
                // side and centred vertically by its own preferred height.
                input.Bounds = new Rectangle((int)(Pad + Ui.F(12f)), (int)(inputY + (Ui.F(46f) - h) / 2f), (int)(r.Width - Pad * 2f - Ui.F(24f)), h);
            }
            // The window shape is the card joined with a copy offset by the shadow. The form
            // therefore covers card plus shadow, and the top-right and bottom-left notches lie
            // outside the window.
            var region = new Region(new Rectangle(0, 0, Width - shadow, Height - shadow));
            region.Union(new Rectangle(shadow, shadow, Width - shadow, Height - shadow));
            Region = region;
        }

        float MeasureLabel(string s, float size)
        {
            using (var probe = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(probe))
            {
                // Labels are measured uppercase in the ExtraBold face; null counts as empty.
                return Ui.Width(g, (s ?? "").ToUpperInvariant(), Fonts.Get(Face.ExtraBold, size));
            }
        }

        /// <summary>The label/value table; measureOnly walks the same layout without drawing.</summary>
        float RowsHeight(Graphics g, float inner, bool measureOnly, float offsetY = 0f)
        {
            Palette p = Theme.P;
            float labelW = Ui.F(118f);
            // y is relative to the table's top, and offsetY only moves where things are drawn. The
            // returned height is therefore the same in both modes, so Measure's viewport fits what
            // OnPaint draws.
            float y = 0f;
            Font lab = Fonts.Get(Face.ExtraBold, 13.5f);
            Font val = Fonts.Get(Face.Body, 12.5f);
            foreach (InfoRow row in spec.Rows)
            {
                float rowTop = y;
                y += Ui.F(9f);
                // Values wrap in the column right of the 118-wide label column.
                float vh = Ui.Wrapped(g, row.Text, val, p.Muted, new RectangleF(Pad + labelW, offsetY + y, inner - labelW, 9999f), 1.5f, measureOnly);
                if (!measureOnly)
                {
                    // Each row starts with a separator line across the text width, at least 1 px
                    // thick.
                    Ui.Fill(g, new RectangleF(Pad, offsetY + rowTop, inner, Math.Max(1f, Ui.F(1f))), p.LineSoft);
                    Ui.Text(g, (row.Label ?? "").ToUpperInvariant(), lab, p.Ink, new RectangleF(Pad, offsetY + y - Ui.F(2f), labelW - Ui.F(10f), Ui.F(18f)), HAlign.Left, true);
                }
                // A row is at least as tall as a label line: at unit scale a value measuring 12 px
                // still gives 9 + 18 + 5 = 32 px.
                y += Math.Max(vh, Ui.F(18f)) + Ui.F(5f);
            }
            return y;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (input != null)
            {
                // The hint needs the window handle, so it is set once the form is shown. wParam 1
                // keeps it visible while the box has focus, and a failure just leaves no hint.
                try { SendMessage(input.Handle, EM_SETCUEBANNER, (IntPtr)1, spec.Placeholder ?? ""); } catch (Exception) { }
                input.Focus();
                // Selecting all lets typing replace the initial text at once.
                input.SelectAll();
            }
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Return goes through Accept and its validation; returning true stops further key
            // handling.
            if (keyData == Keys.Return) { Accept(); return true; }
            // Escape always means Cancel, even on an Info card with an extra button.
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            return base.ProcessDialogKey(keyData);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (rowsH > rowsViewH)
            {
                // One notch (Delta 120) scrolls 60 scaled px, so a downward notch from 0 gives 60.
                // The result is clamped to the scroll range at both ends.
                rowsScroll = Math.Max(0f, Math.Min(rowsH - rowsViewH, rowsScroll - e.Delta / 120f * Ui.F(60f)));
                Invalidate();
            }
        }

        void Accept()
        {
            if (spec.HasInput)
            {
                // The validator checks, and the caller receives, the cleaned name rather than the
                // raw box text.
                string name = Keymap.CleanName(input.Text);
                string message = spec.Validate == null ? null : spec.Validate(name);
                // Any non-null message keeps the card open, shows the message under the box and
                // returns focus to it.
                if (message != null)
                {
                    error = message;
                    Invalidate();
                    input.Focus();
                    return;
                }
                spec.Result = name;
            }
            // Cards without input accept straight away.
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Palette p = Theme.P;
            Ui.Prepare(g);
            RectangleF r = Card;
            // The shadow rectangle is filled first and the card box is painted over its top-left
            // part, leaving an offset strip visible on the right and bottom.
            Ui.Fill(g, new RectangleF(shadow, shadow, Width - shadow, Height - shadow), p.Red);
            Ui.Box(g, r, p.Ivory, p.Ink, border);

            // Same text width as Measure's inner, since Card's width is the form width minus the
            // shadow.
            float inner = r.Width - Pad * 2f;
            float y = Pad;
            Ui.Tracked(g, (spec.Kicker ?? "").ToUpperInvariant(), Fonts.Get(Face.BodyHeavy, 11f), p.Red, Pad, y + Ui.F(7f), Ui.F(2f), false);
            y += Ui.F(24f);

            Font title = Fonts.Get(Face.Black, titleSize);
            Ui.Text(g, spec.Title.ToUpperInvariant(), title, p.Ink, new RectangleF(Pad, y, inner, Ui.F(titleSize * 0.92f)), HAlign.Left, false);

            if (bodyH > 0f)
            {
                Ui.Wrapped(g, spec.Body, Fonts.Get(Face.Body, 13f), p.HelpText, new RectangleF(Pad, bodyY, inner, bodyH + 10f), 1.5f, false);
            }

            if (spec.Rows != null && spec.Rows.Count > 0)
            {
                // Clip the table to its viewport and scroll it: the card cannot outgrow the screen otherwise.
                var viewport = new RectangleF(0f, rowsY, r.Width, rowsViewH);
                Region saved = g.Clip;
                g.SetClip(viewport);
                // The table is drawn shifted up by rowsScroll, so scrolled-past rows fall above
                // the viewport and are clipped away.
                RowsHeight(g, inner, false, rowsY - rowsScroll);
                g.Clip = saved;
                saved.Dispose();

                if (rowsH > rowsViewH)
                {
                    // Thumb length is the visible share of the track (at least 24 px) and its
                    // position is the scrolled share of the free track. With 560 of 800 visible
                    // the thumb is 392 long; at scroll 120 of 240 it starts 84 below the track
                    // top.
                    float barH = Math.Max(Ui.F(24f), rowsViewH * rowsViewH / rowsH);
                    float barY = rowsY + (rowsViewH - barH) * (rowsScroll / (rowsH - rowsViewH));
                    // Faint track in ink at alpha 25, 14 px in from the card's right edge, with
                    // the solid thumb drawn over it.
                    Ui.Fill(g, new RectangleF(r.Right - Ui.F(14f), rowsY, Ui.F(4f), rowsViewH), Theme.Alpha(p.Ink, 25));
                    Ui.Fill(g, new RectangleF(r.Right - Ui.F(14f), barY, Ui.F(4f), barH), p.Ink);
                }
            }

            if (input != null)
            {
                // This frame stands in for the TextBox's missing border; Measure placed the box
                // inside it.
                RectangleF box = new RectangleF(Pad, inputY, inner, Ui.F(46f));
                Ui.Box(g, box, p.Paper, p.Ink, Math.Max(1.5f, Ui.F(2f)));
                if (error.Length > 0)
                {
                    Ui.Text(g, error, Fonts.Get(Face.BodyBold, 11.5f), p.Red, new RectangleF(Pad, errorY, inner, Ui.F(16f)), HAlign.Left, true);
                }
            }
        }
    }
}
