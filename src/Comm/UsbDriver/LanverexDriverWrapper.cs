/*
 * Makes the exported functions of SCommUSB.dll callable through the INativeWrapper interface. Each
 * private static extern declaration binds one export by its EntryPoint. Each public method passes
 * its arguments on to the matching extern and returns the native result; only GetDeviceName
 * converts the result, from a native string pointer to a managed string. The class keeps no
 * fields, so an instance adds nothing beyond giving interface access. LanverexUsbDriver creates
 * one, calls InitializeLibrary on it and keeps it only if that returns true. As with any
 * DllImport, the DLL is loaded on the first call into one of these externs, not when the class is
 * constructed.
 */
#region using

using System;
using System.Runtime.InteropServices;
using System.Text;

#endregion

namespace ElveRo.CALLAREL.Utils.Comm.UsbDriver
{
    /// <summary>
    /// Provides an encapsulation for the native interop methods from
    /// the LanverexWh USB Driver.
    /// </summary>
    public class LanverexDriverWrapper : INativeWrapper
    {    
        /// <summary>
        /// Named SCommUSB.dll like every other entry, as file names are case-sensitive on some
        /// systems.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbDeleteDevice")]
        private static extern void UsbDeleteDevice(IntPtr device);

        /// <summary>
        /// The first of two declarations bound to the UsbBulkRead export. This one takes the
        /// overlapped argument as a raw pointer, so a caller can pass IntPtr.Zero or an address it
        /// manages itself. cbRet is passed by reference, so the native side can write a value back
        /// into the caller's variable.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbBulkRead")]
        private static extern bool UsbBulkRead(IntPtr device, uint iIndex, uint endpoint, 
          	                                    uint flags, IntPtr buffer, uint cb, 
                                                ref uint cbRet, IntPtr ovl);

        /// <summary>
        /// The second binding of UsbBulkRead. Here the Overlapped argument is passed by reference:
        /// the native code gets a pointer to the caller's variable, and changes made during the
        /// call are visible afterwards. C# picks between the two overloads by the type of the last
        /// argument.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbBulkRead")]
        private static extern bool UsbBulkRead(IntPtr device, uint iIndex, uint endpoint,
                                                    uint flags, IntPtr buffer, uint cb,
                                                    ref uint cbRet, ref Overlapped ovl);

        /// <summary>
        /// The write counterpart of UsbBulkRead, with the same two overlapped forms. It has no
        /// byte-count output parameter, so the bool result is the only feedback a caller gets.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbBulkWrite")]
        private static extern bool UsbBulkWrite(IntPtr device, uint iIndex, uint endpoint, 
	                                        uint flags, IntPtr buffer, uint cb, IntPtr ovl);

        /// <summary>
        /// Takes the Overlapped by reference, which is the only difference from the IntPtr form
        /// above.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbBulkWrite")]
        private static extern bool UsbBulkWrite(IntPtr device, uint iIndex, uint endpoint,
                                            uint flags, IntPtr buffer, uint cb, ref Overlapped ovl);

        /// <summary>
        /// A second declaration below binds the same UsbCancelIo export with an int device and an
        /// int result. Both reach one native function, and the argument type at the call site
        /// decides which declaration is used.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbCancelIo")]
        private static extern bool UsbCancelIo(IntPtr device);

        [DllImport("SCommUSB.dll", EntryPoint = "UsbResetEndpoint")]
        private static extern int UsbResetEndpoint(int device, int iIndex, int endpoint);

        /// <summary>
        /// Every bool result in this class uses the default P/Invoke marshalling of a 4-byte Win32
        /// BOOL, so any nonzero native return becomes true and zero becomes false.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbResetDevice")]
        private static extern bool UsbResetDevice(IntPtr device);

        /// <summary>
        /// target, index and feature are marshalled as 16-bit values. UsbClearFeature below has the
        /// same signature, so the two can be called the same way.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbSetFeature")]
        private static extern int UsbSetFeature(int device, short target, short index, short feature);

        [DllImport("SCommUSB.dll", EntryPoint = "UsbClearFeature")]
        private static extern int UsbClearFeature(int device, short target, short index, short feature);

