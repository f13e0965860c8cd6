using System;
using System.IO;
using System.Net;
using System.Threading;
using ElveRo.CALLAREL.Utils.Comm.HttpClient;
using ElveRo.CALLAREL.Utils.Comm.HttpClient.PacketStreams;
using ElveRo.CALLAREL.Utils.Comm.ReverseServer;
using ElveRo.CALLAREL.Utils.Comm.UsbDriver;
using ElveRo.CALLAREL.Utils.Stubs;

namespace ElveRo.CALLAREL.Utils.Example
{
    /// <summary>
    /// Sends one request to the stand-in XX7 reader over USB and one to the stand-in device that
    /// dials in to the reverse server, and prints both answers.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The example has one device, so every channel is its.
        /// </summary>
        private class AnyChannel : IChannelMatcher
        {
            public bool IsMatch(IChannel channel)
            {
                return true;
            }
        }

        public static void Main()
        {
            // 1. HTTP to the XX7 reader over USB.
            Device dev;
            using (DeviceIterator it = new SimulatedXx7Driver().NewDeviceIterator(null))
            {
                it.NextDevice();
                dev = it.ConnectDevice();
            }
            UsbXx7Request usbRequest = new UsbXx7Request(dev, 5000);
            usbRequest.Uri = "/status";
            Print(usbRequest.GetResponse());
            dev.Delete();

            // 2. HTTP over the reverse server: the device dials in, its channel is lent to us.
            ChannelManager manager = new ChannelManager();
            RemoteUnit unit = new RemoteUnit(new AnyChannel(), manager.GetDefaultSettings());
            manager.AddRemoteUnit(unit);
            SocketListener listener = new SocketListener(new SocketChannelFactory(), manager);
            listener.Address = IPAddress.Loopback;
            listener.Start();
            using (new EchoDevice(IPAddress.Loopback, listener.Port))
            {
                IChannel channel = unit.GetChannelExclusively();
                while (channel == null)
                {
                    Thread.Sleep(50);
                    channel = unit.GetChannelExclusively();
                }
                HttpRequest request = new HttpRequest();
                request.Method = "POST";
                request.Uri = "/tags";
                request.Body = new MemoryStream(new byte[] { (byte) 'h', (byte) 'i' });
                request.ServerStream = channel.GetStream();
                Print(request.GetResponse());
                unit.ReturnChannel(channel);
            }

            // 3. Close everything.
            listener.Stop();
            manager.CloseAll();
        }

        private static void Print(IHttpResponse response)
        {
            Console.WriteLine("HTTP/{0} {1} {2}", response.Version, response.StatusCode, response.Reason);
            Console.WriteLine(new StreamReader(response.GetNewBodyStream()).ReadToEnd());
        }
    }
}
