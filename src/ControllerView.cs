/*
 * Draws a gamepad picture scaled to fit the control, with live overlays showing which buttons,
 * sticks and triggers are active, and turns mouse movement and clicks into pad parts. Every paint
 * starts by recomputing the layout (image rectangle, scale and trigger-meter boxes); hit testing
 * then reuses those values. The caller pushes input through Display and an outside selection
 * through Highlight, and both only repaint on change. HoverChanged and PartClicked report what the
 * mouse is on. Static maps translate between PadPart and PadInput so the pad and the function list
 * agree.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AzimuthMapper
{
    /// <summary>
    /// The pad artwork with live overlays. Every button sits on its real location measured
    /// from the artwork. A pressed part glows red; a hovered or highlighted part gets an
    /// outline around it rather than a tint.
    /// </summary>
    internal sealed class ControllerView : Widget
    {
        /// <summary>
        /// Raised with the new part each time the part under the cursor changes, including
        /// PadPart.None when the cursor leaves every part.
        /// </summary>
        public event Action<PadPart> HoverChanged;
        /// <summary>
        /// Raised on a left click with the part under the cursor; no event is raised when the click
        /// lands on empty space.
        /// </summary>
        public event Action<PadPart> PartClicked;

        /// <summary>
        /// Size of the artwork's own coordinate space; every position and radius below is in these
        /// units and is mapped by P and R.
        /// </summary>
        private const float ArtW = 724f;
        private const float ArtH = 509f;

        /// <summary>
        /// May be null, in which case only the backdrop and overlays are drawn.
        /// </summary>
        private readonly Image art;
        private PadState state;
        private MouseMode mouseMode;
        private PadPart hover;
        /// <summary>
        /// A part outlined because of an outside selection, kept separate from hover so either one
        /// alone draws an outline.
        /// </summary>
        private PadPart external;

        /// <summary>
        /// Window-space rectangle the artwork is drawn into, recomputed by LayoutArt on every paint
        /// and read by hit testing between paints.
        /// </summary>
        private RectangleF img;
        private RectangleF ltMeter;
        private RectangleF rtMeter;

        /// <summary>
        /// Cached dot-pattern brush, with the palette and UI scale it was built for so EnsureDots
        /// knows when to rebuild it.
        /// </summary>
        private TextureBrush dots;
        private Palette dotsFor;
        private float dotsScale;

        /// <summary>
        /// Artwork-to-window factor, also recomputed on each paint.
        /// </summary>
        private float scale = 1f;

        public ControllerView(Image artwork)
        {
            art = artwork;
            // The backdrop colour is read through a delegate each time, so a theme change is
            // picked up without rebuilding the control.
            Backdrop = () => Theme.P.StageB;
            Cursor = Cursors.Default;
        }

        public void Display(PadState s, MouseMode mode)
        {
            // Skips the repaint when neither the state nor the mouse mode changed, since Display
            // may be called far more often than the picture actually changes.
            if (Equals(s, state) && mode == mouseMode) return;
            state = s; mouseMode = mode; Invalidate();
        }

        /// <summary>Outline a part because the function list has it.</summary>
        public void Highlight(PadPart part)
        {
            // Repeating the current part does nothing, so the list can call this freely without
            // forcing repaints.
            if (part == external) return;
            external = part; Invalidate();
        }

        // ---------- controller model --------------------------------------------------
        //
        // Everything below is measured on the artwork in pixels, then scaled onto the
        // window at run time.

        // Face buttons.
        private static readonly PointF FaceY = new PointF(548.6f, 98.1f);
        /// <summary>
        /// X sits left and B right of the A/Y column; all four share FaceR as radius.
        /// </summary>
        private static readonly PointF FaceX = new PointF(498.9f, 146.0f);
        private static readonly PointF FaceB = new PointF(598.5f, 148.0f);
        private static readonly PointF FaceA = new PointF(548.6f, 195.7f);

        private static readonly PointF StickL = new PointF(175.5f, 145.5f);
        /// <summary>
        /// The right stick sits lower than the left, at the bottom right of the D-pad; each stick
        /// has a well (StickWellR), a cap (StickCapR) and a drawn travel of StickTravel.
        /// </summary>
        private static readonly PointF StickR = new PointF(456f, 256.0f);

        private static readonly PointF DpadC = new PointF(267f, 261.5f);
        /// <summary>
        /// Together these two values build four arm rectangles around DpadC in DpadArm.
        /// </summary>
        private const float DpadHalfW = 19f;   // half the arm width
        private const float DpadHalfL = 50f;   // arm length from centre to tip

        private const float FaceR = 24.3f;
        private const float StickCapR = 52f;
        private const float StickWellR = 67f;
        /// <summary>
        /// How far the drawn stick tip moves at full deflection; LayoutArt also keeps this much
        /// space above the image.
        /// </summary>
        private const float StickTravel = 30f;
        private const float SmallR = 16.8f;    // view / menu
        private const float GuideR = 28.6f;

        private static readonly PointF ViewC = new PointF(308.8f, 145.5f);
        private static readonly PointF MenuC = new PointF(415f, 145f);
        /// <summary>
        /// The guide button sits above and between the view and menu buttons.
        /// </summary>
        private static readonly PointF GuideC = new PointF(361.6f, 74.5f);

        // The bumpers are traced polygons: one shape that is drawn, outlined and
        // measured against a click.

        /// <summary>Left bumper.</summary>
        private static readonly PointF[] BumperL = new[]
        {
            new PointF(244f,  21f), new PointF(232f,  12f), new PointF(224f,   9f), new PointF(197f,  11f),
            new PointF(168f,  17f), new PointF(144f,  27f), new PointF(125f,  40f),
            new PointF(117f,  49f), new PointF(117f,  59f), new PointF(147f,  43f),
            new PointF(172f,  34f), new PointF(213f,  26f), new PointF(244f,  24f),
        };

        /// <summary>Right bumper.</summary>
        private static readonly PointF[] BumperR = new[]
        {
            new PointF(479f,  21f), new PointF(479f,  24f), new PointF(482f,  25f), new PointF(501f,  25f),
            new PointF(525f,  28f), new PointF(561f,  37f), new PointF(583f,  46f),
            new PointF(608f,  60f), new PointF(608f,  51f), new PointF(592f,  35f),
            new PointF(571f,  23f), new PointF(552f,  16f), new PointF(533f,  12f),
            new PointF(499f,   9f), new PointF(491f,  12f),
        };

        // ---------- hit testing -------------------------------------------------------

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Hit testing uses the layout from the last paint, so it matches what is on screen.
            base.OnMouseMove(e);
            var p = HitTest(e.Location);
            // Nothing changes while the cursor stays on the same part, which keeps moves inside
            // one button from causing repaints or events.
            if (p == hover) return;
            hover = p;
            // A hand cursor marks a clickable part.
            Cursor = p == PadPart.None ? Cursors.Default : Cursors.Hand;
            Invalidate();
            if (HoverChanged != null) HoverChanged(p);
        }

        /// <summary>The callout left; take its highlight with it if the cursor is not still on the pad.</summary>
        public void ClearHoverIfOutside()
        {
            // Checks the real cursor position rather than an event, because this is called from
            // outside when a callout closes and the mouse may already be over the pad again.
            if (hover == PadPart.None) return;
            if (RectangleToScreen(ClientRectangle).Contains(Cursor.Position)) return;
            hover = PadPart.None; Invalidate();
            if (HoverChanged != null) HoverChanged(PadPart.None);
        }

        /// <summary>
        /// When leaving the control, clears any hover and reports None so listeners drop their
        /// highlight.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hover != PadPart.None) { hover = PadPart.None; Invalidate(); if (HoverChanged != null) HoverChanged(PadPart.None); }
        }

        protected override void OnLeftClick()
        {
            base.OnLeftClick();
            // Relies on hover having been set by the last mouse move, so a click only counts on
            // the part the user can see outlined.
            if (hover != PadPart.None && PartClicked != null) PartClicked(hover);
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(); }

        /// <summary>
        /// The first test that matches wins, so earlier tests take priority where regions overlap.
        /// Face and small buttons get a slack of 2 artwork units and the guide 1, to make small
        /// targets easier to hit.
        /// </summary>
        private PadPart HitTest(Point pt)
        {
            float px = pt.X, py = pt.Y;
            // Compares squared distances, which avoids a square root. The centre and radius go
            // through P and R, so the test happens in window pixels.
            Func<PointF, float, bool> InCircle = (l, r) =>
            {
                var c = P(l);
                float dx = px - c.X, dy = py - c.Y;
                return dx * dx + dy * dy <= R(r) * R(r);
            };

            if (InCircle(FaceA, FaceR + 2f)) return PadPart.A;
            if (InCircle(FaceB, FaceR + 2f)) return PadPart.B;
            if (InCircle(FaceX, FaceR + 2f)) return PadPart.X;
            if (InCircle(FaceY, FaceR + 2f)) return PadPart.Y;
            if (InCircle(ViewC, SmallR + 2f)) return PadPart.View;
            if (InCircle(MenuC, SmallR + 2f)) return PadPart.Menu;
            if (InCircle(GuideC, GuideR + 1f)) return PadPart.Guide;

            // The arms leave the centre of the cross open (roughly ±17 artwork units around
            // DpadC), so a click right on the hub matches no D-pad arm.
            foreach (var d in new[] { PadPart.DUp, PadPart.DDown, PadPart.DLeft, PadPart.DRight })
                if (DpadArm(d).Contains(px, py)) return d;

            // The whole well counts as the stick, not just the cap, which lets a click land even
            // when the drawn tip is pushed aside.
            if (InCircle(StickL, StickWellR)) return PadPart.LS;
            if (InCircle(StickR, StickWellR)) return PadPart.RS;

            // The bumpers are tested against the same scaled polygon that DrawBumper paints, so
            // the clickable area matches the drawn shape exactly.
            using (var gp = new GraphicsPath())
            {
                gp.AddPolygon(Poly(BumperL));
                if (gp.IsVisible(px, py)) return PadPart.LB;
            }
            using (var gp = new GraphicsPath())
            {
                gp.AddPolygon(Poly(BumperR));
                if (gp.IsVisible(px, py)) return PadPart.RB;
            }

            // The meters are already in window coordinates, so they grow by a fixed UI margin of 6
            // instead of an artwork-scaled one.
            if (RectangleF.Inflate(ltMeter, Ui.F(6), Ui.F(6)).Contains(px, py)) return PadPart.LT;
            if (RectangleF.Inflate(rtMeter, Ui.F(6), Ui.F(6)).Contains(px, py)) return PadPart.RT;
            return PadPart.None;
        }

        /// <summary>Which controller part shows a given input.</summary>
        public static PadPart PartFor(PadInput input)
        {
            // Each button input maps to its own part. The steering and left-axis inputs, plus LS
            // itself, all light the left stick. Any input not listed falls to the right stick.
            switch (input)
            {
                case PadInput.A: return PadPart.A;
                case PadInput.B: return PadPart.B;
                case PadInput.X: return PadPart.X;
                case PadInput.Y: return PadPart.Y;
                case PadInput.LB: return PadPart.LB;
                case PadInput.RB: return PadPart.RB;
                case PadInput.LT: return PadPart.LT;
                case PadInput.RT: return PadPart.RT;
                case PadInput.View: return PadPart.View;
                case PadInput.Menu: return PadPart.Menu;
                case PadInput.Guide: return PadPart.Guide;
                case PadInput.DUp: return PadPart.DUp;
                case PadInput.DDown: return PadPart.DDown;
                case PadInput.DLeft: return PadPart.DLeft;
                case PadInput.DRight: return PadPart.DRight;
                // These cases fall through to LS, so every left-stick direction outlines the same
                // part.
                case PadInput.SteerLeft:
                case PadInput.SteerRight:
                case PadInput.LeftUp:
                case PadInput.LeftDown:
                case PadInput.LS: return PadPart.LS;
                default: return PadPart.RS;
            }
        }

        /// <summary>Which input a controller part programs — what a click on that part asks for.
        /// The view and the function list both speak PadInput, so the pad and the list agree.</summary>
        public static PadInput InputFor(PadPart part)
        {
            // Sticks have no single input, so LS asks for SteerLeft. Every part not listed,
            // including RS and PadPart.None, yields LookLeft.
            switch (part)
            {
                case PadPart.A: return PadInput.A;
                case PadPart.B: return PadInput.B;
                case PadPart.X: return PadInput.X;
                case PadPart.Y: return PadInput.Y;
                case PadPart.LB: return PadInput.LB;
                case PadPart.RB: return PadInput.RB;
                case PadPart.LT: return PadInput.LT;
                case PadPart.RT: return PadInput.RT;
                case PadPart.View: return PadInput.View;
                case PadPart.Menu: return PadInput.Menu;
                case PadPart.Guide: return PadInput.Guide;
                case PadPart.DUp: return PadInput.DUp;
                case PadPart.DDown: return PadInput.DDown;
                case PadPart.DLeft: return PadInput.DLeft;
                case PadPart.DRight: return PadInput.DRight;
                case PadPart.LS: return PadInput.SteerLeft;
                default: return PadInput.LookLeft;
            }
        }

        /// <summary>What the pad calls a part. The sticks and the guide button take words;
        /// every other part uses its input badge with the arrows spelled out.</summary>
        public static string NameOf(PadPart part)
        {
            switch (part)
            {
                case PadPart.LS: return "Left stick";
                case PadPart.RS: return "Right stick";
                case PadPart.Guide: return "Xbox button";
                // For other parts the label comes from the input's badge with arrow glyphs
                // replaced, so for example a badge holding "↑" reads "UP".
                default: return Inputs.Info(InputFor(part)).Badge.Replace("↑", "UP").Replace("↓", "DOWN")
                    .Replace("←", "LEFT").Replace("→", "RIGHT");
            }
        }

        // ---------- geometry: the artwork space <-> the window ------------------------

        private void LayoutArt()
        {
            // Reserves space above the image so the drawn stick tip has room when pushed up.
            float pad = Ui.F(StickTravel);       // head-room for a stick pushed to its wall
            float below = Ui.F(40);              // the STEER strip

            // Keeps 66 UI units free on each side and fits the art inside, keeping its aspect
            // ratio by taking the smaller of the two ratios. The 0.05 floor stops a tiny or
            // collapsed control from giving a zero or negative scale.
            float fitW = Width - 2f * Ui.F(66);
            float fitH = Height - pad - below;
            scale = Math.Max(0.05f, Math.Min(fitW / ArtW, fitH / ArtH));
            float w = ArtW * scale, h = ArtH * scale;
            // Centres the image horizontally and vertically within the space between the top
            // padding and the steer strip. With Ui.F(n) = n on a 900×600 control: fitW = 768 and
            // fitH = 530, so scale = min(1.061, 1.041) = 1.041. The image is then about 754×530 at
            // (73, 30).
            img = new RectangleF((Width - w) / 2f, pad + (fitH - h) / 2f, w, h);

            // the LT/RT meters sit clear of the pad
            float mw = Ui.F(16), mh = Math.Max(Ui.F(60), h * 0.40f);
            // Each meter starts from a point 70 artwork units in from its image edge and is then
            // pulled outward by the clamps below. In the 900×600 example, LT starts at 103.9 and
            // is clamped to 47.05 (image left − 16 − 10). RT starts at 780 and is pushed to 836.95
            // (image right + 10), which is still under the 850 limit at the right edge.
            ltMeter = new RectangleF(img.X + 70f * scale - mw - Ui.F(26), img.Y + Ui.F(8), mw, mh);
            rtMeter = new RectangleF(img.Right - 70f * scale + Ui.F(26), img.Y + Ui.F(8), mw, mh);
            // Keeps the LT meter left of the image but no closer than 12 to the control edge.
            ltMeter.X = Math.Max(Ui.F(12), Math.Min(ltMeter.X, img.X - mw - Ui.F(10)));
            // Keeps the RT meter right of the image but at least 34 + its width from the right
            // edge, which leaves room for the rotated caption.
            rtMeter.X = Math.Min(Width - Ui.F(34) - mw, Math.Max(rtMeter.X, img.Right + Ui.F(10)));
        }

        /// <summary>
        /// Maps an artwork point to window pixels with the scale and offset from the last
        /// LayoutArt; before the first paint it uses an empty image and a scale of 1.
        /// </summary>
        private PointF P(PointF a) { return new PointF(img.X + a.X * scale, img.Y + a.Y * scale); }
        private float R(float r) { return r * scale; }

        /// <summary>
        /// Builds the bounding box used to draw or fill a circle of radius r around c.
        /// </summary>
        private static RectangleF Circle(PointF c, float r) { return new RectangleF(c.X - r, c.Y - r, r * 2f, r * 2f); }

        /// <summary>
        /// One arm of the cross pad, as a rectangle in window coordinates.
        /// </summary>
        private RectangleF DpadArm(PadPart part)
        {
            // Each arm spans from its tip (50 units from the centre) to 2 units past the hub edge
            // at 19. For DUp that gives y = C.Y − 50 with height 33, so the arm ends at C.Y − 17
            // and slightly overlaps the hub.
            float hw = DpadHalfW, len = DpadHalfL;
            float x, y, w, h;
            switch (part)
            {
                case PadPart.DUp: x = DpadC.X - hw; y = DpadC.Y - len; w = hw * 2f; h = len - hw + 2f; break;
                case PadPart.DDown: x = DpadC.X - hw; y = DpadC.Y + hw - 2f; w = hw * 2f; h = len - hw + 2f; break;
                case PadPart.DLeft: x = DpadC.X - len; y = DpadC.Y - hw; w = len - hw + 2f; h = hw * 2f; break;
                default: x = DpadC.X + hw - 2f; y = DpadC.Y - hw; w = len - hw + 2f; h = hw * 2f; break;
            }
            return new RectangleF(img.X + x * scale, img.Y + y * scale, w * scale, h * scale);
        }

        /// <summary>
        /// Returns a new array, leaving the static artwork outline untouched.
        /// </summary>
        private PointF[] Poly(PointF[] src)
        {
            var o = new PointF[src.Length];
            for (int i = 0; i < src.Length; i++) o[i] = P(src[i]);
            return o;
        }

        // ---------- painting ----------------------------------------------------------

        private bool Pressed(ushort bit) { return (state.Buttons & bit) != 0; }

        private void EnsureDots()
        {
            // Reuses the cached brush while the palette object and the UI scale (within 0.01) are
            // the same. Otherwise the old brush is disposed before the new one is built.
            if (dots != null && ReferenceEquals(dotsFor, Theme.P) && Math.Abs(dotsScale - Ui.S) < 0.01f) return;
            if (dots != null) dots.Dispose();

            // One tile holds a single dot near its corner; tiling the brush repeats it every cell
            // pixels. The cell is at least 6 pixels, and the dot at least 1.4.
            int cell = Math.Max(6, Ui.Px(15f));
            var bmp = new Bitmap(cell, cell);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float d = Math.Max(1.4f, Ui.F(1.7f));
                using (var b = new SolidBrush(Theme.P.Dot)) g.FillEllipse(b, 1f, 1f, d, d);
            }
            dots = new TextureBrush(bmp, WrapMode.Tile);
            bmp.Dispose();
            dotsFor = Theme.P;
            dotsScale = Ui.S;
        }

        protected override void Draw(Graphics g)
        {
            var p = Theme.P;
            // Layout is recomputed here on every paint, which is why OnResize only needs to
            // invalidate.
            LayoutArt();

            // Paints in layers from back to front: gradient, dot texture, optional spotlight,
            // shadow, artwork, button overlays, trigger meters, steer bar, caption and mode badge.
            // Each layer covers the ones before it.
            using (var bg = new LinearGradientBrush(ClientRectangle, p.StageA, p.StageB, 65f))
                g.FillRectangle(bg, ClientRectangle);
            EnsureDots();
            g.FillRectangle(dots, ClientRectangle);

            // a soft spotlight behind the pad on dark themes
            if (p.IsDark)
            {
                // The spotlight extends 12% beyond the image on each side horizontally and 18%
                // vertically, and fades from the palette's spot colour to transparent at its rim.
                var spot = RectangleF.Inflate(img, img.Width * 0.12f, img.Height * 0.18f);
                using (var gp = new GraphicsPath())
                {
                    gp.AddEllipse(spot);
                    using (var br = new PathGradientBrush(gp) { CenterColor = p.Spot, SurroundColors = new[] { Color.Transparent } })
                        g.FillEllipse(br, spot);
                }
            }

            // the shadow under the pad
            var shadow = new RectangleF(img.X + img.Width * 0.14f, img.Bottom - R(26f), img.Width * 0.72f, R(44f));
            // The shadow ellipse spans the middle 72% of the image width and starts 26 artwork
            // units above the image bottom; it is darker on dark themes (alpha 90) than on light
            // ones (alpha 55).
            using (var gp = new GraphicsPath())
            {
                gp.AddEllipse(shadow);
                using (var br = new PathGradientBrush(gp)
                {
                    CenterColor = Color.FromArgb(p.IsDark ? 90 : 55, 0, 0, 0),
                    SurroundColors = new[] { Color.Transparent }
                })
                    g.FillEllipse(br, shadow);
            }

            if (art != null) g.DrawImage(art, img);

            DrawOverlays(g);
            DrawTriggers(g);
            DrawSteer(g);

            // the caption running down the right edge
            var font = Fonts.Get(Face.ExtraBold, 10.5f);
            const string caption = "VIRTUAL XBOX 360 CONTROLLER";
            // The first call, with its last argument true, yields the caption length used to
            // centre it vertically. The second call draws it after the graphics are shifted to the
            // right edge and rotated 90°, so it reads top to bottom.
            float len = Ui.Tracked(g, caption, font, p.StageText, 0f, 0f, Ui.F(2), true);
            // Saving and restoring the graphics state stops the rotation from affecting the badge
            // drawn afterwards.
            var saved = g.Save();
            g.TranslateTransform(Width - Ui.F(14), (Height - len) / 2f);
            g.RotateTransform(90f);
            Ui.Tracked(g, caption, font, p.StageText, 0f, 0f, Ui.F(2), false);
            g.Restore(saved);

            // The badge only appears while a mouse mode is active. Its width is measured from the
            // text plus 16 of padding, so the box fits whichever label is shown.
            if (mouseMode != MouseMode.Off)
            {
                var bf = Fonts.Get(Face.ExtraBold, 12f);
                string text = mouseMode == MouseMode.Pointer ? "MOUSE POINTER ON  ·  F6" : "MOUSE STEERING ON  ·  F7";
                float bw = Ui.Tracked(g, text, bf, p.OnRed, 0f, 0f, Ui.F(0.8f), true) + Ui.F(16);
                var badge = new RectangleF(Ui.F(12), Ui.F(10), bw, Ui.F(22));
                Ui.Box(g, badge, p.Red, p.Ink, Math.Max(1.5f, Ui.F(2)));
                Ui.Tracked(g, text, bf, p.OnRed, badge.X + Ui.F(8), badge.Y + badge.Height / 2f, Ui.F(0.8f), false);
            }
        }

        /// <summary>
        /// A part is outlined when either the mouse or the outside selection points at it.
        /// </summary>
        private bool Outlined(PadPart part) { return hover == part || external == part; }

        /// <summary>
        /// The bumpers and sticks are drawn before the smaller buttons, so a face or round button's
        /// glow and ring paint on top of anything below it.
        /// </summary>
        private void DrawOverlays(Graphics g)
        {
            var p = Theme.P;
            DrawBumper(g, BumperL, Pressed(Inputs.BtnLB), Outlined(PadPart.LB));
            DrawBumper(g, BumperR, Pressed(Inputs.BtnRB), Outlined(PadPart.RB));
            DrawStick(g, StickL, state.LX, state.LY, Pressed(Inputs.BtnLS), Outlined(PadPart.LS));
            DrawStick(g, StickR, state.RX, state.RY, Pressed(Inputs.BtnRS), Outlined(PadPart.RS));
            DrawArm(g, PadPart.DUp, Pressed(Inputs.BtnDUp));
            DrawArm(g, PadPart.DDown, Pressed(Inputs.BtnDDown));
            DrawArm(g, PadPart.DLeft, Pressed(Inputs.BtnDLeft));
            DrawArm(g, PadPart.DRight, Pressed(Inputs.BtnDRight));
            DrawRound(g, ViewC, SmallR, Pressed(Inputs.BtnView), Outlined(PadPart.View));
            DrawRound(g, MenuC, SmallR, Pressed(Inputs.BtnMenu), Outlined(PadPart.Menu));
            DrawRound(g, GuideC, GuideR, Pressed(Inputs.BtnGuide), Outlined(PadPart.Guide));
            DrawFace(g, FaceA, p.FaceA, "A", Pressed(Inputs.BtnA), Outlined(PadPart.A));
            DrawFace(g, FaceB, p.FaceB, "B", Pressed(Inputs.BtnB), Outlined(PadPart.B));
            DrawFace(g, FaceX, p.FaceX, "X", Pressed(Inputs.BtnX), Outlined(PadPart.X));
            DrawFace(g, FaceY, p.FaceY, "Y", Pressed(Inputs.BtnY), Outlined(PadPart.Y));
        }

        /// <summary>
        /// Strokes the path three times, from widest and faintest to narrowest and strongest: width
        /// 3w at alpha 34, 2w at 56, then w at 78. This builds a soft halo.
        /// </summary>
        private void Glow(Graphics g, GraphicsPath path, Color c, float width)
        {
            for (int i = 3; i >= 1; i--)
                using (var pen = new Pen(Theme.Alpha(c, 34 + (3 - i) * 22), width * i) { LineJoin = LineJoin.Round })
                    g.DrawPath(pen, path);
        }

        /// <summary>
        /// The outline is at least 2 pixels wide, so it stays visible at small scales.
        /// </summary>
        private void HoverRing(Graphics g, GraphicsPath path)
        {
            using (var pen = new Pen(Theme.P.Yellow, Math.Max(2f, R(3.2f))) { LineJoin = LineJoin.Round })
                g.DrawPath(pen, path);
        }

        /// <summary>
        /// A pressed face button is refilled with its own colour lightened 28% toward white and
        /// re-lettered, so the label stays readable over the glow.
        /// </summary>
        private void DrawFace(Graphics g, PointF center, Color col, string letter, bool pressed, bool outlined)
        {
            var c = P(center);
            float r = R(FaceR);
            if (pressed)
            {
                using (var gp = new GraphicsPath())
                {
                    gp.AddEllipse(Circle(c, r + R(1f)));
                    Glow(g, gp, col, R(4f));
                }
                using (var b = new SolidBrush(Theme.Mix(col, Color.White, 0.28f)))
                    g.FillEllipse(b, Circle(c, r + R(0.8f)));
                using (var pen = new Pen(Color.FromArgb(230, 255, 255, 255), Math.Max(1.5f, R(2.2f))))
                    g.DrawEllipse(pen, Circle(c, r - R(1.6f)));
                // Fonts.Raw takes a size derived from the scaled radius, so the letter scales with
                // the pad rather than with the UI font setting.
                var font = Fonts.Raw(Face.BodyHeavy, r * 1.25f);
                Ui.Text(g, letter, font, Color.White, Circle(c, r), HAlign.Center, false);
            }
            if (outlined)
            {
                using (var gp = new GraphicsPath())
                {
                    // The outline sits 4 artwork units outside the button, so it does not cover
                    // the pressed fill.
                    gp.AddEllipse(Circle(c, r + R(4f)));
                    HoverRing(g, gp);
                }
            }
        }

        /// <summary>
        /// Used for the view, menu and guide buttons, which all glow in the palette red rather than
        /// in a colour of their own.
        /// </summary>
        private void DrawRound(Graphics g, PointF center, float radius, bool pressed, bool outlined)
        {
            var c = P(center);
            float r = R(radius);
            if (pressed)
            {
                var p = Theme.P;
                using (var gp = new GraphicsPath())
                {
                    gp.AddEllipse(Circle(c, r));
                    Glow(g, gp, p.Red, R(3.5f));
                }
                // The fill is partly transparent (alpha 165), so the artwork's icon still shows
                // through.
                using (var b = new SolidBrush(Theme.Alpha(p.Red, 165)))
                    g.FillEllipse(b, Circle(c, r));
                using (var pen = new Pen(Theme.Mix(p.Red, Color.White, 0.35f), Math.Max(1.5f, R(2.2f))))
                    g.DrawEllipse(pen, Circle(c, r - R(1f)));
            }
            if (outlined)
            {
                using (var gp = new GraphicsPath())
                {
                    gp.AddEllipse(Circle(c, r + R(4f)));
                    HoverRing(g, gp);
                }
            }
        }

        /// <summary>
        /// Takes the outline state from Outlined itself rather than from a parameter, since the
        /// arm's part identifies it.
        /// </summary>
        private void DrawArm(Graphics g, PadPart part, bool pressed)
        {
            var rc = DpadArm(part);
            if (pressed)
            {
                var p = Theme.P;
                using (var gp = Ui.RoundRect(rc, R(4f)))
                {
                    Glow(g, gp, p.Red, R(3.5f));
                    using (var b = new SolidBrush(p.Red)) g.FillPath(b, gp);
                    using (var pen = new Pen(Theme.Mix(p.Red, Color.White, 0.35f), Math.Max(1.2f, R(1.8f))))
                        g.DrawPath(pen, gp);
                }
            }
            if (Outlined(part))
            {
                // The outline is the arm grown by 2.5 artwork units, with slightly rounder corners
                // than the pressed fill.
                using (var gp = Ui.RoundRect(RectangleF.Inflate(rc, R(2.5f), R(2.5f)), R(5f)))
                    HoverRing(g, gp);
            }
        }

        private void DrawStick(Graphics g, PointF center, short ax, short ay, bool clicked, bool outlined)
        {
            var p = Theme.P;
            var c = P(center);
            // Scales axes to about −1..1. Readings within 0.02 of centre (about 655 raw) count as
            // at rest, so small jitter does not light the stick.
            float x = ax / 32767f, y = ay / 32767f;
            bool moved = Math.Abs(x) > 0.02f || Math.Abs(y) > 0.02f;
            float well = R(StickWellR), cap = R(StickCapR);

            // The well is outlined in red when the stick is moved or clicked; the
            // non-short-circuit | makes no difference here, since both operands are plain
            // booleans.
            if (moved | clicked)
            {
                using (var gp = new GraphicsPath())
                {
                    gp.AddEllipse(Circle(c, well));
                    Glow(g, gp, p.Red, R(3.5f));
                }
                using (var pen = new Pen(p.Red, Math.Max(2f, R(3.5f))))
                    g.DrawEllipse(pen, Circle(c, well));
            }
            if (clicked)
            {
                using (var b = new SolidBrush(Theme.Alpha(p.Red, 120)))
                    g.FillEllipse(b, Circle(c, cap));
            }
            if (moved)
            {
                // The Y value is negated because screen Y grows downward while a positive stick Y
                // means up. Pushing straight up (x=0, y=1) gives −90°, and the 44° arc runs from
                // −112° to −68° at the top of the well.
                double angle = Math.Atan2(-y, x) * 180d / Math.PI;
                // The magnitude is capped at 1, because a diagonal can reach about 1.41 and −32768
                // maps slightly below −1.
                float mag = Math.Min(1f, (float)Math.Sqrt(x * x + y * y));
                using (var pen = new Pen(Theme.Mix(p.Red, Color.White, 0.25f), Math.Max(3f, R(7f))) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(pen, Circle(c, well - R(3.5f)), (float)angle - 22f, 44f);

                // The tip moves up to StickTravel artwork units from the centre and grows from
                // radius 10 to 12 as deflection reaches full.
                var tip = new PointF(c.X + x * R(StickTravel), c.Y - y * R(StickTravel));
                float tr = R(10f + 2f * mag);
                using (var b = new SolidBrush(p.Red)) g.FillEllipse(b, Circle(tip, tr));
                using (var pen = new Pen(Color.White, Math.Max(1.5f, R(2.4f)))) g.DrawEllipse(pen, Circle(tip, tr));
            }
            if (outlined)
            {
                using (var gp = new GraphicsPath())
                {
                    // The stick outline sits 3 units outside the well, so it stays clear of the
                    // red well ring.
                    gp.AddEllipse(Circle(c, well + R(3f)));
                    HoverRing(g, gp);
                }
            }
        }

        private void DrawBumper(Graphics g, PointF[] shape, bool pressed, bool outlined)
        {
            // The same scaled polygon is filled, glowed and outlined, which keeps all three
            // aligned with the click area.
            var pts = Poly(shape);
            using (var gp = new GraphicsPath())
            {
                gp.AddPolygon(pts);
                if (pressed)
                {
                    var p = Theme.P;
                    Glow(g, gp, p.Red, R(4f));
                    using (var b = new SolidBrush(p.Red)) g.FillPath(b, gp);
                    using (var pen = new Pen(Theme.Mix(p.Red, Color.White, 0.35f), Math.Max(1.2f, R(1.6f))) { LineJoin = LineJoin.Round })
                        g.DrawPath(pen, gp);
                }
                if (outlined) HoverRing(g, gp);
            }
        }

        private void DrawTriggers(Graphics g)
        {
            // Trigger values are divided by 255 to give a 0..1 fill.
            DrawMeter(g, ltMeter, state.LT / 255f, "LT", Outlined(PadPart.LT));
            DrawMeter(g, rtMeter, state.RT / 255f, "RT", Outlined(PadPart.RT));
        }

        private void DrawMeter(Graphics g, RectangleF r, float v, string label, bool outlined)
        {
            var p = Theme.P;
            float bw = Math.Max(1.5f, Ui.F(2));
            // An outlined meter swaps its border to yellow and makes it 1.5 times thicker instead
            // of drawing a separate ring.
            Ui.Box(g, r, p.Ivory, outlined ? p.Yellow : p.Ink, outlined ? bw * 1.5f : bw);
            // The 0.003 threshold is below 1/255, so any nonzero trigger reading shows a fill. The
            // fill rises from the bottom: LT = 128 gives v ≈ 0.502 and fills about half the inner
            // height.
            if (v > 0.003f)
            {
                var inner = RectangleF.Inflate(r, -bw - Ui.F(1), -bw - Ui.F(1));
                float fh = inner.Height * v;
                Ui.Fill(g, new RectangleF(inner.X, inner.Bottom - fh, inner.Width, fh), p.Red);
            }
            var font = Fonts.Get(Face.Black, 13f);
            // The label widens 10 UI units past the meter on each side so it can be centred under
            // a narrow bar, and turns red while the trigger is active.
            Ui.Text(g, label, font, v > 0.003f ? p.Red : p.Ink,
                new RectangleF(r.X - Ui.F(10), r.Bottom + Ui.F(4), r.Width + Ui.F(20), Ui.F(14)), HAlign.Center, false);
        }

        private void DrawSteer(Graphics g)
        {
            var p = Theme.P;
            // The strip normally sits 14 UI units below the image; if that would run off the
            // bottom, it moves up to 14 from the control's edge.
            float y = img.Bottom + Ui.F(14);
            if (y + Ui.F(10) > Height) y = Height - Ui.F(14);

            // The bar spans the middle 64% of the image width, and the label and readout sit
            // outside its two ends.
            float x0 = img.X + img.Width * 0.18f;
            float x1 = img.Right - img.Width * 0.18f;
            var bar = new RectangleF(x0, y, x1 - x0, Ui.F(9));
            var font = Fonts.Get(Face.ExtraBold, 12f);

            float lw = Ui.Tracked(g, "STEER", font, p.Ink, 0f, 0f, Ui.F(1), true);
            Ui.Tracked(g, "STEER", font, p.Ink, bar.X - lw - Ui.F(10), bar.Y + bar.Height / 2f, Ui.F(1), false);
            Ui.Box(g, bar, p.Ivory, p.Ink, Math.Max(1f, Ui.F(1.5f)));

            // Steering uses the left stick X axis and fills out from the centre line in the pushed
            // direction. Half the inner width means full deflection.
            float v = state.LX / 32767f;
            float mid = bar.X + bar.Width / 2f;
            if (Math.Abs(v) > 0.003f)
            {
                var inner = RectangleF.Inflate(bar, -Ui.F(2), -Ui.F(2));
                float fw = Math.Abs(v) * inner.Width / 2f;
                Ui.Fill(g, v > 0f ? new RectangleF(mid, inner.Y, fw, inner.Height) : new RectangleF(mid - fw, inner.Y, fw, inner.Height), p.Red);
            }
            // Draws the centre tick after the fill, so it stays visible over the red.
            Ui.Fill(g, new RectangleF(mid - Ui.F(1), bar.Y - Ui.F(4), Ui.F(2), bar.Height + Ui.F(8)), p.Ink);

            // LX = −16384 gives v = −0.5 and a readout of "50% L"; values below 0.005 either way
            // read CENTRE in the muted colour.
            string readout = Math.Abs(v) < 0.005f ? "CENTRE" : Math.Round(Math.Abs(v) * 100f).ToString() + "% " + (v < 0f ? "L" : "R");
            Ui.Tracked(g, readout, font, Math.Abs(v) < 0.005f ? p.Muted : p.Red, bar.Right + Ui.F(10), bar.Y + bar.Height / 2f, Ui.F(1), false);
        }

        protected override void Dispose(bool disposing)
        {
            // Only the cached dot brush is owned here; the artwork image is left to whoever
            // supplied it.
            if (disposing && dots != null) dots.Dispose();
            base.Dispose(disposing);
        }
    }
}
