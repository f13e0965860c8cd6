/*
 * Parses an HTTP/1.0 or HTTP/1.1 response from raw bytes as they arrive, using a state machine
 * that runs from status line to headers, then a plain or chunked body, then footers. Each
 * ProcessData call joins the new bytes to whatever an earlier call left unread and runs every
 * stage the current state allows, so one call may cover several stages or stop mid-line and resume
 * later. Body bytes go into a BodyData store that GetNewBodyStream exposes. HandleEndOfData
 * decides whether a closed connection ends the response or is an error. Parsing runs under
 * syncRoot, and each state change raises StateChanged.
 */
using System;
using System.Net;
using System.Globalization;
using System.Text;
using System.IO;

namespace ElveRo.CALLAREL.Utils.Comm.HttpClient {
    public class HttpResponse : IHttpResponse {
        public event ResponseStateChangedHandler StateChanged;
        private ResponseState state;
        /// <summary>
        /// Raises StateChanged synchronously on the thread that changed the state. Every such
        /// change happens inside a syncRoot lock, so handlers run while that lock is held.
        /// </summary>
        private void SetState(ResponseState value) {
            state = value;
            if (StateChanged != null) StateChanged(this, state);
        }
        public ResponseState State {
            get { return state; }
            private set { SetState(value); }
        }

        private Version version = null;
        public Version Version { get { return version; } }
        private string statusCode = null;
        public string StatusCode { get { return statusCode; } }
        private string reason = null;
        public string Reason { get { return reason; } }

        private readonly WebHeaderCollection headers;
        public WebHeaderCollection Headers { get { return headers; } }
        private readonly WebHeaderCollection footers;
        public WebHeaderCollection Footers { get { return footers; } }

        /// <summary>
        /// Starts out waiting for the status line, with no known Content-Length (-1) and the chunk
        /// parser ready for a size line.
        /// </summary>
        public HttpResponse() {
            headers = new WebHeaderCollection();
            footers = new WebHeaderCollection();
            state = ResponseState.ReceivingStatusLine;
            chunkState = ChunkState.SizeLine;
            bodyData = new BodyData();
            contentLength = -1;
        }

        /// <summary>
        /// Only a finished response counts. HTTP/1.0 needs an explicit Connection: Keep-Alive.
        /// HTTP/1.1 stays open unless Connection says close, but a response with no headers at all
        /// counts as not keep-alive.
        /// </summary>
        public bool KeepAlive {
            get {
                if (state != ResponseState.Done) return false;
                if (version == HttpVersion.Version10)
                    return string.Compare(headers["Connection"], "Keep-Alive", true, CultureInfo.InvariantCulture) == 0;
                if (headers.Count == 0) return false;
                return string.Compare(headers["Connection"], "close", true, CultureInfo.InvariantCulture) != 0;
            }
        }

        #region Values used to detect leaving and entering different reception states

        /// <summary>
        /// Name from the last header or footer line, kept so that a following continuation line can
        /// be appended to its value.
        /// </summary>
        private string lastHeaderFooterName = null;
        private bool chunked = false;
        private ChunkState chunkState;
        /// <summary>
        /// Bytes still owed to the current chunk's data, counted down as they are copied.
        /// </summary>
        private int chunkDataToRead = 0;
        private int contentLength; // -1 = unknown
        private readonly BodyData bodyData;

        public Stream GetNewBodyStream() {
            return bodyData.GetStream();
        }

        /// <summary>
        /// Offset of the first unparsed byte in dataBuffer; the bytes before it are already
        /// consumed.
        /// </summary>
        private int nextByteToRead = 0;

        /// <summary>
        /// Unparsed bytes kept between ProcessData calls; set to null after an error.
        /// </summary>
        private byte[] dataBuffer = null;
        private readonly Encoding encoding = Encoding.Default;

        private Exception error = null;
        public Exception Error { get { return error; } }

        /* Some servers or local network equipment just send :
         * HTTP/1.1 200 New chat session started.\r\n
         * That's all. No Content-Length or final blank line.
         */
        private bool allowStatusLineOnlyResponse = false;
        public bool AllowStatusLineOnlyResponse {
            get { return allowStatusLineOnlyResponse; }
            set {
                lock (syncRoot) {
                    AssurePropertyChangeAllowed();
                    allowStatusLineOnlyResponse = value;
                }
            }
        }

