// Stands in for DriverXDriver and LanverexUsbDriver, whose vendor libraries and keys are not
// here: a driver whose native wrapper is the simulated XX7 reader.
using ElveRo.CALLAREL.Utils.Comm.UsbDriver;

namespace ElveRo.CALLAREL.Utils.Stubs
{
    /// <summary>
    /// A driver over its own <see cref="SimulatedXx7Reader"/>. It needs no library key.
    /// </summary>
    public class SimulatedXx7Driver : AbstractDriver
    {
        private readonly SimulatedXx7Reader reader = new SimulatedXx7Reader();

        protected override INativeWrapper GetNativeWrapper()
        {
            return reader;
        }
    }
}
