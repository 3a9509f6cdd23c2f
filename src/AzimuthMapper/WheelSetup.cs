using System;
using System.Windows.Forms;

namespace AzimuthMapper
{
    internal sealed class WheelSetupResult
    {
        public WheelDevice Device;
        public int SteerAxis = -1, GasAxis = -1, BrakeAxis = -1, ClutchAxis = -1;
        public int SteerMin, SteerMax; public bool SteerInvert;
        public int GasRest, GasFull, BrakeRest, BrakeFull, ClutchRest, ClutchFull;

        public void ApplyTo(Settings s)
        {
            // Button bindings are reset to the family defaults for a different wheel, or when none are bound.
            bool same = s.WheelVid == Device.Vid && s.WheelPid == Device.Pid;
            s.WheelVid = Device.Vid; s.WheelPid = Device.Pid; s.WheelName = Device.Name;
            s.SteerAxis = SteerAxis; s.SteerMin = SteerMin; s.SteerMax = SteerMax; s.SteerInvert = SteerInvert;
            s.GasAxis = GasAxis; s.GasRest = GasRest; s.GasFull = GasFull;
            s.BrakeAxis = BrakeAxis; s.BrakeRest = BrakeRest; s.BrakeFull = BrakeFull;
            s.ClutchAxis = ClutchAxis; s.ClutchRest = ClutchRest; s.ClutchFull = ClutchFull;
            s.WheelEnabled = true;
            bool unbound = Array.TrueForAll(s.WheelBindings, r => Array.TrueForAll(r, c => c == 0));
            if (!same || unbound)
                s.WheelBindings = WheelModels.DefaultBindings(WheelModels.FamilyOf(Device.Vid, Device.Pid));
        }
    }
}
