/*
 * Each BeginRead or BeginWrite starts a new background thread that makes the inner stream's
 * blocking call, and an AdapterAsyncResult carries the arguments in and the byte count or
 * exception out. Start builds the result and starts the thread. Run makes the call, records its
 * outcome, signals completion and then invokes the callback. End waits on that signal and throws
 * any recorded error. Every synchronous member hands straight to the inner stream.
 */
using System;
using System.IO;
using System.Threading;

namespace ElveRo.CALLAREL.Utils.IO
{
    /// <summary>
    /// Wraps a stream with blocking Read and Write so that BeginRead and BeginWrite run them on
    /// threads of their own. A read may wait while writes go on, which the default Begin methods
    /// of Stream do not allow. An exception from the inner Read or Write comes out of EndRead or
    /// EndWrite.
    /// </summary>
    public class AsyncStreamAdapter : Stream
    {
        /// <summary>
        /// Every synchronous member and every background operation uses this stream.
        /// </summary>
        private readonly Stream inner;

        public AsyncStreamAdapter(Stream inner)
        {
            // Checked here, so a null stream fails in the constructor instead of on a worker
            // thread.
            if (inner == null)
                throw new ArgumentNullException("inner");
            this.inner = inner;
        }

        public override bool CanRead { get { return inner.CanRead; } }

        public override bool CanSeek { get { return inner.CanSeek; } }

        public override bool CanWrite { get { return inner.CanWrite; } }

        public override long Length { get { return inner.Length; } }

        public override long Position
        {
            get { return inner.Position; }
            set { inner.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return inner.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            inner.Write(buffer, offset, count);
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            // Returns as soon as the thread is started; the byte count is collected by passing the
            // returned result to EndRead.
            return Start(true, buffer, offset, count, callback, state);
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            // Blocks until the read is done; 0 here is exactly what the inner Read returned.
            return End(asyncResult).BytesRead;
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return Start(false, buffer, offset, count, callback, state);
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            End(asyncResult);
        }

        public override void Flush()
        {
            inner.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return inner.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            inner.SetLength(value);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // With disposing false the inner stream is left alone; the finally still runs
                // base.Dispose if Close throws.
                if (disposing)
                    inner.Close();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private IAsyncResult Start(bool isRead, byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            AdapterAsyncResult ar = new AdapterAsyncResult(this, isRead, buffer, offset, count, callback, state);
            // Each operation gets a thread of its own, so several reads and writes can be in
            // progress at the same time.
            Thread t = new Thread(new ThreadStart(ar.Run));
            // A background thread does not keep the process alive while it is blocked in the inner
            // stream.
            t.IsBackground = true;
            t.Name = isRead ? "AsyncStreamAdapter read" : "AsyncStreamAdapter write";
            t.Start();
            return ar;
        }

        private AdapterAsyncResult End(IAsyncResult asyncResult)
        {
            AdapterAsyncResult ar = asyncResult as AdapterAsyncResult;
            // A result made by another adapter, or not made by an adapter at all, is refused.
            if (ar == null || ar.Owner != this)
                throw new ArgumentException("The IAsyncResult does not come from this stream.");
            // Waits with no timeout. The event is never reset, so End can be called again on the
            // same result and gets the same outcome.
            ar.AsyncWaitHandle.WaitOne();
            if (ar.Error != null)
                throw ar.Error;
            return ar;
        }

        /// <summary>
        /// One read or write: runs it on its thread, then completes and calls the callback.
        /// </summary>
        private class AdapterAsyncResult : IAsyncResult
        {
            private readonly AsyncStreamAdapter owner;
            private readonly bool isRead;
            private readonly byte[] buffer;
            private readonly int offset;
            private readonly int count;
            private readonly AsyncCallback callback;
            private readonly object state;
            /// <summary>
            /// Manual reset and initially unset; Run sets it once the operation is finished.
            /// </summary>
            private readonly ManualResetEvent done = new ManualResetEvent(false);
            /// <summary>
            /// Volatile, so another thread that polls IsCompleted sees it turn true.
            /// </summary>
            private volatile bool isCompleted;
            /// <summary>
            /// Written by the worker thread before done is set; a thread that has waited on done
            /// reads the final value.
            /// </summary>
            private int bytesRead;
            private Exception error;

            public AdapterAsyncResult(AsyncStreamAdapter owner, bool isRead, byte[] buffer, int offset, int count, AsyncCallback callback, object state)
            {
                this.owner = owner;
                this.isRead = isRead;
                this.buffer = buffer;
                this.offset = offset;
                this.count = count;
                this.callback = callback;
                this.state = state;
            }

            public AsyncStreamAdapter Owner { get { return owner; } }

            public int BytesRead { get { return bytesRead; } }

            public Exception Error { get { return error; } }

            public object AsyncState { get { return state; } }

            public WaitHandle AsyncWaitHandle { get { return done; } }

            /// <summary>
            /// False even for an operation that finishes at once, because the work is always done
            /// on the worker thread.
            /// </summary>
            public bool CompletedSynchronously { get { return false; } }

            public bool IsCompleted { get { return isCompleted; } }

            public void Run()
            {
                try
                {
                    // For a write, bytesRead keeps its initial value of 0.
                    if (isRead)
                        bytesRead = owner.inner.Read(buffer, offset, count);
                    else
                        owner.inner.Write(buffer, offset, count);
                }
                catch (Exception e)
                {
                    // Every exception is kept here instead of escaping, so the worker thread ends
                    // normally and End throws it later.
                    error = e;
                }
                // The flag and the event are set before the callback runs, so a callback that
                // calls EndRead or EndWrite returns at once.
                isCompleted = true;
                done.Set();
                // The callback runs on the worker thread, with this result as its argument.
                if (callback != null)
                    callback(this);
            }
        }
    }
}
