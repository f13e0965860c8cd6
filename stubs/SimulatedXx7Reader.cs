// Stands in for an XX7 reader on USB and the vendor library that reaches it (DXUSB10.dll or
// SCommUSB.dll behind INativeWrapper); neither is here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ElveRo.CALLAREL.Utils.Comm.UsbDriver;

namespace ElveRo.CALLAREL.Utils.Stubs
{
    /// <summary>
    /// A simulated XX7 reader behind INativeWrapper. It lists one device. Its bulk OUT endpoint
    /// takes the telegrams Xx7UsbPacketConnection writes, its bulk IN endpoint gives back the
    /// reader's telegrams in USB packets of 64 bytes. Each request packet is acknowledged with
    /// DK OK; once the last one is in, the reader answers with an HTTP response that echoes the
    /// request's method, path and body, one packet at a time, each after the host's DK OK.
    /// </summary>
    public class SimulatedXx7Reader : INativeWrapper
    {
        public const string DeviceName = "XX7 simulated reader";
        public const uint OutEndpoint = 0x01;
        public const uint InEndpoint = 0x00;
        private const int USB_PACKET_SIZE = 64;
        private const int EXT_DK_HEADER_SIZE = 5;
        private const int MAX_DATA_PACKET = 225;
        private static readonly byte[] DK_OK = { 0x00, 0x0C, 0x7F, 0x7F, 0x00, 0x4F, 0x4B, 0x00 };

        private readonly object syncRoot = new object();
        private int nextHandle = 1;
        /// <summary>
        /// Native iterators and the index of their current device (-1 before the first).
        /// </summary>
        private readonly Dictionary<IntPtr, int> iterators = new Dictionary<IntPtr, int>();
        private readonly Dictionary<IntPtr, Connection> devices = new Dictionary<IntPtr, Connection>();

        /// <summary>
        /// State of one opened device.
        /// </summary>
        private class Connection
        {
            public bool Connected;
            public int Timeout;
            /// <summary>USB packets waiting on the IN endpoint; a short or empty one ends a transfer.</summary>
            public Queue<byte[]> InPackets = new Queue<byte[]>();
            public int InPos;
            public MemoryStream Request = new MemoryStream();
            /// <summary>Response packets not yet sent; the first waits for the host's DK OK.</summary>
            public Queue<byte[]> Response = new Queue<byte[]>();
        }

        public IntPtr NewDeviceIterator(string filterName)
        {
            lock (syncRoot)
            {
                IntPtr it = new IntPtr(nextHandle++);
                // The filter is matched against the friendly name; with none every device is listed.
                iterators[it] = (String.IsNullOrEmpty(filterName) || DeviceName.Contains(filterName)) ? -1 : 1;
                return it;
            }
        }

        public bool NextDevice(IntPtr iterator)
        {
            lock (syncRoot)
            {
                if (!iterators.ContainsKey(iterator))
                    return false;
                // Index 0 is the one device, 1 the end of the list.
                int next = Math.Min(iterators[iterator] + 1, 1);
                iterators[iterator] = next;
                return next == 0;
            }
        }

        public string GetDeviceName(IntPtr iterator)
        {
            lock (syncRoot)
            {
                return (iterators.ContainsKey(iterator) && iterators[iterator] == 0) ? DeviceName : null;
            }
        }

        public void DeleteDeviceIterator(IntPtr iterator)
        {
            lock (syncRoot)
            {
                iterators.Remove(iterator);
            }
        }

        public IntPtr NewDevice()
        {
            lock (syncRoot)
            {
                IntPtr dev = new IntPtr(nextHandle++);
                devices[dev] = new Connection();
                return dev;
            }
        }

        public bool ConnectDevice(IntPtr device, string name)
        {
            lock (syncRoot)
            {
                if (!devices.ContainsKey(device) || name != DeviceName)
                    return false;
                devices[device].Connected = true;
                return true;
            }
        }

        public void DeleteDevice(IntPtr device)
        {
            lock (syncRoot)
            {
                devices.Remove(device);
            }
        }

        public void SetDeviceTimeoutPeriod(int device, int msecTimeout)
        {
            lock (syncRoot)
            {
                Connection con = Find(new IntPtr(device));
                if (con != null)
                    con.Timeout = msecTimeout;
            }
        }

        public bool SelectSimpleConfiguration(IntPtr device, int configNum, int interfaceNum, int alternate)
        {
            lock (syncRoot)
            {
                return Find(device) != null && configNum == 0 && interfaceNum == 0 && alternate == 0;
            }
        }

        /// <summary>
        /// Takes one telegram; a telegram with a wrong length or checksum is ignored, as the
        /// reader would.
        /// </summary>
        public bool BulkWrite(IntPtr device, uint iIndex, uint endpoint, uint flags, IntPtr buffer, uint cb, IntPtr ovl)
        {
            byte[] telegram = new byte[cb];
            Marshal.Copy(buffer, telegram, 0, (int)cb);
            lock (syncRoot)
            {
                Connection con = Find(device);
                if (con == null || iIndex != 0 || endpoint != OutEndpoint)
                    return false;
                if (cb < 8)
                    return true;
                int len = (telegram[0] << 24) | (telegram[1] << 16) | (telegram[2] << 8) | telegram[3];
                if (len != cb - 8)
                    return true;
                byte[] payload = new byte[len];
                Array.Copy(telegram, 8, payload, 0, len);
                byte xor = 0;
                foreach (byte b in payload)
                    xor ^= b;
                if (xor != telegram[5])
                    return true;
                OnTelegram(con, payload);
                System.Threading.Monitor.PulseAll(syncRoot);
                return true;
            }
        }

