/*
 * Tests the USB driver layer against SimulatedXx7Driver. It covers listing and connecting a device
 * through DeviceIterator, raw bulk transfers on a Device, and whole requests through
 * UsbXx7Request, both completed and failing. It also checks that DriverXDriver and
 * LanverexUsbDriver throw UsbDriverException on every NewDeviceIterator call, and the text form of
 * UsbDeviceDescriptor.
 */
using System;
using System.IO;
using System.Text;
using ElveRo.CALLAREL.Utils.Comm.HttpClient;
using ElveRo.CALLAREL.Utils.Comm.HttpClient.PacketStreams;
using ElveRo.CALLAREL.Utils.Comm.UsbDriver;
using ElveRo.CALLAREL.Utils.Stubs;
using Xunit;

namespace ElveRo.CALLAREL.Utils.Tests.UsbDriver
{
    public class UsbDriverTests
    {
        /// <summary>
        /// Connects the first listed device. The iterator is disposed, but the returned Device
        /// stays usable by the caller.
        /// </summary>
        private static Device OpenReader()
        {
            using (DeviceIterator it = new SimulatedXx7Driver().NewDeviceIterator(null))
            {
                Assert.True(it.NextDevice());
                return it.ConnectDevice();
            }
        }

        [Fact]
        public void VendorDriversWithoutTheirLibraryRefuseEveryUse()
        {
            AbstractDriver[] drivers = { new DriverXDriver(), new LanverexUsbDriver() };
            foreach (AbstractDriver driver in drivers)
            {
                // The second use must not get a wrapper whose initialisation failed.
                for (int use = 0; use < 2; use++)
                    Assert.Throws<UsbDriverException>(delegate { driver.NewDeviceIterator(null); });
            }
        }

        [Fact]
        public void IteratorListsAndOpensTheDeviceForBulkTransfers()
        {
            Device dev;
            using (DeviceIterator it = new SimulatedXx7Driver().NewDeviceIterator(null))
            {
                // No current device yet: the connect is refused.
                Assert.Throws<UsbDriverException>(delegate { it.ConnectDevice(); });
                Assert.True(it.NextDevice());
                Assert.Equal(SimulatedXx7Reader.DeviceName, it.GetDeviceName());
                dev = it.ConnectDevice();
                // Only one device is listed.
                Assert.False(it.NextDevice());
            }
            dev.SelectSimpleConfiguration(0, 0, 0);
            // The timeout reads back unchanged, and it makes the final empty read below fail
            // quickly.
            dev.Timeout = 100;
            Assert.Equal(100, dev.Timeout);

            // A request packet in a telegram; the reader acknowledges it with a 16 byte DK OK telegram.
            dev.BulkWrite(0, 1, 0, new byte[] { 0, 0, 0, 6, 0, 0x4C, 0, 0, 0x00, 0x0C, 0x7F, 0x7F, 0x01, 0x41 });
            // The answer is read in two pieces to show that BulkRead returns no more than is asked
            // and no more than is there: ten bytes, then the remaining six although 64 were
            // allowed.
            Assert.Equal(new byte[] { 0, 0, 0, 8, 0, 8, 0, 0, 0x00, 0x0C }, dev.BulkRead(0, 0, 0, 10));
            Assert.Equal(new byte[] { 0x7F, 0x7F, 0x00, 0x4F, 0x4B, 0x00 }, dev.BulkRead(0, 0, 0, 64));
            // Nothing more comes within the timeout.
            Assert.Throws<UsbDriverException>(delegate { dev.BulkRead(0, 0, 0, 64); });

            // After Delete, transfers and configuration calls throw.
            dev.Delete();
            Assert.Throws<UsbDriverException>(delegate { dev.BulkWrite(0, 1, 0, new byte[8]); });
            Assert.Throws<UsbDriverException>(delegate { dev.SelectSimpleConfiguration(0, 0, 0); });
        }

        [Theory]
        [InlineData("GET", 0)]
        [InlineData("POST", 700)]
        public void UsbXx7RequestGetsTheReadersAnswer(string method, int bodyLength)
        {
            byte[] body = new byte[bodyLength];
            // Cycling letters keep the body ASCII, so the echoed text can be compared directly.
            for (int i = 0; i < body.Length; i++)
                body[i] = (byte)('a' + i % 26);
            UsbXx7Request req = new UsbXx7Request(OpenReader(), 2000);
            req.Method = method;
            req.Uri = "/status";
            // GET sends no body at all rather than an empty one.
            if (bodyLength > 0)
                req.Body = new MemoryStream(body);

            // Takes the asynchronous path; the 30 s wait only keeps the test from hanging.
            IAsyncResult ar = req.BeginGetResponse(null, null);
            Assert.True(ar.AsyncWaitHandle.WaitOne(30000));
            IHttpResponse resp = req.EndGetResponse(ar);

            Assert.Equal(RequestState.Done, req.State);
            Assert.Equal("200", resp.StatusCode);
            string text = new StreamReader(resp.GetNewBodyStream()).ReadToEnd();
            // The reader echoes the method, the path, a newline and the body.
            Assert.Equal(method + " /status\n" + Encoding.ASCII.GetString(body), text);
        }

        [Fact]
        public void RequestToADeletedDeviceEndsInError()
        {
            Device dev = OpenReader();
            dev.Delete();
            // The request is built on the deleted device. The failure shows only when the response
            // is collected, and the state ends as Error.
            UsbXx7Request req = new UsbXx7Request(dev, 500);

            IAsyncResult ar = req.BeginGetResponse(null, null);
            Assert.True(ar.AsyncWaitHandle.WaitOne(30000));
            Assert.ThrowsAny<Exception>(delegate { req.EndGetResponse(ar); });
            Assert.Equal(RequestState.Error, req.State);
        }

        [Fact]
        public void DescriptorPrintsIdsUnsigned()
        {
            UsbDeviceDescriptor d = new UsbDeviceDescriptor();
            // The unchecked casts store 0x8001 and 0xFFFF as negative shorts. ToString must print
            // them as 32769 and 65535, not -32767 and -1, while bcdDevice 0x0100 prints as 256.
            d.idVendor = unchecked((short)0x8001);
            d.idProduct = unchecked((short)0xFFFF);
            d.bcdDevice = 0x0100;
            d.bMaxPacketSize0 = 64;
            Assert.Equal("vid: 32769, pid: 65535, dev: 256, manu: 0, prod: 0, ser: 0, maxPacket: 64", d.ToString());
        }
    }
}
