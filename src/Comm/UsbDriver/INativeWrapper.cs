/*
 * Declares the USB driver operations that DriverXWrapper implements by forwarding to DXUSB10.dll,
 * so code can depend on this interface instead of the native library. Signatures mirror the native
 * exports: handles appear as IntPtr or int, results as bool or raw int codes, and ref parameters
 * such as descriptors, counts and Overlapped are written back to the caller.
 */
namespace ElveRo.CALLAREL.Utils.Comm.UsbDriver
{
    using System;
    using System.Text;

    /// <summary>
    /// BulkRead, BulkWrite and CancelIo each come as two overloads; the compiler picks one from the
    /// argument types, such as IntPtr versus ref Overlapped.
    /// </summary>
    public interface INativeWrapper
    {
        void DeleteDevice(IntPtr device);

        /// <summary>
        /// cbRet is ref, so an implementation writes its value back into the caller's variable.
        /// </summary>
        bool BulkRead(IntPtr device, uint iIndex, uint endpoint, uint flags, System.IntPtr buffer, uint cb, ref uint cbRet, IntPtr ovl);

        bool BulkRead(IntPtr device, uint iIndex, uint endpoint, uint flags, System.IntPtr buffer, uint cb, ref uint cbRet, ref Overlapped ovl);

        bool BulkWrite(IntPtr device, uint iIndex, uint endpoint, uint flags, System.IntPtr buffer, uint cb, IntPtr ovl);

        bool BulkWrite(IntPtr device, uint iIndex, uint endpoint, uint flags, System.IntPtr buffer, uint cb, ref Overlapped ovl);

        bool CancelIo(IntPtr device);

        int ResetEndpoint(int device, int iIndex, int endpoint);

        bool ResetDevice(IntPtr device);

        int SetFeature(int device, short target, short index, short feature);

        int ClearFeature(int device, short target, short index, short feature);

        bool GetDeviceDescriptor(IntPtr device, ref UsbDeviceDescriptor descriptor);

        int GetConfigurationDescriptor(int device, int index, ref ConfigurationDescriptor descriptor);

        bool GetStringDescriptor(IntPtr device, int index, short langID, ref StringDescriptor stringDesc);

        int CancelIo(int device);

        void SetDeviceTimeoutPeriod(int device, int msecTimeout);

        void SetDeviceTimeoutHandler(int device, int timeoutHandler);

        int DefaultTimeoutHandler(int device);

        int AcquireConfigLock(int device);

        int ReleaseConfigLock(int device);

        bool GetSelectedConfiguration(int device, ref int configured, ref int configNum, ref int numInterfaces, ref int interfaceNums, ref int altNums);

        int PreSelectConfiguration(int device, int configNum, int numInterfaces, ref int interfaceNums, ref int altNums);

        int SelectConfiguration(int device);

        bool SelectSimpleConfiguration(IntPtr device, int configNum, int interfaceNum, int alternate);

        /// <summary>
        /// IsochRead, IsochWrite, ReadInterruptData and VendorRead take buffer by ref, yet
        /// DriverXWrapper forwards only its value, so the caller's IntPtr is left unchanged.
        /// </summary>
        int IsochRead(int device, int iIndex, int endpoint, int flags, ref IntPtr buffer, int cb, ref int pcbRet, int pol);

        int IsochWrite(int device, int iIndex, int endpoint, int flags, ref IntPtr buffer, int cb, int pol);

        int EnableInterruptMonitoring(int device, int iIndex, int endpoint, int bufferSize);

        int DisableInterruptMonitoring(int device, int iIndex, int endpoint);

        int ReadInterruptData(int device, int iIndex, int endpoint, ref IntPtr buffer, int cb, ref Overlapped pol);

        Overlapped GetDeviceOverlapped(IntPtr device, int index);

        int VendorRead(int device, int requestType, int recipient, int request, int value, int index, ref IntPtr buffer, int cb, int pol);

        bool VendorWrite(IntPtr device, int requestType, int recipient, int request, int value, int index, IntPtr buffer, int cb, IntPtr pol);

        IntPtr GetDeviceHandle(IntPtr device);

        /// <summary>
        /// GetDeviceNameVB and GetFriendlyName write the name into the caller's StringBuilder, up
        /// to its capacity.
        /// </summary>
        void GetDeviceNameVB(int device, StringBuilder name);

        int SetIsochPacketSize(int device, int iIndex, int endpoint);

        bool NextDevice(IntPtr iterator);

        /// <summary>
        /// Returns a managed copy of the current name; DriverXWrapper returns null when the native
        /// pointer is null.
        /// </summary>
        string GetDeviceName(IntPtr iterator);

        void DeleteDeviceIterator(IntPtr iterator);

        /// <summary>
        /// The returned IntPtr is the device handle type the IntPtr-based members take.
        /// </summary>
        IntPtr NewDevice();

        bool ConnectDevice(IntPtr device, string name);

        bool InitializeLibrary(uint key0, uint key1, IntPtr reserved);

        int CleanupLibrary();

        void AssertionFailure(string fileName, int lineNumber);

        /// <summary>
        /// The returned IntPtr is the iterator that NextDevice, GetDeviceName and
        /// DeleteDeviceIterator take as their parameter.
        /// </summary>
        IntPtr NewDeviceIterator(string filterName);

        int GetFirstInterfaceDescriptor(ref ConfigurationDescriptor configDescriptor);

        int GetNextInterfaceDescriptor(int configDescriptor, int interfaceDescriptor);

        int GetFirstEndpointDescriptor(int interfaceDescriptor);

        void GetVersion(ref int libVersion, ref int driverVersion);

        int GetFriendlyName(string name, StringBuilder friendlyName);
    }
}