        /// <summary>
        /// Returns at most cb bytes of the current transfer; waits up to the device timeout for
        /// one, and fails if none comes.
        /// </summary>
        public bool BulkRead(IntPtr device, uint iIndex, uint endpoint, uint flags, IntPtr buffer, uint cb, ref uint cbRet, IntPtr ovl)
        {
            lock (syncRoot)
            {
                Connection con = Find(device);
                if (con == null || iIndex != 0 || endpoint != InEndpoint)
                    return false;
                if (con.InPackets.Count == 0)
                    System.Threading.Monitor.Wait(syncRoot, con.Timeout);
                if (Find(device) != con || con.InPackets.Count == 0)
                    return false;
                int got = 0;
                while (got < cb && con.InPackets.Count > 0)
                {
                    byte[] p = con.InPackets.Peek();
                    int n = Math.Min((int)cb - got, p.Length - con.InPos);
                    Marshal.Copy(p, con.InPos, IntPtr.Add(buffer, got), n);
                    got += n;
                    con.InPos += n;
                    if (con.InPos < p.Length)
                        break;
                    con.InPackets.Dequeue();
                    con.InPos = 0;
                    if (p.Length < USB_PACKET_SIZE)
                        break;
                }
                cbRet = (uint)got;
                return true;
            }
        }

        /// <summary>
        /// Every key is refused: the real library's keys are not here.
        /// </summary>
        public bool InitializeLibrary(uint key0, uint key1, IntPtr reserved)
        {
            return false;
        }

        private Connection Find(IntPtr device)
        {
            Connection con;
            if (devices.TryGetValue(device, out con) && con.Connected)
                return con;
            return null;
        }

        private void OnTelegram(Connection con, byte[] payload)
        {
            if (con.Response.Count > 0 && IsOk(payload))
            {
                // The host has the previous response packet; the next one follows.
                con.Response.Dequeue();
                if (con.Response.Count > 0)
                    Send(con, con.Response.Peek());
                return;
            }
            con.Response.Clear();
            if (payload.Length < EXT_DK_HEADER_SIZE)
                return;
            con.Request.Write(payload, EXT_DK_HEADER_SIZE, payload.Length - EXT_DK_HEADER_SIZE);
            Send(con, DK_OK);
            if (payload[4] != 0)
                return;

            byte[] answer = Answer(con.Request.ToArray());
            con.Request.SetLength(0);
            for (int pos = 0; pos < answer.Length; pos += MAX_DATA_PACKET)
            {
                int n = Math.Min(MAX_DATA_PACKET, answer.Length - pos);
                byte[] packet = new byte[n + EXT_DK_HEADER_SIZE];
                packet[1] = 12;
                packet[2] = 0x7F;
                packet[3] = 0x7F;
                packet[4] = (byte)(pos + n < answer.Length ? 1 : 0);
                Array.Copy(answer, pos, packet, EXT_DK_HEADER_SIZE, n);
                con.Response.Enqueue(packet);
            }
            Send(con, con.Response.Peek());
        }

