/*
 * An internal exception type with the three usual constructors: empty, message only, and message
 * with an inner exception.
 */
using System;

namespace Prireria.JiveTalk {
	class ConnectionException : Exception {
		public ConnectionException() {}
		public ConnectionException(string msg) : base(msg) {}
		public ConnectionException(string msg, Exception nested) : base(msg, nested) {}
	}
}
