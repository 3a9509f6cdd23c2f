/*
 * Runs the wheel calibration dialog. Run dims the owner and shows a modal card that steps through
 * Pick, Steer, Gas, Brake and Clutch. After a wheel is picked, a 30 ms timer polls it. At the
 * start of each step, the first successful reading becomes the rest state of a fresh AxisDetector,
 * which excludes the axes that earlier steps already claimed. Done stores the followed axis and
 * its extremes in the shared WheelSetupResult and moves on. Run returns that result only on OK,
 * and ApplyTo then copies it into Settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AzimuthMapper
{
    internal sealed class WheelSetupResult
    {
        public WheelDevice Device;
        public int SteerAxis = -1, GasAxis = -1, BrakeAxis = -1, ClutchAxis = -1;
        public int SteerMin, SteerMax; public bool SteerInvert;
        public int GasRest, GasFull, BrakeRest, BrakeFull, ClutchRest, ClutchFull;

        /// <summary>
        /// Compares the stored wheel IDs before overwriting them. Moving this after the copy would
        /// make same always true.
        /// </summary>
        public void ApplyTo(Settings s)
        {
            // Button bindings are reset to the family defaults for a different wheel, or when none are bound.
            bool same = s.WheelVid == Device.Vid && s.WheelPid == Device.Pid;
            s.WheelVid = Device.Vid; s.WheelPid = Device.Pid; s.WheelName = Device.Name;
            s.SteerAxis = SteerAxis; s.SteerMin = SteerMin; s.SteerMax = SteerMax; s.SteerInvert = SteerInvert;
            s.GasAxis = GasAxis; s.GasRest = GasRest; s.GasFull = GasFull;
            s.BrakeAxis = BrakeAxis; s.BrakeRest = BrakeRest; s.BrakeFull = BrakeFull;
            s.ClutchAxis = ClutchAxis; s.ClutchRest = ClutchRest; s.ClutchFull = ClutchFull;
            s.WheelEnabled = true;
            // Treats a table whose every slot is 0 as having no bindings at all, just like a
            // different wheel.
            bool unbound = Array.TrueForAll(s.WheelBindings, r => Array.TrueForAll(r, c => c == 0));
            if (!same || unbound)
                s.WheelBindings = WheelModels.DefaultBindings(WheelModels.FamilyOf(Device.Vid, Device.Pid));
        }
    }

    /// <summary>Wheel setup: pick the wheel, turn it, press the pedals. Returns null when cancelled.</summary>
    internal static class WheelSetup
    {
        public static WheelSetupResult Run(Form owner)
        {
            using (var dim = new DimForm(owner))
            using (var card = new WheelSetupCard())
            {
                // The dim form is shown first so it can own the modal card.
                dim.Show(owner);
                Rectangle r = owner.RectangleToScreen(owner.ClientRectangle);
                card.StartPosition = FormStartPosition.Manual;
                // Centres the card horizontally over the owner's client area and keeps it at least
                // 20 px below the top.
                card.Location = new Point(r.X + (r.Width - card.Width) / 2, r.Y + Math.Max(Ui.Px(20f), (r.Height - card.Height) / 2));
                DialogResult result = card.ShowDialog(dim);
                dim.Close();
                owner.Activate();
                // Both forms are disposed on leaving the using blocks. The result object stays
                // valid because it is a plain object held by the caller.
                return result == DialogResult.OK ? card.Result : null;
            }
        }
    }

    /// <summary>The setup card in ModalCard's look: one step at a time, the chosen wheel polled every 30 ms.
    /// Each step waits for an axis to travel well past rest (the steering one to both sides) and then
    /// to come back, so one press is not taken for the next step.</summary>
    internal sealed class WheelSetupCard : Form
    {
        enum Step { Pick, Steer, Gas, Brake, Clutch }

        public readonly WheelSetupResult Result = new WheelSetupResult();
        readonly ToolButton next, cancel;
        readonly Timer timer = new Timer { Interval = 30 };
        /// <summary>
        /// Axes claimed by finished steps, so a later step's detector cannot pick the same axis
        /// again.
        /// </summary>
        readonly List<int> taken = new List<int>();
        readonly int shadow, border;
        List<WheelDevice> devices;
        /// <summary>
        /// Index into devices, or -1 while no wheel is selected.
        /// </summary>
        int picked = -1;
        Step step;
        AxisDetector detector;
        int axis, side, first, second;    // followed axis, its sign when first moved, the extremes on each side
        bool turned;                      // steering: the right side was reached too
        float level;                      // live bar: pedal travel 0..1, steering -1 (left)..1 (right)
        string body = "";
        float bodyY, bodyH, contentY, buttonsY;

        float Pad { get { return Ui.F(28f); } }
        bool HasNext { get { return step == Step.Pick || step == Step.Clutch; } }   // Continue / Look again / Skip
        RectangleF Card { get { return new RectangleF(0f, 0f, Width - shadow, Height - shadow); } }
        RectangleF Bar { get { return new RectangleF(Pad, contentY, Card.Width - Pad * 2f, Ui.F(28f)); } }
        RectangleF Row(int i) { return new RectangleF(Pad, contentY + i * Ui.F(52f), Card.Width - Pad * 2f, Ui.F(44f)); }

        public WheelSetupCard()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            KeyPreview = true;
            DoubleBuffered = true;
            BackColor = Theme.P.Ivory;
            AutoScaleMode = AutoScaleMode.None;
            shadow = Ui.Px(10f);
            border = Math.Max(3, Ui.Px(4f));

            next = new ToolButton { Backdrop = () => Theme.P.Ivory };
            next.LeftClicked += delegate { Next(); };
            cancel = new ToolButton { Style = BtnStyle.Modal, Text = "Cancel", Backdrop = () => Theme.P.Ivory };
            cancel.LeftClicked += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(next);
            Controls.Add(cancel);
            timer.Tick += delegate { Poll(); };
            Begin(Step.Pick);
        }

        /// <summary>
        /// Resets the per-step state. Setting detector to null makes the next successful poll
        /// record a fresh rest state for this step.
        /// </summary>
        void Begin(Step s)
        {
            step = s;
            detector = null;
            axis = -1;
            turned = false;
            level = 0f;
            if (s == Step.Pick)
            {
                // Xbox 360 pads are left out of the list. A single remaining device is
                // preselected, so Continue is enabled at once.
                devices = WinJoy.Devices().FindAll(d => !WheelModels.IsXbox360Pad(d.Vid, d.Pid));
                foreach (WheelDevice d in devices) d.Name = WheelModels.KnownName(d.Vid, d.Pid) ?? d.Name;
                picked = devices.Count == 1 ? 0 : -1;
            }
            next.Visible = HasNext;
            next.Style = s == Step.Clutch ? BtnStyle.Modal : BtnStyle.ModalConfirm;
            next.Text = s == Step.Clutch ? "Skip" : devices.Count == 0 ? "Look again" : "Continue";
            next.TrailingArrow = s == Step.Pick && devices.Count > 0;
            // With no devices, the button reads "Look again" and stays enabled so the list can be
            // rebuilt.
            next.Enabled = s != Step.Pick || devices.Count == 0 || picked >= 0;
            // Polling runs only once a device has been chosen, because Poll reads Result.Device.
            timer.Enabled = s != Step.Pick;
            Arrange();
        }

        void Next()
        {
            // Skip on the clutch step closes with OK and leaves ClutchAxis at -1.
            if (step == Step.Clutch) { DialogResult = DialogResult.OK; Close(); }
            else if (devices.Count == 0) Begin(Step.Pick);
            else if (picked >= 0) { Result.Device = devices[picked]; Begin(Step.Steer); }
        }

        string Title
        {
            get
            {
                switch (step)
                {
                    case Step.Pick: return devices.Count == 0 ? "No wheel found" : "Pick your wheel";
                    case Step.Steer: return "Turn the wheel";
                    case Step.Gas: return "Press the gas";
                    case Step.Brake: return "Press the brake";
                    default: return "Press the clutch";
                }
            }
        }

        string Body()
        {
            string pedal = step == Step.Gas ? "gas" : step == Step.Brake ? "brake" : "clutch";
            switch (step)
            {
                case Step.Pick:
                    return devices.Count == 0
                        ? "No wheel is plugged in. Plug it in (for a Logitech wheel, start G HUB too), then click Look again."
                        : "Click the wheel you drive with, then Continue.";
                case Step.Steer:
                    return axis < 0 ? "Turn the wheel all the way to the left."
                        : !turned ? "Now all the way to the right."
                        : "Good. Now bring it back to the centre.";
                default:
                    return axis >= 0 ? "Got it. Now let the pedal go."
                        : "Press the " + pedal + " pedal all the way down, then let it go."
                          + (step == Step.Clutch ? " No clutch pedal? Click Skip." : "");
            }
        }

        /// <summary>Size the card to the step's text and content, keeping its centre, and place the buttons.</summary>
        void Arrange()
        {
            body = Body();
            float w = Ui.F(520f);
            int bw, cw;
            using (var probe = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(probe))
            {
                Ui.Prepare(g);
                // Measures the body on a throwaway bitmap, because the form may not have a handle
                // or be visible yet.
                bodyH = Ui.Wrapped(g, body, Fonts.Get(Face.Body, 13f), Color.Black, new RectangleF(0f, 0f, w - shadow - Pad * 2f, 9999f), 1.5f, true);
                Font label = Fonts.Get(Face.ExtraBold, 17f);
                bw = Math.Max(Ui.Px(110f), Ui.Px(40f) + (int)Ui.Width(g, next.Text.ToUpperInvariant(), label) + (next.TrailingArrow ? Ui.Px(18f) : 0));
                cw = Math.Max(Ui.Px(96f), Ui.Px(36f) + (int)Ui.Width(g, "CANCEL", label));
            }
            // Must match OnPaint's kicker offset (24), title height (38 × 0.92) and gap, or the
            // body text would overlap the title.
            float y = Pad + Ui.F(24f) + Ui.F(38f * 0.92f) + Ui.F(14f);
            bodyY = y;
            y += bodyH;
            contentY = y + Ui.F(16f);
            // The content is the live bar on axis steps or the device rows when picking. With no
            // devices, only the body text sits above the buttons.
            if (step != Step.Pick) y = Bar.Bottom;
            else if (devices.Count > 0) y = Row(devices.Count - 1).Bottom;
            buttonsY = y + Ui.F(22f);
            int h = (int)(buttonsY + Ui.F(42f) + Pad) + shadow;
            // Shifts the form by half the change in height so its centre stays put when the text
            // grows or shrinks.
            if (Visible) Top += (Height - h) / 2;
            Size = new Size((int)w, h);

            int bh = Ui.Px(42f), right = (int)(Card.Right - Pad);
            if (HasNext) { next.Bounds = new Rectangle(right - bw, (int)buttonsY, bw, bh); right = next.Left - Ui.Px(10f); }
            cancel.Bounds = new Rectangle(right - cw, (int)buttonsY, cw, bh);
            // The union of the card and its offset shadow cuts away the two corner areas that
            // neither covers.
            var region = new Region(new Rectangle(0, 0, Width - shadow, Height - shadow));
            region.Union(new Rectangle(shadow, shadow, Width - shadow, Height - shadow));
            Region = region;
            Invalidate(true);
        }

        void Poll()
        {
            WheelDevice device = Result.Device;
            // A failed read skips this tick and leaves all state as it was.
            if (!WinJoy.Read(device.Id, out WheelState w)) return;
            // The first reading of a step becomes the rest state, so the user should not be
            // touching the control when the step begins.
            if (detector == null) { detector = new AxisDetector(w, device.Spans, device.HasAxis, taken); return; }
            detector.Feed(w);
            bool steer = step == Step.Steer;
            float old = level;
            // Steering needs 30% of the span to lock onto an axis and pedals need 50%, which keeps
            // small jitter from being taken as the chosen axis.
            int a = detector.Best(w, steer ? 0.3f : 0.5f, out float best, out int extreme);
            if (axis < 0)
            {
                // Before any axis is locked, the bar shows the largest deviation. For steering it
                // is drawn leftward and doubled, since the user is first asked to turn left.
                level = steer ? -2f * best : best;
                if (a < 0) { if (level != old) Invalidate(Rectangle.Ceiling(Bar)); return; }
                axis = a;
                // Records which direction the axis first moved. For steering, that side is treated
                // as left from here on.
                side = Math.Sign(w.Axis(a) - detector.Rest(a));
            }

            int d = w.Axis(axis) - detector.Rest(axis);
            float travel = Math.Abs(d) / (float)Math.Max(1, device.Spans[axis]);
            // Steering doubles the travel so half the span fills one side of the bar. Example: a
            // deviation of 16384 on a span of 65535 gives travel 0.25 and a level of ±0.5.
            level = steer ? (Math.Sign(d) == side ? -2f : 2f) * travel : travel;
            if (a == axis)
            {
                // While the followed axis is still the top mover past the threshold, its extreme
                // is saved. Readings on the first side update first, and readings on the other
                // side update second and mark the turn as done.
                if (!steer || Math.Sign(d) == side) first = extreme;
                else { second = extreme; turned = true; }
            }
            else if (travel < 0.1f && (turned || !steer))
            {
                Done();
                return;
            }
            // A change in body text means the card must be re-laid out. Otherwise only the bar is
            // repainted.
            if (Body() != body) Arrange();
            else if (level != old) Invalidate(Rectangle.Ceiling(Bar));
        }

        /// <summary>The followed axis went out and came back: keep it and go on to the next step.</summary>
        void Done()
        {
            // Steering reads first as the left extreme and second as the right. If the left
            // reading is the larger value, SteerInvert is set. Example: first 64000 and second
            // 1000 give min 1000, max 64000 and invert.
            WheelSetupResult r = Result;
            int rest = detector.Rest(axis);
            switch (step)
            {
                case Step.Steer:
                    r.SteerAxis = axis; r.SteerMin = Math.Min(first, second); r.SteerMax = Math.Max(first, second); r.SteerInvert = first > second;
                    break;
                case Step.Gas: r.GasAxis = axis; r.GasRest = rest; r.GasFull = first; break;
                case Step.Brake: r.BrakeAxis = axis; r.BrakeRest = rest; r.BrakeFull = first; break;
                default:
                    r.ClutchAxis = axis; r.ClutchRest = rest; r.ClutchFull = first;
                    // The clutch is the last step, so polling stops and the dialog closes with OK
                    // without claiming the axis.
                    timer.Stop();
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
            }
            taken.Add(axis);
            // Relies on the Step enum order Steer, Gas, Brake, Clutch to advance.
            Begin(step + 1);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (step != Step.Pick) return;
            for (int i = 0; i < devices.Count; i++)
            {
                // Selecting a row enables Continue, because a device now exists and is picked.
                if (Row(i).Contains(e.Location)) { picked = i; next.Enabled = true; Invalidate(true); }
            }
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Enter acts only when the Next button is visible and enabled, so on the automatic
            // steps it falls through to the base handling.
            if (keyData == Keys.Return && HasNext && next.Enabled) { Next(); return true; }
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            return base.ProcessDialogKey(keyData);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Palette p = Theme.P;
            Ui.Prepare(g);
            RectangleF r = Card;
            // The red shadow is filled at the offset first, and the card is boxed over it.
            Ui.Fill(g, new RectangleF(shadow, shadow, Width - shadow, Height - shadow), p.Red);
            Ui.Box(g, r, p.Ivory, p.Ink, border);

            float inner = r.Width - Pad * 2f;
            float y = Pad;
            // The step number comes from the enum position, so Pick is step 1 of 5.
            string kicker = "Wheel setup · step " + ((int)step + 1) + " of 5";
            Ui.Tracked(g, kicker.ToUpperInvariant(), Fonts.Get(Face.BodyHeavy, 11f), p.Red, Pad, y + Ui.F(7f), Ui.F(2f), false);
            y += Ui.F(24f);
            Ui.Text(g, Title.ToUpperInvariant(), Fonts.Get(Face.Black, 38f), p.Ink, new RectangleF(Pad, y, inner, Ui.F(38f * 0.92f)), HAlign.Left, false);
            Ui.Wrapped(g, body, Fonts.Get(Face.Body, 13f), p.HelpText, new RectangleF(Pad, bodyY, inner, bodyH + 10f), 1.5f, false);

            float line = Math.Max(1.5f, Ui.F(2f));
            if (step == Step.Pick)
            {
                // One row per wheel: name, and its VID:PID at the right; the picked one in red.
                for (int i = 0; i < devices.Count; i++)
                {
                    RectangleF row = Row(i);
                    bool on = i == picked;
                    Ui.Box(g, row, on ? p.Red : p.Paper, p.Ink, line);
                    string id = devices[i].Vid.ToString("X4") + ":" + devices[i].Pid.ToString("X4");
                    Font small = Fonts.Get(Face.BodyMedium, 11.5f);
                    float idW = Ui.Width(g, id, small);
                    Ui.Text(g, id, small, on ? p.OnRed : p.Muted, new RectangleF(row.Right - Ui.F(14f) - idW, row.Y, idW + 1f, row.Height), HAlign.Left, false);
                    Ui.Text(g, devices[i].Name, Fonts.Get(Face.BodyBold, 14f), on ? p.OnRed : p.Ink,
                        new RectangleF(row.X + Ui.F(14f), row.Y, row.Width - idW - Ui.F(40f), row.Height), HAlign.Left, true);
                }
                return;
            }

            // Live travel of the axis being moved: steering from the centre out, a pedal from the left.
            RectangleF bar = Bar;
            Ui.Box(g, bar, p.Paper, p.Ink, line);
            RectangleF fill = RectangleF.Inflate(bar, -line, -line);
            // Clamps the level because steering levels can reach ±2.
            float v = Math.Max(-1f, Math.Min(1f, level));
            if (step == Step.Steer)
            {
                float mid = fill.X + fill.Width / 2f, len = fill.Width / 2f * v;
                // Grows from the centre line: negative levels go left and positive levels go
                // right.
                Ui.Fill(g, new RectangleF(Math.Min(mid, mid + len), fill.Y, Math.Abs(len), fill.Height), p.Red);
                Ui.Fill(g, new RectangleF(mid - line / 2f, fill.Y, line, fill.Height), p.Ink);
            }
            else Ui.Fill(g, new RectangleF(fill.X, fill.Y, fill.Width * Math.Max(0f, v), fill.Height), p.Red);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is a field rather than a child control, so closing the form does not
            // dispose it.
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
