namespace ElveRo.CALLAREL.Utils.Comm.UsbDriver
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Field order follows the USB string descriptor: its length in bytes, its type, then the text
    /// as UTF-16 characters. A descriptor is at most 255 bytes, so the text has at most 126
    /// characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct StringDescriptor
    {
        public byte bLength;
        public byte bDescriptorType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 126)]
        public string bString;
    }
}
