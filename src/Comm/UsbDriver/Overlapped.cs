namespace ElveRo.CALLAREL.Utils.Comm.UsbDriver
{
    using System;

    /// <summary>
    /// The Win32 OVERLAPPED structure, field for field, for the overlapped forms of the native
    /// calls. Offset and OffsetHigh share their place with a pointer in the native union; a struct
    /// marshals with sequential layout by default.
    /// </summary>
    public struct Overlapped
    {
        public IntPtr Internal;
        public IntPtr InternalHigh;
        public uint Offset;
        public uint OffsetHigh;
        public IntPtr hEvent;
    }
}
