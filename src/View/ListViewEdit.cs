using System;
using System.Drawing;
using System.Windows.Forms;

namespace Prireria.JiveTalk.View
{
	/// <summary>
	///  This class implements a multi-line TextBox for editing a particular item within a ListView.  When the user taps outside of the text box, it 
	///  fires an edited event.
	/// </summary>
	public class ListViewEdit : UserControl
	{
		// events
		public event ListViewEditEventHandler Edited;
		public event ListViewEditEventHandler Canceled;

		// instance vars
		ListView _parent;
		TextBox _textBox;
		string _text;
		int _top;
		int _left;

		/// <summary>
		/// Builds the editor over one list item, with the box at (left, top) in list content
		/// coordinates. The text box width is the parent width less left and rightInset.
		/// </summary>
		public ListViewEdit(ListView parent, int left, int top, int rightInset, int initialHeight, string initialText)
		{
			_parent = parent;
			_textBox = new TextBox();
			_top = top;
			_left = left;
			_textBox.BorderStyle = BorderStyle.FixedSingle;
			_textBox.AcceptsReturn = true;
			_textBox.Multiline = true;
			_textBox.AcceptsTab = true;
			_textBox.Width = parent.Width - left - rightInset;
			_textBox.Height = initialHeight;
			_textBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
			// Preselecting the whole initial text lets the first keystroke replace it. With empty
			// text nothing is set.
			if (TextUtil.isNotEmpty(initialText))
			{
				_textBox.Text = initialText;
				_textBox.SelectionStart = 0;
				_textBox.SelectionLength = initialText.Length;
			}
			// Sometimes the items inside become hidden when user focuses the textbox but the listview
			// isn't scrolled all the way up.  This makes sure all items are shown when we add the textbox to the line item
			Dock = DockStyle.Fill;


			// The control is added to the parent before the text box is added and repositioned.
			// RepositionTextBox reads this control's Height, which comes from Dock.Fill once it is
			// parented.
			_parent.SuspendLayout();
			_parent.Controls.Add(this);
			Controls.Add(_textBox);
			_textBox.Focus();
			RepositionTextBox();
			_parent.ResumeLayout();


			// tapping outside the text box should fire onChanged event
			MouseDown += new MouseEventHandler(ListViewEdit_MouseDown);

			// pressing Enter in the bottom-most position should send the message
			_textBox.KeyPress += new KeyPressEventHandler(_textBox_KeyPress);
			
			// turn on context menu
			TextBoxContextMenu.InitScreen(_textBox);
		}
		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);
			RepositionTextBox();
		}
		/// <summary>
		/// Scrolls the parent so the whole box is visible, then places the box in viewport
		/// coordinates. For example, with _top 500 and ClientYTop 420, the box sits at y 80.
		/// </summary>
		void RepositionTextBox()
		{
			int visibleTop = _parent.ClientYTop;
			int visibleBottom = visibleTop + Height;

			// Do we need to scroll up to see the top of the text box?
			if (visibleTop > _top)
			{
				// Moves up by the overshoot plus a 3 pixel margin. For example, with _top 100 and
				// visibleTop 150, this is MoveByY(-53).
				_parent.MoveByY(_top - visibleTop - 3); // fudge factor of 3
			}
			// or scroll down to see the bottom?
			else if (visibleBottom < _top + _textBox.Height)
			{
				_parent.MoveByY(_top + _textBox.Height - visibleBottom + 3); // fudge factor of 3
			}

			// This reads ClientYTop again rather than visibleTop, because MoveByY above may have
			// changed it.
			_textBox.Location = new Point(_left, _top - _parent.ClientYTop);
			Invalidate(); // must repaint parent since we use Dock.Fill
		}
		public string EditedText
		{
			// Once FireEdited runs, this returns the trimmed committed text. Before that it
			// returns the live box text.
			get { return _text == null ? _textBox.Text : _text; }
		}

		void _textBox_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Enter at the end of the text finishes the edit; elsewhere it inserts a newline
			if (e.KeyChar == 13 && _textBox.SelectionStart == _textBox.Text.Length)
			{
				e.Handled = true;
				FireEdited();
			}
		}

		public void FireEdited()
		{			
			// The trimmed text is captured before the control is removed from the parent, so
			// EditedText stays valid inside Edited handlers.
			_text = _textBox.Text.Trim();
			ListView parent = _parent;
			parent.Controls.Remove(this);
			parent.Focus();
			if (Edited != null)
				Edited(this, new EventArgs());
		}
		public void FireCanceled()
		{
			// Clearing both fields makes EditedText return an empty string after a cancel.
			_text = null;
			_textBox.Text = "";
			ListView parent = _parent;
			parent.Controls.Remove(this);
			parent.Focus();
			if (Canceled != null)
				Canceled(this, new EventArgs());
		}

		/// <summary>
		/// Any tap on the filled area outside the box commits the edit rather than cancelling it.
		/// </summary>
		void ListViewEdit_MouseDown(object sender, MouseEventArgs e)
		{
			FireEdited();
		}

		// don't paint the background in this control or it will paint over the control's parent
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}
		protected override void OnPaint(PaintEventArgs e)
		{
			// delegate OnPaint to the parent's OnPaintInternal to make sure that the Content covering
			// the remaining portion of the ListView is also repainted.
			_parent.DoPaintListView(e);
		}
	}
}
