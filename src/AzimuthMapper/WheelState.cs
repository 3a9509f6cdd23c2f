using System.Collections.Generic;

namespace AzimuthMapper
{
    // Button layout of a wheel; decides its labels and default bindings.
    public enum WheelFamily { Generic, Xbox, PlayStation }

    // A wheel control code: a button 1..32, or a hat direction 101..104 (up, right, down, left).
    public static class WheelCodes
    {
        public static bool Valid(int code) { return (code >= 1 && code <= 32) || (code >= 101 && code <= 104); }
    }

    // One reading of the wheel: six axes, 32 buttons and the hat.
    public struct WheelState
    {
        public bool Present;
        public int X, Y, Z, R, U, V;           // raw axis values, as the device reports them
        public uint Buttons;                   // bit n = button n + 1
        public int Pov;                        // hat angle in hundredths of a degree; outside 0..35999 = centred

        public int Axis(int i)
        {
            switch (i)
            {
                case 0: return X;
                case 1: return Y;
                case 2: return Z;
                case 3: return R;
                case 4: return U;
                case 5: return V;
                default: return 0;
            }
        }

        public bool IsDown(int code)
        {
            if (!Present || code == 0) return false;
            if (code >= 1 && code <= 32) return (Buttons & (1u << (code - 1))) != 0;
            if (code < 101 || code > 104 || Pov < 0 || Pov >= 36000) return false;
            // Each direction covers 90 degrees around its own; a diagonal holds both neighbours.
            int centre = (code - 101) * 9000;
            int off = System.Math.Abs(Pov - centre);
            return System.Math.Min(off, 36000 - off) <= 4500;
        }

        public List<int> HeldCodes()
        {
            var held = new List<int>();
            for (int c = 1; c <= 32; c++) if (IsDown(c)) held.Add(c);
            for (int c = 101; c <= 104; c++) if (IsDown(c)) held.Add(c);
            return held;
        }
    }

    // A joystick as the system lists it, with what the setup needs to read and detect its axes.
    public sealed class WheelDevice
    {
        public int Id;                         // joystick id for WinJoy.Read
        public int Vid, Pid;
        public string Name = "";
        public bool[] HasAxis = new bool[6];   // X, Y, Z, R, U, V
        public int[] Spans = new int[6];       // max - min of each axis
    }
}
