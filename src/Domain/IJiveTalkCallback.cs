/*
 * Defines the notifications a callback receives: contact presence and changes, messages, buddy
 * icons, file transfer requests, account status and properties, info updates, connect and
 * disconnect, and exceptions.
 */
using System;
using System.Collections.Generic;

namespace Prireria.JiveTalk.Domain
{
	public interface IJiveTalkCallback
	{
		void ContactsPresenceChanged(List<Contact> contacts);
		void ContactChanged(ContactEvent evt);
		void MessageReceived(Message msg);
		void BuddyIconEventReceived(BuddyIconEvent evt);
		void FileTransferRequestReceived(FileTransferRequest request);
		void AccountsStatusChanged(List<AccountStatusChange> evts);
		void AccountPropertyChanged(Account acct, string name, string value);
		void InfoUpdated(String name, String value);
		
		void Connected(Account acct);
		
		void Disconnected(Account acct);
		
		void DisconnectedOnError(Account[] accts, Exception error);
		
		void ExceptionOccured(Exception ex);
	}
}