        /// <summary>
        /// The descriptor goes both ways ([In, Out] with ref). Its current fields, including
        /// bLength and bDescriptorType, are sent to the native side, and the fields it fills come
        /// back in the caller's struct.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbGetDeviceDescriptor")]
        private static extern bool UsbGetDeviceDescriptor(IntPtr device, [In, Out] ref UsbDeviceDescriptor descriptor);

        /// <summary>
        /// Unlike UsbGetDeviceDescriptor, this identifies the device with an int and reports
        /// through an int result rather than a bool.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbGetConfigurationDescriptor")]
	    private static extern int UsbGetConfigurationDescriptor(int device, int index, 
                                        ref ConfigurationDescriptor descriptor);

        /// <summary>
        /// langID is a 16-bit value passed straight to the native call; the string descriptor is
        /// filled through the ref argument.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbGetStringDescriptor")]
	    private static extern bool UsbGetStringDescriptor(IntPtr device, int index,
                                                    short langID, ref StringDescriptor stringDesc);

        /// <summary>
        /// Same export as the IntPtr UsbCancelIo above, but its result is kept as a raw int and not
        /// turned into a bool.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbCancelIo")]
        private static extern int UsbCancelIo(int device);
    
        /// <summary>
        /// This and UsbSetDeviceTimeoutHandler return void, so a caller cannot see whether the
        /// native side accepted the value.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbSetDeviceTimeoutPeriod")]
        private static extern void UsbSetDeviceTimeoutPeriod(int device, int msecTimeout);

        [DllImport("SCommUSB.dll", EntryPoint = "UsbSetDeviceTimeoutHandler")]
        private static extern void UsbSetDeviceTimeoutHandler(int device, int timeoutHandler);

        [DllImport("SCommUSB.dll", EntryPoint = "UsbDefaultTimeoutHandler")]
        private static extern int UsbDefaultTimeoutHandler(int device);

        /// <summary>
        /// Acquire and release are separate calls and nothing in this class pairs them, so a caller
        /// that acquires the lock has to call ReleaseConfigLock itself.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbAcquireConfigLock")]
        private static extern int UsbAcquireConfigLock(int device);

        [DllImport("SCommUSB.dll", EntryPoint = "UsbReleaseConfigLock")]
        private static extern int UsbReleaseConfigLock(int device);

        /// <summary>
        /// Five results come back through ref ints. Each points at one caller variable, and its
        /// value before the call is also visible to the native side. The bool result reports
        /// success.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbGetSelectedConfiguration")]
	    private static extern bool UsbGetSelectedConfiguration(int device, ref int configured, 
		    ref int configNum,  ref int numInterfaces, ref int interfaceNums, ref int altNums);

        /// <summary>
        /// UsbSelectConfiguration below takes only the device. The configuration number and
        /// interface choices are passed through this call.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbPreSelectConfiguration")]
        private static extern int UsbPreSelectConfiguration(int device, int configNum, int numInterfaces, 
		                                            ref int interfaceNums, ref int altNums);

        [DllImport("SCommUSB.dll", EntryPoint = "UsbSelectConfiguration")]
        private static extern int UsbSelectConfiguration(int device);

        /// <summary>
        /// Takes the configuration, interface and alternate setting in one call and identifies the
        /// device by IntPtr rather than int.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbSelectSimpleConfiguration")]
        private static extern bool UsbSelectSimpleConfiguration(IntPtr device, 
					int configNum, int interfaceNum, int alternate);

        [DllImport("SCommUSB.dll", EntryPoint = "UsbIsochRead")]
	    private static extern int UsbIsochRead(int device, int iIndex, int endpoint, int flags,
		    IntPtr buffer, int cb, ref int pcbRet, int pol);

        [DllImport("SCommUSB.dll", EntryPoint = "UsbIsochWrite")]
	    private static extern int UsbIsochWrite(int device, int iIndex, int endpoint, 
		    int flags, IntPtr buffer, int cb, int pol);

        [DllImport("SCommUSB.dll", EntryPoint = "UsbEnableInterruptMonitoring")]
        private static extern int UsbEnableInterruptMonitoring(int device, int iIndex, 
					int endpoint, int bufferSize);

       [DllImport("SCommUSB.dll", EntryPoint = "UsbDisableInterruptMonitoring")]
        private static extern int UsbDisableInterruptMonitoring(int device, 
	    int iIndex, int endpoint);

