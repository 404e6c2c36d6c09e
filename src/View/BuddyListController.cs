/*
 * Drives a buddy-list screen. It sorts contacts into several Group collections: one flat group of
 * all buddies, one group per account key, one group per display-group name, and a group of offline
 * contacts. It picks which of these to show according to preferences and rebuilds the soft-key
 * menu from the current selection. Contact and account changes arrive through AddOrUpdateContacts,
 * RemoveContactFromDisplay and AccountLoggedOff, and each of these updates every collection and
 * then calls InvalidateModel so the BuddyList model redraws. Selection and model-state events
 * clear the cached menu list, and the next read of the soft-key properties rebuilds it in
 * buildMenu. A single lazily created instance is shared through INSTANCE and disposed on the
 * startup shutdown event.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Collections.Generic;
using Prireria.JiveTalk;
using Prireria.JiveTalk.Network;
using Prireria.JiveTalk.Domain;
using MenuItem = System.Windows.Forms.MenuItem;

#region Namespace
namespace Prireria.JiveTalk.View
{

    /// <summary>
    /// Exposes the list view, title and soft-key menus as a screen. The constructor is private, so
    /// every caller reaches the shared object through INSTANCE.
    /// </summary>
    public class BuddyListController : IScreen, IDisposable
    {
        /// <summary>
        /// Name shared by the flat all-buddies group and by every per-account group created in
        /// GetOrCreateAccountGroup.
        /// </summary>
        private const String ALL_BUDDIES = "__ALL_GROUP__";
        /// <summary>
        /// Name of the single group that collects contacts which are not online but whose account
        /// is logged in.
        /// </summary>
        private const String OFFLINE_BUDDIES = "__OFFLINE__";
        /// <summary>
        /// Name given to the conversations group that BuildConversationGroup builds afresh on each
        /// display refresh.
        /// </summary>
        private const String CONVERSATIONS_GROUP = "__CHATS__";
        /// <summary>
        /// Name used by BuildConversationGroup when it is asked for disconnected conversations
        /// only.
        /// </summary>
        private const String OFFLINE_CONVERSATIONS_GROUP = "__OFFLINE_CHATS__";

        /// <summary>
        /// Created in the constructor with this controller passed in. It also owns the ListView
        /// returned by the View property, so it must exist before any event wiring.
        /// </summary>
        private BuddyList _model;
        /// <summary>
        /// _allBuddies holds every known contact of every account and is the lookup for existing
        /// Contact instances. _offlineBuddies holds only contacts that AddOrUpdateContacts saw
        /// offline while their account was logged in.
        /// </summary>
        private Group _allBuddies, _offlineBuddies;
        /// <summary>
        /// _groupsByAccount is keyed by Account.Key. _groups is keyed by GroupKey, which returns
        /// the group name alone, so groups with the same name from different accounts share one
        /// entry and one Group.
        /// </summary>
        private Dictionary<String, Group> _groupsByAccount, _groups;
        /// <summary>
        /// A single reused list returned by RefreshAllGroupsForDisplay. It is cleared and refilled
        /// on every call, so a caller holding it sees it change.
        /// </summary>
        private List<Group> _groupsBeingDisplayed;
        
        /// <summary>
        /// The comparison delegates are created once in the constructor, so every Group built here
        /// shares the same delegate instances.
        /// </summary>
        private Comparison<Contact> _defaultBuddyComparison, _noChatPriorityBuddyComparison;
        private Comparison<Group> _defaultGroupComparison;
        
        // Main
        static private BuddyListController _instance;
        /// <summary>
        /// Creates the controller on first read, with no locking, and returns the same object until
        /// shutdown resets the field.
        /// </summary>
        public static BuddyListController INSTANCE
        {
            get {
                if (_instance == null) _instance = new BuddyListController();
                return _instance;
            }
        }
        
        /// <summary>
        /// The static constructor subscribes once to the shutdown event, which disposes the
        /// instance and clears the field. A later read of INSTANCE would therefore build a new
        /// controller.
        /// </summary>
        static BuddyListController()
        {
            Startup.ShutdownEvent += ((sender, args) =>
            {
                if (_instance != null) _instance.Dispose();
                _instance = null;
            });
        }

        /// <summary>
        /// The model is created first because View, the groups' comparisons and the event wiring
        /// below all go through it or its ListView.
        /// </summary>
        private BuddyListController()
        {
            _model = new BuddyList(this);
            _groupsBeingDisplayed = new List<Group>();
            _groupsByAccount = new Dictionary<string, Group>();
            _groups = new Dictionary<string, Group>();
            
            _defaultBuddyComparison = CompareContactsChatPriority;
            _noChatPriorityBuddyComparison = CompareContactsNoChatPriority;
            _defaultGroupComparison = CompareGroups;
            
            // Both groups sort with the comparison that does not float chatting contacts to the
            // top. Among two offline contacts, the one with a conversation still comes first.
            _allBuddies = new Group(null, ALL_BUDDIES, _noChatPriorityBuddyComparison);
            _offlineBuddies = new Group(null, OFFLINE_BUDDIES, _noChatPriorityBuddyComparison);
            
            // Every selection change, selection fire or delete key press on the list is routed to
            // the handlers below.
            View.SelectionChangedEvent += view_selectionChanged;
            View.SelectionFiredEvent += view_selectionFired;
            View.DeleteFiredEvent += view_DeleteFired;
            _model.StateChangedEvent += this._model_StateChangeEvent;
        }

        /// <summary>
        /// Clearing the menu cache makes the next soft-key read rebuild the items for the new
        /// selection.
        /// </summary>
        private void view_selectionChanged(Object sender, SelectionEventArgs args)
        {
            FireMenuChanged();
        }

        /// <summary>
        /// A model state change can alter which items apply, so the menu cache is cleared as for a
        /// selection change.
        /// </summary>
        private void _model_StateChangeEvent(Object sender, EventArgs args)
        {
            FireMenuChanged();
        }

        /// <summary>
        /// Handles the delete key. With a buddy selected, it ends that buddy's conversation after
        /// confirmation and does nothing when there is no active conversation. With no buddy
        /// selected, it acts only on a conversation group, ending all its chats after confirmation.
        /// Accounts and other groups are ignored.
        /// </summary>
        private void view_DeleteFired(Object sender, SelectionEventArgs args)
        {
            Contact selectedBuddy = _model.SelectedBuddy;
            if (selectedBuddy != null)
            {
                if (ActiveConversations.HasActiveConversation(selectedBuddy))
                {
                    // Answering No leaves the conversation running. Yes is the default button, so
                    // confirming is a single key press.
                    if (DialogResult.No == MessageBox.Show("Are you sure you want to end the chat with " +
                            selectedBuddy.UIDisplayName + "?", 
                            "End Chat",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question,
                            MessageBoxDefaultButton.Button1)) return;
                        
                    ActiveConversations.GetConversation(selectedBuddy).EndChat();
                }
            }
            else
            {
                Group selectedGroup = _model.SelectedGroup;
                if (selectedGroup != null && (selectedGroup.IsConversationGroup || selectedGroup.IsOfflineConversationGroup))
                {
                    // Same confirm-then-act pattern as the single chat, applied to every
                    // conversation in the selected group.
                    if (DialogResult.No == MessageBox.Show("Are you sure you want to end all chats?",
                            "End All Chats",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question,
                            MessageBoxDefaultButton.Button1)) return;

                    ActiveConversations.EndAllConversations(selectedGroup);
                }
            }
        }

        /// <summary>
        /// Acts on a fired selection according to the type of the selected item. Group nodes always
        /// toggle. Accounts, contacts and conversations act only when showPrompt is true, that is,
        /// when the item was already selected or was reached by a short click.
        /// </summary>
        private void view_selectionFired(Object sender, SelectionEventArgs args)
        {
            // For example, with previous index 3 and current index 3 this is true. Moving from 2
            // to 3 by key gives false. A mouse click held for 250 gives true and one held for 500
            // gives false, since the cutoff is 400.
            bool showPrompt = args.PreviousSelectedIndex == View.SelectedIndex ||
                                    (args.IsMouseClick && args.MouseDownDuration < 400);
            
            Object selectedItem = View.SelectedItem;
            if (selectedItem is BuddyListNode)
            {
                // Node toggling ignores showPrompt, so a first fire on a group expands or
                // collapses it at once.
                _model.ToggleNode((BuddyListNode)selectedItem);
            }
            else if (selectedItem is Account)
            {
                Account selectedAccount = (Account)selectedItem;
                if (selectedAccount.IsLoggedIn)
                {
                    // If we just hit deselect an account then logout
                    if (showPrompt)
                    {
                        // logoutAccount_Clicked reads _model.SelectedAccount itself, so it acts on
                        // the same account. The null arguments are never read.
                        logoutAccount_Clicked(null, null);
                    }
                }
                else
                {
                    if (showPrompt &&
                        DialogResult.Yes == MessageBox.Show("Login to account?\n\n" + selectedAccount, 
                            "Login",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question,
                            MessageBoxDefaultButton.Button1))
                    {
                        // Login runs only after the Yes answer. loginAccount_Clicked then either
                        // opens the login screen or logs in with the stored password.
                        loginAccount_Clicked(null, null);
                    }
                }
            }
            else if (selectedItem is Contact)
            {
                // chat_Clicked opens the conversation for _model.SelectedBuddy, not for the fired
                // item directly.
                if (showPrompt) chat_Clicked(null, null);
            }
            else if (selectedItem is ConversationController)
            {
                // Uses the same chat_Clicked path, so the conversation opened depends on what
                // _model.SelectedBuddy reports for this selection.
                if (showPrompt) chat_Clicked(null, null);
            }
        }

        internal ListView View { get { return _model.View; } }
        internal BuddyList Model { get { return _model; } }

        /// <summary>
        /// Called after every change to the group collections so the model redraws from the current
        /// groups.
        /// </summary>
        internal void InvalidateModel()
        {
            _model.Invalidate();
        }

        #region Grouping
        
        /// <summary>
        /// Chooses the source groups from the grouping preference and filters them into
        /// _groupsBeingDisplayed. While no account is connected, groups stays null, so only a
        /// conversations group and the offline group can appear. An unknown preference is logged
        /// and falls back to the flat group.
        /// </summary>
        public List<Group> RefreshAllGroupsForDisplay()
        {
            ICollection<Group> groups = null;
            if (Accounts.IsConnected)
            {
                if (Preferences.INSTANCE.IsBuddyListGroupNone)
                {
                    groups = new List<Group>(1);
                    groups.Add(_allBuddies);
                }
                else if (Preferences.INSTANCE.IsBuddyListGroupByAccount)
                {
                    // Values is the dictionary's live collection. BuildGroupsToDisplay copies the
                    // chosen groups into its own list before returning.
                    groups = _groupsByAccount.Values;
                }
                else if (Preferences.INSTANCE.IsBuddyListGroupByGroup)
                {
                    groups = _groups.Values;
                }
                else
                {
                    Log.error("Invalid Buddy List Grouping Preference: " +
                        Preferences.INSTANCE.BuddyListGroupBy);
                    groups = new List<Group>(1);
                    groups.Add(_allBuddies);
                }
            }
            
            // Runs even when groups is null, so conversations stay visible while disconnected.
            BuildGroupsToDisplay(groups);
            return _groupsBeingDisplayed;
        }

        /// <summary>
        /// Fills _groupsBeingDisplayed in a fixed order: filtered source groups sorted with
        /// CompareGroups, then the conversations group inserted first, then the offline group
        /// appended last.
        /// </summary>
        private void BuildGroupsToDisplay(ICollection<Group> grps)
        {
            _groupsBeingDisplayed.Clear();
            bool isDisplayEmpty = Preferences.INSTANCE.IsDisplayEmptyGroups;
            bool isDisplayOffline = Preferences.INSTANCE.IsDisplayOfflineBuddies;
            bool display;
            if (grps != null)
            {
                foreach (Group grp in grps)
                {
                    // Traced by cases: with empty groups displayed, every group shows. With empty
                    // groups hidden and offline buddies shown, a group hides only when IsEmpty is
                    // true. With empty groups hidden and offline buddies hidden, a group hides
                    // when OnlineCount is 0 or less. The all-buddies group always shows.
                    display =
                       !(
                         !isDisplayEmpty && (grp.IsEmpty || !isDisplayOffline) && 
                           (grp.OnlineCount <= 0 || isDisplayOffline)
                       ) ||
                       grp.IsAllBuddiesGroup;
                    if (display) _groupsBeingDisplayed.Add(grp);
                }
                // Sorting happens before the conversations group is inserted and the offline group
                // appended, so those two keep the first and last places.
                _groupsBeingDisplayed.Sort(_defaultGroupComparison);
            }
            // A new conversations group is built on every refresh, so it always reflects
            // ActiveConversations at this moment.
            Group chatGroup = BuildConversationGroup(false);
            if (chatGroup != null) _groupsBeingDisplayed.Insert(0, chatGroup);
            // The offline group is added only when its preference is on and it holds at least one
            // contact.
            if (Preferences.INSTANCE.IsGroupOfflineBuddies &&
                !_offlineBuddies.IsEmpty)
            {
                _groupsBeingDisplayed.Add(_offlineBuddies);
            }
        }

        /// <summary>
        /// Returns null when there are no conversations, or none of the requested kind. Otherwise
        /// it returns a new Group, sorted with chat priority, holding each conversation's contact.
        /// </summary>
        private Group BuildConversationGroup(bool disconnectedOnly)
        {
            if (ActiveConversations.IsEmpty) return null;
            List<ConversationController> convos = disconnectedOnly ?
                    ActiveConversations.DisconnectedConverations : ActiveConversations.AllConversations;
            if (convos.Count == 0) return null;
            Group grp = new Group(null, disconnectedOnly ? OFFLINE_CONVERSATIONS_GROUP : CONVERSATIONS_GROUP, _defaultBuddyComparison);
            foreach (ConversationController convo in convos)
            {
                grp.AddOrUpdateContact(convo.Contact);
            }
            return grp;
        }

        /// <summary>
        /// Used by the flat, per-account, per-name and offline groups.
        /// </summary>
        private int CompareContactsNoChatPriority(Contact c1, Contact c2)
        {
            return CompareContacts(c1, c2, false);
        }
        
        /// <summary>
        /// Used only by the conversations group, where contacts keep the order of
        /// ActiveConversations.
        /// </summary>
        private int CompareContactsChatPriority(Contact c1, Contact c2)
        {
            return CompareContacts(c1, c2, true);
        }
        
        /// <summary>
        /// Orders contacts in tiers. With chat priority, contacts in a conversation come first, in
        /// their ActiveConversations order. Between two offline contacts, one with a conversation
        /// wins. Then status or online state decides, then the uppercased display name, then
        /// Service, then the account user name.
        /// </summary>
        private int CompareContacts(Contact c1, Contact c2, bool hasChatPriority)
        {
            int c1Index = ActiveConversations.IndexOf(c1);
            int c2Index = ActiveConversations.IndexOf(c2);
            
            bool c1HasConversation = c1Index != -1;
            bool c2HasConversation = c2Index != -1;
            
            if (hasChatPriority)
            {
                if (c1HasConversation && c2HasConversation)
                {
                    // For example, c1 at conversation index 2 and c2 at index 0 gives 2, so c2
                    // sorts first.
                    return c1Index - c2Index;
                }
                else if (c1HasConversation != c2HasConversation) return c1HasConversation ? -1 : 1;
            }
            
            if (!c1.IsOnline && !c2.IsOnline)
            {
                // Applies even without chat priority, so an offline contact with an open chat sits
                // above other offline contacts.
                if (c1HasConversation != c2HasConversation) return c1HasConversation ? -1 : 1;
            }

            int cmp;
            if (Preferences.INSTANCE.IsBuddySortByStatus)
            {
                // Resource.CompareMode decides the order of statuses. Only a tie falls through to
                // the name comparison.
                cmp = Resource.CompareMode(c1.Mode, c2.Mode);
                if (cmp != 0)
                {
                    return cmp;
                }
            }
            else
            {
                // Without status sorting, only online versus offline matters at this tier, and
                // online comes first.
                if (c1.IsOnline != c2.IsOnline) return c1.IsOnline ? -1 : 1;
            }

            String n1 = c1.UIDisplayName;
            String n2 = c2.UIDisplayName;
            // Uppercasing both names makes names that differ only in case compare equal, leaving
            // the tie to Service and then the account user name.
            int c = n1.ToUpper().CompareTo(n2.ToUpper());
            if (c == 0) c = c1.Service.CompareTo(c2.Service);
            if (c == 0) c = c1.Account.UserName.CompareTo(c2.Account.UserName);
            return c;
        }

        /// <summary>
        /// Orders groups in this sequence: conversations group first, offline group last, then
        /// groups without an account (the flat group and every name group) sorted by name, then
        /// account groups sorted by Account.Key and then by name.
        /// </summary>
        private int CompareGroups(Group g1, Group g2)
        {
            if (g1.IsConversationGroup) return -1;
            if (g2.IsConversationGroup) return 1;
            if (g1.IsOfflineGroup) return 1;
            if (g2.IsOfflineGroup) return -1;
            
            if (g1.Account == null)
            {
                if (g2.Account == null) return g1.Name.CompareTo(g2.Name);
                else return -1;
            }
            else if (g2.Account == null) return 1;
            int c = g1.Account.Key.CompareTo(g2.Account.Key);
            if (c != 0) return c;
            return g1.Name.CompareTo(g2.Name);
        }

        #endregion

        /// <summary>
        /// Always returns false.
        /// </summary>
        public bool IsBuddyPounceOn(Contact contact)
        {
            return false;
        }

        /// <summary>
        /// Builds a key-only Contact to probe _allBuddies and returns the stored instance when
        /// found, so callers share one object per account and handle. Otherwise it creates a
        /// non-buddy contact and passes it through AddOrUpdateContacts so it enters every
        /// collection.
        /// </summary>
        public Contact getOrCreateBuddy(Account acct, String handle)
        {
            Contact keyOnlyContact = new Contact(acct, handle);
            if (_allBuddies.Contains(keyOnlyContact))
            {
                return _allBuddies.GetExistingInstance(keyOnlyContact);
            }
            Contact c = Contact.CreateNonBuddy(acct, handle, null, true);
            List<Contact> buddies = new List<Contact>(1);
            buddies.Add(c);
            AddOrUpdateContacts(buddies);
            return c;
        }

        /// <summary>
        /// Removes a contact everywhere it is tracked. If it is not in _allBuddies, it logs the
        /// error and changes nothing else. Otherwise it removes the contact from its account's
        /// group, every name group (dropping any left empty), the offline group and its
        /// conversation, then redraws.
        /// </summary>
        internal void RemoveContactFromDisplay(Contact contact)
        {
            bool removed = _allBuddies.RemoveContact(contact);
            if (!removed)
            {
                Log.error("Contact Not Found: " + contact.UserName);
                return;
            }
            foreach (Group g in _groupsByAccount.Values)
            {
                if (contact.Account.Equals(g.Account)) g.RemoveContact(contact);
            }
            // Iterates a copy because removing entries from _groups while enumerating its Values
            // would throw.
            foreach (Group g in new List<Group>(_groups.Values))
            {
                g.RemoveContact(contact);
                if (g.IsEmpty) _groups.Remove(GroupKey(g.Account, g.Name));
            }
            _offlineBuddies.RemoveContact(contact);
            ActiveConversations._doRemoveConversation(contact);
            InvalidateModel();
        }

        /// <summary>
        /// Main update path for changed contacts. It remembers the selected buddy and the current
        /// group first, because the group changes below can shift indices. Afterwards it restores
        /// the selection on the buddy's new position.
        /// </summary>
        internal void AddOrUpdateContacts(List<Contact> changedBuddies)
        {
            Contact selectedBuddy = _model.SelectedBuddy;
            Group selectedGroup = _model.CurrentGroup;
            
            // Returns an array parallel to changedBuddies, holding the previous instance at each
            // index, or null for a contact that was not known before.
            Contact[] prevContacts = _allBuddies.AddOrUpdateContacts(changedBuddies);

            for (int i = 0; i < changedBuddies.Count; i++)
            {
                Contact contact = changedBuddies[i];
                Account acct = contact.Account;
                GetOrCreateAccountGroup(acct).AddOrUpdateContact(contact);
                // Previous group names come from the old instance, so a contact that moved between
                // groups can be taken out of the groups it left.
                List<String> prevGrpNames = prevContacts[i] == null ? null : prevContacts[i].getGroupsForDisplay();
                List<String> grpNames = contact.getGroupsForDisplay();

                // Removal is skipped only when both old and new belong to exactly one group and it
                // is the same group. For example, an old list of Work and a new list of Work and
                // Friends removes the contact from Work and then adds it to both groups below.
                if (prevGrpNames != null && prevGrpNames.Count == 1 &&
                    grpNames.Count == 1 && grpNames[0].Equals(prevGrpNames[0]))
                {
                }
                else
                {
                    if (prevGrpNames != null)
                    {
                        for (int j = 0; j < prevGrpNames.Count; j++)
                        {
                            GetOrCreateGroup(acct, prevGrpNames[j]).RemoveContact(contact);
                        }
                    }
                }
                // Adds the contact to every current display group. Groups missing from _groups are
                // created on the way.
                for (int j = 0; j < grpNames.Count; j++)
                {
                    GetOrCreateGroup(acct, grpNames[j]).AddOrUpdateContact(contact);
                }
                // An open conversation is told about the updated contact so it sees the new
                // instance.
                if (ActiveConversations.HasActiveConversation(changedBuddies[i]))
                    ActiveConversations.GetConversation(changedBuddies[i]).ContactUpdated(changedBuddies[i]);
                // Online contacts leave the offline group. Offline contacts join it only while
                // their account is logged in, and otherwise the offline group is left as it was.
                if (changedBuddies[i].IsOnline) _offlineBuddies.RemoveContact(changedBuddies[i]);
                else if (changedBuddies[i].Account.IsLoggedIn) _offlineBuddies.AddOrUpdateContact(changedBuddies[i]);
            }
            
            // Update the selected buddy index.  This code will move the selection if the buddy
            // moves up or down from refresh.
            InvalidateModel();
            // If the old current group still holds the buddy, the selection follows it there.
            // Otherwise the stored instance's first display group is looked up in _groups. If that
            // group or the instance is missing, the selection is left alone.
            if (selectedBuddy != null)
            {
                if (selectedGroup != null && selectedGroup.Contains(selectedBuddy))
                    _model.SetSelectedBuddyIndex(selectedGroup, selectedGroup.IndexOf(selectedBuddy));
                else
                {
                    Contact selectedBuddyInstance = _allBuddies.GetExistingInstance(selectedBuddy);
                    if (selectedBuddyInstance != null)
                    {
                        Group newGroup;
                        if (_groups.TryGetValue(GroupKey(selectedBuddyInstance.Account,
                            selectedBuddyInstance.getGroupsForDisplay()[0]), out newGroup))
                        {
                            _model.SetSelectedBuddyIndex(newGroup, newGroup.IndexOf(selectedBuddyInstance));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes every trace of a logged-off account. Its contacts leave the flat group, and open
        /// conversations receive a newly built Contact with the same user name and name. The
        /// account group is dropped, other groups lose the account's contacts, and groups left
        /// empty are removed.
        /// </summary>
        internal void AccountLoggedOff(Account acct)
        {
            List<Contact> offlinedContacts = _allBuddies.RemoveContactsByAccount(acct);
            foreach (Contact contact in offlinedContacts)
            {
                if (ActiveConversations.HasActiveConversation(contact))
                {
                    Contact updatedContact = new Contact(acct, contact.UserName, null, contact.Name, false, null, false);
                    ActiveConversations.GetConversation(contact).ContactUpdated(updatedContact);
                }
            }
            _groupsByAccount.Remove(acct.Key);
            // Iterates a copy because entries may be removed from _groups inside the loop.
            foreach (Group grp in new List<Group>(_groups.Values))
            {
                if (acct.Equals(grp.Account)) _groups.Remove(GroupKey(acct, grp.Name));
                else
                {
                    grp.RemoveContactsByAccount(acct);
                    if (grp.IsEmpty)
                    {
                        _groups.Remove(GroupKey(grp.Account, grp.Name));
                    }
                }
            }
            _offlineBuddies.RemoveContactsByAccount(acct);
            InvalidateModel();
        }

        /// <summary>
        /// Returns the group name alone and ignores the account, so every account shares one name
        /// group per name.
        /// </summary>
        private String GroupKey(Account account, String groupName)
        {
            return groupName;
        }
        
        /// <summary>
        /// Name groups are created with a null Account, which places them in the account-less
        /// branch of CompareGroups.
        /// </summary>
        private Group GetOrCreateGroup(Account account, String groupName)
        {
            Group group;
            String key = GroupKey(account, groupName);
            if (!_groups.TryGetValue(key, out group))
            {
                group = new Group(null, groupName, _noChatPriorityBuddyComparison);
                _groups[key] = group;
            }
            return group;
        }

        internal void AddAccountGroup(Account acct)
        {
            GetOrCreateAccountGroup(acct);
        }

        /// <summary>
        /// Account groups are keyed by Account.Key and carry the account. That lets
        /// RemoveContactFromDisplay and CompareGroups tell them apart from name groups.
        /// </summary>
        private Group GetOrCreateAccountGroup(Account acct)
        {
            Group group;
            if (!_groupsByAccount.TryGetValue(acct.Key, out group))
            {
                group = new Group(acct, ALL_BUDDIES, _noChatPriorityBuddyComparison);
                _groupsByAccount[acct.Key] = group;
            }
            return group;
        }

        //
        // Menu Items
        //
        private ScreenMenuItem _menuItemPreferences;

        private ScreenMenuItem _menuItemLoginAll;
        private void loginAll_Clicked(Object sender, EventArgs args)
        {
            DoLoginAll();
        }
        
        /// <summary>
        /// Logs in every account that is set to auto-login and not yet logged in. It filters the
        /// list in place and keeps passwords in a parallel list. For example, A logged in, B
        /// auto-login and C not auto-login leave accounts [B] and passwords [B's password].
        /// </summary>
        public void DoLoginAll()
        {
            List<Account> autoLoginAccounts = Accounts.AllAccounts;
            List<String> passwords = new List<string>(autoLoginAccounts.Count);
            if (autoLoginAccounts.Count == 0) return;
            int i = 0;
            while (i < autoLoginAccounts.Count)
            {
                // i advances only when an account is kept, because RemoveAt shifts the next
                // account into the same index.
                if ((autoLoginAccounts[i].IsLoggedIn) || !autoLoginAccounts[i].IsAutoLogin)
                {
                    autoLoginAccounts.RemoveAt(i);
                }
                else
                {
                    passwords.Add(autoLoginAccounts[i].Password);
                    i++;
                }
            }
            if (autoLoginAccounts.Count == 0)
            {
                // Nothing to log in, all accounts are already in 
                // logged-in state.
                return;
            }
            Account[] accounts = autoLoginAccounts.ToArray();
            String[] pwds = passwords.ToArray();
            // On success the progress dialog is left open for later code to close. Only the
            // failure path cancels it here.
            IProgressForm progress = ProgressDialog.ShowProgress("Logging In...");
            try
            {
                JiveTalkParams.Server.loginAccounts(accounts, pwds);
            }
            catch (Exception e)
            {
                Log.error("Login all", e);
                ProgressDialog.CancelProgress(progress);
                DisplayUtils.ShowError("Unable To Login All", null, e);
            }
        }

        private ScreenMenuItem _menuItemLogoutAll;
        private void logoutAll_Clicked(Object sender, EventArgs args)
        {
            DoLogoutAll();
        }
        
        /// <summary>
        /// Static, so it can run without the instance. It refuses with a message when the server
        /// reports no connection, and otherwise asks for confirmation first.
        /// </summary>
        internal static void DoLogoutAll()
        {
            if (!JiveTalkParams.Server.IsConnected)
            {
                MessageBox.Show("Not Logged In");
                return;
            }
            DialogResult result = MessageBox.Show("Are you sure you want to log out?", 
                    "Logout",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1);
            if (result == DialogResult.No)
            {
                return;
            }
            IProgressForm progress = ProgressDialog.ShowProgress("Logging Out...");
            try
            {
                JiveTalkParams.Server.logoutAccounts(null);
            }
            catch (ConnectionException e)
            {
                // When we are already disconnected by our side and exception is thrown when
                // trying to write to socket, do disconnect event anyway...
                Log.error("got connection exception when logging out, disconnect anyway...", e);
                ProgressDialog.CancelProgress(progress);
                // Treats the failed logout as a disconnect. The null argument is passed in place
                // of a single account.
                JiveTalkController.INSTANCE.Disconnected(null);
            }
            catch (Exception e)
            {
                Log.error("Logout all error", e);
                ProgressDialog.CancelProgress(progress);
                DisplayUtils.ShowError("Unable To Logout All", null, e);
            }
        }

        private ScreenMenuItem _menuItemExit;
        /// <summary>
        /// Asks for confirmation only when connected or chatting. It then shows a progress dialog
        /// and does the shutdown on a background thread, so the UI thread keeps pumping messages
        /// for the dialog. IsBackground keeps that thread from holding the process open.
        /// </summary>
        private void exit_Clicked(Object sender, EventArgs args)
        {
            if (Accounts.IsConnected || ActiveConversations.NumberOfConversations > 0)
            {
                if (DialogResult.No == MessageBox.Show("Are you sure you want to exit PrireriaIM?", 
                        "Exit",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button1)) return;
            }

            IProgressForm progress = ProgressDialog.ShowProgress("Shutting down...");

            new System.Threading.Thread(delegate()
               {
                 if (JiveTalkParams.Server != null)
                 {
                     JiveTalkParams.Server.Shutdown();
                 }
                 // Exit runs on the UI thread once the progress dialog's own message loop has
                 // ended: a quit posted inside that loop would end only that loop.
                 View.Invoke(new InvokeDelegate(progress.Cancel));
                 while (((Form)progress).Modal) System.Threading.Thread.Sleep(50);
                 // Posts Startup.Exit only after the dialog reports it is no longer modal. The
                 // loop above polls that every 50.
                 JiveTalkParams.BeginInvoke(new InvokeDelegate(Startup.Exit));
             }) { IsBackground = true }.Start();
        }

        private void minimize_Clicked(Object sender, EventArgs args)
        {
            JTWindowManager.MinimizeScreen(this);
        }
        
        private ScreenMenuItem _menuItemAddAccount;
        private void addAccount_Clicked(Object sender, EventArgs args)
        {
            JTWindowManager.PushScreen(new LoginScreen(true), true);
        }

        private ScreenMenuItem _menuItemLoginAccount, _menuItemLogoutAccount;
        private ScreenMenuItem _menuItemEditAccount,  _menuItemDeleteAccount;

        /// <summary>
        /// Uses the selected account, or the account of a selected account group when no account is
        /// selected.
        /// </summary>
        private void deleteAccount_Clicked(Object sender, EventArgs args)
        {
            Account acct = _model.SelectedAccount;
            if (acct == null)
            {
                Group grp = _model.SelectedGroup;
                if (grp.IsAccountGroup) acct = grp.Account;
            }
            DoDeleteAccount(acct);
        }

        /// <summary>
        /// Returns true only when an account was given and the user confirmed. The default button
        /// is No (Button2), so an accidental key press keeps the account.
        /// </summary>
        internal bool DoDeleteAccount(Account acct)
        {
            if (acct == null) return false;
            
            DialogResult result =  MessageBox.Show("Are you sure you want to delete this account?\n\n" +
                    acct, 
                    "Delete Account",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);

            if (result == DialogResult.No) return false;
            Accounts.RemoveAccount(acct);
            return true;
        }

        /// <summary>
        /// Does nothing for no account or one already logged in. Without a stored password it opens
        /// the login screen for that account, and otherwise it logs in straight away.
        /// </summary>
        private void loginAccount_Clicked(Object sender, EventArgs args)
        {
            Account acct = _model.SelectedAccount;
            if (acct == null || acct.IsLoggedIn) return;
            if (acct.Password == null)
            {
                JTWindowManager.PushScreen(new LoginScreen(acct, true), true);
            }
            else DoLogin(acct, acct.Password);
        }

        /// <summary>
        /// Single-account form of the login call. On failure it cancels its progress dialog and
        /// shows the error.
        /// </summary>
        internal void DoLogin(Account acct, String password)
        {
            if (Log.IsInfoEnabled) Log.info("Logging in, " + acct);
            IProgressForm progress = ProgressDialog.ShowProgress("Logging In...");
            try
            {
                JiveTalkParams.Server.loginAccounts(new Account[] { acct }, new String[] { password });
            }
            catch (Exception ex)
            {
                Log.error("Login Error", ex);
                ProgressDialog.CancelProgress(progress);
                DisplayUtils.ShowError("Unable to login, " + acct, null, ex);
            }
        }
        
        /// <summary>
        /// Static, so screens other than this one can request a confirmed logout of one account.
        /// </summary>
        internal static void DoLogoutAccountWithConfirm(Account a)
        {
            DialogResult result = MessageBox.Show("Are you sure you want to log out?\n\n" + a,
                    "Logout",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1);
            if (result == DialogResult.No)
            {
                return;
            }
            DoLogout(a);
        }

        private void logoutAccount_Clicked(Object sender, EventArgs args)
        {
            Account acct = _model.SelectedAccount;
            if (acct == null || !acct.IsLoggedIn) return;
            DoLogoutAccountWithConfirm(acct);
        }

        /// <summary>
        /// On a connection error, only the given account is reported disconnected, unlike the null
        /// passed by DoLogoutAll.
        /// </summary>
        internal static void DoLogout(Account a)
        {
            IProgressForm progress = ProgressDialog.ShowProgress("Logging Out...");
            try
            {
                JiveTalkParams.Server.logoutAccounts(a);
            }
            catch (ConnectionException e)
            {
                // When we are already disconnected by our side and exception is thrown when
                // trying to write to socket, do disconnect event anyway...
                Log.error("got connection exception when logging out, disconnect anyway...", e);
                ProgressDialog.CancelProgress(progress);
                JiveTalkController.INSTANCE.Disconnected(a);
            }
            catch (Exception e)
            {
                Log.error("Login Error", e);
                ProgressDialog.CancelProgress(progress);
                DisplayUtils.ShowError("Unable to logout, " + a, null, e);
            }
        }

        /// <summary>
        /// Falls back to the selected account group's account, and returns without action when
        /// neither gives an account.
        /// </summary>
        private void editAccount_Clicked(Object sender, EventArgs args)
        {
            Account acct = _model.SelectedAccount;
            if (acct == null)
            {
                Group grp = _model.SelectedGroup;
                if (grp.IsAccountGroup) acct = grp.Account;
            }
            if (acct == null) return;
            JTWindowManager.PushScreen(new LoginScreen(acct, false), true);
        }
        
        //
        // Buddy Context Menu
        //

        private ScreenMenuItem _menuItemChat;
        /// <summary>
        /// Shows the conversation that ActiveConversations returns for the selected buddy. With no
        /// buddy selected it only logs.
        /// </summary>
        private void chat_Clicked(Object sender, EventArgs args)
        {
            Contact contact = _model.SelectedBuddy;
            Log.info("CHAT WITH: " + contact);
            if (contact == null)
            {
                return;
            }
            ConversationController convo = ActiveConversations.GetConversation(contact);
            convo.Show();
        }

        private ScreenMenuItem _menuItemAbout;
        /// <summary>
        /// Shows the build version, device, OS, runtime and client key, with "N/A" when the key is
        /// empty.
        /// </summary>
        private void about_Clicked(Object sender, EventArgs args)
        {
            String key = JiveTalkParams.Server.ClientKey;
            if (TextUtil.isEmpty(key)) key = "N/A";
            MessageBox.Show("PrireriaIM WM6 Beta\n\n" +
                "Ver: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version + "\n" +
                "M/M: " + JiveTalkParams.DeviceModel + "\n" +
                "OS: " + Environment.OSVersion + "\n" +
                "CLR: " + Environment.Version + "\n" +
                "Key: " + key, "About PrireriaIM");
        }

        private void preferences_Clicked(Object sender, EventArgs args)
        {
            JTWindowManager.PushScreen(new PreferencesScreen(), true);
        }
        
        private ScreenMenuItem _menuItemLog;
        private void log_Clicked(Object sender, EventArgs args)
        {
            JTWindowManager.PushScreen(new LogScreen(this), true);
        }
        
        private ScreenMenuItem _menuItemToggle;
        /// <summary>
        /// Expands or collapses the selected node. The menu label is set to match in buildMenu.
        /// </summary>
        private void toggle_Clicked(Object sender, EventArgs args)
        {
           _model.ToggleSelectedNode();
        }

        private ScreenMenuItem _menuItemBuddyInfo;
        private void buddyInfo_Clicked(Object sender, EventArgs args)
        {
            Contact buddy = _model.SelectedBuddy;
            if (buddy == null) return;
            JTWindowManager.PushScreen(new BuddyInfoScreen(buddy), true);
        }

        private ScreenMenuItem _menuItemAddBuddy;
        /// <summary>
        /// The most specific selection wins: buddy first, then account, then group, and with none
        /// selected an AddBuddyScreen with no target.
        /// </summary>
        private void addBuddy_Clicked(Object sender, EventArgs args)
        {
            if (_model.SelectedBuddy != null) JTWindowManager.PushScreen(new AddBuddyScreen(_model.SelectedBuddy, true), true);
            else if (_model.SelectedAccount != null) JTWindowManager.PushScreen(new AddBuddyScreen(_model.SelectedAccount), true);
            else if (_model.SelectedGroup != null) JTWindowManager.PushScreen(new AddBuddyScreen(_model.SelectedGroup), true);
            else JTWindowManager.PushScreen(new AddBuddyScreen(true), true);
        }

        private ScreenMenuItem _menuItemEditBuddy;
        private void editBuddy_Clicked(Object sender, EventArgs args)
        {
            // Opens the same AddBuddyScreen with false as the second argument, where
            // addBuddy_Clicked passes true.
            JTWindowManager.PushScreen(new AddBuddyScreen(_model.SelectedBuddy, false), true);
        }
        
        private ScreenMenuItem _menuItemEndAllChats;
        /// <summary>
        /// Ends every conversation in the selected group without confirmation, unlike the delete
        /// key path.
        /// </summary>
        private void endAllChats_Clicked(Object sender, EventArgs args)
        {
            Group grp = _model.SelectedGroup;
            if (grp == null) return;
            ActiveConversations.EndAllConversations(grp);
        }

        private ScreenMenuItem _menuItemEndChat;
        private ScreenMenuItem _menuItemBlockBuddy, _menuItemUnBlockBuddy;

        /// <summary>
        /// Sends a block request for the selected buddy. Block items are offered only for some
        /// services; see buildMenu.
        /// </summary>
        private void blockBuddy_Clicked(Object sender, EventArgs args)
        {
            Contact contact = _model.SelectedBuddy;
            if (contact == null) return;
            JiveTalkParams.Server.blockBuddy(contact);
        }

        private void unBlockBuddy_Clicked(Object sender, EventArgs args)
        {
            Contact contact = _model.SelectedBuddy;
            if (contact == null) return;
            JiveTalkParams.Server.unBlockBuddy(contact);
        }

        /// <summary>
        /// Ends the chat only when the selected buddy has an active conversation.
        /// </summary>
        private void endChat_Clicked(Object sender, EventArgs args)
        {
            Contact contact = _model.SelectedBuddy;
            if (contact == null || !ActiveConversations.HasActiveConversation(contact)) return;
            ActiveConversations.GetConversation(contact).EndChat();
        }

        private ScreenMenuItem _menuItemSetStatus;
        /// <summary>
        /// Does nothing while disconnected. The account passed may be null when no account is
        /// selected.
        /// </summary>
        private void setStatus_Clicked(Object sender, EventArgs args)
        {
            if(!Accounts.IsConnected) return;
            Account acct = _model.SelectedAccount;
            JTWindowManager.PushScreen(new SetStatusController(acct, this), true);
        }

        private ScreenMenuItem _menuItemChatLogs;
        /// <summary>
        /// Failures while building the chat log screen are logged and shown instead of propagating
        /// to the menu handler.
        /// </summary>
        private void chatLogs_Clicked(Object sender, EventArgs args)
        {
            Contact contact = _model.SelectedBuddy;
            if (contact == null) return;
            try
            {
                JTWindowManager.PushScreen(new ChatLogController(contact, this), true);
            }
            catch (Exception e)
            {
                Log.error("unable to dump chat sessions", e);
                DisplayUtils.ShowError("Unable to open chat sessions", "Error", e);
            }
        }

        private ScreenMenuItem _menuItemTop;
        
        /// <summary>
        /// Moves the list selection to its first row.
        /// </summary>
        private void top_Clicked(Object sender, EventArgs args)
        {
            View.SetSelectedIndex(0);
        }
        
        #region IScreen implementation and shared functions
        
        /// <summary>
        /// Creates each ScreenMenuItem once. The guard is _orderedMenuItems being non-null, and the
        /// new list starts empty so buildMenu knows to fill it.
        /// </summary>
        private void CreateMenuItemsIfNotExists()
        {
            if (_orderedMenuItems != null) return;
            _orderedMenuItems = new List<MenuItem>();
            
            _menuItemSetStatus = new ScreenMenuItem("Set Status", setStatus_Clicked);
            _menuItemPreferences = new ScreenMenuItem("Preferences", preferences_Clicked);
            _menuItemLoginAll = new ScreenMenuItem("Login All", loginAll_Clicked);
            _menuItemLogoutAll = new ScreenMenuItem("Logout All", logoutAll_Clicked);
            _menuItemExit = new ScreenMenuItem("Exit", exit_Clicked);
            _menuItemAddAccount = new ScreenMenuItem("Add Account", addAccount_Clicked);
            _menuItemDeleteAccount = new ScreenMenuItem("Delete Account", deleteAccount_Clicked);
            _menuItemLoginAccount = new ScreenMenuItem("Login", loginAccount_Clicked);
            _menuItemLogoutAccount = new ScreenMenuItem("Logout", logoutAccount_Clicked);
            _menuItemEditAccount = new ScreenMenuItem("Edit Account", editAccount_Clicked);
            _menuItemChat = new ScreenMenuItem("Chat", chat_Clicked);
            _menuItemToggle = new ScreenMenuItem("Toggle", toggle_Clicked);
            _menuItemTop = new ScreenMenuItem("Move To Top", top_Clicked);
            _menuItemBuddyInfo = new ScreenMenuItem("Buddy Info", buddyInfo_Clicked);
            _menuItemAddBuddy = new ScreenMenuItem("Add Buddy", addBuddy_Clicked);
            _menuItemEditBuddy = new ScreenMenuItem("Edit Buddy", editBuddy_Clicked);
            _menuItemEndAllChats = new ScreenMenuItem("End All Chats", endAllChats_Clicked);
            _menuItemEndChat = new ScreenMenuItem("End Chat", endChat_Clicked);
            _menuItemAbout = new ScreenMenuItem("About PrireriaIM", about_Clicked);
            _menuItemLog = new ScreenMenuItem("View Log", log_Clicked);
            _menuItemChatLogs = new ScreenMenuItem("Chat Logs", chatLogs_Clicked);
            _menuItemBlockBuddy = new ScreenMenuItem("Block Buddy", blockBuddy_Clicked);
            _menuItemUnBlockBuddy = new ScreenMenuItem("Unblock Buddy", unBlockBuddy_Clicked);
        }
        
        public System.Windows.Forms.Control UIComponent { get { return View; } }
        
        /// <summary>
        /// Redraws the list whenever the screen becomes active again, so changes made on other
        /// screens show up.
        /// </summary>
        public void Activated()
        {
            InvalidateModel();
        }
            
        public void Deactivated() { }

        public bool Closing()
        {
            return false;
        }
        
        public void Closed() { }
        
        /// <summary>
        /// Menu cache. An empty list means it must be rebuilt. Index 0 is the left soft key and the
        /// rest form the right menu.
        /// </summary>
        private List<MenuItem> _orderedMenuItems;

        /// <summary>
        /// buildMenu returns at once while the list is filled, so a rebuild happens only after
        /// FireMenuChanged has cleared it.
        /// </summary>
        public ScreenMenuItem LeftSoftKeyMenuItem
        {
            get
            {
                buildMenu();
                return (ScreenMenuItem)_orderedMenuItems[0];
            }
        }

        public List<MenuItem> RightSoftKeyMenuItems
        {
            get
            {
                buildMenu();
                // GetRange returns a new list of every item after the left soft key.
                return _orderedMenuItems.GetRange(1, _orderedMenuItems.Count - 1);
            }
        }

        /// <summary>
        /// With an empty model, the left soft key is a blank item that does nothing. Otherwise the
        /// left item is picked by selection type, and the remaining items are added only if absent,
        /// so the left item never repeats in the right menu. The Advanced submenu, Preferences and
        /// Exit always close the list.
        /// </summary>
        private void buildMenu()
        {
            CreateMenuItemsIfNotExists();
            if (_orderedMenuItems.Count != 0) return;

            if (_model.Size == 0)
            {
                _orderedMenuItems.Add(new ScreenMenuItem("",
                          delegate(object sender, EventArgs args)
                          {
                              // Do Nothing
                          }));
            }
            else
            {
                
                
                bool isAllOrNothingSelected = _model.IsAllAccountsSelected || _model.IsNothingSelected;
                Group selectedGroup = _model.SelectedGroup;
                // A selected account group stands for its account, so account actions apply
                // whether the account row or its group is selected.
                Account acct = selectedGroup != null && selectedGroup.IsAccountGroup ? 
                               selectedGroup.Account : 
                               _model.SelectedAccount;
                Contact buddy = _model.SelectedBuddy;

                bool hasActiveConversation = buddy != null && ActiveConversations.HasActiveConversation(buddy);
                // For example, 3 auto-login accounts with 1 logged in gives true.
                bool canLoginAnother = Accounts.NumberOfAutoLoginAccounts > Accounts.NumberOfLoggedInAccounts;
                

                if (isAllOrNothingSelected || selectedGroup != null)
                {
                    // The label is set before any use, so the left or right Toggle item reads
                    // Expand or Collapse for the node at the selected index.
                    _menuItemToggle.Text = _model.IsNodeCollapsed(View.SelectedIndex) ? "Expand" : "Collapse";
                }

                // Left soft key: Set Status when connected, otherwise Login All, otherwise Add
                // Account.
                if (isAllOrNothingSelected)
                {
                    if (Accounts.IsConnected) _orderedMenuItems.Add(_menuItemSetStatus);
                    else if (canLoginAnother) _orderedMenuItems.Add(_menuItemLoginAll);
                    else _orderedMenuItems.Add(_menuItemAddAccount);
                }
                else if (acct != null)
                {
                    if (acct.IsLoggedIn) _orderedMenuItems.Add(_menuItemSetStatus);
                    else _orderedMenuItems.Add(_menuItemLoginAccount);
                }
                else if (selectedGroup != null)
                {
                    if (selectedGroup.IsConversationGroup || selectedGroup.IsOfflineConversationGroup)
                    {
                        _orderedMenuItems.Add(_menuItemEndAllChats);
                    }
                    else
                    {
                        _orderedMenuItems.Add(_menuItemToggle);
                    }
                }
                else if (buddy != null) {
                    _orderedMenuItems.Add(_menuItemChat);
                }
                else Log.error("UNEXPECTED SELECTED NODE");

                // Each call adds its item only when the condition holds and the item is not
                // already present, which also keeps the left item from appearing twice.
                checkAddToOrderedMenuItems(_menuItemLoginAccount, acct != null && !acct.IsLoggedIn);
                checkAddToOrderedMenuItems(_menuItemLogoutAccount, acct != null && acct.IsLoggedIn);
                checkAddToOrderedMenuItems(_menuItemSetStatus, Accounts.IsConnected && 
                                                            (
                                                               ((acct != null && acct.IsLoggedIn)) ||
                                                               isAllOrNothingSelected
                                                            ));
                checkAddToOrderedMenuItems(_menuItemEditAccount, acct != null);
                checkAddToOrderedMenuItems(_menuItemChat, buddy != null);
                checkAddToOrderedMenuItems(_menuItemEndChat, hasActiveConversation);
                checkAddToOrderedMenuItems(_menuItemBuddyInfo, buddy != null);
                checkAddToOrderedMenuItems(_menuItemEditBuddy, buddy != null);
                
                // Block items apply only to buddies whose Service is neither of the two strings
                // listed.
                bool buddyIsAimCapable = buddy != null &&
                          (!buddy.Service.Equals("gtalk") &&
                          !buddy.Service.Equals("jabber"));
                
                checkAddToOrderedMenuItems(_menuItemBlockBuddy, buddyIsAimCapable && 
                         !buddy.IsBlocked);
                checkAddToOrderedMenuItems(_menuItemUnBlockBuddy, buddyIsAimCapable && buddy.IsBlocked);
                checkAddToOrderedMenuItems(_menuItemChatLogs, buddy != null);
                // Separators are added only between non-empty sections; see checkAddSeparator.
                checkAddSeparator();

                checkAddToOrderedMenuItems(_menuItemLogoutAll, Accounts.IsConnected);
                checkAddToOrderedMenuItems(_menuItemSetStatus, Accounts.IsConnected);
                checkAddToOrderedMenuItems(_menuItemLoginAll, canLoginAnother);
                checkAddToOrderedMenuItems(_menuItemAddAccount, true);
                // Delete Account is added for any account but disabled while that account is
                // logged in.
                if (acct != null)
                {
                    _orderedMenuItems.Add(_menuItemDeleteAccount);
                    _menuItemDeleteAccount.Enabled = !acct.IsLoggedIn;
                }
                checkAddToOrderedMenuItems(_menuItemAddBuddy, Accounts.IsConnected);
                checkAddSeparator();

                checkAddToOrderedMenuItems(_menuItemToggle, isAllOrNothingSelected || selectedGroup != null);

            }
            
            // A new Advanced submenu is built on each rebuild. checkAdd moves the shared Log and
            // About items into it from the previous one.
            MenuItem advanced = new MenuItem();
            advanced.Text = "Advanced";
            checkAdd(advanced, _menuItemLog);
            // Offers Get Key when no client key is stored and Delete Key otherwise.
            if (TextUtil.isEmpty(License.GetClientKey()))
            {
                advanced.MenuItems.Add(new ScreenMenuItem("Get Key", (args, a) =>
                {
                    License.CheckClientKey();
                }));
            }
            else
            {
                advanced.MenuItems.Add(new ScreenMenuItem("Delete Key", (args, a) => 
                    License.DoWipeClientKey()));
            }
            checkAdd(advanced, _menuItemAbout);

            checkAddSeparator();
            checkAddToOrderedMenuItems(_menuItemPreferences, true);
            checkAddToOrderedMenuItems(advanced, true);
            checkAddSeparator();
            checkAddToOrderedMenuItems(_menuItemExit, true);
        }

        /// <summary>
        /// Skips the separator when only the left soft-key item is present, so the right menu never
        /// starts with one. It also skips it when the last item is already a separator, so two
        /// never stand together.
        /// </summary>
        private void checkAddSeparator()
        {
            if (_orderedMenuItems.Count == 1 ||
                _orderedMenuItems[_orderedMenuItems.Count - 1].Text.Equals("-"))
                return;
            _orderedMenuItems.Add(DisplayUtils.CreateMenuSeparator());
        }

        /// <summary>
        /// Detaches child from any earlier parent menu before adding it, so each reused item
        /// belongs to one menu only.
        /// </summary>
        private void checkAdd(MenuItem parent, MenuItem child)
        {
            if (child.Parent != null)
            {
                child.Parent.MenuItems.Remove(child);
            }
            parent.MenuItems.Add(child);
        }

        private void checkAddToOrderedMenuItems(MenuItem item, bool condition)
        {
            if (condition && !_orderedMenuItems.Contains(item)) _orderedMenuItems.Add(item);
        }
        
        /// <summary>
        /// Recomputed on each read from the overall connection state.
        /// </summary>
        public String Title
        {
            get
            {
                return "PrireriaIM" + " - " +
                        (Accounts.IsConnected ? "Online" : "Offline");
            }
        }

        /// <summary>
        /// Raises TitleChanged with the view as sender so listeners read Title again.
        /// </summary>
        internal void AccountsConnectedStateChanged()
        {
            if (TitleChanged != null) TitleChanged(View, new EventArgs());
        }

        private void FireMenuChanged()
        {
            // Important
            CreateMenuItemsIfNotExists();
            // The Clear runs only after CreateMenuItemsIfNotExists has set _orderedMenuItems,
            // which is null until then. The empty list makes the next soft-key read rebuild the
            // menu.
            _orderedMenuItems.Clear();
            if (MenuChanged != null) MenuChanged(View, new EventArgs());
        }

        public event TitleChangedEventHandler TitleChanged;
        public event MenuChangedEventHandler MenuChanged;
#endregion
        
        /// <summary>
        /// Disposes the ListView owned by the model. Called from the shutdown handler set up in the
        /// static constructor.
        /// </summary>
        public void Dispose()
        {
            if (View != null)
            {
                View.Dispose();
            }
        }
    }
}
#endregion
