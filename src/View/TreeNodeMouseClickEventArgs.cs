/*
 * Mouse event arguments that also carry a tree node. The wheel delta is fixed at zero, and Node
 * can be replaced after construction.
 */
using System;
using System.Windows.Forms;

namespace Prireria.JiveTalk.View
{
	public class TreeNodeMouseClickEventArgs : MouseEventArgs
	{
		private TreeNode _node;
		
		public TreeNodeMouseClickEventArgs(TreeNode node, MouseButtons button, int clicks, int x, int y) : base(button, clicks, x, y, 0)
		{
			_node = node;
		}
		
		public TreeNode Node
		{
			get { return _node; }
			set { _node = value; }
		}
		
		public override string ToString()
		{
			// Reads _node.Text, so a null Node makes this throw.
			return String.Format( "TreeNodeMouseClickEventArgs\r\n\tNode: {0}\r\n\tButtons: {1}\r\n\tX: {2}\r\n\tY: {3}", _node.Text, Button.ToString(), X, Y);
		}
	}
}