        /// <summary>
        /// Takes the Overlapped by reference, the same type that UsbGetDeviceOverlapped below
        /// returns.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbReadInterruptData")]
        private static extern int UsbReadInterruptData(int device, int iIndex, int endpoint, 
					IntPtr buffer, int cb, ref Overlapped pol);

        [DllImport("SCommUSB.dll", EntryPoint = "UsbGetDeviceOverlapped")]
        private static extern Overlapped UsbGetDeviceOverlapped(IntPtr device, 
					int index);

        [DllImport("SCommUSB.dll", EntryPoint = "UsbVendorRead")]
        private static extern int UsbVendorRead(int device, int requestType, 
		    int recipient,  int request,  int value, int index,
		    IntPtr buffer, int cb, int pol);

        /// <summary>
        /// The only vendor request declared with an IntPtr device and a bool result; its last
        /// argument is a raw pointer, like the IntPtr forms of bulk transfer.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbVendorWrite")]
        private static extern bool UsbVendorWrite(IntPtr device, int requestType,
		    int recipient, int request, int value, int index,
		    IntPtr buffer, int cb, IntPtr pol);

        [DllImport("SCommUSB.dll", EntryPoint = "UsbGetDeviceHandle")]
        private static extern IntPtr UsbGetDeviceHandle(IntPtr device);

        /// <summary>
        /// The native side writes the name into the caller's StringBuilder, up to its capacity.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbGetDeviceNameVB")]
        private static extern void UsbGetDeviceNameVB(int device,  StringBuilder name);

        [DllImport("SCommUSB.dll", EntryPoint = "UsbSetIsochPacketSize")]
        private static extern int UsbSetIsochPacketSize(int device, int iIndex, int endpoint);

        /// <summary>
        /// Its IntPtr result has the type that the IntPtr device parameters of the other externs
        /// take, ConnectDevice and DeleteDevice among them.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbNewDevice")]
        private static extern IntPtr UsbNewDevice();

        /// <summary>
        /// No CharSet is given on any DllImport here, so name and every other string parameter are
        /// marshalled as ANSI strings in the system code page.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbConnectDevice")]
        private static extern bool UsbConnectDevice(IntPtr device, string name);

        /// <summary>
        /// Takes an iterator pointer, as do UsbGetDeviceName and UsbDeleteDeviceIterator. The bool
        /// result is all the caller gets back.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbNextDevice")]
        private static extern bool UsbNextDevice(IntPtr iterator);

        /// <summary>
        /// The returned native string belongs to the library, so GetDeviceName copies it and
        /// frees nothing.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbGetDeviceName")]
        private static extern IntPtr UsbGetDeviceName(IntPtr iterator);

        [DllImport("SCommUSB.dll", EntryPoint = "UsbDeleteDeviceIterator")]
        private static extern void UsbDeleteDeviceIterator(IntPtr iterator);

        /// <summary>
        /// LanverexUsbDriver calls this once, under a static lock, with its two key constants and
        /// IntPtr.Zero as reserved, and throws a UsbDriverException if it returns false.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbInitializeLibrary")]
        private static extern bool UsbInitializeLibrary(uint key0, uint key1, IntPtr reserved);

        [DllImport("SCommUSB.dll", EntryPoint = "UsbCleanupLibrary")]
        private static extern int UsbCleanupLibrary();

        [DllImport("SCommUSB.dll", EntryPoint = "UsbAssertionFailure")]
        private static extern void UsbAssertionFailure(string fileName, int lineNumber);

        /// <summary>
        /// AbstractDriver.NewDeviceIterator treats an IntPtr.Zero result as failure and throws
        /// UsbDriverException. It wraps any other value in a DeviceIterator together with the
        /// driver.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbNewDeviceIterator")]
        private static extern IntPtr UsbNewDeviceIterator(string filterName);

        /// <summary>
        /// Takes the configuration descriptor by reference and returns an int. The interface and
        /// endpoint calls below take int descriptor arguments.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbGetFirstInterfaceDescriptor")]
        private static extern int UsbGetFirstInterfaceDescriptor(ref ConfigurationDescriptor configDescriptor);

        [DllImport("SCommUSB.dll", EntryPoint = "UsbGetNextInterfaceDescriptor")]
        private static extern int UsbGetNextInterfaceDescriptor(int configDescriptor, int interfaceDescriptor);

