/*
 * Runs the main window of a key-to-virtual-controller mapper. It loads settings from the AppData
 * folder, builds and sizes every card on a logical 1200x840 canvas, then creates Engine with those
 * settings and starts a 15 ms timer whose Tick polls the engine to refresh the controller preview,
 * status pills, meters and toasts. Bindings are edited in a capture mode: clicking a box records
 * capInput and capSlot, and the next newly pressed key, mouse button, raw wheel notch or
 * wheel-device button is stored there by Assign or AssignWheel, which first strip that code from
 * every other box. Keymaps are either built-in templates or user .keymap files; activeKeymap and
 * activeKeymapPath record which one the table belongs to, and KeysAreUnsaved compares binding
 * tables to set badges and button states. Most changes end in Save, which pushes the settings into
 * the engine and rewrites settings.ini.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AzimuthMapper
{
    /// <summary>
    /// IMessageFilter lets PreFilterMessage see mouse-wheel messages before any child control does,
    /// so the bindings list scrolls whenever the cursor is over it, whatever has focus.
    /// </summary>
    internal sealed class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Opened in the default browser by InstallDriver when no driver installer sits next to the
        /// executable.
        /// </summary>
        private const string DriverPage = "https://github.com/nefarius/ViGEmBus/releases/latest";
        // Logical window size. The whole window scales with the monitor; layout numbers below are in logical pixels.
        private const float LW = 1200, LH = 840;

        /// <summary>
        /// Windows message number for a vertical mouse-wheel turn; PreFilterMessage only acts on
        /// this one.
        /// </summary>
        private const int WM_MOUSEWHEEL = 0x020A;

        /// <summary>
        /// These three paths are set once in the constructor: the app folder, settings.ini inside
        /// it, and the keymaps subfolder that holds user .keymap files.
        /// </summary>
        private readonly string settingsDir;
        private readonly string settingsPath;
        private readonly string keymapsDir;

        /// <summary>
        /// One shared Settings object: the UI handlers change it in place, and Save hands that same
        /// object to the engine and writes it to disk.
        /// </summary>
        private readonly Settings settings;
        /// <summary>
        /// Created after Build, so any handler that may run before that point checks engine for
        /// null.
        /// </summary>
        private readonly Engine engine;
        /// <summary>
        /// Null whenever no virtual controller could be created; padProblem and padMessage hold the
        /// reason from the last ConnectPad attempt and drive the banner and nav text.
        /// </summary>
        private VirtualPad pad;
        private PadProblem padProblem;
        private string padMessage;
        private Keymap activeKeymap;        // what the Key bindings table is showing (null = custom, nothing saved under that name)
        private string activeKeymapPath;    // the file behind it, when it's one of the user's own keymaps

        // --- masthead & shared controls ---
        private Masthead masthead;
        /// <summary>
        /// Masthead tools, placed right to left by DoLayout.
        /// </summary>
        private KeymapPicker picker;
        private ToolButton themeBtn, saveAsBtn, saveBtn, deleteBtn;

        // --- page chrome ---
        private NavStrip nav;
        /// <summary>
        /// The three numbered cards: controller preview (01), settings (02) and key bindings (03).
        /// </summary>
        private Section secController, secSettings, secBindings;
        private ControllerView stage;
        private CaptionBar caption;
        private StatusBanner banner;
        /// <summary>
        /// Starts true so the first DoLayout reserves room for the banner; RefreshStatus flips it
        /// once the pad state is known and lays the card out again.
        /// </summary>
        private bool bannerShown = true;

        // --- Dial it in ---
        private SwitchRow swMouse, swPointer, swCenter, swLock, swBeep;
        /// <summary>
        /// Sliders on the keys-and-mouse tab; each writes its value into settings and saves as soon
        /// as it moves.
        /// </summary>
        private SliderRow slSens, slSteer, slPedal;

        // --- Dial it in: wheel tab ---
        private TabPair settingsTabs;
        /// <summary>
        /// Wheel-tab controls share the same rows as the keys-and-mouse controls; ShowSettingsTab
        /// hides one set and shows the other.
        /// </summary>
        private WheelStatusRow wheelRow;
        private SwitchRow swWheel, swClutch;
        private WheelMeters meters;
        private SliderRow slRot, slLock, slDz;
        /// <summary>
        /// The connection state seen on the previous UpdateWheelStatus, used to toast only when the
        /// wheel connects or disconnects.
        /// </summary>
        private bool lastWheelConnected;
        private Rule settingsDivider;

        // --- Key bindings ---
        private BindingsHero hero;
        /// <summary>
        /// The bindings table; it also reports hover and clicks that drive capture and the
        /// controller highlight.
        /// </summary>
        private BindingsList list;
        private BindingsBottom bottom;

        // --- chrome ---
        private FooterBar footer;
        /// <summary>
        /// Floating notice placed just above the footer by ShowToast.
        /// </summary>
        private Toast toast;

        /// <summary>
        /// Mirrors the text in the bottom bar, so SetMessage can skip a repaint when nothing
        /// changed.
        /// </summary>
        private string message = "";
        /// <summary>
        /// Delays are in milliseconds: tips wait 0.6 s to appear and stay up to 12 s.
        /// </summary>
        private readonly ToolTip tips = new ToolTip { InitialDelay = 600, AutoPopDelay = 12000 };

        // key capture
        private readonly bool[] capPrev = new bool[256];
        /// <summary>
        /// Null when no box is listening; otherwise the row being captured, with capSlot 0 or 1 for
        /// the two key columns and 2 for the wheel column. capPrev holds each virtual key's down
        /// state from the last poll so only fresh presses count.
        /// </summary>
        private PadInput? capInput;
        private int capSlot;
        /// <summary>
        /// Wheel-device buttons already held when wheel capture began or at the last poll; only a
        /// code missing from this set can be bound.
        /// </summary>
        private HashSet<int> capWheelHeld = new HashSet<int>();

        // after a mouse-button capture, suppress the synthetic click that ended it
        private PadInput? ignoreClickInput;
        /// <summary>
        /// The slot half of ignoreClickInput; both must match before a click is skipped.
        /// </summary>
        private int ignoreClickSlot;

        /// <summary>
        /// Ticks about 66 times a second and drives Tick, which does all polling; it is stopped in
        /// OnFormClosing before the engine is disposed.
        /// </summary>
        private readonly Timer uiTimer = new Timer { Interval = 15 };
        /// <summary>
        /// Values from the previous Tick; a toast appears only when the engine's value differs from
        /// these, and handlers update them to keep their own changes from toasting twice.
        /// </summary>
        private bool lastEnabled, lastMouse, lastPointer;
        /// <summary>
        /// Cache keys for UpdateWheelStatus and RefreshStatus, which repaint only when their key
        /// text changes unless forced.
        /// </summary>
        private string lastWheelStatus;
        private string lastStatusKey;
        /// <summary>
        /// The controller part under the mouse, set by the stage's HoverChanged; Tick uses it for
        /// the caption when nothing is being pressed.
        /// </summary>
        private PadPart hoverPart = PadPart.None;

        /// <summary>
        /// The order matters: migration runs before settings are read, the scale is fixed before
        /// Build creates controls, and the engine exists before anything that calls Save or
        /// ConnectPad.
        /// </summary>
        public MainForm()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            settingsDir = Path.Combine(appData, "AzimuthMapper");
            // Runs before settingsPath is read, so settings copied from the old folder are the
            // ones loaded on this first start.
            MigrateFromKeyPad(Path.Combine(appData, "AzimuthKeyPad"), settingsDir);
            settingsPath = Path.Combine(settingsDir, "settings.ini");
            keymapsDir = Path.Combine(settingsDir, "keymaps");
            settings = LoadSettings(settingsPath);
            // "dark" and "light" are explicit choices; any other value, including none, follows
            // the Windows preference.
            Theme.P = settings.Theme == "dark" ? Theme.Dark
                    : settings.Theme == "light" ? Theme.Light
                    : (Theme.WindowsPrefersDark() ? Theme.Dark : Theme.Light);

            // Size the whole window to the screen.
            float pageDpi;
            // DPI factor of the screen, never below 1: 96 dpi gives 1.0 and 144 dpi gives 1.5.
            using (var probe = CreateGraphics()) pageDpi = Math.Max(1, probe.DpiX / 96f);
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // The largest scale at which the 1200x840 canvas fits the work area, leaving 44
            // logical pixels for the title bar and 24 pixels of width. For example, at 144 dpi on
            // a 2560x1400 work area, (1400−66)/840 ≈ 1.59 and 2536/1200 ≈ 2.11, so fit is 1.59.
            float fit = Math.Min((wa.Height - 44 * pageDpi) / LH, (wa.Width - 24f) / LW);
            // The DPI factor wins unless the screen is too small for it: in that example, min(1.5,
            // 1.59) gives 1.5. The scale never goes below 0.62.
            Ui.S = Math.Max(0.62f, Math.Min(pageDpi, fit));
            Fonts.Scale = Ui.S;
            Text = "Azimuth Mapper";
            // Scaling is done by hand through Ui.S and Ui.Px, so WinForms' own autoscaling is
            // switched off to avoid scaling twice.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Ui.Px(LW), Ui.Px(LH));
            BackColor = Theme.P.Paper;
            // KeyPreview routes key presses to the form's OnKeyDown even when a child control has
            // focus, which capture depends on.
            KeyPreview = true;
            DoubleBuffered = true;
            // A missing or unreadable icon just leaves the default one.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            // Controls are built and wired before the engine exists; their handlers only run
            // later, after user input.
            Build();

            engine = new Engine(settings);
            lastEnabled = engine.Enabled;
            lastMouse = engine.MouseSteering;

            // May call Save, which now reaches the engine because it was created just above.
            ResolveActiveKeymap();
            list.SetBindings(settings.Bindings);
            UpdateKeymapUi();

            // Sets the virtual pad on the engine before Start, and the first forced RefreshStatus
            // decides whether the banner shows.
            ConnectPad();
            engine.Start();
            RefreshWheelUi();
            // Removed again in OnFormClosing.
            Application.AddMessageFilter(this);

            uiTimer.Tick += (s, e) => Tick();
            uiTimer.Start();

            SetMessage(DefaultMessage());
        }

        // -------------------------------------------------------------------
        // Layout (logical = 1200x840 canvas, scaled by Ui.S)
        // -------------------------------------------------------------------

        private static Image LoadImage(string name)
        {
            // Reads the embedded resource "img." + name; a missing resource or unreadable image
            // gives null, and callers accept null.
            try
            {
                // The bytes are copied into a MemoryStream that is not disposed, because GDI+
                // needs the source stream alive for the image's lifetime, and the resource stream
                // is closed by this using.
                using (Stream s = typeof(MainForm).Assembly.GetManifestResourceStream("img." + name))
                    return s == null ? null : Image.FromStream(new MemoryStream(ReadAll(s)));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the whole stream into a byte array.
        /// </summary>
        private static byte[] ReadAll(Stream s)
        {
            using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
        }

        /// <summary>
        /// Creates every control, attaches handlers, and then sizes them all through DoLayout;
        /// layout is suspended so the controls are not arranged one by one while they are added.
        /// </summary>
        private void Build()
        {
            SuspendLayout();

            // --- canvas pieces ---
            masthead = new Masthead { Logo = LoadImage("logo.png") };
            Controls.Add(masthead);

            // --- masthead tools: Keymap + Theme, Save as / Save + Delete (far right) ---
            picker = new KeymapPicker();
            // Each masthead tool works through LeftClicked.
            picker.LeftClicked += (s, e) => ShowKeymapMenu();
            themeBtn = new ToolButton { Style = BtnStyle.Chip };
            themeBtn.LeftClicked += (s, e) => ToggleTheme();
            saveAsBtn = new ToolButton { Style = BtnStyle.Tool, Text = "Save as +" };
            saveAsBtn.LeftClicked += (s, e) => SaveKeymapAs();
            saveBtn = new ToolButton { Style = BtnStyle.Primary, Text = "Save" };
            saveBtn.LeftClicked += (s, e) => SaveActiveKeymap();
            deleteBtn = new ToolButton { Style = BtnStyle.Icon, Text = "×" };
            deleteBtn.LeftClicked += (s, e) => DeleteActiveKeymap();
            // These become children of the masthead, so DoLayout's coordinates for them are
            // relative to the masthead.
            masthead.Controls.AddRange(new Control[] { picker, themeBtn, saveAsBtn, saveBtn, deleteBtn });
            tips.SetToolTip(picker, "Switch keymap: game-style templates and the keymaps you've saved");
            tips.SetToolTip(saveAsBtn, "Save the current keys as a new keymap of your own");
            tips.SetToolTip(saveBtn, "Save your key changes");
            tips.SetToolTip(deleteBtn, "Delete this keymap (your own keymaps only)");

            // --- nav strip ---
            nav = new NavStrip();
            // F8's on/off state lives in the engine; forcing RefreshStatus updates the nav pill at
            // once instead of waiting for a tick.
            nav.ToggleClicked += (s, e) => { engine.Enabled = !engine.Enabled; RefreshStatus(true); };
            Controls.Add(nav);

            // --- left card: Our controller ---
            secController = new Section { Number = "01", Title = "The controller." };
            Controls.Add(secController);
            stage = new ControllerView(LoadImage("controller.png"));
            // Hovering a part highlights its row in the list; leaving all parts (None) clears the
            // highlight.
            stage.HoverChanged += part =>
            {
                hoverPart = part;
                list.SetExternalHighlight(part == PadPart.None ? default(PadInput?) : ControllerView.InputFor(part));
            };
            // Clicking a part on the picture makes the list flash that part's row.
            stage.PartClicked += part => list.Flash(ControllerView.InputFor(part));
            caption = new CaptionBar();
            banner = new StatusBanner();
            // Primary runs the driver installer or opens the download page; Secondary retries the
            // connection.
            banner.Primary.LeftClicked += (s, e) => InstallDriver();
            banner.Secondary.LeftClicked += (s, e) => ConnectPad();
            secController.Controls.AddRange(new Control[] { stage, caption, banner });

            // --- middle card: Dial it in ---
            secSettings = new Section { Number = "02", Title = "Dial it in." };
            Controls.Add(secSettings);
            // Each switch gets its starting value before CheckedChanged is subscribed, so loading
            // it does not run the handler, which would call the engine before it exists.
            swMouse = new SwitchRow { Title = "Mouse steering", Key = "F7", Note = "Steer by moving the mouse left and right", First = true };
            swMouse.SetQuietly(settings.MouseSteering);
            // Updating lastMouse stops Tick from toasting a change the user made here.
            swMouse.CheckedChanged += (s, e) =>
            {
                engine.SetMouseSteering(swMouse.Checked);
                settings.MouseSteering = swMouse.Checked;
                lastMouse = swMouse.Checked;
                // Both switches are read back from the engine, since turning one mouse mode on can
                // turn the other off inside the engine.
                SyncMouseSwitches();
                Save();
            };
            swPointer = new SwitchRow { Title = "Mouse pointer", Key = "F6", Note = "Mouse moves the map & menu cursor" };
            // Pointer mode is not stored in settings itself; it only saves when the engine changed
            // mouse steering as a side effect.
            swPointer.CheckedChanged += (s, e) =>
            {
                engine.SetMousePointer(swPointer.Checked);
                // Updating lastPointer stops Tick from toasting this change.
                lastPointer = swPointer.Checked;
                SyncMouseSwitches();
                if (settings.MouseSteering != engine.MouseSteering) { settings.MouseSteering = engine.MouseSteering; Save(); }
            };
            swCenter = new SwitchRow { Title = "Auto-centre wheel", Note = "Mouse steering drifts back to centre by itself" };
            swCenter.SetQuietly(settings.MouseAutoCenter);
            // These switches only change settings; Save passes them on to the engine.
            swCenter.CheckedChanged += (s, e) => { settings.MouseAutoCenter = swCenter.Checked; Save(); };
            swLock = new SwitchRow { Title = "Lock pointer to game", Note = "Keeps the pointer inside the game window" };
            swLock.SetQuietly(settings.LockPointer);
            swLock.CheckedChanged += (s, e) => { settings.LockPointer = swLock.Checked; Save(); };
            swBeep = new SwitchRow { Title = "Shortcut sounds", Note = "Beep when F6, F7 or F8 is pressed" };
            swBeep.SetQuietly(settings.Beep);
            swBeep.CheckedChanged += (s, e) => { settings.Beep = swBeep.Checked; Save(); };
            // Every slider saves on each ValueChanged, so dragging writes settings.ini once per
            // change.
            slSens = new SliderRow { Label = "Mouse sensitivity" };
            slSens.SetQuietly(settings.MouseSensitivity);
            slSens.ValueChanged += (s, e) => { settings.MouseSensitivity = slSens.Value; Save(); };
            slSteer = new SliderRow { Label = "Keyboard steering smoothness" };
            slSteer.SetQuietly(settings.SteerSmoothing);
            slSteer.ValueChanged += (s, e) => { settings.SteerSmoothing = slSteer.Value; Save(); };
            slPedal = new SliderRow { Label = "Pedal smoothness" };
            slPedal.SetQuietly(settings.PedalSmoothing);
            slPedal.ValueChanged += (s, e) => { settings.PedalSmoothing = slPedal.Value; Save(); };
            // Takes a colour function instead of a colour, so the divider picks up the current
            // palette whenever it paints after a theme switch.
            settingsDivider = new Rule(() => Theme.P.LineSoft);
            secSettings.Controls.AddRange(new Control[] { swMouse, swPointer, swCenter, swLock, swBeep, slSens, slSteer, slPedal, settingsDivider });
            tips.SetToolTip(slSens, "Mouse steering: how far you move the mouse for a full turn. Mouse pointer: how fast the game cursor follows the mouse.");
            tips.SetToolTip(slSteer, "0 = steering keys snap to full lock. Higher = the wheel turns in gradually, easier to control.");
            tips.SetToolTip(slPedal, "0 = full throttle/brake instantly. Higher = pedals press in gradually (less wheelspin).");

            // --- middle card, wheel tab ---
            settingsTabs = new TabPair { LeftText = "Keys & mouse", RightText = "Wheel" };
            // Switching tab only swaps which controls are visible.
            settingsTabs.Changed += (s, e) => ShowSettingsTab();
            wheelRow = new WheelStatusRow();
            // The status row's button opens the setup wizard.
            wheelRow.Button.LeftClicked += (s, e) => SetUpWheel();
            swWheel = new SwitchRow { Title = "Use wheel", Note = "Wheel and pedals drive the controller" };
            // Shown on only when the wheel is both enabled and set up.
            swWheel.SetQuietly(settings.WheelEnabled && settings.WheelConfigured);
            swWheel.CheckedChanged += (s, e) =>
            {
                // The wheel cannot be used before setup: the switch is put back off, and the
                // wizard runs; if setup succeeds, SetUpWheel turns the switch on.
                if (!settings.WheelConfigured)
                {
                    swWheel.SetQuietly(false);
                    SetUpWheel();
                    return;
                }
                settings.WheelEnabled = swWheel.Checked;
                Save();
                RefreshWheelUi();
                ShowToast(swWheel.Checked ? "Wheel on." : "Wheel off. Keys and mouse only.");
            };
            swClutch = new SwitchRow { Title = "Clutch pedal = clutch (LB)", Note = "Press it past halfway to use the clutch" };
            swClutch.SetQuietly(settings.ClutchToLB);
            // RefreshWheelUi runs because the bindings list shows the clutch mapping.
            swClutch.CheckedChanged += (s, e) => { settings.ClutchToLB = swClutch.Checked; Save(); RefreshWheelUi(); };
            meters = new WheelMeters();
            // Range 180°–1080° in 10° steps.
            slRot = new SliderRow { Label = "Wheel rotation (as set in G HUB)", Min = 180, Max = 1080, StepSize = 10, Suffix = "°" };
            slRot.SetQuietly(settings.WheelRotation);
            slRot.ValueChanged += (s, e) => { settings.WheelRotation = slRot.Value; Save(); };
            // Range 90°–1080° in 10° steps, the turn that maps to full steering.
            slLock = new SliderRow { Label = "Turn for full steering", Min = 90, Max = 1080, StepSize = 10, Suffix = "°" };
            slLock.SetQuietly(settings.WheelLock);
            slLock.ValueChanged += (s, e) => { settings.WheelLock = slLock.Value; Save(); };
            // Range 0%–25% of pedal travel.
            slDz = new SliderRow { Label = "Pedal dead zone", Min = 0, Max = 25, Suffix = "%" };
            slDz.SetQuietly(settings.PedalDeadzone);
            slDz.ValueChanged += (s, e) => { settings.PedalDeadzone = slDz.Value; Save(); };
            secSettings.Controls.AddRange(new Control[] { settingsTabs, wheelRow, swWheel, swClutch, meters, slRot, slLock, slDz });
            tips.SetToolTip(slRot, "Your wheel's full rotation, lock to lock. Logitech wheels are 900° unless you changed it in G HUB.");
            tips.SetToolTip(slLock, "How far you turn the wheel (from full left to full right) for the game's full steering. Lower = quicker, more arcade. Higher = slower, more realistic.");
            tips.SetToolTip(slDz, "Ignores the first bit of pedal travel so resting your foot doesn't press it.");
            // Applies the starting tab's visibility, so the wheel controls start hidden.
            ShowSettingsTab();

            // --- right card: Key bindings ---
            secBindings = new Section { Number = "03", Title = "Key bindings.", Subhead = "CUSTOMISE EVERY INPUT" };
            Controls.Add(secBindings);
            hero = new BindingsHero();
            list = new BindingsList();
            // Left click starts capture in a box; right click clears it.
            list.CellClicked += OnCellClicked;
            list.CellRightClicked += OnCellRightClicked;
            // Hovering a list row highlights the matching part of the picture; null clears it.
            list.HoverInputChanged += input => stage.Highlight(input == null ? PadPart.None : ControllerView.PartFor(input.Value));
            bottom = new BindingsBottom();
            // Revert and SaveChanges in the bottom bar are enabled or disabled by UpdateKeymapUi.
            bottom.Revert.LeftClicked += (s, e) => RevertKeys();
            bottom.SaveChanges.LeftClicked += (s, e) => SaveActiveKeymap();
            secBindings.Controls.AddRange(new Control[] { hero, list, bottom });

            // --- footer ---
            footer = new FooterBar();
            // The footer opens the About and Changelog dialogs.
            footer.About.LeftClicked += (s, e) => ShowAbout();
            footer.Changelog.LeftClicked += (s, e) => ShowChangelog();
            Controls.Add(footer);

            // --- toast ---
            toast = new Toast();
            Controls.Add(toast);

            DoLayout();
            ResumeLayout(true);
        }

        /// <summary>
        /// Places every control from logical constants through Ui.Px. It runs from Build and again
        /// from RefreshStatus whenever the banner appears or goes away.
        /// </summary>
        private void DoLayout()
        {
            // Short alias that turns a logical size into device pixels at the current scale.
            int P(float logical) => Ui.Px(logical);

            // Masthead: tools along y 26-75, ending at x 1176.
            masthead.Bounds = new Rectangle(0, 0, P(LW), P(Masthead.LogicalHeight));
            // Tools sit 26 to 75 logical pixels from the top, 9 apart.
            int toolsY = P(26), toolsH = P(49), gap = P(9);
            int x = P(1176);
            // Fills from right to left: x starts at the right edge, moves left by the width to
            // place the control, then by the gap. At scale 1, delete is 1130–1176, Save 1035–1121,
            // Save as 918–1026, theme 793–909 and the picker 484–784.
            void Place(Control c, float w) { x -= P(w); c.Bounds = new Rectangle(x, toolsY, P(w), toolsH); x -= gap; }
            Place(deleteBtn, 46f);
            Place(saveBtn, 86f);
            Place(saveAsBtn, 108f);
            Place(themeBtn, 116f);
            Place(picker, 300f);

            // Nav strip sits directly below the masthead.
            nav.Bounds = new Rectangle(0, P(Masthead.LogicalHeight), P(LW), P(39f));

            // Page → Card geometry (design constants, not widget margins).
            float secTop = 157f;
            float secBottom = 789f;
            float leftW = 652f;
            float rightX = 689f;
            // The cards sit between y 157 and 789, with a 16-pixel gap between cards 01 and 02.
            float rightW = 1179f - rightX;          // right card at (689,157,490x632)

            float settingsH = 234f;
            // Card 01 takes what card 02 leaves: 789 − 157 − 16 − 234 = 382, so card 02 starts at
            // 157 + 382 + 16 = 555 and ends at 789.
            float controllerH = secBottom - secTop - 16 - settingsH;
            secController.Bounds = new Rectangle(P(21), P(secTop), P(leftW), P(controllerH));
            secSettings.Bounds = new Rectangle(P(21), P(secTop + controllerH + 16), P(leftW), P(settingsH));
            secBindings.Bounds = new Rectangle(P(rightX), P(secTop), P(rightW), P(secBottom - secTop));
            // Footer takes the last 34 logical pixels of the 840-high canvas.
            footer.Bounds = new Rectangle(0, P(806), P(LW), P(34));

            // --- card 01 inside: [bannerH at bottom when shown]; caption=38; stage fills the rest ---
            Rectangle zoneInner = secController.Content;
            // Zero when hidden, so the stage takes the freed height.
            int bannerH = bannerShown ? P(44f) : 0;
            int captionH = P(38f);
            banner.Visible = bannerShown;
            // Stacked from the bottom up: the banner at the bottom, the caption above it, and the
            // stage filling the rest.
            banner.Bounds = new Rectangle(zoneInner.X, zoneInner.Bottom - bannerH, zoneInner.Width, bannerH);
            caption.Bounds = new Rectangle(zoneInner.X, zoneInner.Bottom - bannerH - captionH, zoneInner.Width, captionH);
            stage.Bounds = new Rectangle(zoneInner.X, zoneInner.Y, zoneInner.Width, zoneInner.Height - bannerH - captionH);

            // --- card 02 inside (padY=4): 5 switches 34.5 + divider on the middle + 3 sliders 48 ---
            Rectangle zoneDial = secSettings.Content;
            // Half the content width: switches go on the left, sliders on the right.
            int dialCol = zoneDial.Width / 2;
            int dialPad = P(15);
            int rowH = P(34.5f);
            // Five switch rows of 34.5 logical pixels, starting 4 below the content top.
            int sy = zoneDial.Y + P(4f);
            foreach (SwitchRow switchRow in new[] { swMouse, swPointer, swCenter, swLock, swBeep })
            {
                switchRow.Bounds = new Rectangle(zoneDial.X + dialPad, sy, dialCol - dialPad * 2, rowH);
                sy += rowH;
            }
            // A 2-pixel divider (at least 1 device pixel) centred on the column line and running
            // the full content height.
            settingsDivider.Bounds = new Rectangle(zoneDial.X + dialCol - P(1), zoneDial.Y, Math.Max(1, P(2)), zoneDial.Height);
            // Three 48-pixel sliders are centred vertically: start = top + (height − 144) / 2.
            sy = zoneDial.Y + (zoneDial.Height - P(48f) * 3) / 2;
            foreach (SliderRow s in new[] { slSens, slSteer, slPedal })
            {
                s.Bounds = new Rectangle(zoneDial.X + dialCol + dialPad, sy, dialCol - dialPad * 2, P(48f));
                sy += P(48f);
            }

            // --- card 02, wheel tab: tabs in the header; status row + 2 switches + meters | 3 sliders ---
            int tabsW = P(212f), tabsH = P(26f);
            // Header height for centring the tabs: Section.HeadH scaled, less secSettings.B. The
            // tabs sit 14 pixels from the card's right edge and 1 pixel below centre.
            int headerH = P(Section.HeadH) - secSettings.B;
            settingsTabs.Bounds = new Rectangle(secSettings.Width - P(14f) - tabsW, (headerH - tabsH) / 2 + P(1f), tabsW, tabsH);
            // The wheel tab reuses the same positions, which works only because ShowSettingsTab
            // keeps one set hidden.
            sy = zoneDial.Y + P(4f);
            foreach (Control row in new Control[] { wheelRow, swWheel, swClutch })
            {
                row.Bounds = new Rectangle(zoneDial.X + dialPad, sy, dialCol - dialPad * 2, rowH);
                sy += rowH;
            }
            // Meters take whatever height is left under the three wheel rows, minus 4 pixels.
            meters.Bounds = new Rectangle(zoneDial.X + dialPad, sy, dialCol - dialPad * 2, zoneDial.Bottom - sy - P(4f));
            sy = zoneDial.Y + (zoneDial.Height - P(48f) * 3) / 2;
            foreach (SliderRow s in new[] { slRot, slLock, slDz })
            {
                s.Bounds = new Rectangle(zoneDial.X + dialCol + dialPad, sy, dialCol - dialPad * 2, P(48f));
                sy += P(48f);
            }

            // --- card 03: hero 66 + list + bottom 56 ---
            Rectangle zoneBindings = secBindings.Content;
            // Card 03 has a fixed 66-pixel hero at the top and a 56-pixel bar at the bottom; the
            // list fills the space between.
            int heroH = P(66f), bottomH = P(56f);
            hero.Bounds = new Rectangle(zoneBindings.X, zoneBindings.Y, zoneBindings.Width, heroH);
            bottom.Bounds = new Rectangle(zoneBindings.X, zoneBindings.Bottom - bottomH, zoneBindings.Width, bottomH);
            list.Bounds = new Rectangle(zoneBindings.X, zoneBindings.Y + heroH, zoneBindings.Width, zoneBindings.Height - heroH - bottomH);
        }

        // -------------------------------------------------------------------
        // Theme
        // -------------------------------------------------------------------

        private void ToggleTheme()
        {
            // The theme becomes an explicit "dark" or "light" choice, so it stops following
            // Windows from here on.
            bool dark = !Theme.P.IsDark;
            Theme.Use(dark);
            settings.Theme = dark ? "dark" : "light";
            Save();
            ApplyTheme();
            ShowToast(dark ? "Dark mode on." : "Light mode on.");
        }

        /// <summary>
        /// Repaints everything in the current palette; the native title bar can only be changed
        /// once the window handle exists.
        /// </summary>
        private void ApplyTheme()
        {
            BackColor = Theme.P.Paper;
            themeBtn.Text = Theme.P.IsDark ? "Light mode" : "Dark mode";
            if (IsHandleCreated) Native.DarkTitleBar(Handle, Theme.P.IsDark);
            InvalidateAll(this);
        }

        /// <summary>
        /// Repaint walks every nested child, since controls read Theme.P when they paint and would
        /// keep the old colours otherwise.
        /// </summary>
        private static void InvalidateAll(Control c)
        {
            c.Invalidate();
            foreach (Control child in c.Controls) InvalidateAll(child);
        }

        // -------------------------------------------------------------------
        // Keymaps
        // -------------------------------------------------------------------

        private List<UserKeymap> LoadUserKeymaps()
        {
            // Reads every *.keymap file on each call, so files dropped into the folder show up
            // without a restart. A folder error gives whatever was collected so far, and a file
            // that fails to parse is skipped.
            var list = new List<UserKeymap>();
            try
            {
                if (!Directory.Exists(keymapsDir)) return list;
                foreach (string file in Directory.GetFiles(keymapsDir, "*.keymap"))
                {
                    try
                    {
                        // The file's base name is passed to Parse along with its text.
                        Keymap km = Keymap.Parse(File.ReadAllText(file),
                                                 Path.GetFileNameWithoutExtension(file));
                        // Anything loaded from disk counts as a user keymap, whatever the file
                        // says.
                        km.BuiltIn = false;
                        if (list.Any(u => string.Equals(u.Map.Name, km.Name, StringComparison.OrdinalIgnoreCase)))
                            continue;       // first file wins on a duplicate name
                        list.Add(new UserKeymap { Map = km, File = file });
                    }
                    catch (Exception) { }   // skip files that won't parse
                }
            }
            catch (Exception) { }
            // Sorted by name, ignoring case under the current culture, for the menu.
            return list.OrderBy(u => u.Map.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        // Work out which keymap the on-screen keys belong to.
        private void ResolveActiveKeymap()
        {
            // Two passes. First the stored name is looked up among built-ins or user files,
            // depending on KeymapIsUser. If that finds nothing, the current bindings are compared
            // with every built-in and then every user map, and the first identical one is adopted.
            activeKeymap = null;
            activeKeymapPath = null;
            var users = LoadUserKeymaps();
            if (settings.KeymapName != null)
            {
                if (!settings.KeymapIsUser) activeKeymap = Keymaps.Find(settings.KeymapName);
                else
                {
                    // User names are matched without regard to case, the same rule LoadUserKeymaps
                    // uses for duplicates.
                    UserKeymap u = users.FirstOrDefault(x => string.Equals(x.Map.Name, settings.KeymapName, StringComparison.OrdinalIgnoreCase));
                    if (u != null) { activeKeymap = u.Map; activeKeymapPath = u.File; }
                }
            }
            if (activeKeymap == null)
            {
                // Built-ins are tried before user maps, so a user copy identical to a template
                // resolves to the template.
                Keymap builtIn = Keymaps.BuiltIn.FirstOrDefault(k => Keymap.SameBindings(k.Bindings, settings.Bindings));
                if (builtIn != null) activeKeymap = builtIn;
                else
                {
                    UserKeymap u = users.FirstOrDefault(x => Keymap.SameBindings(x.Map.Bindings, settings.Bindings));
                    if (u != null) { activeKeymap = u.Map; activeKeymapPath = u.File; }
                }
                // The stored name is rewritten to match what was found, or cleared when nothing
                // matched, and saved so the next start skips this search.
                settings.KeymapName = activeKeymap?.Name;
                settings.KeymapIsUser = activeKeymap != null && !activeKeymap.BuiltIn;
                Save();
            }
        }

        /// <summary>
        /// True when there is no keymap, or when the on-screen bindings differ in any slot from the
        /// keymap's table.
        /// </summary>
        private bool KeysAreUnsaved()
        {
            return activeKeymap == null || !Keymap.SameBindings(activeKeymap.Bindings, settings.Bindings);
        }

        /// <summary>
        /// Brings the picker, badges and keymap buttons in line with activeKeymap. The null check
        /// covers calls made before Build has created the picker.
        /// </summary>
        private void UpdateKeymapUi()
        {
            if (picker == null) return;
            bool unsaved = KeysAreUnsaved();
            picker.KeymapName = activeKeymap?.Name ?? "Custom keys";
            // No keymap gives "NOT SAVED", edited bindings give "EDITED", and an exact match gives
            // no badge.
            picker.Badge = activeKeymap == null ? "NOT SAVED" : (unsaved ? "EDITED" : "");
            picker.Invalidate();
            bool isUser = activeKeymap != null && !activeKeymap.BuiltIn;
            // Save and SaveChanges need unsaved edits; Delete needs a user keymap; Revert also
            // needs a keymap to go back to.
            saveBtn.Enabled = unsaved;
            deleteBtn.Enabled = isUser;
            bottom.SaveChanges.Enabled = unsaved;
            bottom.Revert.Enabled = unsaved && activeKeymap != null;
            themeBtn.Text = Theme.P.IsDark ? "Light mode" : "Dark mode";
            // The caption legend shows the first key of a few bindings, so it must follow any
            // binding change.
            UpdateLegend();
        }

        /// <summary>
        /// Builds the menu fresh each time it opens. Capture is ended first so clicks inside the
        /// menu are not taken as a mouse-button binding.
        /// </summary>
        private void ShowKeymapMenu()
        {
            EndCapture();
            Palette p = Theme.P;
            var menu = new ContextMenuStrip
            {
                Renderer = new MapperMenuRenderer(),
                Font = Fonts.Get(Face.BodyBold, 13f),
                ShowImageMargin = false,
                ShowCheckMargin = true,
                BackColor = p.Ivory,
                ForeColor = p.Ink,
                Padding = new Padding(0, Ui.Px(4f), 0, Ui.Px(4f))
            };
            // Templates come first, then the user's keymaps from disk, then the save and
            // open-folder actions.
            menu.Items.Add(MenuHeader("TEMPLATES"));
            foreach (Keymap km in Keymaps.BuiltIn)
            {
                var item = new ToolStripMenuItem(km.Name)
                {
                    ForeColor = p.Ink,
                    ToolTipText = km.Description,
                    Padding = new Padding(0, Ui.Px(3f), 0, Ui.Px(3f))
                };
                // A template is ticked only when the active map is that built-in with the exact
                // same name.
                item.Checked = activeKeymap != null && activeKeymap.BuiltIn && activeKeymap.Name == km.Name;
                item.Click += (s, e) => LoadKeymap(km, null);
                menu.Items.Add(item);
            }
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(MenuHeader("MY KEYMAPS"));
            List<UserKeymap> users = LoadUserKeymaps();
            // With no user keymaps, a disabled note stands in for the list.
            if (users.Count == 0) menu.Items.Add(MenuHeader("Nothing saved yet — use “Save as”", note: true));
            foreach (UserKeymap u in users)
            {
                var item = new ToolStripMenuItem(u.Map.Name) { ForeColor = p.Ink, Padding = new Padding(0, Ui.Px(3f), 0, Ui.Px(3f)) };
                item.Checked = activeKeymap != null && !activeKeymap.BuiltIn && string.Equals(activeKeymap.Name, u.Map.Name, StringComparison.OrdinalIgnoreCase);
                item.Click += (s, e) => LoadKeymap(u.Map, u.File);
                menu.Items.Add(item);
            }
            menu.Items.Add(new ToolStripSeparator());
            var save = new ToolStripMenuItem("Save current keys as…") { ForeColor = p.Red, Padding = new Padding(0, Ui.Px(3f), 0, Ui.Px(3f)) };
            save.Click += (s, e) => SaveKeymapAs();
            menu.Items.Add(save);
            var open = new ToolStripMenuItem("Open keymaps folder (to share keymaps)") { ForeColor = p.Muted, Padding = new Padding(0, Ui.Px(3f), 0, Ui.Px(3f)) };
            open.Click += (s, e) => OpenFolder(keymapsDir, "Keymaps are .keymap files. Send one to a friend; they drop it in this folder.");
            menu.Items.Add(open);
            // Disposal is deferred with BeginInvoke until the current message has been handled,
            // instead of happening inside the Closed event itself.
            menu.Closed += (s, e) => { BeginInvoke(new Action(() => menu.Dispose())); };
            // The menu is at least as wide as the picker and opens 4 pixels below it.
            menu.MinimumSize = new Size(picker.Width, 0);
            menu.Show(picker, new Point(0, picker.Height + Ui.Px(4f)));
        }

        /// <summary>
        /// Disabled labels can't be clicked or highlighted, so they work as section headings. The
        /// note style uses a lighter font and indents by 10 pixels instead of 6.
        /// </summary>
        private static ToolStripLabel MenuHeader(string text, bool note = false)
        {
            return new ToolStripLabel(text)
            {
                ForeColor = Theme.P.Muted,
                Enabled = false,
                Font = note ? Fonts.Get(Face.Body, 12f) : Fonts.Get(Face.ExtraBold, 12.5f),
                Margin = new Padding(Ui.Px(note ? 10f : 6f), Ui.Px(6f), 0, Ui.Px(3f))
            };
        }

        /// <summary>
        /// Switching keymaps replaces every binding. If the current keys are unsaved, the user must
        /// confirm first, and "Keep editing" leaves everything untouched. The path is null for
        /// built-ins.
        /// </summary>
        private void LoadKeymap(Keymap km, string path)
        {
            if (KeysAreUnsaved())
            {
                string explain = activeKeymap == null
                    ? "Your current keys aren’t saved as a keymap."
                    : "You’ve changed some keys since loading “" + activeKeymap.Name + "”.";
                if (!Dialogs.Confirm(this, "Keymaps / switch", "Unsaved changes.",
                        explain + " Load “" + km.Name + "” anyway? Your changes will be replaced. " +
                        "(Keep editing, then use Save as, if you want to keep them.)", "Load anyway", "Keep editing"))
                    return;
            }
            EndCapture();
            // The new bindings replace settings.Bindings before activeKeymap changes, so
            // KeysAreUnsaved compares the new pair afterwards.
            settings.LoadKeymap(km);
            activeKeymap = km;
            activeKeymapPath = path;
            Save();
            list.SetBindings(settings.Bindings);
            UpdateKeymapUi();
            ShowToast("Loaded “" + km.Name + "”.");
            // A template shows its description in the bottom bar; a user map shows the standard
            // hint.
            SetMessage(km.BuiltIn ? km.Description : DefaultMessage());
        }

        /// <summary>
        /// Returns the table to activeKeymap's bindings; it does nothing when the keys belong to no
        /// keymap.
        /// </summary>
        private void RevertKeys()
        {
            if (activeKeymap == null) return;
            EndCapture();
            settings.LoadKeymap(activeKeymap);      // a private copy, so later edits can't touch the map
            Save();
            list.SetBindings(settings.Bindings);
            UpdateKeymapUi();
            ShowToast("Keys reverted to “" + activeKeymap.Name + "”.");
            SetMessage(DefaultMessage());
        }

        /// <summary>
        /// Overwrites the active user keymap's file with the current keys; with no keymap or a
        /// built-in one, it goes to Save as.
        /// </summary>
        private void SaveActiveKeymap()
        {
            if (activeKeymap == null || activeKeymap.BuiltIn) { SaveKeymapAs(); return; }
            EndCapture();
            // The keymap gets a copy of the table, so later edits to settings.Bindings show up as
            // unsaved instead of changing the saved map in memory.
            var km = new Keymap { Name = activeKeymap.Name, BuiltIn = false, Bindings = Keymap.CopyTable(settings.Bindings) };
            // If no file was recorded, the file name is derived from the keymap name.
            string path = activeKeymapPath ?? Path.Combine(keymapsDir, Keymap.FileNameFor(km.Name));
            // On a write failure the active keymap is left as it was; WriteKeymap has already
            // shown the error.
            if (!WriteKeymap(km, path)) return;
            activeKeymap = km;
            activeKeymapPath = path;
            UpdateKeymapUi();
            ShowToast("Saved “" + km.Name + "”.");
            SetMessage(DefaultMessage());
        }

        /// <summary>
        /// Saves the current keys under a name the user types. It overwrites an existing user
        /// keymap of the same name, ignoring case, or picks a new file name that is not taken.
        /// </summary>
        private void SaveKeymapAs()
        {
            EndCapture();
            List<UserKeymap> users = LoadUserKeymaps();
            string suggestion;
            // An active user keymap suggests its own name; otherwise the first free of "My keys",
            // "My keys 2", "My keys 3"… is offered. For example, with "My keys" and "My keys 2"
            // taken, the suggestion is "My keys 3".
            if (activeKeymap != null && !activeKeymap.BuiltIn) suggestion = activeKeymap.Name;
            else
            {
                suggestion = "My keys";
                int n = 2;
                while (users.Any(u => string.Equals(u.Map.Name, suggestion, StringComparison.OrdinalIgnoreCase)))
                    suggestion = "My keys " + (n++);
            }
            string name = Dialogs.Ask(this, "Keymaps / new", "Name your keymap.",
                "Saves the keys you have now as a keymap of your own. It shows up under My keymaps in the drop-down.",
                suggestion, "My drift setup", "Save keymap",
                candidate =>
                {
                    // The validator returns an error text, which keeps the dialog open, or null to
                    // accept. Empty names and template names are refused.
                    if (candidate.Length == 0) return "Type a name first.";
                    if (Keymaps.Find(candidate) != null) return "That’s a built-in template’s name — pick another one.";
                    return null;
                });
            // A null result means the dialog was cancelled.
            if (name == null) return;

            UserKeymap existing = users.FirstOrDefault(u => string.Equals(u.Map.Name, name, StringComparison.OrdinalIgnoreCase));
            string path;
            if (existing != null)
            {
                bool isActive = activeKeymap != null && !activeKeymap.BuiltIn &&
                                string.Equals(activeKeymap.Name, existing.Map.Name, StringComparison.OrdinalIgnoreCase);
                // Overwriting the keymap currently in use needs no confirmation; replacing a
                // different one does.
                if (!isActive && !Dialogs.Confirm(this, "Keymaps / replace", "Replace it?",
                        "You already have a keymap called “" + existing.Map.Name + "”. Replace it with the keys you have now?",
                        "Replace", "Cancel")) return;
                path = existing.File;
            }
            else
            {
                path = Path.Combine(keymapsDir, Keymap.FileNameFor(name));
                // If the derived file already exists for another name, " 2", " 3" and so on are
                // added to the base name until a free .keymap path is found.
                for (int n = 2; File.Exists(path); n++)
                    path = Path.Combine(keymapsDir, Path.GetFileNameWithoutExtension(Keymap.FileNameFor(name)) + " " + n + ".keymap");
            }
            var km = new Keymap { Name = name, BuiltIn = false, Bindings = Keymap.CopyTable(settings.Bindings) };
            if (!WriteKeymap(km, path)) return;
            activeKeymap = km;
            activeKeymapPath = path;
            // The new map becomes the stored keymap, so the next start resolves to it by name.
            settings.KeymapName = km.Name;
            settings.KeymapIsUser = true;
            Save();
            UpdateKeymapUi();
            ShowToast("Saved as “" + km.Name + "”.");
            SetMessage(DefaultMessage());
        }

        /// <summary>
        /// Creates the folder if needed, then writes the serialized keymap. On failure it shows the
        /// error and returns false, so callers leave their state unchanged.
        /// </summary>
        private bool WriteKeymap(Keymap km, string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, km.Serialize());
                return true;
            }
            catch (Exception e)
            {
                Dialogs.Confirm(this, "Keymaps / error", "Couldn’t save.", e.Message, "OK", null);
                return false;
            }
        }

        /// <summary>
        /// Removes the active user keymap's file but keeps the keys on screen; afterwards they
        /// belong to no keymap and show as not saved.
        /// </summary>
        private void DeleteActiveKeymap()
        {
            if (activeKeymap == null || activeKeymap.BuiltIn) return;
            EndCapture();
            if (!Dialogs.Confirm(this, "Keymaps / delete", "Delete keymap?",
                    "Delete your keymap “" + activeKeymap.Name + "”? The keys on screen stay as they are.",
                    "Delete", "Cancel")) return;
            string name = activeKeymap.Name;
            try
            {
                string path = activeKeymapPath ?? Path.Combine(keymapsDir, Keymap.FileNameFor(name));
                // A file that is already gone counts as deleted.
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception e)
            {
                Dialogs.Confirm(this, "Keymaps / error", "Couldn’t delete it.", e.Message, "OK", null);
                return;
            }
            // State changes only after the file operation succeeds; a failure returns above with
            // the keymap still active.
            activeKeymap = null;
            activeKeymapPath = null;
            settings.KeymapName = null;
            settings.KeymapIsUser = false;
            Save();
            UpdateKeymapUi();
            ShowToast("Deleted “" + name + "”.");
            SetMessage(DefaultMessage());
        }

        /// <summary>
        /// The folder is created first so Explorer has something to open; the path is quoted so
        /// spaces in it survive. The hint shows only if Explorer started.
        /// </summary>
        private void OpenFolder(string dir, string hint)
        {
            try
            {
                Directory.CreateDirectory(dir);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
                if (hint != null) SetMessage(hint);
            }
            catch (Exception e)
            {
                SetMessage("Couldn’t open the folder: " + e.Message);
            }
        }

        // -------------------------------------------------------------------
        // Key bindings
        // -------------------------------------------------------------------

        private void OnCellClicked(PadInput input, int slot)
        {
            // After a mouse-button capture, the release of that button arrives here as a click on
            // the same box; it is used up once and then cleared.
            if (ignoreClickInput.HasValue && ignoreClickInput.Value == input && ignoreClickSlot == slot)
            {
                ignoreClickInput = null;        // the mouse-button release arrives as a click; skip it
                return;
            }
            if (capInput.HasValue && capInput.Value == input && capSlot == slot) return;   // already listening for this exact box (a drag can click it twice)
            // Slot 2 is the wheel column; on axis rows the wheel setup wizard fills it, so
            // clicking it only explains that.
            if (slot == 2 && BindingsList.IsAxisRow(input))
            {
                EndCapture();
                SetMessage("The wheel and pedals steer, accelerate and brake. Use Set up (Dial it in → Wheel) to redo them.");
                return;
            }
            EndCapture();
            BeginCapture(input, slot);
        }

        /// <summary>
        /// Right click clears a box: a wheel-column box loses both of its wheel buttons, and a key
        /// box loses just that key.
        /// </summary>
        private void OnCellRightClicked(PadInput input, int slot)
        {
            if (ignoreClickInput.HasValue && ignoreClickInput.Value == input && ignoreClickSlot == slot)
            {
                ignoreClickInput = null;
                return;
            }
            if (capInput.HasValue) return;      // already listening for this box — never clear under a live capture
            if (slot == 2)
            {
                // WheelBindings holds two wheel-button codes per input, with 0 meaning empty;
                // nothing changes if both are already empty.
                int[] wheelSlots = settings.WheelBindings[(int)input];
                if (wheelSlots[0] == 0 && wheelSlots[1] == 0) return;
                wheelSlots[0] = wheelSlots[1] = 0;
                Save();
                RefreshWheelUi();
                SetMessage("Wheel buttons removed from “" + Inputs.Info(input).Name + "”.");
                return;
            }
            // Key 0 means an empty box, so right-clicking an empty box does nothing.
            int key = settings.Bindings[(int)input][slot];
            if (key == 0) return;
            settings.Bindings[(int)input][slot] = 0;
            // Compact moves a lone second key into the first slot, so removing slot 0 of [A, B]
            // leaves [B, 0].
            Compact();
            Save();
            list.SetBindings(settings.Bindings);
            UpdateKeymapUi();
            SetMessage(KeyNames.Label(key) + " removed from “" + Inputs.Info(input).Name + "”.");
        }

        /// <summary>
        /// Makes one box the capture target. Any earlier capture is ended, and the current state of
        /// every key is recorded so keys already held down are not bound.
        /// </summary>
        private void BeginCapture(PadInput input, int slot)
        {
            EndCapture();
            capInput = input;
            capSlot = slot;
            list.SetCapture(input, slot);
            for (int vk = 1; vk < 255; vk++) capPrev[vk] = Native.KeyDown(vk);   // only newly pressed keys count — never latch a held key
            if (slot == 2)
            {
                // For the wheel column, the buttons held right now are recorded, for the same
                // reason.
                capWheelHeld = new HashSet<int>(engine.Wheel.HeldCodes());   // only newly pressed wheel buttons count
                SetMessage(engine.WheelConnected
                    ? "Press a button on your wheel for “" + Inputs.Info(input).Name + "”. Click anywhere else to cancel."
                    : "Your wheel isn’t connected. Plug it in (and start G HUB), then press a wheel button. Click anywhere else to cancel.");
                return;
            }
            SetMessage("Press a key for “" + Inputs.Info(input).Name +
                       "”. To use a mouse button, click the box with it. Click anywhere else to cancel.");
        }

        /// <summary>
        /// Safe to call at any time; when nothing is listening it does nothing, and otherwise it
        /// clears the target and the list's highlight.
        /// </summary>
        private void EndCapture()
        {
            if (!capInput.HasValue) return;
            capInput = null;
            list.SetCapture(null, 0);
        }

        /// <summary>
        /// Called from every Tick. It binds the first key that went from up to down since the last
        /// poll. capPrev is updated for every key, even after a match, so one press is seen only
        /// once.
        /// </summary>
        private void PollCapture()
        {
            if (!capInput.HasValue) return;
            for (int vk = 1; vk < 255; vk++)
            {
                bool down = Native.KeyDown(vk);
                bool pressed = down && !capPrev[vk];
                capPrev[vk] = down;
                if (!pressed) continue;
                // Mouse buttons: a left/right click that ended outside the listening box just
                // cancels (so opening a menu etc. doesn't get swallowed). A click on the box
                // binds it, and the button-up that follows is ignored so it can't cancel.
                if (vk == Keymaps.LClick || vk == Keymaps.RClick || vk == 4 || vk == 5 || vk == 6)
                {
                    // A mouse press outside the listening box cancels capture instead of binding,
                    // so clicks elsewhere in the window still work as normal.
                    if (!list.CellScreenRect(capInput.Value, capSlot).Contains(Cursor.Position))
                    {
                        EndCapture();
                        SetMessage(DefaultMessage());
                        return;
                    }
                    if (vk == Keymaps.LClick || vk == Keymaps.RClick)
                    {
                        // The left or right click that binds a box would also reach OnCellClicked
                        // as a click; recording the box lets that click be ignored.
                        ignoreClickInput = capInput;
                        ignoreClickSlot = capSlot;
                    }
                }
                // In the wheel column, keyboard and mouse presses never bind; only Esc, which
                // cancels, has any effect.
                if (capSlot == 2)
                {
                    // the wheel column takes wheel buttons only; Esc cancels
                    if (vk == Keymaps.Esc)
                    {
                        EndCapture();
                        SetMessage(DefaultMessage());
                        return;
                    }
                }
                else if (KeyNames.IsCapturable(vk))
                {
                    // input and slot are copied before EndCapture clears capInput, because Assign
                    // needs them.
                    PadInput input = capInput.Value;
                    int slot = capSlot;
                    EndCapture();
                    Assign(input, slot, vk);
                    return;
                }
            }
            // Wheel-column capture compares the buttons held now with the last set. For example,
            // with {3} held at the start and the user pressing button 7, held becomes {3, 7}, and
            // 7 is bound.
            if (capInput.HasValue && capSlot == 2)
            {
                List<int> held = engine.Wheel.HeldCodes();
                foreach (int code in held)
                {
                    if (!capWheelHeld.Contains(code))
                    {
                        PadInput input = capInput.Value;
                        EndCapture();
                        AssignWheel(input, code);
                        return;
                    }
                }
                // Refreshing the set each tick lets a button that was held at the start be bound
                // once it is released and pressed again.
                capWheelHeld = new HashSet<int>(held);
            }
        }

        /// <summary>
        /// Button names depend on the wheel family chosen during setup; the list gets this method
        /// as a delegate.
        /// </summary>
        private string WheelLabel(int code)
        {
            return WheelModels.Label(code, settings.WheelFamily);
        }

        /// <summary>
        /// Binds a wheel-button code to an input. The code is first removed from every other input,
        /// and then kept as one of the input's two wheel buttons.
        /// </summary>
        private void AssignWheel(PadInput input, int code)
        {
            string moved = null;
            for (int i = 0; i < Inputs.Count; i++)
            {
                if (i == (int)input) continue;
                int[] other = settings.WheelBindings[i];
                for (int s = 0; s < other.Length; s++)
                    if (other[s] == code)
                    {
                        other[s] = 0;
                        moved = Inputs.All[i].Name;
                    }
                // After a removal, a lone second button moves up into the first slot.
                if (other[0] == 0 && other[1] != 0)
                {
                    other[0] = other[1];
                    other[1] = 0;
                }
            }

            // up to two wheel buttons per action; a third replaces the oldest
            int[] slots = settings.WheelBindings[(int)input];
            // Keeps the existing buttons other than this code, oldest first. With [5, 9] and new
            // code 12, 5 is dropped and the result is [9, 12]. Rebinding 5 to [5, 9] gives [9, 5],
            // making 5 the newest.
            List<int> kept = slots.Where(c => c != 0 && c != code).ToList();
            if (kept.Count >= 2) kept.RemoveAt(0);
            kept.Add(code);
            slots[0] = kept.Count > 0 ? kept[0] : 0;
            slots[1] = kept.Count > 1 ? kept[1] : 0;
            Save();
            RefreshWheelUi();

            string name = Inputs.Info(input).Name;
            SetMessage(moved != null
                ? "Wheel " + WheelLabel(code) + " now does “" + name + "” (moved from “" + moved + "”)."
                : "Wheel " + WheelLabel(code) + " → “" + name + "”. Each action can have two wheel buttons; right-click the box to clear it.");
        }

        // -------------------------------------------------------------------
        // Wheel
        // -------------------------------------------------------------------

        private void ShowSettingsTab()
        {
            // The two tabs share positions, so exactly one set is visible at a time.
            bool wheelTab = settingsTabs.RightSelected;
            foreach (Control c in new Control[] { swMouse, swPointer, swCenter, swLock, swBeep, slSens, slSteer, slPedal })
                c.Visible = !wheelTab;
            foreach (Control c in new Control[] { wheelRow, swWheel, swClutch, meters, slRot, slLock, slDz })
                c.Visible = wheelTab;
        }

        /// <summary>
        /// Runs the setup wizard; a null result means it was cancelled and nothing changes. On
        /// success the result is stored, the engine looks for the wheel again, and the wheel tab is
        /// brought to the front switched on.
        /// </summary>
        private void SetUpWheel()
        {
            EndCapture();
            WheelSetupResult result = WheelSetup.Run(this);
            if (result == null) return;
            result.ApplyTo(settings);
            Save();
            engine.RescanWheel();
            swWheel.SetQuietly(true);
            // Setting RightSelected here does not call ShowSettingsTab, so the visibility swap is
            // done by hand.
            if (!settingsTabs.RightSelected)
            {
                settingsTabs.RightSelected = true;
                settingsTabs.Invalidate();
                ShowSettingsTab();
            }
            RefreshWheelUi();
            ShowToast(settings.WheelName + " is ready. Turn the wheel and watch the controller.");
            SetMessage(settings.WheelFamily == WheelFamily.Generic
                ? "Wheel ready. Pick its buttons in the Wheel column: click a box, then press a button on the wheel."
                : "Wheel ready, with its buttons set up like Forza’s wheel layout. Change any of them in the Wheel column.");
        }

        /// <summary>
        /// Pushes the wheel bindings and on/off state into the list and switch, and updates the
        /// clutch switch. The list null check covers calls made before Build has finished.
        /// </summary>
        private void RefreshWheelUi()
        {
            if (list == null) return;
            bool on = settings.WheelEnabled && settings.WheelConfigured;
            // The clutch mapping counts only when the option is on and a clutch axis was found; a
            // ClutchAxis below zero means no clutch pedal was set up.
            list.SetWheel(on, settings.WheelBindings, WheelLabel, settings.ClutchToLB && settings.ClutchAxis >= 0);
            swWheel.SetQuietly(on);
            swClutch.Enabled = settings.ClutchAxis >= 0;
            swClutch.Note = settings.ClutchAxis >= 0 ? "Press it past halfway to use the clutch" : "No clutch pedal was set up";
            swClutch.Invalidate();
            UpdateWheelStatus(true);
        }

        /// <summary>
        /// Updates the wheel status row. The cases are checked in order: not set up, switched off,
        /// connected, not found. It repaints only when the text or dot colour changes, unless
        /// forced.
        /// </summary>
        private void UpdateWheelStatus(bool force = false)
        {
            Palette p = Theme.P;
            bool connected = engine.WheelConnected;
            string text;
            Color dot;
            if (!settings.WheelConfigured) { text = "Not set up yet. Click Set up"; dot = p.Muted; }
            else if (!settings.WheelEnabled) { text = settings.WheelName + "  ·  switched off"; dot = p.Muted; }
            else if (connected) { text = settings.WheelName + "  ·  connected"; dot = Theme.Light.Green; }
            else { text = settings.WheelName + "  ·  not found. Plug it in / start G HUB"; dot = p.Red; }

            // Text and colour together form the cache key, so a colour change alone still
            // repaints.
            string statusKey = text + dot.ToArgb();
            if (force || statusKey != lastWheelStatus)
            {
                lastWheelStatus = statusKey;
                wheelRow.Note = text;
                wheelRow.Dot = dot;
                wheelRow.Invalidate();
            }
            // A connect or disconnect toast appears only while the wheel is set up and enabled,
            // but lastWheelConnected is tracked in every case.
            if (settings.WheelEnabled && settings.WheelConfigured && connected != lastWheelConnected)
                ShowToast(connected ? settings.WheelName + " connected." : settings.WheelName + " disconnected. Keys and mouse still work.");
            lastWheelConnected = connected;
        }

        // -------------------------------------------------------------------
        // Keys typed while a box is listening
        // -------------------------------------------------------------------

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Key events matter here only during capture. PollCapture may see the same press;
            // whichever runs first ends capture, and the other then finds capInput null.
            base.OnKeyDown(e);
            if (!capInput.HasValue) return;
            // Shift, Control and Alt arrive as generic codes; the specific left or right one is
            // chosen by checking whether the right-hand key is down, with left as the default.
            int code = (int)e.KeyCode;
            // bind the left or right modifier, whichever is held
            if (code == (int)Keys.ShiftKey) code = Native.KeyDown((int)Keys.RShiftKey) ? (int)Keys.RShiftKey : (int)Keys.LShiftKey;
            else if (code == (int)Keys.ControlKey) code = Native.KeyDown((int)Keys.RControlKey) ? (int)Keys.RControlKey : (int)Keys.LControlKey;
            else if (code == (int)Keys.Menu) code = Native.KeyDown((int)Keys.RMenu) ? (int)Keys.RMenu : (int)Keys.LMenu;
            // The key is used up so it can't also act on the focused control, for example Space
            // pressing a button.
            e.Handled = true;
            e.SuppressKeyPress = true;
            if (capSlot == 2)
            {
                if (code == (int)Keys.Escape)
                {
                    EndCapture();
                    SetMessage(DefaultMessage());
                }
                return;
            }
            // Keys that KeyNames will not accept keep the box listening.
            if (!KeyNames.IsCapturable(code)) return;
            PadInput input = capInput.Value;
            int slot = capSlot;
            EndCapture();
            Assign(input, slot, code);
        }

        /// <summary>
        /// Tab, the arrows, Enter and Escape are handled as dialog keys before OnKeyDown. During
        /// capture they are sent to OnKeyDown instead so they can be bound, while Alt+F4 still
        /// closes the window.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (capInput.HasValue && keyData != (Keys.F4 | Keys.Alt))
            {
                OnKeyDown(new KeyEventArgs(keyData));
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// Puts a key code into one box. The code is first cleared from every other box, including
        /// the other slot of the same input, so each code drives one action. moved records the name
        /// of another input that lost it.
        /// </summary>
        private void Assign(PadInput input, int slot, int code)
        {
            string moved = null;
            for (int i = 0; i < Inputs.Count; i++)
                for (int s = 0; s < Inputs.Slots; s++)
                    if (i != (int)input || s != slot)
                        if (settings.Bindings[i][s] == code)
                        {
                            settings.Bindings[i][s] = 0;
                            // Clearing the same input's other slot doesn't count as a move. With
                            // [W, Up], binding Up to slot 0 gives [Up, 0] and no "moved" message.
                            if (i != (int)input) moved = Inputs.All[i].Name;
                        }

            settings.Bindings[(int)input][slot] = code;
            // Compact fills any gap left by the removals.
            Compact();
            Save();
            list.SetBindings(settings.Bindings);
            UpdateKeymapUi();

            string name = Inputs.Info(input).Name;
            SetMessage(moved != null
                ? KeyNames.Label(code) + " now does “" + name + "” (moved from “" + moved + "”)."
                : KeyNames.Label(code) + " → “" + name + "”.");
        }

        /// <summary>
        /// Keeps bindings packed in slot order: [0, K] becomes [K, 0]. Only the first two slots of
        /// each input are looked at.
        /// </summary>
        private void Compact()
        {
            foreach (int[] slots in settings.Bindings)
                if (slots[0] == 0 && slots[1] != 0)
                {
                    slots[0] = slots[1];
                    slots[1] = 0;
                }
        }

        // -------------------------------------------------------------------
        // Input loop
        // -------------------------------------------------------------------

        private void SetMessage(string text)
        {
            // Null is stored as an empty string.
            message = text ?? "";
            // Guarded: the bottom bar may not exist yet.
            if (bottom != null && bottom.Message != message) { bottom.Message = message; bottom.Invalidate(); }
        }

        /// <summary>
        /// The bottom bar's resting hint depends on the keymap state: no keymap, edited keymap, or
        /// in step with the keymap.
        /// </summary>
        private string DefaultMessage()
        {
            if (activeKeymap == null)
                return "These keys aren’t saved as a keymap yet. Use Save as to keep them.";
            if (KeysAreUnsaved())
                return "You’ve changed keys in “" + activeKeymap.Name + "”. Save to keep them, or Revert to undo.";
            return "Changes apply instantly. Every key is saved for next time.";
        }

        /// <summary>
        /// The toast appears 14 pixels above the footer.
        /// </summary>
        private void ShowToast(string text)
        {
            toast.Show(text, this, footer.Top - Ui.Px(14f));
        }

        // Key label for the running caption legend.
        private static string ShortKey(int code)
        {
            // 0 is an empty binding and shows as a dash; mouse buttons, arrows and left modifiers
            // get short fixed labels; anything else is KeyNames' label in upper case.
            switch (code)
            {
                case 0: return "—";
                case Keymaps.LClick: return "LMB"; case Keymaps.RClick: return "RMB"; case 4: return "MMB";
                case Keymaps.Left: return "LEFT"; case Keymaps.Up: return "UP"; case Keymaps.Right: return "RIGHT"; case Keymaps.Down: return "DOWN";
                case Keymaps.LShift: return "L-SHIFT"; case Keymaps.LCtrl: return "L-CTRL";
                default: return KeyNames.Label(code).ToUpperInvariant();
            }
        }

        /// <summary>
        /// The legend shows only the first key of accelerate (RT), brake (LT) and the two steer
        /// inputs.
        /// </summary>
        private void UpdateLegend()
        {
            if (caption == null) return;
            int[][] b = settings.Bindings;
            caption.Legend = new List<KeyValuePair<string[], string>>
            {
                new KeyValuePair<string[], string>(new[] { ShortKey(b[(int)PadInput.RT][0]) }, "ACCELERATE"),
                new KeyValuePair<string[], string>(new[] { ShortKey(b[(int)PadInput.LT][0]) }, "BRAKE"),
                new KeyValuePair<string[], string>(new[] { ShortKey(b[(int)PadInput.SteerLeft][0]), ShortKey(b[(int)PadInput.SteerRight][0]) }, "STEER"),
            };
            caption.Invalidate();
        }

        // What is on right now, named after the game's own actions.
        private string ActiveInputs(PadState st)
        {
            // Triggers count once above 8 and steering once past ±1500, so tiny smoothing
            // leftovers don't show. Any right-stick movement counts as looking around.
            var active = new List<string>();
            if (st.RT > 8) active.Add("ACCELERATE");
            if (st.LT > 8) active.Add("BRAKE");
            if (st.LX < -1500) active.Add("STEER LEFT");
            if (st.LX > 1500) active.Add("STEER RIGHT");
            // Inputs tied to a controller button are checked against the pressed-buttons bitmask.
            foreach (InputInfo b in Inputs.All)
                if (b.Button != 0 && (st.Buttons & b.Button) != 0) active.Add(b.Name.ToUpperInvariant());
            if (st.RX != 0 || st.RY != 0) active.Add("LOOK AROUND");
            // At most three names are joined, with a trailing "+" when there are more. Four active
            // inputs show as "ACCELERATE  +  STEER LEFT  +  <button>  +".
            return active.Count == 0 ? null : string.Join("  +  ", active.Take(3)) + (active.Count > 3 ? "  +" : "");
        }

        /// <summary>
        /// Drops any current pad and tries to create a new one; it serves both first start and the
        /// banner's retry. The engine lets go of the old pad before it is disposed.
        /// </summary>
        private void ConnectPad()
        {
            VirtualPad old = pad;
            pad = null;
            if (engine != null) engine.SetPad(null);
            try { if (old != null) old.Dispose(); } catch (Exception) { }

            VirtualPad created = null;
            try
            {
                // TryCreate reports its failure kind and message; an exception instead, for
                // example from the controller library failing to load, is recorded as Other.
                created = VirtualPad.TryCreate(out PadProblem problem, out string why);
                padProblem = problem;
                padMessage = why;
            }
            catch (Exception e)
            {
                padProblem = PadProblem.Other;
                padMessage = "Couldn’t load the controller library: " + e.Message;
            }
            pad = created;
            if (engine != null) engine.SetPad(created);
            // Forced, because padProblem can change while the other parts of the status key stay
            // the same.
            RefreshStatus(true);
        }

        /// <summary>
        /// Runs a driver installer found beside the executable, picking the file name that sorts
        /// last. If there is none, it opens the download page instead.
        /// </summary>
        private void InstallDriver()
        {
            string here = Path.GetDirectoryName(Application.ExecutablePath) ?? ".";
            string local = null;
            try { local = Directory.GetFiles(here, "ViGEmBus*.exe").OrderByDescending(f => f).FirstOrDefault(); }
            catch (Exception) { }

            try
            {
                if (local != null)
                {
                    var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(local) { UseShellExecute = true });
                    if (proc != null)
                    {
                        proc.EnableRaisingEvents = true;
                        // Exited is raised off the UI thread, so the reconnect is sent back with
                        // BeginInvoke; a failure there, for example if the window has closed, is
                        // swallowed.
                        proc.Exited += (s, e) => { try { BeginInvoke(new Action(ConnectAfterInstall)); } catch (Exception) { } };
                    }
                    ShowToast("Follow the installer. Azimuth Mapper reconnects by itself.");
                }
                else
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DriverPage) { UseShellExecute = true });
                    ShowToast("Download ViGEmBus, run it, then click Try again.");
                }
            }
            catch (Exception e)
            {
                ShowToast("Couldn’t start the installer: " + e.Message);
            }
        }

        /// <summary>
        /// Reconnects after the installer exits and reports success.
        /// </summary>
        private void ConnectAfterInstall()
        {
            ConnectPad();
            if (pad != null)
            {
                ShowToast("Driver installed — you’re all set.");
                return;
            }
            // The driver can still be starting up when the installer exits; if the
            // first try failed, try once more a few seconds later before giving up.
            var again = new Timer { Interval = 3000 };
            // A single-shot timer: it stops and disposes itself on its first tick, then retries
            // once if the pad is still missing.
            again.Tick += (s, e) => { again.Stop(); again.Dispose(); if (pad == null) ConnectPad(); if (pad != null) ShowToast("Driver installed — you’re all set."); };
            again.Start();
        }

        /// <summary>
        /// Updates the nav strip, the card 01 pill and the banner from three facts: whether the pad
        /// is live, whether sending is enabled, and whether this window is in front. Tick calls it
        /// without force, so it repaints only when the combined key changes.
        /// </summary>
        private void RefreshStatus(bool force = false)
        {
            if (engine == null) return;
            // A pad that exists but that the engine reports lost does not count as live.
            bool live = pad != null && !engine.PadLost;
            bool enabled = engine.Enabled;
            bool previewOnly = Native.OurWindowInFront();

            // The theme is part of the key because dot colours come from the palette.
            string statusKey = live + "|" + enabled + "|" + previewOnly + "|" + padProblem + "|" + Theme.P.IsDark;
            if (!force && statusKey == lastStatusKey) return;   // nothing visible changed since the last check
            lastStatusKey = statusKey;

            Palette p = Theme.P;

            // Nav strip: light-theme greens so the white label and ON-pill knob keep contrast.
            nav.CanToggle = live;
            nav.On = enabled;
            if (!live)
            {
                nav.Status = padProblem == PadProblem.DriverMissing ? "DRIVER REQUIRED" : (pad != null ? "CONTROLLER LOST" : "NOT CONNECTED");
                nav.StatusDot = p.Red;
            }
            else
            {
                nav.Status = "VIRTUAL CONTROLLER CONNECTED";
                // Green means keys are reaching the game; yellow means paused, or only previewing
                // while this window is in front.
                nav.StatusDot = (enabled && !previewOnly) ? Theme.Light.Green : p.Yellow;
            }
            nav.Invalidate();

            // Section pill (measured inside the Section header)
            if (!live) { secController.Pill = "NO CONTROLLER"; secController.PillDot = p.Red; }
            else if (!enabled) { secController.Pill = "PAUSED"; secController.PillDot = p.Muted; }
            else if (previewOnly) { secController.Pill = "PREVIEW ONLY"; secController.PillDot = p.Yellow; }
            else { secController.Pill = "LIVE"; secController.PillDot = Theme.Light.Green; }
            secController.Invalidate();

            // Banner (first line bold ink, rest muted — two substrings of one sentence)
            bool bannerNeeded = !live;
            if (bannerNeeded)
            {
                // Lost controller, missing driver and any other failure each get their own
                // wording; only a missing driver shows the install button.
                if (pad != null && engine.PadLost)
                { banner.Bold = "Controller lost."; banner.Rest = "The virtual controller stopped working."; banner.Primary.Visible = false; }
                else if (padProblem == PadProblem.DriverMissing)
                { banner.Bold = "One-time setup required."; banner.Rest = "ViGEmBus driver not installed yet."; banner.Primary.Text = "Install driver"; banner.Primary.Visible = true; }
                else
                { banner.Bold = "Not connected."; banner.Rest = padMessage ?? ""; banner.Primary.Visible = false; }
                banner.PerformLayout();
                banner.Invalidate();
            }
            // The banner changes the height of card 01, so the whole layout is redone when it
            // appears or disappears.
            if (bannerShown != bannerNeeded)
            {
                bannerShown = bannerNeeded;
                DoLayout();     // the card's zone grows or shrinks (+44px) — never cover a live value
            }
        }

        /// <summary>
        /// Sets both mouse switches from the engine without firing their handlers.
        /// </summary>
        private void SyncMouseSwitches()
        {
            swMouse.SetQuietly(engine.MouseSteering);
            swPointer.SetQuietly(engine.MousePointer);
        }

        /// <summary>
        /// The periodic loop. It draws the engine's current output on the picture, picks the
        /// caption state, follows hotkey changes made inside the engine, updates meters and status,
        /// and polls capture last.
        /// </summary>
        private void Tick()
        {
            PadState state = engine.Preview;
            // Pointer mode takes precedence over steering in the picture's mouse indicator.
            stage.Display(state, engine.MousePointer ? MouseMode.Pointer
                                     : engine.MouseSteering ? MouseMode.Steering : MouseMode.Off);

            bool live = pad != null && !engine.PadLost;
            string active = ActiveInputs(state);
            string stateText;
            Color stateDot;
            // Caption priority: live inputs, then the hovered part, then no pad, paused, this
            // window in front, and idle. Live inputs show green only while the engine is sending.
            if (active != null) { stateText = active; stateDot = engine.Sending ? Theme.Light.Green : Theme.P.Yellow; }
            else if (hoverPart != PadPart.None)
            {
                PadInput hov = ControllerView.InputFor(hoverPart);
                // The hovered part's bound keys in slot order, with empty slots skipped; NO KEY is
                // shown when there are none.
                string[] keys = settings.Bindings[(int)hov].Where(b => b != 0).Select(b => KeyNames.Label(b).ToUpperInvariant()).ToArray();
                string hovName = hoverPart == PadPart.LS ? "STEERING"
                                 : hoverPart == PadPart.RS ? "LOOK AROUND"
                                 : Inputs.Info(hov).Name.ToUpperInvariant();
                stateText = ControllerView.NameOf(hoverPart).ToUpperInvariant() + "  ·  " + hovName + "  —  " + (keys.Length > 0 ? string.Join(" / ", keys) : "NO KEY") + "  ·  CLICK TO FIND IN LIST";
                stateDot = Theme.P.Yellow;
            }
            else if (!live) { stateText = "INPUT PREVIEW"; stateDot = Theme.P.Red; }
            else if (!engine.Enabled) { stateText = "PAUSED · F8 RESUMES"; stateDot = Theme.P.Muted; }
            else if (Native.OurWindowInFront()) { stateText = "TRY KEYS HERE · SWITCH TO THE GAME TO DRIVE"; stateDot = Theme.P.Yellow; }
            else { stateText = "INPUT IDLE"; stateDot = Theme.Light.Green; }
            if (caption.State != stateText || caption.StateDot != stateDot)
            { caption.State = stateText; caption.StateDot = stateDot; caption.Invalidate(); }

            // F6 and F7 change the engine directly, so the switches are brought back in line here,
            // and mouse steering is saved if it changed.
            if (swMouse.Checked != engine.MouseSteering || swPointer.Checked != engine.MousePointer)
            {
                bool saveSetting = settings.MouseSteering != engine.MouseSteering;
                SyncMouseSwitches();
                if (saveSetting)
                {
                    settings.MouseSteering = engine.MouseSteering;
                    Save();
                }
            }
            if (engine.MousePointer != lastPointer)
            {
                lastPointer = engine.MousePointer;
                // lastMouse is also updated here, so a steering change caused by turning the
                // pointer on or off does not raise a second toast.
                lastMouse = engine.MouseSteering;
                ShowToast(lastPointer ? "Mouse pointer on (F6). Left click selects, right click goes back."
                                      : "Mouse pointer off (F6).");
            }
            if (engine.MouseSteering != lastMouse)
            {
                lastMouse = engine.MouseSteering;
                ShowToast(lastMouse ? "Mouse steering on (F7)." : "Mouse steering off (F7).");
            }
            if (engine.Enabled != lastEnabled)
            {
                lastEnabled = engine.Enabled;
                ShowToast(lastEnabled ? "Sending to the game again (F8)." : "Paused (F8). The game sees an untouched controller.");
            }
            WheelState wheel = engine.Wheel;
            // Hidden meters are not updated.
            if (meters.Visible)
                meters.Set(wheel.Present, WheelMath.SteerValue(wheel, settings), WheelMath.Gas(wheel, settings),
                           WheelMath.Brake(wheel, settings), WheelMath.Clutch(wheel, settings), settings.ClutchAxis >= 0);
            UpdateWheelStatus(false);
            list.ClearHoverIfOutside();
            stage.ClearHoverIfOutside();
            RefreshStatus(false);
            // Runs last, after the caption and status have been drawn for this tick.
            PollCapture();
        }

        // -------------------------------------------------------------------
        // About / Changelog
        // -------------------------------------------------------------------

        private void ShowAbout()
        {
            // Capture ends before the modal dialog opens, so keys pressed in the dialog aren't
            // bound. The dialog returns true when its extra button, which opens the settings
            // folder, is used.
            EndCapture();
            var rows = new List<InfoRow>
            {
                new InfoRow("What it is", "Azimuth Mapper lets you play Azimuth (Forza Horizon 2 on PC) with keyboard and mouse, or a racing wheel. It creates a virtual Xbox 360 controller and drives it from your keys or wheel, so the game works exactly as it does with a real controller."),
                new InfoRow("How to use", "Open Azimuth Mapper first, pick a keymap, then start Azimuth. Keys reach the game whenever this window isn’t in front."),
                new InfoRow("Shortcuts", "F8 pauses or resumes. F7 turns mouse steering on or off. F6 turns the mouse pointer (for maps and menus) on or off. They all work while you’re in the game."),
                new InfoRow("Wheels", "Logitech G920, G923, G29 and other PC wheels: Dial it in → Wheel → Set up. No force feedback, because the game only sends rumble to a controller."),
                new InfoRow("Your files", "Settings and keymaps live in %AppData%\\AzimuthMapper. Keymaps are small .keymap files you can share."),
                new InfoRow("Credits", "Virtual controller driver and library: ViGEmBus and ViGEm Client by Nefarius Software Solutions (BSD 3-Clause and MIT licences). Fonts: Barlow Condensed and DM Sans (SIL Open Font Licence 1.1). Full licence texts are in LICENSES.txt."),
                new InfoRow("Disclaimer", "Free and unofficial. Not made by or affiliated with Almost There Games (Azimuth), Microsoft, Xbox or Playground Games. All trademarks belong to their owners."),
                new InfoRow("Version", "1.3 “Full Lock”"),
            };
            if (Dialogs.Info(this, "Azimuth Mapper / about", "Azimuth Mapper.", "", rows, "Open settings folder", 600))
                OpenFolder(settingsDir, null);
        }

        /// <summary>
        /// A read-only dialog with no extra button.
        /// </summary>
        private void ShowChangelog()
        {
            EndCapture();
            var rows = new List<InfoRow>
            {
                new InfoRow("1.3 · Full Lock", "• Racing wheel support: Logitech G920, G923, G29 and other PC wheels with pedals.\n• Quick setup: turn the wheel and press each pedal; the app works out the rest, whatever brand of wheel.\n• Logitech wheels get their buttons set up automatically (paddles shift, A/B/X/Y or Cross/Circle/Square/Triangle, D-pad, Menu, View).\n• New Wheel column in Key bindings: give any action up to two wheel buttons.\n• Wheel tab in Dial it in: live meters, wheel rotation, how far to turn for full steering, pedal dead zone, clutch pedal.\n• Keyboard and mouse keep working alongside the wheel."),
                new InfoRow("1.2.1 · Slipstream", "• New Mouse pointer mode (F6) for maps and menus: move the mouse and the game's cursor follows in any direction, including diagonals, and stops when you stop. Left click selects, right click goes back.\n• F6 and F7 switch each other off, so the mouse is either pointing or steering, never both."),
                new InfoRow("1.2 · Slipstream", "• New name: Azimuth Mapper, with a new logo and app icon.\n• Redesigned interface with light and dark mode (follows Windows until you pick one).\n• New controller picture: buttons light up exactly where they are, sticks show their direction, triggers fill up.\n• Hover a button on the picture to see its keys; click it to jump to its row. Hover a row to see its button.\n• Revert button undoes key changes since you last loaded or saved a keymap.\n• About and Changelog pages.\n• Settings and keymaps from Azimuth KeyPad carry over automatically."),
                new InfoRow("1.1 · Apex", "• Keymap templates: Forza Horizon (PC), NFS Heat / Unbound, NFS Most Wanted 2005 / Carbon.\n• Save, update, delete and share your own keymaps.\n• Esc can be used as a key.\n• Buttons are labelled with what they do in Forza."),
                new InfoRow("1.0", "• First release: keyboard and mouse to a virtual Xbox controller, smooth keyboard steering and pedals, optional mouse steering, key rebinding, F7 / F8 shortcuts and one-click driver install."),
            };
            Dialogs.Info(this, "Azimuth Mapper / changelog", "What’s new.", "", rows, null, 600);
        }

        // -------------------------------------------------------------------
        // Mouse wheel over the list and raw mouse input
        // -------------------------------------------------------------------

        public bool PreFilterMessage(ref Message m)
        {
            // Handled only while this form is the active window and the cursor is over the list;
            // anything else goes on as normal.
            if (m.Msg != WM_MOUSEWHEEL || list == null || Form.ActiveForm != this) return false;
            if (!list.RectangleToScreen(list.ClientRectangle).Contains(Cursor.Position)) return false;
            // The signed wheel delta is the high word of WParam; one notch toward the screen is
            // +120 by the Windows convention.
            int delta = (short)(((long)m.WParam >> 16) & 0xFFFF);
            list.ScrollBy(delta);
            // Returning true drops the message, so no other control scrolls as well.
            return true;                        // handled: the list scrolls under the cursor
        }

        /// <summary>
        /// Raw mouse registration and the dark title bar both need a window handle, so they wait
        /// until it exists.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.RegisterMouse(Handle);
            Native.DarkTitleBar(Handle, Theme.P.IsDark);
        }

        /// <summary>
        /// Raw mouse input feeds movement and wheel notches to the engine. During key capture a
        /// wheel notch also binds WheelUp or WheelDown; the wheel column ignores notches.
        /// base.WndProc runs for every message.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Native.WM_INPUT && Native.ReadRawMouse(m.LParam, out int dx, out int dy, out int wheel))
            {
                if (engine != null) engine.AddMouseMove(dx, dy);
                if (wheel != 0)
                {
                    if (engine != null) engine.AddWheel(wheel);
                    if (capInput.HasValue && capSlot != 2)     // a wheel notch can bind a key box (wheel up / wheel down)
                    {
                        PadInput input = capInput.Value;
                        int slot = capSlot;
                        EndCapture();
                        Assign(input, slot, wheel > 0 ? KeyNames.WheelUp : KeyNames.WheelDown);
                    }
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Copies settings and keymaps from the older folder only when the new folder does not
        /// exist yet and the old one does. Existing files are never overwritten, and any error is
        /// ignored.
        /// </summary>
        private static void MigrateFromKeyPad(string oldDir, string newDir)
        {
            try
            {
                if (Directory.Exists(newDir) || !Directory.Exists(oldDir)) return;
                Directory.CreateDirectory(newDir);
                string oldSettings = Path.Combine(oldDir, "settings.ini");
                if (File.Exists(oldSettings)) File.Copy(oldSettings, Path.Combine(newDir, "settings.ini"));
                string oldKeymaps = Path.Combine(oldDir, "keymaps");
                if (Directory.Exists(oldKeymaps))
                {
                    string newKeymaps = Path.Combine(newDir, "keymaps");
                    Directory.CreateDirectory(newKeymaps);
                    foreach (string f in Directory.GetFiles(oldKeymaps, "*.keymap"))
                        File.Copy(f, Path.Combine(newKeymaps, Path.GetFileName(f)), false);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A missing or unparsable file gives the defaults.
        /// </summary>
        private static Settings LoadSettings(string path)
        {
            try
            {
                if (File.Exists(path)) return Settings.Parse(File.ReadAllText(path));
            }
            catch (Exception) { }
            return Settings.Defaults();
        }

        /// <summary>
        /// Hands the settings to the engine first, so changes take effect even if writing the file
        /// fails; write errors are ignored.
        /// </summary>
        private void Save()
        {
            if (engine != null) engine.SetSettings(settings);
            try
            {
                Directory.CreateDirectory(settingsDir);
                File.WriteAllText(settingsPath, settings.Serialize());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Shutdown order: remove the message filter, stop the timer so Tick can't use a disposed
        /// engine, save once more, dispose the engine, then the pad.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Application.RemoveMessageFilter(this);
            uiTimer.Stop();
            Save();
            engine.Dispose();
            try { if (pad != null) pad.Dispose(); } catch (Exception) { }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Pairs a user keymap with the file it came from, so saving and deleting act on that exact
        /// file.
        /// </summary>
        private sealed class UserKeymap
        {
            public Keymap Map;
            public string File;
        }
    }
}
