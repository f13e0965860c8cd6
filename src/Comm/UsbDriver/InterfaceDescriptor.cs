/*
 * Internal mirror of a USB interface descriptor: nine byte fields in standard order, bLength
 * through iInterface.
 */
namespace ElveRo.CALLAREL.Utils.Comm.UsbDriver
{
    struct InterfaceDescriptor
    {
        public byte bLength;
        public byte bDescriptorType;
        public byte bInterfaceNumber;
        public byte bAlternateSetting;
        public byte bNumEndpoints;
        public byte bInterfaceClass;
        public byte bInterfaceSubClass;
        public byte bInterfaceProtocol;
        public byte iInterface;
    }
}
