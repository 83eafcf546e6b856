/*
 * Registration options for RawInputDevice.Flags; the Flags attribute lets them be combined with
 * bitwise OR.
 */
using System;

namespace daldenia
{
    [Flags]
    public enum RawInputDeviceFlags
    {
        None       = 0,
        Remove     = 1,
        Exclude    = 16,
        PageOnly   = 32,
        NoLegacy   = 48,
        InputSink  = 256,
        CaptureMouse = 512,
        NoHotKeys  = 512,
        AppKeys    = 1024,
    }
}
