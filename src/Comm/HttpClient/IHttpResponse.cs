namespace ElveRo.CALLAREL.Utils.Comm.HttpClient
{
    using System;
    using System.Net;
    using System.IO;

    public delegate void ResponseStateChangedHandler(IHttpResponse sender, ResponseState state);

    public enum ResponseState
    {
        ReceivingStatusLine,
        ReceivedStatusLine,
        ReceivingHeader,
        ReceivingBody,
        ReceivingFooter,
        Done,
        Error
    };

    /// <summary>
    /// Response side of IHttpRequest, fed raw bytes through ProcessData.
    /// </summary>
    public interface IHttpResponse
    {
        event ResponseStateChangedHandler StateChanged;

        ResponseState State { get; }

        Exception Error { get; }

        Version Version { get; }

        /// <summary>
        /// Held as a string rather than a number.
        /// </summary>
        string StatusCode { get; }

        string Reason { get; }

        /// <summary>
        /// Whether the server is keeping the connection open after sending the response.
        /// </summary>
        bool KeepAlive { get; }

        WebHeaderCollection Headers { get; }

        /// <summary>
        /// Trailer headers, which may follow the last chunk of a chunked body.
        /// </summary>
        WebHeaderCollection Footers { get; }

        /// <summary>
        /// Create a new stream which represents the body of this response.
        /// Remitting or disconnecting without consuming the body will force a disconnect of any transport based client.
        /// For a given request/response pair, only one body stream may be active at a given time.
        /// </summary>
        /// <returns>A System.IO.Stream object that represents the body of this response.</returns>
        Stream GetNewBodyStream();

        bool AllowStatusLineOnlyResponse { get; set; }

        /// <summary>
        /// Under HTTP a reply to HEAD carries no body, even when its headers give a length.
        /// </summary>
        bool IsResponseToHeadRequest { get; set; }

        /// <summary>
        /// length gives how many bytes of data to take.
        /// </summary>
        void ProcessData(byte[] data, int length);

        void HandleEndOfData(string why);
    }
}
