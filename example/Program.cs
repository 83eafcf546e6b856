using System;

namespace daldenia
{
    // Plays a gamepad on the stand-in and prints the buttons down in each report given in hex.
    class Program
    {
        static void Main(string[] args)
        {
            IntPtr gamepad = StandIn.StandInAttachDevice(1, 5, 16);
            var input = new HIDButtonInput();
            input.RegisterHIDInput(new[] { new RawInputDevice(1, 5, RawInputDeviceFlags.None, IntPtr.Zero) });

            foreach (string arg in args)
            {
                byte[] report = Convert.FromHexString(arg);
                // A window's WndProc gets this handle as WM_INPUT's lParam.
                IntPtr hRawInput = StandIn.StandInDeviceReport(gamepad, report, report.Length);
                RawInputData[] buttons = input.GetHIDInput(hRawInput);

                if (buttons.Length == 0)
                {
                    Console.WriteLine($"{arg}: no button down");
                }
                foreach (RawInputData button in buttons)
                {
                    Console.WriteLine($"{arg}: usage page {button.UsagePage}, usage {button.Usage}, button {button.Button}");
                }
            }
        }
    }
}
