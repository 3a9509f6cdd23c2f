/*
 * Holds the player's options and converts them to and from a key=value text file, defines the
 * controller report, and turns input into that report. Settings.Parse starts from defaults and
 * overlays each recognised line, clamping numbers and skipping malformed values, while Serialize
 * writes the same keys back. Mapper keeps ramp, mouse and pointer-velocity state between calls, so
 * Step must be called once per tick with the real elapsed time. Each Step reads bound keys through
 * the supplied isDown callback, adds wheel bindings and axes when a configured wheel is present,
 * and returns a PadState that the caller compares with the previous one before sending.
 */
using System;

namespace AzimuthMapper {
    /// <summary>All player-configurable options.</summary>
    public sealed class Settings {
        public int[][] Bindings = Keymap.CopyTable(Keymaps.Default.Bindings);
        public string KeymapName = Keymaps.Default.Name;
        public bool KeymapIsUser;

        public bool MouseSteering;
        /// <summary>
        /// Only Parse clamps this to 0..100, through ParseInt; a value set directly in code is used
        /// as is by the two mouse-scale methods.
        /// </summary>
        public int MouseSensitivity = 35;          // 0..100, higher = more twitchy
        public bool MouseAutoCenter;               // spring back to neutral when the mouse stops
        public bool LockPointer = true;            // keep the cursor centred in the game window

        /// <summary>
        /// Feeds SteerRampSeconds: the default 30 gives 0.15 s from centre to full lock.
        /// </summary>
        public int SteerSmoothing = 30;            // 0..100, higher = slower ramp
        public int PedalSmoothing = 15;

        public bool Beep = true;
        public string Theme = "system";            // system | light | dark

        // Wheel
        public bool WheelEnabled;
        public int WheelVid, WheelPid;
        public string WheelName = "";
        /// <summary>
        /// An axis of -1 means unassigned; WheelConfigured needs steer, gas and brake, while the
        /// clutch may stay -1.
        /// </summary>
        public int SteerAxis = -1;                 // -1 = not configured
        public int SteerMin, SteerMax = 65535;
        public bool SteerInvert;
        public int GasAxis = -1, GasRest, GasFull;
        public int BrakeAxis = -1, BrakeRest, BrakeFull;
        public int ClutchAxis = -1, ClutchRest, ClutchFull;
        public int WheelRotation = 900;
        public int WheelLock = 450;
        public int PedalDeadzone = 5;
        public bool ClutchToLB = true;
        public int[][] WheelBindings = Keymap.NewTable();

        public bool WheelConfigured => SteerAxis >= 0 && GasAxis >= 0 && BrakeAxis >= 0;
        public WheelFamily WheelFamily => WheelModels.FamilyOf(WheelVid, WheelPid);

        public static Settings Defaults() => new Settings();

        /// <summary>
        /// MemberwiseClone is shallow, so without reassigning the two binding tables the clone and
        /// the original would share the same int[][] objects; the engine keeps its own clone, which
        /// the UI keeps editing its copy of.
        /// </summary>
        public Settings Clone() {
            var c = (Settings)MemberwiseClone();
            c.Bindings = Keymap.CopyTable(Bindings);
            c.WheelBindings = Keymap.CopyTable(WheelBindings);
            return c;
        }

        public void LoadKeymap(Keymap km) {
            Bindings = Keymap.CopyTable(km.Bindings);
            KeymapName = km.Name;
            KeymapIsUser = !km.BuiltIn;
        }

