/*
 * Strategy that picks one IChannel out of a given array of candidates.
 */
namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    public interface IChannelChooser
    {
        IChannel Choose(IChannel[] from);
    }
}
