/*
 * Pairs one contact with a ChatScreen that it creates, passing contact updates and incoming
 * messages to that screen and exposing the screen's state (unviewed flag, log id, typed text, last
 * message) as read-only properties. Show pushes the screen and invalidates the buddy list model.
 * The ending paths pop the screen and then report the ending to ActiveConversations.
 */
using System;
using Prireria.JiveTalk.Domain;

namespace Prireria.JiveTalk.View
{   
    public class ConversationController
    {
        private Contact _contact;
		private Resource _lastResource;
        private ChatScreen _view;
		public Contact Contact
		{ 
			get{ return _contact;}
		} 
        public ConversationController(Contact c)
        {
            _contact = c;
            _view = new ChatScreen(this);
        }
        public void ContactUpdated(Contact contact)
        {
            // Replaces the stored contact before telling the screen, so the screen sees the new
            // one if it reads Contact back.
            _contact = contact;
            _view.ContactUpdated();
        }
        public void MessageReceived(Message msg)
        {
            _view.MessageReceived(msg);
        }
        public bool HasUnViewed
        {
            get {return _view.HasUnviewed;}
        }
        public int ChatLogID
        {
            get { return _view.ChatLogID; }
        }
        public String CurrentlyEditingMessage
        {
            get {return _view.EnteredText;}
        }
        public ChatMessage LastIM
        {
            get { return _view.LastIM;}
        }
        public bool IsFileTransferInProgress
        {
            get {return false;}
        }

        #region Actions
        public void Show()
        {
            JTWindowManager.PushScreen(_view, true);
            BuddyListController.INSTANCE.InvalidateModel();

        }
        public void Close()
        {
            JTWindowManager.PopScreen(_view);
        }
        public void EndChat()
        {
            Close();
            // The second argument is false here and true in EndChatDoNotFireModelChange; that flag
            // is the only difference between the two methods.
            ActiveConversations._ConversationEnded(this, false);
        }
        internal void EndChatDoNotFireModelChange()
        {
            Close();
            ActiveConversations._ConversationEnded(this, true);
        }
        internal void checkClosed()
        {
            // Reports the ending only when the screen says it is empty, and unlike EndChat it does
            // not pop the screen first.
            if (_view.IsEmpty)
            {
                ActiveConversations._ConversationEnded(this, false);
            }
        }
        #endregion
        
    }
}
