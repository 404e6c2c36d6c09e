/*
 * Waits for the reply to one asynchronous request and registers itself with the connection as soon
 * as it is built. A matching packet goes to the handler. A PacketTimeoutException goes to
 * HandleError when the one-shot timer fires, or when an unrelated packet arrives after the
 * handler's deadline while this collector is still registered.
 */
using System;
using System.Threading;

namespace Prireria.JiveTalk.Network
{
    class TimeoutEnabledPacketCollector : IPacketCollector
    {
        private int _reqId;
        private IPacketResponseHandler _onPacket;
        private int _timeoutAt;
        private SocketConnection _conn;
        private Timer _timer;

        internal TimeoutEnabledPacketCollector(int reqid, IPacketResponseHandler onPacket, int timeout, SocketConnection conn)
        {
            _reqId = reqid;
            _onPacket = onPacket;
            // The deadline comes from the handler's own timeout, while the timer uses the timeout
            // argument. The two can differ. TickCount wraps after about 24.9 days, so the deadline
            // is compared by difference.
            _timeoutAt = Environment.TickCount + onPacket.TimeoutMilliseconds;
            _conn = conn;
            _conn.addPacketCollector(this);

            _timer = new Timer(Run, null, timeout, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Runs on the timer thread, or from consumePacket on the listener thread while it holds
        /// the collector list lock. That lock is reentrant, so Contains and removePacketCollector
        /// do not block there. The Contains check skips the error when the reply was already
        /// consumed.
        /// </summary>
        public void Run(object state)
        {
            if (_conn.Contains(this))
            {
                Log.error("REQUEST TIMEOUT ERROR: REQID=" + _reqId);
                
                _conn.removePacketCollector(this);
                _onPacket.HandleError(new PacketTimeoutException());
            }
            // self-dispose
            disposeTimer();
        }

        /// <summary>
        /// Stops the timer before disposing it. Errors are only logged, and the field is cleared in
        /// every case, so later calls do nothing.
        /// </summary>
        private void disposeTimer()
        {
            if (_timer != null)
            {
                try
                {
                    try
                    {
                        _timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                        _timer.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.error(ex);
                    }
                }
                finally
                {
                    _timer = null;
                }
            }
        }

        public bool consumePacket(Packet packet) {
            if (_reqId == packet.ID) {
                if (Log.IsDebugEnabled) Log.debug("Got async packet");
                _onPacket.HandlePacket(packet);
                disposeTimer();
                return true;
            } else {
                // Example: TickCount 1000 and a handler timeout of 5000 give a deadline of 6000; a
                // packet at 6001 gives a difference of 1, so the timeout runs.
                if (Environment.TickCount - _timeoutAt > 0) {
                    // timed out
                    Run(null);
                }
                return false;
            }
        }
    }
}
