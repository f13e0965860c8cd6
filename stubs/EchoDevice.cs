// Stands in for a device that dials in to the reverse server (the device is not here): it connects
// to the listener and answers each HTTP request on that connection with a 200 response whose body
// is the request's method, path and body ("METHOD /path\n" + body), framed by Content-Length.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ElveRo.CALLAREL.Utils.Stubs
{
    public class EchoDevice : IDisposable
    {
        private readonly TcpClient client = new TcpClient();

        /// <summary>
        /// Dials in and answers requests in the background until either end hangs up.
        /// </summary>
        public EchoDevice(IPAddress address, int port)
        {
            client.Connect(address, port);
            Thread thread = new Thread(new ThreadStart(Serve));
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Hangs up.
        /// </summary>
        public void Dispose()
        {
            client.Close();
        }

        private void Serve()
        {
            try
            {
                NetworkStream stream = client.GetStream();
                string head;
                while ((head = ReadHead(stream)) != null)
                {
                    string[] lines = head.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    string[] requestLine = lines[0].Split(' ');
                    int length = 0;
                    for (int i = 1; i < lines.Length; i++)
                        if (lines[i].StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            length = int.Parse(lines[i].Substring(15).Trim());

                    byte[] body = new byte[length];
                    stream.ReadExactly(body, 0, length);
                    byte[] answer = Encoding.UTF8.GetBytes(requestLine[0] + " " + requestLine[1] + "\n" + Encoding.UTF8.GetString(body));
                    byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + answer.Length + "\r\n\r\n");
                    stream.Write(header, 0, header.Length);
                    stream.Write(answer, 0, answer.Length);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// The request line and headers, without the blank line; null once the server hung up.
        /// </summary>
        private static string ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return null;
                head.Append((char)b);
            }
            return head.ToString(0, head.Length - 4);
        }
    }
}
