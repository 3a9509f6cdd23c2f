/*
 * Custom-painted controls for the mapper window; most derive from Widget and paint in Draw with
 * colours read from Theme.P on every paint, so they follow the theme. ToolButton.Plate draws the
 * shared raised look: an ink shadow offset down and right, and a face that moves onto the shadow
 * while pressed. KeymapPicker and the SliderRow thumb reuse it. Interactive controls keep their
 * own pressed, dragging or hover flags, set in mouse handlers and followed by a repaint, and the
 * value rows offer SetQuietly for updates from code that skip their change events. Toast sizes and
 * clips itself to its message and hides on a timer, and MapperMenuRenderer paints ToolStrip menus
 * in the same palette.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AzimuthMapper
{
    /// <summary>
    /// Selects a ToolButton's metrics and extras in Draw: Chip adds the half-filled disc, Icon
    /// draws a cross instead of text, Footer has no shadow and uses the BodyHeavy face, and
    /// Primary, SmallStrong, ModalConfirm and BannerPrimary fill red.
    /// </summary>
    internal enum BtnStyle { Chip, Tool, Primary, Icon, Small, SmallStrong, Modal, ModalConfirm, BannerPrimary, BannerSecondary, Footer }

    /// <summary>
    /// The window's buttons: an inked plate on a hard offset shadow that sinks into it while pressed.
    /// The strong action is red; the label is uppercase ExtraBold and steps down until it fits.
    /// </summary>
    internal sealed class ToolButton : Widget
    {
        public BtnStyle Style = BtnStyle.Tool;
        /// <summary>
        /// When true, Draw reserves a slot after the label and draws an arrow there with Ui.Arrow.
        /// </summary>
        public bool TrailingArrow;
        /// <summary>
        /// Set by an enabled left press and cleared on release or leave; Draw uses it for the
        /// pressed fill and to sink the face onto the shadow.
        /// </summary>
        bool pressed;

        bool Strong
        {
            // These styles fill red with OnRed text and switch to RedDeep on hover or press,
            // instead of using the Hover and Pressed fills.
            get { return Style == BtnStyle.Primary || Style == BtnStyle.SmallStrong || Style == BtnStyle.ModalConfirm || Style == BtnStyle.BannerPrimary; }
        }

        /// <summary>The plate of a raised control: the shadow, then the face (moved onto the shadow while
        /// pressed); returns the face.</summary>
        internal static RectangleF Plate(Graphics g, RectangleF r, float shadow, Color fill, Color border, float bw, bool pressed)
        {
            // The face is the box minus the shadow on the right and bottom; a 100×40 box with
            // shadow 4 gives a 96×36 face at the origin and a same-size shadow at (4,4).
            var face = new RectangleF(r.X, r.Y, r.Width - shadow, r.Height - shadow);
            if (shadow > 0f)
            {
                // While pressed, the face takes the shadow's place and no shadow is drawn, so the
                // plate looks pushed in while its outer extent stays r.
                if (pressed) face.Offset(shadow, shadow);
                else Ui.Fill(g, new RectangleF(r.X + shadow, r.Y + shadow, face.Width, face.Height), Theme.P.Ink);
            }
            Ui.Box(g, face, fill, border, bw);
            // Callers lay out their contents in the returned face, so labels move with it when
            // pressed.
            return face;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // Draw reads Text, so a new label needs a repaint.
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Disabled buttons never show the pressed state; right and middle presses are ignored.
            if (e.Button == MouseButtons.Left && Enabled) { pressed = true; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Cleared before the base call, which raises LeftClicked through Widget.OnMouseUp, so
            // click handlers already see the released state.
            pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Dragging off the button drops the pressed look; the base Widget handler requests the
            // repaint.
            pressed = false;
            base.OnMouseLeave(e);
        }

        protected override void Draw(Graphics g)
        {
            Palette p = Theme.P;
            float size, bw, shadow, track;
            Face face = Face.ExtraBold;
            // Per-style font size, border width, shadow depth and letter tracking; the default
            // branch covers Tool, Primary, Chip and Icon.
            switch (Style)
            {
                case BtnStyle.Small:
                case BtnStyle.SmallStrong: size = 13f; bw = 2f; shadow = 3f; track = 0.8f; break;
                case BtnStyle.Modal:
                case BtnStyle.ModalConfirm: size = 17f; bw = 2.5f; shadow = 4f; track = 0f; break;
                case BtnStyle.BannerPrimary:
                case BtnStyle.BannerSecondary: size = 12f; bw = 2f; shadow = 2f; track = 0.6f; break;
                case BtnStyle.Footer: size = 9.5f; bw = 1.5f; shadow = 0f; track = 0.6f; face = Face.BodyHeavy; break;
                default: size = 15f; bw = 2.5f; shadow = 4f; track = 1f; break;
            }
            // The border width is kept at 1 or more.
            bw = Math.Max(1f, Ui.F(bw));
            // Disabled buttons get no shadow, so Plate's face fills the whole control.
            shadow = Enabled ? Ui.F(shadow) : 0f;

            Color fill, ink;
            // Colour precedence: disabled first, then the red styles, then Footer, which rests on
            // its Backdrop instead of Ivory, then every other style.
            if (!Enabled) { fill = p.Paper; ink = p.Disabled; }
            else if (Strong) { fill = Hover || pressed ? p.RedDeep : p.Red; ink = p.OnRed; }
            else if (Style == BtnStyle.Footer) { fill = pressed ? p.Pressed : Hover ? p.Hover : Backdrop(); ink = p.Ink; }
            else { fill = pressed ? p.Pressed : Hover ? p.Hover : p.Ivory; ink = p.Ink; }
            // The plate covers the whole client area; r is the face it returns, and the rest of
            // the layout is relative to it.
            RectangleF r = Plate(g, new RectangleF(0f, 0f, Width, Height), shadow, fill, Enabled ? p.Ink : p.Disabled, bw, pressed);
            float cy = r.Y + r.Height / 2f;

            // Icon style draws only the cross and returns before text layout, so its Text is never
            // drawn.
            if (Style == BtnStyle.Icon)
            {
                // a drawn cross: the "×" glyph sits at a different height in every font
                float s = Math.Min(r.Width, r.Height) * 0.17f;
                // The arms reach s, 17% of the face's shorter side, each way from the centre; a
                // 30-wide face gives a cross about 10 across.
                using (var pen = new Pen(ink, Math.Max(1.5f, Ui.F(2.5f))) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    float cx = r.X + r.Width / 2f;
                    g.DrawLine(pen, cx - s, cy - s, cx + s, cy + s);
                    g.DrawLine(pen, cx + s, cy - s, cx - s, cy + s);
                }
                return;
            }

            // A null Text draws as empty, and labels are upper-cased with invariant rules.
            string text = (Text ?? "").ToUpperInvariant();
            // Chip reserves a 13-unit slot for the disc and TrailingArrow a 14-unit slot; each
            // slot brings its own gap, and extra sums them.
            float icon = Style == BtnStyle.Chip ? Ui.F(13f) : 0f;
            float arrow = TrailingArrow ? Ui.F(14f) : 0f;
            float gap = Ui.F(8f);
            float extra = (icon > 0f ? icon + gap : 0f) + (arrow > 0f ? arrow + gap : 0f);
            // Width left for the label after side padding (8 for Footer, 16 otherwise) and after
            // any icon or arrow slots.
            float room = r.Width - Ui.F(Style == BtnStyle.Footer ? 8f : 16f) - extra;
            Font f = Fonts.Get(face, size);
            // The call with its final true argument returns the value used as the label width at
            // this size.
            float tw = Ui.Tracked(g, text, f, ink, 0f, 0f, Ui.F(track), true);
            // Shrinks in half-point steps while the label overflows, stopping at 60% of the style
            // size; a 15-point label tries 14.5, 14 and so on down to 9, and is drawn at 9 if it
            // still does not fit.
            for (float s = size - 0.5f; tw > room && s >= size * 0.6f; s -= 0.5f)
            {
                f = Fonts.Get(face, s);
                tw = Ui.Tracked(g, text, f, ink, 0f, 0f, Ui.F(track), true);
            }
            // Centres the label and its slots together as one block within the face.
            float x = r.X + (r.Width - tw - extra) / 2f;
            if (icon > 0f)
            {
                // half-filled disc: the theme switch
                var disc = new RectangleF(x, cy - icon / 2f, icon, icon);
                // The pie starts at 270° (straight up, with GDI+ angles running clockwise) and
                // sweeps 180°, which fills the right half; the outline then closes the disc.
                using (var b = new SolidBrush(ink)) g.FillPie(b, disc.X, disc.Y, disc.Width, disc.Height, 270f, 180f);
                using (var pen = new Pen(ink, Math.Max(1f, Ui.F(1.5f)))) g.DrawEllipse(pen, disc);
                x += icon + gap;
            }
            // Draws the label from x. The returned advance moves x past the text, so the arrow
            // starts one gap after it.
            x += Ui.Tracked(g, text, f, ink, x, cy + Ui.F(0.5f), Ui.F(track));
            // The arrow is centred in its slot, half the slot width to each side.
            if (arrow > 0f) Ui.Arrow(g, x + gap + arrow / 2f, cy, arrow / 2f, ink, Math.Max(1.5f, Ui.F(2f)), 1);
        }
    }

    /// <summary>The masthead's keymap drop-down: "KEYMAP" over the keymap's name, an optional
    /// "NOT SAVED"/"EDITED" chip and a chevron. The window opens the menu on a click.</summary>
    internal sealed class KeymapPicker : Widget
    {
        /// <summary>
        /// Drawn upper-cased; null draws as empty.
        /// </summary>
        public string KeymapName = "";
        /// <summary>
        /// An empty badge hides the chip; any text becomes a red chip after the name.
        /// </summary>
        public string Badge = "";
        bool pressed;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button shows the pressed plate.
            if (e.Button == MouseButtons.Left) { pressed = true; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void Draw(Graphics g)
        {
            Palette p = Theme.P;
            // The same raised plate as a Tool button with a fixed shadow of 4; r is the face, so
            // the contents sink with it.
            RectangleF r = ToolButton.Plate(g, new RectangleF(0f, 0f, Width, Height), Ui.F(4f),
                pressed ? p.Pressed : Hover ? p.Hover : p.Ivory, p.Ink, Math.Max(1f, Ui.F(2.5f)), pressed);

            // chevron cell at the right, behind an ink rule
            float cell = Ui.F(40f);
            // The chevron cell is the rightmost 40 units of the face, split off by a 2-wide ink
            // rule at its left edge.
            float rx = r.Right - cell;
            Ui.Fill(g, new RectangleF(rx, r.Y, Math.Max(1f, Ui.F(2f)), r.Height), p.Ink);
            // The chevron is a V through three points, s to either side of the centre and s tall.
            float cx = rx + cell / 2f, cy = r.Y + r.Height / 2f, s = Ui.F(5f);
            using (var pen = new Pen(p.Ink, Math.Max(1.5f, Ui.F(2.5f))) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                g.DrawLines(pen, new[] { new PointF(cx - s, cy - s / 2f), new PointF(cx, cy + s / 2f), new PointF(cx + s, cy - s / 2f) });

            float x = r.X + Ui.F(14f);
            // The caption sits at 30% of the face height; the name's centre line is at 66%.
            Ui.Tracked(g, "KEYMAP", Fonts.Get(Face.BodyHeavy, 9f), p.Muted, x, r.Y + r.Height * 0.3f, Ui.F(1.5f));

            float nameY = r.Y + r.Height * 0.66f;
            float right = rx - Ui.F(10f);
            Font chipFont = Fonts.Get(Face.ExtraBold, 10.5f);
            // Chip width is the badge's tracked width plus 6 padding on each side, or zero with no
            // badge.
            float chipW = string.IsNullOrEmpty(Badge) ? 0f : Ui.Tracked(g, Badge, chipFont, p.OnRed, 0f, 0f, Ui.F(0.8f), true) + Ui.F(12f);
            // The name gets the room between the left inset and the chevron rule, minus the chip
            // and its 8-unit gap, so a long name gives way to the badge.
            float nameRoom = right - x - (chipW > 0f ? chipW + Ui.F(8f) : 0f);
            // The returned width nw places the chip just after the drawn name, not at the end of
            // the name's box.
            float nw = Ui.Text(g, (KeymapName ?? "").ToUpperInvariant(), Fonts.Get(Face.ExtraBold, 18f), p.Ink,
                new RectangleF(x, nameY - Ui.F(11f), nameRoom, Ui.F(22f)), HAlign.Left, true);
            if (chipW > 0f)
            {
                var chip = new RectangleF(x + nw + Ui.F(8f), nameY - Ui.F(8.5f), chipW, Ui.F(17f));
                Ui.Box(g, chip, p.Red, p.Ink, Math.Max(1f, Ui.F(1.5f)));
                // The text is inset 6 from the chip's left edge, matching the 12 added to chipW.
                Ui.Tracked(g, Badge, chipFont, p.OnRed, chip.X + Ui.F(6f), chip.Y + chip.Height / 2f + Ui.F(0.5f), Ui.F(0.8f));
            }
        }
    }

    /// <summary>One "Dial it in" switch: title, optional shortcut keycap and a note at the left, the
    /// switch at the right; a click anywhere on the row flips it.</summary>
    internal sealed class SwitchRow : Widget
    {
        public string Title = "";
        public string Key = "";
        public string Note = "";
        public bool First;              // no hairline above the first row
        /// <summary>
        /// Raised only by a click, after Checked has flipped; SetQuietly never raises it.
        /// </summary>
        public event EventHandler CheckedChanged;

        public bool Checked { get; private set; }

        public SwitchRow()
        {
            // Rows sit on the ivory card instead of the default paper backdrop.
            Backdrop = () => Theme.P.Ivory;
        }

        /// <summary>Sets the switch without raising <see cref="CheckedChanged"/>.</summary>
        public void SetQuietly(bool on)
        {
            // An unchanged state causes no repaint.
            if (on == Checked) return;
            Checked = on;
            Invalidate();
        }

        /// <summary>
        /// Widget.OnMouseUp calls this only for an enabled left release inside the row, so the
        /// whole row is the hit target.
        /// </summary>
        protected override void OnLeftClick()
        {
            Checked = !Checked;
            Invalidate();
            // CheckedChanged fires before the base call raises LeftClicked, and both see the new
            // state.
            CheckedChanged?.Invoke(this, EventArgs.Empty);
            base.OnLeftClick();
        }

        protected override void Draw(Graphics g)
        {
            Palette p = Theme.P;
            // A hairline across the top separates this row from the one above.
            if (!First) Ui.Fill(g, new RectangleF(0f, 0f, Width, Math.Max(1f, Ui.F(1f))), p.LineSoft);

            // the switch: a pill well with a round knob, red when on
            float tw = Ui.F(36f), th = Ui.F(20f);
            // The 36×20 well is right-aligned with 2 spare for the outline and centred vertically.
            var well = new RectangleF(Width - tw - Ui.F(2f), (Height - th) / 2f, tw, th);
            // Disabled always uses the off colour; on is red (RedDeep on hover); off mixes
            // SwitchOff with ink at 0.15 on hover.
            Color fill = !Enabled ? p.SwitchOff : Checked ? (Hover ? p.RedDeep : p.Red) : (Hover ? Theme.Mix(p.SwitchOff, p.Ink, 0.15f) : p.SwitchOff);
            Color edge = Enabled ? p.Ink : p.Disabled;
            float bw = Math.Max(1f, Ui.F(1.5f));
            using (GraphicsPath path = Ui.RoundRect(well, th / 2f))
            {
                using (var b = new SolidBrush(fill)) g.FillPath(b, path);
                using (var pen = new Pen(edge, bw)) g.DrawPath(pen, path);
            }
            // The knob diameter leaves a 3 inset on each side: a 20-high well gives a 14-wide knob
            // sitting 3 in from the left or right end.
            float d = th - Ui.F(6f);
            var knob = new RectangleF(Checked ? well.Right - Ui.F(3f) - d : well.X + Ui.F(3f), well.Y + Ui.F(3f), d, d);
            // The knob turns OnRed only when the switch is on and enabled.
            using (var b = new SolidBrush(Checked && Enabled ? p.OnRed : p.Ivory)) g.FillEllipse(b, knob);
            using (var pen = new Pen(edge, bw)) g.DrawEllipse(pen, knob);

            float right = well.X - Ui.F(10f);
            float titleY = Height * 0.36f;
            Font tf = Fonts.Get(Face.BodyHeavy, 11.5f);
            // The keycap is measured first so the title box shrinks to leave room for it; the 7
            // becomes the gap after the title.
            float keyW = string.IsNullOrEmpty(Key) ? 0f : Ui.Kbd(g, Key, 0f, 0f, 0f, true) + Ui.F(7f);
            float w = Ui.Text(g, Title, tf, Enabled ? p.Ink : p.Muted, new RectangleF(0f, titleY - Ui.F(8f), right - keyW, Ui.F(16f)), HAlign.Left, true);
            // The keycap is placed after the drawn title width w, on the title's centre line.
            if (keyW > 0f) Ui.Kbd(g, Key, w + Ui.F(7f), titleY, Ui.F(16f));
            // The note line is centred at 72% of the row height and shares the title's right
            // limit.
            Ui.Text(g, Note, Fonts.Get(Face.Body, 9.5f), p.Muted, new RectangleF(0f, Height * 0.72f - Ui.F(7f), right, Ui.F(14f)), HAlign.Left, true);
        }
    }

    /// <summary>A labelled slider: the value and its suffix at the right, a track below that a click
    /// or a drag sets, in steps of <see cref="StepSize"/>.</summary>
    internal sealed class SliderRow : Widget
    {
        public string Label = "";
        public string Suffix = "";
        /// <summary>
        /// Values step from Min in multiples of StepSize; StepSize must be non-zero, because
        /// SetFromX divides by it.
        /// </summary>
        public int Min = 0, Max = 100, StepSize = 1;
        public event EventHandler ValueChanged;

        /// <summary>
        /// SetQuietly stores any value as given; the number is shown as is, while the fill is
        /// clamped to the track.
        /// </summary>
        public int Value { get; private set; }
        bool dragging;

        public SliderRow()
        {
            Backdrop = () => Theme.P.Ivory;
        }

        /// <summary>Sets the value without raising <see cref="ValueChanged"/>.</summary>
        public void SetQuietly(int v)
        {
            Value = v;
            Invalidate();
        }

        float ThumbW { get { return Ui.F(12f); } }
        /// <summary>
        /// The track is inset half a thumb on each side, so a thumb centred at either end stays
        /// inside; the extra 3 on the right leaves room for the thumb's shadow.
        /// </summary>
        RectangleF Track { get { return new RectangleF(ThumbW / 2f, Ui.F(30f), Width - ThumbW - Ui.F(3f), Ui.F(8f)); } }

        void SetFromX(int x)
        {
            RectangleF t = Track;
            // Fraction along the track, clamped to 0..1, so clicks and drags past either end give
            // Min or Max.
            float f = Math.Max(0f, Math.Min(1f, (x - t.X) / t.Width));
            // Rounds to the nearest step from Min: Min 0, Max 100, StepSize 5 and f 0.37 give 7.4
            // steps, rounded to 7, so 35.
            int v = Min + (int)Math.Round(f * (Max - Min) / StepSize) * StepSize;
            // Caps values that round past the end: Min 0, Max 11, StepSize 4 at the right end
            // gives 2.75 steps, rounded to 3, so 12, which is cut to 11.
            v = Math.Min(Max, v);
            // The event fires only on a real change, so movement within one step stays silent.
            if (v == Value) return;
            Value = v;
            Invalidate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || !Enabled) return;
            // A press starts the drag and moves the value to the press point at once.
            dragging = true;
            SetFromX(e.X);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // WinForms captures the mouse on press, so moves beyond the edges keep arriving and
            // clamp to Min or Max.
            if (dragging) SetFromX(e.X);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Any button release ends the drag.
            dragging = false;
            base.OnMouseUp(e);
        }

        protected override void Draw(Graphics g)
        {
            Palette p = Theme.P;
            float labelY = Ui.F(13f);
            Font vf = Fonts.Get(Face.ExtraBold, 14f);
            string value = Value + Suffix;
            float vw = Ui.Width(g, value, vf);
            // Right-aligned by placing the box at the measured width from the right edge, with 4
            // spare.
            Ui.Text(g, value, vf, p.Red, new RectangleF(Width - vw - Ui.F(4f), labelY - Ui.F(9f), vw + Ui.F(4f), Ui.F(18f)), HAlign.Left);
            // The label box stops 10 short of the value text and may be cut to fit.
            Ui.Text(g, Label, Fonts.Get(Face.BodyHeavy, 11.5f), p.Ink, new RectangleF(0f, labelY - Ui.F(8f), Width - vw - Ui.F(14f), Ui.F(16f)), HAlign.Left, true);

            RectangleF t = Track;
            float bw = Math.Max(1f, Ui.F(1.5f));
            // Fraction for the fill, clamped, and 0 when Max is not above Min: Min 0, Max 100 and
            // Value 25 put tx a quarter of the way along the track.
            float f = Max > Min ? Math.Max(0f, Math.Min(1f, (Value - Min) / (float)(Max - Min))) : 0f;
            float tx = t.X + f * t.Width;
            Ui.Box(g, t, p.Track, p.Ink, bw);
            // The red fill runs inside the border from the left edge up to tx.
            Ui.Fill(g, new RectangleF(t.X + bw, t.Y + bw, Math.Max(0f, tx - t.X - bw), t.Height - 2f * bw), p.Red);

            float thumbH = Ui.F(20f), sh = Ui.F(2f);
            // The rectangle includes the shadow, and Plate subtracts it again, so the thumb face
            // is ThumbW×thumbH, centred on tx and on the track's mid-line.
            var thumb = new RectangleF(tx - ThumbW / 2f, t.Y + t.Height / 2f - thumbH / 2f, ThumbW + sh, thumbH + sh);
            // pressed is false, so the thumb never sinks; a drag shows only the Pressed fill.
            ToolButton.Plate(g, thumb, sh, dragging ? p.Pressed : Hover ? p.Hover : p.Ivory, p.Ink, Math.Max(1.5f, Ui.F(2f)), false);
        }
    }

    /// <summary>Two tabs side by side in a section's head bar; the chosen one is inked.</summary>
    internal sealed class TabPair : Widget
    {
        public string LeftText = "";
        public string RightText = "";
        /// <summary>
        /// Code can set this directly without raising Changed; only a click that changes the side
        /// raises it.
        /// </summary>
        public bool RightSelected;
        public event EventHandler Changed;
        /// <summary>
        /// -1 for none, 0 for the left half, 1 for the right half; updated by mouse moves.
        /// </summary>
        int hoverSide = -1;

        public TabPair()
        {
            Backdrop = () => Theme.P.Ivory;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The split uses integer half the width.
            int side = e.X < Width / 2 ? 0 : 1;
            if (side != hoverSide) { hoverSide = side; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hoverSide = -1;
            base.OnMouseLeave(e);
        }

        protected override void OnLeftClick()
        {
            // The clicked side comes from hoverSide, set by the preceding mouse move, not from the
            // release point.
            bool right = hoverSide == 1;
            if (right != RightSelected)
            {
                RightSelected = right;
                Invalidate();
                Changed?.Invoke(this, EventArgs.Empty);
            }
            base.OnLeftClick();
        }

        protected override void Draw(Graphics g)
        {
            Palette p = Theme.P;
            float bw = Math.Max(1f, Ui.F(2f));
            float half = Width / 2f;
            Font f = Fonts.Get(Face.ExtraBold, 12f);
            for (int side = 0; side < 2; side++)
            {
                // A tab is on when its side matches RightSelected, and the chosen tab is filled
                // with ink.
                bool on = (side == 1) == RightSelected;
                var r = new RectangleF(side * half, 0f, half, Height);
                Ui.Fill(g, r, on ? p.Ink : hoverSide == side ? p.Hover : p.Ivory);
                string text = (side == 0 ? LeftText : RightText).ToUpperInvariant();
                // Measured and then drawn centred in its half, ivory on the inked tab.
                float w = Ui.Tracked(g, text, f, p.Ink, 0f, 0f, Ui.F(0.8f), true);
                Ui.Tracked(g, text, f, on ? p.Ivory : p.Ink, r.X + (r.Width - w) / 2f, Height / 2f + Ui.F(0.5f), Ui.F(0.8f));
            }
            // A single border around the whole pair, with its width rounded to whole pixels.
            Ui.Border(g, ClientRectangle, p.Ink, (int)Math.Round(bw));
        }
    }

    /// <summary>The Wheel tab's first row: a status dot and note, and the "Set up" button.</summary>
    internal sealed class WheelStatusRow : Widget
    {
        public string Note = "";
        public Color Dot = Color.Empty;
        public readonly ToolButton Button = new ToolButton { Style = BtnStyle.Small, Text = "Set up" };

        public WheelStatusRow()
        {
            // The row and its button both rest on ivory, so the corners the button's shadow leaves
            // uncovered match the card.
            Backdrop = Button.Backdrop = () => Theme.P.Ivory;
            // The row itself is not a click target, so it drops the hand cursor that Widget sets.
            Cursor = Cursors.Default;
            Controls.Add(Button);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            int w = Ui.Px(80f), h = Ui.Px(27f);
            // An 80×27 button at the right edge, centred vertically; this reruns on each layout,
            // such as a resize.
            Button.Bounds = new Rectangle(Width - w, (Height - h) / 2, w, h);
        }

        protected override void Draw(Graphics g)
        {
            Palette p = Theme.P;
            float cy = Height / 2f;
            float d = Ui.F(9f);
            if (!Dot.IsEmpty)
            {
                using (var b = new SolidBrush(Dot)) g.FillEllipse(b, Ui.F(1f), cy - d / 2f, d, d);
                using (var pen = new Pen(p.Ink, Math.Max(1f, Ui.F(1.2f)))) g.DrawEllipse(pen, Ui.F(1f), cy - d / 2f, d, d);
            }
            Font f = Fonts.Get(Face.BodyHeavy, 10.5f);
            // The note runs from 18 in to 28 short of the button.
            var r = new RectangleF(Ui.F(18f), 0f, Button.Left - Ui.F(28f), Height);
            // The first pass, with true, returns the wrapped height h, used to centre the block
            // vertically before the real draw.
            float h = Ui.Wrapped(g, Note, f, p.Ink, r, 1.3f, true);
            r.Y = (Height - h) / 2f;
            Ui.Wrapped(g, Note, f, p.Ink, r, 1.3f);
        }
    }

    /// <summary>Live wheel meters: a centre-out steering bar and 0..1 bars for the pedals, muted when
    /// no wheel is there.</summary>
    internal sealed class WheelMeters : Widget
    {
        bool present, hasClutch;
        /// <summary>
        /// Steering is drawn in -1..1 and the pedals in 0..1; Draw clamps values outside these
        /// ranges.
        /// </summary>
        float steer, gas, brake, clutch;

        public WheelMeters()
        {
            Backdrop = () => Theme.P.Ivory;
            Cursor = Cursors.Default;
        }

        public void Set(bool present, float steer, float gas, float brake, float clutch, bool hasClutch)
        {
            // Exact comparison skips the repaint when a poll brings nothing new.
            if (present == this.present && steer == this.steer && gas == this.gas && brake == this.brake
                && clutch == this.clutch && hasClutch == this.hasClutch) return;
            this.present = present; this.steer = steer; this.gas = gas;
            this.brake = brake; this.clutch = clutch; this.hasClutch = hasClutch;
            Invalidate();
        }

        protected override void Draw(Graphics g)
        {
            Palette p = Theme.P;
            Ui.Fill(g, new RectangleF(0f, 0f, Width, Math.Max(1f, Ui.F(1f))), p.LineSoft);
            float top = Ui.F(5f);
            // Four equal rows below a 5-unit top margin.
            float rowH = (Height - top) / 4f;
            Font lf = Fonts.Get(Face.ExtraBold, 11f);
            float barX = Ui.F(62f), barR = Width - Ui.F(48f), barH = Ui.F(9f);
            float bw = Math.Max(1f, Ui.F(1.5f));
            string[] names = { "STEER", "GAS", "BRAKE", "CLUTCH" };
            float[] values = { steer, gas, brake, clutch };
            for (int i = 0; i < 4; i++)
            {
                // With a wheel present, the clutch row is live only if the wheel has a clutch;
                // with no wheel, all rows are muted and read "—".
                bool live = present && (i < 3 || hasClutch);
                float cy = top + rowH * (i + 0.5f);
                Ui.Tracked(g, names[i], lf, live ? p.Ink : p.Muted, 0f, cy, Ui.F(1f));
                var bar = new RectangleF(barX, cy - barH / 2f, barR - barX, barH);
                Ui.Box(g, bar, p.Track, live ? p.Ink : p.Disabled, bw);
                string readout = "—";
                if (live)
                {
                    // Steering clamps to -1..1, pedals to 0..1.
                    float v = Math.Max(i == 0 ? -1f : 0f, Math.Min(1f, values[i]));
                    var inner = RectangleF.Inflate(bar, -bw, -bw);
                    if (i == 0)
                    {
                        // The steering bar grows from the centre: v of -0.5 fills a quarter of the
                        // inner width to the left of mid and reads "50% L".
                        float mid = inner.X + inner.Width / 2f, w = Math.Abs(v) * inner.Width / 2f;
                        Ui.Fill(g, new RectangleF(v < 0f ? mid - w : mid, inner.Y, w, inner.Height), p.Red);
                        // Deflections under 0.005 read "0%" with no side letter.
                        readout = Math.Abs(v) < 0.005f ? "0%" : (int)Math.Round(Math.Abs(v) * 100f) + "% " + (v < 0f ? "L" : "R");
                    }
                    else
                    {
                        // A pedal at 0.73 fills 73% of the inner width from the left and reads
                        // "73%".
                        Ui.Fill(g, new RectangleF(inner.X, inner.Y, v * inner.Width, inner.Height), p.Red);
                        readout = (int)Math.Round(v * 100f) + "%";
                    }
                }
                // A centre tick on the steering bar, reaching 3 above and below it.
                if (i == 0) Ui.Fill(g, new RectangleF(bar.X + bar.Width / 2f - bw / 2f, bar.Y - Ui.F(3f), bw, bar.Height + Ui.F(6f)), live ? p.Ink : p.Disabled);
                Ui.Text(g, readout, lf, live ? p.Ink : p.Muted, new RectangleF(barR, cy - Ui.F(8f), Width - barR, Ui.F(16f)), HAlign.Right);
            }
            if (!present)
            {
                Font nf = Fonts.Get(Face.BodyHeavy, 9f);
                float w = Ui.Tracked(g, "NO WHEEL", nf, p.Muted, 0f, 0f, Ui.F(1f), true) + Ui.F(12f);
                // The chip is centred over the bars and straddles the line between the GAS and
                // BRAKE rows.
                var chip = new RectangleF(barX + (barR - barX - w) / 2f, top + rowH * 2f - Ui.F(9f), w, Ui.F(18f));
                Ui.Box(g, chip, p.Ivory, p.Disabled, bw);
                Ui.Tracked(g, "NO WHEEL", nf, p.Muted, chip.X + Ui.F(6f), chip.Y + chip.Height / 2f, Ui.F(1f));
            }
        }
    }

    /// <summary>A short message over the window, centred, on a red offset shadow; it goes by itself.</summary>
    internal sealed class Toast : Widget
    {
        /// <summary>
        /// Each message stays 2.5 seconds.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 2500 };
        string message = "";

        public Toast()
        {
            Visible = false;
            Cursor = Cursors.Default;
            // One-shot: the first tick stops the timer and hides the toast.
            timer.Tick += (s, e) => { timer.Stop(); Visible = false; };
        }

        Font TextFont { get { return Fonts.Get(Face.BodyBold, 12f); } }

        /// <summary>Shows the message centred in the owner with its bottom at bottomY (client coordinates).</summary>
        public void Show(string text, Form owner, int bottomY)
        {
            message = text ?? "";
            float w;
            // Measures on a 1×1 bitmap's Graphics, so the size is known before the control is
            // shown or painted.
            using (var probe = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(probe))
            {
                Ui.Prepare(g);
                w = Ui.Width(g, message, TextFont);
            }
            int shadow = Ui.Px(4f);
            // Width is the text plus 50 padding plus the shadow; height is 38 plus the shadow.
            var size = new Size((int)Math.Ceiling(w) + Ui.Px(50f) + shadow, Ui.Px(38f) + shadow);
            // Centred horizontally in the owner's client width, with its bottom edge at bottomY.
            Bounds = new Rectangle((owner.ClientSize.Width - size.Width) / 2, bottomY - size.Height, size.Width, size.Height);
            // The region is the face joined with the same rectangle moved by the shadow, so the
            // two uncovered corners (top-right and bottom-left) show what lies beneath.
            var region = new Region(new Rectangle(0, 0, size.Width - shadow, size.Height - shadow));
            region.Union(new Rectangle(shadow, shadow, size.Width - shadow, size.Height - shadow));
            Region = region;
            Visible = true;
            BringToFront();
            Invalidate();
            // Restarting resets the countdown, so a new message gets the full 2.5 seconds even
            // while an earlier one is showing.
            timer.Stop();
            timer.Start();
        }

        protected override void Draw(Graphics g)
        {
            Palette p = Theme.P;
            float shadow = Ui.Px(4f);
            // The red shadow is drawn first, then the ink face over it.
            Ui.Fill(g, new RectangleF(shadow, shadow, Width - shadow, Height - shadow), p.Red);
            var r = new RectangleF(0f, 0f, Width - shadow, Height - shadow);
            Ui.Box(g, r, p.Ink, p.Ink, 1f);
            float cy = r.Height / 2f, d = Ui.F(8f);
            // A small red square marks the start of the message.
            Ui.Fill(g, new RectangleF(Ui.F(16f), cy - d / 2f, d, d), p.Red);
            Ui.Text(g, message, TextFont, p.Ivory, new RectangleF(Ui.F(32f), 0f, r.Width - Ui.F(40f), r.Height), HAlign.Left, true);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer belongs to this control and is disposed with it.
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Paints the keymap menu in the palette: ivory with an ink border, a red-edged hover
    /// well, a drawn check mark and hairline separators.</summary>
    internal sealed class MapperMenuRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            Ui.Fill(e.Graphics, new Rectangle(Point.Empty, e.ToolStrip.Size), Theme.P.Ivory);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            Ui.Border(e.Graphics, new Rectangle(Point.Empty, e.ToolStrip.Size), Theme.P.Ink, Math.Max(1, Ui.Px(2f)));
        }

        /// <summary>
        /// Left empty, so the image-margin band is not painted.
        /// </summary>
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Only the selected, enabled item gets the hover well.
            if (!e.Item.Selected || !e.Item.Enabled) return;
            var r = new Rectangle(Ui.Px(3f), 0, e.Item.Width - Ui.Px(6f), e.Item.Height);
            Ui.Fill(e.Graphics, r, Theme.P.Hover);
            // A 4-wide red edge on the left of the well.
            Ui.Fill(e.Graphics, new Rectangle(r.X, r.Y, Ui.Px(4f), r.Height), Theme.P.Red);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.ForeColor;     // the headers are disabled labels: keep their own colour
            base.OnRenderItemText(e);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            Rectangle r = e.ImageRectangle;
            // The check mark is a short stroke down, then a long stroke up, scaled to 38% of the
            // image box's shorter side.
            float s = Math.Min(r.Width, r.Height) * 0.38f, cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
            Ui.Prepare(e.Graphics);
            using (var pen = new Pen(Theme.P.Red, Math.Max(1.5f, Ui.F(2.5f))) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                e.Graphics.DrawLines(pen, new[] { new PointF(cx - s, cy), new PointF(cx - s * 0.3f, cy + s * 0.7f), new PointF(cx + s, cy - s * 0.7f) });
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // A hairline at the item's vertical middle, inset 8 on each side.
            int y = e.Item.Height / 2;
            Ui.Fill(e.Graphics, new Rectangle(Ui.Px(8f), y, e.Item.Width - Ui.Px(16f), Math.Max(1, Ui.Px(1f))), Theme.P.LineSoft);
        }
    }
}
