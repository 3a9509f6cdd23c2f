/*
 * Tests the wheel path from start to finish. AxisDetector finds the axis the user moved during
 * setup, and WheelSetupResult.ApplyTo copies that result into Settings. WheelMath turns raw axis
 * readings into steering and pedal values. WheelState reports held buttons and hat directions as
 * numeric codes, and the WheelModels binding tables refer to those same codes.
 */
using System.Text;
using AzimuthMapper;
using Xunit;

// The wheel: setup, driving values and its buttons.
public class WheelTests
{
    /// <summary>
    /// Only the ids and name are set; ApplyTo compares the ids to decide whether to keep the user's
    /// button bindings.
    /// </summary>
    static readonly WheelDevice G920 = new WheelDevice { Vid = 0x046D, Pid = 0xC262, Name = "G920 USB" };

    [Fact]
    public void AxisDetectorFindsTheMovedAxisAndSetupAppliesIt()
    {
        var rest = new WheelState { Present = true, X = 32767, Y = 32767, Z = 32767, R = 32767 };
        var spans = new[] { 65535, 65535, 65535, 65535, 65535, 65535 };
        var present = new[] { true, true, true, false, false, false };
        // There are six axis slots, each with a span and a present flag, and axis 2 is passed as
        // taken. That leaves X as the only axis that can win here.
        var d = new AxisDetector(rest, spans, present, new[] { 2 });
        float frac; int extreme;

        var now = rest; now.X = 0; now.Z = 65535; now.R = 0;     // Z is taken, R is not on this device
        d.Feed(now);
        // X moved from 32767 to 0, about 0.5 of its 65535 span, which clears the 0.3 threshold.
        // Extreme 0 reports which end of the span was reached.
        Assert.Equal(0, d.Best(now, 0.3f, out frac, out extreme));
        Assert.Equal(0, extreme);
        // 40000 is 7233 from rest, about 0.11 of the span, so Best returns -1.
        now.X = 40000;                                           // back near rest: below the threshold
        Assert.Equal(-1, d.Best(now, 0.3f, out frac, out extreme));
        Assert.Equal(32767, d.Rest(0));

        var s = Settings.Defaults();
        var r = new WheelSetupResult { Device = G920, SteerAxis = 0, SteerMin = 0, SteerMax = 65535, SteerInvert = true,
                                       GasAxis = 1, GasRest = 65535, GasFull = 0, BrakeAxis = 2, BrakeRest = 65535, BrakeFull = 0 };
        // The detected axes, limits and inversion are copied into the settings, which turns the
        // wheel on; with no clutch axis given, ClutchAxis is -1.
        r.ApplyTo(s);
        Assert.True(s.WheelEnabled && s.WheelConfigured && s.SteerInvert);
        Assert.Equal(-1, s.ClutchAxis);
        Assert.Equal("G920 USB", s.WheelName);
        Assert.Equal(new[] { 5, 2 }, s.WheelBindings[(int)PadInput.B]);     // Xbox family: R paddle, then B

        // the same wheel again keeps the user's buttons; another wheel gets its family's defaults
        s.WheelBindings[(int)PadInput.B] = new[] { 9, 0 };
        // The same vendor and product ids are applied again, so the edited B binding survives.
        r.ApplyTo(s);
        Assert.Equal(new[] { 9, 0 }, s.WheelBindings[(int)PadInput.B]);
        r.Device = new WheelDevice { Vid = 0x1234, Pid = 1, Name = "Other" };
        r.ApplyTo(s);
        // A new id resets bindings to the family defaults: B is unbound and DUp goes to hat code
        // 101.
        Assert.Equal(new[] { 0, 0 }, s.WheelBindings[(int)PadInput.B]);
        Assert.Equal(new[] { 101, 0 }, s.WheelBindings[(int)PadInput.DUp]);
    }

