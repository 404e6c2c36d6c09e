/*
 * Supplies one shared Cut/Copy/Clear/Paste/Select All menu for text boxes. InitScreen walks a
 * control tree recursively and attaches the menu to each TextBox it finds, without looking inside
 * a TextBox; on smartphones it does nothing. Because the menu is shared, every handler works on
 * SourceControl, the text box that opened the menu. OnPopup sets each item's Enabled state just
 * before the menu is shown.
 */
using System;
using System.Windows.Forms;
using Prireria.JiveTalk;

namespace Prireria.JiveTalk.View {
	public class TextBoxContextMenu  : ContextMenu  {
		
		private MenuItem _menuItemClear;
		private MenuItem _menuItemSelectAll;
		private MenuItem _menuItemPaste;
		private MenuItem _menuItemCopy;
		private MenuItem _menuItemCut;
		
		private static TextBoxContextMenu _instance;
		/// <summary>
		/// Created on first access and reused afterward, so all text boxes share one menu and its
		/// items.
		/// </summary>
		public static TextBoxContextMenu INSTANCE {
			get {
				if (_instance == null) {
					_instance = new TextBoxContextMenu();
				}
				return _instance;
			}
		}
		
		public TextBoxContextMenu() {
			_menuItemClear = new ScreenMenuItem("Clear", new EventHandler(clear_Clicked));
			_menuItemSelectAll = new ScreenMenuItem("Select All", new EventHandler(selectAll_Clicked));
			_menuItemPaste = new ScreenMenuItem("Paste", new EventHandler(paste_Clicked));
			_menuItemCopy = new ScreenMenuItem("Copy", new EventHandler(copy_Clicked));
			_menuItemCut = new ScreenMenuItem("Cut", new EventHandler(cut_Clicked));
			
			MenuItems.Add(_menuItemCut);
			MenuItems.Add(_menuItemCopy);
			MenuItems.Add(_menuItemClear);
			MenuItems.Add(_menuItemPaste);
			MenuItems.Add(DisplayUtils.CreateMenuSeparator());
			MenuItems.Add(_menuItemSelectAll);
		}
				
		public static void InitScreen(Control c) {
			if (JiveTalkParams.IsSmartphone)
				return;
			if (c is TextBox) {
				c.ContextMenu = INSTANCE;
			} else {
				foreach (Control child in c.Controls) {
					InitScreen(child);
				}
			}
		}
		
		/// <summary>
		/// In a password box (PasswordChar not '\0'), Copy, Cut and Paste are disabled while Clear
		/// stays available. Editing items also need the box to be enabled and not read-only. Select
		/// All is offered only while some text is left unselected.
		/// </summary>
		protected override void OnPopup(EventArgs e) {
			if (SourceControl == null || !(SourceControl is TextBox))
				return;
			TextBox tb = (TextBox) SourceControl;
			bool hasSelection = tb.SelectionLength > 0;
			IDataObject clipboardData = Clipboard.GetDataObject();
			bool hasDataInClipboard = clipboardData != null && clipboardData.GetDataPresent(DataFormats.Text);
			bool isPlainText = tb.PasswordChar == '\0';
			_menuItemClear.Enabled = hasSelection && tb.Enabled && !tb.ReadOnly;
			_menuItemSelectAll.Enabled = tb.SelectionLength < tb.Text.Length;
			_menuItemPaste.Enabled = hasDataInClipboard && tb.Enabled && !tb.ReadOnly && isPlainText;
			_menuItemCopy.Enabled = hasSelection && isPlainText;
			_menuItemCut.Enabled = hasSelection && tb.Enabled && !tb.ReadOnly && isPlainText;
		}
		
		private void clear_Clicked(Object sender, EventArgs args) {
			clearSelected();
		}
		
		private void selectAll_Clicked(Object sender, EventArgs args) {
			if (SourceControl == null || !(SourceControl is TextBox))
				return;
			TextBox tb = (TextBox) SourceControl;
			tb.SelectionStart = 0;
			tb.SelectionLength = tb.Text.Length;
		}
		
		private void paste_Clicked(Object sender, EventArgs args) {
			if (SourceControl == null || !(SourceControl is TextBox))
				return;
			TextBox tb = (TextBox) SourceControl;			
			
			IDataObject clipboardData = Clipboard.GetDataObject();
			if (clipboardData != null && clipboardData.GetDataPresent(DataFormats.Text)) {
				tb.SelectedText = (String) clipboardData.GetData(DataFormats.Text);
				// After the selection is replaced, the caret moves to the end of the pasted text
				// with nothing selected; for example, pasting "abc" at position 2 puts the caret
				// at 5.
				int pos = tb.SelectionStart + tb.SelectionLength;
				tb.SelectionLength = 0;
				tb.SelectionStart = pos;
			}			
		}
		
		private void copy_Clicked(Object sender, EventArgs args) {	
			copySelectedToClipboard();
		}
		
		private void clearSelected() {
			if (SourceControl == null || !(SourceControl is TextBox))
				return;
			TextBox tb = (TextBox) SourceControl;
			tb.SelectedText = "";			
		}
		
		private void copySelectedToClipboard() {
			if (SourceControl == null || !(SourceControl is TextBox))
				return;
			TextBox tb = (TextBox) SourceControl;
			String text = tb.SelectedText;
			if (String.IsNullOrEmpty(text))
				return;
			Clipboard.SetDataObject(text);			
		}
		
		private void cut_Clicked(Object sender, EventArgs args) {	
			// Copies first and then clears, so the text is already on the clipboard before it
			// leaves the box.
			copySelectedToClipboard();
			clearSelected();
		}		
	}
}
