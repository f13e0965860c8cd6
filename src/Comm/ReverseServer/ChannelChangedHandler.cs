/*
 * Signature of IChannelManager.ChannelChanged, passing the affected channel and its ChannelState.
 */
namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    public delegate void ChannelChangedHandler(IChannel channel, ChannelState state);
}