        /// <summary>
        /// The settings below may change only before a complete status line has been parsed, so the
        /// parser never sees a setting switch partway through a response.
        /// </summary>
        private void AssurePropertyChangeAllowed() {
            if (state != ResponseState.ReceivingStatusLine)
                throw new InvalidOperationException("Property cannot be changed once data is processed.");
        }


        /// <summary>
        /// When set, the response ends at the blank line that closes the headers, whatever
        /// Content-Length or Transfer-Encoding say.
        /// </summary>
        private bool isResponseToHeadRequest = false;
        public bool IsResponseToHeadRequest {
            get { return isResponseToHeadRequest; }
            set {
                lock (syncRoot) {
                    // Assigning the current value is allowed in any state; only a real change is
                    // checked.
                    if (value == isResponseToHeadRequest) return;
                    AssurePropertyChangeAllowed();
                    isResponseToHeadRequest = value;
                }
            }
        }
        #endregion Value used to detect leaving and entering different reception states

        /// <summary>
        /// Serialises ProcessData, HandleEndOfData and the two property setters.
        /// </summary>
        private readonly object syncRoot = new object();

        /// <summary>
        /// Called when no more data will arrive. The body is marked complete first in every case. A
        /// status-line-only reply (when allowed) or a body with no Content-Length then ends
        /// normally. Any other unfinished state becomes an error whose message carries why plus the
        /// state and chunk state, e.g. "[State: ReceivingHeader/SizeLine]".
        /// </summary>
        public void HandleEndOfData(string why) {
            lock (syncRoot) {
                bodyData.IsBodyComplete = true;
                if (state == ResponseState.Done) return;
                if (state == ResponseState.ReceivedStatusLine && allowStatusLineOnlyResponse) {
                    State = ResponseState.Done;
                    return;
                }
                if (state == ResponseState.ReceivingBody && contentLength == -1) {
                    State = ResponseState.Done;
                    return;
                }
                string msg;
                if (string.IsNullOrEmpty(why)) msg = "Received no or incomplete HTTP response.";
                else msg = "Received no or incomplete HTTP response (" + why + ").";
                msg = msg + " [State: " + state + "/" + chunkState + "]";
                HandleErrorUnLocked(new ProtocolViolationException(msg));
            }
        }

        /// <summary>
        /// Zero or negative counts return without taking the lock. Only the first count bytes of
        /// newData are copied into the parser's own buffer.
        /// </summary>
        public void ProcessData(byte[] newData, int count) {
            if (count <= 0)
                return;
            lock (syncRoot) {
                MergeLeftOverWithNewData(newData, count);
                ProcessData();
            }
        }

        /// <summary>
        /// Builds a new buffer from the unread tail of the old one plus the new bytes, and resets
        /// the read offset to 0. Example: a 10-byte buffer with nextByteToRead 7 keeps 3 bytes;
        /// adding 5 new bytes gives an 8-byte buffer.
        /// </summary>
        private void MergeLeftOverWithNewData(byte[] newData, int count) {
            if (dataBuffer != null) {
                int leftOverSize = dataBuffer.Length - nextByteToRead;
                byte[] mergedBuffer = new byte[leftOverSize + count];
                Array.Copy(dataBuffer, nextByteToRead, mergedBuffer, 0, leftOverSize);
                Array.Copy(newData, 0, mergedBuffer, leftOverSize, count);
                dataBuffer = mergedBuffer;
            } else {
                dataBuffer = new byte[count];
                Array.Copy(newData, dataBuffer, count);
            }
            nextByteToRead = 0;
        }

        /// <summary>
        /// Each check reads the state the previous stage may just have set, so one call can pass
        /// from the status line through the headers into the body. ReceivedStatusLine shares the
        /// header branch so that headers start right after the status line. The footer check comes
        /// after the body so a final zero-size chunk hands over to footer parsing in the same call.
        /// </summary>
        private void ProcessData() {
            if (state == ResponseState.ReceivingStatusLine) ParseStatusLine();
            if (state == ResponseState.ReceivingHeader || state == ResponseState.ReceivedStatusLine)
                ParseHeaderOrFooter();
            if (state == ResponseState.ReceivingBody) GetBody();
            if (state == ResponseState.ReceivingFooter) ParseHeaderOrFooter();
        }

