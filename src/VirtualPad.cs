using System;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Exceptions;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace AzimuthMapper
{
    /// Why there is no virtual controller: the banner tells the missing driver from anything else.
    internal enum PadProblem { None, DriverMissing, Other }

    /// <summary>
    /// The Xbox 360 controller the game sees: one ViGEmBus target, fed a whole report at a time.
    /// Created on the UI thread, fed from the engine thread.
    /// </summary>
    internal sealed class VirtualPad : IDisposable
    {
        // PadState's button bits and the library's buttons, pair by pair.
        private static readonly ushort[] Bits =
        {
            Inputs.BtnDUp, Inputs.BtnDDown, Inputs.BtnDLeft, Inputs.BtnDRight,
            Inputs.BtnMenu, Inputs.BtnView, Inputs.BtnLS, Inputs.BtnRS,
            Inputs.BtnLB, Inputs.BtnRB, Inputs.BtnGuide,
            Inputs.BtnA, Inputs.BtnB, Inputs.BtnX, Inputs.BtnY,
        };
        private static readonly Xbox360Button[] Buttons =
        {
            Xbox360Button.Up, Xbox360Button.Down, Xbox360Button.Left, Xbox360Button.Right,
            Xbox360Button.Start, Xbox360Button.Back, Xbox360Button.LeftThumb, Xbox360Button.RightThumb,
            Xbox360Button.LeftShoulder, Xbox360Button.RightShoulder, Xbox360Button.Guide,
            Xbox360Button.A, Xbox360Button.B, Xbox360Button.X, Xbox360Button.Y,
        };

        private readonly ViGEmClient client;
        private readonly IXbox360Controller target;

        private VirtualPad(ViGEmClient client, IXbox360Controller target)
        {
            this.client = client;
            this.target = target;
        }

        /// Plugs in one Xbox 360 controller, or returns null and says why.
        public static VirtualPad TryCreate(out PadProblem problem, out string why)
        {
            ViGEmClient client = null;
            try
            {
                client = new ViGEmClient();     // throws when the bus driver is not installed
                IXbox360Controller target = client.CreateXbox360Controller();
                target.AutoSubmitReport = false;    // Send sets everything, then submits once
                target.Connect();
                problem = PadProblem.None;
                why = null;
                return new VirtualPad(client, target);
            }
            catch (VigemBusNotFoundException)
            {
                problem = PadProblem.DriverMissing;
                why = "ViGEmBus driver not installed.";
            }
            catch (Exception e)
            {
                problem = PadProblem.Other;
                why = "Couldn’t plug in the virtual controller: " + e.Message;
            }
            client?.Dispose();
            return null;
        }

        /// Hands one report to the game. False when the controller is gone.
        public bool Send(PadState s)
        {
            try
            {
                for (int i = 0; i < Bits.Length; i++)
                    target.SetButtonState(Buttons[i], (s.Buttons & Bits[i]) != 0);
                target.SetAxisValue(Xbox360Axis.LeftThumbX, s.LX);
                target.SetAxisValue(Xbox360Axis.LeftThumbY, s.LY);
                target.SetAxisValue(Xbox360Axis.RightThumbX, s.RX);
                target.SetAxisValue(Xbox360Axis.RightThumbY, s.RY);
                target.SetSliderValue(Xbox360Slider.LeftTrigger, s.LT);
                target.SetSliderValue(Xbox360Slider.RightTrigger, s.RT);
                target.SubmitReport();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// Unplugs the controller and lets go of the bus.
        public void Dispose()
        {
            try { target.Disconnect(); }
            finally { client.Dispose(); }
        }
    }
}
