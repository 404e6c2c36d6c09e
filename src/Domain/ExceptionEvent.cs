/*
 * Wraps an exception so it can be passed around as a callback event, then handed to the callback's
 * ExceptionOccured when fired.
 */
using System;
using Prireria.JiveTalk.View;

namespace Prireria.JiveTalk.Domain
{
	public class ExceptionEvent : IJiveTalkCallbackEvent
	{
		private Exception ex;

		public ExceptionEvent(Exception e)
		{
			this.ex = e;
		}

		#region IJiveTalkCallbackEvent Members

		public void FireEvent(IJiveTalkCallback callback)
		{
			callback.ExceptionOccured(ex);
		}

		#endregion

	}
}