        /// <summary>
        /// Without a full line it returns and leaves the bytes for the next call. A line must be at
        /// least 13 characters long, which is the length of "HTTP/1.1 200 " with an empty reason.
        /// </summary>
        private void ParseStatusLine() {
            string line = GetLine();
            if (line == null)
                return;
            if (line.Length < 13) {
                HandleErrorUnLocked(new ProtocolViolationException("Invalid status line."));
                return;
            }

            // HTTP-Version - eg. "HTTP/1.1"
            int pos = line.IndexOf(' ');
            if (pos <= 0) {
                HandleErrorUnLocked(new ProtocolViolationException("Invalid status line."));
                return;
            }
            string versionText = line.Substring(0, pos);
            Version parsedVersion;
            if (versionText == "HTTP/1.0")
                parsedVersion = HttpVersion.Version10;
            else if (versionText == "HTTP/1.1")
                parsedVersion = HttpVersion.Version11;
            else {
                HandleErrorUnLocked(
                    new ProtocolViolationException("Unsupported version: " + versionText));
                return;
            }
            line = line.Substring(pos + 1);

            // Status-Code - eg. "404"
            pos = line.IndexOf(' ');
            // The code must be exactly three characters followed by a space. For "HTTP/1.1 404 Not
            // Found" the remainder is "404 Not Found", the space is at 3, and this gives code
            // "404" and reason "Not Found". Fields are stored only once the whole line is valid.
            if (pos != 3) {
                HandleErrorUnLocked(new ProtocolViolationException("Invalid status line. Status code invalid."));
                return;
            }
            version = parsedVersion;
            statusCode = line.Substring(0, pos);
            reason = line.Substring(pos + 1);

            // Move on to next state
            State = ResponseState.ReceivedStatusLine;
        }


        /// <summary>
        /// Reads complete lines until none is left, a blank line ends the section, or an error
        /// occurs. The same loop serves headers and footers and chooses the target collection by
        /// the current state.
        /// </summary>
        private void ParseHeaderOrFooter() {
            while (true) {
                string line = GetLine();
                if (line == null)
                    return;
                // The first line after the status line moves the state on, so the following lines
                // are stored as headers.
                if (state == ResponseState.ReceivedStatusLine) State = ResponseState.ReceivingHeader;
                if (line == string.Empty) {
                    if (state == ResponseState.ReceivingFooter) {
                        bodyData.IsBodyComplete = true;
                        State = ResponseState.Done;
                        break;
                    }
                    // A bad Content-Length has already switched the state to Error, so parsing
                    // stops here.
                    if (!GetContentLengthFromHeader()) return;

                    // No body follows when a non-chunked response declares length 0 or the request
                    // was HEAD. Otherwise the body stage starts, and that includes an unknown
                    // length of -1.
                    if ((contentLength == 0 && !chunked) || isResponseToHeadRequest) {
                        bodyData.IsBodyComplete = true;
                        State = ResponseState.Done;
                    } else State = ResponseState.ReceivingBody;
                    break;
                }

                // Continuation line, led by a space or a tab. With no previous name it is the
                // missing-name error below.
                if (line[0] == ' ' || line[0] == '\t') {
                    if (lastHeaderFooterName == null) {
                        HandleErrorUnLocked(new ProtocolViolationException("Invalid header/footer line. Missing header name."));
                        break;
                    }
                    // Continuation text is trimmed at the start and joined to the stored value
                    // with a single space.
                    if (state == ResponseState.ReceivingHeader)
                        headers[lastHeaderFooterName] = headers[lastHeaderFooterName] + " " + line.TrimStart();
                    else
                        footers[lastHeaderFooterName] = footers[lastHeaderFooterName] + " " + line.TrimStart();
                } else {
                    // A colon at position 0 means an empty name and is rejected like a missing
                    // colon. The value is everything after the colon, and a repeated name replaces
                    // the earlier value.
                    int pos = line.IndexOf(':');
                    if (pos <= 0) {
                        HandleErrorUnLocked(new ProtocolViolationException("Invalid header/footer line. Missing colon."));
                        break;
                    }
                    lastHeaderFooterName = line.Substring(0, pos);
                    string value = line.Substring(pos + 1);
                    if (state == ResponseState.ReceivingHeader) headers[lastHeaderFooterName] = value;
                    else footers[lastHeaderFooterName] = value;
                }
            }
        }

