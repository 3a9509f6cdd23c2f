using System;
using System.Drawing;
using Microsoft.Win32;

namespace AzimuthMapper
{
    /// <summary>
    /// The palette. Every widget reads its colors from <see cref="Theme.P"/>, so this is the only place
    /// a color gets chosen — change it here, not on a widget. When the theme switches,
    /// <see cref="Theme.Changed"/> fires and the window re-reads <see cref="Theme.P"/> and repaints.
    /// </summary>
    internal sealed class Palette
    {
        /// <summary>
        /// Light and Dark set every field below. A field left out would stay default(Color), which
        /// has zero alpha.
        /// </summary>
        public bool IsDark;

        // Surfaces.
        public Color Page;        // window outside the terminal
        public Color Paper;       // terminal background
        public Color Ivory;       // terminal buttons, cells
        public Color Ink;         // outlines, primary text

        // Text.
        public Color Muted;       // supporting text

        // Accent / state.
        public Color Red, RedDeep;     // accent + hovered accent
        public Color LineSoft;         // hairline inside the terminal
        public Color Yellow;   // the "out" route
        public Color Green;    // the live dot
        public Color OnRed;    // text drawn on a red surface

        // Small IA panels and state wells.
        public Color PanelTint;        // info panels, slightly darker than paper
        public Color StageA, StageB;   // controller stage gradient
        public Color Dot;              // stage dot grid
        public Color Spot;             // hit-marker target background
        public Color StageText;        // nav plate ink on the stage

        // Hover / pressed wells.
        public Color Hover;            // secondary button, hovered
        public Color Pressed;

        // Binding cells.
        public Color MapBg;
        public Color MapHover;
        public Color MapShadow;
        public Color MapEmptyBg;
        public Color MapEmptyText;
        public Color RowHover, RowFlash, RowBorder;
        public Color HeroBg;           // the "YOUR KEYS / YOUR RULES" line
        public Color HelpText;

        // Banners.
        public Color BannerBg, PillBg;

        // Switch / track wells.
        public Color SwitchOff, Track;

        // The little "ON/OFF" badge in the ready banner.
        public Color BadgeBg, BadgeText;

        // Navigation strip along the very top.
        public Color NavBg, NavText;

        public Color Disabled;

        // Generic fills used by controller face buttons.
        public Color FaceA, FaceB, FaceX, FaceY;
    }

    /// <summary>Picks the palette matching Windows' own app-theme setting and follows it live.</summary>
    internal static class Theme
    {
        /// <summary>
        /// Fires only when the palette actually changes, never on a repeated Use with the same
        /// value.
        /// </summary>
        public static event Action Changed;

        // ── Light ──
        public static readonly Palette Light = new Palette
        {
            IsDark = false,
            Page = C(0xD9D4C5), Paper = C(0xF2EEE1), Ivory = C(0xFCF9EF), Ink = C(0x191915),
            Muted = C(0x746F65), Red = C(0xD9272E), RedDeep = C(0xB51F27), LineSoft = C(0xD7D0BD),
            Yellow = C(0xEFC956), Green = C(0x3F9E5A), OnRed = Color.White,
            PanelTint = C(0xE9E2D0),
            StageA = C(0xF9F6E9), StageB = C(0xEDE7D7), Dot = C(0x191915, 28), StageText = C(0x968B76), Spot = Color.Transparent,
            Hover = C(0xE5DDC9), Pressed = C(0xD8CFB8),
            MapBg = C(0xFFFDF7), MapHover = C(0xF4D7CE), MapShadow = C(0xB7B0A1),
            MapEmptyBg = C(0xEFEADE), MapEmptyText = C(0xA49B8C),
            RowHover = C(0xF2ECD9), RowFlash = C(0xF6DCC8), RowBorder = C(0xE4DDCF),
            HeroBg = C(0xEEE7D5), HelpText = C(0x655E53),
            BannerBg = C(0xF7DFD4), PillBg = C(0xE9E2CD),
            SwitchOff = C(0xCFC8B6), Track = C(0xD0C9B9),
            BadgeBg = C(0x191915), BadgeText = C(0xFCF9EF),
            NavBg = C(0x191915), NavText = C(0xF8EAD2),
            Disabled = C(0xB3AC9C),
            FaceA = C(0x6FBF5A), FaceB = C(0xE2483F), FaceX = C(0x3D86D8), FaceY = C(0xEAC23A),
        };

