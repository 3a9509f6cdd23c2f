using System.Linq;
using AzimuthMapper;
using Xunit;

// Mapper.Step: held keys, mouse and wheel in, one controller report out.
public class MapperTests
{
    const int W = 0x57, A = 0x41, S = 0x53, D = 0x44, E = 0x45, Space = 0x20, LeftClick = 0x01, RightClick = 0x02;

    static Settings Instant()
    {
        // Zero smoothing lets one step reach its target.
        var s = Settings.Defaults();            // Forza keys
        s.SteerSmoothing = 0;
        s.PedalSmoothing = 0;
        return s;
    }

    static PadState Step(Mapper m, Settings s, MouseMode mode, params int[] held)
    {
        // Every step is 0.05 s with no mouse movement.
        return m.Step(held.Contains, 0.05f, 0, 0, s, mode);
    }

    [Fact]
    public void HeldBoundKeysBecomeTriggersSteeringAndButtons()
    {
        var s = Instant();
        PadState o = Step(new Mapper(), s, MouseMode.Off, W, A, Space);
        Assert.Equal(255, o.RT);
        Assert.Equal(0, o.LT);
        // Full left is -32767, not -32768, so it mirrors full right.
        Assert.Equal(-32767, o.LX);
        Assert.Equal(Inputs.BtnA, o.Buttons);

        o = Step(new Mapper(), s, MouseMode.Off, S, D, E);
        Assert.Equal(0, o.RT);
        Assert.Equal(255, o.LT);
        Assert.Equal(32767, o.LX);
        Assert.Equal(Inputs.BtnB, o.Buttons);

        Assert.True(Step(new Mapper(), s, MouseMode.Off).IsNeutral);
    }

    [Fact]
    public void KeyboardSteeringRampsInAndSnapsBackAtTwiceTheRate()
    {
        // Smoothing 30 gives 0.15 s to full lock, so each 0.05 s step adds a third: 1/3, 2/3, 1.
        // Return takes 0.075 s, so one step takes off 2/3, leaving 1/3.
        var s = Settings.Defaults();            // steering smoothness 30: 0.15 s to full lock
        var m = new Mapper();
        short third = Mapper.ToAxis(1f / 3f);
        Assert.InRange(Step(m, s, MouseMode.Off, D).LX, third - 2, third + 2);
        Step(m, s, MouseMode.Off, D);
        Assert.Equal(32767, Step(m, s, MouseMode.Off, D).LX);
        // released: back toward centre in 0.075 s
        Assert.InRange(Step(m, s, MouseMode.Off).LX, third - 2, third + 2);
        // reversing is a snap too
        Assert.InRange(Step(m, s, MouseMode.Off, A).LX, -third - 2, -third + 2);
    }

    [Fact]
    public void BothSteeringKeysHeldFollowTheLastOnePressed()
    {
        var s = Instant();
        var m = new Mapper();
        Assert.Equal(-32767, Step(m, s, MouseMode.Off, A).LX);
        // A+D follows D because D was pressed last; releasing D goes back to A.
        Assert.Equal(32767, Step(m, s, MouseMode.Off, A, D).LX);
        Assert.Equal(32767, Step(m, s, MouseMode.Off, A, D).LX);
        Assert.Equal(-32767, Step(m, s, MouseMode.Off, A).LX);

        m = new Mapper();
        Step(m, s, MouseMode.Off, D);
        Assert.Equal(-32767, Step(m, s, MouseMode.Off, A, D).LX);
    }

    [Fact]
    public void MouseSteeringAndPointerMoveTheLeftStick()
    {
        var s = Instant();
        var m = new Mapper();
        // Half the counts to full lock is about half of 32767, around 16384.
        int half = (int)(s.MouseCountsToFullLock() / 2f);
        PadState o = m.Step(k => false, 0.01f, half, 0, s, MouseMode.Steering);
        Assert.InRange(o.LX, 16000, 16800);
        // without auto-centre the wheel stays where the mouse left it
        Assert.Equal(o.LX, m.Step(k => false, 0.1f, 0, 0, s, MouseMode.Steering).LX);
        s.MouseAutoCenter = true;
        Assert.True(m.Step(k => false, 0.1f, 0, 0, s, MouseMode.Steering).LX < o.LX);
        // mouse steering off: the mouse does nothing
        Assert.Equal(0, m.Step(k => false, 0.01f, half, 0, s, MouseMode.Off).LX);

        // pointer: a speed; right and up move the stick right and forward
        var p = new Mapper();
        // Mouse y grows downwards, so -40 is up and gives a positive LY.
        o = p.Step(k => false, 0.01f, 40, -40, s, MouseMode.Pointer);
        Assert.True(o.LX > 0 && o.LY > 0);
        // 50 steps of 0.01 s, 0.5 s without movement, bring the stick back to 0: pointer mode
        // reads a speed.
        for (int i = 0; i < 50; i++) o = p.Step(k => false, 0.01f, 0, 0, s, MouseMode.Pointer);
        Assert.Equal(0, o.LX);
    }

    [Fact]
    public void PointerModeTurnsLeftAndRightClickIntoAAndB()
    {
        var s = Instant();                      // Forza binds left/right click to RT/LT
        // In pointer mode the clicks leave the triggers and become A and B.
        PadState o = Step(new Mapper(), s, MouseMode.Pointer, LeftClick, RightClick);
        Assert.Equal(Inputs.BtnA | Inputs.BtnB, o.Buttons);
        Assert.Equal(0, o.RT);
        Assert.Equal(0, o.LT);

        o = Step(new Mapper(), s, MouseMode.Off, LeftClick, RightClick);
        Assert.Equal(0, o.Buttons);
        Assert.Equal(255, o.RT);
        Assert.Equal(255, o.LT);
    }

    [Fact]
    public void PresentWheelAddsSteeringPedalsClutchAndButtons()
    {
        var s = Instant();
        s.WheelEnabled = true;
        s.SteerAxis = 0; s.SteerMin = 0; s.SteerMax = 65535; s.WheelRotation = 900; s.WheelLock = 900;
        // These pedals rest at 65535 and read 0 when fully pressed. So Y=0 is full gas, Z=65535 is
        // the brake at rest, and R=0 is the clutch fully down, giving LB.
        s.GasAxis = 1; s.GasRest = 65535; s.GasFull = 0;
        s.BrakeAxis = 2; s.BrakeRest = 65535; s.BrakeFull = 0;
        s.ClutchAxis = 3; s.ClutchRest = 65535; s.ClutchFull = 0;
        s.WheelBindings = WheelModels.DefaultBindings(WheelFamily.Xbox);
        var w = new WheelState { Present = true, X = 65535, Y = 0, Z = 65535, R = 0, Buttons = 1, Pov = 0xFFFF };

        PadState o = new Mapper().Step(k => false, 0.05f, 0, 0, s, MouseMode.Off, w);
        Assert.Equal(32767, o.LX);
        Assert.Equal(255, o.RT);
        Assert.Equal(0, o.LT);
        Assert.Equal(Inputs.BtnA | Inputs.BtnLB, o.Buttons);

        s.ClutchToLB = false;
        Assert.Equal(Inputs.BtnA, new Mapper().Step(k => false, 0.05f, 0, 0, s, MouseMode.Off, w).Buttons);

        w.Present = false;
        // A wheel that isn't present adds nothing.
        Assert.True(new Mapper().Step(k => false, 0.05f, 0, 0, s, MouseMode.Off, w).IsNeutral);
    }
}
