namespace Prireria.JiveTalk.Domain
{
	/// <summary>
	/// Represents an event associated with an IJiveTalkCallback interface.
	/// </summary>
	interface IJiveTalkCallbackEvent
	{
		/// <summary>
		/// Fires this event by calling the appropriate method on the passed
		/// IJiveTalkCallback interface. This is typically called  by the IMBroker 
		/// instance that executes the action.
		/// </summary>
		void FireEvent(IJiveTalkCallback handler);
	}
}
