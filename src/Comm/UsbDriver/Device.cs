#region using
using System;
using System.Runtime.InteropServices;

#endregion

namespace ElveRo.CALLAREL.Utils.Comm.UsbDriver
{
    /// <summary>
    /// One open USB device. Every call goes to the native wrapper of the driver that opened it; a
    /// call the driver refuses throws <see cref="UsbDriverException"/>.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// The native wrapper that opened the device.
        /// </summary>
        private readonly INativeWrapper native;

        /// <summary>
        /// The native device; zero once deleted.
        /// </summary>
        private IntPtr device;

        /// <summary>
        /// Last timeout handed to the driver, in milliseconds.
        /// </summary>
        private int timeout;

        /// <summary>
        /// Called by <see cref="DeviceIterator.ConnectDevice"/> with a connected native device.
        /// </summary>
        internal Device(INativeWrapper native, IntPtr device)
        {
            this.native = native;
            this.device = device;
        }

        /// <summary>
        /// Timeout of the device's transfers in milliseconds.
        /// </summary>
        public int Timeout
        {
            get { return timeout; }
            set
            {
                // The native call takes the device as int.
                native.SetDeviceTimeoutPeriod(device.ToInt32(), value);
                timeout = value;
            }
        }

        /// <summary>
        /// Selects a configuration with one interface and its alternate setting.
        /// </summary>
        public void SelectSimpleConfiguration(int configNum, int interfaceNum, int alternate)
        {
            if (!native.SelectSimpleConfiguration(device, configNum, interfaceNum, alternate))
                throw new UsbDriverException("Unable to select configuration " + configNum + ".");
        }

        /// <summary>
        /// Writes all of data to a bulk endpoint.
        /// </summary>
        public void BulkWrite(uint iIndex, uint endpoint, uint flags, byte[] data)
        {
            GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                if (!native.BulkWrite(device, iIndex, endpoint, flags, pin.AddrOfPinnedObject(), (uint)data.Length, IntPtr.Zero))
                    throw new UsbDriverException("Bulk write to endpoint " + endpoint + " failed.");
            }
            finally
            {
                pin.Free();
            }
        }

        /// <summary>
        /// Reads at most cb bytes from a bulk endpoint and returns the bytes actually read.
        /// </summary>
        public byte[] BulkRead(uint iIndex, uint endpoint, uint flags, uint cb)
        {
            byte[] buffer = new byte[cb];
            uint cbRet = 0;
            GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                if (!native.BulkRead(device, iIndex, endpoint, flags, pin.AddrOfPinnedObject(), cb, ref cbRet, IntPtr.Zero))
                    throw new UsbDriverException("Bulk read from endpoint " + endpoint + " failed.");
            }
            finally
            {
                pin.Free();
            }
            byte[] data = new byte[Math.Min(cbRet, cb)];
            Array.Copy(buffer, data, data.Length);
            return data;
        }

        /// <summary>
        /// Deletes the native device; later calls are refused by the driver.
        /// </summary>
        public void Delete()
        {
            if (device == IntPtr.Zero) return;
            native.DeleteDevice(device);
            device = IntPtr.Zero;
        }
    }
}
