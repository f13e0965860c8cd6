/*
 * Tests the HttpResponse parser without a socket. Feed cuts text into byte arrays of a set size
 * and hands each to ProcessData, as successive reads would, and HandleEndOfData stands for the
 * connection closing. The checks then look at State, Reason, Headers, Footers, KeepAlive and
 * Error, and read the body through GetNewBodyStream with the bounded helpers of HttpRequestTests.
 * Feeding both one byte at a time and 4096 bytes at a time shows the result does not depend on
 * where a read splits the text.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using ElveRo.CALLAREL.Utils.Comm.HttpClient;
using Xunit;

// Every wait on a task has a timeout, so blocking on it cannot hang a test.
#pragma warning disable xUnit1031

namespace ElveRo.CALLAREL.Utils.Tests.HttpClient
{
    public class HttpResponseTests
    {
        /// <summary>
        /// Feeds text to the parser in pieces of the given size, as reads would bring it.
        /// </summary>
        private static HttpResponse Feed(HttpResponse resp, string text, int piece)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            for (int i = 0; i < data.Length; i += piece)
            {
                // The last piece can be short: 10 bytes in pieces of 4 go as 4, 4 and 2.
                int n = Math.Min(piece, data.Length - i);
                byte[] part = new byte[n];
                Array.Copy(data, i, part, 0, n);
                resp.ProcessData(part, n);
            }
            return resp;
        }

        /// <summary>
        /// A piece of 1 splits every header and chunk line across calls; 4096 passes each text in
        /// one call.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(4096)]
        public void ContentLengthAndChunkedBodiesWithFooters(int piece)
        {
            HttpResponse resp = Feed(new HttpResponse(),
                "HTTP/1.1 200 OK\r\nContent-Length: 5\r\nX-Folded: one\r\n two\r\n\r\nhello", piece);
            Assert.Equal(ResponseState.Done, resp.State);
            Assert.Equal("one two", resp.Headers["X-Folded"]);
            Assert.Equal("hello", HttpRequestTests.ReadText(resp.GetNewBodyStream(), 100));

            resp = Feed(new HttpResponse(), "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n" +
                "4;ext=1\r\nWiki\r\n5\r\npedia\r\n0\r\nX-Foot: a\r\n\tb\r\n", piece);
            // The footers are open until the blank line that follows them arrives.
            Assert.Equal(ResponseState.ReceivingFooter, resp.State);
            Feed(resp, "\r\n", piece);
            Assert.Equal(ResponseState.Done, resp.State);
            // Once the chunked body is decoded, Headers gives null for Transfer-Encoding.
            Assert.Null(resp.Headers["Transfer-Encoding"]);
            Assert.Equal("a b", resp.Footers["X-Foot"]);
            Assert.Equal("Wikipedia", HttpRequestTests.ReadText(resp.GetNewBodyStream(), 100));
        }

        [Fact]
        public void BodyEndsAtCloseOrIsNone()
        {
            // With neither Content-Length nor chunked coding, the body runs until the connection
            // closes.
            HttpResponse resp = Feed(new HttpResponse(), "HTTP/1.0 200 OK\r\nServer: x\r\n\r\nuntil close", 4096);
            Task<string> body = HttpRequestTests.StartRead(resp.GetNewBodyStream(), 100);
            // The read stays pending because nothing yet marks the body as ended.
            Assert.False(body.Wait(200));
            resp.HandleEndOfData("Closed");
            Assert.Equal(ResponseState.Done, resp.State);
            Assert.True(body.Wait(10000));
            Assert.Equal("until close", body.Result);

            resp = new HttpResponse();
            resp.IsResponseToHeadRequest = true;
            // A HEAD response is Done after its head, whatever its Content-Length says, and its
            // body is empty.
            Feed(resp, "HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\n", 4096);
            Assert.Equal(ResponseState.Done, resp.State);
            Assert.Equal("", HttpRequestTests.ReadText(resp.GetNewBodyStream(), 100));

            resp = new HttpResponse();
            // This allows a bare status line followed by a close to count as a whole response.
            resp.AllowStatusLineOnlyResponse = true;
            Feed(resp, "HTTP/1.1 200 New chat session started.\r\n", 4096);
            resp.HandleEndOfData("Closed");
            Assert.Equal(ResponseState.Done, resp.State);
            Assert.Equal("New chat session started.", resp.Reason);
            // The setting can no longer be changed once the response has been fed.
            Assert.Throws<InvalidOperationException>(delegate { resp.AllowStatusLineOnlyResponse = false; });

            // Without that setting, the same input ends in Error when the connection closes.
            resp = Feed(new HttpResponse(), "HTTP/1.1 200 New chat session started.\r\n", 4096);
            resp.HandleEndOfData("Closed");
            Assert.Equal(ResponseState.Error, resp.State);
        }

        /// <summary>
        /// HTTP/1.0 needs "Connection: Keep-Alive" and HTTP/1.1 keeps the connection unless it says
        /// close; a body that only a close can end, or one cut short (2 bytes declared, none sent),
        /// gives false.
        /// </summary>
        [Theory]
        [InlineData("HTTP/1.0 200 OK\r\nConnection: Keep-Alive\r\nContent-Length: 0\r\n\r\n", true)]
        [InlineData("HTTP/1.0 200 OK\r\nContent-Length: 0\r\n\r\n", false)]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n", true)]
        [InlineData("HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Length: 0\r\n\r\n", false)]
        [InlineData("HTTP/1.1 200 OK\r\n\r\n", false)]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\n", false)]
        public void KeepAliveFollowsVersionAndConnectionHeader(string text, bool keepAlive)
        {
            HttpResponse resp = Feed(new HttpResponse(), text, 4096);
            resp.HandleEndOfData("Closed");
            Assert.Equal(keepAlive, resp.KeepAlive);
        }

        [Theory]
        [InlineData("HTTP/2.0 200 OK\r\n", "Unsupported version", false)]
        [InlineData("HTTP/1.1 2000 OK\r\n", "Status code invalid", false)]
        [InlineData("HTTP/1.1 200\r\n", "Invalid status line", false)]
        [InlineData("HTTP/1.1 200 OK\r\nNoColon\r\n", "Missing colon", false)]
        [InlineData("HTTP/1.1 200 OK\r\n Folded: x\r\n", "Missing header name", false)]
        [InlineData("HTTP/1.1 200 OK\r\n\tFolded: x\r\n", "Missing header name", false)]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Length: x\r\n\r\n", "Content-Length header invalid", false)]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Length: -1\r\n\r\n", "Content-Length negative", false)]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nabc", "too much body", false)]
        [InlineData("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\nxyz\r\n", "Invalid chunk length", false)]
        [InlineData("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n2\r\nabc\r\n", "Too much data in chunk", false)]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Length: 5\r\n\r\nab", "incomplete", true)]
        public void ParseErrorsEndResponseAndItsBody(string text, string message, bool closed)
        {
            HttpResponse resp = Feed(new HttpResponse(), text, 4096);
            if (closed)
                resp.HandleEndOfData("Closed");
            Assert.Equal(ResponseState.Error, resp.State);
            Assert.IsType<ProtocolViolationException>(resp.Error);
            Assert.Contains(message, resp.Error.Message);
            // The body is marked complete, so a reader does not wait for more.
            HttpRequestTests.ReadText(resp.GetNewBodyStream(), 100);
        }
    }
}
