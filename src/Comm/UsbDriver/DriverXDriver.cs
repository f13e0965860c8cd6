using System;

namespace ElveRo.CALLAREL.Utils.Comm.UsbDriver
{
	public class DriverXDriver : AbstractDriver
	{
		private const uint LANVEREX_KEY0 = 0x00000000u; // placeholder: library key
		private const uint LANVEREX_KEY1 = 0x00000000u; // placeholder: library key
		
		private static readonly Object staticLock = new Object ();
		private static DriverXWrapper wrapper;
		
		/*
		 * Initializes the driver dll on first use. This needs to be done only once in a program.
		 */
		protected override INativeWrapper GetNativeWrapper ()
		{
			bool connected;		
		
			// The static lock means concurrent first calls from any instance load the library only
			// once.
			lock(staticLock) 
			{
				if( wrapper == null )
				{
					try
					{
						// The wrapper is kept only once initialization succeeded, so a failed
						// first call is tried again, key check included, on the next one.
		  				DriverXWrapper newWrapper = new DriverXWrapper();
						connected = newWrapper.InitializeLibrary(LANVEREX_KEY0, LANVEREX_KEY1, IntPtr.Zero);
		   				if( !connected )
		   					throw new Exception("Error initializing DriverX USB library.");
						wrapper = newWrapper;
					}
					catch(Exception e)
					{
						// Any failure, including a false result from InitializeLibrary, surfaces
						// as UsbDriverException with the cause as the inner exception.
						throw new UsbDriverException("Error loading DriverX USB library.", e);
					}
				}
				return wrapper;
			}
		}		
	} 
}