    [Fact]
    public void WheelMathAppliesInvertRotationAndDeadZone()
    {
        var s = Settings.Defaults();
        // The range 0 to 65536 has its centre at 32768. A reading of 24576 is 8192 below the
        // centre, which is -112.5 of 900 degrees, and -112.5 over a half-lock of 450 gives -0.25.
        s.SteerMin = 0; s.SteerMax = 65536; s.WheelRotation = 900; s.WheelLock = 900;
        Assert.Equal(1f, WheelMath.Steer(65536, s), 3);
        Assert.Equal(-0.25f, WheelMath.Steer(24576, s), 3);
        s.SteerInvert = true;
        Assert.Equal(0.25f, WheelMath.Steer(24576, s), 3);
        s.WheelLock = 450;                                       // half the turn for full steering
        // A half-lock of 225 doubles the result to 0.5, and inversion keeps it positive.
        Assert.Equal(0.5f, WheelMath.Steer(24576, s), 3);
        // A full turn would give 2, so the result is clamped and, being inverted, shows as -1.
        Assert.Equal(-1f, WheelMath.Steer(65536, s), 3);

        Assert.Equal(0f, WheelMath.Pedal(100, 0, 1000, 10));       // inside the dead zone
        // Halfway with a dead zone of 10 leaves 0.4 of travel, and the test expects that divided
        // by 0.87.
        Assert.Equal(0.4f / 0.87f, WheelMath.Pedal(500, 0, 1000, 10), 3);
        Assert.Equal(1f, WheelMath.Pedal(0, 1000, 0, 10));         // pedals that read downwards
        // When rest equals full there is no travel, and the expected result is 0.
        Assert.Equal(0f, WheelMath.Pedal(500, 300, 300, 0));

        // GasAxis -1 means no gas axis is set, so Gas returns 0 whatever X holds.
        s.GasAxis = -1;
        Assert.Equal(0f, WheelMath.Gas(new WheelState { Present = true, X = 9 }, s));
    }

    [Fact]
    public void WheelBindingsSurviveWriteAndReadAndButtonsAndHatReadDown()
    {
        int[][] t = WheelModels.DefaultBindings(WheelFamily.PlayStation);
        var sb = new StringBuilder();
        // Each written line is split at its first '=' and fed back in, so the table that is read
        // must match the one that was written.
        WheelModels.WriteBindings(sb, t);
        int[][] back = Keymap.NewTable();
        foreach (string line in sb.ToString().Split('\n'))
        {
            int eq = line.IndexOf('=');
            if (eq > 0) Assert.True(WheelModels.ReadBindingLine(line.Substring(0, eq), line.Substring(eq + 1).Trim(), back));
        }
        Assert.True(Keymap.SameBindings(t, back));
        // Lines starting with "Key." are not wheel bindings, so ReadBindingLine returns false for
        // them.
        Assert.False(WheelModels.ReadBindingLine("Key.A", "1", back));
        WheelModels.ReadBindingLine("WheelBind.A", "1,1,200,0,5,6", back);   // repeat, invalid and a third dropped
        // Only two slots exist, so A ends up as 1 then 5.
        Assert.Equal(new[] { 1, 5 }, back[(int)PadInput.A]);

        // Bit 4 is reported as code 5, and code 0 is never down. Pov 4500 is the up-right
        // diagonal.
        var w = new WheelState { Present = true, Buttons = 1u << 4, Pov = 4500 };
        Assert.True(w.IsDown(5));
        Assert.False(w.IsDown(4) || w.IsDown(0));
        Assert.True(w.IsDown(101) && w.IsDown(102));                 // up-right holds up and right
        Assert.False(w.IsDown(103) || w.IsDown(104));
        // Buttons come first in the list, then hat codes, giving 5, 101, 102.
        Assert.Equal(new[] { 5, 101, 102 }, w.HeldCodes());
        w.Pov = 0xFFFF;                                              // centred
        Assert.Equal(new[] { 5 }, w.HeldCodes());
        // A default state has no buttons and no hat, so its list is empty.
        Assert.Empty(default(WheelState).HeldCodes());
    }
}
