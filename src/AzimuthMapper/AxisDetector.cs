using System;
using System.Collections.Generic;

namespace AzimuthMapper
{
    /// <summary>
    /// Finds which axis the user moved. Per axis it tracks the rest value and the lowest and
    /// highest raw values seen, and ranks axes by their deviation from rest relative to their span.
    /// </summary>
    public sealed class AxisDetector
    {
        /// <summary>
        /// Per-axis state, indexed by axis number 0..5.
        /// </summary>
        private readonly int[] rest = new int[6], lo = new int[6], hi = new int[6], span = new int[6];
        private readonly bool[] has = new bool[6];
        private readonly HashSet<int> excluded = new HashSet<int>();

        public AxisDetector(WheelState restState, int[] spans, bool[] present, IEnumerable<int> exclude)
        {
            for (int i = 0; i < 6; i++)
            {
                rest[i] = lo[i] = hi[i] = restState.Axis(i);
                // Spans are floored at 1, so the division in Best never divides by zero.
                span[i] = Math.Max(1, spans[i]);
                has[i] = present[i];
            }
            if (exclude != null) foreach (int e in exclude) excluded.Add(e);
        }

        public void Feed(WheelState w)
        {
            for (int i = 0; i < 6; i++)
            {
                int v = w.Axis(i);
                if (v < lo[i]) lo[i] = v;
                if (v > hi[i]) hi[i] = v;
            }
        }

        /// <summary>
        /// Axis with the biggest current deviation, or -1 if nothing reached minFraction.
        /// extreme is the raw value the axis travelled to (hi if it moved up, lo if down).
        /// </summary>
        public int Best(WheelState now, float minFraction, out float fraction, out int extreme)
        {
            int best = -1; float bestFrac = 0; extreme = 0;
            for (int i = 0; i < 6; i++)
            {
                // Axes the device lacks, and axes claimed by earlier steps, are never ranked.
                if (!has[i] || excluded.Contains(i)) continue;
                // Deviation is measured from the rest value of this detector. For example, rest
                // 32768, now 49152 and span 65535 give about 0.25.
                float frac = (float)Math.Abs(now.Axis(i) - rest[i]) / span[i];
                if (frac > bestFrac) { bestFrac = frac; best = i; }
            }
            fraction = bestFrac;
            if (best < 0 || bestFrac < minFraction) return -1;
            // The side is taken from the current value. A value exactly at rest counts as the
            // upper side.
            extreme = now.Axis(best) >= rest[best] ? hi[best] : lo[best];
            return best;
        }

        public int Rest(int axis) { return rest[axis]; }
    }
}
