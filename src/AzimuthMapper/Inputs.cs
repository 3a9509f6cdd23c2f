/*
 * Defines the fixed catalogue of pad inputs that keymaps bind. It holds the button bit masks of
 * the gamepad report, one descriptor per input in display order, and the grouping of those inputs
 * into headed sections for the screen. All is indexed by the numeric value of PadInput, so Info
 * returns the right descriptor only while the array order matches the enum. Keymap tables use the
 * same numbers as row indices, and Count and Slots fix the shape of every binding table that
 * Keymap builds.
 */
namespace AzimuthMapper
{
    // The 25 pad inputs a keymap can bind.
    public static class Inputs
    {
        /// <summary>
        /// Keymap.NewTable builds exactly this many rows, and rows are indexed by (int)PadInput, so
        /// every PadInput value used with a table must lie in 0 to 24.
        /// </summary>
        public const int Count = 25;
        // Every input can carry up to two keys.
        public const int Slots = 2;

        // Button bits of the gamepad report.
        public const ushort BtnDUp = 0x0001, BtnDDown = 0x0002;
        /// <summary>
        /// Each constant is a single bit, so one report value can hold any set of them at once;
        /// rows in All for triggers and stick directions pass 0 where the other rows pass one of
        /// these bits.
        /// </summary>
        public const ushort BtnDLeft = 0x0004, BtnDRight = 0x0008;
        public const ushort BtnMenu = 0x0010, BtnView = 0x0020;
        public const ushort BtnLS = 0x0040, BtnRS = 0x0080;
        public const ushort BtnLB = 0x0100, BtnRB = 0x0200;
        public const ushort BtnGuide = 0x0400;
        public const ushort BtnA = 0x1000, BtnB = 0x2000, BtnX = 0x4000, BtnY = 0x8000;

        // Display order: what you reach for on an Xbox pad. Id is the stable
        // key used in keymap files ("Key.RT=W").
        public static readonly InputInfo[] All =
        {
            new InputInfo(PadInput.RT,         "RT",         "RT",      "Accelerate",            0),
            new InputInfo(PadInput.LT,         "LT",         "LT",      "Brake / reverse",       0),
            new InputInfo(PadInput.SteerLeft,  "SteerLeft",  "LS ←",    "Steer left",            0),
            new InputInfo(PadInput.SteerRight, "SteerRight", "LS →",    "Steer right",           0),
            new InputInfo(PadInput.A,          "A",          "A",       "Handbrake  ·  select",  BtnA),
            new InputInfo(PadInput.B,          "B",          "B",       "Shift up  ·  back",     BtnB),
            new InputInfo(PadInput.X,          "X",          "X",       "Shift down",            BtnX),
            new InputInfo(PadInput.Y,          "Y",          "Y",       "Rewind",                BtnY),
            new InputInfo(PadInput.LB,         "LB",         "LB",      "Clutch",                BtnLB),
            new InputInfo(PadInput.RB,         "RB",         "RB",      "Look back",             BtnRB),
            new InputInfo(PadInput.Menu,       "Menu",       "Menu",    "Pause / map",           BtnMenu),
            new InputInfo(PadInput.View,       "View",       "View",    "Change camera",         BtnView),
            new InputInfo(PadInput.DUp,        "DUp",        "D ↑",     "D-pad up",              BtnDUp),
            new InputInfo(PadInput.DDown,      "DDown",      "D ↓",     "D-pad down",            BtnDDown),
            new InputInfo(PadInput.DLeft,      "DLeft",      "D ←",     "D-pad left",            BtnDLeft),
            new InputInfo(PadInput.DRight,     "DRight",     "D →",     "D-pad right",           BtnDRight),
            new InputInfo(PadInput.LookLeft,   "LookLeft",   "RS ←",    "Look left",             0),
            new InputInfo(PadInput.LookRight,  "LookRight",  "RS →",    "Look right",            0),
            new InputInfo(PadInput.LookUp,     "LookUp",     "RS ↑",    "Look up",               0),
            new InputInfo(PadInput.LookDown,   "LookDown",   "RS ↓",    "Look down",             0),
            new InputInfo(PadInput.LeftUp,     "LeftUp",     "LS ↑",    "Left stick up",         0),
            new InputInfo(PadInput.LeftDown,   "LeftDown",   "LS ↓",    "Left stick down",       0),
            new InputInfo(PadInput.LS,         "LS",         "L3",      "Left stick click",      BtnLS),
            new InputInfo(PadInput.RS,         "RS",         "R3",      "Right stick click",     BtnRS),
            new InputInfo(PadInput.Guide,      "Guide",      "Xbox",    "Xbox button",           BtnGuide),
        };

        /// <summary>
        /// Each of the 25 inputs appears in exactly one section, and the sections keep the same
        /// order as All: 4 driving, 8 buttons, 4 D-pad, 4 look and 5 extras.
        /// </summary>
        public static readonly InputSection[] Sections =
        {
            new InputSection("Driving", PadInput.RT, PadInput.LT, PadInput.SteerLeft, PadInput.SteerRight),
            new InputSection("Buttons · Forza default layout", PadInput.A, PadInput.B, PadInput.X, PadInput.Y,
                                                               PadInput.LB, PadInput.RB, PadInput.Menu, PadInput.View),
            new InputSection("D-pad · menus & telemetry", PadInput.DUp, PadInput.DDown, PadInput.DLeft, PadInput.DRight),
            new InputSection("Look around · right stick", PadInput.LookLeft, PadInput.LookRight, PadInput.LookUp, PadInput.LookDown),
            new InputSection("Extras", PadInput.LeftUp, PadInput.LeftDown, PadInput.LS, PadInput.RS, PadInput.Guide),
        };

        /// <summary>
        /// Plain array indexing, so PadInput.RT gives All[(int)PadInput.RT]; a value outside 0 to
        /// 24 throws IndexOutOfRangeException rather than returning null.
        /// </summary>
        public static InputInfo Info(PadInput p) { return All[(int)p]; }
    }
}
