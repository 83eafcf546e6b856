using System;
using System.ComponentModel;
using Xunit;

namespace daldenia
{
    // One class, so one collection: the stand-in keeps one state for the process.
    public class HIDButtonInputTests
    {
        private readonly HIDButtonInput input = new HIDButtonInput();

        [Fact]
        public void RegisterHIDInputDeliversReportsOfTheRegisteredDevice()
        {
            IntPtr joystick = StandIn.StandInAttachDevice(1, 4, 8);
            var report = new byte[] { 1 };
            Assert.Equal(IntPtr.Zero, StandIn.StandInDeviceReport(joystick, report, report.Length));

            input.RegisterHIDInput(new[] { new RawInputDevice(1, 4, RawInputDeviceFlags.None, IntPtr.Zero) });

            Assert.NotEqual(IntPtr.Zero, StandIn.StandInDeviceReport(joystick, report, report.Length));
        }

        [Fact]
        public void RegisterHIDInputThrowsForInputSinkWithoutWindow()
        {
            var device = new RawInputDevice(1, 5, RawInputDeviceFlags.InputSink, IntPtr.Zero);

            var error = Assert.Throws<Win32Exception>(() => input.RegisterHIDInput(new[] { device }));

            Assert.Equal(87, error.NativeErrorCode);
        }
    }
}
