/*
 * Provides a control that paints a thin dim gray line across its width, and ChatMessageLine, which
 * gathers chat message items for one line. ChatMessageLine tracks the items' total width and
 * whether any of them is an image.
 */
using System.Collections.Generic;

using System.Drawing;
using System.Windows.Forms;

namespace Prireria.JiveTalk.View
{
	class FormLine : Control
	{
		protected override void OnPaint(PaintEventArgs e)
		{
			using (Pen pen = new Pen(Color.DimGray)) e.Graphics.DrawRectangle(pen, 0, 0, Width, 1);
		}
	}

	public class ChatMessageLine
	{
		private List<ChatMessageItem> items;
		private int width;
		private bool hasEmoticon;

		public ChatMessageLine()
		{
			items = new List<ChatMessageItem>();
			this.hasEmoticon = false;
			this.width = 0;
		}

		/// <summary>
		/// Width grows by each item's Size.Width at the time it is added. HasEmoticon, once set,
		/// stays true. Adding through Items updates neither.
		/// </summary>
		public void Add(ChatMessageItem item)
		{
			this.width += item.Size.Width;
			if(item is ChatMessageImage)
				this.hasEmoticon = true;
			items.Add(item);
		}

		public void Add(List<ChatMessageItem> items)
		{
			foreach(ChatMessageItem item in items)
				this.Add(item);
		}

		public List<ChatMessageItem> Items
		{
			get { return this.items; }
		}

		public int Width
		{
			get { return this.width; }
		}

		public bool HasEmoticon
		{
			get { return this.hasEmoticon; }
		}

		public bool IsEmpty
		{
			get { return this.items.Count == 0; }
		}
	}
}
