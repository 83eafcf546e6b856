/*
 * Tests of HIDButtonInput that register device filters, push reports in through StandIn and check
 * the button items that come back. xUnit builds a new test object, and so a new HIDButtonInput,
 * for each fact, while StandIn's attached devices and registrations last for the whole process.
 * sendGamepadReport attaches a 16-button gamepad, registers for usage page 1, usage 5, and returns
 * the handle that GetHIDInput reads.
 */
using System;
using System.ComponentModel;
using System.Linq;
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
            // With no registration yet, a report gives a zero handle, so it is not delivered.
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

        [Fact]
        public void GetHIDInputGivesOneItemForEachButtonDown()
        {
            // 0x01 sets the low bit of the first byte, giving button 1. 0x80 sets the high bit of
            // the second byte, giving button 16.
            var report = new byte[] { 0x01, 0x80 };

            RawInputData[] items = input.GetHIDInput(sendGamepadReport(report));

            Assert.Equal(new ushort[] { 1, 16 }, items.Select(item => item.Button));
            Assert.All(items, item => Assert.Equal((1, 5), (item.UsagePage, item.Usage)));
            Assert.Equal(report, items[0].Report);
            // All items from one report share a single report array.
            Assert.Same(items[0].Report, items[1].Report);
        }

        [Fact]
        public void GetHIDInputGivesNoItemWhenNoButtonIsDown()
        {
            Assert.Empty(input.GetHIDInput(sendGamepadReport(new byte[2])));
        }

        [Fact]
        public void GetHIDInputThrowsForAHandleTheSystemNeverGave()
        {
            // 12345 was never returned by StandInDeviceReport.
            Assert.Throws<Win32Exception>(() => input.GetHIDInput(new IntPtr(12345)));
        }

        [Fact]
        public void GetHIDInputThrowsWithTheStatusOfAReportTooShortForTheButtons()
        {
            // Sixteen buttons need two bytes, so a one-byte report is too short, and its status
            // arrives as NativeErrorCode.
            var error = Assert.Throws<Win32Exception>(() => input.GetHIDInput(sendGamepadReport(new byte[1])));

            Assert.Equal(unchecked((int)0xC0110003), error.NativeErrorCode);
        }

        private IntPtr sendGamepadReport(byte[] report)
        {
            IntPtr gamepad = StandIn.StandInAttachDevice(1, 5, 16);
            input.RegisterHIDInput(new[] { new RawInputDevice(1, 5, RawInputDeviceFlags.None, IntPtr.Zero) });
            return StandIn.StandInDeviceReport(gamepad, report, report.Length);
        }
    }
}
