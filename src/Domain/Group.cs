/*
 * Keeps a group's member contacts in a list that is re-sorted and re-counted only when it is read.
 * Every change (add, replace, remove, clear) calls Invalidate, and every read that depends on
 * order or on the online count first calls validate, which sorts with the supplied comparison and
 * recounts online contacts. The group's kind (unfiled, offline, conversation, all, account) is
 * decided only from its name and whether it has an account. Two groups are equal when both their
 * account and their name match; their contacts are not compared.
 */
using System;
using System.Collections.Generic;

namespace Prireria.JiveTalk.Domain
{
    /// <summary>
    ///  Implements a grouping of identity Keywords.  To ensure referential integrity, delegates all access to contacts
    ///  to the account that supportsthe contact.  This can be received either through the emitted events or through the
    ///  appropriate virtual method call.
    /// </summary>
    public class Group
    {
        /// <summary>
        /// The Is... properties below classify a group by comparing _name with these constants, and
        /// for ALL_GROUP also by whether _account is null.
        /// </summary>
        public const string UNFILED = "Unfiled";
        public const string CONVERSATIONS = "__CHATS__";
        public const string OFFLINE_CONVERSATIONS = "__OFFLINE_CHATS__";
        public const string ALL_GROUP = "__ALL_GROUP__";
        public const string OFFLINE = "__OFFLINE__";

        private Account _account;
        private string _name;
        /// <summary>
        /// False means _contacts may be out of _sorter order and _onlineBuddyCount may be stale;
        /// validate() rebuilds both on the next read.
        /// </summary>
        private bool _validated;
        private int _onlineBuddyCount;
        private List<Contact> _contacts = null;
        /// <summary>
        /// Must be non-null before any reading member runs, because List.Sort throws on a null
        /// comparison.
        /// </summary>
        private Comparison<Contact> _sorter;

