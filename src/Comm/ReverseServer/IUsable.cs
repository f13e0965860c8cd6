/*
 * Internal IsInUse flag, as described by IRemoteUnit's GetChannelExclusively and ReturnChannel.
 */
namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    internal interface IUsable
    {
        bool IsInUse { get; set; }
    }
}
