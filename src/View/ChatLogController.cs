/*
 * Screen that lists the saved chat sessions of one contact and shows a chosen session in full. One
 * Panel hosts header labels plus either a ListView of sessions or a ChatCanvas for a single
 * session, and _chatCanvas being non-null is the only flag that the detail view is up. Opening,
 * deleting and going back all change that state and then call Relayout, which rebuilds the panel
 * from scratch. The class is its own list model and row renderer, feeding the ListView from the
 * sessions ChatLog returns. It reports menu changes through MenuChanged, and on closing it hands
 * control back to the screen it was opened from.
 */
using System;
using System.Collections.Generic;
using Prireria.JiveTalk.Persist;
using System.Windows.Forms;
using System.Drawing;
using Prireria.JiveTalk.Domain;
using syritia.windowsce.forms;

namespace Prireria.JiveTalk.View
{
    /// <summary>
    /// Serves as the screen, the list model and the row renderer at once, so the ListView reads
    /// rows and paints them through this same object.
    /// </summary>
    public class ChatLogController : IScreen, IListRowRenderer, IListModel
    {
        /// <summary>
        /// Sessions for _contact from ChatLog; null until LoadSessions first runs.
        /// </summary>
        private List<ChatSession> _sessions;
        /// <summary>
        /// Non-null only while one session is shown in detail; Relayout, the menus, Closing and
        /// focus all branch on it.
        /// </summary>
        private ChatCanvas _chatCanvas;
        private Contact _contact;

        /// <summary>
        /// Screen pushed back when this one closes; _returnToModal records whether it was modal
        /// when this screen was built.
        /// </summary>
        private IScreen _returnTo;
        private bool _returnToModal;

        private Panel _screenPanel;

        private ListView _listView;

        int _fontHeight;
        int _rowHeight;
        int _textYOffset;

        private ScreenMenuItem _menuItemOpen;
        private ScreenMenuItem _menuItemDelete;
        private ScreenMenuItem _menuItemBack;

        /// <summary>
        /// Y where the list or canvas starts, one pixel below the last header row; the separator
        /// line is painted just above it.
        /// </summary>
        private int _viewAreaTopY;
        

        public ChatLogController(Contact c, IScreen returnTo)
        {
            _contact = c;
            
            // Row metrics are set before the ListView is built with this object as its model and
            // renderer.
            InitListParams();
            _listView = new ListView(this);
            _listView.SelectionChangedEvent += new SelectionChangedEventHandler(_listView_SelectionChangedEvent);
            _listView.SelectionFiredEvent += new SelectionFiredEventHandler(_listView_SelectionFiredEvent);
            _listView.DeleteFiredEvent += new DeleteFiredEventHandler(_listView_DeleteFiredEvent);
            

            _returnTo = returnTo;
            // Modality is captured once here and reused by both Closing and Closed.
            _returnToModal = returnTo != null && JTWindowManager.IsModal(_returnTo);

            InitMenuItems();
            // Layout runs after _listView exists because Relayout adds it to the panel.
            Layout();

            LoadSessions();

            // Hooked last, after the panel is built; it sends focus on to whichever view is
            // showing.
            _screenPanel.GotFocus += new EventHandler(_screenPanel_GotFocus);
        }

        void _screenPanel_GotFocus(object sender, EventArgs e)
        {
            if (_chatCanvas != null)
                _chatCanvas.Focus();
            else
                _listView.Focus();

        }

        private void InitListParams()
        {
            _fontHeight = DisplayUtils.ListFontHeight;
            int lineHeight = _fontHeight;
            // Two text lines plus top and bottom insets, e.g. a font height of 12 with insets of 2
            // and 2 gives 28, and a text offset of (28 - 12) / 2 = 8.
            _rowHeight = lineHeight * 2 + ListViewConstants.rowInsetTop + ListViewConstants.rowInsetBottom;
            _textYOffset = (_rowHeight - _fontHeight) / 2;
        }

