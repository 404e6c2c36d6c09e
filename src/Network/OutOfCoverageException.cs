/*
 * Signals that no network coverage is available, so no request can be sent.
 */
using System;

namespace Prireria.JiveTalk.Network
{
    public class OutOfCoverageException : Exception
    {
        public OutOfCoverageException() : base() { }
        public OutOfCoverageException(string msg) : base(msg) { }
    }
}