        /// <summary>
        /// Booleans are written as 1 or 0 and numbers in the invariant culture, which matches what
        /// Parse accepts.
        /// </summary>
        public string Serialize() {
            string I(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var b = new System.Text.StringBuilder();
            b.AppendLine("# Azimuth Mapper settings. You can edit this file while the app is closed.");
            b.AppendLine("# Delete it to go back to the default keys.");
            b.AppendLine("Keymap=" + KeymapName);
            b.AppendLine("KeymapUser=" + (KeymapIsUser ? 1 : 0));
            b.AppendLine("MouseSteering=" + (MouseSteering ? 1 : 0));
            b.AppendLine("MouseSensitivity=" + MouseSensitivity.ToString(System.Globalization.CultureInfo.InvariantCulture));
            b.AppendLine("MouseAutoCenter=" + (MouseAutoCenter ? 1 : 0));
            b.AppendLine("LockPointer=" + (LockPointer ? 1 : 0));
            b.AppendLine("SteerSmoothing=" + SteerSmoothing.ToString(System.Globalization.CultureInfo.InvariantCulture));
            b.AppendLine("PedalSmoothing=" + PedalSmoothing.ToString(System.Globalization.CultureInfo.InvariantCulture));
            b.AppendLine("Beep=" + (Beep ? 1 : 0));
            b.AppendLine("Theme=" + Theme);
            Keymap.WriteBindings(b, Bindings);

            b.AppendLine("WheelEnabled=" + (WheelEnabled ? 1 : 0));
            // Vendor and product ids are written as four hex digits, e.g. 4660 becomes "1234", and
            // Parse reads them back with HexNumber.
            b.AppendLine("WheelDevice=" + WheelVid.ToString("X4", System.Globalization.CultureInfo.InvariantCulture)
                         + ":" + WheelPid.ToString("X4", System.Globalization.CultureInfo.InvariantCulture));
            // A carriage return or newline inside the name would split the line, and the rest
            // could be read back as a separate key, so they are removed.
            b.AppendLine("WheelName=" + (WheelName ?? "").Replace("\r", "").Replace("\n", " "));
            // Field order is axis, min, max, invert, the same order Parse expects.
            b.AppendLine("WheelSteer=" + I(SteerAxis) + "," + I(SteerMin) + "," + I(SteerMax) + "," + (SteerInvert ? 1 : 0));
            b.AppendLine("WheelGas=" + I(GasAxis) + "," + I(GasRest) + "," + I(GasFull));
            b.AppendLine("WheelBrake=" + I(BrakeAxis) + "," + I(BrakeRest) + "," + I(BrakeFull));
            b.AppendLine("WheelClutch=" + I(ClutchAxis) + "," + I(ClutchRest) + "," + I(ClutchFull));
            b.AppendLine("WheelRotation=" + I(WheelRotation));
            b.AppendLine("WheelLock=" + I(WheelLock));
            b.AppendLine("PedalDeadzone=" + I(PedalDeadzone));
            b.AppendLine("ClutchToLB=" + (ClutchToLB ? 1 : 0));
            WheelModels.WriteBindings(b, WheelBindings);
            return b.ToString();
        }

        /// <summary>
        /// Lines are applied in order, so a repeated key keeps its last valid value; any invalid
        /// value leaves the earlier or default one.
        /// </summary>
        public static Settings Parse(string text) {
            var s = Defaults();
            if (string.IsNullOrEmpty(text)) return s;
            var sawKeymap = false;
            // Returns null unless there are exactly count comma-separated integers, e.g.
            // "2,0,65535" for count 3 gives {2, 0, 65535}, but "2,0" gives null.
            int[] Ints(string v, int count) {
                var p = v.Split(',');
                if (p.Length != count) return null;
                var r = new int[count];
                for (int i = 0; i < count; i++)
                    if (!int.TryParse(p[i].Trim(), System.Globalization.NumberStyles.Integer,
                                      System.Globalization.CultureInfo.InvariantCulture, out r[i])) return null;
                return r;
            }
            // A non-number returns the fallback, which is the current value; a number outside the
            // range is clamped to its nearer end.
            int ParseRange(string v, int fallback, int min, int max) {
                int n;
                if (!int.TryParse(v, System.Globalization.NumberStyles.Integer,
                                  System.Globalization.CultureInfo.InvariantCulture, out n)) return fallback;
                return n < min ? min : (n > max ? max : n);
            }
            // Splitting on '\n' and trimming also removes a trailing '\r', so files saved with
            // CRLF endings parse the same.
            foreach (var raw in text.Split('\n')) {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                // An index of -1 means no '=' and 0 means an empty key; both lines are skipped.
                if (eq <= 0) continue;
                var key = line.Substring(0, eq).Trim();
                var val = line.Substring(eq + 1).Trim();
                switch (key) {
                    // An empty value becomes a null name rather than an empty string.
                    case "Keymap": s.KeymapName = val.Length > 0 ? val : null; sawKeymap = true; continue;
                    case "KeymapUser": s.KeymapIsUser = val == "1"; continue;
                    case "MouseSteering": s.MouseSteering = val == "1"; continue;
                    case "MouseSensitivity": s.MouseSensitivity = ParseInt(val, s.MouseSensitivity); continue;
                    case "MouseAutoCenter": s.MouseAutoCenter = val == "1"; continue;
                    case "LockPointer": s.LockPointer = val == "1"; continue;
                    case "SteerSmoothing": s.SteerSmoothing = ParseInt(val, s.SteerSmoothing); continue;
                    case "PedalSmoothing": s.PedalSmoothing = ParseInt(val, s.PedalSmoothing); continue;
                    case "Beep": s.Beep = val == "1"; continue;
                    // Any theme other than light or dark becomes system.
                    case "Theme": s.Theme = (val == "light" || val == "dark") ? val : "system"; continue;

                    case "WheelEnabled": s.WheelEnabled = val == "1"; continue;
                    case "WheelDevice": {
                        var p = val.Split(':');
                        int v, pd;
                        if (p.Length != 2
                            || !int.TryParse(p[0], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out v)
                            || !int.TryParse(p[1], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out pd)) continue;
                        // Only the low 16 bits are kept, e.g. "1FFFF" becomes 0xFFFF.
                        s.WheelVid = v & 0xFFFF; s.WheelPid = pd & 0xFFFF; continue;
                    }
                    case "WheelName": s.WheelName = val; continue;
                    case "WheelSteer": { var r = Ints(val, 4);
                        // The axis must be -1..5, and max must be above min, since min and max
                        // form the steering range.
                        if (r == null || r[0] < -1 || r[0] >= 6 || r[2] <= r[1]) continue;
                        s.SteerAxis = r[0]; s.SteerMin = r[1]; s.SteerMax = r[2]; s.SteerInvert = r[3] == 1; continue; }
                    case "WheelGas": { var r = Ints(val, 3);
                        if (r == null || r[0] < -1 || r[0] >= 6) continue;
                        s.GasAxis = r[0]; s.GasRest = r[1]; s.GasFull = r[2]; continue; }
                    case "WheelBrake": { var r = Ints(val, 3);
                        if (r == null || r[0] < -1 || r[0] >= 6) continue;
                        s.BrakeAxis = r[0]; s.BrakeRest = r[1]; s.BrakeFull = r[2]; continue; }
                    case "WheelClutch": { var r = Ints(val, 3);
                        if (r == null || r[0] < -1 || r[0] >= 6) continue;
                        s.ClutchAxis = r[0]; s.ClutchRest = r[1]; s.ClutchFull = r[2]; continue; }
                    // Both are clamped ranges, in degrees going by the field names: rotation
                    // 90..2520, lock 30..2520.
                    case "WheelRotation": s.WheelRotation = ParseRange(val, s.WheelRotation, 90, 2520); continue;
                    case "WheelLock": s.WheelLock = ParseRange(val, s.WheelLock, 30, 2520); continue;
                    case "PedalDeadzone": s.PedalDeadzone = ParseRange(val, s.PedalDeadzone, 0, 40); continue;
                    case "ClutchToLB": s.ClutchToLB = val == "1"; continue;
                }
                // Keys the switch does not handle go to the wheel binding reader first, and to the
                // key binding reader only when it does not take them.
                if (!WheelModels.ReadBindingLine(key, val, s.WheelBindings))
                    Keymap.ReadBindingLine(key, val, s.Bindings);
            }
            // The file names no map → forget the default name, keep the keys.
            if (!sawKeymap) { s.KeymapName = null; s.KeymapIsUser = false; }
            // Settings missing from the text keep the values set by Defaults.
            return s;
        }

        /// <summary>
        /// Clamps to 0..100; used for sensitivity and both smoothing values.
        /// </summary>
        static int ParseInt(string v, int fallback) {
            int n;
            if (!int.TryParse(v, System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out n)) return fallback;
            return n < 0 ? 0 : (n > 100 ? 100 : n);
        }

        // Maps the user-facing 0..100 sensitivity onto mouse counts. Higher = more sensitive.
        // 0 → 3000 counts for full lock (slow, needs a long sweep)
        // 50 → ~474
        // 100 → 75 (a firm flick reaches full)
        public float MouseCountsToFullLock() {
            // An exponential curve from 3000 down to 75 counts; the default 35 gives 3000 ×
            // 0.025^0.35 ≈ 825 counts for full lock.
            return (float)(3000.0 * Math.Pow(0.025, MouseSensitivity / 100.0));
        }

        // Pointer steering has its own scale: it is a speed, not a sweep.
        public float PointerCountsPerSecondForFull() {
            // Falls from 2400 counts per second at 0 to 720 at 100; the default 35 gives about
            // 1574.
            return (float)(2400.0 * Math.Pow(0.3, MouseSensitivity / 100.0));
        }

        // Slew time, seconds, for centre → full lock (or the reverse).
        public float SteerRampSeconds() { return SteerSmoothing / 100f * 0.5f; }
        /// <summary>
        /// The default 15 gives 0.06 s; a setting of 0 gives 0, which MoveToward treats as an
        /// instant jump.
        /// </summary>
        public float PedalRampSeconds() { return PedalSmoothing / 100f * 0.4f; }
    }