        /*  Handles reception of message body.
            */

        private void GetBody() {
            // In the non-chunked case, every available byte belongs to the body, since nothing
            // follows it in the response.
            if (chunked) ParseChunkBody();
            else {
                int availableLength = dataBuffer.Length - nextByteToRead;
                if (contentLength == -1) {
                    bodyData.Append(dataBuffer, nextByteToRead, availableLength);
                    // No Content-Length header. Server has to close connection to indicate end of data.
                } else {
                    // Example: with Content-Length 10, 6 bytes already stored and 8 available, the
                    // 4 bytes that fit are copied and then an error is raised, because 4 is less
                    // than 8.
                    int remaining = (int) (contentLength - bodyData.Length);
                    bodyData.Append(dataBuffer, nextByteToRead, Math.Min(availableLength, remaining));
                    if (remaining < availableLength) {
                        HandleErrorUnLocked(new ProtocolViolationException("Server sent too much body content."));
                        return;
                    }
                    // The response finishes as soon as the stored body reaches the declared
                    // length.
                    if (contentLength == bodyData.Length) {
                        bodyData.IsBodyComplete = true;
                        State = ResponseState.Done;
                    }
                }
                // The whole buffer has been taken as body, so the next call does not read it
                // again.
                nextByteToRead = dataBuffer.Length;
            }
        }

        /*
        Chunked data streamings. The body is one or several chunks.
        A chunk (and the body) is terminated by a chunk of size 0.
        Each chunk has the following format :
            Size in hex on one line terminated by CRLF, optionally followed by a semicolon and a chunk extension.
            Data of as many bytes as indicated by the size (can be 0).
            CRLF (End of data line)
        The last chunk is followed by zero or more footers. The list of footers is terminated by a blank line.
        The Trailer: header indicates a comma separated list of headers included in the footers. No header name must be listed
        in Transfer-Encoding.
        */

        private void ParseChunkBody() {
            // Loops until a step needs more data or the zero-size chunk is reached, so one call
            // can handle many chunks.
            while (true) {
                switch (chunkState) {
                    case ChunkState.SizeLine: {
                            string chunkSizeLine = GetLine();
                            if (chunkSizeLine == null) return;
                            int pos = chunkSizeLine.IndexOf(';'); // Can be ignored (chunk header)
                            // Example: the size line "1a;name=value" becomes "1a" and parses as
                            // 26. A size of 0 goes on to the footer step.
                            if (pos > 0) chunkSizeLine = chunkSizeLine.Substring(0, pos);
                            try {
                                chunkDataToRead = int.Parse(chunkSizeLine, NumberStyles.HexNumber);
                                chunkState = chunkDataToRead == 0 ? ChunkState.Footer : ChunkState.ChunkData;
                            } catch {
                                HandleErrorUnLocked(new ProtocolViolationException("Invalid chunk length."));
                                return;
                            }
                            break;
                        }
                    case ChunkState.ChunkData: {
                            int availableLength = dataBuffer.Length - nextByteToRead;
                            // Copies only what is both available and still owed to this chunk, so
                            // a chunk split across calls continues where it stopped.
                            int size = Math.Min(availableLength, chunkDataToRead);
                            bodyData.Append(dataBuffer, nextByteToRead, size);
                            chunkDataToRead -= size;
                            nextByteToRead += size;
                            if (chunkDataToRead > 0) return; // we need more data
                            chunkState = ChunkState.EndOfDataLine;
                            break;
                        }
                    case ChunkState.EndOfDataLine: {
                            string s = GetLine();
                            if (s == null) return;
                            // The line after the chunk data must be empty. Any text there means
                            // the data ran longer than its declared size.
                            if (s.Length > 0) {
                                HandleErrorUnLocked(new ProtocolViolationException("Too much data in chunk."));
                                return;
                            }
                            chunkState = ChunkState.SizeLine; // next data to read is another chunk
                            break;
                        }
                    case ChunkState.Footer: {
                            // Clears the last name, so a continuation line at the start of the
                            // footers is rejected instead of extending a header.
                            lastHeaderFooterName = null;
                            // Do not set to done yet if there are footers, otherwise client might try to close the connection and start a new one to send another request.
                            bodyData.IsBodyComplete = true;
                            // ProcessData then calls ParseHeaderOrFooter, which sets Done at the
                            // blank line that ends the footers.
                            State = ResponseState.ReceivingFooter;
                            return;
                        }
                }
            }
        }



 

