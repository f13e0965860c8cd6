/*
 * Internal mirror of a USB endpoint descriptor, fields in the standard descriptor's order.
 */
namespace ElveRo.CALLAREL.Utils.Comm.UsbDriver
{
    struct EndPointDescriptor
    {
        public byte bLength;
        public byte bDescriptorType;
        public byte bEndpointAddress;
        public byte bmAttributes;
        public short wMaxPacketSize;
        public byte bInterval;
    }
}