    /// <summary>One tick of output in Xbox 360 terms.</summary>
    public struct PadState : IEquatable<PadState> {
        /// <summary>
        /// A bit mask built by OR-ing each held input's button value.
        /// </summary>
        public ushort Buttons;
        public short LX, LY, RX, RY;          // -32768..32767; LY positive = forward
        public byte LT, RT;                    // 0..255

        public bool Equals(PadState o) =>
            Buttons == o.Buttons && LX == o.LX && LY == o.LY && RX == o.RX && RY == o.RY && LT == o.LT && RT == o.RT;
        public override bool Equals(object obj) => obj is PadState && Equals((PadState)obj);
        /// <summary>
        /// Only has to agree with Equals; equal reports give equal hashes because every term comes
        /// from a compared field.
        /// </summary>
        public override int GetHashCode() => Buttons ^ (LX << 3) ^ (RX << 7) ^ (LT << 11) ^ (RT << 17) ^ LY ^ RY;
        /// <summary>
        /// True when every field is zero, which is what the engine sends while gated.
        /// </summary>
        public bool IsNeutral => Equals(default(PadState));
    }

    /// <summary>
    /// Pure translation from key/wheel state to a controller report. No I/O here, so it is testable
    /// in isolation. Call Step() once per tick with the current key snapshot.
    /// </summary>
    public sealed class Mapper {
        /// <summary>
        /// These persist across ticks, which is what makes ramping and mouse steering work; Reset
        /// puts all of them back to rest.
        /// </summary>
        float steerKeys;      // -1..1, after ramping
        float lt, rt;         // 0..1, after ramping
        float mouseSteer;     // -1..1
        float ptrVx, ptrVy;   // smoothed pointer velocity, Win32 counts per second
        bool prevLeft, prevRight;
        /// <summary>
        /// Set on each press edge: -1 for left, +1 for right, 0 until the first press.
        /// </summary>
        int lastSteerDir;     // which key was pressed most recently, for L+R

