/*
 * Turns live raw axis readings into virtual-pad values from the calibration in Settings: steering
 * to -1..1, pedals to 0..1, and any axis index below zero gives 0.
 */
using System;

namespace AzimuthMapper
{
    /// <summary>Live raw values -> virtual-pad values.</summary>
    public static class WheelMath
    {
        public static float Steer(int raw, Settings s)
        {
            float center = (s.SteerMin + s.SteerMax) / 2f;
            float half = Math.Max(1f, (s.SteerMax - s.SteerMin) / 2f);
            float n = Mapper.Clamp((raw - center) / half, -1f, 1f);
            if (s.SteerInvert) n = -n;
            // Example: a rotation of 900 and a lock of 450 give a scale of 2, so a raw value
            // halfway from the centre to SteerMax (n = 0.5) already gives full output 1.
            float scale = s.WheelRotation / (float)Math.Max(30, s.WheelLock);
            return Mapper.Clamp(n * scale, -1f, 1f);
        }

        /// <summary>raw rest..full (either direction) -> 0..1, with a 3% safety margin at full.</summary>
        public static float Pedal(int raw, int rest, int full, int deadzonePercent)
        {
            if (full == rest) return 0f;
            float p = (float)(raw - rest) / (full - rest);
            float dz = Math.Max(0, Math.Min(40, deadzonePercent)) / 100f;
            // Maps the travel between the deadzone and 97% onto 0..1. With deadzone 10, p = 0.5
            // gives 0.4 / 0.87 ≈ 0.46 and p = 0.97 gives 1. The signed division lets full lie
            // below rest: rest 900, full 100, raw 500 gives p = 0.5.
            return Mapper.Clamp((p - dz) / Math.Max(0.05f, 1f - dz - 0.03f), 0f, 1f);
        }

        public static float Gas(WheelState w, Settings s) => s.GasAxis < 0 ? 0 : Pedal(w.Axis(s.GasAxis), s.GasRest, s.GasFull, s.PedalDeadzone);
        public static float Brake(WheelState w, Settings s) => s.BrakeAxis < 0 ? 0 : Pedal(w.Axis(s.BrakeAxis), s.BrakeRest, s.BrakeFull, s.PedalDeadzone);
        public static float Clutch(WheelState w, Settings s) => s.ClutchAxis < 0 ? 0 : Pedal(w.Axis(s.ClutchAxis), s.ClutchRest, s.ClutchFull, s.PedalDeadzone);
        public static float SteerValue(WheelState w, Settings s) => s.SteerAxis < 0 ? 0 : Steer(w.Axis(s.SteerAxis), s);
    }
}
