/*
 * Exercises PacketBasedWebServerStream over a recording IPacketConnection with a four-byte packet
 * size. One test checks that writes are gathered into full packets, with the final one flagged as
 * last by RequestComplete. It also checks that reads join the response packets up to the last one.
 * The other test goes through AsyncStreamAdapter. It checks that a read waits for the request to
 * finish, that a failed last send surfaces from that read, and that closing with no response
 * aborts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ElveRo.CALLAREL.Utils.Comm.HttpClient.PacketStreams;
using ElveRo.CALLAREL.Utils.Comm.PacketStreams;
using ElveRo.CALLAREL.Utils.IO;
using Xunit;

namespace ElveRo.CALLAREL.Utils.Tests.UsbDriver
{
    public class PacketStreamTests
    {
        /// <summary>
        /// Packets of four bytes; records the calls and answers with the given packets.
        /// </summary>
        private class RecordingConnection : IPacketConnection
        {
            public readonly List<string> Calls = new List<string>();
            public readonly Queue<string> Answer = new Queue<string>();
            public bool FailSend;

            public int MaxPacketSize { get { return 4; } }

            public void StartNewRequest() { Calls.Add("start"); }

            public void SendRequestPacket(byte[] data, bool isLastPacketOfRequest)
            {
                if (FailSend)
                    throw new IOException("device gone");
                Calls.Add(Encoding.ASCII.GetString(data) + (isLastPacketOfRequest ? " last" : ""));
            }

            public byte[] GetResponsePacket(out bool lastPacketReceived)
            {
                string packet = Answer.Dequeue();
                // Answers in queue order, and the packet that empties the queue is reported as the
                // last one.
                lastPacketReceived = Answer.Count == 0;
                return Encoding.ASCII.GetBytes(packet);
            }

            public void SendAbort() { Calls.Add("abort"); }

            public void Dispose() { }
        }

        private static void Write(Stream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        [Fact]
        public void RequestGoesOutInFullPacketsAndTheResponseEndsAtItsLastPacket()
        {
            RecordingConnection con = new RecordingConnection();
            con.Answer.Enqueue("HT");
            // An empty middle packet must not end the response early.
            con.Answer.Enqueue("");
            con.Answer.Enqueue("TP!");
            PacketBasedWebServerStream ps = new PacketBasedWebServerStream(con);
            // Three bytes, then five, go out as four-byte packets regardless of write boundaries.
            // "efgh" is held back until RequestComplete marks it last.
            Write(ps, "abc");
            Write(ps, "defgh");
            ps.RequestComplete();
            Assert.Equal(new string[] { "start", "abcd", "efgh last" }, con.Calls.ToArray());

            Assert.Equal("HTTP!", new StreamReader(ps).ReadToEnd());
            // After the last packet, further reads return 0.
            Assert.Equal(0, ps.Read(new byte[8], 0, 8));
            ps.Close();
            // A finished exchange closes without an abort.
            Assert.DoesNotContain("abort", con.Calls);
        }

        [Fact]
        public void ReadWaitsWhileWritesGoOnAndThrowsTheFailedLastSend()
        {
            RecordingConnection con = new RecordingConnection();
            PacketBasedWebServerStream ps = new PacketBasedWebServerStream(con);
            AsyncStreamAdapter adapter = new AsyncStreamAdapter(ps);
            // The read starts before any request exists and must wait until the request is
            // complete.
            IAsyncResult read = adapter.BeginRead(new byte[16], 0, 16, null, null);
            byte[] data = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\n\r\n");
            IAsyncResult write = adapter.BeginWrite(data, 0, data.Length, null, null);
            Assert.True(write.AsyncWaitHandle.WaitOne(10000));
            adapter.EndWrite(write);
            // The written request alone does not release the read.
            Assert.False(read.IsCompleted);

            con.FailSend = true;
            // The final packet goes out in RequestComplete, and its IOException is delivered to
            // the waiting read's EndRead.
            ps.RequestComplete();
            Assert.True(read.AsyncWaitHandle.WaitOne(10000));
            Assert.Throws<IOException>(delegate { adapter.EndRead(read); });

            // The response never came: closing aborts the request.
            adapter.Close();
            Assert.Equal("abort", con.Calls[con.Calls.Count - 1]);
        }
    }
}