        [DllImport("SCommUSB.dll", EntryPoint = "UsbGetFirstEndpointDescriptor")]
        private static extern int UsbGetFirstEndpointDescriptor(int interfaceDescriptor);

        /// <summary>
        /// Both version numbers come back through ref ints; there is no return value to check.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbGetVersion")]
        private static extern void UsbGetVersion(ref int libVersion, ref int driverVersion);

        /// <summary>
        /// name goes in; the native side writes the friendly name into the caller's StringBuilder.
        /// </summary>
        [DllImport("SCommUSB.dll", EntryPoint = "UsbGetFriendlyName")]
        private static extern int UsbGetFriendlyName(string name, StringBuilder friendlyName);

        /// <summary>
        /// <see cref="INativeWrapper.DeleteDevice"/>.
        /// </summary>
        public void DeleteDevice(IntPtr device)
        {
            // Each public method from here on calls the extern with the same name plus the Usb
            // prefix, with the arguments in the same order. No checks or logging happen in
            // between.
            UsbDeleteDevice(device);
        }

        /// <summary>
        /// <see cref="INativeWrapper.BulkRead(IntPtr,uint,uint,uint,IntPtr,uint,ref uint, IntPtr)" />
        /// </summary>
        public bool BulkRead(IntPtr device, uint iIndex, uint endpoint,
          	                uint flags, IntPtr buffer, uint cb,
                            ref uint cbRet, IntPtr ovl)
        {
            // Passing IntPtr.Zero for ovl hands a null pointer to the native side, because this
            // overload sends the pointer value as given.
            return UsbBulkRead(device, iIndex, endpoint, flags, buffer, cb, ref cbRet, ovl);
        }

        /// <summary>
        /// <see cref="INativeWrapper.BulkRead(IntPtr, uint, uint, uint, IntPtr, uint, ref uint, ref Overlapped)"/>
        /// </summary>
        public bool BulkRead(IntPtr device, uint iIndex, uint endpoint,
                                                    uint flags, IntPtr buffer, uint cb,
                                                    ref uint cbRet, ref Overlapped ovl)
        {
            // ref ovl passes the caller's own variable through to the extern, so changes made by
            // the native call end up in it.
            return UsbBulkRead(device, iIndex, endpoint, flags, buffer, cb, ref cbRet, ref ovl);
        }

        /// <summary>
        /// <see cref="INativeWrapper.BulkWrite(IntPtr, uint, uint, uint, IntPtr, uint, IntPtr)"/>
        /// </summary>
        public bool BulkWrite(IntPtr device, uint iIndex, uint endpoint,
	                                        uint flags, IntPtr buffer, uint cb, IntPtr ovl)
        {
            return UsbBulkWrite(device, iIndex, endpoint, flags, buffer, cb, ovl);
        }

        /// <summary>
        /// <see cref="INativeWrapper.BulkWrite(IntPtr, uint, uint, uint, IntPtr, uint, ref Overlapped)"/>
        /// </summary>
        public bool BulkWrite(IntPtr device, uint iIndex, uint endpoint,
	                                        uint flags, IntPtr buffer, uint cb, ref Overlapped ovl)
        {
            return UsbBulkWrite(device, iIndex, endpoint, flags, buffer, cb, ref ovl);
        }

        /// <summary>
        /// <see cref="INativeWrapper.CancelIo(IntPtr)"/>
        /// </summary>
        public bool CancelIo(IntPtr device)
        {
            // Chosen when the argument is an IntPtr. The int overload below reaches the same
            // native export.
            return UsbCancelIo(device);
        }

        /// <summary>
        /// <see cref="INativeWrapper.ResetEndpoint(int, int, int)"/>
        /// </summary>
        public int ResetEndpoint(int device, int iIndex, int endpoint)
        {
            return UsbResetEndpoint(device, iIndex, endpoint);
        }

        /// <summary>
        /// <see cref="INativeWrapper.ResetDevice(IntPtr)"/>
        /// </summary>
        public bool ResetDevice(IntPtr device)
        {
            return UsbResetDevice(device);
        }

        /// <summary>
        /// <see cref="INativeWrapper.SetFeature(int, short, short, short)"/>
        /// </summary>
        public int SetFeature(int device, short target, short index, short feature)
        {
            return UsbSetFeature(device, target, index, feature);
        }