        private void Layout()
        {
            _screenPanel = new Panel();
            // Starting size only; the Resize handler keeps the active view filling the panel as it
            // changes.
            _screenPanel.Size = new Size(240, 320);
            _screenPanel.BackColor = Color.Gainsboro;
            _screenPanel.Paint += new PaintEventHandler(_screenPanel_Paint);

            _screenPanel.Resize += delegate(Object sender, EventArgs e) { ResizeDetailView(); };

            Relayout();
        }

        private void Relayout()
        {
            // Rebuilds every header label and re-adds the active view, so it must run after each
            // switch between list and detail view.
            _screenPanel.SuspendLayout();
            // the labels, their own fonts and a chat canvas no longer shown are released
            for (int i = _screenPanel.Controls.Count - 1; i >= 0; i--)
            {
                Control c = _screenPanel.Controls[i];
                if (c == _listView) continue;
                Font f = c.Font;
                c.Dispose();
                // Each caption label gets its own bold Font, which is freed here; the panel's own
                // font is left alone.
                if (f != _screenPanel.Font) f.Dispose();
            }
            // _listView was skipped by the loop above and survives the clear, so the same list is
            // re-added later with its selection.
            _screenPanel.Controls.Clear();

            Label lblBuddyCaption = new Label();
            lblBuddyCaption.Location = new Point(5, 5);
            lblBuddyCaption.Width = 65;
            lblBuddyCaption.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblBuddyCaption.Text = "Buddy:";
            lblBuddyCaption.Font = new Font(lblBuddyCaption.Font.Name, lblBuddyCaption.Font.Size, FontStyle.Bold);
            _screenPanel.Controls.Add(lblBuddyCaption);

            Label lblBuddy = new Label();
            lblBuddy.Location = new Point(lblBuddyCaption.Right, 5);
            // Value labels stretch to 5 pixels short of the panel's right edge, and their right
            // anchor keeps that gap on resize.
            lblBuddy.Width = _screenPanel.Width - lblBuddy.Left - 5;
            lblBuddy.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblBuddy.Text = _contact.UIDisplayName;
            _screenPanel.Controls.Add(lblBuddy);
            int currY = lblBuddyCaption.Bottom;

            Label lblAccountCaption = new Label();
            lblAccountCaption.Location = new Point(5, currY);
            lblAccountCaption.Width = 65;
            lblAccountCaption.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblAccountCaption.Text = "Account:";
            lblAccountCaption.Font = new Font(lblAccountCaption.Font.Name, lblAccountCaption.Font.Size, FontStyle.Bold);
            _screenPanel.Controls.Add(lblAccountCaption);

            FormImage fimg = new FormImage();
            fimg.setService(_contact.Service);
            fimg.Size = new Size(fimg.Img.Width, fimg.Img.Height);
            fimg.TabStop = false;
            fimg.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            fimg.Location = new Point(lblAccountCaption.Right, currY);
            fimg.BackColor = _screenPanel.BackColor;
            _screenPanel.Controls.Add(fimg);

            Label lblAccount = new Label();
            lblAccount.Location = new Point(fimg.Right + 5, currY);
            lblAccount.Width = _screenPanel.Width - lblAccount.Left - 5;
            lblAccount.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblAccount.Text = _contact.Account.UIDisplayName;
            _screenPanel.Controls.Add(lblAccount);

            if (_chatCanvas != null)
            {
                ChatSession cs = _chatCanvas.ChatSession;
                currY = lblAccount.Bottom;

                Label lblTimeCaption = new Label();
                lblTimeCaption.Location = new Point(5, currY);
                lblTimeCaption.Width = 65;
                lblTimeCaption.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                lblTimeCaption.Text = "Time:";
                lblTimeCaption.Font = new Font(lblTimeCaption.Font.Name, lblTimeCaption.Font.Size, FontStyle.Bold);
                _screenPanel.Controls.Add(lblTimeCaption);

                Label lblTime = new Label();
                lblTime.Location = new Point(lblTimeCaption.Right, currY);
                lblTime.Width = _screenPanel.Width - lblTime.Left - 5;
                lblTime.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                lblTime.Text = FormatStartTime(cs.StartTime);
                _screenPanel.Controls.Add(lblTime);

                // The detail view adds a Time row, so the view area starts lower than in the list
                // view.
                _viewAreaTopY = lblTimeCaption.Bottom + 1;

                _screenPanel.Controls.Add(_chatCanvas);
                // Focus is only moved while the panel is attached to a parent.
                if (_screenPanel.Parent != null)
                    _chatCanvas.Focus();
            }
            else
            {
                _viewAreaTopY = lblAccount.Bottom + 1;
                _screenPanel.Controls.Add(_listView);
                if (_screenPanel.Parent != null)
                    _listView.Focus();
            }

            // Sizes the newly added view to the area below _viewAreaTopY.
            ResizeDetailView();

            _screenPanel.Invalidate();
            _screenPanel.ResumeLayout();
        }

