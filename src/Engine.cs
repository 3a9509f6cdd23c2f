using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace AzimuthMapper {
    /// <summary>
    /// Latency-critical half of the app. Runs on its own thread every ~2 ms, reads the key state
    /// directly (cheap, does not wait on the message queue), drains the raw mouse deltas the UI
    /// thread has accumulated, steps the Mapper, updates the virtual pad.
    ///
    /// Nothing on this thread may block on a window, a file, or the tray.
    /// </summary>
    sealed class Engine : IDisposable {
        /// <summary>
        /// Hot keys are polled by virtual-key code on this thread, so they work without the window
        /// in front; KeyNames reserves F6–F8, so no keymap can take them.
        /// </summary>
        const int PointerToggleKey = 0x75;         // F6
        const int MouseToggleKey = 0x76;           // F7
        const int EnableToggleKey = 0x77;          // F8

        Thread thread;
        volatile bool running;
        volatile Settings settings;
        volatile VirtualPad pad;

        public volatile bool Enabled = true;       // stop sending anything (safety)
        public volatile bool MouseSteering;
        public volatile bool MousePointer;         // whole-view steering; wins over MouseSteering
        public volatile bool PadLost;              // couldn't plug in
        public volatile bool Sending;

        /// <summary>
        /// Written by the UI thread through Interlocked.Add and taken here with
        /// Interlocked.Exchange; never read or written plainly.
        /// </summary>
        int mouseDx;                               // accumulated, drained each tick
        int mouseDy;
        // Wheel clicks arrive as events, not as held state, so they are remembered for a few ticks.
        long wheelUpUntil;
        long wheelDownUntil;
        volatile int wheelId = -1;                 // -1 = none found; scan in the background
        WheelState wheel;
        volatile bool wheelScanning;
        double nextWheelScan;
        int wheelVid, wheelPid;                    // which device is wanted; same → keep wheelId
        public volatile bool WheelConnected;
        PadState preview;
        PadState lastSent;
        /// <summary>
        /// True after SetPad, so a new pad gets the current report even when it equals lastSent.
        /// </summary>
        bool forceSend = true;
        volatile bool recenterRequested;

        readonly Mapper mapper = new Mapper();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly object stateGate = new object();

        public Engine(Settings s) { settings = s.Clone(); MouseSteering = s.MouseSteering; }

        /// <summary>
        /// Only the reference is swapped; Loop copies it to a local once per tick, so a tick never
        /// mixes two Settings.
        /// </summary>
        public void SetSettings(Settings s) { settings = s.Clone(); }
        public void SetPad(VirtualPad p) { pad = p; PadLost = false; forceSend = true; }

        /// <summary>Last computed report, for the UI to draw. Safe to read from any thread.</summary>
        public PadState Preview { get { lock (stateGate) return preview; } }
        public WheelState Wheel { get { lock (stateGate) return wheel; } }
        /// <summary>Forget the found wheel and scan again.</summary>
        public void RescanWheel() { wheelId = -1; nextWheelScan = 0; }

        public void AddMouseMove(int dx, int dy) {
            if (dx != 0) Interlocked.Add(ref mouseDx, dx);
            if (dy != 0) Interlocked.Add(ref mouseDy, dy);
        }

        /// <summary>One mouse, one job: turning either mode on clears the other.</summary>
        public void SetMouseSteering(bool on) { if (on) MousePointer = false; MouseSteering = on; recenterRequested = true; }
        public void SetMousePointer(bool on) { if (on) MouseSteering = false; MousePointer = on; recenterRequested = true; }

        public void AddWheel(int delta) {
            // Frequency / 12 ticks is 1/12 s, about 83 ms. Exchange restarts the window on each
            // click; a burst of clicks extends it and does not add up.
            long until = clock.ElapsedTicks + Stopwatch.Frequency / 12;   // ~80 ms per click
            if (delta > 0) Interlocked.Exchange(ref wheelUpUntil, until);
            else if (delta < 0) Interlocked.Exchange(ref wheelDownUntil, until);
        }

        public void CenterMouseSteering() { recenterRequested = true; }

        public void Start() {
            running = true;
            thread = new Thread(Loop) {
                IsBackground = true,
                Name = "Mapper engine",
                Priority = ThreadPriority.AboveNormal,
            };
            thread.Start();
        }

        bool IsDown(int code) {
            // Wheel pseudo-codes come from the click timestamps and never from the OS key state.
            if (code == KeyNames.WheelUp) return clock.ElapsedTicks < Interlocked.Read(ref wheelUpUntil);
            if (code == KeyNames.WheelDown) return clock.ElapsedTicks < Interlocked.Read(ref wheelDownUntil);
            return Native.KeyDown(code);
        }

        void Loop() {
            // Without a 1 ms timer period, short sleeps round up to the system tick.
            try { Native.timeBeginPeriod(1); } catch { }
            // The first tick's dt is measured from here, not from zero.
            double last = clock.Elapsed.TotalSeconds;

            // Edge state for the hot keys. Seed with the current state so holding the key at
            // start doesn't instantly flip things.
            bool prevPointer = Native.KeyDown(PointerToggleKey);
            bool prevMouse = Native.KeyDown(MouseToggleKey);
            bool prevToggle = Native.KeyDown(EnableToggleKey);

            Func<int, bool> isDown = IsDown;

            while (running) {
                double now = clock.Elapsed.TotalSeconds;
                // Real elapsed time, so sleep overshoot is included; nominally about 0.002 s.
                float dt = (float)(now - last);
                last = now;

                // ---- hot keys (not rebindable, not game keys) ----
                bool toggle = Native.KeyDown(EnableToggleKey);
                bool mouse = Native.KeyDown(MouseToggleKey);
                bool pointer = Native.KeyDown(PointerToggleKey);
                // These fire only on the press edge; holding a key toggles once.
                if (toggle && !prevToggle) { Enabled = !Enabled; Beep(Enabled); }
                // These setters raise recenterRequested, so the mouse is centred in this same
                // tick, just below.
                if (mouse && !prevMouse) { SetMouseSteering(!MouseSteering); Beep(MouseSteering); }
                if (pointer && !prevPointer) { SetMousePointer(!MousePointer); Beep(MousePointer); }
                prevToggle = toggle; prevMouse = mouse; prevPointer = pointer;

                if (recenterRequested) {
                    recenterRequested = false;
                    mapper.CenterMouse();
                }

                // ---- safety gate ----
                // Our own window in front → send nothing, so the tool never steers you out of
                // its own settings.
                bool foregroundIsUs = Native.OurWindowInFront();
                bool gameActive = Enabled && !foregroundIsUs;

                // Always drain deltas, even when gated — otherwise they pile up and dump at once
                // the moment the gate reopens as a huge steering spike.
                int dx = Interlocked.Exchange(ref mouseDx, 0);
                int dy = Interlocked.Exchange(ref mouseDy, 0);
                // Drained above but zeroed here, so a gated tick moves nothing.
                if (!gameActive) dx = dy = 0;

                var s = settings;
                var mode = MousePointer ? MouseMode.Pointer
                         : MouseSteering ? MouseMode.Steering
                         : MouseMode.Off;
                bool aiming = mode != MouseMode.Off;
                var w = PollWheel(s, now);
                // Step runs even when gated, so the preview stays live; only what is sent is
                // gated.
                var report = mapper.Step(isDown, dt, dx, dy, s, mode, w);
                // Each getter takes the same lock, so the UI never sees a half-written struct.
                lock (stateGate) { preview = report; wheel = w; }

                var p = pad;
                // Gated means a neutral report, so the game sees released controls and not the
                // last held ones.
                PadState send= gameActive ? report : default(PadState);
                if (p != null) {
                    // Sends only on change. A failed Send leaves lastSent alone, so the next tick
                    // tries again; PadLost stays set until SetPad.
                    if (forceSend || !send.Equals(lastSent)) {
                        if (p.Send(send)) { lastSent = send; forceSend = false; } else PadLost = true;
                    }
                }
                Sending = gameActive && p != null && !PadLost;

                // While a mouse mode is on and the game is in front, keep the system cursor
                // centred in it. The mapper reads raw deltas and never the cursor.
                if (gameActive && aiming && s.LockPointer) KeepPointerInGame();

                // With the 1 ms timer period this is about 2 ms; without it, it rounds up to the
                // system tick.
                System.Threading.Thread.Sleep(2);
            }

            // On exit, release everything so the pad doesn't hold the last inputs.
            try { pad?.Send(default(PadState)); } catch { }
            try { Native.timeEndPeriod(1); } catch { }
        }

        /// <summary>
        /// Returns the wheel's state this tick — neutral until one is configured and plugged in.
        /// </summary>
        WheelState PollWheel(Settings s, double now) {
            // While off or unconfigured, no scan is started.
            if (!s.WheelEnabled || !s.WheelConfigured) { WheelConnected = false; return default(WheelState); }

            // The settings name a different device; whatever was found is stale.
            if (s.WheelVid != wheelVid || s.WheelPid != wheelPid) {
                wheelVid = s.WheelVid; wheelPid = s.WheelPid;
                // A new device is scanned for at once.
                wheelId = -1; nextWheelScan = 0;
            }

            int id = wheelId;
            if (id >= 0) {
                WheelState w;
                if (WinJoy.Read(id, out w)) { WheelConnected = true; return w; }
                // The device went away: forget it and scan again later, not every tick.
                wheelId = -1; nextWheelScan = now + 0.5;
            }
            WheelConnected = false;

            // One scan at a time, and at most one every 2 s, even if the last one found nothing.
            if (!wheelScanning && now >= nextWheelScan) {
                wheelScanning = true;
                nextWheelScan = now + 2.0;
                // The ids are copied. If the settings change during the scan, the check below
                // drops its result.
                int vid = wheelVid, pid = wheelPid;
                ThreadPool.QueueUserWorkItem(_ => {
                    try {
                        int found = WinJoy.Find(vid, pid);
                        if (vid == wheelVid && pid == wheelPid) wheelId = found;
                    } catch { } finally { wheelScanning = false; }
                });
            }
            return default(WheelState);
        }

        void Beep(bool on) {
            if (!settings.Beep) return;
            // Fire-and-forget off the loop: Beep blocks.
            ThreadPool.QueueUserWorkItem(_ => { try { Console.Beep(on ? 1046 : 523, 90); } catch { } });
        }

        // ------------------------------------------------------------------
        // pointer steering: keep the cursor in the game

        // Whether the foreground window is the game is cached for up to a second.
        System.IntPtr cachedHwnd = System.IntPtr.Zero;
        bool cachedIsGame;
        long cachedAt;
        readonly System.Collections.Generic.Dictionary<uint, string> processNames
            = new System.Collections.Generic.Dictionary<uint, string>();

        void KeepPointerInGame() {
            System.IntPtr fg = Native.Foreground();
            if (fg == System.IntPtr.Zero) return;

            long now = clock.ElapsedTicks;
            // Refreshed when the foreground window changes or after Stopwatch.Frequency ticks,
            // that is 1 s.
            if (fg != cachedHwnd || now - cachedAt > Stopwatch.Frequency) {
                cachedHwnd = fg;
                cachedAt = now;
                cachedIsGame = LooksLikeGame(fg);
            }
            // Runs every tick while a mouse mode is on, so the cursor cannot drift out.
            if (cachedIsGame) Native.CenterCursorIn(fg);
        }

        bool LooksLikeGame(IntPtr hwnd) {
            string cls = Native.ClassOf(hwnd);
            // The desktop and taskbar never count as the game, even though they cover a monitor.
            if (cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd")
                return false;

            string exe = ProcessName(Native.ProcessIdOf(hwnd));
            if (exe == "explorer" || exe == "searchhost" || exe == "startmenuexperiencehost"
                || exe == "shellexperiencehost" || exe == "applicationframehost" || exe == "taskmgr")
                return false;

            // Process or title names that mark the game.
            if (exe.Contains("azimuth") || exe.Contains("forza")) return true;
            string title = Native.TitleOf(hwnd).ToLowerInvariant();
            if (title.Contains("azimuth") || title.Contains("forza")) return true;

            // Else: a window that covers its monitor, such as borderless fullscreen.
            return Native.CoversMonitor(hwnd);
        }

        string ProcessName(uint pid) {
            // An empty name matches none of the checks in LooksLikeGame.
            if (pid == 0) return "";
            string name;
            if (processNames.TryGetValue(pid, out name)) return name;
            // A process that is gone or can't be opened is cached as "" too, so it is not retried
            // every second.
            try { name = Process.GetProcessById((int)pid).ProcessName.ToLowerInvariant(); }
            catch { name = ""; }
            // Keeps the cache bounded: it is emptied once it holds more than 200 names.
            if (processNames.Count > 200) processNames.Clear();
            processNames[pid] = name;
            return name;
        }

        public void Dispose() {
            running = false;
            // Waits at most 500 ms. The thread is a background thread, so it won't hold the
            // process open.
            try { thread?.Join(500); } catch { }
        }
    }
}