        /// <summary>
        /// <see cref="INativeWrapper.ClearFeature(int, short, short, short)"/>
        /// </summary>
        public int ClearFeature(int device, short target, short index, short feature)
        {
            return UsbClearFeature(device, target, index, feature);
        }

        /// <summary>
        /// <see cref="INativeWrapper.GetDeviceDescriptor(IntPtr, ref UsbDeviceDescriptor)"/>
        /// </summary>
        public bool GetDeviceDescriptor(IntPtr device, ref UsbDeviceDescriptor descriptor)
        {
            return UsbGetDeviceDescriptor(device, ref descriptor);
        }

        /// <summary>
        /// <see cref="INativeWrapper.GetConfigurationDescriptor"/>
        /// </summary>
        public int GetConfigurationDescriptor(int device, int index, 
                                        ref ConfigurationDescriptor descriptor)
        {
            return UsbGetConfigurationDescriptor(device, index, ref descriptor);
        }

        /// <summary>
        /// <see cref="INativeWrapper.GetStringDescriptor"/>
        /// </summary>
        public bool GetStringDescriptor(IntPtr device, int index,
                                                    short langID, ref StringDescriptor stringDesc)
        {
            return UsbGetStringDescriptor(device, index, langID, ref stringDesc);
        }

        /// <summary>
        /// <see cref="INativeWrapper.CancelIo(int)"/>
        /// </summary>
        public int CancelIo(int device)
        {
            // Chosen when the argument is an int. The native int result is returned without
            // conversion to bool.
            return UsbCancelIo(device);
        }
    
        /// <summary>
        /// <see cref="INativeWrapper.SetDeviceTimeoutPeriod(int, int)"/>
        /// </summary>
        public void SetDeviceTimeoutPeriod(int device, int msecTimeout)
        {
            UsbSetDeviceTimeoutPeriod(device, msecTimeout);
        }

        /// <summary>
        /// <see cref="INativeWrapper.SetDeviceTimeoutHandler(int, int)"/>
        /// </summary>
        public void SetDeviceTimeoutHandler(int device, int timeoutHandler)
        {
            UsbSetDeviceTimeoutHandler(device, timeoutHandler);
        }

        /// <summary>
        /// <see cref="INativeWrapper.DefaultTimeoutHandler(int)"/>
        /// </summary>
        public int DefaultTimeoutHandler(int device)
        {
            return UsbDefaultTimeoutHandler(device);
        }

        /// <summary>
        /// <see cref="INativeWrapper.AcquireConfigLock(int)"/>
        /// </summary>
        public int AcquireConfigLock(int device)
        {
            return UsbAcquireConfigLock(device);
        }

        /// <summary>
        /// <see cref="INativeWrapper.ReleaseConfigLock(int)"/>
        /// </summary>
        public int ReleaseConfigLock(int device)
        {
            return UsbReleaseConfigLock(device);
        }

        /// <summary>
        /// <see cref="INativeWrapper.GetSelectedConfiguration(int,ref int, ref int, ref int, ref int, ref int)"/>
        /// </summary>
        public bool GetSelectedConfiguration(int device, ref int configured,
		    ref int configNum,  ref int numInterfaces, ref int interfaceNums, ref int altNums)
        {
            // The five ref parameters are forwarded as ref, so the native call writes straight
            // into the caller's variables.
            return UsbGetSelectedConfiguration(device, ref  configured, 
            ref configNum, ref numInterfaces, ref interfaceNums, ref altNums);
        }

        /// <summary>
        /// <see cref="INativeWrapper.PreSelectConfiguration(int,int, int, ref int, ref int)"/>
        /// </summary>
        public int PreSelectConfiguration(int device, int configNum, int numInterfaces, 
		                                            ref int interfaceNums, ref int altNums)
        {
            return UsbPreSelectConfiguration(device, configNum, numInterfaces, ref interfaceNums, ref altNums);
        }

        /// <summary>
        /// <see cref="INativeWrapper.SelectConfiguration(int)"/>
        /// </summary>
        public int SelectConfiguration(int device)
        {
            return UsbSelectConfiguration(device);
        }

