/*
 * Builds an HttpRequest whose server stream is a packet-based stream over the given USB device,
 * wrapped by an AsyncStreamAdapter. The packet stream is told the request is complete when the
 * response starts.
 */
using ElveRo.CALLAREL.Utils.Comm.UsbDriver;
using ElveRo.CALLAREL.Utils.Comm.PacketStreams;

using ElveRo.CALLAREL.Utils.IO;

namespace ElveRo.CALLAREL.Utils.Comm.HttpClient.PacketStreams
{
    public class UsbXx7Request : HttpRequest
    {
        public UsbXx7Request(Device dev, int timeout)
        {
            dev.Timeout = timeout;

            Xx7UsbPacketConnection con = new Xx7UsbPacketConnection(dev);
            PacketBasedWebServerStream ps = new PacketBasedWebServerStream(con);
            ServerStream = new AsyncStreamAdapter(ps);

            // ReceivingResponse is reached only after the header and any body are fully written,
            // and the handler runs under the request's lock.
            StateChanged += delegate(IHttpRequest sender, RequestState state)
            {
                if (state == RequestState.ReceivingResponse)
                    ps.RequestComplete();
            }; 
        }
        
    }
}