        public Account Account
        {
            get
            {
                return _account;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public Group(Account account, string name, Comparison<Contact> sorter)
        {
            this._account = account;
            this._name = name;
            this._contacts = new List<Contact>();
            this._sorter = sorter;
        }

        public bool IsUnfiledGroup
        {
            get
            {
                return UNFILED.Equals(_name);
            }
        }

        public bool IsOfflineGroup
        {
            get
            {
                return OFFLINE.Equals(_name);
            }
        }

        public bool IsConversationGroup
        {
            get
            {
                return CONVERSATIONS.Equals(_name) ||
                       OFFLINE_CONVERSATIONS.Equals(_name);
            }
        }

        public bool IsOfflineConversationGroup
        {
            get
            {
                return OFFLINE_CONVERSATIONS.Equals(_name);
            }
        }

        public bool IsAllBuddiesGroup
        {
            get
            {
                // ALL_GROUP with no account; the same name with an account is instead an account
                // group (IsAccountGroup).
                return this.IsAllGroup && _account == null;
            }
        }

        public bool IsAllGroup
        {
            get
            {
                return ALL_GROUP.Equals(_name);
            }
        }

        public bool IsAccountGroup
        {
            get
            {
                return _account != null && this.IsAllGroup;
            }
        }

        public bool IsRealGroup
        {
            get
            {
                // Example: ALL_GROUP with a null account gives false, ALL_GROUP with an account
                // gives true, any other user-chosen name gives true, and OFFLINE or either
                // conversation name gives false.
                return (!this.IsOfflineGroup &&
                        !this.IsConversationGroup && 
                        (IsAccountGroup ||
                         !this.IsAllGroup)) ;
            }
        }
            

        // lookup calue _contacts
        public Contact FindContact(Account acct, string username)
        {
            // A linear scan on account and user name together; with duplicates the first match in
            // sorted order wins, and null means no match.
            this.validate();
            foreach (Contact contact in _contacts)
            {
                if (contact.Account.Equals(acct) && contact.UserName.Equals(username))
                    return contact;
            }
            return null;
        }

        public bool Contains(Contact c)
        {
            // Skips validate because membership does not depend on order.
            return _contacts.Contains(c);
        }

        public void Invalidate()
        {
            this._validated = false;
        }

        // returns true if a new Contact was added
        // returns false if an existing Contact was updated
        public bool AddOrUpdateContact(Contact c)
        {
            bool addedNewContact = false;

            // Matching uses Contact.Equals, so an equal but distinct instance replaces the stored
            // one at the same index; its position is only corrected by the next sort.
            int i = _contacts.IndexOf(c);
            if (i == -1)
            {
                _contacts.Add(c);
                addedNewContact = true;
            }
            else
            {
                _contacts[i] = c;
                addedNewContact = false;
            }

            Invalidate(); // flush out cache to reorder any changed contants
            return addedNewContact;
        }

        public Contact[] AddOrUpdateContacts(List<Contact> newContacts)
        {
            // The result lines up with the input: null where a contact was appended, and the
            // replaced instance where one was overwritten. A contact that appears twice in the
            // input is appended once and then overwritten, so its second slot holds the first
            // instance.
            Contact[] updates = new Contact[newContacts.Count];
            for (int i = 0; i < newContacts.Count; i++ )
            {
                int oldIndex = _contacts.IndexOf(newContacts[i]);
                if (oldIndex == -1)
                {
                    updates[i] = null;
                    _contacts.Add(newContacts[i]);
                }
                else
                {
                    updates[i] = _contacts[oldIndex];
                    _contacts[oldIndex] = newContacts[i];
                }
            }
            // One invalidation covers the whole batch, so the list is sorted once on the next read
            // rather than once per contact.
            Invalidate(); // flush out cache to reorder any changed contants
            return updates;

        }

        /// <summary>
        /// Sorting and counting happen here, lazily, so a series of changes costs a single sort
        /// when it is next read.
        /// </summary>
        private void validate()
        {
            if (!this._validated)
            {
                this._contacts.Sort(this._sorter);

                // count onlinebuddies
                int count = 0;
                foreach (Contact c in _contacts)
                {
                    if (c.IsOnline)
                        count++;
                }
                _onlineBuddyCount = count;
                _validated = true;
            }
        }

        public bool RemoveContact(Contact contact)
        {
            // Invalidates only when something was really removed, so a no-op keeps the cached
            // order and count.
            bool remove = _contacts.Remove(contact);
            if(remove)
                this.Invalidate();
            return remove;
        }

        public List<Contact> RemoveContactsByAccount(Account acct)
        {
            List<Contact> deleted = new List<Contact>();

            int i = 0;
            while (i < _contacts.Count)
            {
                // RemoveAt shifts the next contact into slot i, so i advances only when the
                // current contact is kept.
                if (_contacts[i].Account.Equals(acct))
                {
                    deleted.Add(_contacts[i]);
                    _contacts.RemoveAt(i);
                    Invalidate();
                }
                else
                {
                    i++;
                }
            }
            return deleted;
        }

        public void Clear()
        {
            _contacts.Clear();
            Invalidate();
        }

        public List<Contact> AllContacts
        {
            get
            {
                this.validate();
                // A copy in sorted order, so callers can change it without touching the group.
                return new List<Contact>(_contacts);
            }
        }

        public int IndexOf(Contact c)
        {
            this.validate();
            return _contacts.IndexOf(c);
        }

        public Contact GetContactAt(int index)
        {
            this.validate();
            // An index outside the range gives null rather than an exception; indexes refer to the
            // sorted order.
            return (index < 0 || index >= _contacts.Count) ? null : _contacts[index];
        }

        // for any given matched proxy c
        // returns the real instance of this in the group
        // - may be different since the object is deeply subjective
        // returns null if a matching c is not found
        public Contact GetExistingInstance(Contact proxy)
        {
            this.validate();
            int index = _contacts.IndexOf(proxy);
            // Gives back the stored object rather than the argument, so callers get the instance
            // the group actually holds.
            return index == -1 ? null : _contacts[index];
        }

        public bool IsEmpty
        {
            get
            {
                // IsEmpty and Size read the raw count without validate, since order does not
                // change it.
                return this._contacts.Count == 0;
            }
        }

        public int Size
        {
            get
            {
                return this._contacts.Count;
            }
        }

        public int OnlineCount
        {
            get
            {
                validate();
                return this._onlineBuddyCount;
            }
        }

        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            if (obj == null || !obj.GetType().Equals(this.GetType())) return false;

            Group other = (Group)obj;
            // A null account or name equals only another null; otherwise Equals of the field
            // decides.
            if (this._account != null ? !this._account.Equals(other._account) : other._account != null) return false;
            if (this._name != null ? !this._name.Equals(other._name) : other._name != null) return false;

            return true;
        }

        public override int GetHashCode()
        {
            int code = 0;
            code = (_account != null ? _account.GetHashCode() : 0);
            // Uses the same two fields as Equals, so equal groups hash alike; for example, an
            // account hash of 5 and a name hash of 7 give 5 * 13 + 7 = 72.
            code = code * 13 + (this._name != null ? this._name.GetHashCode() : 0);
            return code;
        }
    }

   
    
}
