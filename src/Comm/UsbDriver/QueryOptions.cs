namespace ElveRo.CALLAREL.Utils.Comm.UsbDriver
{
    using System;

    /// <summary>
    /// Flags with one bit each, so options combine: Classic | DriverX is 0xA.
    /// </summary>
    [Flags]
    public enum QueryOptions
    {
        /// <summary>
        /// Zebra 7xx with ALR driver
        /// </summary>
        xx7 = 0x1,
        /// <summary>
        /// Any device with the Omnikey driver.
        /// </summary>
        Classic = 0x2,
        /// <summary>
        /// if45 driver
        /// </summary>
        LanverexDriver = 0x4,
        DriverX = 0x8
    }
}
