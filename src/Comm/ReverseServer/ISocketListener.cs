namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// um, not really a port listener. it is bound to a port and given connType (which we refer to as protocol).
    /// </summary>
    public interface ISocketListener
    {
        /// <summary>
        /// Address and Port together name the endpoint the listener is bound to.
        /// </summary>
        IPAddress Address { get; set; }

        int Port { get; set; }

        void Start();

        void Stop();
    }
}
