/*
 * Maps vendor and product IDs to display names and to a button-layout family, which picks both the
 * labels shown for HID button codes and the default binding table. A binding table is indexed by
 * PadInput, and each row holds wheel codes where 0 means unbound. Codes 101 to 104 stand for the
 * hat directions in every family. WriteBindings and ReadBindingLine turn a table into
 * "WheelBind.<id>=codes" settings lines and back again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AzimuthMapper
{
    /// <summary>
    /// Known wheel models and their families. The family decides the button labels and the
    /// default button bindings.
    /// </summary>
    public static class WheelModels
    {
        public const int Logitech = 0x046D, Microsoft = 0x045E;

        private static readonly Dictionary<int, string> logitechNames = new Dictionary<int, string>
        {
            {0xC262,"Logitech G920"}, {0xC26D,"Logitech G923 (Xbox)"}, {0xC26E,"Logitech G923 (Xbox)"},
            {0xC24F,"Logitech G29"}, {0xC266,"Logitech G923 (PlayStation)"}, {0xC267,"Logitech G923 (PlayStation)"},
            {0xC29B,"Logitech G27"}, {0xC299,"Logitech G25"}, {0xC29A,"Logitech Driving Force GT"},
            {0xC298,"Logitech Driving Force Pro"}, {0xC294,"Logitech Driving Force"},
        };
        /// <summary>
        /// Returns null for any other vendor or unlisted product, so callers fall back to the name
        /// the device reports.
        /// </summary>
        public static string KnownName(int vid, int pid) => vid == Logitech && logitechNames.TryGetValue(pid, out string n) ? n : null;
        public static bool IsXbox360Pad(int vid, int pid) => vid == Microsoft && pid == 0x028E;

        /// <summary>Button layout family of a Logitech wheel; any other wheel is generic.</summary>
        public static WheelFamily FamilyOf(int vid, int pid)
        {
            // Wheels from any other vendor, and unlisted Logitech products, get the generic
            // layout, which has D-pad defaults only.
            if (vid != Logitech) return WheelFamily.Generic;
            switch (pid)
            {
                case 0xC262: case 0xC26D: case 0xC26E: return WheelFamily.Xbox;       // G920, G923 Xbox x2
                case 0xC24F: case 0xC266: case 0xC267: return WheelFamily.PlayStation; // G29, G923 PS x2
                default: return WheelFamily.Generic;
            }
        }
        public static string FamilyName(WheelFamily f)
        {
            switch (f)
            {
                case WheelFamily.Xbox: return "Xbox-style wheel (G920 / G923 Xbox)";
                case WheelFamily.PlayStation: return "PlayStation-style wheel (G29 / G923 PS)";
                default: return "generic wheel";
            }
        }

        // HID code -> per-family label.
        private static readonly Dictionary<int, string> xboxLabels = new Dictionary<int, string>
        {
            {1,"A"},{2,"B"},{3,"X"},{4,"Y"},{5,"R paddle"},{6,"L paddle"},
            {7,"Menu"},{8,"View"},{9,"RSB"},{10,"LSB"},{11,"Xbox"},
        };
        private static readonly Dictionary<int, string> psLabels = new Dictionary<int, string>
        {
            {1,"Cross"},{2,"Square"},{3,"Circle"},{4,"Triangle"},{5,"R paddle"},{6,"L paddle"},
            {7,"R2"},{8,"L2"},{9,"Share"},{10,"Options"},{11,"R3"},{12,"L3"},{20,"Plus"},{21,"Minus"},{25,"PS"},
        };
        public static string Label(int code, WheelFamily f)
        {
            // 0 is the unbound slot. The hat codes are checked before the family maps, so their
            // labels do not depend on the family.
            if (code == 0) return "—";
            if (code == 101) return "Hat up";
            if (code == 102) return "Hat right";
            if (code == 103) return "Hat down";
            if (code == 104) return "Hat left";
            if (f == WheelFamily.Xbox && xboxLabels.TryGetValue(code, out string x)) return x;
            if (f == WheelFamily.PlayStation && psLabels.TryGetValue(code, out string p)) return p;
            // A code missing from the family's map, for example 12 on an Xbox-style wheel, comes
            // out as "Button 12".
            return "Button " + code.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Default wheel buttons per family. The D-pad goes to the wheel's hat; face and menu
        /// buttons go to the family's HID button codes, with the right and left paddles as the
        /// primary B and X buttons and the matching face buttons as their second binding.
        /// </summary>
        public static int[][] DefaultBindings(WheelFamily f)
        {
            var t = Keymap.NewTable();
            // Writes slots 0 and 1 of a row. Leaving c2 at 0 keeps the second slot unbound.
            void d(PadInput p, int c1, int c2 = 0) { t[(int)p][0] = c1; t[(int)p][1] = c2; }
            d(PadInput.DUp, 101); d(PadInput.DDown, 103); d(PadInput.DLeft, 104); d(PadInput.DRight, 102);
            if (f == WheelFamily.Xbox)
            {
                // The paddles (5 and 6) become the primary B and X, and the face buttons B (2) and
                // X (3) are kept as their second binding.
                d(PadInput.A, 1); d(PadInput.B, 5, 2); d(PadInput.X, 6, 3); d(PadInput.Y, 4);
                d(PadInput.Menu, 7); d(PadInput.View, 8); d(PadInput.RS, 9); d(PadInput.LS, 10); d(PadInput.Guide, 11);
            }
            else if (f == WheelFamily.PlayStation)
            {
                // On this layout, Circle (3) backs up B and Square (2) backs up X, which is the
                // reverse of the Xbox code order.
                d(PadInput.A, 1); d(PadInput.B, 5, 3); d(PadInput.X, 6, 2); d(PadInput.Y, 4);
                d(PadInput.RB, 7); d(PadInput.LB, 8); d(PadInput.View, 9); d(PadInput.Menu, 10);
                d(PadInput.RS, 11); d(PadInput.LS, 12); d(PadInput.Guide, 25);
            }
            return t;
        }

        // Bindings are stored as "WheelBind.<input>=code,code" lines.
        public static void WriteBindings(System.Text.StringBuilder sb, int[][] table)
        {
            foreach (var inp in Inputs.All)
            {
                var list = new List<string>();
                // Zero slots are left out, and a row with no codes writes no line at all. On
                // reading, that row then keeps whatever the target table already held.
                foreach (int c in table[(int)inp.Input]) if (c != 0) list.Add(c.ToString(CultureInfo.InvariantCulture));
                if (list.Count > 0) sb.AppendLine("WheelBind." + inp.Id + "=" + string.Join(",", list));
            }
        }
        public static bool ReadBindingLine(string key, string val, int[][] table)
        {
            const string pre = "WheelBind.";
            // Returns false only for keys without the prefix, so the caller can hand the line to
            // other parsers.
            if (!key.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) return false;
            string id = key.Substring(pre.Length);
            InputInfo info = null;
            foreach (var i in Inputs.All) if (string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase)) info = i;
            // An unknown input id still counts as handled and is simply ignored.
            if (info == null) return true;
            // The row is cleared first, so the stored line replaces every earlier binding for that
            // input.
            int[] row = table[(int)info.Input]; Array.Clear(row, 0, row.Length);
            int n = 0;
            foreach (var p in val.Split(','))
                if (int.TryParse(p.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int c) && WheelCodes.Valid(c) && n < row.Length)
                    if (n <= 0 || row[0] != c) row[n++] = c; // skip repeats of the primary code
            return true;
        }
    }
}
