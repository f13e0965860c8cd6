/*
 * Signature of IChannel.StateChanged, passing the sending channel and its new state.
 */
namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    public delegate void ChannelStateChangedHandler(IChannel sender, ChannelState state);
}