        public float MouseSteer => mouseSteer;

        public void Reset() { steerKeys = lt = rt = mouseSteer = 0; ptrVx = ptrVy = 0f;
                              prevLeft = prevRight = false; lastSteerDir = 0; }

        /// <summary>
        /// Clears only the mouse steering position; key ramps and pointer velocity keep their
        /// values.
        /// </summary>
        public void CenterMouse() { mouseSteer = 0f; }

        /// <summary>
        /// Shorter overloads for callers with no vertical mouse delta or no wheel; they pass 0 and
        /// a default WheelState.
        /// </summary>
        public PadState Step(Func<int, bool> isDown, float dt, int mouseDx, Settings s, bool mouseSteering) {
            return Step(isDown, dt, mouseDx, 0, s, mouseSteering ? MouseMode.Steering : MouseMode.Off);
        }

        public PadState Step(Func<int, bool> isDown, float dt, int mouseDx, int mouseDy,
                             Settings s, MouseMode mode) {
            return Step(isDown, dt, mouseDx, mouseDy, s, mode, default(WheelState));
        }

        public PadState Step(Func<int, bool> isDown, float dt, int mouseDx, int mouseDy,
                             Settings s, MouseMode mode, WheelState wheel) {
            // In pointer mode the left and right mouse buttons are A and B, not bound keys.
            bool useWheel = wheel.Present && s.WheelEnabled && s.WheelConfigured;
            bool mouseSteering = mode == MouseMode.Steering;
            bool pointer = mode == MouseMode.Pointer;

            // True if any nonzero bound key code is down or, with a wheel in use, any wheel
            // binding for the input is down. In pointer mode the mouse-button codes are skipped,
            // because those clicks drive A and B below.
            bool Held(PadInput input) {
                var codes = s.Bindings[(int)input];
                for (int i = 0; i < codes.Length; i++) {
                    int kc = codes[i];
                    if (kc == 0) continue;
                    if (pointer && (kc == Keymaps.LClick || kc == Keymaps.RClick)) continue;
                    if (isDown(kc)) return true;
                }
                if (useWheel) {
                    var wcodes = s.WheelBindings[(int)input];
                    for (int i = 0; i < wcodes.Length; i++)
                        if (wheel.IsDown(wcodes[i])) return true;
                }
                return false;
            }

            // Negative time counts as none, and a stall longer than 0.1 s moves every ramp by at
            // most 0.1 s worth.
            if (dt < 0) dt = 0;
            if (dt > 0.1f) dt = 0.1f;

            var o = default(PadState);

            // buttons — a clean 1:1 of whatever the player has bound
            foreach (var inp in Inputs.All) {
                var b = inp.Button;
                if (b != 0 && Held(inp.Input)) o.Buttons |= b;
            }
            // These clicks set A and B whatever the bindings say.
            if (pointer) {
                if (isDown(Keymaps.LClick)) o.Buttons |= Inputs.BtnA;
                if (isDown(Keymaps.RClick)) o.Buttons |= Inputs.BtnB;
            }

            // ---- steering, keys ----
            bool left = Held(PadInput.SteerLeft);
            bool right = Held(PadInput.SteerRight);
            // Press edges record the newest direction, so holding both keys follows the one
            // pressed last.
            if (left && !prevLeft) lastSteerDir = -1;
            if (right && !prevRight) lastSteerDir = +1;
            prevLeft = left; prevRight = right;

            float target = 0f;
            // Example: hold left, then add right, and the target becomes +1; release right and it
            // returns to -1.
            if (left && right) target = lastSteerDir;
            else if (left) target = -1f;
            else if (right) target = +1f;

            // 500 ms full travel at the top of the range, instant at the bottom. Centring or
            // reversing is a snap, and gets the faster rate.
            float full = s.SteerRampSeconds();
            float fast = full * 0.5f;
            // A snap applies when returning to centre or when the current value and the target
            // have opposite signs, e.g. smoothing 30 ramps 0→1 in 0.15 s but 1→0 in 0.075 s.
            bool snap = target == 0f || steerKeys * target < 0f;
            steerKeys = MoveToward(steerKeys, target, snap ? fast : full, dt);

            // ---- steering, mouse ----
            if (mouseSteering) {
                if (mouseDx != 0) {
                    // Position accumulates from deltas: at about 825 counts for full lock, a
                    // 100-count move adds about 0.12.
                    mouseSteer = Clamp(mouseSteer + mouseDx / s.MouseCountsToFullLock(), -1f, 1f);
                } else if (s.MouseAutoCenter) {
                    // Happens only on ticks with no horizontal movement; a full deflection takes
                    // 1.25 s to return.
                    mouseSteer = MoveToward(mouseSteer, 0f, 1.25f, dt);
                }
            } else {
                // Leaving steering mode drops any held mouse angle, so re-entering starts centred.
                mouseSteer = 0f;
            }

            // ---- steering, pointer ----
            // A speed, not a position: the mouse's smoothed velocity, mapped straight to steering
            // and throttle.
            float pLX = 0f, pLY = 0f;
            if (pointer && dt > 0f) {
                // ~35 ms low-pass filter: the raw per-tick delta is mostly timer jitter.
                float alpha = 1f - (float)Math.Exp(-dt / 0.035f);
                ptrVx += (mouseDx / dt - ptrVx) * alpha;
                ptrVy += (mouseDy / dt - ptrVy) * alpha;

                float fullSpeed = s.PointerCountsPerSecondForFull();
                pLX = Clamp(ptrVx / fullSpeed, -1f, 1f);
                // Example: moving the mouse up gives negative Win32 dy, so pLY becomes positive,
                // which is forward.
                pLY = Clamp(-ptrVy / fullSpeed, -1f, 1f);   // Win32 y down is positive; stick y up is positive

                // Throw away jitter around the middle, then lift a small reading to a usable
                // 22% floor; a full sweep still reaches 100%.
                float mag = (float)Math.Sqrt(pLX * pLX + pLY * pLY);
                // Below 2% the reading is dropped; above it the direction is kept and the length
                // is remapped, e.g. 0.1 becomes 0.22 + 0.078 = 0.298.
                if (mag < 0.02f) {
                    pLX = pLY = 0f;
                } else {
                    float f = Math.Min(1f, 0.22f + 0.78f * mag);
                    pLX = pLX / mag * f;
                    pLY = pLY / mag * f;
                }
            } else {
                // Clearing the velocity means pointer mode always starts from rest rather than
                // from an old speed.
                ptrVx = ptrVy = 0f;
            }

            // ---- assemble ----
            // The wheel is a third source of steering, added like the mouse's.
            float wheelSteer = useWheel ? WheelMath.SteerValue(wheel, s) : 0f;
            // All sources add before the clamp, e.g. a full right key (1) plus a wheel at -0.5
            // gives 0.5.
            float steer = Clamp(steerKeys + mouseSteer + pLX + wheelSteer, -1f, 1f);
            // Both keys cancel to 0; the pointer's vertical speed adds to them.
            float fwd = Clamp((Held(PadInput.LeftUp) ? 1f : 0f) - (Held(PadInput.LeftDown) ? 1f : 0f) + pLY, -1f, 1f);
            float lookX = (Held(PadInput.LookRight) ? 1f : 0f) - (Held(PadInput.LookLeft) ? 1f : 0f);
            float lookY = (Held(PadInput.LookUp) ? 1f : 0f) - (Held(PadInput.LookDown) ? 1f : 0f);

            float ramp = s.PedalRampSeconds();
            // Pressing uses the full pedal ramp and releasing uses half of it.
            rt = MoveToward(rt, Held(PadInput.RT) ? 1f : 0f, Held(PadInput.RT) ? ramp : ramp * 0.5f, dt);
            lt = MoveToward(lt, Held(PadInput.LT) ? 1f : 0f, Held(PadInput.LT) ? ramp : ramp * 0.5f, dt);

            o.LX = ToAxis(steer);
            o.LY = ToAxis(fwd);
            o.RX = ToAxis(lookX);
            o.RY = ToAxis(lookY);
            float lt2 = lt, rt2 = rt;
            if (useWheel) {
                // The larger of the ramped key value and the pedal wins, so either input can drive
                // the trigger.
                rt2 = Math.Max(rt2, WheelMath.Gas(wheel, s));
                lt2 = Math.Max(lt2, WheelMath.Brake(wheel, s));
                // The clutch: whatever the pedal's travel, past the halfway mark reads as pressed.
                if (s.ClutchToLB && s.ClutchAxis >= 0 && WheelMath.Clutch(wheel, s) > 0.5f)
                    o.Buttons |= Inputs.BtnLB;
            }
            // The trigger values are clamped and scaled to a byte only here, after the wheel
            // pedals are merged.
            o.LT = ToTrigger(lt2);
            o.RT = ToTrigger(rt2);
            return o;
        }

        /// <summary>
        /// fullRangeSeconds is the time for a change of 1.0: with dt 0.002 and 0.15 s, each call
        /// moves 0.0133, and the result never overshoots the target.
        /// </summary>
        public static float MoveToward(float value, float target, float fullRangeSeconds, float dt) {
            if (fullRangeSeconds <= 0.0001f) return target;
            float step = dt / fullRangeSeconds;
            if (value < target) return Math.Min(target, value + step);
            if (value > target) return Math.Max(target, value - step);
            return value;
        }

        public static float Clamp(float v, float lo, float hi) { return v < lo ? lo : (v > hi ? hi : v); }
        /// <summary>
        /// Symmetric scaling: -1 maps to -32767, so -32768 is never produced.
        /// </summary>
        public static short ToAxis(float v) { v = Clamp(v, -1f, 1f); return (short)Math.Round(v * 32767f); }
        /// <summary>
        /// Rounds to even at the midpoint, e.g. 0.5 × 255 = 127.5 becomes 128.
        /// </summary>
        public static byte ToTrigger(float v) { v = Clamp(v, 0f, 1f); return (byte)Math.Round(v * 255f); }
    }
}
