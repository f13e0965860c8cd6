/*
 * Carries HTTP request and response data over a USB bulk endpoint as packets, each of which is
 * acknowledged. Each request packet gets a five-byte header whose last byte marks the final
 * packet. It is then wrapped in a telegram whose 8-byte header holds a big-endian length and an
 * XOR checksum, and the device must answer with the fixed DK_OK telegram. Response packets are
 * read the same way, checked, acknowledged with DK_OK and stripped of their header.
 * StartNewRequest keeps requests at least DELAY_BETWEEN_TWO_REQUESTS apart, counted from the last
 * response packet.
 */
using System;
using System.Threading;
using ElveRo.CALLAREL.Utils.Comm.UsbDriver;
using ElveRo.CALLAREL.Utils.Logging;

namespace ElveRo.CALLAREL.Utils.Comm.HttpClient.PacketStreams {
    public class Xx7UsbPacketConnection : ALoggable, IPacketConnection, IDisposable {     

        #region Constants
        // These values need to agree with the values used by the XK4/XK7
        const int MAX_TELEGRAM_SIZE = 230;
        const int EXT_DK_HEADER_SIZE = 5;
        /// <summary>
        /// This leaves 225 bytes of payload per packet once the 5-byte header is added.
        /// </summary>
        const int MAX_DATA_PACKET = MAX_TELEGRAM_SIZE - EXT_DK_HEADER_SIZE;

        /// <summary>
        /// Size of one bulk read; a read that returns exactly this many bytes may be followed by
        /// more.
        /// </summary>
        const int MAX_READBUF = 64; // con manage to read 64 bytes at a time
        const int DELAY_AFTER_SENDING_TELEGRAM = 0;
        const int DELAY_BEFORE_READING = 0; //delay after receiving first telegram _before_ reading more data
        const int DELAY_BEFORE_GET = 30; // delay after sending last telegram before trying to read answer
        const int DELAY_BETWEEN_TWO_REQUESTS = 20; // minimum delay between ending one sequence and starting a new one
        const int ABORT_TIMEOUT = 2500; //must be larger than the XX7's TO(=1s)
        const int DUMMY_READ_TIMEOUT = 100;
        //Note: Must be long enough for all remaining data to arrive, check log and use sniffer if unsure
        #endregion

        private Device device = null;
        private readonly Object devLock = new Object();
        /// <summary>
        /// Acknowledgement telegram payload. It is sent after each response packet, and a
        /// byte-for-byte match is expected after each request packet.
        /// </summary>
        private readonly byte[] DK_OK = { 0x00, 0x0C, 0x7F, 0x7F, 0x00, 0x4F, 0x4B, 0x00 };

        /// <summary>
        /// Time the last complete response arrived. It starts at construction, so even the first
        /// request can be delayed.
        /// </summary>
        private DateTime endOfLastRequest = DateTime.Now;

        /// <summary>
        /// A failed configuration is logged after a 200 ms pause instead of being thrown.
        /// </summary>
        public Xx7UsbPacketConnection(Device dev) {
            device = dev;
            try { dev.SelectSimpleConfiguration(0, 0, 0); } catch {
                Thread.Sleep(200);
                Log(LogMessageType.Warning, "xx7Usb: SelectSimpleConfiguration failed.");
            }
        }

        /// <summary>
        /// The device is deleted under devLock and set to null, so a second call does nothing.
        /// </summary>
        public void Dispose() {
            lock(devLock) {
                if (device == null)
                    return ;
                device.Delete();
                device = null;
            }
            Log(LogMessageType.Trace, "xx7Usb: Device deleted");
        }

        #region implementation of IPacketConnection

        public int MaxPacketSize { get { return MAX_DATA_PACKET; } }

        

        public void StartNewRequest() {
            // Example: if the last response ended 5 ms ago, the method sleeps 15 ms; after 20 ms
            // or more it returns at once.
            int timeSpanSinceLastRequest = (int) (DateTime.Now - endOfLastRequest).TotalMilliseconds;
            if (DELAY_BETWEEN_TWO_REQUESTS > timeSpanSinceLastRequest)
                Thread.Sleep(DELAY_BETWEEN_TWO_REQUESTS - timeSpanSinceLastRequest);
        }