        private bool IsChatDetailsView
        {
            get
            {
                return _chatCanvas != null;
            }
        }

        private void _screenPanel_Paint(object sender, PaintEventArgs e)
        {
            e.Graphics.DrawLine(NativeResources.Pen(Color.DarkGray), 0, _viewAreaTopY - 1, _screenPanel.Width, _viewAreaTopY - 1);
        }

        private void ResizeDetailView()
        {
            // Chooses the view Relayout just added, so it must run after _chatCanvas is updated.
            Control detailView = IsChatDetailsView ? (Control)_chatCanvas : _listView;

            detailView.Bounds = new Rectangle(
                                                0,
                                                _viewAreaTopY,
                                                _screenPanel.Width,
                                                _screenPanel.Height - _viewAreaTopY
                                              );
            detailView.Invalidate();
        }

        private void _listView_DeleteFiredEvent(object sender, SelectionEventArgs args)
        {
            // Delete from the list goes through the same confirmation and guards as the menu item.
            delete_Clicked(sender, new EventArgs());
        }

        /// <summary>
        /// A tap opens the session, but a press that moved the selection and lasted over 400
        /// MouseDownDuration units only changes the selection.
        /// </summary>
        private void _listView_SelectionFiredEvent(object sender, SelectionEventArgs args)
        {
            //if it has been held down for a while, treat it as a selection change only
            if (args != null && args.PreviousSelectedIndex != _listView.SelectedIndex && args.MouseDownDuration > 400)
            {
                if (Log.IsDebugEnabled) Log.debug("Just a change...");
            }
            else open_Clicked(sender, new EventArgs());
        }

        private void _listView_SelectionChangedEvent(object sender, SelectionEventArgs args)
        {
            FireMenuChanged();
        }
       
        private void LoadSessions()
        {

            if (_sessions != null)
                _sessions.Clear();

            // Replaces the list wholesale; StateChangedEvent then tells the ListView to pull rows
            // again through Size and GetItem.
            _sessions = ChatLog.FindChatSessions( _contact );

            // force the List view to update
            if (StateChangedEvent != null)
                StateChangedEvent(this, new EventArgs() );

            // Enabled states of the menu depend on the selection, which a reload can change.
            FireMenuChanged();
        }

        //shows the chat screen for the selected session
        private void open_Clicked(object sender, EventArgs args)
        {
            // Does nothing if a session is already shown, or if only the "No chat sessions" row
            // exists, because SelectedChatSession is null for that row.
            if (_chatCanvas != null)
                return;

            ChatSession cs = SelectedChatSession;
            if (cs == null)
                return;

            _chatCanvas = new ChatCanvas(cs);
            Relayout();

            FireMenuChanged();
        }

