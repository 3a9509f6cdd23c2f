/*
 * Checks that Parse reads back what Serialize writes, and that Parse clamps out-of-range numbers,
 * keeps defaults for values it cannot read, replaces an unknown theme and skips lines it cannot
 * split.
 */
using AzimuthMapper;
using Xunit;

// settings.ini: Dial it in, theme and wheel values.
public class SettingsTests
{
    [Fact]
    public void SettingsSurviveSerializeAndParse()
    {
        var s = Settings.Defaults();
        s.MouseSteering = true; s.MouseSensitivity = 80; s.MouseAutoCenter = true; s.LockPointer = false;
        s.Beep = false; s.SteerSmoothing = 5; s.PedalSmoothing = 60; s.Theme = "dark";
        s.LoadKeymap(Keymaps.Find(Keymaps.NfsModern));
        s.WheelEnabled = true; s.WheelVid = 0x046D; s.WheelPid = 0xC262; s.WheelName = "Logitech G920";
        s.SteerAxis = 0; s.SteerMin = 10; s.SteerMax = 65000; s.SteerInvert = true;
        s.GasAxis = 2; s.GasRest = 65535; s.GasFull = 0; s.BrakeAxis = 5; s.BrakeRest = 1; s.BrakeFull = 2;
        s.WheelRotation = 540; s.WheelLock = 270; s.PedalDeadzone = 12; s.ClutchToLB = false;
        s.WheelBindings = WheelModels.DefaultBindings(WheelFamily.PlayStation);

        // The parsed copy must serialize to the same text, so any field that Serialize writes but
        // Parse drops makes this test fail.
        Settings b = Settings.Parse(s.Serialize());
        Assert.Equal(s.Serialize(), b.Serialize());
        Assert.True(b.MouseSteering && b.MouseAutoCenter && !b.LockPointer && !b.Beep);
        Assert.Equal(80, b.MouseSensitivity);
        Assert.Equal("dark", b.Theme);
        Assert.Equal(Keymaps.NfsModern, b.KeymapName);
        Assert.True(b.WheelConfigured);
        // Xbox is expected even though PlayStation default bindings were loaded, so the family is
        // not read from the bindings.
        Assert.Equal(WheelFamily.Xbox, b.WheelFamily);
    }

    [Fact]
    public void OutOfRangeAndMalformedValuesAreClampedOrIgnored()
    {
        // Each entry tests one rule: lines with no '=' or no key are skipped, and wheel lines with
        // too few or bad fields leave the axes at -1.
        Settings s = Settings.Parse(string.Join("\n",
            "MouseSensitivity=250", "SteerSmoothing=-5", "PedalSmoothing=abc", "Theme=purple",
            "WheelRotation=5000", "WheelLock=1", "PedalDeadzone=99",
            "WheelSteer=0,100,50,0", "WheelGas=7,0,1", "WheelBrake=1,2", "WheelDevice=zz:12",
            "no equals sign", "=3", "Key.RT=Up"));
        Assert.Equal(100, s.MouseSensitivity);
        Assert.Equal(0, s.SteerSmoothing);
        // "abc" cannot be read as a number, so PedalSmoothing keeps its default of 15.
        Assert.Equal(15, s.PedalSmoothing);
        Assert.Equal("system", s.Theme);
        // 5000 is clamped down to 2520 here, and a WheelLock of 1 is raised to 30 on the next
        // line.
        Assert.Equal(2520, s.WheelRotation);
        Assert.Equal(30, s.WheelLock);
        Assert.Equal(40, s.PedalDeadzone);
        Assert.Equal(-1, s.SteerAxis);
        Assert.Equal(-1, s.GasAxis);
        Assert.Equal(-1, s.BrakeAxis);
        // "zz" is not a hex vendor id, so the whole device entry is ignored and the id stays 0.
        Assert.Equal(0, s.WheelVid);
        Assert.Equal(new[] { 0x26, 0 }, s.Bindings[(int)PadInput.RT]);
        // a file that names no keymap keeps its keys but no keymap name
        Assert.Null(s.KeymapName);
    }
}
