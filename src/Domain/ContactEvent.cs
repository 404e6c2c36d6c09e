/*
 * Holds one change to a contact on an account, classed by a type string compared against three
 * known values; any other string leaves every Is flag false. The fields are set once in the
 * constructor and only read afterwards. FireEvent hands the event to a callback by calling its
 * ContactChanged method with this object.
 */
using System;
namespace Prireria.JiveTalk.Domain {
	/// <summary>
	/// State of contact has changed
	/// </summary>
	public class ContactEvent : IJiveTalkCallbackEvent {
		public const string TYPE_REMOVED = "removed";
		public const string TYPE_ADD_REQUESTED = "addreq";
		public const string TYPE_REMOVE_REQUESTED = "removereq";

		private Account _account;
		private string _contactUsername;
		private string _type;
		private string _message;

		public Account Account { get { return _account; } }
		public string ContactUsername { get { return _contactUsername; } }
		/// <summary>
		/// Builds a new Contact from the account and user name on every read, or returns null when
		/// no user name was given.
		/// </summary>
		public Contact ContactProxy { get { return _contactUsername == null ? null : new Contact(_account, _contactUsername); } }
		public string Type { get { return _type; } }
		public bool IsRemovedEvent { get { return TYPE_REMOVED.Equals(_type); } }
		public bool IsAddRequest { get { return TYPE_ADD_REQUESTED.Equals(_type); } }
		public bool IsRemoveRequest { get { return TYPE_REMOVE_REQUESTED.Equals(_type); } }
		public string Message { get { return _message; } }
		/// <summary>
		/// Null and empty text both count as no message.
		/// </summary>
		public bool HasMessage { get { return _message != null && _message.Length > 0; } }

		public ContactEvent(Account acct, string contactUsername, string type, string msg) {
			_account = acct;
			_contactUsername = contactUsername;
			_type = type;
			_message = msg;
		}

		public void FireEvent(IJiveTalkCallback callback) {
			callback.ContactChanged(this);
		}
	}
}