        /// <summary>
        /// Each packet is wrapped, sent, and must be acknowledged before the method returns; a
        /// wrong reply throws CommException. After the last packet it waits DELAY_BEFORE_GET.
        /// </summary>
        public void SendRequestPacket(byte[] data, bool isLastPacketOfRequest) {
            byte[] packetData = MakeExtDkPacket( data, isLastPacketOfRequest ); 
            Log(LogMessageType.Trace, "xx7Usb: Sending request packet. Data size: {0}, isLast: {1}", 
                data.Length, isLastPacketOfRequest);
            SendXx7UsbTelegram(packetData, device);
            ReceiveOk(device);
            if (isLastPacketOfRequest) Thread.Sleep(DELAY_BEFORE_GET);
        }

        /// <summary>
        /// Reads one telegram, requires at least the 5-byte header, acknowledges it with DK_OK and
        /// returns only the payload. lastPacketReceived is true when byte 4 is 0, and receiving
        /// that packet records the time StartNewRequest measures from.
        /// </summary>
        public byte[] GetResponsePacket(out bool lastPacketReceived) {
            byte[] packet = ReceiveXx7UsbTelegram(device);
            if (packet.Length < EXT_DK_HEADER_SIZE) {
                Log(LogMessageType.Error, "xx7Usb: Invalid packet received. Too small: {0}", new HexFormater(packet));
                throw new CommException("Invalid packet received. Too small.", "GetResource");
            }
            lastPacketReceived = IsLastPacket(packet);
            Log(LogMessageType.Trace, "xx7Usb: Received part of answer. last: {0}", lastPacketReceived);
            SendOk(device); 
            byte[] data = new byte[packet.Length - EXT_DK_HEADER_SIZE];
            Array.Copy(packet, EXT_DK_HEADER_SIZE, data, 0, data.Length);
            if (lastPacketReceived) endOfLastRequest = DateTime.Now;
            return data;
        }

        /// <summary>
        /// Sends nothing to the device; it only blocks for ABORT_TIMEOUT.
        /// </summary>
        public void SendAbort() {
            Log(LogMessageType.Trace, "xx7Usb: Aborting request");
            Thread.Sleep(ABORT_TIMEOUT);
        }

        /// <summary>
        /// Reads once with a short timeout to consume the packet that closes the bulk transfer. The
        /// data is only logged, any exception is logged and swallowed, and the earlier timeout is
        /// restored afterwards.
        /// </summary>
        private void DummyRead() {
            int backupTimeout = device.Timeout;
            device.Timeout = DUMMY_READ_TIMEOUT;
            try {
                byte[] data = device.BulkRead(0, 0, 0, MAX_READBUF);
                Log(LogMessageType.Trace, "xx7Usb: DummyRead read  {0} bytes: {1}", data.Length, new HexFormater(data));
            } catch (Exception e) {
                Log(LogMessageType.Debug, "xx7Usb: DummyRead failed: {0}", e.Message);
            }
            device.Timeout = backupTimeout;
        }

        #endregion

        #region private Packet helper functions
        /// <summary>
        /// Header bytes 0 to 3 are fixed. Byte 4 is 0 for the last packet and 1 otherwise, and the
        /// data follows unchanged.
        /// </summary>
        private static byte[] MakeExtDkPacket( byte[] data, bool isLast ) {
            byte[] packet = new byte[data.Length + EXT_DK_HEADER_SIZE];
            packet[0] = 0;
            packet[1] = 12;
            packet[2] = 0x7F;
            packet[3] = 0x7F;
            packet[4] = (byte)(isLast ? 0x00 : 0x01 ); // last = 0
            Array.Copy(data, 0, packet, EXT_DK_HEADER_SIZE, data.Length);
            return packet;
        }

