using System;
namespace Prireria.JiveTalk.Network
{
	// Specifies how responses are handled
	public interface IPacketResponseHandler
	{
		/// <summary>
		/// How long to wait for a response before the request is treated as failed.
		/// </summary>
		int TimeoutMilliseconds { get; }

		void HandlePacket(Packet packet);
		/// <summary>
		/// Receives failures such as an expired timeout in place of a packet.
		/// </summary>
		void HandleError(Exception error);
	}
}
