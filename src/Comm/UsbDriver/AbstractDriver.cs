#region using
using System;

#endregion

namespace ElveRo.CALLAREL.Utils.Comm.UsbDriver
{
    /// <summary>
    /// Represents a device driver that provides access to USB devices.
    /// </summary>
    public abstract class AbstractDriver
    {
        /// <summary>
        /// Library language id.
        /// </summary>
        private const short USB_LANGID_ENGLISH = 1033;

        /// <summary>
        /// Return value for short packet transfer.
        /// </summary>
        private const short USB_SHORT_TRANSFER_OK = 2;

        /// <summary>
        /// Maximum length of device name.
        /// </summary>
        private const short USB_MAX_DEVICE_NAME_LEN = 256;

        /// <summary>
        /// When overridden in derived classes returns the native wrapper for the driver.
        /// </summary>
        protected abstract INativeWrapper GetNativeWrapper();

        /// <summary>
        /// Gets the native wrapper object.
        /// </summary>
        public INativeWrapper UsbDriver
        {
            // Each access asks the derived class again; LanverexUsbDriver returns one shared
            // wrapper.
            get { return GetNativeWrapper(); }
        }

        /// <summary>
        /// Returns a device iterator object.
        /// </summary>
        public DeviceIterator NewDeviceIterator(string friendlyName)
        {
            // A zero handle means the native library could not create the iterator, and that is
            // turned into an exception.
            IntPtr iterator = UsbDriver.NewDeviceIterator(friendlyName);
            if (iterator == IntPtr.Zero) throw new UsbDriverException("Unable to create device iterator.");
            return new DeviceIterator(this, iterator);
        }
     
    }
}
