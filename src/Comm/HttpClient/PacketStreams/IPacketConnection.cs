namespace ElveRo.CALLAREL.Utils.Comm.HttpClient.PacketStreams
{
    using System;

    /// <summary>
    /// Packet transport beneath the HTTP client. A request goes out as packets no larger than
    /// MaxPacketSize, with the last one flagged. The response is read back packet by packet until
    /// lastPacketReceived is set.
    /// </summary>
    public interface IPacketConnection : IDisposable
    {
        /// <summary>
        /// Maximum number of bytes allowed per each request/response packet.
        /// </summary>
        int MaxPacketSize { get; }

        /// <summary>
        /// Resets states automatically after finished a pair of request/response.
        /// </summary>
        void StartNewRequest();

        /// <summary>
        /// Sends a packet of data to remote server. 
        /// </summary>
        void SendRequestPacket(byte[] data, bool isLastPacketOfRequest);

        /// <summary>
        /// Gets a packet of data from remote server.
        /// </summary>
        byte[] GetResponsePacket(out bool lastPacketReceived);

        /// <summary>
        /// If for some reason from the clients the resuest cancelled and no need to stay in the channel 
        /// this method can be used to send abort to the other side. So the connection can be get ready for 
        /// new requests.
        /// </summary>
        void SendAbort();
    }
}