        /// <summary>
        /// <see cref="INativeWrapper.SelectSimpleConfiguration(IntPtr, int, int, int)"/>
        /// </summary>
        public bool SelectSimpleConfiguration(IntPtr device, 
					int configNum, int interfaceNum, int alternate)
        {
            return UsbSelectSimpleConfiguration(device, configNum, interfaceNum, alternate);
        }

        /// <summary>
        /// <see cref="INativeWrapper.IsochRead(int,int,int,int,ref IntPtr,int,ref int,int)"/>
        /// </summary>
        public int IsochRead(int device, int iIndex, int endpoint, int flags,
		    ref IntPtr buffer, int cb, ref int pcbRet, int pol)
        {
            return UsbIsochRead(device, iIndex, endpoint, flags, buffer, cb, ref pcbRet, pol);
        }

        /// <summary>
        /// <see cref="INativeWrapper.IsochWrite(int,int,int,int,ref IntPtr,int,int)"/>
        /// </summary>
        public int IsochWrite(int device, int iIndex, int endpoint, 
		    int flags, ref IntPtr buffer, int cb, int pol)
        {
            return UsbIsochWrite(device, iIndex, endpoint, flags, buffer, cb, pol);
        }

        /// <summary>
        /// <see cref="INativeWrapper.EnableInterruptMonitoring(int,int,int,int)"/>
        /// </summary>
        public int EnableInterruptMonitoring(int device, int iIndex, 
					int endpoint, int bufferSize)
        {
            return UsbEnableInterruptMonitoring(device, iIndex, endpoint, bufferSize);
        }

        /// <summary>
        /// <see cref="INativeWrapper.DisableInterruptMonitoring(int,int,int)"/>
        /// </summary>
        public int DisableInterruptMonitoring(int device, 
	    int iIndex, int endpoint)
        {
            return UsbDisableInterruptMonitoring(device, iIndex, endpoint);
        }

        /// <summary>
        /// <see cref="INativeWrapper.ReadInterruptData(int,int,int,ref IntPtr,int,ref Overlapped)"/>
        /// </summary>
        public int ReadInterruptData(int device, int iIndex, int endpoint, 
					ref IntPtr buffer, int cb, ref Overlapped pol)
        {
            return UsbReadInterruptData(device, iIndex, endpoint, buffer, cb, ref pol);
        }

        /// <summary>
        /// <see cref="INativeWrapper.GetDeviceOverlapped(IntPtr, int)"/>
        /// </summary>
        public Overlapped GetDeviceOverlapped(IntPtr device, 
					int index)
        {
            return UsbGetDeviceOverlapped(device, index);
        }

        /// <summary>
        /// <see cref="INativeWrapper.VendorRead(int,int,int,int,int,int,ref IntPtr,int,int)"/>
        /// </summary>
        public int VendorRead(int device, int requestType, 
		    int recipient,  int request,  int value, int index,
		    ref IntPtr buffer, int cb, int pol)
        {
            return UsbVendorRead(device, requestType, recipient, request, value, index, buffer, cb, pol);
        }

        /// <summary>
        /// <see cref="INativeWrapper.VendorWrite(IntPtr,int,int,int,int,int,IntPtr,int,IntPtr)"/>
        /// </summary>
        public bool VendorWrite(IntPtr device, int requestType,
		    int recipient, int request, int value, int index,
		    IntPtr buffer, int cb, IntPtr pol)
        {
            return UsbVendorWrite(device, requestType, recipient, request, value, index, buffer, cb, pol);
        }

        /// <summary>
        /// <see cref="INativeWrapper.GetDeviceHandle(IntPtr)"/>
        /// </summary>
        public IntPtr GetDeviceHandle(IntPtr device)
        {
            return UsbGetDeviceHandle(device);
        }

        /// <summary>
        /// <see cref="INativeWrapper.GetDeviceNameVB"/>
        /// </summary>
        public void GetDeviceNameVB(int device,  StringBuilder name)
        {
            // The native side writes into the StringBuilder only up to its capacity. One created
            // with new StringBuilder() has a capacity of 16, so a longer name needs a larger
            // capacity set before the call.
            UsbGetDeviceNameVB(device, name);
        }

        /// <summary>
        /// <see cref="INativeWrapper.SetIsochPacketSize"/>
        /// </summary>
        public int SetIsochPacketSize(int device, int iIndex, int endpoint)
        {
            return UsbSetIsochPacketSize(device, iIndex, endpoint);
        }

