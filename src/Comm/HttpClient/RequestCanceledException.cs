using System;

namespace ElveRo.CALLAREL.Utils.Comm.HttpClient {
    /// <summary>
    /// Reported through the async result when HttpRequest.Cancel ends a request, so
    /// EndGetResponse throws it.
    /// </summary>
    public class RequestCanceledException : Exception {
        public RequestCanceledException() : base("Request canceled.") {
        }
    }
}