        /// <summary>
        /// Works in both views, deleting the listed selection or the session on display.
        /// </summary>
        private void delete_Clicked(object sender, EventArgs args)
        {
            ChatSession cs = SelectedChatSession;
            if (cs == null)
                return;

            // if we're running this session, disallow
            if (ActiveConversations.IsChatSessionActive(_contact, cs.ChatID))
                return;

            DialogResult deleteMsg = MessageBox.Show(
                    "Are you sure you want to delete this chat?",
                    "Delete Chat Log",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1);

            if (deleteMsg == DialogResult.No)
                return;

            try
            {
                ChatLog.DeleteChatSession(cs.ChatID);
                // Reloading before back_Clicked means the list Relayout shows already lacks the
                // deleted session.
                LoadSessions();

                // if on the screen for this
                if (IsChatDetailsView)
                    back_Clicked(sender, args);
            }
            catch (Exception e)
            {
                Log.error("error deleting session: " + cs.ChatID);

                DisplayUtils.ShowError("Unable to delete chat session",
                    "Error", e );
            }
        }

        // unified click for back and ending call menu items
        // methods going back to either the details view or or the first screen
        private void back_Clicked(object sender, EventArgs args)
        {
            // From the detail view, Back returns to the list; from the list, it closes the hosting
            // JTWindow, if that is the parent.
            if (_chatCanvas != null)
            {
                _chatCanvas = null;
                Relayout();

                FireMenuChanged();
            }
            else
            {
                if (_screenPanel.Parent != null && _screenPanel.Parent is JTWindow)
                {
                    ((JTWindow)_screenPanel.Parent).Close();
                }
            }
        }

        /// <summary>
        /// In the detail view this is the displayed session; in the list it is the selected row, or
        /// null when that row is the placeholder string.
        /// </summary>
        private ChatSession SelectedChatSession
        {
            get
            {
                if (IsChatDetailsView)
                {
                    // if we are in a chat detail view, return that chatsession
                    return _chatCanvas.ChatSession;
                }
                else
                {
                    // in a list of chatsessions, return the selected item
                    Object item = _listView.SelectedItem;
                    if (item != null && item is ChatSession)
                        return (ChatSession)item;

                    return null;
                }
            }
        }


        /// <summary>
        /// The items are built once and reused, and RightSoftKeyMenuItems resets their Enabled
        /// flags on each read.
        /// </summary>
        private void InitMenuItems()
        {
            _menuItemOpen = new ScreenMenuItem("Open",
                                                    new EventHandler(open_Clicked));

            _menuItemDelete = new ScreenMenuItem( "Delete",
                                                    new EventHandler(delete_Clicked));

            _menuItemBack = new ScreenMenuItem( "Back",
                                                    new EventHandler(back_Clicked));
        }

         /// <summary>
         /// Rebuilt on every read: Open only appears in the list view, Delete in both, and both are
         /// disabled without a real session selected.
         /// </summary>
         public List<MenuItem> RightSoftKeyMenuItems
        {          
            get 
            {
                List<MenuItem> ml = new List<MenuItem>();

                ChatSession cs = SelectedChatSession;

                // if we're in a list of items and not in a detail view
                if (!IsChatDetailsView)
                    ml.Add(_menuItemOpen);

                ml.Add(_menuItemDelete);

                _menuItemOpen.Enabled = (cs != null);
                _menuItemDelete.Enabled = cs != null && !ActiveConversations.IsChatSessionActive(_contact, cs.ChatID);

                return ml;
            }
        }
        
        public ScreenMenuItem LeftSoftKeyMenuItem           
        {
            get { return _menuItemBack; }
        }

        public Control UIComponent
        {
            get { return _screenPanel; }
        }

        public string Title
        {
            get { return "Chat Logs"; 
            }
        }

        public void Activated()
        {
        }

        public void Deactivated()
        {
        }

        /// <summary>
        /// In the detail view a close just goes back to the list. With a modal return screen, that
        /// screen is pushed back. In both cases true is returned; false only when neither applies.
        /// </summary>
        public bool Closing()
        {
            if (_chatCanvas != null)
            {
                // being careful here
                back_Clicked(null, new EventArgs());
                return true;
            }
            else if(_returnTo != null && _returnToModal)
            {
                // on the second screen, go back to the previous screen if one exists  
                JTWindowManager.PushScreen(_returnTo, true);
                return true;
            }

            // first screen, allow window to close
            return false;
        }