        /// <summary>
        /// <see cref="INativeWrapper.NewDevice"/>
        /// </summary>
        public IntPtr NewDevice()
        {
            // The pointer is returned with no check, so an IntPtr.Zero result reaches the caller
            // unchanged.
            return UsbNewDevice();
        }

        /// <summary>
        /// <see cref="INativeWrapper.ConnectDevice"/>
        /// </summary>
        public bool ConnectDevice(IntPtr device, string name)
        {
            // A null name is marshalled as a null pointer, the standard P/Invoke handling of a
            // null string.
            return UsbConnectDevice(device, name);
        }

        /// <summary>
        /// <see cref="INativeWrapper.NextDevice"/>
        /// </summary>
        public bool NextDevice(IntPtr iterator)
        {
            return UsbNextDevice(iterator);
        }

        /// <summary>
        /// <see cref="INativeWrapper.GetDeviceName"/>
        /// </summary>
        public string GetDeviceName(IntPtr iterator)
        {
            // Marshal.PtrToStringAnsi returns null when the native pointer is IntPtr.Zero.
            // Otherwise it reads ANSI bytes up to the first zero byte into a new managed string.
            return Marshal.PtrToStringAnsi(UsbGetDeviceName(iterator));
        }

        /// <summary>
        /// <see cref="INativeWrapper.DeleteDeviceIterator"/>
        /// </summary>
        public void DeleteDeviceIterator(IntPtr iterator)
        {
            UsbDeleteDeviceIterator(iterator);
        }

        /// <summary>
        /// <see cref="INativeWrapper.InitializeLibrary"/>
        /// </summary>
        public bool InitializeLibrary(uint key0, uint key1, IntPtr reserved)
        {
            // Returns the native bool without acting on it. Any reaction to false is left to the
            // caller, which is LanverexUsbDriver here.
            return UsbInitializeLibrary(key0, key1, reserved);
        }

        /// <summary>
        /// <see cref="INativeWrapper.CleanupLibrary"/>
        /// </summary>
        public int CleanupLibrary()
        {
            return UsbCleanupLibrary();
        }

        /// <summary>
        /// <see cref="INativeWrapper.AssertionFailure"/>
        /// </summary>
        public void AssertionFailure(string fileName, int lineNumber)
        {
            UsbAssertionFailure(fileName, lineNumber);
        }

        /// <summary>
        /// <see cref="INativeWrapper.NewDeviceIterator"/>
        /// </summary>
        public IntPtr NewDeviceIterator(string filterName)
        {
            // A null filterName is sent as a null pointer. Any other string is converted to ANSI
            // first.
            return UsbNewDeviceIterator(filterName);
        }

        /// <summary>
        /// <see cref="INativeWrapper.GetFirstInterfaceDescriptor"/>
        /// </summary>
        public int GetFirstInterfaceDescriptor(ref ConfigurationDescriptor configDescriptor)
        {
            return UsbGetFirstInterfaceDescriptor(ref configDescriptor);
        }

        /// <summary>
        /// <see cref="INativeWrapper.GetNextInterfaceDescriptor"/>
        /// </summary>
        public int GetNextInterfaceDescriptor(int configDescriptor, int interfaceDescriptor)
        {
            return UsbGetNextInterfaceDescriptor(configDescriptor, interfaceDescriptor);
        }

        /// <summary>
        /// <see cref="INativeWrapper.GetFirstEndpointDescriptor"/>
        /// </summary>
        public int GetFirstEndpointDescriptor(int interfaceDescriptor)
        {
            return UsbGetFirstEndpointDescriptor(interfaceDescriptor);
        }

        /// <summary>
        /// <see cref="INativeWrapper.GetVersion"/>
        /// </summary>
        public void GetVersion(ref int libVersion, ref int driverVersion)
        {
            UsbGetVersion(ref libVersion, ref driverVersion);
        }

        /// <summary>
        /// <see cref="INativeWrapper.GetFriendlyName"/>.
        /// </summary>
        public int GetFriendlyName(string name, StringBuilder friendlyName)
        {
            // name is converted to ANSI on the way in. As with GetDeviceNameVB, friendlyName needs
            // enough capacity before the call, and the int result is returned unchanged.
            return UsbGetFriendlyName(name, friendlyName);
        }
    }
}