        private static bool IsLastPacket(byte[] packet) {
            return packet[4] == 0; // 0 = last packet
        }

        #endregion Helper function

        #region Ok packaging
        private void SendOk( Device dev ) {
            Log(LogMessageType.Trace, "xx7Usb: Sending DK OK");
            SendXx7UsbTelegram( DK_OK, dev); 
        }

        private void ReceiveOk( Device dev ) {
            Log(LogMessageType.Trace, "xx7Usb: Trying to receive DK OK");
            byte[] result = ReceiveXx7UsbTelegram(dev);
            if (result.Length!=DK_OK.Length) { 
                Log(LogMessageType.Error, "xx7Usb: Expected DK OK but got: {0} ", new HexFormater(result));
                throw new CommException("Expected OK but received telegram size is wrong.", "ReceiveOk");
            }
            for (int i=0; i<DK_OK.Length; i++) {
                if (result[i]!=DK_OK[i]) {
                    Log(LogMessageType.Error, "xx7Usb: Expected DK OK but got: {0} ", new HexFormater(result));
                    throw new CommException("Expected OK but received something else.", "ReceiveOk");
                }
            }
            Log(LogMessageType.Trace, "xx7Usb: Received DK OK");
        }
        #endregion OK helpers

        #region Create and send XX7 USB telegram on the bulk endpoint
		
        /// <summary>
        /// Telegram layout: bytes 0-3 hold the payload length, most significant byte first. Byte 5
        /// is the XOR of all payload bytes, bytes 4, 6 and 7 are 0, and the payload starts at byte
        /// 8. Example: the payload 01 02 03 gives length 00 00 00 03 and checksum 00.
        /// </summary>
        private void SendXx7UsbTelegram(byte[] data, Device dev) {
            //create xx7 telegram
            Int32 dataLen = data.Length;
            byte[] telegram = new byte[dataLen + 8];
            telegram[0] = (byte) ((dataLen >> 24) & 0xFF);
            telegram[1] = (byte) ((dataLen >> 16) & 0xFF);
            telegram[2] = (byte) ((dataLen >> 8) & 0xFF);
            telegram[3] = (byte) ((dataLen >> 0) & 0xFF);
            telegram[4] = 0x00;

            byte checksum = 0x00;
            for (int i = 0; i < dataLen; ++i) {
                telegram[i + 8] = data[i];
                checksum ^= data[i];
            }
            telegram[5] = checksum;
            telegram[6] = 0x00;
            telegram[7] = 0x00;
            Log(LogMessageType.Trace, "xx7Usb: Sending > {0} ", new HexFormater(telegram));
            try {
                // Any write failure is logged and rethrown as a CommException with its own
                // message.
                dev.BulkWrite(0, 0x01, 0, telegram);
                Thread.Sleep(DELAY_AFTER_SENDING_TELEGRAM);
            } catch (Exception x) {
                Log(LogMessageType.Error, "xx7Usb: Send failed: {0} ", x.Message);
                throw new CommException("Send to the USB device failed", "SendXx7UsbTelegram");
            }
        }

