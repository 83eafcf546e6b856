/*
 * Reads Windows raw input from HID devices and turns each input report into a list of pressed
 * buttons. RegisterHIDInput must run first so the window gets raw input messages. Each message's
 * handle then goes to GetHIDInput, which fetches the raw input bytes, looks up the sending
 * device's info and preparsed data, and asks hid.dll for the Button-page usages that are on in
 * each report. Every helper uses the same two-call pattern, asking for the size first and then
 * filling a buffer of that size, and throws Win32Exception when either call fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace daldenia
{
    public class HIDButtonInput
    {
        /// <summary>
        /// Status that HidP_GetUsages returns on success; any other status makes GetHIDInput throw.
        /// </summary>
        private const uint HIDP_STATUS_SUCCESS = 0x00110000;

        [DllImport("User32.dll", SetLastError=true)]
        static extern bool RegisterRawInputDevices([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] RawInputDevice[] pRawInputDevices, Int32 uiNumDevices, Int32 cbSize);

        [DllImport("User32.dll", SetLastError=true)]
        static extern int GetRawInputData(IntPtr hRawInput, RawInputCommand uiCommand, IntPtr pData, ref int pcbSize, int cbSizeHeader);

        [DllImport("User32.dll", SetLastError=true)]
        static extern int GetRawInputData(IntPtr hRawInput, RawInputCommand uiCommand, byte[] pData, ref int pcbSize, int cbSizeHeader);

        [DllImport("User32.dll", SetLastError=true)]
        static extern uint GetRawInputDeviceInfo(IntPtr deviceHandle, RIDICommand command, byte[] data, ref int dataSize);

        [DllImport("User32.dll", SetLastError=true)]
        static extern uint GetRawInputDeviceInfo(IntPtr deviceHandle, RIDICommand command, IntPtr data, ref int dataSize);

        [DllImport("User32.dll", SetLastError=true)]
        static extern uint GetRawInputDeviceInfo(IntPtr deviceHandle, RIDICommand command, ref DeviceInfo data, ref int dataSize);

        [DllImport("hid.dll", SetLastError = true)]
        static extern int HidP_GetUsages(
            HIDReportType ReportType, UInt16 UsagePage, UInt16 LinkCollection, UInt16[] UsageList,
            ref Int32 UsageLength, byte[] PreparsedData, byte[] Report, Int32 ReportLength);

        [DllImport("hid.dll", SetLastError = true)]
        static extern uint HidP_MaxUsageListLength(
            HIDReportType ReportType, UInt16 UsagePage, byte[] PreparsedData);

        private struct HIDUsage
        {
            public HIDUsage(UInt16 usagePage, UInt16 usage)
            {
                UsagePage = usagePage;
                Usage = usage;
            }
            public UInt16 UsagePage;
            public UInt16 Usage;
        }

        /// <summary>
        /// Explicit offsets put the device-type payload at byte 8, after Size and Type;
        /// getInputUsage accepts the result only when Type is HID.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        struct DeviceInfo
        {
            [FieldOffset(0)]
            public Int32 Size;
            [FieldOffset(4)]
            public RawInputType Type;
            [FieldOffset(8)]
            public DeviceInfoHID HIDInfo;
        }

        /// <summary>
        /// Read from byte 8 of the device info buffer; only UsagePage and Usage are used, and they
        /// are copied onto every returned button.
        /// </summary>
        struct DeviceInfoHID
        {
            public UInt32 VendorID;
            public UInt32 ProductID;
            public UInt32 VersionNumber;
            // Top level collection UsagePage and Usage
            public UInt16 UsagePage;
            public UInt16 Usage;
        }

        enum HIDReportType
        {
            Input,
            Output,
            Future
        }

        enum RIDICommand
        {
            PreparsedData  = 0x20000005,
            DeviceName     = 0x20000007,
            DeviceInfo     = 0x2000000b,
        }

        [StructLayout(LayoutKind.Sequential)]
        struct RawInput
        {
            public RawInputHeader Header;
            public RawInputHid Hid;
        }

        enum RawInputCommand
        {
            Input = 0x10000003,
            Header = 0x10000005,
        };
        struct RawInputHeader
        {
            public RawInputType Type;
            public Int32 Size;
            public IntPtr Device;
            public IntPtr wParam;
        }

        /// <summary>
        /// SizeHid is the byte length of one report and Count is the number of reports packed back
        /// to back; RawData is used only for its offset, which is where those reports begin.
        /// </summary>
        struct RawInputHid
        {
            public uint SizeHid;
            public uint Count;
            public IntPtr RawData;
        }

        /// <summary>
        /// Values 0, 1 and 2 follow the numbering the OS uses for mouse, keyboard and other HID
        /// devices in the header and device info.
        /// </summary>
        private enum RawInputType
        {
            Mouse,
            Keyboard,
            HID
        }

        public HIDButtonInput()
        {
        }

        /// <summary>
        /// Passes the whole array in one call with the managed struct size as the element size; a
        /// false return throws with the last Win32 error, and a null array throws before the call
        /// is made.
        /// </summary>
        public void RegisterHIDInput(RawInputDevice[] rid)
        {            
            bool success = RegisterRawInputDevices(rid, rid.Length, Marshal.SizeOf(typeof(RawInputDevice)));

            if (!success)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        public RawInputData[] GetHIDInput(IntPtr hRawInput)
        {
            byte[] rawInput = getRawInput(hRawInput);
            RawInput raw;
            // Copied into a buffer of the struct's size, so nothing past rawInput's end is read.
            IntPtr buffer = Marshal.AllocCoTaskMem(Math.Max(rawInput.Length, Marshal.SizeOf(typeof(RawInput))));
            try {
                Marshal.Copy(rawInput, 0, buffer, rawInput.Length);
                raw = (RawInput)Marshal.PtrToStructure(buffer, typeof(RawInput));
            }finally {
                Marshal.FreeCoTaskMem(buffer);
            }

            DeviceInfo di = getInputUsage(raw.Header.Device);
            byte[] preparsedData = getInputPreparsedData(raw.Header.Device);
            // The reports start where RawData stands in the layout.
            int reportOffset = Marshal.OffsetOf(typeof(RawInput), "Hid").ToInt32() + Marshal.OffsetOf(typeof(RawInputHid), "RawData").ToInt32();
            // 0x09 is the HID Button usage page; this gives the largest number of button usages
            // one report can hold, which sizes the per-report usage buffer.
            int maxUsages = (int)HidP_MaxUsageListLength(HIDReportType.Input, 0x09, preparsedData);
            var buttons = new List<RawInputData>();

            // Reports are SizeHid bytes each, back to back: in a 64-bit process the header is 24
            // bytes and RawData sits 8 bytes into RawInputHid, so reportOffset is 32, and with
            // SizeHid 8 report 0 is bytes 32 to 39 and report 1 is bytes 40 to 47.
            for (int i = 0; i < raw.Hid.Count; i++)
            {
                var report = new byte[raw.Hid.SizeHid];
                Array.Copy(rawInput, reportOffset + i * report.Length, report, 0, report.Length);
                var usages = new UInt16[maxUsages];
                // usageLength goes in as the buffer capacity and comes back as the count of
                // buttons that are on, so only that many entries of usages are read.
                int usageLength = maxUsages;
                int status = HidP_GetUsages(HIDReportType.Input, 0x09, 0, usages, ref usageLength, preparsedData, report, report.Length);

                // Any status other than success ends the whole call, and buttons already gathered
                // from earlier reports are lost.
                if ((uint)status != HIDP_STATUS_SUCCESS)
                {
                    throw new Win32Exception(status);
                }

                for (int u = 0; u < usageLength; u++)
                {
                    // Every button from one report shares the same report array and the device's
                    // top-level UsagePage and Usage; a report with no buttons on adds nothing, so
                    // the result can be empty.
                    buttons.Add(new RawInputData { UsagePage = di.HIDInfo.UsagePage, Usage = di.HIDInfo.Usage, Button = usages[u], Report = report });
                }
            }

            return buttons.ToArray();
        }

        /// <summary>
        /// The first call with a null buffer returns 0 and sets size; the second call must copy
        /// exactly size bytes, otherwise the last Win32 error is thrown.
        /// </summary>
        private byte[] getRawInput(IntPtr hRawInput)
        {
            int headerSize = Marshal.SizeOf(typeof(RawInputHeader));
            int size = 0;

            int result = GetRawInputData(hRawInput, RawInputCommand.Input, IntPtr.Zero, ref size, headerSize);

            if (result == 0)
            {
                var reportBuffer = new byte[size];

                result = GetRawInputData(hRawInput, RawInputCommand.Input, reportBuffer, ref size, headerSize);
                if (result == size)
                {
                    return reportBuffer;
                }
            }

            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        private DeviceInfo getInputUsage(IntPtr devHandle)
        {
            DeviceInfo di;

            int dataSize = 0;
            // Same two-call size pattern as getRawInput; the call wants that size in the buffer's Size first.
            uint result = GetRawInputDeviceInfo(devHandle, RIDICommand.DeviceInfo, IntPtr.Zero, ref dataSize);

            if (result == 0)
            {
                IntPtr buffer = Marshal.AllocCoTaskMem(dataSize);
                try {
                    Marshal.WriteInt32(buffer, dataSize);
                    result = GetRawInputDeviceInfo(devHandle, RIDICommand.DeviceInfo, buffer, ref dataSize);
                    di = (DeviceInfo)Marshal.PtrToStructure(buffer, typeof(DeviceInfo));
                }finally {
                    Marshal.FreeCoTaskMem(buffer);
                }

                // The buffer is read even when the second call did not succeed, but this check
                // then rejects the result; non-HID devices are rejected too, since HIDInfo would
                // not apply to them.
                if (result == dataSize && di.Type == RawInputType.HID)
                {
                    return di;
                }
            }

            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        private byte[] getInputPreparsedData(IntPtr devHandle)
        {
            int dataSize = 0;
            uint result = GetRawInputDeviceInfo(devHandle, RIDICommand.PreparsedData, IntPtr.Zero, ref dataSize);

            if (result == 0)
            {
                byte[] preparsedData = new byte[dataSize];
                result = GetRawInputDeviceInfo(devHandle, RIDICommand.PreparsedData, preparsedData, ref dataSize);

                // An error return is the all-ones value, which the int cast turns into -1, so only
                // a positive byte count passes.
                if ((int)result > 0)
                    return preparsedData;
            }

            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
