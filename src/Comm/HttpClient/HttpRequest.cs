/*
 * Sends one HTTP/1.0 or 1.1 request over a stream the caller supplies and feeds the bytes that
 * come back into an IHttpResponse, using the Begin/End asynchronous pattern throughout.
 * BeginGetResponse checks the settings and headers and then starts a chain of callbacks. The
 * request line is written first, then the header block, then the body in chunks of up to 2048
 * bytes; reading begins as soon as the request line has been written. The response's state changes
 * complete the IAsyncResult that EndGetResponse waits on. The request state, the timer keys and
 * the send-error flag are shared by stream callbacks and timer threads, so they are mostly changed
 * under syncRoot. Settings can change only while the state is Idle, and an instance serves a
 * single request.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Threading;

using ElveRo.CALLAREL.Utils.Logging;

namespace ElveRo.CALLAREL.Utils.Comm.HttpClient
{
    /// <summary>
    /// All public setters call CheckChangesAllowed, so the configuration is frozen once
    /// BeginGetResponse leaves the Idle state.
    /// </summary>
    public class HttpRequest : ALoggable, IHttpRequest
    {
        private string method = "GET";
        /// <summary>
        /// This lock is shared by the caller's thread, stream completion callbacks and Timer
        /// threads. StateChanged handlers and the async callback are often invoked while it is
        /// held.
        /// </summary>
        private readonly object syncRoot = new object();
        private string uri = "/";
        private Version version = HttpVersion.Version11;
        private readonly WebHeaderCollection headers = new WebHeaderCollection();
        private Stream body;

        /// <summary>
        /// There is one response object per request. Its StateChanged event is what finally
        /// completes or fails the request.
        /// </summary>
        private readonly IHttpResponse response = new HttpResponse();
        /// <summary>
        /// This buffer is reused for every read. The next BeginRead is issued only after
        /// ProcessData has consumed the previous bytes, so only one read is outstanding at a time.
        /// </summary>
        private readonly byte[] recvBuffer = new byte[2048];

        /// <summary>
        /// The state moves Idle, SendingRequestHeader, optionally SendingBody, ReceivingResponse,
        /// then Done or Error. Done and Error are terminal for SetAndFireState, and the state never
        /// returns to Idle.
        /// </summary>
        private RequestState reqState = RequestState.Idle;

        private Stream serverStream;

        private HttpRequestAsyncResult asyncRes;
        /// <summary>
        /// SanitizeHeaders sets this from the Content-Length header or from the body's remaining
        /// length. A value of 0 means no body is written, and the request moves to
        /// ReceivingResponse right after the header block.
        /// </summary>
        private long contentLength;
        /// <summary>
        /// This flag makes the completion callback run at most once. Once it is set, Cancel does
        /// nothing and HandleError no longer records its exception in the async result.
        /// </summary>
        private bool asyncHandlerCalled;
        /// <summary>
        /// When true, the callback and EndGetResponse are released as soon as the response reaches
        /// ReceivingBody, while the body is still being read into the response.
        /// </summary>
        private bool returnResultAfterHeaderReceived = false;
        /// <summary>
        /// BeginGetResponse copies this value into the response when the request starts.
        /// </summary>
        private bool allowStatusLineOnlyResponse;
        // Used during a send operation (body)
        private long bodyBytesSent;

        #region Valid methods
        private static readonly string[] VALID_METHODS =
            new string[]{ "GET", "POST", "HEAD", "DELETE", "PUT", "OPTIONS" };
        #endregion
        
        #region Timeouts data
        private int sendTimeout;
        private int receiveTimeout;
        private int timeout;
        private Timer timeoutTimer;
        /// <summary>
        /// Each timer has a key that is advanced on every start and stop and passed as the timer's
        /// state. A callback whose state no longer matches the current key belongs to a stopped or
        /// replaced timer and is ignored.
        /// </summary>
        private int timeoutKey;

        private int sendTimeoutKey;
        private int receiveTimeoutKey;
        private Timer sendTimeoutTimer;
        private Timer receiveTimeoutTimer;

        #endregion
        
        // Used during a send operation (body)
        private bool errorSendingRequest = false;

        #region Events and props
        public event RequestStateChangedHandler StateChanged;
        public event UploadProgressHandler UploadProgress;

        public RequestState State { get { return this.reqState; } }

        /// <summary>
        /// This is the overall limit in milliseconds, counted from just after the request-line
        /// write is started until the response reaches Done; 0 disables it.
        /// </summary>
        public int Timeout
        {
            get { return timeout; }
            set
            {
                CheckChangesAllowed();
                if (value < 0)
                    throw new ArgumentOutOfRangeException();
                timeout = value;
            }
        }

        /// <summary>
        /// Timeout for sending data
        /// </summary>
        public int SendTimeout
        {
            get { return sendTimeout; }
            set
            {
                CheckChangesAllowed();
                if (value < 0)
                    throw new ArgumentOutOfRangeException();
                sendTimeout = value;
            }
        }

        /// <summary>
        /// Timeout for receiving data.
        /// 
        /// NOTES:
        /// 
        /// When set to zero it has no effect.
        /// If larger than zero, the timeout is reset upon data reception.
        /// 
        /// </summary>
        public int ReceiveTimeout
        {
            get { return receiveTimeout; }
            set
            {
                CheckChangesAllowed();
                if (value < 0)
                    throw new ArgumentOutOfRangeException();
                receiveTimeout = value;
            }
        }

        /// <summary>
        /// Gets or sets the method.
        /// </summary>
        /// <remarks>
        /// Valid methods are: GET, POST, HEAD, DELETE, PUT, OPTIONS
        /// </remarks>
        /// <value>The method.</value>
        /// <exception cref="ArgumentNullException">Assigned value is null</exception>
        /// <exception cref="ArgumentException">Assigned value is not in valid method list</exception>
        public string Method
        {
            get { return method; }
            set
            {
                CheckChangesAllowed();
                if (value == null)
                    throw new ArgumentNullException();

                // The value is uppercased before matching, so "post" is stored as "POST".
                value = value.ToUpper();
                for (int i = 0; i < VALID_METHODS.Length; ++i)
                {
                    if (value == VALID_METHODS[i])
                    {
                        method = value;
                        return;
                    }
                }

                throw new ArgumentException("Method '" + value + "' is not supported.");
            }
        }

        public string Uri
        {
            get { return uri; }
            set
            {
                CheckChangesAllowed();
                if (value == null)
                    throw new ArgumentNullException();

                if (value == "*" || value.StartsWith("/"))
                    uri = value;
                else
                    throw new ArgumentException("URI '" + value + "' not supported.");
            }
        }

        public Version Version
        {
            get { return version; }
            set
            {
                CheckChangesAllowed();
                if (value == null)
                    throw new ArgumentNullException();

                // GetRequestLineBytes writes "1.0" for Version10 and "1.1" for anything else, so
                // only these two values are accepted.
                if (value != HttpVersion.Version10 && value != HttpVersion.Version11)
                    throw new ArgumentException("Version not supported.");

                version = value;
            }
        }

        /// <summary>
        /// The header collection has no CheckChangesAllowed guard. It is read by SanitizeHeaders at
        /// the start and serialized when the header block is sent.
        /// </summary>
        public WebHeaderCollection Headers { get { return headers; } }

        /// <summary>
        /// The body is read from its current position. It is closed once all contentLength bytes
        /// are written, or on a send error.
        /// </summary>
        public Stream Body
        {
            get { return body; }
            set
            {
                CheckChangesAllowed();
                body = value;
            }
        }

        /// <summary>
        /// Request writes and response reads overlap on this stream once the request line has been
        /// sent, and the stream is closed on error.
        /// </summary>
        public Stream ServerStream
        {
            get { return serverStream; }
            set
            {
                CheckChangesAllowed();

                if (value == null)
                    throw new ArgumentNullException();

                serverStream = value;
            }
        }

        public bool ReturnResultAfterHeaderReceived
        {
            get { return returnResultAfterHeaderReceived; }
            set 
            {
                CheckChangesAllowed();
                returnResultAfterHeaderReceived = value; 
            }
        }

        public bool AllowStatusLineOnlyResponse
        {
            get { return allowStatusLineOnlyResponse; }
            set 
            {
                CheckChangesAllowed();
                allowStatusLineOnlyResponse = value; 
            }
        }

        #endregion

        /// <summary>
        /// BeginGetResponse calls this before anything is written, and it fixes contentLength,
        /// which decides whether a body is sent and how much of it. A missing Content-Length is
        /// filled in from the body; for example, a 300-byte stream at position 100 gives
        /// "Content-Length: 200".
        /// </summary>
        public void SanitizeHeaders()
        {
            // HTTP/1.1 needs a Host header, so "localhost" is filled in when none was given.
            if (version == HttpVersion.Version11 && String.IsNullOrEmpty(headers["Host"]))
                headers["Host"] = "localhost";

            string contentLen = headers["Content-Length"];
            contentLength = 0;
            try
            {
                if (contentLen != null)
                    contentLength = long.Parse(contentLen);
            }
            catch
            {
                // A non-numeric or out-of-range value is reported as a ProtocolViolationException
                // in place of the parse exception.
                throw new ProtocolViolationException("Content-Length is not a number.");
            }

            // A header of 0 without a body passes; any other value needs a body to read from.
            if (body == null && contentLength != 0)
                throw new ProtocolViolationException("Content-Length can only be 0 if no body present.");

            // A body shorter than the declared length is rejected, while a longer one is allowed;
            // only contentLength bytes are sent, so a 100-byte body with "Content-Length: 40"
            // sends 40 bytes. The body is read from its current position, so only the bytes from
            // there on count.
            if (body != null)
            {
                if (String.IsNullOrEmpty(contentLen))
                {
                    // Auto calc content-length based on body length
                    try
                    {
                        // This needs a body that can report Length and Position; if it cannot, the
                        // IOException below is thrown.
                        contentLength = body.Length - body.Position;
                    }
                    catch
                    {
                        throw new IOException("Unable to read size from.");
                    }
                    headers["Content-Length"] = contentLength.ToString();
                }
                else
                {
                    // Verify Content-Length integrity
                    if (contentLength > body.Length - body.Position)
                        throw new ProtocolViolationException("Content-Length header bigger than available body data.");
                }
            }
        }

        /// <summary>
        /// For example, method "GET", uri "/a" and version 1.1 give "GET /a HTTP/1.1\r\n".
        /// </summary>
        public byte[] GetRequestLineBytes()
        {
            string requestLine = string.Format("{0} {1} HTTP/{2}\r\n", method, uri,
                (version == HttpVersion.Version10) ? "1.0" : "1.1");
            return Encoding.UTF8.GetBytes(requestLine);
        }

        /// <summary>
        /// The state leaves Idle before validation, so a second call fails. Any validation failure
        /// or synchronous write failure leaves the request in Error and is rethrown to the caller.
        /// Only the request-line write starts here; the rest of the exchange continues in stream
        /// callbacks.
        /// </summary>
        public IAsyncResult BeginGetResponse(AsyncCallback callback, Object state)
        {
            try
            {
                CheckCanSendRequest();
                SanitizeHeaders();
            }
            catch
            {
                this.reqState = RequestState.Error;
                throw;
            }

            // This reports the SendingRequestHeader state that CheckCanSendRequest has already
            // set.
            FireStateChanged();
            if (method == "HEAD")
                response.IsResponseToHeadRequest = true;

            // The handler is subscribed before any data can arrive, because reading starts once
            // the request line has been written.
            response.StateChanged += new ResponseStateChangedHandler(OnResponseStateChanged);
            response.AllowStatusLineOnlyResponse = allowStatusLineOnlyResponse;
            asyncRes = new HttpRequestAsyncResult(this, callback, state);

            Log(LogMessageType.Timing, "New Request started.");

            try
            {
                StartSendRequestLine();
            }
            catch
            {
                this.reqState = RequestState.Error;
                throw;
            }

            // The overall timer starts only after the request-line write has been issued; if that
            // write throws, no overall timer is created.
            StartTimeoutTimer();

            return asyncRes;
        }

        /// <summary>
        /// This blocks until CallAsyncHandler completes the result, then rethrows any error that
        /// HandleError recorded. With ReturnResultAfterHeaderReceived, the returned response may
        /// still be receiving its body.
        /// </summary>
        public IHttpResponse EndGetResponse(IAsyncResult ar)
        {
            HttpRequestAsyncResult asyncRes = ar as HttpRequestAsyncResult;
            if (asyncRes == null)
                throw new ArgumentException("Parameter ar cannot be null and must be of type HttpRequestAsyncResult");

            if (asyncRes.Creator != this)
                throw new ArgumentException("Argument ar not originating from this object.");

            asyncRes.AsyncWaitHandle.WaitOne();

            if (asyncRes.Error != null)
                throw asyncRes.Error;
            return response;
        }

        /// <summary>
        /// This is the synchronous form: the calling thread blocks until the request completes or
        /// fails.
        /// </summary>
        public IHttpResponse GetResponse()
        {
            IAsyncResult asyncRes = BeginGetResponse(null, null);
            return EndGetResponse(asyncRes);
        }

        /// <summary>
        /// This fails an in-flight request with RequestCanceledException and closes the streams. It
        /// does nothing before BeginGetResponse or after the result has been delivered.
        /// </summary>
        public void Cancel()
        {
            lock (syncRoot)
            {
                if (reqState == RequestState.Idle || asyncHandlerCalled)
                    return;
                HandleError(new RequestCanceledException());
            }
        }

        #region Internal helpers
        
        /// <summary>
        /// The Idle check and the state change happen under one lock, so two concurrent
        /// BeginGetResponse calls cannot both proceed. Because the state changes before the
        /// ServerStream check, a missing stream still leaves the request in Error.
        /// </summary>
        private void CheckCanSendRequest()
        {
            lock (syncRoot)
            {
                if (reqState != RequestState.Idle)
                    throw new InvalidOperationException("Request cannot be reused.");
                reqState = RequestState.SendingRequestHeader;
            }
            if (serverStream == null)
                throw new InvalidOperationException("No ServerStream set.");
        }

        #region Sending request line
        /// <summary>
        /// Only IO, NotSupported and ObjectDisposed exceptions from BeginWrite are converted. They
        /// reach the caller of BeginGetResponse as an IOException thrown by
        /// HandleErrorSendingRequestLine, not through the async result.
        /// </summary>
        private void StartSendRequestLine()
        {
            byte[] buf;
            lock (syncRoot)
            {
                buf = GetRequestLineBytes();
                StartSendTimeoutTimer();
                try
                {
                    serverStream.BeginWrite(buf, 0, buf.Length, new AsyncCallback(EndSendRequestLine), null);
                }
                catch (IOException e)
                {
                    HandleErrorSendingRequestLine(e);
                }
                catch (NotSupportedException e)
                {
                    HandleErrorSendingRequestLine(e);
                }
                catch (ObjectDisposedException e)
                {
                    HandleErrorSendingRequestLine(e);
                }
            }
            Log(LogMessageType.Trace, "End StartSendRequestLine");
        }

        /// <summary>
        /// This runs synchronously inside BeginGetResponse, so the failure is reported by throwing.
        /// The original exception survives only as text in the message.
        /// </summary>
        private void HandleErrorSendingRequestLine(Exception exception)
        {
            StopSendTimeoutTimer();
            CloseStreams();
            string msg = "Error sending request line (" + exception.Message + ").";
            throw new IOException(msg);
        }

        /// <summary>
        /// On success, both the header write and the first read start after the lock is released,
        /// so response data is read while the header and body are still being sent.
        /// </summary>
        private void EndSendRequestLine(IAsyncResult ar)
        {
            // Send request line complete !!!
            bool startSendHeader = false;
            lock (syncRoot)
            {
                StopSendTimeoutTimer();
                try
                {
                    serverStream.EndWrite(ar);
                    startSendHeader = true;
                }
                catch (Exception e)
                {
                    // A failure here completes the async result with an IOException through
                    // HandleError.
                    HandleAsIOError("Error while sending request line (" + e.Message + ").", e);
                }
            }
            if (startSendHeader)
            {
                StartSendRequestHeader();
                StartReceivingData();
            }
            Log(LogMessageType.Trace, "End EndSendRequestLine");
        }
        #endregion

        #region Sending request header

        private void StartSendRequestHeader()
        {
            byte[] headerBytes = GetRequestHeaderBytes();
            lock (syncRoot)
            {
                // This normally changes nothing, because CheckCanSendRequest already set
                // SendingRequestHeader.
                SetAndFireState(RequestState.SendingRequestHeader);
                StartSendTimeoutTimer();
                try
                {
                    serverStream.BeginWrite(headerBytes, 0, headerBytes.Length, new AsyncCallback(EndSendRequestHeader), null);
                }
                catch (Exception e)
                {
                    HandleSendRequestError("Error sending request header.", e);
                }
            }
            Log(LogMessageType.Trace, "End StartSendRequestHeader");
        }

        /// <summary>
        /// EndWrite runs outside the lock and its exception is kept, so the error is handled under
        /// the lock together with stopping the send timer.
        /// </summary>
        private void EndSendRequestHeader(IAsyncResult ar)
        {
            // Send request header complete !!!
            Exception outerException = null;
            try
            {
                serverStream.EndWrite(ar);
            }
            catch (Exception e)
            {
                outerException = e;
            }

            // Without a body, the request moves straight to ReceivingResponse and the receive
            // timeout starts. If the request has already ended, SetAndFireState returns false and
            // no timer is started.
            lock (syncRoot)
            {
                StopSendTimeoutTimer();
                if (outerException != null)
                    HandleSendRequestError("Error sending request header.", outerException);
                else if (contentLength <= 0 && SetAndFireState(RequestState.ReceivingResponse))
                    StartReceiveTimeoutTimer();
            }
            // The first body chunk is started outside the lock; StartSendBody takes the lock
            // itself.
            if (!errorSendingRequest && contentLength > 0)
                StartSendBody();
            Log(LogMessageType.Trace, "End EndSendRequestHeader");
        }
        #endregion

        #region Sending request body
        /// <summary>
        /// Each call sends one chunk, and OnEndSendBody calls it again until bodyBytesSent reaches
        /// contentLength, so only one body write is outstanding. bodyBytesSent is advanced before
        /// the write completes.
        /// </summary>
        private void StartSendBody()
        {
            int bytesInBodyBuf;
            byte[] bodyBuf;
            lock (syncRoot)
            {
                bodyBuf = GetBodyBytesToSend(out bytesInBodyBuf);
                if (bytesInBodyBuf < 0)
                    return;

                // If the request has already reached Done or Error, for example after a timeout or
                // a cancel, sending stops here.
                if (!SetAndFireState(RequestState.SendingBody))
                    return;

                bodyBytesSent += bytesInBodyBuf;
                StartSendTimeoutTimer();
                try
                {
                    serverStream.BeginWrite(bodyBuf, 0, bytesInBodyBuf, new AsyncCallback(OnEndSendBody), null);
                }
                catch (Exception e)
                {
                    HandleSendRequestError("Error sending request body.", e);
                }
            }
        }

        /// <summary>
        /// Progress is reported after each chunk; for example, 2048 of 5000 bytes gives 0.4096.
        /// Once everything is written, the body is closed and the request waits for the response
        /// under the receive timeout.
        /// </summary>
        private void OnEndSendBody(IAsyncResult ar)
        {
            // Send body chunk complete !!!
            Exception outerException = null;
            try
            {
                serverStream.EndWrite(ar);
            }
            catch (Exception e)
            {
                outerException = e;
            }

            InvokeUploadProgress((double)bodyBytesSent / contentLength);

            bool allSent;
            lock (syncRoot)
            {
                StopSendTimeoutTimer();
                if (outerException != null)
                    HandleSendRequestError("Error sending request body.", outerException);
                // This is an equality test. contentLength is positive here, because the body path
                // is entered only when it is greater than zero.
                allSent = (contentLength == bodyBytesSent);
                if (allSent && !errorSendingRequest)
                {
                    body.Close();
                    if (SetAndFireState(RequestState.ReceivingResponse))
                        StartReceiveTimeoutTimer();
                }
            }
            if (!allSent && !errorSendingRequest)
                StartSendBody();
        }

        /// <summary>
        /// When a timeout is set, an upload failure does not fail the request at once. The body is
        /// closed, errorSendingRequest stops further sends, and reading continues, so a response
        /// the server already sent can still arrive. The request then ends in Error when that
        /// response is Done. With both Timeout and ReceiveTimeout at 0, the error is raised
        /// immediately instead.
        /// </summary>
        private void HandleSendRequestError(string msg, Exception e)
        {
            Log(LogMessageType.Debug, msg);
            StopSendTimeoutTimer();
            if (body != null)
                body.Close();
            errorSendingRequest = true;
            if (timeout == 0 && receiveTimeout == 0)
                HandleAsIOError(msg, e);
            else
                StartReceiveTimeoutTimer();
        }

        private byte[] GetBodyBytesToSend(out int bytesInBuf)
        {
            // The chunk size is at most 2048 bytes and never more than is still owed. With
            // contentLength 5000 and full reads, the chunks are 2048, 2048 and 904 bytes.
            long toRead = Math.Min(2048, contentLength);
            toRead = Math.Min(toRead, contentLength - bodyBytesSent);

            byte[] bodyBuf = new byte[toRead];
            try
            {
                bytesInBuf = body.Read(bodyBuf, 0, bodyBuf.Length);
            }
            catch (Exception e)
            {
                this.Log(LogMessageType.Error, "Error reading body data " + e);
                HandleAsIOError("Error while reading body data.", e);
                errorSendingRequest = true;
                // A value of -1 tells StartSendBody that the request has already been failed by
                // the read error.
                bytesInBuf = -1;
                return null;
            }

            return bodyBuf;
        }
        #endregion

        #region Receiving data
        /// <summary>
        /// The receive timeout restarts only in ReceivingResponse. It therefore starts counting
        /// after the whole request is written and then resets on every received chunk; reads begun
        /// earlier run without it.
        /// </summary>
        private void StartReceivingData()
        {
            Log(LogMessageType.Trace, "StartReceivingData");
            lock (syncRoot)
            {
                if (State == RequestState.Done || State == RequestState.Error)
                    return;

                if (State == RequestState.ReceivingResponse)
                {
                    StopReceiveTimeoutTimer();
                    StartReceiveTimeoutTimer();
                }

                try
                {
                    serverStream.BeginRead(recvBuffer, 0, recvBuffer.Length, new AsyncCallback(OnEndReceiveData), null);

                }
                catch (Exception e)
                {
                    this.Log(LogMessageType.Error, "Error in startRecv data " + e);
                    // A read failure is handed to the response as end of data, and the request's
                    // outcome then follows from the response state change.
                    response.HandleEndOfData("Read error");
                }
            }
        }

        /// <summary>
        /// EndRead runs outside the lock. A zero-byte read means the peer closed the stream;
        /// otherwise the bytes go to the response and the next read starts.
        /// </summary>
        private void OnEndReceiveData(IAsyncResult ar)
        {
            Exception exc = null;
            int bytesRead = 0;

            Log(LogMessageType.Trace, "OnEndReceiveData");
            try
            {
                bytesRead = serverStream.EndRead(ar);
            }
            catch (Exception e)
            {
                exc = e;
                this.Log(LogMessageType.Error, "Error in OnEndReceiveData data " + exc);
                response.HandleEndOfData("Read error");
            }
            // The timer is stopped in every case; StartReceivingData starts a fresh one if the
            // request is still receiving.
            StopReceiveTimeoutTimer();

            if (exc == null)
            {
                if (bytesRead == 0)
                {
                    // Received 0 bytes: end of data.
                    response.HandleEndOfData("Closed");
                }
                else
                {
                    response.ProcessData(recvBuffer, bytesRead);
                    StartReceivingData();
                }
            }
        }
        #endregion

        #region Response state changed
        /// <summary>
        /// A response Error fails the request. Done stops all timers, sets Done (or Error if the
        /// upload failed) and completes the async result. ReceivingBody completes the result early
        /// only when ReturnResultAfterHeaderReceived is set; a later Done still changes the state,
        /// but CallAsyncHandler then does nothing.
        /// </summary>
        private void OnResponseStateChanged(IHttpResponse sender, ResponseState respState)
        {
            lock (syncRoot)
            {
                if (respState == ResponseState.Error)
                    this.Log(LogMessageType.Error, "ResponseStateChange to: {0}, Error: {1}", respState, sender.Error);
                else
                    this.Log(LogMessageType.Debug, "ResponseStateChange to: {0}", respState);

                if (respState == ResponseState.Error)
                    HandleError(response.Error);
                else if (respState == ResponseState.Done)
                {
                    // Response completed
                    DisableTimers();
                    if (errorSendingRequest)
                    {
                        CloseStreams();
                        SetAndFireState(RequestState.Error);
                    }
                    else
                    {
                        SetAndFireState(RequestState.Done);
                    }
                    CallAsyncHandler();
                }
                else if (returnResultAfterHeaderReceived && respState == ResponseState.ReceivingBody)
                {
                    CallAsyncHandler();
                }
            }

        }

        #endregion

        #region Timeout related

        /// <summary>
        /// The key wraps at 10000, so 9999 becomes 0, and a stale timer's key could match again
        /// only after 10000 further changes.
        /// </summary>
        private static int GetNewTimeoutKey(int currentVal)
        {
            return (currentVal + 1) % 10000;
        }

        private void StartTimeoutTimer()
        {
            if (timeout == 0)
                return;
            timeoutKey = GetNewTimeoutKey(timeoutKey);

            Log(LogMessageType.Timing, "Starting Timeout. New key: {0}", timeoutKey);
            // The period is 0, so this is a one-shot timer whose state is the current key.
            timeoutTimer = new Timer(new TimerCallback(OnTimeout), timeoutKey, timeout, 0);
        }

        private void OnTimeout(object state)
        {
            lock (syncRoot)
            {
                Log(LogMessageType.Timing, "OnTimeout. Object's key: {0}, our key: {1}", timeoutKey, state);
                // The null and key checks under the lock drop callbacks from timers that were
                // already stopped or replaced.
                if (timeoutTimer == null || timeoutKey != (int)state)
                    return;
                HandleError(new TimeoutException("Timeout expired."));
            }
        }

        private void StartSendTimeoutTimer()
        {
            if (sendTimeout == 0)
                return;
            sendTimeoutKey = GetNewTimeoutKey(sendTimeoutKey);

            Log(LogMessageType.Timing, "Starting SendTimeout. New key: {0}", sendTimeoutKey);
            sendTimeoutTimer = new Timer(new TimerCallback(OnSendTimeout), sendTimeoutKey, sendTimeout, 0);
        }

        private void OnSendTimeout(object state)
        {
            lock (syncRoot)
            {
                Log(LogMessageType.Timing, "OnSendTimeout. Object's key: {0}, our key: {1}", sendTimeoutKey, state);
                if (sendTimeoutTimer == null || sendTimeoutKey != (int)state)
                    return;
                HandleError(new TimeoutException("Send operation timed out. State: " + reqState));
            }
        }

        private void StartReceiveTimeoutTimer()
        {
            if (receiveTimeout == 0)
                return;

            // A timer that still exists at restart is only logged; the new key turns the old
            // timer's callback into a no-op.
            if (receiveTimeoutTimer != null)
                Log(LogMessageType.Error, "Restarting timeout timer !!!!!");

            receiveTimeoutKey = GetNewTimeoutKey(receiveTimeoutKey);

            Log(LogMessageType.Timing, "Starting Recv.Timeout. New key: {0}", receiveTimeoutKey);
            receiveTimeoutTimer = new Timer(new TimerCallback(OnReceiveTimeout), receiveTimeoutKey, receiveTimeout, 0);
        }

        private void OnReceiveTimeout(object state)
        {
            lock (syncRoot)
            {
                Log(LogMessageType.Timing, "OnReceiveTimeout. Object's key: {0}, our key: {1}", receiveTimeoutKey, state);
                if (receiveTimeoutTimer == null || receiveTimeoutKey != (int)state)
                    return;

                // The request is failed first, and then the response's data is ended with the
                // timeout message.
                string msg = "Receive operation timed out.";
                HandleError(new TimeoutException(msg));
                response.HandleEndOfData(msg);
            }
        }

        /// <summary>
        /// This runs when the response is Done. After an error the overall timer stays set, but its
        /// callback reaches HandleError, which returns at once because the state is already Error.
        /// </summary>
        private void DisableTimers()
        {
            lock (syncRoot)
            {
                Log(LogMessageType.Timing, "Stop TimeoutTimer. Key: {0}", timeoutKey);
                if (timeoutTimer != null)
                {
                    timeoutTimer.Dispose();
                    timeoutTimer = null;
                    timeoutKey = GetNewTimeoutKey(timeoutKey);
                }

                StopSendTimeoutTimer();
                StopReceiveTimeoutTimer();
            }
        }

        private void StopSendTimeoutTimer()
        {
            lock (syncRoot)
            {
                Log(LogMessageType.Timing, "Stop SendTimeoutTimer. Key: {0}", sendTimeoutKey);
                if (sendTimeoutTimer != null)
                {
                    sendTimeoutTimer.Dispose();
                    sendTimeoutTimer = null;
                    // Advancing the key on stop means a callback already queued for the disposed
                    // timer sees a different key and does nothing.
                    sendTimeoutKey = GetNewTimeoutKey(sendTimeoutKey);
                }
            }
        }

        private void  StopReceiveTimeoutTimer()
        {
            lock (syncRoot)
            {
                Log(LogMessageType.Timing, "Stop ReceiveTimeoutTimer. Key: {0}", receiveTimeoutKey);
                if (receiveTimeoutTimer != null)
                {
                    receiveTimeoutTimer.Dispose();
                    receiveTimeoutTimer = null;
                    receiveTimeoutKey = GetNewTimeoutKey(receiveTimeoutKey);
                }
            }
        }
        #endregion

        private void HandleAsIOError(string msg, Exception e)
        {
            HandleError(new IOException(msg, e));
        }

        /// <summary>
        /// Processes a request error. Handles reporting it to the user and closing the streams.
        /// </summary>
        /// <param name="exception">The exception</param>
        private void HandleError(Exception exception)
        {
            Log(LogMessageType.Error, "HandleError:" + exception.Message + " " + exception.GetType() +
                "\n " + exception.StackTrace);
            // Only the first error counts; later ones, such as a timeout after a cancel, are
            // logged and dropped.
            if (this.reqState == RequestState.Error)
                return;
            this.reqState = RequestState.Error;
            // If the result was already delivered early, the exception is not recorded in it and
            // shows only through the Error state.
            if (!asyncHandlerCalled)
            {
                asyncRes.Error = exception;
                CallAsyncHandler();
            }
            // The callback runs before the streams close and before StateChanged fires.
            CloseStreams();
            FireStateChanged();
        }

        /// <summary>
        /// Exceptions from Close are swallowed, so closing never replaces the error being reported.
        /// </summary>
        private void CloseStreams()
        {
            if (body != null)
            {
                try
                {
                    body.Close();
                }
                catch
                {
                }
            }
            try
            {
                serverStream.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Calls the async callback (if any) and sets the IAsyncResult to the completed/done status.
        /// </summary>
        private void CallAsyncHandler()
        {
            if (this.asyncHandlerCalled)
                return;

            // The flag is set before the callback runs, so a Cancel made from inside the callback
            // returns early.
            this.asyncHandlerCalled = true;
            asyncRes.SetCompleted();
            if (asyncRes.Callback != null)
                asyncRes.Callback(asyncRes);
        }

        /// <summary>
        /// Checks if changes of the request parameters are allowed at the current time.
        /// </summary>
        /// <exception cref="InvalidOperationException">Operation not allowed in current state</exception>
        private void CheckChangesAllowed()
        {
            if (reqState != RequestState.Idle)
                throw new InvalidOperationException("Operantion not allowed once a request is in progress.");
        }

        /// <summary>
        /// This returns false once the state is Done or Error, so callers can stop. An unchanged
        /// state returns true without firing the event.
        /// </summary>
        private bool SetAndFireState(RequestState state)
        {
            Log(LogMessageType.Debug, "SetAndFireState old: {0}, new: {1}.", reqState, state);
            if (reqState == RequestState.Done || reqState == RequestState.Error)
                return false;
            if (reqState != state)
            {
                this.reqState = state;
                FireStateChanged();
            }
            return true;
        }

        /// <summary>
        /// Handlers run synchronously on whichever thread made the change, usually while syncRoot
        /// is held.
        /// </summary>
        private void FireStateChanged()
        {
            if (this.StateChanged != null)
                this.StateChanged(this, reqState);
        }

        /// <summary>
        /// The collection is serialized by WebHeaderCollection.ToByteArray after SanitizeHeaders
        /// has added Host and Content-Length.
        /// </summary>
        private byte[] GetRequestHeaderBytes()
        {
            return Headers.ToByteArray();
        }

        #endregion

        /// <summary>
        /// The value passed is the fraction of contentLength written so far, from 0 to 1.
        /// </summary>
        public void InvokeUploadProgress(double uploaded)
        {
            UploadProgressHandler h = UploadProgress;
            if (h != null)
                h(this, uploaded);
        }
    }
}
