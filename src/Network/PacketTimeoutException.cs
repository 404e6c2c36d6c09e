/*
 * Handed to an async response handler when its reply never arrives.
 */
using System;

namespace Prireria.JiveTalk.Network
{
    public class PacketTimeoutException : Exception
    {
        public PacketTimeoutException() : base() { }
    }
}