        /// <summary>
        /// Reads a first block of up to 64 bytes, which must contain the 8-byte header. It then
        /// keeps reading until the declared payload length has arrived, XOR-ing every payload byte
        /// so the result can be compared with header byte 5.
        /// </summary>
        private byte[] ReceiveXx7UsbTelegram(Device dev) {
            bool possiblyMoreBulkData;

            //read the first packet
            byte[] readBuf;

            try {
                readBuf = dev.BulkRead(0, 0, 0, MAX_READBUF);
                possiblyMoreBulkData = (readBuf.Length == MAX_READBUF);
                Log(LogMessageType.Trace, "xx7Usb: Received > {0} ", new HexFormater(readBuf));
            } catch (Exception e) {
                Log(LogMessageType.Error, "xx7Usb: Receive failed: {0} ", e.Message);
                throw new CommException("Receiving data from the USB device failed", "ReceiveXx7UsbTelegram");
            }

            if (readBuf.Length < 8) {
                Log(LogMessageType.Error, "xx7Usb: Receive too little USB data.");
                throw new CommException("Received too little USB data.", "ReceiveXx7UsbTelegram");
            }

            Int32 dataLen = 0;
            // Rebuilds the big-endian length from bytes 0-3.
            dataLen += (readBuf[0] << 24);
            dataLen += (readBuf[1] << 16);
            dataLen += (readBuf[2] << 8);
            dataLen += (readBuf[3] << 0);
            int expectedChecksum = readBuf[5];

            // The first read may not hold more payload than declared, and no telegram may exceed
            // MAX_TELEGRAM_SIZE, which also bounds the array allocated below.
            if ((readBuf.Length - 8) > dataLen) {
                Log(LogMessageType.Error, "xx7Usb: Receive too much USB data.");
                throw new CommException("Received too much USB data.", "ReceiveXx7UsbTelegram");
            }

            if (dataLen > MAX_TELEGRAM_SIZE) {
                Log(LogMessageType.Error, "xx7Usb: Invalid telegram length: {0}", dataLen);
                throw new CommException("Received invalid telegram length.", "ReceiveXx7UsbTelegram");
            }

            byte[] telegram = new byte[dataLen];
            int xorCheck = 0x00;

            for (int i = 8; i < readBuf.Length; ++i) {
                telegram[i - 8] = readBuf[i];
                xorCheck ^= readBuf[i];
            }

            int bytesReceived = readBuf.Length - 8;

            while (bytesReceived != dataLen) {
                // Example: a 120-byte payload arrives first as 64 bytes (8 header plus 56 payload)
                // and then as one read of 64. That read is exactly MAX_READBUF long and so
                // triggers DummyRead below.
                int nextReadSize = Math.Min(dataLen - bytesReceived, MAX_READBUF);
                byte[] moreData;
                try {
                    Thread.Sleep(DELAY_BEFORE_READING);
                    moreData = dev.BulkRead(0, 0, 0, (uint) nextReadSize);
                    possiblyMoreBulkData = (moreData.Length == MAX_READBUF);
                    Log(LogMessageType.Trace, "xx7Usb: Received > {0} ", new HexFormater(moreData));
                } catch (Exception e) {
                    Log(LogMessageType.Error, "xx7Usb: Receive failed: {0} ", e.Message);
                    throw new CommException("Receiving data from the USB device failed", "ReceiveXx7UsbTelegram");
                }
                for (int i = 0; i < moreData.Length; ++i) {
                    telegram[bytesReceived + i] = moreData[i];
                    xorCheck ^= moreData[i];
                }
                bytesReceived += moreData.Length;
            }

            // xorCheck stays within 0-255 because only bytes are XOR-ed, so it can be compared
            // directly with the header byte.
            if (xorCheck != expectedChecksum) {
                Log(LogMessageType.Error, "xx7Usb: CRC failure. Expected: {0}, is: {1}", expectedChecksum, xorCheck);
                throw new CommException("Invalid data recieved, checksum error.", "ReceiveXx7UsbTelegram");
            }

            // One or several short (less than 64 byte) packets are ending the bulk transfer.
            if (possiblyMoreBulkData) {
                //Lets say we receive 64 bytes at a time over TCP/IP and the XMLStream is 128 bytes.
                // Then the transferes are: 64,64,0,64
                // There is apparently no possibility to detect the end other than by sending an additional touble packet
                DummyRead();
            }

            return telegram;
        }
        #endregion Create and send telegram helpers
    }


}

namespace ElveRo.CALLAREL.Utils.Comm.HttpClient.PacketStreams {

    /// <summary>
    /// Communication failure that also records the name of the operation that raised it.
    /// </summary>
    internal class CommException : Exception {
        string function;

        public string Function {
            get { return function; }
            private set { function = value; }
        }
        public CommException(string msg, string funct) : base(msg) {
            Function = funct;
        }
    }
}
