/*
 * Holds one contact of an account: who it is (account plus user name), roster flags, display
 * names, presence resources, groups and free-form string properties. Presence is not stored on the
 * contact. Mode and GetModeAndCustomMessage work it out from the attached resources each time they
 * are read. Equality and hashing use only the account and the user name, so two objects for the
 * same user on the same account match as dictionary keys.
 */
using System;
using System.Collections.Generic;

namespace Prireria.JiveTalk.Domain {
	public class Contact : IBuddyIconOwner {
		
		public const String PROPERTY_BUDDY_ICON_HASH = "buddyIconHash";
		public const String PROPERTY_BUDDY_ICON_DATA = "buddyIconData";



		private Account _account;
		private String _userName;
		private String _email;
		private String _name;
		private String _msnDisplayName;
		private bool _online;
		private String _pending;
		private String _subscription;
		private bool _nonBuddy;
		private bool _blocked;
		private List<Resource> _resources;
		private List<String> _groups;
		/// <summary>
		/// Created on the first setExtendedProperty call, with room for five entries; readers treat
		/// a null dictionary as having no properties.
		/// </summary>
		private Dictionary<String, String> _extendedProperties;
		
		public String Service {
			get { return Account.Service; }
		}
		
		public Account Account {
			get { return _account; }
		}

		public String UserName {
			get { return _userName; }
		}
			
		public String Email {
			get { return _email; }
			set { _email = value; }
		}

		public bool IsSystemBuddy {
			get {
				return "AOL System Msg".Equals(_userName) || "JiveTalk System Msg".Equals(_userName);
			}
		}

		public String Name {
			get { return _name; }
			set { _name = value; }
		}

		public String MsnDisplayName {
			get { return _msnDisplayName; }
			set { _msnDisplayName = value; }
		}

		public String UIDisplayName {
			// Falls back from the roster name to the MSN display name to the user name, treating
			// empty strings as missing; for example, a null name and display name "Bob" give
			// "Bob".
			get { return TextUtil.isNotEmpty(_name) ? _name : (TextUtil.isNotEmpty(_msnDisplayName) ? _msnDisplayName : _userName); }
		}
			
		public bool IsOnline {
			get { return _online; }
			set { _online = value; }
		}

		public String Pending {
			get { return _pending; }
			set { _pending = value; }
		}

		public String Subscription {
			get { return _subscription; }
			set { _subscription = value; } 
		}
		
		public String Key {
			// Joins the account key and the user name with a pipe, so key "k1" and user "bob" give
			// "k1|bob"; ToString returns the same string.
			get { return _account.Key + "|" + _userName; }			
		}
			
		public bool IsNonBuddy {
			get { return _nonBuddy; }
			set { _nonBuddy = value; }
		}
			
		public bool IsBlocked {
			get { return _blocked; }
			set { _blocked = value; }
		}
		
		public String GetExtendedProperty(String key) {
			if (_extendedProperties == null)
				return null;
			String val;
			if (_extendedProperties.TryGetValue(key, out val))
				return val;
			return null;
		}
		
		public int GetIntProperty(String key) {
			String val = GetExtendedProperty(key);
			// A missing or empty property gives -1; any other text goes to int.Parse, which throws
			// on non-numeric values.
			return TextUtil.isEmpty(val) ? -1 : int.Parse(val);
		}
		
		public bool GetBoolProperty(String key) {
			String val = GetExtendedProperty(key);
			return "true".Equals(val);
		}
		
		public void setExtendedProperty(String key, String value) {
			if (_extendedProperties == null) { 
				_extendedProperties = new Dictionary<String,String>(5);
			}
			_extendedProperties[key] = value;
		}
				
		public Contact (Account acct, String username) {
			_account = acct;
			_userName = username;
			_resources = new List<Resource>();
		}
		
		public Contact (Account acct, String username, String subscription, String name, bool online, String pending, bool blocked) : this(acct, username) {
			_subscription = subscription;
			_name = name;
			_online = online;
			_pending = pending;
			_blocked = blocked;			
		}
		
