namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    using System.Net.Sockets;

    /// <summary>
    /// Wraps each accepted socket in a SocketChannel.
    /// </summary>
    public class SocketChannelFactory : IChannelFactory
    {
        public IChannel CreateChannel(Socket client)
        {
            return new SocketChannel(client);
        }
    }
}
