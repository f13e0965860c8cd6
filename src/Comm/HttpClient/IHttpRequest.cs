namespace ElveRo.CALLAREL.Utils.Comm.HttpClient
{
    using System;
    using System.Net;
    using System.IO;

    /// <summary>
    /// Handler for StateChanged; receives the request and a RequestState value.
    /// </summary>
    public delegate void RequestStateChangedHandler(IHttpRequest sender, RequestState state);

    /// <summary>
    /// Handler for UploadProgress, which reports the amount uploaded as a double.
    /// </summary>
    public delegate void UploadProgressHandler(IHttpRequest sender, double uploaded);

    /// <summary>
    /// Declared in the order a request is sent and answered. Error is kept apart from Done so
    /// callers can tell a failed request from a finished one.
    /// </summary>
    public enum RequestState
    {
        Idle,
        SendingRequestLine,
        SendingRequestHeader,
        SendingBody,
        ReceivingResponse,
        Done,
        Error
    };

    /// <summary>
    /// Contract for one HTTP request whose progress is readable through State. The response comes
    /// back as an IHttpResponse, either from GetResponse or through the Begin and End pair.
    /// </summary>
    public interface IHttpRequest
    {
        event RequestStateChangedHandler StateChanged;

        event UploadProgressHandler UploadProgress;

        /// <summary>
        /// The state of the request.
        /// Subscribe to StateChanged to be notified when the State changes.
        /// </summary>
        RequestState State { get; }

        /// <summary>
        /// The request timeout value, in milliseconds. Zero, the default, disables it.
        /// </summary>
        int Timeout { get; set; }

        /// <summary>
        /// Represents the timeout value, in milliseconds, to use when sending a request. Zero, the default, disables it.
        /// </summary>
        int SendTimeout { get; set; }

        /// <summary>
        /// Represents the timeout value, in milliseconds, to use when receiving a response to a request. Zero, the default, disables it.
        /// </summary>
        int ReceiveTimeout { get; set; }

        /// <summary>
        /// The method associated with this request (default is GET).
        /// </summary>
        string Method { get; set; }

        /// <summary>
        /// The URI associated with this request.
        /// </summary>
        string Uri { get; set; }

        /// <summary>
        /// The version associated with this request (used to build the request line).
        /// </summary>
        Version Version { get; set; }

        /// <summary>
        /// A collection of the name/value pairs that make up the HTTP header.
        /// </summary>
        WebHeaderCollection Headers { get; }

        /// <summary>
        /// The optional body of this request.
        /// </summary>
        Stream Body { get; set; }

        /// <summary>
        /// The server output stream.
        /// </summary>
        Stream ServerStream { get; set; }

        /// <summary>
        /// Return the result after receiving and parsing the header only so the full Result of receiving the request will be available (in the Streams)
        /// as it is being retrieved from the remote server. This can be useful for large files. To do this, set this property to true. Otherwise, the
        /// Result will not be returned until the remote server completes sending the file.
        /// </summary>
        bool ReturnResultAfterHeaderReceived { get; set; }

        /// <summary>
        /// Allow a request for the server to respond with simply the status line and no headers (a la HTTP/0.9).
        /// </summary>
        bool AllowStatusLineOnlyResponse { get; set; }

        /// <summary>
        /// Fills in Host for HTTP/1.1 and Content-Length from the body, and checks a given Content-Length
        /// against the body.
        /// </summary>
        void SanitizeHeaders();

        /// <returns>A byte array containing the raw bytes of request line.</returns>
        byte[] GetRequestLineBytes();

        /// <summary>
        /// Standard asynchronous pattern: callback and state come back through the returned
        /// IAsyncResult, which must then be passed to EndGetResponse.
        /// </summary>
        IAsyncResult BeginGetResponse(AsyncCallback callback, object state);

        /// <summary>
        /// Takes the IAsyncResult from BeginGetResponse and returns the response it produced.
        /// </summary>
        IHttpResponse EndGetResponse(IAsyncResult ar);

        /// <returns>A completely populated response object containing the result of the request.</returns>
        IHttpResponse GetResponse();

        /// <summary>
        /// Cancels a submitted request that has not yet completed.
        /// </summary>
        void Cancel();
    }
}
