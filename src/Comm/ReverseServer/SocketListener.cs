/*
 * Accepts TCP connections in the background and hands each one to the channel manager as a channel
 * made by the factory. Start binds and listens on Address and Port, then starts the first
 * asynchronous accept. Each OnAccept callback ends its accept, starts the next one while the same
 * socket is still current, and then adds the new channel. Stop clears listenSocket under the lock
 * and closes it, so the pending accept ends with an exception and no further accept is started.
 */
namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using ElveRo.CALLAREL.Utils.Logging;

    /// <summary>
    /// Accepts the connections of devices dialling in, in the background, and hands each through
    /// the channel factory to the channel manager.
    /// </summary>
    public class SocketListener : ALoggable, ISocketListener
    {
        private readonly object syncRoot = new object();
        private readonly IChannelFactory channelFactory;
        private readonly IChannelManager channelManager;
        private IPAddress address = IPAddress.Any;
        private int port;
        private Socket listenSocket;

        public SocketListener(IChannelFactory channelFactory, IChannelManager channelManager)
        {
            if (channelFactory == null)
                throw new ArgumentNullException("channelFactory");
            if (channelManager == null)
                throw new ArgumentNullException("channelManager");

            this.channelFactory = channelFactory;
            this.channelManager = channelManager;
        }

        /// <summary>
        /// IPAddress.Any unless set.
        /// </summary>
        public IPAddress Address
        {
            get { return address; }
            set { address = value; }
        }

        /// <summary>
        /// 0 binds a free port, which this then reads once started.
        /// </summary>
        public int Port
        {
            get { return port; }
            set { port = value; }
        }

        public void Start()
        {
            lock (syncRoot)
            {
                if (listenSocket != null)
                    throw new InvalidOperationException("Listener is already started.");

                // The address family follows Address, so an IPv6 address gets an IPv6 socket.
                Socket s = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    s.Bind(new IPEndPoint(address, port));
                    s.Listen(100);
                }
                catch
                {
                    s.Close();
                    throw;
                }
                // With port 0 the system picks a free port, and the port actually bound is stored
                // here, so Port is only meaningful after Start.
                port = ((IPEndPoint)s.LocalEndPoint).Port;
                listenSocket = s;
                Log(LogMessageType.Debug, "Listening on {0}:{1}.", address, port);
                s.BeginAccept(new AsyncCallback(OnAccept), s);
            }
        }

        /// <summary>
        /// Stops accepting; the channels already made stay with the manager.
        /// </summary>
        public void Stop()
        {
            Socket s;
            lock (syncRoot)
            {
                // The field is cleared under the lock before the socket closes, so a running
                // OnAccept sees listenSocket differ from its socket and starts no new accept.
                s = listenSocket;
                listenSocket = null;
            }
            if (s != null)
            {
                s.Close();
                Log(LogMessageType.Debug, "Stopped listening on {0}:{1}.", address, port);
            }
        }

        private void OnAccept(IAsyncResult ar)
        {
            Socket s = (Socket)ar.AsyncState;
            Socket client = null;
            try
            {
                client = s.EndAccept(ar);
            }
            catch (ObjectDisposedException)
            {
                return; // Stopped ---------------------------------------------------- EARLY EXIT
            }
            catch (SocketException e)
            {
                // A failed accept is only logged; client stays null, so accepting goes on but
                // nothing is added.
                Log(LogMessageType.Warning, "Accept failed: {0}", e.Message);
            }

            // The next accept is started before this connection is handed on.
            lock (syncRoot)
            {
                // Comparing with this callback's socket means that after a Stop and a new Start, a
                // callback from the old socket does not accept on it again.
                if (listenSocket == s)
                    s.BeginAccept(new AsyncCallback(OnAccept), s);
            }

            if (client == null)
                return;
            try
            {
                channelManager.AddChannel(channelFactory.CreateChannel(client));
            }
            catch (Exception e)
            {
                // If the factory or the manager throws, the accepted socket is closed here so it
                // is not left open without a channel.
                client.Close();
                Log(LogMessageType.Error, "Could not add the channel of an accepted connection: {0}", e);
            }
        }
    }
}
