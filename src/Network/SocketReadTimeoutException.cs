/*
 * Exception that carries a reason, an inner exception, and a reconnect flag, which ShouldReconnect
 * returns unchanged.
 */
using System;

namespace Prireria.JiveTalk.Network
{
	public class SocketReadTimeoutException : Exception
	{
		private bool _reconnect;

		public SocketReadTimeoutException(string reason, bool reconnect, Exception nested)
			: base(reason, nested)
		{
			_reconnect = reconnect;
		}

		public bool ShouldReconnect()
		{
			return _reconnect;
		}
	}
}
