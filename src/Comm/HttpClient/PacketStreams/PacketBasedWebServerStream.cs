using System;
using System.IO;
using System.Threading;
using ElveRo.CALLAREL.Utils.Comm.HttpClient.PacketStreams;

namespace ElveRo.CALLAREL.Utils.Comm.PacketStreams
{
    /// <summary>
    /// Stream over an IPacketConnection that carries one HTTP request and its response. Written
    /// bytes are collected and sent in packets of MaxPacketSize; RequestComplete sends the rest as
    /// the last packet. Reads wait for that, then return the response packets' data up to the last
    /// packet, then 0.
    /// </summary>
    public class PacketBasedWebServerStream : Stream
    {
        private readonly IPacketConnection connection;
        /// <summary>
        /// Guards the fields below between the writing and the reading thread.
        /// </summary>
        private readonly object syncRoot = new object();
        private readonly MemoryStream pending = new MemoryStream();
        private bool requestStarted;
        private bool requestComplete;
        private bool responseComplete;
        private bool closed;
        /// <summary>
        /// A failure while RequestComplete sent the last packet, thrown by the next read.
        /// </summary>
        private Exception sendError;

        private byte[] packet = new byte[0];
        private int packetPos;

        public PacketBasedWebServerStream(IPacketConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
            this.connection = connection;
        }

        public override bool CanRead { get { return !closed; } }

        public override bool CanSeek { get { return false; } }

        public override bool CanWrite { get { return !closed; } }

        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Collects the bytes of the request. Full packets go out as soon as more data follows
        /// them, so the last packet is never empty.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (syncRoot)
            {
                CheckNotClosed();
                if (requestComplete)
                    throw new InvalidOperationException("The request is already complete.");
                StartRequest();
                pending.Write(buffer, offset, count);

                int max = connection.MaxPacketSize;
                if (pending.Length <= max)
                    return;
                byte[] data = pending.ToArray();
                int sent = 0;
                while (data.Length - sent > max)
                {
                    byte[] part = new byte[max];
                    Array.Copy(data, sent, part, 0, max);
                    sent += max;
                    connection.SendRequestPacket(part, false);
                }
                pending.SetLength(0);
                pending.Write(data, sent, data.Length - sent);
            }
        }

        /// <summary>
        /// Sends what remains of the request as its last packet and lets the reads go on. A
        /// failure is kept and thrown from the read that waits for the response.
        /// </summary>
        public void RequestComplete()
        {
            lock (syncRoot)
            {
                if (requestComplete || closed)
                    return;
                requestComplete = true;
                try
                {
                    StartRequest();
                    connection.SendRequestPacket(pending.ToArray(), true);
                }
                catch (Exception e)
                {
                    sendError = e;
                }
                pending.SetLength(0);
                Monitor.PulseAll(syncRoot);
            }
        }

        /// <summary>
        /// Waits until the request is complete, then returns data of the response packets; 0
        /// once the last packet has been read.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (syncRoot)
            {
                while (!requestComplete && !closed)
                    Monitor.Wait(syncRoot);
                CheckNotClosed();
                if (sendError != null)
                    throw new IOException("Sending the request failed (" + sendError.Message + ").", sendError);
            }

            // Only this thread reads packets once the request is complete.
            while (packetPos >= packet.Length)
            {
                if (responseComplete)
                    return 0;
                bool last;
                packet = connection.GetResponsePacket(out last);
                packetPos = 0;
                if (last)
                {
                    lock (syncRoot)
                    {
                        responseComplete = true;
                    }
                }
            }

            int n = Math.Min(count, packet.Length - packetPos);
            Array.Copy(packet, packetPos, buffer, offset, n);
            packetPos += n;
            return n;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Closing a request whose response is not complete sends an abort to the other side.
        /// A read still waiting then throws ObjectDisposedException.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            bool abort;
            lock (syncRoot)
            {
                if (closed)
                    return;
                closed = true;
                abort = requestStarted && !responseComplete;
                Monitor.PulseAll(syncRoot);
            }
            try
            {
                if (abort)
                    connection.SendAbort();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private void StartRequest()
        {
            if (requestStarted)
                return;
            connection.StartNewRequest();
            requestStarted = true;
        }

        private void CheckNotClosed()
        {
            if (closed)
                throw new ObjectDisposedException(GetType().Name);
        }
    }
}
