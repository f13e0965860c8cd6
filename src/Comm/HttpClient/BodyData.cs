using System;
using System.IO;
using System.Threading;

namespace ElveRo.CALLAREL.Utils.Comm.HttpClient {
    /// <summary>
    /// The body of a response as received so far. HttpResponse appends to it and marks it
    /// complete; each stream from GetStream reads it from the first byte, waiting for more while
    /// the body is not complete.
    /// </summary>
    internal class BodyData {
        private readonly object syncRoot = new object();
        private byte[] data = new byte[0];
        private long length = 0;
        private bool isBodyComplete = false;

        /// <summary>
        /// The number of body bytes appended so far.
        /// </summary>
        public long Length {
            get { lock (syncRoot) { return length; } }
        }

        /// <summary>
        /// Set when no more body will come, also on errors, so body readers stop waiting.
        /// </summary>
        public bool IsBodyComplete {
            get { lock (syncRoot) { return isBodyComplete; } }
            set {
                lock (syncRoot) {
                    isBodyComplete = value;
                    Monitor.PulseAll(syncRoot);
                }
            }
        }

        public void Append(byte[] newData, int offset, int count) {
            if (count <= 0)
                return;
            lock (syncRoot) {
                if (length + count > data.Length) {
                    // The buffer at least doubles, so a body arriving in many small reads is not
                    // copied again for every read.
                    byte[] bigger = new byte[Math.Max(data.Length * 2, length + count)];
                    Array.Copy(data, bigger, length);
                    data = bigger;
                }
                Array.Copy(newData, offset, data, length, count);
                length += count;
                Monitor.PulseAll(syncRoot);
            }
        }

        /// <returns>A new read-only stream over the body, from its first byte.</returns>
        public Stream GetStream() {
            return new BodyStream(this);
        }

        /// <summary>
        /// Copies up to count bytes from position on. Waits while nothing is there yet and the
        /// body is not complete; returns 0 at the end of a complete body.
        /// </summary>
        private int Read(long position, byte[] buffer, int offset, int count) {
            lock (syncRoot) {
                while (position >= length && !isBodyComplete)
                    Monitor.Wait(syncRoot);
                int n = (int) Math.Min(count, length - position);
                if (n <= 0)
                    return 0;
                Array.Copy(data, position, buffer, offset, n);
                return n;
            }
        }

        /// <summary>
        /// Read-only view of the body with its own position.
        /// </summary>
        private class BodyStream : Stream {
            private readonly BodyData owner;
            private long position = 0;

            public BodyStream(BodyData owner) {
                this.owner = owner;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }

            public override long Length {
                get { throw new NotSupportedException(); }
            }

            public override long Position {
                get { return position; }
                set { throw new NotSupportedException(); }
            }

            public override int Read(byte[] buffer, int offset, int count) {
                if (count == 0)
                    return 0;
                int n = owner.Read(position, buffer, offset, count);
                position += n;
                return n;
            }

            public override void Flush() {
            }

            public override long Seek(long offset, SeekOrigin origin) {
                throw new NotSupportedException();
            }

            public override void SetLength(long value) {
                throw new NotSupportedException();
            }

            public override void Write(byte[] buffer, int offset, int count) {
                throw new NotSupportedException();
            }
        }
    }
}
