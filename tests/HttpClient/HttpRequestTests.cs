/*
 * Tests HttpRequest against a server the test plays itself over a real loopback TCP connection.
 * Peer connects a client socket to a listener, hands the client end to the request as its
 * ServerStream, and reads and writes on the accepted end. Answer runs on a pool thread, so the
 * request can send and wait on the test thread while the server reads it, and its task returns the
 * request text for checks. ReadBytes, StartRead and ReadText read response bodies with a bounded
 * wait. The tests cover the blocking and callback-based calls, a response handed back after its
 * header, timeouts and cancel, and requests refused before they start.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ElveRo.CALLAREL.Utils.Comm.HttpClient;
using Xunit;

// Every wait on a task has a timeout, so blocking on it cannot hang a test.
#pragma warning disable xUnit1031

namespace ElveRo.CALLAREL.Utils.Tests.HttpClient
{
    public class HttpRequestTests
    {
        /// <summary>
        /// The server end of a loopback connection, played by the test; ClientStream is the
        /// request's ServerStream. Small socket buffers let a large body fill them.
        /// </summary>
        private class Peer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, which the constructor reads back from
            /// LocalEndpoint.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly TcpClient client = new TcpClient();
            private readonly TcpClient accepted;
            private readonly NetworkStream server;
            public readonly NetworkStream ClientStream;

            public Peer()
            {
                listener.Server.ReceiveBufferSize = 4096;
                listener.Start();
                client.SendBufferSize = 4096;
                // Connect returns once the kernel has completed the handshake with the listening
                // socket, so AcceptTcpClient on the same thread finds the connection waiting and
                // does not block.
                client.Connect(IPAddress.Loopback, ((IPEndPoint) listener.LocalEndpoint).Port);
                accepted = listener.AcceptTcpClient();
                server = accepted.GetStream();
                // A server read with nothing to read fails after 10 seconds, so Answer's task
                // cannot block forever.
                server.ReadTimeout = 10000;
                ClientStream = client.GetStream();
            }

            /// <summary>
            /// Reads the request (head, then Content-Length bytes of body); after delayMs sends
            /// reply. The task's result is the request as text.
            /// </summary>
            public Task<string> Answer(string reply, int delayMs)
            {
                return Task.Run(delegate
                {
                    StringBuilder sb = new StringBuilder();
                    // Reads one byte at a time so that nothing past the blank line that ends the
                    // head is consumed; each byte is taken as one character, which holds for an
                    // ASCII head.
                    while (!sb.ToString().EndsWith("\r\n\r\n"))
                        sb.Append((char) server.ReadByte());
                    // Only a Content-Length header tells how much body follows, so a request
                    // without one is taken to have none; the 5000-byte upload below makes the head
                    // carry "Content-Length: 5000", and 5000 more bytes are read.
                    Match m = Regex.Match(sb.ToString(), "Content-Length: (\\d+)");
                    if (m.Success)
                        sb.Append(Encoding.ASCII.GetString(ReadBytes(server, int.Parse(m.Groups[1].Value))));
                    // The delay lets a test show that the request waits for a late reply, as in
                    // the first test, where 1000 ms outlasts the 300 ms SendTimeout.
                    Thread.Sleep(delayMs);
                    Send(reply);
                    return sb.ToString();
                });
            }

            public void Send(string text)
            {
                byte[] data = Encoding.ASCII.GetBytes(text);
                server.Write(data, 0, data.Length);
            }

            /// <summary>
            /// Closing the TcpClients also closes their streams, including ClientStream that a
            /// request was given.
            /// </summary>
            public void Dispose()
            {
                accepted.Close();
                client.Close();
                listener.Stop();
            }
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked; Read returning 0 means the stream
        /// ended, and the buffer is trimmed to what arrived, so asking 100 bytes of a 5-byte body
        /// gives 5 bytes.
        /// </summary>
        private static byte[] ReadBytes(Stream s, int count)
        {
            byte[] buf = new byte[count];
            int n = 0;
            while (n < count)
            {
                int r = s.Read(buf, n, count - n);
                if (r == 0)
                    break;
                n += r;
            }
            Array.Resize(ref buf, n);
            return buf;
        }

        /// <summary>
        /// Reads up to count bytes (or to the end) on another thread.
        /// </summary>
        internal static Task<string> StartRead(Stream s, int count)
        {
            return Task.Run(delegate { return Encoding.ASCII.GetString(ReadBytes(s, count)); });
        }

        /// <summary>
        /// A read that never ends fails the test instead of hanging it.
        /// </summary>
        internal static string ReadText(Stream s, int count)
        {
            Task<string> t = StartRead(s, count);
            // If the wait times out the assertion fails, so t.Result is only read once the task
            // has finished.
            Assert.True(t.Wait(10000), "Body read did not end.");
            return t.Result;
        }

        [Fact]
        public void GetResponseSendsRequestAndParsesResponse()
        {
            using (Peer peer = new Peer())
            {
                string body = new string('b', 5000);
                HttpRequest req = new HttpRequest();
                req.ServerStream = peer.ClientStream;
                // The lower-case method goes out upper-cased, as the check on the request line
                // below shows.
                req.Method = "post";
                req.Uri = "/upload";
                req.Headers["X-Test"] = "1";
                // Sent from its position: the prefix before it is neither sent nor counted.
                req.Body = new MemoryStream(Encoding.ASCII.GetBytes("skip" + body));
                // Skipping the 4-byte prefix leaves 5000 bytes, which is the Content-Length the
                // server must see.
                req.Body.Position = 4;
                req.Timeout = 20000;
                // Must cover sending only: the server below answers well after the body is out.
                req.SendTimeout = 300;
                ManualResetEvent uploaded = new ManualResetEvent(false);
                req.UploadProgress += delegate(IHttpRequest sender, double done)
                {
                    // Progress is reported as a fraction, and only the exact value 1.0 marks the
                    // whole body sent.
                    if (done == 1.0)
                        uploaded.Set();
                };
                Task<string> server = peer.Answer("HTTP/1.1 201 Created\r\nX-Reply: yes\r\nContent-Length: 5\r\n\r\nhello", 1000);

                IHttpResponse resp = req.GetResponse();

                Assert.True(server.Wait(10000));
                Assert.StartsWith("POST /upload HTTP/1.1\r\n", server.Result);
                // The request adds a Host header of localhost even though Uri gives only a path.
                Assert.Contains("\r\nHost: localhost\r\n", server.Result);
                Assert.Contains("\r\nContent-Length: 5000\r\n", server.Result);
                Assert.Contains("\r\nX-Test: 1\r\n", server.Result);
                // The body follows the blank line directly and without the skipped prefix.
                Assert.EndsWith("\r\n\r\n" + body, server.Result);
                Assert.True(uploaded.WaitOne(10000));
                Assert.Equal(RequestState.Done, req.State);
                Assert.Equal("201", resp.StatusCode);
                Assert.Equal("Created", resp.Reason);
                Assert.Equal("yes", resp.Headers["X-Reply"]);
                // Asking 100 bytes still gives only "hello", because the body stream ends after
                // Content-Length 5.
                Assert.Equal("hello", ReadText(resp.GetNewBodyStream(), 100));
            }
        }

        [Fact]
        public void BeginGetResponseCallsBackAndEndGetResponseGivesResponse()
        {
            using (Peer peer = new Peer())
            {
                HttpRequest req = new HttpRequest();
                req.ServerStream = peer.ClientStream;
                req.Method = "HEAD";
                req.Timeout = 20000;
                // A HEAD reply carries a Content-Length of 100 but no body, yet the response must
                // reach Done.
                peer.Answer("HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\n", 0);
                ManualResetEvent called = new ManualResetEvent(false);
                object state = null;
                IHttpResponse resp = null;

                req.BeginGetResponse(delegate(IAsyncResult ar)
                {
                    state = ar.AsyncState;
                    // EndGetResponse is called inside the callback, so the response is ready by
                    // the time the callback runs.
                    resp = req.EndGetResponse(ar);
                    called.Set();
                }, "my state");

                Assert.True(called.WaitOne(10000));
                Assert.Equal("my state", state);
                Assert.Equal("200", resp.StatusCode);
                Assert.Equal(ResponseState.Done, resp.State);
            }
        }

        [Fact]
        public void ResponseAfterHeaderGivesBodyAsItArrives()
        {
            using (Peer peer = new Peer())
            {
                HttpRequest req = new HttpRequest();
                req.ServerStream = peer.ClientStream;
                // GetResponse then returns once the head is in, although only 5 of the 10 body
                // bytes have come.
                req.ReturnResultAfterHeaderReceived = true;
                req.Timeout = 20000;
                peer.Answer("HTTP/1.1 200 OK\r\nContent-Length: 10\r\n\r\nfirst", 0);

                IHttpResponse resp = req.GetResponse();

                Assert.Equal("10", resp.Headers["Content-Length"]);
                Stream body = resp.GetNewBodyStream();
                // Exactly 5 bytes are asked so this read ends without waiting for the rest.
                Assert.Equal("first", ReadText(body, 5));
                Task<string> rest = StartRead(body, 100);
                // A read of up to 100 bytes stays pending, since the body has 5 of its 10 bytes
                // and has not ended.
                Assert.False(rest.Wait(200));
                peer.Send("-rest");
                // The last 5 bytes complete Content-Length 10, so the pending read ends with just
                // "-rest".
                Assert.True(rest.Wait(10000));
                Assert.Equal("-rest", rest.Result);
            }
        }

        /// <summary>
        /// No test case calls Answer, so the server never replies and each case must end through
        /// its own limit or through Cancel.
        /// </summary>
        [Theory]
        [InlineData("Timeout")]
        [InlineData("SendTimeout")]
        [InlineData("ReceiveTimeout")]
        [InlineData("Cancel")]
        public void SilentServerEndsRequestInError(string kind)
        {
            using (Peer peer = new Peer())
            {
                HttpRequest req = new HttpRequest();
                req.ServerStream = peer.ClientStream;
                if (kind == "Timeout")
                    req.Timeout = 300;
                else if (kind == "ReceiveTimeout")
                    req.ReceiveTimeout = 300;
                else if (kind == "SendTimeout")
                {
                    // The server never reads, so writing this body blocks.
                    req.Method = "PUT";
                    // 4 << 20 is 4,194,304 bytes, far more than the 4096-byte socket buffers can
                    // take while nobody reads.
                    req.Body = new MemoryStream(new byte[4 << 20]);
                    req.SendTimeout = 300;
                }

                IAsyncResult ar = req.BeginGetResponse(null, null);
                if (kind == "Cancel")
                    req.Cancel();

                Assert.True(ar.AsyncWaitHandle.WaitOne(10000));
                Exception e = Assert.ThrowsAny<Exception>(delegate { req.EndGetResponse(ar); });
                // All three kinds of timeout surface as TimeoutException; only Cancel has its own
                // type.
                Assert.IsType(kind == "Cancel" ? typeof(RequestCanceledException) : typeof(TimeoutException), e);
                Assert.Equal(RequestState.Error, req.State);
            }
        }

        [Fact]
        public void RequestThatCannotStartThrowsAndIsUsedUp()
        {
            HttpRequest req = new HttpRequest();
            // PATCH is refused by the Method setter itself, as is an absolute URI below.
            Assert.Throws<ArgumentException>(delegate { req.Method = "PATCH"; });
            Assert.Throws<ArgumentException>(delegate { req.Uri = "http://host/"; });
            // A request without ServerStream fails at GetResponse and is left in Error, and a
            // second call is refused as reuse.
            Exception e = Assert.Throws<InvalidOperationException>(delegate { req.GetResponse(); });
            Assert.Contains("ServerStream", e.Message);
            Assert.Equal(RequestState.Error, req.State);
            e = Assert.Throws<InvalidOperationException>(delegate { req.GetResponse(); });
            Assert.Contains("reused", e.Message);

            req = new HttpRequest();
            // An empty MemoryStream is enough to pass the ServerStream check so the next check can
            // be reached.
            req.ServerStream = new MemoryStream();
            req.Body = new MemoryStream(new byte[3]);
            // A Content-Length header of 4 against a 3-byte body is refused as a protocol
            // violation, and the request is then used up as well.
            req.Headers["Content-Length"] = "4";
            Assert.Throws<ProtocolViolationException>(delegate { req.GetResponse(); });
            Assert.Equal(RequestState.Error, req.State);
            Assert.Throws<InvalidOperationException>(delegate { req.GetResponse(); });
        }
    }
}