        public void Closed()
        {
            // Pushes the return screen back with the modality captured at construction.
            if (_returnTo != null)
            {
                JTWindowManager.PushScreen(_returnTo, _returnToModal);
            }
        }


        private void FireMenuChanged()
        {
            if (MenuChanged != null)
                MenuChanged(this, new EventArgs());
        }
        #region IScreen Members

        public event TitleChangedEventHandler TitleChanged;
        public event MenuChangedEventHandler MenuChanged;

        #endregion

        #region Date Stuff

        private string FormatStartTime(DateTime start)
        {
            // Gives the abbreviated day name, abbreviated month, day and four-digit year, then the
            // culture's short time.
            return start.ToString("ddd, MMM d yyyy, ") + start.ToString("t");
        }
        #endregion


        #region IListRowRenderer Members

        public void PaintRow(Graphics g, int row, int y, int width, bool selected, object item)
        {
            // With no sessions the only row is the placeholder, which is never highlighted and is
            // drawn in italics.
            bool nosessions = _sessions.Count == 0;
            if (nosessions) selected = false;

            System.Drawing.Color bgColor;
            // Unselected rows alternate colours, and odd rows take the alternate background.
            if (selected)
                bgColor = ListViewConstants.bgcolor_selected;
            else if ((row % 2) == 1)
                bgColor = ListViewConstants.bgcolor_alt;
            else
                bgColor = ListViewConstants.bgcolor;

            // fill bg
            g.FillRectangle(NativeResources.SolidBrush(bgColor),
                new Rectangle(0, y, width, _rowHeight));

            // draw text 
            System.Drawing.Color textColor;
            if (selected) textColor = ListViewConstants.textcolor_selected;
            else textColor = ListViewConstants.textcolor_not_selected;

            string label;
            ChatSession cs;
            
            if (item is Prireria.JiveTalk.Persist.ChatSession)
            {
                cs = (Prireria.JiveTalk.Persist.ChatSession)item;
                label = FormatStartTime(cs.StartTime);
            }
            else
            {
                // Used for the placeholder string that GetItem returns when there are no sessions.
                label = item.ToString();
            }

            Font f = (nosessions) ? Fonts.font_buddyListLabel_Italic :
                Fonts.font_buddyListLabel ;

            // Text starts 10 pixels in and is offset to sit vertically centred in the row.
            g.DrawString(label,
                f,
                NativeResources.SolidBrush(textColor),
                10, y + _textYOffset);
        }

        public int GetRowHeight(int row)
        {
            return _rowHeight;
        }

        public int MaxRowHeight
        {
            get { return _rowHeight; }
        }

        public int CalculateCumulativeHeight(int start, int end)
        {
            //no way to efficiently do this for non-uniform sizes so return error
            return -1;
        }

        #endregion

        #region IListModel Members

        public event ListModelStateChangedEventHandler StateChangedEvent;

        /// <summary>
        /// Never below 1, so the placeholder row exists even with no sessions or before loading.
        /// </summary>
        public int Size
        {
            get
            {
                //dont return 0 even if no sessions, the "No chat sessions" string will be drawn
                return Math.Max(1, (((_sessions == null) ? 0 : _sessions.Count)));
            }
        }

        /// <summary>
        /// With sessions present, row indexes straight into _sessions, so a row outside 0..Count-1
        /// throws.
        /// </summary>
        public object GetItem(int row)
        {
            if (_sessions == null || _sessions.Count == 0)
            {
                return "No chat sessions";
            }
            else
            {
                return _sessions[row];
            }
        }

        public IListRowRenderer GetRenderer(int row)
        {
            // Every row shares this one renderer.
            return this;
        }

        public void BeforeDisplay()
        {
            // do nothing
        }

        #endregion
    }

       
}
