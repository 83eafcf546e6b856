/*
 * Describes one device class to register for raw input and is passed in an array to
 * RegisterHIDInput. Explicit offsets place the window handle at byte 8, so Marshal.SizeOf gives 12
 * bytes in a 32-bit process and 16 in a 64-bit one.
 */
using System;
using System.Runtime.InteropServices;

namespace daldenia
{
    [StructLayout(LayoutKind.Explicit)]
    public struct RawInputDevice
    {
        [FieldOffset(0)]
        public UInt16 UsagePage;
        [FieldOffset(2)]
        public UInt16 Usage;
        [FieldOffset(4)]
        public RawInputDeviceFlags Flags;
        [FieldOffset(8)]
        public IntPtr WindowHandle;

        public RawInputDevice(UInt16 UsagePage, UInt16 Usage, RawInputDeviceFlags Flags, IntPtr WindowHandle)
        {
            this.UsagePage    = UsagePage;
            this.Usage        = Usage;
            this.Flags        = Flags;
            this.WindowHandle = WindowHandle;
        }
    }
}
