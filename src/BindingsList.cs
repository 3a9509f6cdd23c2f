/*
 * Builds a fixed list of rows once from Inputs.Sections: a group title, a column header, then one
 * bind row per input, all stored in unscaled units. Every geometry query scales a row's Y and H
 * with Ui.F and subtracts the pixel scroll offset. The window pushes in key tables, wheel tables,
 * capture, highlight and flash state through setters that copy and repaint. Mouse movement
 * resolves a hover row and slot in UpdateHover, and clicks report that stored hover rather than
 * the click point, so hover must be current for a click to land. A 120 ms timer drives the capture
 * blink and ends flashes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AzimuthMapper
{
    // ---- Binding table widget ------------------------------------------
    // One scrollable panel: section titles bleed across it, every hardware
    // input is a row with its badge, its name, and its key cell(s). Clicking
    // a cell asks the window to record a key; when the wheel is shown a
    // third cell records one wheel control instead.
    internal sealed class BindingsList : Widget
    {
        /// <summary>
        /// Slot index 0 is KEY 1, 1 is KEY 2 and 2 is the wheel cell, matching the header labels
        /// drawn in DrawHeader.
        /// </summary>
        public event Action<PadInput, int> CellClicked;
        public event Action<PadInput, int> CellRightClicked;
        public event Action<PadInput?> HoverInputChanged;

        /// <summary>
        /// Row heights are unscaled layout units; Ui.F converts them to pixels wherever geometry is
        /// computed.
        /// </summary>
        private const float GroupH = 36f;
        private const float HeaderH = 22f;
        private const float BindH = 40f;
        private const float BottomPad = 12f;

        private sealed class Row
        {
            /// <summary>
            /// Y is the cumulative unscaled offset from the top of the content, H the unscaled
            /// height.
            /// </summary>
            public Kind Kind; public InputSection Section; public PadInput Input; public float Y, H;
        }
        private enum Kind { Group, Header, Bind }
        private readonly List<Row> rows = new List<Row>();
        private readonly float contentH;
        /// <summary>
        /// The tick only repaints while a capture blinks or a flash is running.
        /// </summary>
        private readonly Timer anim = new Timer { Interval = 120 };

        public BindingsList()
        {
            Backdrop = () => Theme.P.Ivory; Cursor = Cursors.Default;
            float y = 0f;
            foreach (InputSection g in Inputs.Sections)
            {
                // Each section adds 36 + 22 + 40 per input, so a section of 3 inputs occupies 178
                // units.
                rows.Add(new Row { Kind = Kind.Group, Section = g, Y = y, H = GroupH }); y += GroupH;
                rows.Add(new Row { Kind = Kind.Header, Section = g, Y = y, H = HeaderH }); y += HeaderH;
                foreach (PadInput p in g.Inputs)
                { rows.Add(new Row { Kind = Kind.Bind, Section = g, Input = p, Y = y, H = BindH }); y += BindH; }
            }
            // BottomPad leaves empty space below the last row so it can scroll clear of the edge.
            contentH = y + BottomPad;
            // The timer runs for the control's whole life and is disposed in Dispose.
            anim.Tick += (s, e) => OnAnim(); anim.Start();
            RightClicked += (s, e) => HandleRightClick();
        }

        // Analogue/steering rows: driven by the pedals or steering, not by a
        // recorded wheel control.
        public static bool IsAxisRow(PadInput p) { return p == PadInput.RT || p == PadInput.LT || p == PadInput.SteerLeft || p == PadInput.SteerRight; }

        // ---- data pushed in by the window
        private int[][] bindings = Keymap.NewTable(), wheel = Keymap.NewTable();
        /// <summary>
        /// Until SetWheel supplies a labeller, wheel codes show as plain numbers.
        /// </summary>
        private Func<int, string> wheelLabel = c => c.ToString();
        private bool showWheel, clutchPedal;
        /// <summary>
        /// The table is copied, so later edits to the caller's table show only after another push.
        /// </summary>
        public void SetBindings(int[][] table) { bindings = Keymap.CopyTable(table); Invalidate(); }
        public void SetWheel(bool show, int[][] table, Func<int, string> label, bool clutchFromPedal)
        { showWheel = show; wheel = Keymap.CopyTable(table); wheelLabel = label; clutchPedal = clutchFromPedal; UpdateHover(PointToClient(Cursor.Position)); Invalidate(); }
        public bool WheelShown { get { return showWheel; } }
        /// <summary>
        /// With the wheel hidden only KEY 1 and KEY 2 are hit-tested and drawn.
        /// </summary>
        private int SlotCount { get { return showWheel ? 3 : 2; } }

        // ---- capture
        private PadInput? capInput; private int capSlot;
        /// <summary>
        /// A null input ends capture. blinkPhase is reset to false so a new capture starts on the
        /// red phase.
        /// </summary>
        public void SetCapture(PadInput? input, int slot)
        { capInput = input; capSlot = slot; blinkPhase = false; lastBlink = DateTime.Now; Invalidate(); }

        // External highlight: set by the main window so the matching row
        // lights up too.
        private PadInput? externalHighlight;
        public void SetExternalHighlight(PadInput? input)
        {
            // Repeated pushes of the same input cost no repaint.
            if (externalHighlight == input) return;
            externalHighlight = input;
            Invalidate();
        }
        private PadInput? flashInput; private DateTime flashUntil;
        /// <summary>
        /// The pulse lasts 1300 ms; OnAnim clears flashInput once flashUntil passes.
        /// </summary>
        public void Flash(PadInput input)
        {
            // Scroll the row into view when it is off-screen, then pulse it.
            flashInput = input; flashUntil = DateTime.Now.AddMilliseconds(1300);
            foreach (Row row in rows)
            {
                if (row.Kind != Kind.Bind || row.Input != input) continue;
                // The visibility test uses scaled pixels, like scroll and Height.
                float top = Ui.F(row.Y), bot = Ui.F(row.Y + row.H);
                // The row is scrolled to 58 scaled units below the top, which leaves the section
                // above it partly in view; ScrollTo clamps the value near either end.
                float target = top - Ui.F(58f);
                if (top >= scroll && bot <= scroll + Height) break; // already visible - pulse in place
                ScrollTo(target);
                break;
            }
            Invalidate();
        }

        /// <summary>
        /// Current screen rect of this hardware input's cell for that slot,
        /// or empty if the input has no row.
        /// </summary>
        public Rectangle CellScreenRect(PadInput input, int slot)
        {
            // CellRect already includes the current scroll, so the returned rect follows the row
            // as it scrolls and may lie outside the control.
            foreach (Row row in rows)
            {
                if (row.Kind != Kind.Bind || row.Input != input) continue;
                RectangleF r = CellRect(row, slot);
                return RectangleToScreen(Rectangle.Round(r));
            }
            return Rectangle.Empty;
        }

        /// <summary>
        /// Clears a stale hover when the cursor has left the widget without
        /// a MouseLeave arriving.
        /// </summary>
        public void ClearHoverIfOutside()
        {
            // With nothing hovered there is nothing stale to clear.
            if (hoverRow == -1) return;
            if (RectangleToScreen(ClientRectangle).Contains(Cursor.Position)) return;
            // This mirrors OnMouseLeave, so listeners see the same null notification either way.
            hoverRow = -1; hoverSlot = -1; Invalidate();
            if (HoverInputChanged != null) HoverInputChanged(null);
        }

        private bool blinkPhase; private DateTime lastBlink;
        private void OnAnim()
        {
            bool pass = false;
            // Blinks are checked only on ticks, so a 420 ms threshold with 120 ms ticks flips the
            // phase about every fourth tick.
            if (capInput.HasValue && (DateTime.Now - lastBlink).TotalMilliseconds >= 420)
            { blinkPhase = !blinkPhase; lastBlink = DateTime.Now; pass = true; }
            if (flashInput.HasValue)
            {
                // The pass after expiry still repaints, which removes the flash fill.
                if (DateTime.Now >= flashUntil) flashInput = null;
                pass = true;
            }
            if (pass) Invalidate();
        }

        public void ScrollBy(int wheelDelta)
        { ScrollTo(scroll - wheelDelta / 120f * Ui.F(BindH) * 2.5f); }

        // ---- scrolling
        private float scroll;
        private bool draggingThumb;
        private float dragStartY, dragStartScroll;
        /// <summary>
        /// Pixel overflow of content past the viewport; for example content 800 px in a 500 px
        /// control gives 300, and a taller control gives 0.
        /// </summary>
        private float MaxScroll { get { return Math.Max(0f, Ui.F(contentH) - Height); } }
        /// <summary>
        /// The 0.5 px threshold keeps a sub-pixel overflow from showing a scrollbar.
        /// </summary>
        private bool Scrollable { get { return MaxScroll > 0.5f; } }
        private void ScrollTo(float v)
        {
            float nv = Math.Max(0f, Math.Min(MaxScroll, v));
            // Changes under 0.1 px are dropped, which avoids repaint and hover churn at the
            // clamped ends.
            if (Math.Abs(nv - scroll) < 0.1f) return;
            // Hover is refreshed because content moved under a cursor that did not move.
            scroll = nv; UpdateHover(PointToClient(Cursor.Position)); Invalidate();
        }
        protected override void OnResize(EventArgs e)
        { base.OnResize(e); scroll = Math.Max(0f, Math.Min(MaxScroll, scroll)); }

        // ---- metrics
        private float PadL { get { return Ui.F(13f); } }
        /// <summary>
        /// The extra 6 reserves room for the scrollbar only while it is shown.
        /// </summary>
        private float PadR { get { return Ui.F(13f) + (Scrollable ? Ui.F(6f) : 0f); } }
        private float BadgeW { get { return Ui.F(44f); } }
        private float Gap { get { return Ui.F(7f); } }
        private float KeyW
        {
            get
            {
                float field = Width - PadL - PadR;
                // With the wheel shown, three cells share what remains after the badge, four gaps
                // and 112 for the name, clamped to 62..100. At scale 1 and width 600 the field is
                // 568 and (568 - 44 - 28 - 112) / 3 = 128, clamped to 100. Without the wheel, 568
                // × 0.27 ≈ 153 is clamped to 118.
                if (showWheel) return Math.Min(Ui.F(100f), Math.Max(Ui.F(62f), (field - BadgeW - Gap * 4f - Ui.F(112f)) / 3f));
                return Math.Min(Ui.F(118f), Math.Max(Ui.F(70f), field * 0.27f));
            }
        }
        private RectangleF RowRect(Row r) { return new RectangleF(0, Ui.F(r.Y) - scroll, Width, Ui.F(r.H)); }
        private RectangleF CellRect(Row r, int slot)
        {
            RectangleF row = RowRect(r);
            float keyW = KeyW, cellH = Ui.F(29f);
            // Cells are packed leftward from the right edge: slot 2 is rightmost, slot 1 next and
            // slot 0 furthest left.
            float key2 = Width - PadR - keyW;
            // With the wheel hidden wheelA equals key2, so slot 1 becomes the rightmost cell and
            // slot 2 is never used.
            float wheelA = showWheel ? key2 - Gap - keyW : key2;
            float key1 = wheelA - Gap - keyW;
            float x;
            switch (slot)
            {
                case 0: x = key1; break;
                case 1: x = wheelA; break;
                default: x = key2; break;
            }
            // The cell is centred in the row, lifted 1 unit and 2 units narrower than its column,
            // which leaves room for the shadow drawn 2 units down and right.
            return new RectangleF(x, row.Y + (row.Height - cellH) / 2 - Ui.F(1f), keyW - Ui.F(2f), cellH);
        }
        private RectangleF ThumbRect
        {
            get
            {
                // Thumb length is the visible fraction of the content with a 30-unit minimum; a
                // 400 px view over 800 px of content gives 200 px.
                float thumbH = Math.Max(Ui.F(30f), Height * Height / Ui.F(contentH));
                float maxScroll = MaxScroll;
                // The thumb's travel is proportional to scroll / MaxScroll. The guard avoids
                // dividing by zero when nothing scrolls.
                float thumbY = maxScroll <= 0 ? 0 : (Height - thumbH) * (scroll / maxScroll);
                return new RectangleF(Width - Ui.F(8f), thumbY, Ui.F(5f), thumbH);
            }
        }

        // ---- interaction
        private int hoverRow = -1, hoverSlot = -1;
        private void UpdateHover(Point pt)
        {
            int row = -1, slot = -1;
            // While the thumb is dragged, hover is forced to none so no row or cell highlights.
            if (ClientRectangle.Contains(pt) && !draggingThumb)
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    Row r = rows[i];
                    if (r.Kind != Kind.Bind) continue;
                    RectangleF rr = RowRect(r);
                    // Rows are tested only by Y; the row matches across the full width.
                    if (pt.Y < rr.Y || pt.Y >= rr.Bottom) continue;
                    row = i;
                    // A cursor inside a row but off every cell keeps slot -1, so the row
                    // highlights while clicks do nothing.
                    for (int s = 0; s < SlotCount; s++) if (CellRect(r, s).Contains(pt)) slot = s;
                    break;
                }
            }
            if (row != hoverRow || slot != hoverSlot)
            {
                // HoverInputChanged fires only when the row changes; moving between cells of one
                // row only repaints.
                bool rowChanged = row != hoverRow;
                hoverRow = row; hoverSlot = slot;
                Cursor = slot >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
                if (rowChanged && HoverInputChanged != null)
                    HoverInputChanged(row >= 0 ? (PadInput?)rows[row].Input : null);
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (draggingThumb)
            {
                RectangleF th = ThumbRect;
                float range = Height - th.Height;
                // Pointer travel across the free track maps to the full scroll range; with range
                // 200 and MaxScroll 400, each pixel dragged scrolls 2 px.
                if (range > 0) ScrollTo(dragStartScroll + (e.Y - dragStartY) / range * MaxScroll);
                return;
            }
            UpdateHover(e.Location);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // The stored hover is cleared and listeners get null when the mouse leaves.
            if (hoverRow != -1) { hoverRow = -1; hoverSlot = -1; Invalidate(); if (HoverInputChanged != null) HoverInputChanged(null); }
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // The right-hand strip BottomPad scaled units wide acts as the scrollbar hit area,
            // only while content overflows.
            if (Scrollable && e.X >= Width - Ui.F(BottomPad))
            {
                RectangleF th = ThumbRect;
                // The thumb is tested at a fixed X inside the strip, so any click in the strip at
                // the thumb's height grabs it. Capture keeps mouse moves arriving when the pointer
                // leaves the control.
                if (th.Contains(new PointF(Width - Ui.F(6f), e.Y)))
                { draggingThumb = true; dragStartY = e.Y; dragStartScroll = scroll; Capture = true; }
                else ScrollTo(scroll + (e.Y < th.Y ? -Height * 0.8f : Height * 0.8f));
            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        { if (draggingThumb) { draggingThumb = false; Capture = false; return; } base.OnMouseUp(e); }
        protected override void OnLeftClick()
        {
            base.OnLeftClick();
            // The click reports the stored hover row and slot, not the click coordinates.
            if (hoverRow >= 0 && hoverSlot >= 0 && CellClicked != null) CellClicked(rows[hoverRow].Input, hoverSlot);
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        { base.OnMouseWheel(e); ScrollBy(e.Delta); }
        /// <summary>
        /// The constructor wires this to RightClicked, and it stays public so the window can invoke
        /// it directly.
        /// </summary>
        public void HandleRightClick()
        {
            if (hoverRow >= 0 && hoverSlot >= 0 && CellRightClicked != null)
                CellRightClicked(rows[hoverRow].Input, hoverSlot);
        }

        // ---- drawing
        private static Color BadgeColor(PadInput p)
        {
            // The face buttons and triggers get fixed tints; all other inputs use the theme's
            // badge text colour.
            switch (p)
            {
                case PadInput.A: return Color.FromArgb(0xA4, 0xD2, 0x94);
                case PadInput.B: return Color.FromArgb(0xF4, 0x71, 0x73);
                case PadInput.X: return Color.FromArgb(0x7F, 0xB8, 0xF5);
                case PadInput.Y: return Color.FromArgb(0xFB, 0xE3, 0x6E);
                case PadInput.RT:
                case PadInput.LT: return Color.FromArgb(0xEF, 0xC9, 0x56);
                default: return Theme.P.BadgeText;
            }
        }

        protected override void Draw(Graphics g)
        {
            Palette pal = Theme.P;
            Ui.Fill(g, ClientRectangle, pal.Ivory);
            for (int i = 0; i < rows.Count; i++)
            {
                Row r = rows[i];
                RectangleF rr = RowRect(r);
                // Rows wholly above or below the viewport are skipped.
                if (rr.Bottom < 0 || rr.Y > Height) continue;
                switch (r.Kind)
                {
                    case Kind.Group: DrawGroup(g, r, rr); break;
                    case Kind.Header: DrawHeader(g, rr); break;
                    case Kind.Bind: DrawBind(g, r, rr, i); break;
                }
            }
            // A faint full-height track is drawn first, then the solid thumb over it.
            if (Scrollable) { RectangleF th = ThumbRect; Ui.Fill(g, new RectangleF(th.X, 0, th.Width, Height), Theme.Alpha(pal.Ink, 25)); Ui.Fill(g, th, pal.Ink); }
        }

        private void DrawGroup(Graphics g, Row r, RectangleF rr)
        {
            Palette pal = Theme.P;
            // The title sits at 62 % of the group height, below centre, so it reads close to the
            // header beneath.
            float cy = rr.Y + rr.Height * 0.62f;
            Font f = Fonts.Get(Face.Black, 16f);
            string title = r.Section.Title.ToUpperInvariant();
            // The returned end is added to PadL to place the count chip after the title; the title
            // box leaves 60 units for it.
            float end = Ui.Text(g, title, f, pal.Ink, new RectangleF(PadL, cy - Ui.F(9f), Width - PadL - PadR - Ui.F(60f), Ui.F(18f)), HAlign.Left, true);
            Font fc = Fonts.Get(Face.ExtraBold, 10.5f);
            // The count is zero-padded to two digits, so 7 shows as "07".
            string cnt = r.Section.Inputs.Length.ToString("00");
            float cw = Ui.Width(g, cnt, fc) + Ui.F(10f);
            // Count chip: paper field, ink hairline ring and ink count.
            RectangleF chip = new RectangleF(PadL + end + Ui.F(9f), cy - Ui.F(8f), cw, Ui.F(16f));
            Ui.Box(g, chip, pal.Paper, pal.Ink, Math.Max(1f, Ui.F(1f)));
            Ui.Text(g, cnt, fc, pal.Ink, chip, HAlign.Center, false);
            float lineX = chip.Right + Ui.F(9f);
            // The trailing rule is drawn only when the chip leaves room before the right padding.
            if (lineX < Width - PadR)
                Ui.Fill(g, new RectangleF(lineX, cy - Ui.F(1f), Width - PadR - lineX, Math.Max(1.5f, Ui.F(2f))), pal.Ink);
        }
        private void DrawHeader(Graphics g, RectangleF rr)
        {
            Palette pal = Theme.P;
            Font f = Fonts.Get(Face.BodyHeavy, 9f);
            float cy = rr.Y + rr.Height / 2f;
            Ui.Tracked(g, "PAD", f, pal.Muted, PadL, cy, Ui.F(1f), false);
            Ui.Tracked(g, "ACTION", f, pal.Muted, PadL + BadgeW + Gap, cy, Ui.F(1f), false);
            // Column labels take their X from the first bind row's cells, since every row's cells
            // share the same X. With no bind rows only PAD and ACTION are drawn.
            Row probe = rows.Find(x => x.Kind == Kind.Bind);
            if (probe == null) return;
            for (int s = 0; s < SlotCount; s++)
            {
                string label = s == 0 ? "KEY 1" : (s == 1 ? "KEY 2" : "WHEEL");
                // The return value is used as the label's width to centre it over its cell.
                float w = Ui.Tracked(g, label, f, pal.Muted, 0, 0, Ui.F(1f), true);
                RectangleF c = CellRect(probe, s);
                Ui.Tracked(g, label, f, pal.Muted, c.X + (c.Width - w) / 2f, cy, Ui.F(1f), false);
            }
        }
        private void DrawBind(Graphics g, Row r, RectangleF rr, int index)
        {
            Palette pal = Theme.P;
            bool flash = flashInput.HasValue && flashInput.Value == r.Input;
            // The window's external highlight is styled the same as mouse hover.
            bool hover = index == hoverRow || (externalHighlight.HasValue && externalHighlight.Value == r.Input);
            // Flash takes precedence over hover fill; either one adds the red left bar.
            if (flash) Ui.Fill(g, rr, pal.RowFlash);
            else if (hover) Ui.Fill(g, rr, pal.RowHover);
            Ui.Fill(g, new RectangleF(0, rr.Y, Width, Math.Max(1f, Ui.F(1f))), pal.RowBorder);
            if (flash || hover)
                Ui.Fill(g, new RectangleF(0, rr.Y, Ui.F(4f), rr.Height), pal.Red);
            InputInfo info = Inputs.Info(r.Input);
            // Badge: tinted field with the input's coloured mark.
            RectangleF badge = new RectangleF(PadL, rr.Y + (rr.Height - Ui.F(28f)) / 2f, BadgeW, Ui.F(28f));
            Ui.Fill(g, badge, pal.BadgeBg);
            DrawBadge(g, info.Badge, badge, BadgeColor(r.Input));
            float nameX = PadL + BadgeW + Gap;
            // The name runs from after the badge to a gap before the leftmost cell.
            RectangleF any = CellRect(r, 0);
            Ui.Text(g, info.Name, Fonts.Get(Face.BodyHeavy, 11.5f), pal.Ink,
                new RectangleF(nameX, rr.Y, any.X - Gap - nameX, rr.Height), HAlign.Left, true);
            // Three cells are narrower, so key labels drop to 11.5 pt.
            float keyFont = showWheel ? 11.5f : 13f;
            for (int s = 0; s < SlotCount; s++)
            {
                RectangleF c = CellRect(r, s);
                // Slot 2 is always the wheel cell and reads the wheel table instead of bindings.
                if (s == 2) { DrawWheelCell(g, r, c, index); continue; }
                // bindings is indexed by the input's enum value, then slot; code 0 means unbound.
                int code = bindings[(int)r.Input][s];
                bool capturing = capInput.HasValue && capInput.Value == r.Input && capSlot == s;
                bool cellHover = index == hoverRow && s == hoverSlot;
                // The shadow sits 2 units down-right and turns ink while capturing.
                Ui.Fill(g, new RectangleF(c.X + Ui.F(2f), c.Y + Ui.F(2f), c.Width, c.Height), capturing ? pal.Ink : pal.MapShadow);
                Color fill; Color txt; string label;
                if (capturing)
                { fill = blinkPhase ? pal.Ink : pal.Red; txt = blinkPhase ? (pal.IsDark ? Color.FromArgb(0x18, 0x16, 0x13) : pal.Ivory) : pal.OnRed; label = "PRESS A KEY…"; }
                else if (code == 0)
                { fill = cellHover ? pal.MapHover : pal.MapEmptyBg; txt = pal.MapEmptyText; label = "—"; }
                else { fill = cellHover ? pal.MapHover : pal.MapBg; txt = pal.Ink; label = KeyNames.Label(code); }
                Ui.Box(g, c, fill, pal.Ink, Math.Max(1f, Ui.F(1.5f)));
                Ui.Text(g, label, Fonts.Get(Face.ExtraBold, keyFont), txt, RectangleF.Inflate(c, -Ui.F(5f), 0), HAlign.Center, true);
            }
        }
        private void DrawWheelCell(Graphics g, Row r, RectangleF c, int index)
        {
            Palette pal = Theme.P;
            bool capturing = capInput.HasValue && capInput.Value == r.Input && capSlot == 2;
            bool cellHover = index == hoverRow && hoverSlot == 2;
            string label; Color fill, txt;
            // rec holds up to two recorded wheel controls, with 0 meaning none; rec[1] is shown
            // only when set.
            int[] rec = wheel[(int)r.Input];
            // Axis rows show their pedal or steering name even when a wheel entry exists.
            bool axis = IsAxisRow(r.Input);
            if (capturing)
            { fill = blinkPhase ? pal.Ink : pal.Red; txt = blinkPhase ? (pal.IsDark ? Color.FromArgb(0x18, 0x16, 0x13) : pal.Ivory) : pal.OnRed; label = "PRESS WHEEL…"; }
            else if (axis)
            {
                // Analog rows are defined by the pedal/steering, not a
                // recorded control: say that plainly instead of a hollow dash.
                fill = cellHover ? pal.MapHover : pal.Paper; txt = pal.Muted;
                label = r.Input == PadInput.RT ? "Gas pedal"
                      : r.Input == PadInput.LT ? "Brake pedal"
                      : r.Input == PadInput.SteerLeft ? "Turn left" : "Turn right";
            }
            else if (rec[0] == 0 && rec[1] == 0)
            {
                fill = cellHover ? pal.MapHover : pal.MapEmptyBg;
                // Clutch rows with no wheel entry are governed by the clutch
                // pedal when it is in use; state that plainly.
                bool pedalClutch = r.Input == PadInput.LB && clutchPedal;
                txt = pedalClutch ? pal.Muted : pal.MapEmptyText;
                label = pedalClutch ? "Clutch pedal" : "—";
            }
            else
            {
                fill = cellHover ? pal.MapHover : pal.MapBg; txt = pal.Ink;
                // Two controls are joined with " · ", for example "A · B".
                label = rec[1] != 0 ? wheelLabel(rec[0]) + " · " + wheelLabel(rec[1]) : wheelLabel(rec[0]);
            }
            Ui.Fill(g, new RectangleF(c.X + Ui.F(2f), c.Y + Ui.F(2f), c.Width, c.Height), capturing ? pal.Ink : pal.MapShadow);
            Ui.Box(g, c, fill, pal.Ink, Math.Max(1f, Ui.F(1.5f)));
            // Long wheel descriptors step down half a point until they fit the cell.
            float wf = 11.5f;
            while (wf > 8.5f && Ui.Width(g, label, Fonts.Get(Face.ExtraBold, wf)) > c.Width - Ui.F(10f)) wf -= 0.5f;
            Ui.Text(g, label, Fonts.Get(Face.ExtraBold, wf), txt, RectangleF.Inflate(c, -Ui.F(5f), 0), HAlign.Center, true);
        }
        private static void DrawBadge(Graphics g, string badge, RectangleF r, Color c)
        {
            // A trailing arrow in the badge is drawn with the vector arrow
            // drawer instead of the font glyph.
            int arrow = -1; string text = badge;
            // An empty badge skips the arrow check and draws empty text.
            if (badge.Length > 0)
            {
                char last = badge[badge.Length - 1];
                // Arrow indices 0 to 3 are up, right, down and left, passed to Ui.Arrow as the
                // direction.
                if (last == '↑') arrow = 0;
                else if (last == '→') arrow = 1;
                else if (last == '↓') arrow = 2;
                else if (last == '←') arrow = 3;
                if (arrow >= 0) text = badge.Substring(0, badge.Length - 1).Trim();
            }
            // Text longer than 3 characters drops from 15 pt to 12.5 pt.
            Font f = Fonts.Get(Face.Black, text.Length > 3 ? 12.5f : 15f);
            float w = Ui.Width(g, text, f);
            float aw = arrow >= 0 ? Ui.F(10f) : 0f, gap = arrow >= 0 ? Ui.F(3f) : 0f;
            // Text, gap and arrow are centred as one group within the badge.
            float x = r.X + (r.Width - w - aw - gap) / 2f;
            Ui.Text(g, text, f, c, new RectangleF(x, r.Y, w + 1f, r.Height), HAlign.Left, false);
            if (arrow >= 0) Ui.Arrow(g, x + w + gap + aw / 2f, r.Y + r.Height / 2f, Ui.F(4.5f), c, Math.Max(1.4f, Ui.F(1.8f)), arrow);
        }

        protected override void Dispose(bool disposing)
        { if (disposing) anim.Dispose(); base.Dispose(disposing); }
    }
}
