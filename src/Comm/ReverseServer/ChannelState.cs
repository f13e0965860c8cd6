/*
 * Four lifecycle states an IChannel reports through its State property and StateChanged event.
 */
namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    public enum ChannelState
    {
        Initializing,
        Ready,
        Error,
        Closed
    }
}
