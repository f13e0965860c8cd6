namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    using System;
    using System.Collections.Specialized;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using ElveRo.CALLAREL.Utils.Logging;

    /// <summary>
    /// A channel over an accepted, connected socket, so it is Ready as soon as it is made.
    /// Properties hold the remote end as "RemoteAddress" and "RemotePort", so a matcher can tell
    /// units apart by host.
    /// </summary>
    public class SocketChannel : ALoggable, IChannel, IUsable
    {
        private static int lastID;

        public event ChannelStateChangedHandler StateChanged;

        private readonly object syncRoot = new object();
        private readonly Socket socket;
        private readonly int id;
        private readonly DateTime connectTime;
        private readonly NameValueCollection properties = new NameValueCollection();
        private ChannelState state = ChannelState.Ready;
        private ChannelSettings currentSettings;
        private bool isInUse;
        /// <summary>
        /// When the channel was made or last returned; idle time is counted from here.
        /// </summary>
        private DateTime idleSince;

        public SocketChannel(Socket socket)
        {
            if (socket == null)
                throw new ArgumentNullException("socket");

            this.socket = socket;
            id = Interlocked.Increment(ref lastID);
            connectTime = DateTime.Now;
            idleSince = DateTime.UtcNow;

            IPEndPoint remote = socket.RemoteEndPoint as IPEndPoint;
            if (remote != null)
            {
                properties["RemoteAddress"] = remote.Address.ToString();
                properties["RemotePort"] = remote.Port.ToString();
            }
            Log(LogMessageType.Debug, "Channel #{0} connected from {1}.", id, remote);
        }

        public int ID
        {
            get { return id; }
        }

        public ChannelState State
        {
            get { return state; }
        }

        /// <summary>
        /// This channel never goes to Error, so there is no message.
        /// </summary>
        public string ErrorMessage
        {
            get { return null; }
        }

        public NameValueCollection Properties
        {
            get { return properties; }
        }

        public DateTime ConnectTime
        {
            get { return connectTime; }
        }

        public ChannelSettings CurrentSettings
        {
            get { return currentSettings; }
        }

        public bool HasChannelProvidedSettings
        {
            get { return false; }
        }

        public ChannelSettings ChannelProvidedSettings
        {
            get { return null; }
        }

        /// <summary>
        /// True while in use; otherwise false once the channel is no longer Ready, the peer has
        /// closed the connection, or it has been idle longer than CurrentSettings allow.
        /// </summary>
        public bool IsAlive
        {
            get
            {
                lock (syncRoot)
                {
                    if (isInUse)
                        return true;
                    if (state != ChannelState.Ready || IsPeerGone())
                        return false;

                    int limit = (currentSettings == null) ? 0 : currentSettings.IdleTimeout;
                    return limit == 0 || (DateTime.UtcNow - idleSince).TotalMilliseconds <= limit;
                }
            }
        }

        /// <summary>
        /// Setting true on a channel that is no longer Ready throws; setting false restarts the
        /// idle time.
        /// </summary>
        bool IUsable.IsInUse
        {
            get { return isInUse; }
            set
            {
                lock (syncRoot)
                {
                    if (value && state != ChannelState.Ready)
                        throw new InvalidOperationException("Channel #" + id + " is not ready.");
                    if (!value)
                        idleSince = DateTime.UtcNow;
                    isInUse = value;
                }
            }
        }

        public void ApplySettings(ChannelSettings settings)
        {
            currentSettings = settings;
        }

        /// <summary>
        /// A new stream at each call; it does not own the socket, so closing it leaves the channel
        /// open.
        /// </summary>
        public Stream GetStream()
        {
            return new NetworkStream(socket, false);
        }

        public void Close()
        {
            lock (syncRoot)
            {
                if (state == ChannelState.Closed)
                    return;
                state = ChannelState.Closed;
            }
            socket.Close();
            Log(LogMessageType.Debug, "Channel #{0} closed.", id);

            ChannelStateChangedHandler h = StateChanged;
            if (h != null)
                h(this, ChannelState.Closed);
        }

        public override string ToString()
        {
            return "#" + id + " (" + properties["RemoteAddress"] + ")";
        }

        /// <summary>
        /// A socket that reads as readable with nothing to read has been closed by its peer.
        /// </summary>
        private bool IsPeerGone()
        {
            try
            {
                return socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0;
            }
            catch (SocketException)
            {
                return true;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
        }
    }
}
