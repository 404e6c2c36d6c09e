/*
 * Buddy-list node that wraps a Group. Its children are the group's contacts, or, for a
 * conversation group, each contact's conversation from ActiveConversations. ChildrenCount depends
 * on showOffline, and Children calls GetChild for each position below that count.
 */
using System;
using System.Collections.Generic;
using Prireria.JiveTalk.Domain;

namespace Prireria.JiveTalk.View
{
	/// <summary>
	/// Class to represent group node in the buddy list
	/// </summary>
	public class GroupNode : BuddyListNode
	{
		private Group group;
		private int index;
		private bool collapsed;

		/// <summary>
		/// Chosen at construction. It decides whether ChildrenCount covers the whole group or only
		/// its online and inactive members.
		/// </summary>
		private bool showOffline = false;
		
		public GroupNode(Group group, int index, bool collapsed, bool showOffline)
		{
			this.group = group;
			this.index = index;
			this.collapsed = collapsed;
			this.showOffline = showOffline;
		}
		
		public IEnumerable<Object> Children
		{
			get {
				List<object> children = new List<object>();
				// The count comes from ChildrenCount, so when offline entries are hidden, Children
				// holds only the first count positions of the group.
				int count = this.ChildrenCount;
				for (int i = 0;i < count; ++i)
				{
					children.Add(this.GetChild(i));
				}
				return children;
			}
		}
		
		public int Index
		{
			get { return this.index; }
		}
		
		/// <summary>
		/// Adds delta to the index, and delta may be negative. For example, an index of 5 shifted
		/// by -2 becomes 3.
		/// </summary>
		public void ShiftIndex(int delta)
		{
			index += delta;
		}

		// Toggle the collapsed state
		public void Toggle()
		{
			collapsed = !collapsed;
		}

		public object GetChild(int childIndex)
		{
			// Bounds are checked against group.Size, not ChildrenCount, so positions beyond the
			// visible count still return a child.
			if (childIndex < 0 || childIndex >= group.Size)
			{
				return null;
			}

			Contact contact = group.GetContactAt(childIndex);
			
			if (group.IsConversationGroup)
			{
				// For conversation groups, each contact is swapped for its conversation, so
				// children are then conversation objects rather than contacts.
				return ActiveConversations.GetConversation(contact);
			}

			return contact;
		}
		
		public bool IsCollapsed
		{
			get { return this.collapsed; }
		}
		
		public Group Group
		{
			get { return this.group; }
		}

		public int ChildrenCount
		{
			get {
				if (showOffline)
				{
					return this.group.Size;
				}
				else
				{
					int unread;
					int read;
					int inactive;
					ActiveConversations.GetConversationStatsForGroup(group, out read, out unread, out inactive);
					// Read and unread counts are ignored. With OnlineCount 4 and 1 inactive
					// conversation, the result is 5, so Children covers positions 0 to 4.
					return this.group.OnlineCount + inactive; 
				}
			}
		}
	}
}
