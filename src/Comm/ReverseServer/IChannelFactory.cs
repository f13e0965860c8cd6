/*
 * Creates an IChannel for a given client Socket from System.Net.Sockets.
 */
namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    using System.Net.Sockets;

    public interface IChannelFactory
    {
        IChannel CreateChannel(Socket client);
    }
}
