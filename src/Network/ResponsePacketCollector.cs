using System;
using System.Threading;

namespace Prireria.JiveTalk.Network
{
    /// <summary>
    /// Blocks a synchronous call until the reply with its request id arrives or the timeout passes.
    /// </summary>
    class ResponsePacketCollector : IPacketCollector
    {
        private int _reqId;
        private SocketConnection _conn;
        private Packet _packet;

        internal ResponsePacketCollector(int reqid, SocketConnection conn)
        {
            _reqId = reqid;
            _conn = conn;
            _conn.addPacketCollector(this);
        }

        public bool consumePacket(Packet packet)
        {
            if (_reqId != packet.ID)
            {
                return false;
            }

            lock (this)
            {
                _packet = packet;
                Monitor.PulseAll(this);
            }
            return true;
        }

        internal Packet waitForPacket(int timeout)
        {
            lock (this)
            {
                if (_packet == null)
                {
                    Monitor.Wait(this, timeout);
                }
            }
            // A consumed collector is removed by the listening loop that consumed it. The removal
            // is made outside this lock, as the loop holds the list's lock while it offers packets.
            if (_packet == null)
                _conn.removePacketCollector(this);
            return _packet;
        }
    }
}
