#region using
using System;

#endregion

namespace ElveRo.CALLAREL.Utils.Comm.UsbDriver
{
    /// <summary>
    /// Walks the devices listed by a native device iterator and opens them. Call NextDevice before
    /// the first device; Dispose deletes the native iterator.
    /// </summary>
    public class DeviceIterator : IDisposable
    {
        /// <summary>
        /// The driver whose native wrapper made the iterator.
        /// </summary>
        private readonly AbstractDriver driver;

        /// <summary>
        /// The native iterator; zero once deleted.
        /// </summary>
        private IntPtr iterator;

        /// <summary>
        /// Called by <see cref="AbstractDriver.NewDeviceIterator"/>.
        /// </summary>
        internal DeviceIterator(AbstractDriver driver, IntPtr iterator)
        {
            this.driver = driver;
            this.iterator = iterator;
        }

        /// <summary>
        /// Moves to the next device. Returns false when there is none left.
        /// </summary>
        public bool NextDevice()
        {
            return driver.UsbDriver.NextDevice(iterator);
        }

        /// <summary>
        /// Returns the name of the current device.
        /// </summary>
        public string GetDeviceName()
        {
            return driver.UsbDriver.GetDeviceName(iterator);
        }

        /// <summary>
        /// Opens the current device.
        /// </summary>
        /// <exception cref="UsbDriverException">The device could not be made or connected.</exception>
        public Device ConnectDevice()
        {
            INativeWrapper native = driver.UsbDriver;
            string name = native.GetDeviceName(iterator);
            IntPtr device = native.NewDevice();
            if (device == IntPtr.Zero) throw new UsbDriverException("Unable to create device.");
            if (!native.ConnectDevice(device, name))
            {
                native.DeleteDevice(device);
                throw new UsbDriverException("Unable to connect device " + name + ".");
            }
            return new Device(native, device);
        }

        /// <summary>
        /// Deletes the native iterator.
        /// </summary>
        public void Dispose()
        {
            if (iterator == IntPtr.Zero) return;
            driver.UsbDriver.DeleteDeviceIterator(iterator);
            iterator = IntPtr.Zero;
        }
    }
}