		/// <summary>
		/// Builds a contact that is not on the roster: its subscription is "none" and it is neither
		/// pending nor blocked. An online one gets a single unnamed AVAILABLE resource, because
		/// Mode reports OFFLINE for a contact with no resources.
		/// </summary>
		public static Contact CreateNonBuddy(Account acct, String username, String nickname, bool online) {
			Contact contact = new Contact(acct, username, "none", nickname, online, null, false);
			if (online) {
				contact.addResource(new Resource("", Mode.AVAILABLE));
			}
			contact.IsNonBuddy = true;
			return contact;
		}
		
		public void addResource(Resource resource) {
			_resources.Add(resource);
			resource.setOwner(this);
		}

		public Resource GetResource(String name) {
			if (_resources == null || _resources.Count == 0)
				return null;
			foreach(Resource resource in _resources) {
				if (name.Equals(resource.Name))
					return resource;
			}
			return null;
		}
		
		public int ResourceCount {
			get { return _resources.Count; }
		}
		
		/// <summary>
		/// Always returns a new list that callers may change; a contact with no groups is listed
		/// under a single "Unfiled" entry.
		/// </summary>
		public List<String> getGroupsForDisplay() {
			if (_groups == null || _groups.Count == 0) {
				return new List<String>(new String[] { "Unfiled" } );
			}
			return new List<String>(_groups);
		}

		public void addGroup(String group) {
			if (_groups == null) {
				_groups = new List<String>(3);
			}
			if (_groups.Contains(group)) {						
				return;
			}
			_groups.Add(group);
		}
		
		public bool isInGroup(String group) {
			return _groups != null && _groups.Contains(group);
		}
		
		/// <summary>
		/// Picks the resource with the highest Priority and breaks ties by the higher Mode value;
		/// on a full tie the earlier resource stays. For example, priorities 1 and 3 select the
		/// second resource whatever its mode. With no resources the result is OFFLINE and a null
		/// message.
		/// </summary>
		public void GetModeAndCustomMessage(out Mode mode, out String customMessage) {
			Resource bestResource = null;
			for (int i = 0; i < _resources.Count; i++) {
				Resource resource = _resources[i];
				if (bestResource == null || 
				    resource.Priority > bestResource.Priority ||
				    (resource.Priority == bestResource.Priority && resource.Mode > bestResource.Mode)) {
					
					bestResource = resource;
				}
			}
			if (bestResource == null) {
				mode = Mode.OFFLINE;
				customMessage = null;
			} else {
				mode = bestResource.Mode;
				customMessage = bestResource.Status;			}
		}
		
		public Mode Mode {
			// Uses the same selection rule as GetModeAndCustomMessage; if the two rules drift
			// apart, the mode shown and the message shown could come from different resources.
			get {
				Resource bestResource = null;
				foreach(Resource resource in _resources) {
					if (bestResource == null || 
					    resource.Priority > bestResource.Priority ||
					    (resource.Priority == bestResource.Priority && resource.Mode > bestResource.Mode)) {
						
						bestResource = resource;
					}
				}
				return bestResource == null ? Mode.OFFLINE : bestResource.Mode;
			}
		}
		
		public List<Resource> Resources {
			get { return new List<Resource>(_resources); }
		}
		
		public override bool Equals(object obj) {
			if (this == obj)
				return true;
			if (obj == null || GetType() != obj.GetType())
				return false;

			Contact that = (Contact) obj;

			return _account.Equals(that._account) && _userName.Equals(that._userName);
		}

		public override int GetHashCode() {
			int result = _account != null ? _account.GetHashCode() : 0;
			// Hashes the same two fields that Equals compares, so equal contacts get equal hashes;
			// a null field adds 0.
			result = 29 * result + (_userName != null ? _userName.GetHashCode() : 0);
			return result;
		}
		
		public override string ToString() {
			return Key;
		}
	}
}
