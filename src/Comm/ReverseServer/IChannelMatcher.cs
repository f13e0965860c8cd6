/*
 * Predicate on a channel, used as lookup criteria by remote units, channel managers and settings
 * managers.
 */
namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    public interface IChannelMatcher
    {
        bool IsMatch(IChannel channel);
    }
}
