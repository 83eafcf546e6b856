// Stand-in: the device's side of stubs/rawinput.c, which Windows and the hardware play on a real machine.
using System;
using System.Runtime.InteropServices;

namespace daldenia
{
    static class StandIn
    {
        [DllImport("User32.dll")]
        public static extern IntPtr StandInAttachDevice(UInt16 usagePage, UInt16 usage, UInt16 buttonCount);

        [DllImport("User32.dll")]
        public static extern IntPtr StandInDeviceReport(IntPtr device, byte[] report, Int32 length);
    }
}
