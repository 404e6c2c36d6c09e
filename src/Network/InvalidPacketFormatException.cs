/*
 * A parameterless exception type carrying no message, cause or extra data.
 */
using System;

namespace Prireria.JiveTalk.Network
{
	public class InvalidPacketFormatException : Exception
	{
		public InvalidPacketFormatException() : base()
		{}
	}
}
