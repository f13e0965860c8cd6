/*
 * Implements INativeWrapper by forwarding each member to the same-named export of DXUSB10.dll
 * through P/Invoke. The class has no fields and keeps no state of its own; every public method
 * makes exactly one native call and returns its result, and only GetDeviceName changes the
 * result's form, copying a native ANSI string into a managed one. Device and iterator handles
 * travel as IntPtr for some calls and as int for others. The class never calls DeleteDevice,
 * DeleteDeviceIterator or CleanupLibrary on its own, so callers pair them with NewDevice,
 * NewDeviceIterator and InitializeLibrary.
 */
namespace ElveRo.CALLAREL.Utils.Comm.UsbDriver
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    public class DriverXWrapper : INativeWrapper
    {
        #region DllImports

        /// <summary>
        /// No import sets CharSet, CallingConvention or SetLastError, so strings and StringBuilders
        /// marshal as ANSI, the platform default convention applies, and Marshal.GetLastWin32Error
        /// says nothing about these calls. The DLL is loaded on the first call of any method, so a
        /// missing DXUSB10.dll surfaces as DllNotFoundException there, and a missing export as
        /// EntryPointNotFoundException on the first call that needs it.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbDeleteDevice")]
        private static extern void UsbDeleteDevice(IntPtr device);

        /// <summary>
        /// UsbBulkRead is bound twice under different managed signatures: here ovl is a raw IntPtr,
        /// while the next import passes a managed Overlapped by ref, so the native side receives
        /// the address of the caller's variable. Each bool result is unmarshaled from a 4-byte
        /// Win32 BOOL, nonzero meaning true.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbBulkRead")]
        private static extern bool UsbBulkRead(IntPtr device, uint iIndex, uint endpoint, uint flags, IntPtr buffer, uint cb, ref uint cbRet, IntPtr ovl);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbBulkRead")]
        private static extern bool UsbBulkRead(IntPtr device, uint iIndex, uint endpoint, uint flags, IntPtr buffer, uint cb, ref uint cbRet, ref Overlapped ovl);

        /// <summary>
        /// UsbBulkWrite has the same two overloads as UsbBulkRead, differing only in how ovl is
        /// passed, and has no returned byte count.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbBulkWrite")]
        private static extern bool UsbBulkWrite(IntPtr device, uint iIndex, uint endpoint, uint flags, IntPtr buffer, uint cb, IntPtr ovl);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbBulkWrite")]
        private static extern bool UsbBulkWrite(IntPtr device, uint iIndex, uint endpoint, uint flags, IntPtr buffer, uint cb, ref Overlapped ovl);

        /// <summary>
        /// UsbCancelIo is imported twice: this binding takes the device as IntPtr and returns bool,
        /// the later one takes an int and returns int; both reach the same native export.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbCancelIo")]
        private static extern bool UsbCancelIo(IntPtr device);

        /// <summary>
        /// From here on several imports take device as an int instead of an IntPtr, and return int
        /// codes that the wrappers hand back unchanged without checking them.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbResetEndpoint")]
        private static extern int UsbResetEndpoint(int device, int iIndex, int endpoint);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbResetDevice")]
        private static extern bool UsbResetDevice(IntPtr device);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbSetFeature")]
        private static extern int UsbSetFeature(int device, short target, short index, short feature);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbClearFeature")]
        private static extern int UsbClearFeature(int device, short target, short index, short feature);

        /// <summary>
        /// The descriptor goes by ref, so the native call fills the caller's UsbDeviceDescriptor in
        /// place.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbGetDeviceDescriptor")]
        private static extern bool UsbGetDeviceDescriptor(IntPtr device, ref UsbDeviceDescriptor descriptor);

        /// <summary>
        /// As with the device descriptor, the ConfigurationDescriptor argument is filled in place.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbGetConfigurationDescriptor")]
        private static extern int UsbGetConfigurationDescriptor(int device, int index, ref ConfigurationDescriptor descriptor);

        /// <summary>
        /// Fills the caller's StringDescriptor in place for the given index and langID.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbGetStringDescriptor")]
        private static extern bool UsbGetStringDescriptor(IntPtr device, int index, short langID, ref StringDescriptor stringDesc);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbCancelIo")]
        private static extern int UsbCancelIo(int device);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbSetDeviceTimeoutPeriod")]
        private static extern void UsbSetDeviceTimeoutPeriod(int device, int msecTimeout);

        /// <summary>
        /// timeoutHandler is a plain int here, so no managed delegate is marshaled.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbSetDeviceTimeoutHandler")]
        private static extern void UsbSetDeviceTimeoutHandler(int device, int timeoutHandler);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbDefaultTimeoutHandler")]
        private static extern int UsbDefaultTimeoutHandler(int device);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbAcquireConfigLock")]
        private static extern int UsbAcquireConfigLock(int device);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbReleaseConfigLock")]
        private static extern int UsbReleaseConfigLock(int device);

        /// <summary>
        /// Every ref int hands the native code the address of one caller variable, so values
        /// written there are seen by the caller after the call returns.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbGetSelectedConfiguration")]
        private static extern bool UsbGetSelectedConfiguration(int device, ref int configured, ref int configNum, ref int numInterfaces, ref int interfaceNums, ref int altNums);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbPreSelectConfiguration")]
        private static extern int UsbPreSelectConfiguration(int device, int configNum, int numInterfaces, ref int interfaceNums, ref int altNums);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbSelectConfiguration")]
        private static extern int UsbSelectConfiguration(int device);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbSelectSimpleConfiguration")]
        private static extern bool UsbSelectSimpleConfiguration(IntPtr device, int configNum, int interfaceNum, int alternate);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbIsochRead")]
        private static extern int UsbIsochRead(int device, int iIndex, int endpoint, int flags, IntPtr buffer, int cb, ref int pcbRet, int pol);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbIsochWrite")]
        private static extern int UsbIsochWrite(int device, int iIndex, int endpoint, int flags, IntPtr buffer, int cb, int pol);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbEnableInterruptMonitoring")]
        private static extern int UsbEnableInterruptMonitoring(int device, int iIndex, int endpoint, int bufferSize);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbDisableInterruptMonitoring")]
        private static extern int UsbDisableInterruptMonitoring(int device, int iIndex, int endpoint);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbReadInterruptData")]
        private static extern int UsbReadInterruptData(int device, int iIndex, int endpoint, IntPtr buffer, int cb, ref Overlapped pol);

        /// <summary>
        /// Unlike the read and write calls, the Overlapped comes back as the return value, not
        /// through a ref argument.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbGetDeviceOverlapped")]
        private static extern Overlapped UsbGetDeviceOverlapped(IntPtr device, int index);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbVendorRead")]
        private static extern int UsbVendorRead(int device, int requestType, int recipient, int request, int value, int index, IntPtr buffer, int cb, int pol);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbVendorWrite")]
        private static extern bool UsbVendorWrite(IntPtr device, int requestType, int recipient, int request, int value, int index, IntPtr buffer, int cb, IntPtr pol);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbGetDeviceHandle")]
        private static extern IntPtr UsbGetDeviceHandle(IntPtr device);

        /// <summary>
        /// The StringBuilder goes out as an ANSI buffer of its current capacity, and the text the
        /// native code writes is copied back into it when the call returns.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbGetDeviceNameVB")]
        private static extern void UsbGetDeviceNameVB(int device, StringBuilder name);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbSetIsochPacketSize")]
        private static extern int UsbSetIsochPacketSize(int device, int iIndex, int endpoint);

        /// <summary>
        /// Returns the device handle as IntPtr, the form DeleteDevice, ConnectDevice and the bulk
        /// and descriptor calls take.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbNewDevice")]
        private static extern IntPtr UsbNewDevice();

        /// <summary>
        /// name is marshaled to the native code as an ANSI string.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbConnectDevice")]
        private static extern bool UsbConnectDevice(IntPtr device, string name);

        /// <summary>
        /// NextDevice only reports a bool; the current name is read separately through
        /// GetDeviceName.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbNextDevice")]
        private static extern bool UsbNextDevice(IntPtr iterator);

        /// <summary>
        /// The returned native string belongs to the library, so GetDeviceName copies it and
        /// frees nothing.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbGetDeviceName")]
        private static extern IntPtr UsbGetDeviceName(IntPtr iterator);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbDeleteDeviceIterator")]
        private static extern void UsbDeleteDeviceIterator(IntPtr iterator);

        /// <summary>
        /// key0, key1 and reserved pass through unchanged; the BOOL result is the only failure
        /// signal, since SetLastError is off.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbInitializeLibrary")]
        private static extern bool UsbInitializeLibrary(uint key0, uint key1, IntPtr reserved);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbCleanupLibrary")]
        private static extern int UsbCleanupLibrary();

        [DllImport("DXUSB10.dll", EntryPoint = "UsbAssertionFailure")]
        private static extern void UsbAssertionFailure(string fileName, int lineNumber);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbNewDeviceIterator")]
        private static extern IntPtr UsbNewDeviceIterator(string filterName);

        /// <summary>
        /// The first-interface call takes the configuration descriptor by ref, while the
        /// next-interface and first-endpoint calls take int values and return ints.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbGetFirstInterfaceDescriptor")]
        private static extern int UsbGetFirstInterfaceDescriptor(ref ConfigurationDescriptor configDescriptor);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbGetNextInterfaceDescriptor")]
        private static extern int UsbGetNextInterfaceDescriptor(int configDescriptor, int interfaceDescriptor);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbGetFirstEndpointDescriptor")]
        private static extern int UsbGetFirstEndpointDescriptor(int interfaceDescriptor);

        /// <summary>
        /// Both version numbers come back through the caller's ref int variables.
        /// </summary>
        [DllImport("DXUSB10.dll", EntryPoint = "UsbGetVersion")]
        private static extern void UsbGetVersion(ref int libVersion, ref int driverVersion);

        [DllImport("DXUSB10.dll", EntryPoint = "UsbGetFriendlyName")]
        private static extern int UsbGetFriendlyName(string name, StringBuilder friendlyName);
        #endregion

        /// <summary>
        /// The native call has no result, so this wrapper reports nothing back to the caller.
        /// </summary>
        public void DeleteDevice(System.IntPtr device)
        {
            UsbDeleteDevice(device);
        }

        /// <summary>
        /// cbRet is passed on by ref, so the count the native call writes lands in the caller's
        /// variable.
        /// </summary>
        public bool BulkRead(System.IntPtr device, uint iIndex, uint endpoint, uint flags, System.IntPtr buffer, uint cb, ref uint cbRet, System.IntPtr ovl)
        {
            return UsbBulkRead(device, iIndex, endpoint, flags, buffer, cb, ref cbRet, ovl);
        }

        /// <summary>
        /// This overload is chosen when the caller passes ref Overlapped; the native code receives
        /// the address of the caller's structure.
        /// </summary>
        public bool BulkRead(System.IntPtr device, uint iIndex, uint endpoint, uint flags, System.IntPtr buffer, uint cb, ref uint cbRet, ref Overlapped ovl)
        {
            return UsbBulkRead(device, iIndex, endpoint, flags, buffer, cb, ref cbRet, ref ovl);
        }

        public bool BulkWrite(System.IntPtr device, uint iIndex, uint endpoint, uint flags, System.IntPtr buffer, uint cb, System.IntPtr ovl)
        {
            return UsbBulkWrite(device, iIndex, endpoint, flags, buffer, cb, ovl);
        }

        public bool BulkWrite(System.IntPtr device, uint iIndex, uint endpoint, uint flags, System.IntPtr buffer, uint cb, ref Overlapped ovl)
        {
            return UsbBulkWrite(device, iIndex, endpoint, flags, buffer, cb, ref ovl);
        }

        /// <summary>
        /// Calls the IntPtr import; passing an int device selects the other CancelIo overload and
        /// its int result.
        /// </summary>
        public bool CancelIo(System.IntPtr device)
        {
            return UsbCancelIo(device);
        }

        public int ResetEndpoint(int device, int iIndex, int endpoint)
        {
            return UsbResetEndpoint(device, iIndex, endpoint);
        }

        public bool ResetDevice(System.IntPtr device)
        {
            return UsbResetDevice(device);
        }

        public int SetFeature(int device, short target, short index, short feature)
        {
            return UsbSetFeature(device, target, index, feature);
        }

        public int ClearFeature(int device, short target, short index, short feature)
        {
            return UsbClearFeature(device, target, index, feature);
        }

        public bool GetDeviceDescriptor(System.IntPtr device, ref UsbDeviceDescriptor descriptor)
        {
            return UsbGetDeviceDescriptor(device, ref descriptor);
        }

        public int GetConfigurationDescriptor(int device, int index, ref ConfigurationDescriptor descriptor)
        {
            return UsbGetConfigurationDescriptor(device, index, ref descriptor);
        }

        public bool GetStringDescriptor(System.IntPtr device, int index, short langID, ref StringDescriptor stringDesc)
        {
            return UsbGetStringDescriptor(device, index, langID, ref stringDesc);
        }

        public int CancelIo(int device)
        {
            return UsbCancelIo(device);
        }

        public void SetDeviceTimeoutPeriod(int device, int msecTimeout)
        {
            UsbSetDeviceTimeoutPeriod(device, msecTimeout);
        }

        public void SetDeviceTimeoutHandler(int device, int timeoutHandler)
        {
            UsbSetDeviceTimeoutHandler(device, timeoutHandler);
        }

        public int DefaultTimeoutHandler(int device)
        {
            return UsbDefaultTimeoutHandler(device);
        }

        public int AcquireConfigLock(int device)
        {
            return UsbAcquireConfigLock(device);
        }

        public int ReleaseConfigLock(int device)
        {
            return UsbReleaseConfigLock(device);
        }

        public bool GetSelectedConfiguration(int device, ref int configured, ref int configNum, ref int numInterfaces, ref int interfaceNums, ref int altNums)
        {
            return UsbGetSelectedConfiguration(device, ref configured, ref configNum, ref numInterfaces, ref interfaceNums, ref altNums);
        }

        public int PreSelectConfiguration(int device, int configNum, int numInterfaces, ref int interfaceNums, ref int altNums)
        {
            return UsbPreSelectConfiguration(device, configNum, numInterfaces, ref interfaceNums, ref altNums);
        }

        public int SelectConfiguration(int device)
        {
            return UsbSelectConfiguration(device);
        }

        public bool SelectSimpleConfiguration(System.IntPtr device, int configNum, int interfaceNum, int alternate)
        {
            return UsbSelectSimpleConfiguration(device, configNum, interfaceNum, alternate);
        }

        /// <summary>
        /// The native call receives the value of buffer, the address of the caller's memory.
        /// </summary>
        public int IsochRead(int device, int iIndex, int endpoint, int flags, ref System.IntPtr buffer, int cb, ref int pcbRet, int pol)
        {
            return UsbIsochRead(device, iIndex, endpoint, flags, buffer, cb, ref pcbRet, pol);
        }

        /// <summary>
        /// As in IsochRead, only the value of the ref buffer reaches the native call, so the
        /// caller's IntPtr variable is never reassigned; ReadInterruptData and VendorRead below
        /// follow the same pattern.
        /// </summary>
        public int IsochWrite(int device, int iIndex, int endpoint, int flags, ref System.IntPtr buffer, int cb, int pol)
        {
            return UsbIsochWrite(device, iIndex, endpoint, flags, buffer, cb, pol);
        }

        public int EnableInterruptMonitoring(int device, int iIndex, int endpoint, int bufferSize)
        {
            return UsbEnableInterruptMonitoring(device, iIndex, endpoint, bufferSize);
        }

        public int DisableInterruptMonitoring(int device, int iIndex, int endpoint)
        {
            return UsbDisableInterruptMonitoring(device, iIndex, endpoint);
        }

        public int ReadInterruptData(int device, int iIndex, int endpoint, ref System.IntPtr buffer, int cb, ref Overlapped pol)
        {
            return UsbReadInterruptData(device, iIndex, endpoint, buffer, cb, ref pol);
        }

        public Overlapped GetDeviceOverlapped(System.IntPtr device, int index)
        {
            return UsbGetDeviceOverlapped(device, index);
        }

        public int VendorRead(int device, int requestType, int recipient, int request, int value, int index, ref System.IntPtr buffer, int cb, int pol)
        {
            return UsbVendorRead(device, requestType, recipient, request, value, index, buffer, cb, pol);
        }

        public bool VendorWrite(System.IntPtr device, int requestType, int recipient, int request, int value, int index, System.IntPtr buffer, int cb, System.IntPtr pol)
        {
            return UsbVendorWrite(device, requestType, recipient, request, value, index, buffer, cb, pol);
        }

        /// <summary>
        /// Maps one IntPtr to another without interpreting either.
        /// </summary>
        public System.IntPtr GetDeviceHandle(System.IntPtr device)
        {
            return UsbGetDeviceHandle(device);
        }

        public void GetDeviceNameVB(int device, StringBuilder name)
        {
            UsbGetDeviceNameVB(device, name);
        }

        public int SetIsochPacketSize(int device, int iIndex, int endpoint)
        {
            return UsbSetIsochPacketSize(device, iIndex, endpoint);
        }

        public System.IntPtr NewDevice()
        {
            return UsbNewDevice();
        }

        public bool ConnectDevice(System.IntPtr device, string name)
        {
            return UsbConnectDevice(device, name);
        }

        public bool NextDevice(System.IntPtr iterator)
        {
            return UsbNextDevice(iterator);
        }

        /// <summary>
        /// Marshal.PtrToStringAnsi returns null when the native call gives IntPtr.Zero, so this
        /// method can return null.
        /// </summary>
        public string GetDeviceName(System.IntPtr iterator)
        {
            return Marshal.PtrToStringAnsi(UsbGetDeviceName(iterator));
        }

        public void DeleteDeviceIterator(System.IntPtr iterator)
        {
            UsbDeleteDeviceIterator(iterator);
        }

        public bool InitializeLibrary(uint key0, uint key1, System.IntPtr reserved)
        {
            return UsbInitializeLibrary(key0, key1, reserved);
        }

        public int CleanupLibrary()
        {
            return UsbCleanupLibrary();
        }

        public void AssertionFailure(string fileName, int lineNumber)
        {
            // fileName marshals as ANSI and lineNumber as a plain int.
            UsbAssertionFailure(fileName, lineNumber);
        }

        /// <summary>
        /// filterName is forwarded as an ANSI string.
        /// </summary>
        public System.IntPtr NewDeviceIterator(string filterName)
        {
            return UsbNewDeviceIterator(filterName);
        }

        public int GetFirstInterfaceDescriptor(ref ConfigurationDescriptor configDescriptor)
        {
            return UsbGetFirstInterfaceDescriptor(ref configDescriptor);
        }

        public int GetNextInterfaceDescriptor(int configDescriptor, int interfaceDescriptor)
        {
            return UsbGetNextInterfaceDescriptor(configDescriptor, interfaceDescriptor);
        }

        public int GetFirstEndpointDescriptor(int interfaceDescriptor)
        {
            return UsbGetFirstEndpointDescriptor(interfaceDescriptor);
        }

        public void GetVersion(ref int libVersion, ref int driverVersion)
        {
            UsbGetVersion(ref libVersion, ref driverVersion);
        }

        /// <summary>
        /// The int result of UsbGetFriendlyName is returned unchanged, and friendlyName holds the
        /// text written by the native call.
        /// </summary>
        public int GetFriendlyName(string name, StringBuilder friendlyName)
        {
            return UsbGetFriendlyName(name, friendlyName);
        }
    }
}
