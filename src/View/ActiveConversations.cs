/*
 * Tracks the open conversations, one ConversationController per contact, and which of them hold
 * unread messages. A dictionary gives lookup by contact, a parallel list keeps opening order for
 * index-based navigation, and a third list orders unread conversations by when they last became
 * unread. Adds and removals must keep the first two collections in step. GetConversation creates
 * and registers a controller when none exists, so code that only queries calls
 * HasActiveConversation first. Controllers report back through UnviewStateChanged and
 * _ConversationEnded, which update these lists and the buddy list model.
 */
using System;
using System.Collections.Generic;
using Prireria.JiveTalk.Persist;

namespace Prireria.JiveTalk.View {
    public class ActiveConversations {
        public static event UnreadConversationEventHandler UnreadConversationEvent;

        private static Dictionary<Domain.Contact, ConversationController> _conversations = new Dictionary<Domain.Contact, ConversationController>();
        private static List<ConversationController> _conversationsList = new List<ConversationController>();

        private static List<ConversationController> _unviewedConversationsList = new List<ConversationController>();

        /// <summary>
        /// Creates, stores and appends a controller when the contact has none, so calling this
        /// alone opens a conversation.
        /// </summary>
        public static ConversationController GetConversation(Domain.Contact c) {
            ConversationController controller;
            if (!_conversations.TryGetValue(c, out controller)) {
                controller = new ConversationController(c);
                _conversations[c] = controller;
                _conversationsList.Add(controller);
            }

            return controller;
        }

        public static int UnviewedCount {
            get { return _unviewedConversationsList.Count; }
        }

        /// <summary>
        /// The conversation that most recently became unread, because UnviewStateChanged moves such
        /// a conversation to the end; null when nothing is unread.
        /// </summary>
        public static ConversationController LastUnviewed {
            get {
                return _unviewedConversationsList.Count == 0 ? null : _unviewedConversationsList[_unviewedConversationsList.Count - 1];
            }
        }

        /// <summary>
        /// An unread conversation is moved to the end even if it is already listed, and a read one
        /// is dropped. The buddy list is then invalidated and UnreadConversationEvent is raised
        /// with the conversation as sender.
        /// </summary>
        internal static void UnviewStateChanged(ConversationController conv) {
            if (conv.HasUnViewed) {
                // move to last
                if (_unviewedConversationsList.Contains(conv)) _unviewedConversationsList.Remove(conv);
                _unviewedConversationsList.Add(conv);
            } else {
                _unviewedConversationsList.Remove(conv);
            }

            BuddyListController.INSTANCE.InvalidateModel();

            if (UnreadConversationEvent != null) UnreadConversationEvent(conv, new EventArgs());
        }

        /// <summary>
        /// Removes the contact from all three collections. For a contact with no conversation it
        /// does nothing, and the guard is needed because GetConversation would otherwise create
        /// one.
        /// </summary>
        internal static void _doRemoveConversation(Domain.Contact c) {
            if (!HasActiveConversation(c))
                return;

            ConversationController controller = GetConversation(c);

            _conversations.Remove(c);
            _conversationsList.Remove(controller);
            // An ended chat is no longer unread; listeners (the new-message bubble) are told.
            if (_unviewedConversationsList.Remove(controller) && UnreadConversationEvent != null)
                UnreadConversationEvent(controller, new EventArgs());
        }

        /// <summary>
        /// Ends each group member's chat without a model change per chat, then invalidates the
        /// buddy list once, and only if some chat ended.
        /// </summary>
        internal static void EndAllConversations(Domain.Group g) {
            bool endedAnyChat = false;

            foreach (Domain.Contact buddy in g.AllContacts) {
                if (HasActiveConversation(buddy)) {
                    GetConversation(buddy).EndChatDoNotFireModelChange();
                    endedAnyChat = true;
                }
            }

            if (endedAnyChat)
                BuddyListController.INSTANCE.InvalidateModel();
        }

        public static bool IsChatSessionActive(Domain.Contact buddy, int chatID) {
            if (!HasActiveConversation(buddy))
                return false;
            else
                return (GetConversation(buddy).ChatLogID == chatID);
        }

        /// <summary>
        /// A non-buddy contact is taken off the display entirely; for other contacts the model is
        /// invalidated unless the caller asked to skip that.
        /// </summary>
        internal static void _ConversationEnded(ConversationController controller, bool doNotFireModelChange) {
            _doRemoveConversation(controller.Contact);

            Domain.Contact endedContact = controller.Contact;

            if (endedContact.IsNonBuddy) {
                BuddyListController.INSTANCE.RemoveContactFromDisplay(endedContact);
            } else if (!doNotFireModelChange) {
                BuddyListController.INSTANCE.InvalidateModel();
            }
        }

        public static bool HasActiveConversation(Domain.Contact contact) {
            return _conversations.ContainsKey(contact);
        }

        /// <summary>
        /// Counts the conversations whose contact is in the group, so read plus unread equals that
        /// count. Offline is counted separately, so an offline conversation also counts as read or
        /// unread.
        /// </summary>
        public static void GetConversationStatsForGroup(Domain.Group group, out int read, out int unread, out int offline) {
            read = 0;
            unread = 0;
            offline = 0;
            foreach (ConversationController controller in _conversations.Values) {
                if (group.Contains(controller.Contact)) {
                    if (controller.HasUnViewed)
                        unread++;
                    else
                        read++;

                    if (!controller.Contact.IsOnline)
                        offline++;
                }
            }
        }

        public static bool IsEmpty {
            get { return NumberOfConversations == 0; }
        }

        public static int NumberOfConversations {
            get { return _conversations.Count; }
        }

        public static int IndexOf(ConversationController c) {
            return _conversationsList.IndexOf(c);
        }

        public static int IndexOf(Domain.Contact c) {
            if (!HasActiveConversation(c))
                return -1;
            else
                return IndexOf(GetConversation(c));
        }

        public static ConversationController GetConversationAt(int index) {
            if (index < 0 || index >= _conversationsList.Count)
                return null;
            else
                return _conversationsList[index];
        }

        /// <summary>
        /// Cycles through conversations in opening order and wraps, so with three conversations the
        /// one after index 2 is index 0. Returns null for a controller that is not in the list; a
        /// lone conversation returns itself.
        /// </summary>
        public static ConversationController NextConversation(ConversationController c) {
            int index = _conversationsList.IndexOf(c);

            if (index == -1 || _conversationsList.Count == 0) // can't find that one or list is empty, so there is no next conversation
                return null;

            index = index + 1;
            if (index >= _conversationsList.Count) {
                // end of list, get first
                index = 0;
            }

            return _conversationsList[index];
        }


        /// <summary>
        /// Returns a copy, so callers can end conversations while iterating over it.
        /// </summary>
        public static List<ConversationController> AllConversations {
            get { return new List<ConversationController>(_conversationsList); }
        }

        /// <summary>
        /// Lists, in opening order, the conversations whose contact's account is not logged in.
        /// </summary>
        public static List<ConversationController> DisconnectedConverations {
            get {
                List<ConversationController> disconnected = new List<ConversationController>();
                foreach (ConversationController controller in _conversationsList) {
                    if (!controller.Contact.Account.IsLoggedIn)
                        disconnected.Add(controller);
                }
                return disconnected;
            }
        }
    }
}
