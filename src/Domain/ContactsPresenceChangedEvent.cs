/*
 * Carries a list of contacts whose presence changed, and when fired hands that same list to the
 * callback's ContactsPresenceChanged.
 */
using System.Collections.Generic;

namespace Prireria.JiveTalk.Domain {
	public class ContactsPresenceChangedEvent : IJiveTalkCallbackEvent {

		List<Contact> _contacts;
			
		public List<Contact> Contacts {
			get { return _contacts; }
		}
		
		public ContactsPresenceChangedEvent(List<Contact> contacts) {
			_contacts = contacts;
		}
				
    	public void FireEvent(IJiveTalkCallback callback) {
    		callback.ContactsPresenceChanged(_contacts);
		}
	}
}
