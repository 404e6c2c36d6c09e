/*
 * Buddy-list node whose children are a list of accounts. It also holds a position index, a
 * logged-in count and a collapsed flag, all supplied by the caller, and Toggle flips the flag.
 */
using System;
using System.Collections.Generic;
using Prireria.JiveTalk.Domain;

namespace Prireria.JiveTalk.View
{
	public class AccountBarNode : BuddyListNode
	{
		private int index;
		private List<Account> accounts;
		
		/// <summary>
		/// This count is stored as given and never derived from accounts, so it stays fixed even if
		/// the list changes later.
		/// </summary>
		private int numOfLoggedInAccounts;
		
		private bool collapsed;

		public AccountBarNode(List<Account> accounts, int loggedInCount, int index, bool collapsed)
		{		
			this.index = index;
			this.accounts = accounts;
			
			this.numOfLoggedInAccounts = loggedInCount;
			this.collapsed = collapsed;
		}
		
		public IEnumerable<Object> Children
		{
			get 
			{
				// A new list is built on each read, so adding to or removing from it leaves the
				// node's accounts untouched. The Account objects themselves are shared.
				List<object> children = new List<object>(this.accounts.Count);
				
				foreach (Account account in accounts)
				{
					children.Add(account);
				}
				
				return children;
			}
		}

		public int Index
		{
			get { return this.index; }
		}

		// Toggle the collapsed state
		public void Toggle()
		{
			collapsed = !collapsed;
		}
		
		public bool IsCollapsed
		{
			get { return collapsed; }
		}
		
		public int GetNumberOfLoggedInAccounts()
		{
			return numOfLoggedInAccounts;
		}
		
		public int ChildrenCount
		{
			get { return accounts.Count; }
		}
		
		/// <summary>
		/// Returns the node's own list rather than a copy. Edits through it change Children,
		/// ChildrenCount and GetChild.
		/// </summary>
		public List<Account> getAccounts()
		{
			return this.accounts;
		}
		
		public Object GetChild(int childIndex)
		{
			// An out-of-range index returns null instead of throwing. With three accounts,
			// GetChild(3) and GetChild(-1) both give null.
			if ((childIndex < 0) || (childIndex >= accounts.Count)) return null;
			
			return accounts[childIndex];
		}
	}
}
