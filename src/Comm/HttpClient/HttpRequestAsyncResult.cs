/*
 * Tracks one asynchronous HTTP request for the IAsyncResult pattern. It holds the caller's state,
 * the callback and the request that created it. Code in the same assembly records any Error and
 * then calls SetCompleted, which sets IsCompleted and releases threads blocked on AsyncWaitHandle.
 */
using System;
using System.Threading;

namespace ElveRo.CALLAREL.Utils.Comm.HttpClient {

    public class HttpRequestAsyncResult : IAsyncResult {
        private readonly object state;
        private bool completed = false;
        private readonly AsyncCallback callback;
        private Exception error = null;
        readonly IHttpRequest creator;

        private readonly ManualResetEvent waitHandle = new ManualResetEvent(false);

        public HttpRequestAsyncResult(IHttpRequest creator, AsyncCallback callback, object state) {
            this.callback = callback;
            this.creator = creator;
            this.state = state;
        }

        public object AsyncState { get { return state; } }

        public WaitHandle AsyncWaitHandle { get { return waitHandle; } }

        /// <summary>
        /// Always false, since completion is reported only through SetCompleted.
        /// </summary>
        public bool CompletedSynchronously { get { return false; } }

        public bool IsCompleted { get { return completed; } }

        public Exception Error {
            get { return error; }
            internal set { error = value; }
        }

        /// <summary>
        /// Sets the flag before signalling, so a thread woken by the wait handle already sees
        /// IsCompleted as true. The stored callback is not invoked here.
        /// </summary>
        internal void SetCompleted() {
            completed = true;
            waitHandle.Set();
        }

        internal AsyncCallback Callback { get { return callback; } }

        public IHttpRequest Creator {
            get { return creator; }
        }

    }
}
