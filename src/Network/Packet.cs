/*
 * Builds, sends, receives and decodes the framed request and response packets used over a raw
 * socket, and makes the same kind of call over HTTP. Outgoing requests go through
 * BuildRequestBuffer and writeBlocking. Incoming socket data goes through readPacket, which polls
 * until the socket is readable, and then readPacketBlocking, which parses the frame with
 * readBlocking. Both paths end in a Packet constructor that stores the headers and runs
 * decodeToXml, so RawXml is ready before the object is returned. The nested AsyncReceiver and
 * AsyncSender let the blocking helpers wait on a non-blocking socket through an AutoResetEvent.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.IO;
using System.Xml;
using System.Threading;
namespace Prireria.JiveTalk.Network {
  // Represents a packet returned by the server
  public class Packet {
    /// <summary>
    /// Values of the xf header; a missing header counts as the legacy flavor.
    /// </summary>
    internal const int XML_FLAVOR_LEGACY = 0;
    internal const int XML_FLAVOR_TRIM = 1;

    /// <summary>
    /// Null when the packet arrived with no headers, which GetResponseHeader treats as every header
    /// being missing.
    /// </summary>
    private Dictionary<string, string> _headers;
    private byte[] _bodyBytes;
    private string _rawXml;

    // these are set only for packets received over HTTP
    private int _responseCode;
    private string _responseDesc;

    // called by non-http blocking method
    public Packet(string[] headers, byte[] bytes) {
      // The array alternates names and values, as produced by splitting the header text on both
      // separators. For example, "reqid=5&code=200" gives reqid, 5, code, 200, so stepping by two
      // pairs each name with the value that follows it; a repeated name keeps its last value.
      if (headers != null && headers.Length > 0) {
        _headers = new Dictionary<string, string>(headers.Length / 2);
        for (int i = 0; i < headers.Length; i+=2) {
          _headers[headers[i]] = headers[i+1];
        }
      }
      _bodyBytes = bytes;
      // Runs only after _headers is filled, because decryption and decompression are decided from
      // the pl and cl headers.
      decodeToXml();
    }

    // called by the HTTP call
    public Packet(int responseCode, string responseDescription, NameValueCollection headers, byte[] bytes) {
      _responseCode = responseCode;
      _responseDesc = responseDescription;
      // Copies each name/value pair from the HTTP response headers; Get joins repeated values of
      // one name into a single comma-separated string.
      if (headers != null && headers.Count > 0) {
        _headers = new Dictionary<string, string>(headers.Count);
        for (int i = 0; i < headers.Count; i++) {
          _headers[headers.GetKey(i)] = headers.Get(i);
        }
      }
      _bodyBytes = bytes;
      decodeToXml();
    }

    public int GetIntValue(string headerName, int defaultValue) {
      string v = GetResponseHeader(headerName);
      // A header that is present but not numeric makes int.Parse throw a FormatException instead
      // of returning the default.
      return (v == null) ? defaultValue : int.Parse(v);
    }
    public bool IsEncrypted {
      // A packet counts as encrypted unless the pl header is exactly t, and that includes packets
      // with no headers at all.
      get { return !"t".Equals(GetResponseHeader("pl")); }
    }
    public int DeflateSize {
      // -1 marks an uncompressed body; a positive value is passed to Utils.Unzip as the
      // decompressed size.
      get { return GetIntValue("cl", -1); }
    }

    public bool IsCompressed {
      get { return DeflateSize != -1; }
    }

    public bool IsTrimXml {
      get { return XML_FLAVOR_TRIM == XmlFlavor; }
    }

    public int XmlFlavor {
      get { return GetIntValue("xf", XML_FLAVOR_LEGACY); }
    }

    public int ResponseCode {
      // Zero means the constructor got no HTTP status, so the code header is read instead, giving
      // -1 when that header is absent.
      get { return (_responseCode == 0) ? GetIntValue("code", -1) : _responseCode; }
    }

    public string ResponseCodeMessage {
      // Uses the HTTP status description when one was given, otherwise the codemsg header, which
      // may be null.
      get { return (_responseDesc == null) ? GetResponseHeader("codemsg") : _responseDesc; }
    }

    public string GetResponseHeader(string header) {
      string s = null;
      if (_headers != null) _headers.TryGetValue(header, out s);
      return s;
    }

    public int ID {
      get { return GetIntValue("reqid", -1); }
    }

    public byte[] ByteArray {
      get { return _bodyBytes; }
    }

    private void decodeToXml() {
      byte[] data = _bodyBytes;
      // Order matters: the body is decrypted first, then inflated, and only then decoded as UTF-8.
      // A cl value of 0 is treated like a missing one and skips inflation.
      if (IsEncrypted) data = Utils.decryptBytes(data);
      int decompressSize = DeflateSize;
      if (decompressSize > 0) {
        data = Utils.Unzip(data, 0, decompressSize);
      }

      // Trims whitespace and then Utils.PADDING characters from both ends, before the
      // embedded-character cleanup below.
      _rawXml = Encoding.UTF8.GetString(data, 0, data.Length).Trim().Trim(Utils.PADDING);
      // fix for bug 5291, replace any \000 with empty string
      if (_rawXml.IndexOf('\0') >= 0) {
        _rawXml = _rawXml.Replace("\u0000", "");
        Log.info("replaced \\u0000 characters");
      }

      // fix for bug 5516, replace \x03
      if (_rawXml.IndexOf('\x03') >= 0) {
        _rawXml = _rawXml.Replace("\x03", "");
        Log.info("replaced \\u0003 characters");
      }

      if (Log.IsDebugEnabled) {
        Log.debug("RawLength=" + (_bodyBytes == null ? "NULL" : "" + _bodyBytes.Length) + ", Encrypted=" + IsEncrypted + ", Compressed=" + IsCompressed + ", TxtLength=" + (_rawXml == null ? 0 : _rawXml.Length));
      }
    }

    public string RawXml {
      get { return _rawXml; }
    }

    public XmlTextReader openReader() {
      // Each call creates a fresh reader over the stored text, so one packet can be parsed more
      // than once.
      return new XmlTextReader(new StringReader(RawXml));
    }

    public void validate() {
      // Only status 200 passes. With no code from HTTP or from the headers, ResponseCode is -1 and
      // this throws.
      if (200 != ResponseCode) {
        throw new UnexpectedResponseCodeException(ResponseCode, ResponseCodeMessage);
      }
    }

    public static Packet readPacket(Socket socket, int timeout, bool serverInHoldState) {
      if (Log.IsTraceEnabled) Log.trace("read packet call, wait=" + timeout);
      bool selectR = false;
      bool available = false;
      try {
        // Comparing the remaining difference, rather than comparing TickCount with endTicks, keeps
        // the loop correct when TickCount wraps past int.MaxValue, because the subtraction wraps
        // as well.
        int endTicks = Environment.TickCount + timeout;
        while (endTicks - Environment.TickCount > 0) {
          // NOTE: 5000 is just a retry interval, not really a wait
          selectR = socket.Poll(5000, SelectMode.SelectRead);
          if (selectR) {
            Log.info("Got action");
            break;
          }
          // in case we're in hold
          if (serverInHoldState && !Prireria.JiveTalk.PowerUtils.IsIdle && Prireria.JiveTalk.View.JTWindowManager.IsInForeground ) {
                        Log.info("was in hold, reactivated, let's resend callback");

                        if (Preferences.INSTANCE.IsAutoAwayIdle) AutoAwayUtils.BackFromIdle();
            break;
          }
        }
        // A socket that polls readable while no bytes are available has been closed or reset by
        // the peer; this is checked below, after the timeout case.
        available = (socket.Available > 0);
      } catch (SocketException e) {
        Log.error(e);
        throw new ConnectionException("socket error", e);
      } catch (ObjectDisposedException e) {
        Log.error(e);
        throw new ConnectionException("stream closed", e);
      } catch (IOException e) {
        Log.error(e);
        throw new ConnectionException("socket closed", e);
      }

      // Also reached when the timeout is zero or negative, because the loop then never polls.
      if (!selectR) {
        // this means we timed out waiting
        if (Log.IsTraceEnabled) Log.trace("timeout");
        throw new SocketReadTimeoutException(null, false, null);
      }

      if (!available) {
        Log.error("socket dropped, closed, or reset");
        throw new ConnectionException("socket dropped");
      }

      if (Log.IsTraceEnabled) Log.trace("data available to read, read a full packet");
      // Data is waiting, so the full frame is read with blocking reads even if it arrives in
      // several pieces.
      return readPacketBlocking(socket);
    }

    public static Packet readPacketBlocking(Socket socket) {
      // Frame layout: two magic bytes JT, a 16-bit header length, the UTF-8 header text, a 32-bit
      // body length and the body, with both lengths in network byte order. A magic mismatch or a
      // negative length throws InvalidPacketFormatException.
      byte[] magicBytes = readBlocking(socket, 2);
      string magic = Encoding.UTF8.GetString(magicBytes, 0, 2);
      if (!"JT".Equals(magic)) throw new InvalidPacketFormatException();

      byte[] headerLengthBytes = readBlocking(socket, 2);
      // NetworkToHostOrder converts the big-endian wire value, so bytes 00 2A give 42 on a
      // little-endian host.
      short headerLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(headerLengthBytes, 0));
      if (Log.IsTraceEnabled)  Log.trace("headerLength: " + headerLength);
      if (headerLength < 0) throw new InvalidPacketFormatException();

      byte[] headerStringBytes = readBlocking(socket, headerLength);
      string headerString = Encoding.UTF8.GetString(headerStringBytes, 0, headerStringBytes.Length);
      if (Log.IsTraceEnabled) Log.trace("header: " + headerString);
      // An empty header section gives null, so the packet has no header dictionary.
      string[] headers = (headerString == null || headerString.Length == 0) ? null : headerString.Split(new char[] {'=', '&'});

      byte[] bodyLengthBytes = readBlocking(socket, 4);
      int bodyLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bodyLengthBytes, 0));
      if (Log.IsTraceEnabled) Log.trace("bodyLength: " + bodyLength);
      if (bodyLength < 0) throw new InvalidPacketFormatException();

      byte[] bodyBytes = readBlocking(socket, bodyLength);
      if (Log.IsTraceEnabled) Log.trace("Read body");

      // record data usage
      DataCounter.LogPacketReceived(4 + headerLength + 4 + bodyLength);
      return new Packet(headers, bodyBytes);
    }

    /// <summary>
    /// Fills a fixed-size buffer from a socket through chained BeginReceive calls. It signals the
    /// shared event when the buffer is full, when the peer closes, or when receiving throws.
    /// Receiving starts inside the constructor, so the event passed in is the one the caller then
    /// waits on.
    /// </summary>
    public class AsyncReceiver {
      private Socket socket;
      private byte[] buffer;
      private int read;
      private AutoResetEvent notifier;
      private Exception error;

      public bool IsError {
        get { return error != null; }
      }

      public Exception Error {
        get { return error; }
      }

      public byte[] Bytes {
        get { return buffer; }
      }

      /// <summary>
      /// True only after every requested byte has arrived; a zero-length buffer is complete from
      /// the start.
      /// </summary>
      public bool IsComplete {
        get { return(buffer != null && buffer.Length == read);}
      }

      public AsyncReceiver(Socket s, int length, AutoResetEvent notifier) {
        socket = s;
        buffer = new byte[length];
        read = 0;
        this.notifier = notifier;
        beginReceive();
      }

      private void beginReceive() {
        // Each call asks only for the bytes still missing, starting at the current read offset.
        socket.BeginReceive(buffer, read, buffer.Length - read, SocketFlags.None, new AsyncCallback(socket_AsyncCallback), this);
      }

      private static void socket_AsyncCallback(IAsyncResult result) {
        AsyncReceiver ar = (AsyncReceiver) result.AsyncState;
        Socket s = ar.socket;
        try {
          int r = s.EndReceive(result);
          // a zero-byte read of an empty buffer is complete, not a closed connection
          if (r == 0 && ar.buffer.Length > 0) {
            ar.error = new System.IO.IOException("closed");
            ar.notifier.Set();
            return;
          }

          // A partial read starts another receive for the remainder, and the event is set only
          // once the buffer is full.
          ar.read += r;
          if (ar.read < ar.buffer.Length) {
            ar.beginReceive();
          } else {
            ar.notifier.Set();
          }
        } catch (Exception e) {
          // a socket error is handed to the waiting reader
          ar.error = e;
          ar.notifier.Set();
        }
      }
    }

    /// <summary>
    /// Works like AsyncReceiver but for sending: it chains BeginSend calls until every byte is
    /// accepted and then signals the event. A send that accepts nothing or throws is stored as
    /// Error and also signals.
    /// </summary>
    public class AsyncSender {
      private Socket socket;
      private byte[] buffer;
      private int sent;
      private Exception error;
      private AutoResetEvent notifier;

      public bool IsError {
        get { return error != null; }
      }

      public Exception Error {
        get { return error; }
      }

      public byte[] Bytes {
        get { return buffer; }
      }

      public bool IsComplete {
        get { return (buffer != null && buffer.Length == sent); }
      }

      public AsyncSender(Socket socket, byte[] buffer, AutoResetEvent notifier) {
        this.socket = socket;
        this.buffer = buffer;
        this.notifier = notifier;
        this.sent = 0;
        beginSend();
      }

      private void beginSend() {
        socket.BeginSend(buffer, sent, buffer.Length - sent, SocketFlags.None, new AsyncCallback(socket_AsyncCallback), this);
      }

      private static void socket_AsyncCallback(IAsyncResult result) {
        AsyncSender sender = (AsyncSender) result.AsyncState;
        Socket s = sender.socket;
        try {
          int r = s.EndSend(result);
          // Zero bytes accepted is treated as a closed connection.
          if (r == 0) {
            sender.error = new System.IO.IOException("closed");
            sender.notifier.Set();
            return;
          }
          sender.sent += r;
          if (sender.sent < sender.buffer.Length) {
            sender.beginSend();
          } else {
            sender.notifier.Set();
          }
        } catch (Exception e) {
          // a socket error is handed to the waiting writer
          sender.error = e;
          sender.notifier.Set();
        }
      }
    }

    /// <summary>
    /// Assembles the outgoing frame in the layout readPacketBlocking parses: JT, a 16-bit header
    /// length, plain UTF-8 header text, a 32-bit parameter length, then the encrypted parameters.
    /// The request id is written into the caller's headers dictionary, replacing any reqid already
    /// there.
    /// </summary>
    private static byte[] BuildRequestBuffer(int id, IDictionary<string,string> headers, IDictionary<string,string> parameters) {
      if (headers == null) headers = new Dictionary<string,string>();
      headers["reqid"] = "" + id;

      string headerString = Packet.paramsToString(headers);
      byte[] headerBytes = Encoding.UTF8.GetBytes(headerString);
      string paramString = (parameters == null) ? "" : Packet.paramsToString(parameters);
      // No parameters give a zero body length and skip encryption.
      byte[] paramBytes = (paramString.Length == 0) ? new byte[0] : Utils.encryptText(paramString);

      byte[] magicBytes = Encoding.UTF8.GetBytes("JT");
      // The casts pick the Int16 and Int32 overloads, so the length fields are two and four bytes
      // wide.
      byte[] headerLengthBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)headerBytes.Length));
      byte[] paramLengthBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(paramBytes.Length));

      // Sized to the exact total, so GetBuffer returns an array whose length equals the written
      // frame.
      MemoryStream ms = new MemoryStream(magicBytes.Length + headerLengthBytes.Length + headerBytes.Length + paramLengthBytes.Length + paramBytes.Length);
      ms.Write(magicBytes, 0, magicBytes.Length);
      ms.Write(headerLengthBytes, 0, headerLengthBytes.Length);
      ms.Write(headerBytes, 0, headerBytes.Length);
      ms.Write(paramLengthBytes, 0, paramLengthBytes.Length);
      ms.Write(paramBytes, 0, paramBytes.Length);
      ms.Flush();

      return ms.GetBuffer();
    }

    /// <summary>
    /// Returns the same id that was placed in the reqid header, so a response can be matched
    /// through its ID property.
    /// </summary>
    public static int writePacket(Socket socket, int id, IDictionary<string,string> headers, IDictionary<string,string> parameters, string callName) {
      if (socket == null || !socket.Connected) {
        Log.error("connection already closed on write");
        throw new ConnectionException("Connection Closed");
      }

      byte[] reqbuf = BuildRequestBuffer(id, headers, parameters);

      // write the whole request, check to see if blocking or async
      writeBlocking(socket, reqbuf);

      // record data usage
      DataCounter.LogSocketCall(reqbuf.Length, callName);

      return id;
    }

    /// <summary>
    /// Sends a body that is already built to the /c path under the given URL, as POST when there is
    /// a body and as GET when it is null or empty. Returns the response bytes only for status 200
    /// and null otherwise, with the status given back through statusCode.
    /// </summary>
    public static byte[] callHttpRaw(string httpUrl, byte[] reqBuffer, out int statusCode) {
      if (!Server.IsCoverageAvailable) {
        Log.error("No coverage");
        throw new OutOfCoverageException();
      }
      Uri uri = new Uri(httpUrl + "/c");
      HttpWebRequest httpReq = (HttpWebRequest) WebRequest.Create(uri);
      bool hasRequestBody = reqBuffer != null && reqBuffer.Length > 0;
      httpReq.Method = hasRequestBody ? "POST" : "GET";

      if (hasRequestBody) {
        httpReq.ContentType = "application/x-www-form-urlencoded";
        httpReq.ContentLength = reqBuffer.Length;
        Stream writeStream = httpReq.GetRequestStream();
        writeStream.Write(reqBuffer, 0, reqBuffer.Length);
        writeStream.Flush();
        writeStream.Close();
      }

      HttpWebResponse httpRes = null;
      try {
        httpRes = (HttpWebResponse) httpReq.GetResponse();
        // Data usage is estimated: 100 bytes of request overhead plus the URL and the body.
        // Received traffic adds 30 to the body length, or counts 100 when there was no body.
        DataCounter.LogHttpCalled(httpUrl.Length + 100 + (reqBuffer == null ? 0 : reqBuffer.Length));
        byte[] respBytes = null;
        statusCode = (int) httpRes.StatusCode;
        if (statusCode == 200) {
          Stream readStream = httpRes.GetResponseStream();
          MemoryStream ms = new MemoryStream();
          byte[] temp = new byte[4096];
          // Copies the response stream in 4 KB chunks until Read returns 0.
          int c = readStream.Read(temp,0, temp.Length);
          while (c > 0) {
            ms.Write(temp, 0, c);
            c = readStream.Read(temp, 0, temp.Length);
          }
          respBytes = ms.ToArray();
        }
        DataCounter.LogPacketReceived(respBytes == null ? 100 : respBytes.Length + 30);
        return respBytes;
      } catch (Exception e) {
        Log.error(e);
        // Errors, including those from GetResponse, are logged and rethrown to the caller, and the
        // finally block still closes the response.
        throw e;
      } finally {
        if (httpRes != null) httpRes.Close();
      }
    }

    /// <summary>
    /// Sends one named call over HTTP. The call name is added to the parameters under call, which
    /// changes the caller's dictionary, and the URL-encoded text is encrypted to form the POST
    /// body. The reply is wrapped in a Packet carrying the HTTP status, so ResponseCode and
    /// validate use that status rather than a code header.
    /// </summary>
    public static Packet callHttp(string httpUrl, string call, IDictionary<string,string> parameters) {
      if (!Server.IsCoverageAvailable) {
        Log.error("No coverage");
        throw new OutOfCoverageException();
      }
      Uri uri = new Uri(httpUrl + "/c");
      HttpWebRequest httpReq = (HttpWebRequest) WebRequest.Create(uri);
      httpReq.Method = "POST";

      if (parameters == null) {
        parameters = new Dictionary<string,string>();
      }
      parameters["call"] = call;
      byte[] encryptedPayload = Utils.encryptText(Packet.paramsToString(parameters));

      // Because call is always present, the text is never empty, and the body is skipped only if
      // encryption returns no bytes.
      if (encryptedPayload.Length > 0) {
        httpReq.ContentType = "application/x-www-form-urlencoded";
        httpReq.ContentLength = encryptedPayload.Length;
        Stream writeStream = httpReq.GetRequestStream();
        writeStream.Write(encryptedPayload, 0, encryptedPayload.Length);
        writeStream.Flush();
        writeStream.Close();
      }

      HttpWebResponse httpRes = null;
      try {
        httpRes = (HttpWebResponse) httpReq.GetResponse();
        DataCounter.LogHttpCalled(100 + encryptedPayload.Length);
        byte[] respBytes = null;
        if (httpRes.StatusCode == HttpStatusCode.OK) {
          Stream readStream = httpRes.GetResponseStream();
          MemoryStream ms = new MemoryStream();
          byte[] temp = new byte[4096];
          int c = readStream.Read(temp,0, temp.Length);
          while (c > 0) {
            ms.Write(temp, 0, c);
            c = readStream.Read(temp, 0, temp.Length);
          }
          respBytes = ms.ToArray();
        }
        DataCounter.LogPacketReceived(respBytes == null ? 100 : respBytes.Length + 30);
        // The HTTP headers are copied into the packet, so pl and cl sent by the server still
        // control decryption and inflation.
        return new Packet((int) httpRes.StatusCode, httpRes.StatusDescription, httpRes.Headers, respBytes);
      } catch (Exception e) {
        Log.error(e);
        throw e;
      } finally {
        if (httpRes != null) httpRes.Close();
      }
    }

    /// <summary>
    /// Writes the whole array or throws. A blocking socket loops on Send until every byte is out; a
    /// non-blocking one hands the work to AsyncSender, waits on its event and rethrows any stored
    /// error.
    /// </summary>
    internal static void writeBlocking(Socket socket, byte[] bytes) {
      // special case, if blocking we don't need the async mess
      if (socket.Blocking) {
        int offset = 0;
        while (offset < bytes.Length) {
          int sent = socket.Send(bytes, offset, bytes.Length - offset, SocketFlags.None);
          if (sent == 0) throw new IOException("closed");
          offset += sent;
        }
      } else {
        // save ourselves some effort and construct the async sender
        // but have it run synchronously
        AutoResetEvent are = new AutoResetEvent(false);
        AsyncSender sender = new AsyncSender(socket, bytes, are);
        are.WaitOne();

        if (sender.IsError) {
          throw sender.Error;
        } else if (sender.IsComplete) {
          return;
        } else {
          throw new IOException("Unexpected result on send");
        }
      }
    }

    /// <summary>
    /// Stream variant with no loop, because Stream.Write writes the full count it is given.
    /// </summary>
    internal static void writeBlocking(Stream stream, byte[] bytes) {
      stream.Write(bytes, 0, bytes.Length);
      stream.Flush();
    }

    /// <summary>
    /// Returns exactly length bytes or throws; on a blocking socket, a zero-byte Receive means the
    /// peer closed before the frame ended. The non-blocking path waits on AsyncReceiver the same
    /// way writeBlocking waits on AsyncSender.
    /// </summary>
    internal static byte[] readBlocking(Socket socket, int length) {
      // special case, if blocking we don't need the async mess
      if (socket.Blocking) {
        byte[] buffer = new byte[length];
        int offset = 0;
        while (offset < length) {
          int read = socket.Receive(buffer, offset, length - offset, SocketFlags.None);
          if (read == 0) {
            throw new IOException("Unexpected end of stream");
          }
          offset += read;
        }

        return buffer;
      } else {
        // save ourselves some effort and construct the async receiver
        // but have it run synchronously
        AutoResetEvent are = new AutoResetEvent(false);
        AsyncReceiver ar = new AsyncReceiver(socket, length, are);
        are.WaitOne();

        if (ar.IsError) {
          throw ar.Error;
        } else if (ar.IsComplete) {
          return ar.Bytes;
        } else {
          throw new IOException("Unexpected on async read");
        }
      }
    }

    /// <summary>
    /// Joins pairs as key=value separated by &amp;, in the dictionary's enumeration order. Only
    /// values are URL-encoded and keys are written as they are, so {a: 1, b: 2} gives a=1&amp;b=2,
    /// and a null or empty dictionary gives an empty string.
    /// </summary>
    internal static string paramsToString(IDictionary<string,string> parameters) {
      if (parameters == null || parameters.Count == 0) return "";
      StringBuilder sb = new StringBuilder();
      int index = 0;
      foreach (KeyValuePair<string,string> kvp in parameters) {
        if (index > 0) sb.Append("&");
        sb.Append(kvp.Key);
        sb.Append("=");
        sb.Append(Utils.urlEncode(kvp.Value));
        index++;
      }
      return sb.ToString();
    }
  }



}