        /*
        Tries to grab Content-length and Transfer-Encoding headers from the response.
        Returns true if everything went well.
        And false (and sets State = Error) if some error (such as a malformed header) occurred
        */

        private bool GetContentLengthFromHeader() {
            // An absent or empty header leaves contentLength at -1. A parse failure or a negative
            // value switches the state to Error and returns false.
            string value = headers["Content-Length"];
            if (!string.IsNullOrEmpty(value)) {
                try {
                    contentLength = int.Parse(value);
                    if (contentLength < 0) {
                        HandleErrorUnLocked(new ProtocolViolationException("Content-Length negative."));
                        return false;
                    }
                } catch {
                    HandleErrorUnLocked(new ProtocolViolationException("Content-Length header invalid."));
                    return false;
                }
            }
            string transferEncoding = headers["Transfer-Encoding"];
            // "chunked" anywhere in Transfer-Encoding, in any letter case, turns on chunk parsing
            // and sets the length to 0, overriding any Content-Length.
            if (transferEncoding != null &&
                transferEncoding.ToLower(CultureInfo.InvariantCulture).IndexOf("chunked") >= 0) {
                contentLength = 0;
                chunked = true;
                RemoveChunkedFromTransferEncoding(transferEncoding);
            }
            return true;
        }

        /*
        Reconstructs the TransferEncoding header without the chunked encoding to avoid the client to assume that the content itself was chunked during transfer.
        */
        private void RemoveChunkedFromTransferEncoding(string encStr) {
            // Each item is trimmed, and the remaining items are joined with ", ". Example: "gzip,
            // chunked" becomes "gzip", while "Chunked" on its own removes the header.
            bool isFirstElement = true;
            string reconstructedEncStr = null;
            string[] encList = encStr.Split(',');
            foreach (string enc in encList) {
                string encTrimmed = enc.Trim();
                if (string.Compare(encTrimmed, "chunked", true, CultureInfo.InvariantCulture) == 0)
                    continue;
                if (isFirstElement) {
                    isFirstElement = false;
                    reconstructedEncStr = encTrimmed;
                    continue;
                }
                reconstructedEncStr = reconstructedEncStr + ", " + encTrimmed;
            }
            if (reconstructedEncStr == null) headers.Remove("Transfer-Encoding");
            else headers["Transfer-Encoding"] = reconstructedEncStr;
        }

        /*
        Reads a text line from the DataBuffer.
        Updates the dataBufferStorage.NextByteToRead value to point just after the line and removes CR or LF.
        If data is incomplete : returns null.
        */

        private string GetLine() {
            // A line ends at LF, and a CR just before the LF is dropped, so both CRLF and a bare
            // LF work. Example: the bytes "Host: x\r\n" give "Host: x", and the offset moves past
            // the LF. Without an LF nothing is consumed and null is returned.
            int pos = FindChar(nextByteToRead, dataBuffer.Length, '\n');
            if (pos == -1) return null;
            else {
                int lfPos = pos + 1;
                // The pos > nextByteToRead test keeps an empty line from looking at the byte
                // before the line start.
                if (pos > nextByteToRead && dataBuffer[pos - 1] == (byte)'\r') --pos;
                // Bytes are decoded with Encoding.Default.
                string s = encoding.GetString(dataBuffer, nextByteToRead, pos - nextByteToRead);
                nextByteToRead = lfPos;
                return s;
            }
        }

        /// <summary>
        /// Returns the first index in [start, end) whose byte equals the character, or -1 if there
        /// is none.
        /// </summary>
        private int FindChar(int start, int end, char charToFind) {
            int lf = -1;
            for (int i = start; i < end; ++i) {
                if (dataBuffer[i] == charToFind) {
                    lf = i;
                    break;
                }
            }
            return lf;
        }

        /// <summary>
        /// Callers already hold syncRoot. Only the first error is kept. The buffer is dropped and
        /// the body is marked complete before the state change, so StateChanged handlers see these
        /// values already set.
        /// </summary>
        private void HandleErrorUnLocked(Exception exception) {
            if (state == ResponseState.Error) return;
            error = exception;
            dataBuffer = null;
            bodyData.IsBodyComplete = true;
            State = ResponseState.Error;
        }
    }
}
