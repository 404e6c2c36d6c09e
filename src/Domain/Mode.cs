namespace Prireria.JiveTalk.Domain
{
	/// <summary>
	/// Modes correspond to the online status of a user.
	/// </summary>
	public enum Mode
	{
		/// <summary>
		/// Values rise from OFFLINE upward so the modes can be looped over in order, starting at
		/// zero.
		/// </summary>
		OFFLINE = 0, // no such thing put for iteration
		INVISIBLE, // appears to others as though they are offline
		XA, // extended away
		AWAY, // away
		AVAILABLE, // online
		CHAT, // online, and open for chatting with others
		DND // do no disturb, appears offline to others
	}
}
