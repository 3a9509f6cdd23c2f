// Stand-in for Nefarius.ViGEm.Client's Xbox 360 target, for running Azimuth Mapper on Linux:
// a connected target prints each submitted report as one line on standard output. The button,
// axis and slider names are enums here (classes in the real library); used the same way.
using System;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace Nefarius.ViGEm.Client.Targets
{
    public interface IXbox360Controller
    {
        bool AutoSubmitReport { get; set; }
        void Connect();
        void Disconnect();
        void SetButtonState(Xbox360Button button, bool pressed);
        void SetAxisValue(Xbox360Axis axis, short value);
        void SetSliderValue(Xbox360Slider slider, byte value);
        void SubmitReport();
    }

    internal sealed class Xbox360Controller : IXbox360Controller
    {
        private bool connected;
        private ushort buttons;
        private readonly short[] axes = new short[4];     // by Xbox360Axis
        private readonly byte[] sliders = new byte[2];    // by Xbox360Slider

        public bool AutoSubmitReport { get; set; } = true;

        public void Connect() { connected = true; }

        public void Disconnect() { connected = false; }

        public void SetButtonState(Xbox360Button button, bool pressed)
        {
            buttons = (ushort)(pressed ? buttons | (ushort)button : buttons & ~(ushort)button);
            if (AutoSubmitReport) SubmitReport();
        }

        public void SetAxisValue(Xbox360Axis axis, short value)
        {
            axes[(int)axis] = value;
            if (AutoSubmitReport) SubmitReport();
        }

        public void SetSliderValue(Xbox360Slider slider, byte value)
        {
            sliders[(int)slider] = value;
            if (AutoSubmitReport) SubmitReport();
        }

        public void SubmitReport()
        {
            if (!connected) throw new InvalidOperationException("The target is not plugged in.");
            Console.Out.WriteLine("vigem x360 buttons=0x{0:X4} lx={1} ly={2} rx={3} ry={4} lt={5} rt={6}",
                                  buttons, axes[0], axes[1], axes[2], axes[3], sliders[0], sliders[1]);
            Console.Out.Flush();
        }
    }
}

namespace Nefarius.ViGEm.Client.Targets.Xbox360
{
    // The XUSB report's button bits.
    public enum Xbox360Button : ushort
    {
        Up = 0x0001, Down = 0x0002, Left = 0x0004, Right = 0x0008,
        Start = 0x0010, Back = 0x0020, LeftThumb = 0x0040, RightThumb = 0x0080,
        LeftShoulder = 0x0100, RightShoulder = 0x0200, Guide = 0x0400,
        A = 0x1000, B = 0x2000, X = 0x4000, Y = 0x8000,
    }

    public enum Xbox360Axis { LeftThumbX, LeftThumbY, RightThumbX, RightThumbY }

    public enum Xbox360Slider { LeftTrigger, RightTrigger }
}
