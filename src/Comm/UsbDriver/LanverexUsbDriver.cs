#region using

using System;

#endregion

namespace ElveRo.CALLAREL.Utils.Comm.UsbDriver
{
    /// <summary>
    /// A device driver that provides access to Lanverex USB devices.
    /// </summary>
    public class LanverexUsbDriver : AbstractDriver
    {
        /// <summary>
        /// used by the <see cref="LanverexDriverWrapper.InitializeLibrary(uint,uint,IntPtr)"/> function.
        /// </summary>
        private const uint LANVEREX_KEY0 = 0x00000000;
        
        /// <summary>
        /// used by the <see cref="LanverexDriverWrapper.InitializeLibrary(uint,uint,IntPtr)"/> function.
        /// </summary>
        private const uint LANVEREX_KEY1 = 0x00000000;

        /// <summary>
        /// The singleton instance of the native driver. 
        /// </summary>
        private static LanverexDriverWrapper wrapper;

        /// <summary>
        /// returns the native driver wrapper. This will be a <see cref="LanverexDriverWrapper"/>.
        /// </summary>
        protected override INativeWrapper GetNativeWrapper()
        {
            // The lock makes sure only one thread creates and initializes the shared wrapper.
            lock (staticLock)
            {
                if(wrapper == null)
                {
                    try
                    {
                        // The wrapper is kept only once initialization succeeded, so after a
                        // failure later calls try again instead of skipping the key check.
                        var newWrapper = new LanverexDriverWrapper();
                        var initSucceeded = newWrapper.InitializeLibrary(LANVEREX_KEY0, LANVEREX_KEY1, IntPtr.Zero);
                        if (!initSucceeded) throw new Exception("Error initializing SCommUSB library.");
                        wrapper = newWrapper;
                    }
                    catch (Exception ex)
                    {
                        // Load and initialization failures both come out as UsbDriverException
                        // with the cause as the inner exception.
                        throw new UsbDriverException("Error loading SCommUSB library.", ex);
                    }
                }
                return wrapper;
            }
        }
        /// <summary>
        /// This is static to match the static wrapper it guards, so all driver instances share one
        /// lock.
        /// </summary>
        private static readonly object staticLock = new object();
    }

    /// <summary>
    /// The exception that is thrown when an exception occurs with the  <see cref="UsbDriver"/>.
    /// </summary>
    public class UsbDriverException : Exception
    {
        /// <summary>
        /// Called internally by this assembly.
        /// </summary>
        internal UsbDriverException(string msg)
            : base(msg)
        {
        }

        /// <summary>
        /// Called internally by this assembly.
        /// </summary>
        internal UsbDriverException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }
}
