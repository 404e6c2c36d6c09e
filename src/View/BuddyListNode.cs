using System.Collections.Generic;
namespace Prireria.JiveTalk.View
{
    /// <summary>
    /// A collapsible group row in the buddy list; its children are shown only while it is expanded.
    /// </summary>
    public interface BuddyListNode
    {
        // Toggles the node's state
        void Toggle();

        // The number of children the node has
        int ChildrenCount { get; }

        /// <summary>
        /// Enumerates the same items that GetChild reaches by index, from 0 to ChildrenCount - 1.
        /// </summary>
        IEnumerable<object> Children { get; }

        // Gets a specific child
        object GetChild(int childIndex);

        // Whether the node is collapsed or expanded
        bool IsCollapsed { get; }

        // The index of the current node
        int Index { get; }
    }
}
