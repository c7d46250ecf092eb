/*
 * Reads up to four joysticks through the winmm joystick API, folds them into one set of menu
 * inputs, and drives rumble on XInput pads. Poll turns D-pad, stick and button state into step
 * directions and confirm/back flags, and turns the R axis into a continuous scroll value. Rumble
 * runs on a pool thread and, on first use, finds which XInput library loads. It caches that result
 * in _xinputDll, and SetRumble then calls the matching import.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace GameManager;

internal static class GamePad
{
    /// <summary>
    /// These flags tell joyGetPosEx which JOYINFOEX fields to fill; Poll requests all of them.
    /// </summary>
    private const int JOY_RETURNX = 0x00000001;
    private const int JOY_RETURNY = 0x00000002;
    private const int JOY_RETURNZ = 0x00000004;
    private const int JOY_RETURNR = 0x00000008; // right stick vertical
    private const int JOY_RETURNU = 0x00000010; // right stick horizontal
    private const int JOY_RETURNPOV = 0x00000040;
    private const int JOY_RETURNBUTTONS = 0x00000080;

    /// <summary>
    /// Joystick IDs 0 to 3 are polled, and XInput user indices 0 to 3 are rumbled.
    /// </summary>
    private const int MaxPads = 4;
    private const int AxisCenter = 32768;
    /// <summary>
    /// This is the stick offset beyond which a direction counts. X above 52768 gives dx = 1, and X
    /// below 12768 gives dx = -1.
    /// </summary>
    private const int AxisDeadzone = 20000;
    private const int ScrollDeadzone = 5000;
    /// <summary>
    /// POV is reported in hundredths of a degree, so 35999 is 359.99°. Poll skips values outside 0
    /// to 35999.
    /// </summary>
    private const int PovMax = 35999;
    /// <summary>
    /// Bit masks are tested against dwButtons; A and X both count as confirm.
    /// </summary>
    private const int ButtonA = 0x0001;
    private const int ButtonB = 0x0002;
    private const int ButtonX = 0x0004;

    private static int _xinputDll; // 0 = not probed, 1 = 1_4, 2 = 9_1_0, <0 = none loadable
    /// <summary>
    /// A zeroed vibration passed by the probe calls, so probing leaves the motors off.
    /// </summary>
    private static XINPUT_VIBRATION _off;

    /// <summary>
    /// The layout follows the winmm JOYINFOEX structure, and dwSize must hold its size before each
    /// call.
    /// </summary>
    private struct JOYINFOEX
    {
        public int dwSize;
        public int dwFlags;
        public int dwXpos;
        public int dwYpos;
        public int dwZpos;
        public int dwRpos;
        public int dwUpos;
        public int dwVpos;
        public int dwButtons;
        public int dwButtonNumber;
        public int dwPOV;
        public int dwReserved1;
        public int dwReserved2;
    }

    private struct XINPUT_VIBRATION
    {
        public ushort wLeftMotorSpeed;
        public ushort wRightMotorSpeed;
    }

    [DllImport("winmm.dll")]
    private static extern int joyGetPosEx(int uJoyID, ref JOYINFOEX pji);

    [DllImport("xinput1_4.dll", EntryPoint = "XInputSetState")]
    private static extern int XInputSetState14(int dwUserIndex, ref XINPUT_VIBRATION pVibration);

    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputSetState")]
    private static extern int XInputSetState9(int dwUserIndex, ref XINPUT_VIBRATION pVibration);

    // Continuous scroll intent in [-1, 1] from the right stick, 0 inside the deadzone.
    private static double NormalizeScrollAxis(int value)
    {
        int offset = value - AxisCenter;
        if (Math.Abs(offset) <= ScrollDeadzone) return 0;
        // Example: value 40000 gives offset 7232, and 7232 / 27768 ≈ 0.26. Value 65535 gives about
        // 1.18, clamped to 1.0. Output jumps from 0 to about 0.18 at the deadzone edge.
        double half = AxisCenter - ScrollDeadzone;
        return Math.Clamp(offset / half, -1.0, 1.0);
    }

    // Returns the API's own result; int.MinValue when no XInput library could be loaded.
    private static int SetRumble(int userIndex, ushort speed)
    {
        var vib = new XINPUT_VIBRATION { wLeftMotorSpeed = speed, wRightMotorSpeed = speed };
        // Dispatches on the probe result stored in _xinputDll.
        return _xinputDll switch
        {
            1 => XInputSetState14(userIndex, ref vib),
            2 => XInputSetState9(userIndex, ref vib),
            _ => int.MinValue,
        };
    }

    // Short buzz on every pad; the first call finds out which XInput library is loadable.
    public static void Rumble(int milliseconds = 220)
    {
        Task.Run(() =>
        {
            if (_xinputDll == 0)
            {
                // A missing DLL surfaces as an exception on the first call into it, so each
                // library is tried in turn: 1_4 first, then 9_1_0. If both fail, -1 is stored and
                // every later call returns at once.
                try
                {
                    XInputSetState14(0, ref _off);
                    _xinputDll = 1;
                }
                catch
                {
                    try
                    {
                        XInputSetState9(0, ref _off);
                        _xinputDll = 2;
                    }
                    catch
                    {
                        _xinputDll = -1;
                        return;
                    }
                }
            }
            if (_xinputDll < 0) return;

            for (int pad = 0; pad < MaxPads; pad++) SetRumble(pad, 51200);
            // Sleeping on the pool thread keeps the buzz duration off the UI thread.
            Thread.Sleep(milliseconds);
            for (int pad = 0; pad < MaxPads; pad++) SetRumble(pad, 0);
        });
    }

    // Merges the input of all connected pads; returns false when none answered.
    public static bool Poll(out int dx, out int dy, out bool confirm, out bool back, out double scrollY)
    {
        dx = 0;
        dy = 0;
        confirm = false;
        back = false;
        scrollY = 0;
        bool anyConnected = false;

        for (int pad = 0; pad < MaxPads; pad++)
        {
            var info = new JOYINFOEX
            {
                dwSize = Marshal.SizeOf<JOYINFOEX>(),
                dwFlags = JOY_RETURNX | JOY_RETURNY | JOY_RETURNZ | JOY_RETURNR | JOY_RETURNU | JOY_RETURNPOV | JOY_RETURNBUTTONS,
            };
            // A nonzero result means that ID gave no reading, so it is skipped and does not count
            // as connected.
            if (joyGetPosEx(pad, ref info) != 0) continue;
            anyConnected = true;

            int pov = info.dwPOV;
            // Directions overlap at the boundaries. At 45° both dy = -1 and dx = 1 are set, and
            // 135°, 225° and 315° likewise set both axes.
            if (pov >= 0 && pov <= PovMax)
            {
                double degrees = pov / 100.0;
                if (degrees <= 45 || degrees >= 315) dy = -1;
                else if (degrees >= 135 && degrees <= 225) dy = 1;
                if (degrees >= 45 && degrees <= 135) dx = 1;
                else if (degrees >= 225 && degrees <= 315) dx = -1;
            }

            // Stick values are checked after the D-pad, and later pads after earlier ones. A
            // deflected stick or a later pad overwrites a direction already found, while a centred
            // stick leaves it as it is.
            if (info.dwXpos > AxisCenter + AxisDeadzone) dx = 1;
            else if (info.dwXpos < AxisCenter - AxisDeadzone) dx = -1;
            if (info.dwYpos > AxisCenter + AxisDeadzone) dy = 1;
            else if (info.dwYpos < AxisCenter - AxisDeadzone) dy = -1;

            // Buttons are OR-ed across pads, so a press on any pad counts.
            if ((info.dwButtons & (ButtonA | ButtonX)) != 0) confirm = true;
            if ((info.dwButtons & ButtonB) != 0) back = true;

            double scroll = NormalizeScrollAxis(info.dwRpos);
            // The pad with the largest scroll magnitude wins and keeps its sign.
            if (Math.Abs(scroll) > Math.Abs(scrollY)) scrollY = scroll;
        }
        return anyConnected;
    }
}
