/*
 * One pressed button from one HID report, with its device's top-level usage.
 */
namespace daldenia
{
    public struct RawInputData
    {
        public ushort UsagePage;
        public ushort Usage;
        public ushort Button;
        public byte[] Report;
    }
}
