/*
 * Translates between virtual-key numbers and the text of keymap files, and holds each keymap's
 * bindings. KeyNames keeps three lookup tables, filled once by its static constructor, for file
 * ids, screen labels and reverse parsing. Keymap stores a 25×2 table of key codes indexed by
 * PadInput and writes it as a Name= line plus one Key.<input>= line per input. It reads such text
 * back through ReadBindingLine, which applies KeyNames.Parse and the reserved-key rule. Keymaps
 * builds four built-in keymaps once in a static array, with Default as the first and Find looking
 * them up by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AzimuthMapper
{
    // Key codes by virtual-key number, with a stable id for keymap files and
    // a label for the screen.
    public static class KeyNames
    {
        /// <summary>
        /// Add fills all three tables together, so every code with an id also has a label, and
        /// codeById is the exact inverse of idByCode as long as ids stay distinct.
        /// </summary>
        private static readonly Dictionary<int, string> idByCode = new Dictionary<int, string>();
        private static readonly Dictionary<int, string> labelByCode = new Dictionary<int, string>();
        /// <summary>
        /// Case-insensitive, so "space", "Space" and "SPACE" in a file all parse to 0x20.
        /// </summary>
        private static readonly Dictionary<string, int> codeById = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private static void Add(int code, string id, string label)
        {
            idByCode[code] = id;
            labelByCode[code] = label;
            codeById[id] = code;
        }

        // Faked virtual codes (above 0xFF, so they can never clash with a real
        // virtual key): wheel ticks have no held state, just a momentary one.
        public const int WheelUp = 0x1001;
        /// <summary>
        /// Parse accepts these two only by name, because its VK_ form is limited to codes below
        /// 0xFF; IsCapturable rejects them too.
        /// </summary>
        public const int WheelDown = 0x1002;

        /// <summary>
        /// Runs once before any member of KeyNames is used, so Id, Label and Parse always see the
        /// full tables.
        /// </summary>
        static KeyNames()
        {
            // Mouse buttons.
            Add(0x01, "LeftClick", "Left click");
            Add(0x02, "RightClick", "Right click");
            Add(0x04, "MiddleClick", "Middle click");
            Add(0x05, "MouseBack", "Mouse back");
            Add(0x06, "MouseForward", "Mouse fwd");
            Add(WheelUp, "WheelUp", "Wheel up");
            Add(WheelDown, "WheelDown", "Wheel down");
            Add(0x08, "Backspace", "Backspace");
            Add(0x09, "Tab", "Tab");
            Add(0x0D, "Enter", "Enter");
            Add(0x13, "Pause", "Pause");
            Add(0x14, "CapsLock", "Caps Lock");
            Add(0x1B, "Esc", "Esc");
            Add(0x20, "Space", "Space");
            Add(0x21, "PageUp", "Page Up");
            Add(0x22, "PageDown", "Page Down");
            Add(0x23, "End", "End");
            Add(0x24, "Home", "Home");
            Add(0x25, "Left", "Left arrow");
            Add(0x26, "Up", "Up arrow");
            Add(0x27, "Right", "Right arrow");
            Add(0x28, "Down", "Down arrow");
            Add(0x2D, "Insert", "Insert");
            Add(0x2E, "Delete", "Delete");
            // Digits are numbered from 0x30, so D7 is 0x37 and is labelled "7".
            for (int d = 0; d <= 9; d++) Add(0x30 + d, "D" + d, d.ToString(CultureInfo.InvariantCulture));
            // A char converts implicitly to int, so each letter's code is its uppercase ASCII
            // value: 'A' is 0x41 and 'Z' is 0x5A.
            for (char c = 'A'; c <= 'Z'; c++) Add(c, c.ToString(), c.ToString());
            Add(0x5B, "LWin", "Left Win");
            Add(0x5C, "RWin", "Right Win");
            Add(0x5D, "Apps", "Menu key");
            for (int n = 0; n <= 9; n++) Add(0x60 + n, "Num" + n, "Num " + n);
            Add(0x6A, "NumMultiply", "Num *");
            Add(0x6B, "NumPlus", "Num +");
            Add(0x6D, "NumMinus", "Num -");
            Add(0x6E, "NumDot", "Num .");
            Add(0x6F, "NumSlash", "Num /");
            // F1 lands on 0x70 and F24 on 0x87; F6 to F8 are therefore 0x75 to 0x77, the codes
            // IsReserved blocks.
            for (int f = 1; f <= 24; f++) Add(0x6F + f, "F" + f, "F" + f);
            Add(0x90, "NumLock", "Num Lock");
            Add(0x91, "ScrollLock", "Scroll Lock");
            Add(0xA0, "LShift", "Left Shift");
            Add(0xA1, "RShift", "Right Shift");
            Add(0xA2, "LCtrl", "Left Ctrl");
            Add(0xA3, "RCtrl", "Right Ctrl");
            Add(0xA4, "LAlt", "Left Alt");
            Add(0xA5, "RAlt", "Right Alt");
            Add(0xBA, "Semicolon", ";");
            Add(0xBB, "Equals", "=");
            Add(0xBC, "Comma", ",");
            Add(0xBD, "Minus", "-");
            Add(0xBE, "Period", ".");
            Add(0xBF, "Slash", "/");
            Add(0xC0, "Backquote", "`");
            Add(0xDB, "LBracket", "[");
            Add(0xDC, "Backslash", "\\");
            Add(0xDD, "RBracket", "]");
            Add(0xDE, "Quote", "'");
            Add(0xE2, "IsoBackslash", "\\ (extra)");
        }

        // What gets written into a keymap file: stable strings where known,
        // otherwise the virtual code in hex.
        public static string Id(int code)
        {
            string id;
            // Unknown codes from 1 to 0xFE round-trip through Parse: 0x3A becomes "VK_3A", and X2
            // pads short values, so 7 becomes "VK_07".
            if (idByCode.TryGetValue(code, out id)) return id;
            return "VK_" + code.ToString("X2", CultureInfo.InvariantCulture);
        }

        public static string Label(int code)
        {
            // Zero is the empty-slot value throughout the tables, so it is shown as a dash rather
            // than as "Key 00".
            if (code == 0) return "—";
            string label;
            if (labelByCode.TryGetValue(code, out label)) return label;
            return "Key " + code.ToString("X2", CultureInfo.InvariantCulture);
        }

        public static int Parse(string id)
        {
            // Blank input, unknown names and out-of-range codes all give 0, the empty-slot value,
            // so callers only need to test for zero.
            if (string.IsNullOrWhiteSpace(id)) return 0;
            id = id.Trim();
            int code;
            if (codeById.TryGetValue(id, out code)) return code;
            // The VK_ form reads the hex digits after the prefix, so "vk_3a" gives 0x3A. The code
            // must be 1 to 0xFE: "VK_FF" gives 0, and "VK_FFFFFFFF" parses to -1 and is dropped by
            // the code > 0 test.
            if (id.StartsWith("VK_", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(id.Substring(3), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)
                && code > 0 && code < 0xFF) return code;
            return 0;
        }

        // Keys the program keeps for itself (F6, F7, F8). A keymap must not
        // be able to bind them away.
        public static bool IsReserved(int code)
        {
            // By the F-key loop above these are F6, F7 and F8, since 0x6F + 6 = 0x75.
            return code == 0x75 || code == 0x76 || code == 0x77;
        }

        // What a slot is allowed to capture: no cancel code, no undefined or
        // generic modifier codes, no IME codes.
        public static bool IsCapturable(int code)
        {
            // Also turns down the wheel codes and every other value from 0xFF up; the sided
            // modifiers 0xA0 to 0xA5 stay capturable while the generic ones are excluded below.
            if (code <= 0 || code >= 0xFF || IsReserved(code)) return false;
            switch (code)
            {
                case 0x03:          // VK_CANCEL
                case 0x07:
                case 0x0A: case 0x0B: case 0x0C:
                case 0x0E: case 0x0F:
                case 0x10: case 0x11: case 0x12:
                case 0x15: case 0x16: case 0x17:
                case 0x18: case 0x19: case 0x1A:
                case 0x1C: case 0x1D: case 0x1E: case 0x1F:
                case 0xE5:          // VK_PROCESSKEY
                case 0xE7:          // VK_PACKET
                    return false;
                default:
                    return true;
            }
        }
    }

    // One named mapping. The file format is short on purpose:
    //
    //   # comments
    //   Name=Forza Horizon (PC)
    //   Key.RT=W
    //   Key.LT=S
    //   Key.A=Space,Enter
    public sealed class Keymap
    {
        /// <summary>
        /// Parse sets this to the file's cleaned name or the fallback, and Keymaps.Make sets it for
        /// built-ins; it is null on a bare new Keymap.
        /// </summary>
        public string Name;
        /// <summary>
        /// Serialize does not write Description or BuiltIn, and Parse does not read them, so a
        /// keymap loaded from text always has an empty Description and BuiltIn false.
        /// </summary>
        public string Description = "";
        public bool BuiltIn;
        // The editable copy: always 25 rows, up to two non-zero codes each.
        public int[][] Bindings = NewTable();

        /// <summary>
        /// Each row is a separate array, so a row can be cleared or filled on its own; every code
        /// starts at 0, meaning unbound.
        /// </summary>
        public static int[][] NewTable()
        {
            var t = new int[Inputs.Count][];
            for (int i = 0; i < t.Length; i++) t[i] = new int[Inputs.Slots];
            return t;
        }

        /// <summary>
        /// Copies each row into a fresh row, so editing the result leaves src untouched. Only the
        /// first 25 rows and 2 slots are read, and a smaller src throws.
        /// </summary>
        public static int[][] CopyTable(int[][] src)
        {
            var t = NewTable();
            for (int i = 0; i < Inputs.Count; i++) Array.Copy(src[i], t[i], Inputs.Slots);
            return t;
        }

        /// <summary>
        /// Compares each row as an unordered pair, sorting clones so the callers' tables keep their
        /// order. For example, [0x57, 0x01] and [0x01, 0x57] both sort to [0x01, 0x57] and count as
        /// equal, and [0x57, 0] matches [0, 0x57].
        /// </summary>
        public static bool SameBindings(int[][] a, int[][] b)
        {
            for (int i = 0; i < Inputs.Count; i++)
            {
                var x = (int[])a[i].Clone();
                var y = (int[])b[i].Clone();
                Array.Sort(x);
                Array.Sort(y);
                for (int s = 0; s < Inputs.Slots; s++) if (x[s] != y[s]) return false;
            }
            return true;
        }

        // One "Key.<input>=" line per input.
        public static void WriteBindings(System.Text.StringBuilder sb, int[][] table)
        {
            // Walks All, so lines come out in display order. Empty slots are dropped: an unbound
            // input writes "Key.LB=", and a row of [0x20, 0x0D] writes "Key.A=Space,Enter".
            foreach (InputInfo info in Inputs.All)
            {
                var ids = new List<string>();
                foreach (int code in table[(int)info.Input])
                    if (code != 0) ids.Add(KeyNames.Id(code));
                sb.AppendLine("Key." + info.Id + "=" + string.Join(",", ids));
            }
        }

        /// <summary>
        /// Returns false only when the key lacks the Key. prefix; an unknown input name is ignored
        /// but still returns true. The row is cleared before filling, so each line replaces that
        /// input's bindings and a later line for the same input wins.
        /// </summary>
        public static bool ReadBindingLine(string key, string val, int[][] table)
        {
            if (!key.StartsWith("Key.", StringComparison.OrdinalIgnoreCase)) return false;
            string name = key.Substring(4);
            InputInfo info = null;
            foreach (InputInfo i in Inputs.All)
                if (string.Equals(i.Id, name, StringComparison.OrdinalIgnoreCase)) info = i;
            if (info == null) return true;              // unknown control
            int[] slots = table[(int)info.Input];
            Array.Clear(slots, 0, slots.Length);
            int n = 0;
            // With "Space,Bogus,Space,Enter,Tab", Space goes to slot 0, Bogus parses to 0 and is
            // dropped, the repeated Space is dropped, Enter goes to slot 1, and Tab is dropped
            // because both slots are full. An empty value splits into one empty part, which leaves
            // the row unbound.
            foreach (string part in val.Split(','))
            {
                int code = KeyNames.Parse(part);
                if (code == 0 || KeyNames.IsReserved(code) || n >= slots.Length) continue;
                bool dup = false;
                for (int s = 0; s < n; s++) if (slots[s] == code) dup = true;
                if (!dup) slots[n++] = code;
            }
            return true;
        }

        /// <summary>
        /// Name is written as stored, so a null Name gives a bare "Name=" line, which Parse then
        /// ignores in favour of its fallback.
        /// </summary>
        public string Serialize()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("# Azimuth Mapper keymap. Share it by sending this file; drop it in the keymaps folder to use it.");
            sb.AppendLine("Name=" + Name);
            WriteBindings(sb, Bindings);
            return sb.ToString();
        }

        /// <summary>
        /// Splitting on '\n' and trimming each line also strips a trailing '\r', so CRLF files read
        /// the same. Unrecognised keys are skipped silently because ReadBindingLine's result is
        /// ignored.
        /// </summary>
        public static Keymap Parse(string text, string fallbackName)
        {
            var km = new Keymap { Name = fallbackName };
            if (string.IsNullOrEmpty(text)) return km;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                // Skips lines with no '=' and lines that start with '='; only the first '='
                // splits, so a value may itself contain '='.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                string val = line.Substring(eq + 1).Trim();
                // Matched case-sensitively, unlike the Key. prefix; a blank or
                // all-control-character name leaves the fallback in place.
                if (key == "Name")
                {
                    string name = CleanName(val);
                    if (name.Length > 0) km.Name = name;
                }
                else ReadBindingLine(key, val, km.Bindings);
            }
            return km;
        }

        /// <summary>
        /// Drops control characters and trims, then caps the result at 40 characters and trims
        /// again. A 45-character name whose 40th character is a space therefore comes back with 39
        /// characters.
        /// </summary>
        public static string CleanName(string name)
        {
            if (name == null) return "";
            var sb = new System.Text.StringBuilder();
            foreach (char c in name.Trim())
                if (!char.IsControl(c)) sb.Append(c);
            string result = sb.ToString().Trim();
            if (result.Length > 40) result = result.Substring(0, 40).Trim();
            return result;
        }

        /// <summary>
        /// Replaces characters Windows rejects in file names, plus control characters, with '_', so
        /// "NFS Heat / Unbound" becomes "NFS Heat _ Unbound.keymap". Trailing dots are trimmed and
        /// an empty stem becomes "keymap", so "..." gives "keymap.keymap".
        /// </summary>
        public static string FileNameFor(string name)
        {
            var bad = new HashSet<char>("<>:\"/\\|?*");
            var sb = new System.Text.StringBuilder();
            foreach (char c in name) sb.Append(bad.Contains(c) || char.IsControl(c) ? '_' : c);
            string stem = sb.ToString().Trim().TrimEnd('.');
            if (stem.Length == 0) stem = "keymap";
            return stem + ".keymap";
        }
    }

    public static class Keymaps
    {
        /// <summary>
        /// These strings serve both as the built-in keymaps' Name values and as the names that Find
        /// matches against.
        /// </summary>
        public const string ForzaPC = "Forza Horizon (PC)";
        public const string NfsModern = "NFS Heat / Unbound";
        public const string NfsClassic = "NFS Most Wanted 2005 / Carbon";
        public const string KeyPadClassic = "Original v1.0 layout";

        // Virtual key codes used by the tables below.
        public const int LClick = 0x01, RClick = 0x02;
        public const int Back = 0x08, Tab = 0x09, Enter = 0x0D, Esc = 0x1B, Space = 0x20;
        public const int Left = 0x25, Up = 0x26, Right = 0x27, Down = 0x28;
        public const int LShift = 0xA0, LCtrl = 0xA2;
        // Numpad, used for the look keys.
        public const int Num2 = 0x62, Num4 = 0x64, Num6 = 0x66, Num8 = 0x68;

        /// <summary>
        /// The fill delegate gets a setter that writes both slots of one row, with 0 for an empty
        /// second slot. Rows it never sets stay zero, and none of the four built-ins sets LeftUp,
        /// LeftDown or Guide, so those inputs stay unbound.
        /// </summary>
        private static Keymap Make(string name, string description, Action<Action<PadInput, int, int>> fill)
        {
            var km = new Keymap { Name = name, Description = description, BuiltIn = true };
            fill(delegate(PadInput p, int k1, int k2)
            {
                km.Bindings[(int)p][0] = k1;
                km.Bindings[(int)p][1] = k2;
            });
            return km;
        }

        // Forza Horizon on PC.
        private static Keymap Forza()
        {
            return Make(ForzaPC, "WASD · Space handbrake · E/Q gears · R rewind · Tab camera · Esc pause", delegate(Action<PadInput, int, int> b)
            {
                // Bare hex literals here fall in the 0x41 to 0x5A letter range of KeyNames, and
                // 0x01 and 0x02 are its left and right clicks, so the built-ins display and save
                // with named ids.
                b(PadInput.RT, 0x57, 0x01); b(PadInput.LT, 0x53, 0x02);
                b(PadInput.SteerLeft, 0x41, 0); b(PadInput.SteerRight, 0x44, 0);
                b(PadInput.A, Space, Enter); b(PadInput.B, 0x45, Back);
                b(PadInput.X, 0x51, 0); b(PadInput.Y, 0x52, 0);
                b(PadInput.LB, LShift, 0); b(PadInput.RB, 0x43, 0);
                b(PadInput.Menu, Esc, 0x4D); b(PadInput.View, Tab, 0);
                b(PadInput.DUp, Up, 0); b(PadInput.DDown, Down, 0);
                b(PadInput.DLeft, Left, 0); b(PadInput.DRight, Right, 0);
                b(PadInput.LookLeft, 0x4A, 0); b(PadInput.LookRight, 0x4C, 0);
                b(PadInput.LookUp, 0x49, 0); b(PadInput.LookDown, 0x4B, 0);
                b(PadInput.LS, 0x47, 0); b(PadInput.RS, 0x48, 0);
            });
        }

        // NFS Heat / Unbound.
        private static Keymap NfsHeat()
        {
            return Make(NfsModern, "WASD · Space handbrake · O/L gears · R reset→rewind · C camera · H horn", delegate(Action<PadInput, int, int> b)
            {
                b(PadInput.RT, 0x57, 0x01); b(PadInput.LT, 0x53, 0x02);
                b(PadInput.SteerLeft, 0x41, 0); b(PadInput.SteerRight, 0x44, 0);
                b(PadInput.A, Space, Enter); b(PadInput.B, 0x4F, Back);
                b(PadInput.X, 0x4C, 0); b(PadInput.Y, 0x52, 0);
                b(PadInput.LB, 0x51, 0); b(PadInput.RB, 0x45, 0);
                b(PadInput.Menu, Esc, Tab); b(PadInput.View, 0x43, 0);
                b(PadInput.DUp, Up, 0); b(PadInput.DDown, Down, 0);
                b(PadInput.DLeft, Left, 0); b(PadInput.DRight, Right, 0);
                b(PadInput.LookLeft, Num4, 0); b(PadInput.LookRight, Num6, 0);
                b(PadInput.LookUp, Num8, 0); b(PadInput.LookDown, Num2, 0);
                b(PadInput.LS, 0x48, 0); b(PadInput.RS, 0x47, 0);
            });
        }

        // NFS Most Wanted 2005 / Carbon.
        private static Keymap NfsMostWanted()
        {
            return Make(NfsClassic, "Also Underground 1/2 · arrow keys drive · WASD menus · Space e-brake · Shift/Ctrl gears · C camera · L look back", delegate(Action<PadInput, int, int> b)
            {
                b(PadInput.RT, Up, 0x01); b(PadInput.LT, Down, 0x02);
                b(PadInput.SteerLeft, Left, 0); b(PadInput.SteerRight, Right, 0);
                b(PadInput.A, Space, Enter); b(PadInput.B, LShift, Back);
                b(PadInput.X, LCtrl, 0); b(PadInput.Y, 0x52, 0);
                b(PadInput.LB, 0x51, 0); b(PadInput.RB, 0x4C, 0);
                b(PadInput.Menu, Esc, 0x4D); b(PadInput.View, 0x43, 0);
                b(PadInput.DUp, 0x57, 0); b(PadInput.DDown, 0x53, 0);
                b(PadInput.DLeft, 0x41, 0); b(PadInput.DRight, 0x44, 0);
                b(PadInput.LookLeft, Num4, 0); b(PadInput.LookRight, Num6, 0);
                b(PadInput.LookUp, Num8, 0); b(PadInput.LookDown, Num2, 0);
                b(PadInput.LS, 0x48, 0); b(PadInput.RS, 0x56, 0);
            });
        }

        // The original v1.0 layout.
        private static Keymap V10()
        {
            return Make(KeyPadClassic, "The original 1.0 keys: WASD · Space · E/Q · R · P pause", delegate(Action<PadInput, int, int> b)
            {
                b(PadInput.RT, 0x57, 0x01); b(PadInput.LT, 0x53, 0x02);
                b(PadInput.SteerLeft, 0x41, 0); b(PadInput.SteerRight, 0x44, 0);
                b(PadInput.A, Space, Enter); b(PadInput.B, 0x45, Back);
                b(PadInput.X, 0x51, 0); b(PadInput.Y, 0x52, 0);
                b(PadInput.LB, LShift, 0); b(PadInput.RB, 0x46, 0);
                b(PadInput.Menu, 0x50, 0); b(PadInput.View, Tab, 0);
                b(PadInput.DUp, Up, 0); b(PadInput.DDown, Down, 0);
                b(PadInput.DLeft, Left, 0); b(PadInput.DRight, Right, 0);
                b(PadInput.LookLeft, 0x4A, 0); b(PadInput.LookRight, 0x4C, 0);
                b(PadInput.LookUp, 0x49, 0); b(PadInput.LookDown, 0x4B, 0);
                b(PadInput.LS, 0x56, 0); b(PadInput.RS, 0x43, 0);
            });
        }

        /// <summary>
        /// Built once during static initialisation. Default and Find hand out these same instances,
        /// not copies, so editing a returned keymap's Bindings changes it for every later caller;
        /// CopyTable gives an independent table.
        /// </summary>
        public static readonly Keymap[] BuiltIn = { Forza(), NfsHeat(), NfsMostWanted(), V10() };

        /// <summary>
        /// Always the first entry, the Forza Horizon (PC) keymap.
        /// </summary>
        public static Keymap Default { get { return BuiltIn[0]; } }

        /// <summary>
        /// Matches Name case-insensitively and returns null when no built-in has that name, which
        /// includes a null name.
        /// </summary>
        public static Keymap Find(string name)
        {
            foreach (var km in BuiltIn)
                if (string.Equals(km.Name, name, StringComparison.OrdinalIgnoreCase)) return km;
            return null;
        }
    }
}