        // ── Dark ── same structure, inverted tone.
        public static readonly Palette Dark = new Palette
        {
            IsDark = true,
            Page = C(0x0D0B09), Paper = C(0x181613), Ivory = C(0x221F1A), Ink = C(0xEFE6D0),
            Muted = C(0xA79E8B), Red = C(0xE0443F), RedDeep = C(0xBF3131), LineSoft = C(0x3D372F),
            Yellow = C(0xEFC956), Green = C(0x5CC27A), OnRed = Color.White,
            PanelTint = C(0x1C1915),
            // The controller stage goes deliberately dark.
            StageA = C(0x26221C), StageB = C(0x14120F), Dot = C(0xF6F0DF, 16), Spot = C(0x6E6556, 175), StageText = C(0x7C7364),
            Hover = C(0x302A22), Pressed = C(0x3A332A),
            MapBg = C(0x2A2620), MapHover = C(0x4A2A26), MapShadow = C(0x050504),
            MapEmptyBg = C(0x1D1A16), MapEmptyText = C(0x6C6457),
            RowHover = C(0x2A2620), RowFlash = C(0x40261F), RowBorder = C(0x2E2A24),
            HeroBg = C(0x1D1A16), HelpText = C(0xB9B09C),
            BannerBg = C(0x3A1F1C), PillBg = C(0x2A2620),
            SwitchOff = C(0x4A4338), Track = C(0x4A4338),
            BadgeBg = C(0x0E0C0A), BadgeText = C(0xEFE6D0),
            NavBg = C(0x0E0C0A), NavText = C(0xEFE6D0),
            Disabled = C(0x5D564B),
            FaceA = C(0x6FBF5A), FaceB = C(0xE2483F), FaceX = C(0x3D86D8), FaceY = C(0xEAC23A),
        };

        /// <summary>The palette in use. Widgets read colors from here at paint time, so switching it +
        /// forcing a repaint is the whole of "apply a theme".</summary>
        public static Palette P = Light;

        /// <summary>Selects light (<c>false</c>) or dark (<c>true</c>) and tells the app to repaint.</summary>
        public static void Use(bool dark)
        {
            Palette next = dark ? Dark : Light;
            // A reference comparison against the two static palettes: a repeat call does nothing
            // and raises no event.
            if (next == P) return;
            P = next;
            Changed?.Invoke();
        }

        /// <summary>Whether Windows' own "Choose your default app mode" setting is the dark one.</summary>
        public static bool WindowsPrefersDark()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    // A missing key gives a null k and a null v, which falls through to light.
                    object v = k?.GetValue("AppsUseLightTheme");
                    // A DWORD value comes back boxed as int. 0 selects dark; any other number, or
                    // a non-int value, selects light.
                    if (v is int i) return i == 0;
                }
            }
            catch (Exception) { /* no key / no access → assume the default light app theme */ }
            return false;
        }

        /// <summary>Linear blend of two colors, <c>t</c> 0..1.</summary>
        public static Color Mix(Color a, Color b, float t)
        {
            // t is clamped to 0..1 and each channel is truncated, e.g. 0 to 255 at t = 0.5 gives
            // 127.
            t = Math.Max(0f, Math.Min(1f, t));
            return Color.FromArgb(
                (int)(a.A + (b.A - a.A) * t),
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>A color with an explicit alpha byte.</summary>
        public static Color Alpha(Color c, int a) => Color.FromArgb(Math.Max(0, Math.Min(255, a)), c.R, c.G, c.B);

        /// <summary>
        /// Reads 0xRRGGBB as fully opaque, e.g. 0x123456 gives R 0x12, G 0x34, B 0x56. Bits above
        /// the low 24 are ignored.
        /// </summary>
        static Color C(int rgb) => Color.FromArgb(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        /// <summary>
        /// The same layout as above, with the alpha passed separately.
        /// </summary>
        static Color C(int rgb, int a) => Color.FromArgb(a, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
    }
}
