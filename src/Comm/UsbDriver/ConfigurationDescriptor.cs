/*
 * Managed mirror of a USB configuration descriptor, passed by ref to DriverXWrapper's native
 * calls; field order sets its layout.
 */
namespace ElveRo.CALLAREL.Utils.Comm.UsbDriver
{
    public struct ConfigurationDescriptor
    {
        public byte bLength;
        public byte bDescriptorType;
        public short wTotalLength;
        public byte bNumInterfaces;
        public byte bConfigurationValue;
        public byte iConfiguration;
        public byte bmAttributes;
        public byte MaxPower;
    }
}
