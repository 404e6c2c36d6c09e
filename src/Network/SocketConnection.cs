/*
 * Keeps one TCP connection to a server endpoint and shares it between requests. A background
 * listener thread keeps a long-lived callback request outstanding and reads every incoming packet.
 * A packet whose ID matches the pending callback goes to the callback handler; any other packet
 * goes to the first registered collector that accepts it. Callers send through call, which writes
 * a packet with a fresh request id and then either blocks for the reply or leaves delivery to a
 * handler. The socket, pending callback id and last stanza id are shared by the listener and
 * calling threads, and a closed socket is set to null so the next pass or call reconnects.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Threading;

using Org.BouncyCastle.Crypto;

using Prireria.DotNetUtils;
using Prireria.JiveTalk;
using Prireria.JiveTalk.Persist;
using Prireria.JiveTalk.View;

namespace Prireria.JiveTalk.Network
{
    /// <summary>
    /// manages the physical socket connection to the server, w/ error handling and reconnect management
    /// </summary>
    public class SocketConnection
    {
        public static readonly string[] EMPTY_HEADERS = new string[0];

        // underlying socket
        private Socket _socket;
        /// <summary>
        /// Endpoint used for every connect and reconnect; the constructor rejects null.
        /// </summary>
        private IPEndPoint _serverUrl;

        // owning server
        private Server _server;

        // stop this session
        private volatile bool _stop;

        /// <summary>
        /// Sent as the "token" parameter on every callback, and on calls when it is not null.
        /// </summary>
        private string _sessionToken;
        /// <summary>
        /// Stanza id last reported in a callback's JiveTalk-Last-StanzaId header and sent back as
        /// "lastStanza" on the next callback; 0 marks the first callback, which also carries device
        /// info.
        /// </summary>
        private volatile int _lastStanzaId;
        /// <summary>
        /// Packet id of the outstanding callback request, or 0 when none is outstanding; the
        /// listener sends a new callback whenever it sees 0, so every reset to 0 causes a resend.
        /// </summary>
        private volatile int _pendingCallbackPacketId;
        /// <summary>
        /// Whether the last callback asked the server to hold updates, which happens while idle;
        /// the listener passes it to readPacket.
        /// </summary>
        private volatile bool _holdContactUpdatesSent;

        /// <summary>
        /// Used only to number listener thread names; it is static, so numbers keep rising across
        /// connections.
        /// </summary>
        private static int threadID = 1;


        public IPEndPoint URL
        {
            get { return _serverUrl; }
        }

        internal Server Server
        {
            get { return _server; }
        }

        public string SessionToken
        {
            get { return _sessionToken; }
        }

        /// <summary>
        /// Request ids increase per connection and are shared by calls and the listen callback. They
        /// are taken with Interlocked, so threads never get the same id.
        /// </summary>
        private int _nextReqId = 1;

        /// <summary>
        /// Connects and starts the listener before returning, so a failed first connect throws out
        /// of the constructor and no listener thread is started. A startStanzaId of 0 makes the
        /// first callback include device info.
        /// </summary>
        public SocketConnection(Server server, IPEndPoint url, string token, int startStanzaId) 
        {
            if (url == null)
            {
                throw new ArgumentNullException("IP Address cannot be null");
            }

            _server = server;
            _serverUrl = url;
            _sessionToken = token;
            _lastStanzaId = startStanzaId;
            _pendingCallbackPacketId = 0;
            _holdContactUpdatesSent = false;

            // The same list object is the lock for all collector access, from callers, timers and
            // the listener.
            _packetCollectors = new List<IPacketCollector>(4);
            _stop = false;

            Log.info("Session URL: " + _serverUrl);

            start();
        }


        /// <summary>
        /// The socket is opened here first, although the listener reconnects by itself whenever it
        /// finds none.
        /// </summary>
        private void start() 
        {
            // start connection
            connect();

            // launch listener
            launchListenerThread();
        }

        private void launchListenerThread()
        {
            // A background thread does not keep the process alive; it ends when runListeningLoop
            // sees _stop or gives up after a network error.
            Thread t = new Thread(runListeningLoop);
            t.Name = "SocketListener-" + (threadID++);
            t.IsBackground = true;
			t.Start();
        }

        /// <summary>
        /// The flag is set before closing, so when the listener's pending read fails on the closed
        /// socket it sees _stop and leaves its loop instead of reconnecting.
        /// </summary>
        public void stop()
        {
            _stop = true;

            close();
        }

        /// <summary>
        /// Brings up a data connection before the socket connect. It returns at once if one exists,
        /// and when the radio is off or the dial fails it only logs, so connect still attempts the
        /// socket connect in every case.
        /// </summary>
        private void  AutoDialInternetConnection()
        {
            if (Server.HasConnectionNow)
                return;

            if (!Server.IsRadioActive)
            {
                Log.error("data access not possible, radio off");
            }
            else
            {
                // autodial
                bool dialedUp = Win32.DialupInternetConnection(_server.GuidDestConnection, false, JTWindowManager.IsInBackground, PowerUtils.IsIdle);
                if (dialedUp)
                {
                    Log.info("Dialup Successful");
                }
                else
                {
                    Log.error("Dialup Failed");
                }
            }

        }

        /// <summary>
        /// Always true, so connect always runs the autodial check first.
        /// </summary>
        public bool IsAutoDial
        {
            get { return true; }
        }

        /// <summary>
        /// Opens a new socket and connects synchronously. On success it clears the pending callback
        /// id so the listener sends a fresh callback on the new socket, and it resets the server's
        /// I/O error count. On any failure the finally block closes the socket, leaving it null so
        /// the next checkConnection or listener pass retries; a SocketException is logged and
        /// rethrown.
        /// </summary>
        private void connect()
        {
            if (IsAutoDial)
                AutoDialInternetConnection();

            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            
            bool success = false;
            try
            {
                _socket.Connect(_serverUrl);

                // reset if stuck
                _pendingCallbackPacketId = 0;

                _server.ClearIOErrors();

                success = true;
            }
            catch (SocketException ex)
            {
                Log.error("error connecting to server, url=" + URL, ex);
                throw ex;
            }
            finally
            {
                if (!success)
                {
                    // close the socket if we ever failed to properly connect
                    close();
                }
                Log.info("Connected: " + success);
            }

        }

        /// <summary>
        /// Reconnects only after a close; a socket that is still open but broken is found only when
        /// a read or write fails.
        /// </summary>
        private void checkConnection()
        {
            if (_socket == null)
            {
                connect();
            }
        }

        /// <summary>
        /// Nulling the field is what makes the listener and checkConnection reconnect.
        /// </summary>
        private void close()
        {
            if (_socket != null)
            {
                _socket.Close();
				_socket = null;
            }
        }

        /// <summary>
        /// Each pass makes sure a socket exists, sends a callback if none is outstanding, then
        /// blocks reading one packet. The read timeout is the keep-alive interval: 240000 ms when
        /// active, 600000 ms when idle. Exceptions from connect and sendCallbackCall land in the
        /// same catch blocks as read errors. Protocol errors go to the server's stop or retry logic
        /// and network errors go through continueOnReadNetworkException. The loop runs until _stop
        /// is set or that method says to give up.
        /// </summary>
        private void runListeningLoop() 
        {
            Log.info("Started listening thread");

            while (!_stop)
            {
                try
                {
                    // make sure we're connected
                    if (_socket == null)
                    {
                        if (Log.IsTraceEnabled) Log.trace("connection not there, retry");
                        connect();
                    }

                    // (re-)send callback call if necessary
                    if (_pendingCallbackPacketId == 0)
                    {
                        sendCallbackCall();
                    }

                    // read response
                    Packet packet;
                    int timeout;
                    bool consumed;

                    try
                    {
                        timeout = PowerUtils.IsIdle ? 
                            Preferences.INSTANCE.KeepAliveIntervalMSecIdle : 
                            Preferences.INSTANCE.KeepAliveIntervalMSecActive;

                        packet = Packet.readPacket(_socket, timeout, _holdContactUpdatesSent);
                    }
                    catch (SocketReadTimeoutException ex)
                    {
                        // system treats this like a socket exception, tries to reconnect and resend
                        _pendingCallbackPacketId = 0;

                        if (Log.IsDebugEnabled)
                        {
                            Log.debug("Timeout, reason=" + ex.Message + ", reconn=" + ex.ShouldReconnect()+", nested="+ex.InnerException);
                        }

                        // Without a reconnect the same socket is kept and only a new callback goes
                        // out on the next pass; with one, the socket is closed and the next pass
                        // connects first.
                        if (ex.ShouldReconnect())
                        {
                            // reset connection
                            close();

                            if (Log.IsDebugEnabled) Log.debug("Resend ping");
                        }
                        continue;
                    }

                    // The callback reply is matched before any collector, so it is never offered
                    // to one. The id is cleared before handling, so the next pass sends a new
                    // callback even if handling throws.
                    if (_pendingCallbackPacketId == packet.ID)
                    {
                        _pendingCallbackPacketId = 0;

                        // handler consumes packet
                        handleCallbackPacket(packet);
                    }
                    else
                    {
                        // find pending response collector

                        // assume not consumed
                        consumed = false;

                        int i = 0;
                        // Collectors are checked in order, and the first one that accepts the
                        // packet is removed. A collector may also remove itself while being
                        // offered the packet, through its timeout Run. The list is locked, as
                        // callers and timers add and remove collectors from other threads.
                        lock (_packetCollectors)
                        {
                            while (i < _packetCollectors.Count)
                            {
                                IPacketCollector collector = _packetCollectors[i];
                                if (collector.consumePacket(packet))
                                {
                                    consumed = true;
                                    _packetCollectors.RemoveAt(i);
                                    if (Log.IsDebugEnabled) Log.debug("packet consumed, reqid=" + packet.ID);
                                    break;
                                }

                                i++;
                            }
                        }

                        // Any packet other than the callback reply, consumed or not, counts as
                        // proof of a working connection.
                        _server.ClearIOErrors();

                        if (!consumed)
                        {
                            // An unconsumed packet carrying this header is a callback reply whose
                            // id is not the pending one. It is only logged, and its stanza id is
                            // not applied.
                            string lastId = packet.GetResponseHeader("JiveTalk-Last-StanzaId");
                            if (lastId != null)
                            {
                                if (Log.IsInfoEnabled)
                                {
                                    Log.info("OUT OF ORDER CALLBACK, " + packet.ID + "/" + lastId + ", EXPECTED " + _pendingCallbackPacketId + "/" + _lastStanzaId);
                                }
                            }
                            else
                            {
                                if (Log.IsInfoEnabled) Log.info("UNCONSUMED PACKET!!!  reqid=" + packet.ID);
                            }
                        }
                    }

                }
                catch (InvalidPacketFormatException ex)
                {
                    Log.error("INVALID PACKET FORMAT!", ex);
                    _server.stopOnError(ex);
                }
                catch (UnexpectedResponseCodeException ex)
                {
                    // Neither branch breaks the loop; the listener keeps running unless _stop is
                    // set.
                    if (ex.Code == (int)JiveTalkParams.HTTPReturnCode.UNAUTHORIZED)
                    {
                        // this is supposed to trigger a retry
                        Log.error("NOT LOGGED IN, CALLING RETRY");
                        _server.RetryLoginOnce();
                    }
                    else
                    {
                        Log.error("INVALID RESPONSE CODE: " + ex.Code);
                        _server.stopOnError(ex);
                    }
                }
                catch (CryptoException ex)
                {
                    // The four network exception types share one handling path, and a false result
                    // ends the listener.
                    if (!continueOnReadNetworkException(ex)) { break; }
                }
                catch (SocketException ex)
                {
                    if (!continueOnReadNetworkException(ex)) { break; }
                }
                catch (IOException ex)
                {
                    if (!continueOnReadNetworkException(ex)) { break; }
                }
                catch (ConnectionException ex)
                {
                    if (!continueOnReadNetworkException(ex)) { break; }
                }
                catch (Exception ex)
                {
                    // stop() may null the socket before the read starts; that ends the loop too.
                    if (_stop) break;
                    Log.error("Unexpected exception", ex);
                    _server.stopOnError(ex);
                }
                
            }

            // final stop
            close();

            // Reached on every exit from the loop, after the socket is closed, so the error count
            // is reset whether the listener was stopped or gave up.
            _server.ClearIOErrors();

            Log.info("Stopped Listening Thread");
        }

        /// <summary>
        /// Returns false, ending the listener, when a stop was requested or the server is no longer
        /// connected. Otherwise it closes the socket so the next pass reconnects, swaps in
        /// OutOfCoverageException when coverage is gone, passes the exception to the server to
        /// drive reconnect handling, and returns true.
        /// </summary>
        private bool continueOnReadNetworkException(Exception ex)
        {
            if (_stop || !_server.IsConnected)
            {
                Log.info("not exception, already stopping: " + ex + ", " + ex.Message);
                return false;
            }
            else
            {
                Log.error(ex);
                // socket exception is likely broken connection
                close();

                // give up if no coverage
                if (!Server.IsCoverageAvailable)
                {
                    Log.error("No coverage");
                    ex = new OutOfCoverageException();
                }

                // let server handle reconnect logic
                _server.HandleKeepAliveException(ex);

                return true;
            }
        }

        /// <summary>
        /// Validates the callback reply, records the server's last stanza id for the next callback,
        /// then passes the packet to the server to parse. Failures propagate to the listener's
        /// catch blocks. A non-numeric header makes int.Parse throw FormatException, which reaches
        /// the general catch and stopOnError. Example: header "41" sets _lastStanzaId to 41, so the
        /// next callback sends lastStanza=41; a missing or empty header keeps the old value.
        /// </summary>
        private void handleCallbackPacket(Packet packet)
        {
            if (Log.IsDebugEnabled) Log.debug("callback returned" + (!_server.IsConnectionValid ? ", re-established" : ""));

            packet.validate();

            string endStream = packet.GetResponseHeader("JiveTalk-End-Stream");
            string lastStanzaIdStr = packet.GetResponseHeader("JiveTalk-Last-StanzaId");
            if (Log.IsTraceEnabled) Log.trace("Callback headers, end=" + endStream + ", lastStanzaId=" + lastStanzaIdStr);

            if (TextUtil.isNotEmpty(lastStanzaIdStr))
            {
                // this is "last transition" - the next called stanzaid is +1 this number
                _lastStanzaId = int.Parse(lastStanzaIdStr);
            }
            else
            {
                if (Log.IsTraceEnabled) Log.trace("Last stanza id not found, do not increment");
            }

            // parse callback body
            _server.parseCallback(packet);
        }

        /// <summary>
        /// Synchronous form: blocks up to 60000 ms for the reply and returns it validated, or
        /// throws ConnectionException on timeout.
        /// </summary>
        public Packet call(string callName, IDictionary<string, string> parameters)
        {
            return call(callName, parameters, null);
        }

        /// <summary>
        /// The handler picks the mode. Null blocks for the reply. A TimeoutMilliseconds above 0
        /// gets a TimeoutEnabledPacketCollector whose timer fires after 60000 ms. Exactly 0 marks
        /// the request async, registers no collector and returns null, and a negative value gets
        /// neither the flag nor a collector. The passed dictionary is changed in place with the
        /// call, token and async entries. Throws OutOfCoverageException before writing anything
        /// when there is no coverage.
        /// </summary>
        public Packet call(string callName, IDictionary<string, string> parameters, IPacketResponseHandler onPacketCallback)
        {
            if (!Server.IsCoverageAvailable)
            {
                Log.error("No coverage");
                throw new OutOfCoverageException();
            }

            // target
            if (parameters == null) parameters = new Dictionary<string, string>(3);

            parameters["call"] = callName;
            if (SessionToken != null) parameters["token"] = _sessionToken;

            // mark whether it's async
            if (onPacketCallback != null && onPacketCallback.TimeoutMilliseconds == 0) 
                parameters["async"] = "true";

            // verify socket
            checkConnection();

            // The reply's collector is registered before the request is written, so a reply that
            // comes at once is not dropped as unconsumed.
            int reqId = Interlocked.Increment(ref _nextReqId) - 1;
            IPacketCollector collector = null;
            // The collector stays null in the async case; removePacketCollector then finds nothing
            // to remove after a write failure.
            if (onPacketCallback == null) collector = new ResponsePacketCollector(reqId, this);
            else if (onPacketCallback.TimeoutMilliseconds > 0) collector = new TimeoutEnabledPacketCollector(reqId, onPacketCallback, 60000, this);

            try
            {
                // Any write failure drops the collector, increments the I/O error count and closes
                // the socket before rethrowing, so the next call or the listener reconnects.
                Packet.writePacket(_socket, reqId, null, parameters, callName);

                if (onPacketCallback == null)
                {
                    // synchronous, block until response is read
                    return waitForPacket((ResponsePacketCollector)collector, 60000);
                }
                else
                {
                    // async
                    return null;
                }
            }
            catch (IOException ex)
            {
                Log.error("IOException while writing out a packet", ex);
                removePacketCollector(collector);
                _server.IncrementIOErrors();
                close();
                throw ex;
            }
            catch (SocketException ex)
            {
                Log.error("SocketException while writing out a packet", ex);
                removePacketCollector(collector);
                _server.IncrementIOErrors();
                close();
                throw ex;
            }
            catch (ObjectDisposedException ex)
            {
                Log.error("DisposedException while writing out a packet", ex);
                removePacketCollector(collector);
                _server.IncrementIOErrors();
                close();
                throw ex;
            }
            catch (ConnectionException ex)
            {
                Log.error("ConnectionException while writing out a packet", ex);
                removePacketCollector(collector);
                _server.IncrementIOErrors();
                close();
                throw ex;
            }
        }

        /// <summary>
        /// A null from the collector means the wait ran out; otherwise the reply is validated
        /// before the caller sees it.
        /// </summary>
        private Packet waitForPacket(ResponsePacketCollector collector, int timeout)
        {
            // wait for synchronous stanza
            Packet packet = collector.waitForPacket(timeout);
            if (packet == null)
            {
                throw new ConnectionException("timeout");
            }

            packet.validate();

            return packet;
        }

        /// <summary>
        /// list of packets to listen for
        /// </summary>
        private List<IPacketCollector>  _packetCollectors;

        /// <summary>
        /// Each collector operation locks the list itself, the same lock the listener holds while
        /// offering a packet.
        /// </summary>
        internal void addPacketCollector(IPacketCollector c)
        {
            lock (_packetCollectors) _packetCollectors.Add(c);
        }

        /// <summary>
        /// Lets TimeoutEnabledPacketCollector tell whether it is still waiting for its reply.
        /// </summary>
        internal bool Contains(IPacketCollector c)
        {
            lock (_packetCollectors) return _packetCollectors.Contains(c);
        }

        internal void removePacketCollector(IPacketCollector c)
        {
            lock (_packetCollectors) _packetCollectors.Remove(c);
        }

        /// <summary>
        /// socket-level send callback req
        /// </summary>
        private void sendCallbackCall()
        {
            // prepare call params
            Dictionary<string, string> parameters = new Dictionary<string,string>(3);

            // Builds the long-lived callback request: the token, the last stanza id seen, device
            // info only while that id is still 0, and a hold flag while the device is idle.
            parameters["token"] = SessionToken;
            parameters["lastStanza"] = "" + _lastStanzaId;

            if (_lastStanzaId == 0)
            {
                // add device info for first call only
                parameters["deviceInfo"] = JiveTalkParams.LocalDeviceInfo;
            }

            if (PowerUtils.IsIdle)
            {
                parameters["hold"] = "true";
                // Recorded so the listener passes it to the read of this callback's reply.
                _holdContactUpdatesSent = true;
            }
            else
            {
                _holdContactUpdatesSent = false;
            }

            // target
            parameters["call"] = Server.CALLBACK_CALLNAME;

            if (Log.IsDebugEnabled) Log.debug("calling callback");
            // The id returned by the write becomes the pending callback id that the listener
            // matches replies against. The request id comes from the same counter as call, so it
            // differs from every call id on this connection.
            _pendingCallbackPacketId = Packet.writePacket(_socket, Interlocked.Increment(ref _nextReqId) - 1, null, parameters, Server.CALLBACK_CALLNAME);

            if (Log.IsDebugEnabled) Log.debug("send callback, hold=" + _holdContactUpdatesSent);
        }

        /// <summary>
        /// Joins entries as key=value pairs separated by "&amp;", URL-encoding values but not keys;
        /// null or empty input gives an empty string. Example: {a: "1", b: "2"} gives
        /// "a=1&amp;b=2", in the dictionary's enumeration order.
        /// </summary>
        private static string paramsToString(IDictionary<string, string> parameters)
        {
            if (parameters == null || parameters.Count==0)
                return "";

            StringBuilder sb = new StringBuilder();
            int i=0;
            foreach (KeyValuePair<string, string> entry in parameters)
            {
                if (i > 0) sb.Append("&");

                sb.Append(entry.Key);
                sb.Append("=");
                sb.Append(Utils.urlEncode(entry.Value));

                i++;
            }

            return sb.ToString();
        }
    }
}
