/*
 * Reads joysticks through Windows' winmm functions via P/Invoke. Devices walks every joystick id
 * the system reports and keeps only those whose capabilities and position both read back. For each
 * one it records the VID, PID, name, which of six axes it has and each axis's span. Find searches
 * a fresh enumeration for a VID:PID, and Read takes one position snapshot by id. Exceptions are
 * swallowed, so a failure shows up as an empty list, -1 or false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AzimuthMapper
{
    /// <summary>
    /// The wheel through Windows' joystick API in winmm.dll: lists the joysticks, finds one by VID:PID
    /// and reads it. Every call catches, so a missing DLL just means no joysticks.
    /// </summary>
    internal static class WinJoy
    {
        const uint JOYERR_NOERROR = 0;
        const uint JOY_RETURNALL = 0xFF;
        /// <summary>
        /// These bits in wCaps mark the Z, R, U and V axes as present; X and Y have no flag and are
        /// taken as always there.
        /// </summary>
        const uint JOYCAPS_HASZ = 0x01, JOYCAPS_HASR = 0x02, JOYCAPS_HASU = 0x04, JOYCAPS_HASV = 0x08;

        /// <summary>Every joystick that is plugged in: its capabilities read and a position came back.</summary>
        public static List<WheelDevice> Devices()
        {
            var list = new List<WheelDevice>();
            // An exception stops the walk but keeps the devices already added, because the list is
            // returned after the catch.
            try
            {
                uint n = joyGetNumDevs();
                for (uint id = 0; id < n; id++)
                {
                    JOYCAPSW c;
                    WheelState w;
                    // The size argument tells winmm how large the caps buffer is; a non-zero
                    // result means there is no usable device at this id.
                    if (joyGetDevCapsW((UIntPtr)id, out c, (uint)Marshal.SizeOf(typeof(JOYCAPSW))) != JOYERR_NOERROR) continue;
                    // An id whose capabilities read but whose position does not is skipped.
                    if (!Read((int)id, out w)) continue;

                    var d = new WheelDevice { Id = (int)id, Vid = c.wMid, Pid = c.wPid, Name = c.szPname ?? "" };
                    // The index order X, Y, Z, R, U, V is shared by has, min, max, HasAxis and
                    // Spans. A span is max minus min, so min 0 and max 65535 give 65535.
                    bool[] has = { true, true, (c.wCaps & JOYCAPS_HASZ) != 0, (c.wCaps & JOYCAPS_HASR) != 0,
                                   (c.wCaps & JOYCAPS_HASU) != 0, (c.wCaps & JOYCAPS_HASV) != 0 };
                    uint[] min = { c.wXmin, c.wYmin, c.wZmin, c.wRmin, c.wUmin, c.wVmin };
                    uint[] max = { c.wXmax, c.wYmax, c.wZmax, c.wRmax, c.wUmax, c.wVmax };
                    for (int i = 0; i < 6; i++)
                    {
                        d.HasAxis[i] = has[i];
                        d.Spans[i] = (int)(max[i] - min[i]);
                    }
                    list.Add(d);
                }
            }
            catch (Exception) { }
            return list;
        }

        /// <summary>The joystick id of the device with this VID:PID, or -1 when it is not plugged in.</summary>
        public static int Find(int vid, int pid)
        {
            // Devices is enumerated again on every call and the first match is returned, so with
            // two identical wheels the lower id wins.
            foreach (WheelDevice d in Devices())
                if (d.Vid == vid && d.Pid == pid) return d.Id;
            return -1;
        }

        /// <summary>One reading of the joystick; false when it is gone.</summary>
        public static bool Read(int id, out WheelState w)
        {
            w = default(WheelState);
            try
            {
                var j = new JOYINFOEX { dwSize = (uint)Marshal.SizeOf(typeof(JOYINFOEX)), dwFlags = JOY_RETURNALL };
                // On failure w stays default, so Present is false.
                if (joyGetPosEx((uint)id, ref j) != JOYERR_NOERROR) return false;
                w.Present = true;
                w.X = (int)j.dwXpos; w.Y = (int)j.dwYpos; w.Z = (int)j.dwZpos;
                w.R = (int)j.dwRpos; w.U = (int)j.dwUpos; w.V = (int)j.dwVpos;
                w.Buttons = j.dwButtons;
                w.Pov = (int)j.dwPOV;                    // 0xFFFF when centred
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Field order and types must match the native JOYCAPSW layout; with Unicode, each
        /// ByValTStr is a fixed buffer of SizeConst UTF-16 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct JOYCAPSW
        {
            public ushort wMid, wPid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            public uint wXmin, wXmax, wYmin, wYmax, wZmin, wZmax;
            public uint wNumButtons, wPeriodMin, wPeriodMax;
            public uint wRmin, wRmax, wUmin, wUmax, wVmin, wVmax;
            public uint wCaps, wMaxAxes, wNumAxes, wMaxButtons;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szRegKey;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szOEMVxD;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct JOYINFOEX
        {
            public uint dwSize, dwFlags;
            public uint dwXpos, dwYpos, dwZpos, dwRpos, dwUpos, dwVpos;
            public uint dwButtons, dwButtonNumber, dwPOV;
            public uint dwReserved1, dwReserved2;
        }

        [DllImport("winmm.dll")] static extern uint joyGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] static extern uint joyGetDevCapsW(UIntPtr id, out JOYCAPSW caps, uint size);
        [DllImport("winmm.dll")] static extern uint joyGetPosEx(uint id, ref JOYINFOEX info);
    }
}
