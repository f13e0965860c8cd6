/*
 * Checks two logging helpers. HexFormater renders bytes as dash-separated hex, sixteen to a line.
 * Lines logged through ALoggable are expected to reach the Trace listeners, prefixed with the
 * message type and formatted from their arguments.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using ElveRo.CALLAREL.Utils.Logging;
using Xunit;

namespace ElveRo.CALLAREL.Utils.Tests.Logging
{
    public class LoggingTests
    {
        /// <summary>
        /// Exposes Log through a public method that always logs at Warning, so the expected prefix
        /// below is "Warning: ".
        /// </summary>
        private class Logger : ALoggable
        {
            public void Write(string fmtMsg, params object[] objs)
            {
                Log(LogMessageType.Warning, fmtMsg, objs);
            }
        }

        [Fact]
        public void HexFormaterWritesSixteenBytesALine()
        {
            // Eighteen bytes, 0 to 17: the first sixteen fill one line, and 0x10 and 0x11 start a
            // second line after CRLF.
            byte[] data = new byte[18];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte) i;
            Assert.Equal("00-01-02-03-04-05-06-07-08-09-0A-0B-0C-0D-0E-0F\r\n10-11", new HexFormater(data).ToString());
            // The second argument limits the output to the first three bytes.
            Assert.Equal("00-01-02", new HexFormater(data, 3).ToString());
            // An ArrayList of boxed bytes is accepted as input too.
            Assert.Equal("FF-10", new HexFormater(new ArrayList(new object[] { (byte) 0xFF, (byte) 0x10 })).ToString());
        }

        [Fact]
        public void LogLinesReachTraceListenersFormatted()
        {
            StringWriter text = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(text);
            // The listener is removed in finally so that a failing write cannot leave it on the
            // process-wide Trace.Listeners for other tests.
            Trace.Listeners.Add(listener);
            try
            {
                new Logger().Write("Channel #{0} is {1}.", 7, "Ready");
                // With no arguments, braces that are not a valid format item pass through
                // unchanged instead of throwing.
                new Logger().Write("Error {not a format}");
                // Flushes so the StringWriter holds both lines before the asserts read it.
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            Assert.Contains("Warning: Channel #7 is Ready.", text.ToString());
            Assert.Contains("Warning: Error {not a format}", text.ToString());
        }
    }
}
