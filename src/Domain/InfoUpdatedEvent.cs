/*
 * Holds a name and value fixed at construction. When fired, it passes both to the callback's
 * InfoUpdated method.
 */
using System;

using Prireria.JiveTalk.View;

namespace Prireria.JiveTalk.Domain
{
	public class InfoUpdatedEvent : IJiveTalkCallbackEvent
	{

		private String _name;
		private String _value;

		public String Name {
			get { return _name; }
		}

		public String Value {
			get { return _value; }
		}

		public InfoUpdatedEvent(string name, string value)
		{
			_name = name;
			_value = value;
		}

		#region IJiveTalkCallbackEvent Members

		public void FireEvent(IJiveTalkCallback callback)
		{
			callback.InfoUpdated(Name, Value);
		}

		#endregion
	}
}
