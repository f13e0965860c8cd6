#region using


#endregion

namespace ElveRo.CALLAREL.Utils.Comm.UsbDriver
{
    /// <summary>
    /// Encapsulates the structure that describes a USB device.
    /// </summary>
    public struct UsbDeviceDescriptor	
    {
        /// <summary>
        /// Size of the descriptor. Set this field before 
        /// calling <see cref="INativeWrapper.GetDeviceDescriptor"/>.
        /// </summary>
        public byte bLength;

        /// <summary>
        /// Type of the descriptor. Set this field before
        /// calling <see cref="INativeWrapper.GetDeviceDescriptor"/>.
        /// </summary>
        public byte bDescriptorType;

        /// <summary>
        /// USB specification version number in binary-coded
        /// decimal (for example, 0x0100 is USB 1.0).
        /// </summary>
        public short bcdUSB;

        /// <summary>
        /// Class code assigned by the USB.
        /// </summary>
        public byte bDeviceClass;

        /// <summary>
        /// Sub-class code assigned by the USB.
        /// </summary>
        public byte bDeviceSubClass;

        /// <summary>
        /// Protocol code assigned by the USB.
        /// </summary>
        public byte bDeviceProtocol;

        /// <summary>
        /// Maximum packet size.
        /// </summary>
        public byte bMaxPacketSize0;

        /// <summary>
        /// Vendor ID assigned by the USB.
        /// </summary>
        public short idVendor;

        /// <summary>
        /// Product ID assigned by the vendor.
        /// </summary>
        public short idProduct;

        /// <summary>
        /// Device release number in binary-coded decimal.
        /// </summary>
        public short bcdDevice;

        /// <summary>
        /// Index of manufacturer name string descriptor.
        /// </summary>
        public byte iManufacturer;

        /// <summary>
        /// Index of product name string descriptor.
        /// </summary>
        public byte iProduct;

        /// <summary>
        /// Index of serial number string descriptor.
        /// </summary>
        public byte iSerialNumber;

        /// <summary>
        /// Number of possible configurations.
        /// </summary>
        public byte bNumConfigurations;

        /// <summary>
        /// Displays a string representation of the structure.
        /// </summary>
        public override string ToString()
        {
            // The ids are stored as short, so they are printed as ushort: 0x8000 shows as 32768.
            return string.Format("vid: {0}, pid: {1}, dev: {2}, manu: {3}, prod: {4}, ser: {5}, maxPacket: {6}", 
                    (ushort)idVendor, (ushort)idProduct, (ushort)bcdDevice, iManufacturer, iProduct, iSerialNumber, bMaxPacketSize0);
        }
    }
}
