/*
 * Handles each callback notification by writing a line to Log: info level for events, error level
 * for failures. The two list notifications write a header with the item count, then one line per
 * item, then an end marker. Every method is virtual, so a subclass can override only the events it
 * needs and keep logging for the rest.
 */
using Prireria.JiveTalk;

namespace Prireria.JiveTalk.Domain {
    /// <summary>
    /// A JiveTalkCallback that just logs the data it gets. This can be subclassed
    /// or used as is for debugging purposes.
    /// </summary>
    public class LoggingJiveTalkCallback : IJiveTalkCallback {

        public virtual void 
		ContactsPresenceChanged(System.Collections.Generic.List<Contact> contacts) {
            // The count is read before the loop, so contacts must not be null. An empty list still
            // logs the header and the end marker, with a count of 0 and nothing in between.
            Log.info("-- Contacts Presence Changed (" + contacts.Count + ") --");
            foreach ( Contact c in contacts ) {
                Log.info(c.ToString());
            }
            Log.info("-- End Contacts Presence Changed --");
        }
        
        public virtual void ContactChanged(ContactEvent evt) {
            Log.info("Contact Changed: " + evt);
        }

        public virtual void MessageReceived(Message msg) {
            Log.info("Message Received: " + msg);
        }
        
        public virtual void BuddyIconEventReceived(BuddyIconEvent evt) {
           Log.info("Buddy Icon Event Received: " + evt);
        }
        
        public virtual void 
		FileTransferRequestReceived(FileTransferRequest request) {
            Log.info("File Transfer Request Received: " + request);
        }

        public virtual void AccountsStatusChanged(
			System.Collections.Generic.List<AccountStatusChange> evts) {
            // Same framing as the presence batch. For three changes this logs "(3)", three lines
            // from each change's ToString, then the end marker. A null list throws here.
            Log.info("-- Accounts Status Changed (" + evts.Count + ") --");
            foreach ( AccountStatusChange evt in evts ) {
                Log.info(evt.ToString());
            }
            Log.info("-- End Accounts Status Changed --");
        }

        public virtual void 
		AccountPropertyChanged(Account acct, string name, string value) {
            Log.info( 
                "Account Property Changed: " + acct + ", " + name + "=" + value);
        }

        public virtual void InfoUpdated(string name, string value) {
            Log.info("Info Updated: " + name + "=" + value);
        }

        public virtual void Connected(Account acct) {
            Log.info("Connected: " + acct);
        }

        public virtual void Disconnected(Account acct) {
            Log.info("Disconnected: " + acct);
        }

        public virtual void 
		DisconnectedOnError(Account[] accts, System.Exception error) {
            // A null array is handled apart from the rest, because string.Join would throw on it;
            // the concatenation then adds nothing after the label. Otherwise the accounts are
            // joined with ", ".
            Log.info("Disconnected On Error: " + (accts == null ? null : string.Join<Account>(", ", accts)));
            Log.error("error=" + error);
        }

        /// <summary>
        /// Logs the exception as a separate argument rather than concatenating it, unlike the error
        /// line in DisconnectedOnError.
        /// </summary>
        public virtual void ExceptionOccured(System.Exception ex) {
            Log.error("UNEXPECTED EXCEPTION OCCURED", ex);
        }
    }
}
