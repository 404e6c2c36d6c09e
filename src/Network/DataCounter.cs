/*
 * Keeps process-wide traffic and session statistics in static counters that network code bumps
 * through the Log* methods and that the read-only properties expose. HTTP and socket sends add to
 * the upstream totals and received packets add to the downstream totals; LogSocketCall also sorts
 * callbacks and sent messages by call name. Connection time is tracked as spans: LogConnected
 * stamps a start tick, LogDisconnected folds the span into a running total, and the getters add
 * any span still open. StatsToString renders the counters as a multi-line text block.
 */
using System.Text;
using System;
using Prireria.JiveTalk.Network;

namespace Prireria.JiveTalk.Network
{
    public class DataCounter
    {
        /// <summary>
        /// Milliseconds from closed spans only; an open span stays in _lastConnectedTick until
        /// LogDisconnected adds it here.
        /// </summary>
        private static int _totalConnectedTicks = 0;
        /// <summary>
        /// Environment.TickCount at the start of the open span, or 0 when not connected; every
        /// connection-time member treats 0 as the disconnected state.
        /// </summary>
        private static int _lastConnectedTick = 0;

        private static int _httpCalls = 0;
        private static int _httpCallBytes = 0;
        private static int _messagesSent = 0;
        private static int _messagesReceived = 0;

        private static int _packetsReceived = 0;
        private static int _packetReceivedBytes = 0;
        /// <summary>
        /// Counts every socket send, including the ones that are also counted as callbacks or sent
        /// messages.
        /// </summary>
        private static int _socketCalls = 0;
        private static int _socketCallsBytes = 0;
        private static int _socketCallbacks = 0;

        private static int _session_user_initiated = 0;
        private static int _session_reconnects = 0;

        public static void LogHttpCalled(Int32 bytes)
        {
            _httpCalls++;
            _httpCallBytes += bytes;
        }

        public static int HttpCalls
        {
            get { return _httpCalls; }
        }

        public static int HttpCallBytes
        {
            get { return _httpCallBytes; }
        }

        public static int MessagesSent
        {
            get { return _messagesSent; }
        }        
        
        public static int MessagesReceived
        {
            get { return _messagesReceived; }
        }
        
        public static void LogPacketReceived(Int32 bytes)
        {
            _packetsReceived++;
            _packetReceivedBytes += bytes;
        }

        public static int PacketsReceived
        {
            get { return _packetsReceived; }
        }

        public static int PacketsReceivedBytes
        {
            get { return _packetReceivedBytes; }
        }

        public static void LogSocketCall(Int32 bytes, string callName)
        {
            _socketCalls++;
            _socketCallsBytes += bytes;            

            // Every socket call adds to the totals above, but only a name equal to Server's
            // callback constant or send-message constant is counted a second time. Any other name
            // adds nothing more.
            if (Server.CALLBACK_CALLNAME.Equals(callName))
                _socketCallbacks++;
            else if (Server.SEND_MESSAGE_CALLNAME.Equals(callName))
                _messagesSent++;
        }

        public static void LogMessageReceived()
        {
            _messagesReceived++;
        }

        #region Socket Stats
        public static int SocketCalls
        {
            get { return _socketCalls; }
        }

        public static int SocketCallsBytes
        {
            get { return _socketCallsBytes; }
        }

        public static int SocketCallbacks
        {
            get { return _socketCallbacks; }
        }
        #endregion

        #region Session
        public static void LogSessionInitiated(bool isReconnect)
        {
            if (isReconnect) _session_reconnects++;
            else _session_user_initiated++;
        }

        public static int SessionsUserInitiated
        {
            get { return _session_user_initiated; }
        }

        public static int SessionsReconnects
        {
            get { return _session_reconnects; }
        }
        #endregion

        #region Connection Time
        public static void LogConnected()
        {
            // A second LogConnected while a span is open is only logged, so the first start tick
            // is kept and the span is not restarted.
            if (_lastConnectedTick != 0)
            {
                if (Log.IsDebugEnabled)
                    Log.debug("logConnect: already connected");
            }
            else
            {
                _lastConnectedTick = Environment.TickCount;
            }
        }

        /// <summary>
        /// The connected span is added to the total and the start tick is cleared, so the state is
        /// disconnected and the next LogConnected starts a new span.
        /// </summary>
        public static void LogDisconnected()
        {
            if (_lastConnectedTick == 0)
            {
                if (Log.IsDebugEnabled)
                    Log.debug("LogDisconnect: already disconnected");
            }
            else
            {
                int now = Environment.TickCount;
                // TickCount is in milliseconds, so the difference is the span length in ms; e.g.
                // connected at 100000 and disconnected at 103000 adds 3000.
                _totalConnectedTicks += (now - _lastConnectedTick);
                _lastConnectedTick = 0;
            }
        }

        public static Int32 TotalConnectedTicks
        {
            // Includes the span still open: with 5000 ms stored and a span begun at 100000, a read
            // at 103000 returns 8000.
            get { return _totalConnectedTicks + (_lastConnectedTick == 0 ? 0 : (Environment.TickCount - _lastConnectedTick)); }
        }

        public static TimeSpan TotalConnectedTime
        {
            // The fifth argument is milliseconds, so 8000 ticks becomes a TimeSpan of 8 seconds.
            get { return new TimeSpan(0, 0, 0, 0, TotalConnectedTicks); }
        }
        #endregion

        #region Totals
        public static int TotalUpstreamPackets
        {
            // Each HTTP call and each socket call counts as one upstream packet.
            get { return _httpCalls + _socketCalls; }
        }

        public static int TotalDownstreamPackets
        {
            get { return _packetsReceived; }
        }

        public static int TotalUpstreamBytes
        {
            get { return _httpCallBytes + _socketCallsBytes; }
        }

        public static int TotalDownstreamBytes
        {
            get { return _packetReceivedBytes; }
        }

        public static int TotalBytesTransmitted
        {
            get { return TotalUpstreamBytes + TotalDownstreamBytes; }
        }
        #endregion

        public static StringBuilder StatsToString
        {
            get
            {
                StringBuilder stats = new StringBuilder();

                // User-initiated sessions are printed first, with reconnects in parentheses, e.g.
                // "Sessions: 2 (5)".
                stats.Append("Sessions: ").Append(SessionsUserInitiated).Append(
                        " (").Append(SessionsReconnects).Append(")").Append("\r\n");
                stats.Append("ConnectedTime: ").Append(TotalConnectedTime.ToString()).Append(
                        "\r\n");


                // Integer division truncates to whole kilobytes, so 1500 bytes shows as 1kb and
                // anything under 1024 shows as 0kb.
                stats.Append("Up: ").Append(TotalUpstreamPackets).Append(", ").Append(TotalUpstreamBytes / 1024).Append(
                        "kb").Append("\r\n");
                stats.Append("Down: ").Append(TotalDownstreamPackets).Append(", ").Append(
                        TotalDownstreamBytes / 1024).Append("kb").Append("\r\n");
                stats.Append("Callbacks: ").Append(SocketCallbacks).Append("\r\n");

                stats.Append("Messages: ").Append(MessagesSent).Append(" SENT, ").Append(MessagesReceived).Append(" RECEIVED").Append("\r\n");
                
                // A new builder is made on every read, so a caller may append to it or convert it
                // without affecting later reads.
                return stats;
            }
        }
    }
}