        private static bool IsOk(byte[] payload)
        {
            if (payload.Length != DK_OK.Length)
                return false;
            for (int i = 0; i < DK_OK.Length; i++)
                if (payload[i] != DK_OK[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Puts a telegram on the IN endpoint as one transfer of 64-byte packets, ended by a
        /// short or an empty packet.
        /// </summary>
        private static void Send(Connection con, byte[] payload)
        {
            byte[] telegram = new byte[payload.Length + 8];
            telegram[0] = (byte)(payload.Length >> 24);
            telegram[1] = (byte)(payload.Length >> 16);
            telegram[2] = (byte)(payload.Length >> 8);
            telegram[3] = (byte)payload.Length;
            for (int i = 0; i < payload.Length; i++)
            {
                telegram[i + 8] = payload[i];
                telegram[5] ^= payload[i];
            }
            int pos = 0;
            while (true)
            {
                int n = Math.Min(USB_PACKET_SIZE, telegram.Length - pos);
                byte[] p = new byte[n];
                Array.Copy(telegram, pos, p, 0, n);
                con.InPackets.Enqueue(p);
                pos += n;
                if (n < USB_PACKET_SIZE)
                    break;
            }
        }

        /// <summary>
        /// The reader's answer: 200 with a text body of the method and path on one line, then
        /// the request's body.
        /// </summary>
        private static byte[] Answer(byte[] request)
        {
            string text = Encoding.UTF8.GetString(request);
            int headerEnd = text.IndexOf("\r\n\r\n");
            if (headerEnd < 0)
                return Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\n\r\n");
            string[] requestLine = text.Substring(0, text.IndexOf("\r\n")).Split(' ');
            int bodyStart = Encoding.UTF8.GetByteCount(text.Substring(0, headerEnd + 4));
            MemoryStream body = new MemoryStream();
            byte[] line = Encoding.UTF8.GetBytes(requestLine[0] + " " + requestLine[1] + "\n");
            body.Write(line, 0, line.Length);
            body.Write(request, bodyStart, request.Length - bodyStart);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: "
                + body.Length + "\r\n\r\n");
            MemoryStream answer = new MemoryStream();
            answer.Write(head, 0, head.Length);
            body.WriteTo(answer);
            return answer.ToArray();
        }

        #region Not called

        public bool BulkRead(IntPtr device, uint iIndex, uint endpoint, uint flags, IntPtr buffer, uint cb, ref uint cbRet, ref Overlapped ovl) { throw new NotSupportedException(); }
        public bool BulkWrite(IntPtr device, uint iIndex, uint endpoint, uint flags, IntPtr buffer, uint cb, ref Overlapped ovl) { throw new NotSupportedException(); }
        public bool CancelIo(IntPtr device) { throw new NotSupportedException(); }
        public int ResetEndpoint(int device, int iIndex, int endpoint) { throw new NotSupportedException(); }
        public bool ResetDevice(IntPtr device) { throw new NotSupportedException(); }
        public int SetFeature(int device, short target, short index, short feature) { throw new NotSupportedException(); }
        public int ClearFeature(int device, short target, short index, short feature) { throw new NotSupportedException(); }
        public bool GetDeviceDescriptor(IntPtr device, ref UsbDeviceDescriptor descriptor) { throw new NotSupportedException(); }
        public int GetConfigurationDescriptor(int device, int index, ref ConfigurationDescriptor descriptor) { throw new NotSupportedException(); }
        public bool GetStringDescriptor(IntPtr device, int index, short langID, ref StringDescriptor stringDesc) { throw new NotSupportedException(); }
        public int CancelIo(int device) { throw new NotSupportedException(); }
        public void SetDeviceTimeoutHandler(int device, int timeoutHandler) { throw new NotSupportedException(); }
        public int DefaultTimeoutHandler(int device) { throw new NotSupportedException(); }
        public int AcquireConfigLock(int device) { throw new NotSupportedException(); }
        public int ReleaseConfigLock(int device) { throw new NotSupportedException(); }
        public bool GetSelectedConfiguration(int device, ref int configured, ref int configNum, ref int numInterfaces, ref int interfaceNums, ref int altNums) { throw new NotSupportedException(); }
        public int PreSelectConfiguration(int device, int configNum, int numInterfaces, ref int interfaceNums, ref int altNums) { throw new NotSupportedException(); }
        public int SelectConfiguration(int device) { throw new NotSupportedException(); }
        public int IsochRead(int device, int iIndex, int endpoint, int flags, ref IntPtr buffer, int cb, ref int pcbRet, int pol) { throw new NotSupportedException(); }
        public int IsochWrite(int device, int iIndex, int endpoint, int flags, ref IntPtr buffer, int cb, int pol) { throw new NotSupportedException(); }
        public int EnableInterruptMonitoring(int device, int iIndex, int endpoint, int bufferSize) { throw new NotSupportedException(); }
        public int DisableInterruptMonitoring(int device, int iIndex, int endpoint) { throw new NotSupportedException(); }
        public int ReadInterruptData(int device, int iIndex, int endpoint, ref IntPtr buffer, int cb, ref Overlapped pol) { throw new NotSupportedException(); }
        public Overlapped GetDeviceOverlapped(IntPtr device, int index) { throw new NotSupportedException(); }
        public int VendorRead(int device, int requestType, int recipient, int request, int value, int index, ref IntPtr buffer, int cb, int pol) { throw new NotSupportedException(); }
        public bool VendorWrite(IntPtr device, int requestType, int recipient, int request, int value, int index, IntPtr buffer, int cb, IntPtr pol) { throw new NotSupportedException(); }
        public IntPtr GetDeviceHandle(IntPtr device) { throw new NotSupportedException(); }
        public void GetDeviceNameVB(int device, StringBuilder name) { throw new NotSupportedException(); }
        public int SetIsochPacketSize(int device, int iIndex, int endpoint) { throw new NotSupportedException(); }
        public int CleanupLibrary() { throw new NotSupportedException(); }
        public void AssertionFailure(string fileName, int lineNumber) { throw new NotSupportedException(); }
        public int GetFirstInterfaceDescriptor(ref ConfigurationDescriptor configDescriptor) { throw new NotSupportedException(); }
        public int GetNextInterfaceDescriptor(int configDescriptor, int interfaceDescriptor) { throw new NotSupportedException(); }
        public int GetFirstEndpointDescriptor(int interfaceDescriptor) { throw new NotSupportedException(); }
        public void GetVersion(ref int libVersion, ref int driverVersion) { throw new NotSupportedException(); }
        public int GetFriendlyName(string name, StringBuilder friendlyName) { throw new NotSupportedException(); }

        #endregion
    }
}
