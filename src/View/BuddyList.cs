/*
 * Flattens the accounts bar, its account rows, each display group and that group's members into
 * one row list for a ListView, and paints every row of that list. Invalidate or BeforeDisplay
 * leads to doRefresh, which rebuilds the rows and the Group-to-GroupNode map, keeping each node's
 * collapsed state from the previous map. Every time the row list is replaced, setListItems
 * recomputes per-row y offsets and sibling indices, which CalculateCumulativeHeight and paintItem
 * read later. ToggleNode splices a node's children in or out of a copy of the list, shifts the
 * indices of the group nodes below it and moves the selection to match. Subscribers to
 * StateChangedEvent are notified after each toggle and each refresh.
 */
using System;
using System.Collections.Generic;

using System.Drawing;
using System.Drawing.Imaging;
using Prireria.DotNetUtils;
using Prireria.JiveTalk.Domain;
using Prireria.JiveTalk.Persist;

namespace Prireria.JiveTalk.View
{
    /// <summary>
    /// Serves as both the list model and the renderer for its own ListView: GetRenderer returns
    /// this object for every row.
    /// </summary>
    public class BuddyList : IListModel, IListRowRenderer
    {
        private BuddyListController _controller;
        /// <summary>
        /// Mixed row objects: BuddyListNode rows (AccountBarNode, GroupNode) and leaf rows
        /// (Contact, ConversationController, Account). setListItems always replaces the whole list
        /// so the position and sibling arrays stay in step with it.
        /// </summary>
        private List<Object> _listItems;
        
        // index of somebuddy in his folder
        private int[] _listRowSiblingIndices;

        /// <summary>
        /// Top pixel offset of each row, measured from the top of row 0 and filled in by
        /// setListItems.
        /// </summary>
        private int[] _listRowYPositions;

        /// <summary>
        /// Rebuilt by every doRefresh, which first reads the old map to carry over collapse state;
        /// groups not returned by the controller drop out.
        /// </summary>
        private Dictionary<Group, GroupNode> _groupNodes;
        private int _accountBarNode;

        /// <summary>
        /// Empty while connected and "Offline" otherwise; the account bar draws it only when it is
        /// non-empty.
        /// </summary>
        private string _statusString;
        /// <summary>
        /// One icon per entry of Accounts.AllModes, or null when disconnected or when there are no
        /// modes; paintAccountBar skips it when null or empty.
        /// </summary>
        private AlphaImage[] _modeImages;

        /// <summary>
        /// Set when Invalidate runs while the view is hidden, and at construction; BeforeDisplay
        /// consumes it.
        /// </summary>
        private bool _needRefresh;

        // list metrics
        private int _rowHeight;
        private int _nodeRowHeight;
        private int _doubleRowHeight;
        private int _firstLineTopOffset;
        private int _secondLineTopOffset;
        private int _singleLineTopOffset;
        private int _fontHeight;
        /// <summary>
        /// Zero means "not yet computed"; paintModeIcon fills this and _rowModeImgTop on the first
        /// mode icon it draws.
        /// </summary>
        private int _rowModeImgLeft;
        private int _rowModeImgTop;

        ListView _listView;

        /// <summary>
        /// Cached panel bitmaps for node rows, rebuilt by initPanelBackground whenever the list
        /// width changes.
        /// </summary>
        Image _panelBackgroundSelected = null;
        Image _panelBackgroundNotSelected = null;
        /// <summary>
        /// A 64x64 scratch bitmap and its Graphics, created on first use by maskRegion and reused
        /// afterwards.
        /// </summary>
        Image _buddyIconMaskBufferImage;
        Graphics _buddyIconMaskBuffer;
        
        public ListView View
        {
            get
            {
                return _listView;
            }
        }

        public int ListWidth
        {
            get
            {
                // Reports 0 when there is no view, so width-based painting loops do not run.
                return _listView == null ? 0 : _listView.Width;
            }
        }

        /// <summary>
        /// Returns null for groups not present in the last refresh, including every group before
        /// the first refresh.
        /// </summary>
        public GroupNode GetGroupNode(Group group)
        {
            GroupNode gn;
            if (_groupNodes.TryGetValue(group, out gn))
                return gn;
            
            return null;
        }

        /// <summary>
        /// The row list starts empty; _needRefresh makes the first BeforeDisplay build it.
        /// </summary>
        public BuddyList(BuddyListController controller)
        {
            _controller = controller;
            
            _listItems = new List<Object>();
            _groupNodes = new Dictionary<Group,GroupNode>();
            _accountBarNode = 0;

            _listView = new ListView(this);

            setUpGraphicsMetrics();
            
            _needRefresh = true;
        }

        /// <summary>
        /// Derives all row metrics from the list font height. Example with font height 12 and top
        /// and bottom insets of 2: row height 16, double row 28, second line offset 2+12+1=15,
        /// single line offset (28-12)/2=8. Node rows add the panel top and bottom margins to the
        /// 16.
        /// </summary>
        private void setUpGraphicsMetrics()
        {
            // The return value is discarded; the call runs before ListFontHeight is read.
            DisplayUtils.GetScale();

            _fontHeight = DisplayUtils.ListFontHeight;
            _rowHeight = _fontHeight + ListViewConstants.rowInsetTop + ListViewConstants.rowInsetBottom;
            _nodeRowHeight = _rowHeight + ListViewConstants.rowPanelMarginBottom + ListViewConstants.rowPanelMarginTop;
            _doubleRowHeight = _rowHeight + _fontHeight;
            _secondLineTopOffset = ListViewConstants.rowInsetTop + _fontHeight + 1;
            _firstLineTopOffset = ListViewConstants.rowInsetTop;
            _singleLineTopOffset = (_doubleRowHeight - _fontHeight) / 2;

            if(Log.IsDebugEnabled) Log.debug("FONT HEIGHT: " + _fontHeight);
            if(Log.IsDebugEnabled) Log.debug("ROW HEIGHT: " + _rowHeight);
            if(Log.IsDebugEnabled) Log.debug("NODE HEIGHT: " + _nodeRowHeight);
            if(Log.IsDebugEnabled) Log.debug("DOUBLE ROW HEIGHT: " + _doubleRowHeight);
        }

        private ListModelStateChangedEventHandler _stateChangedHandlers;
        
        /// <summary>
        /// Explicit accessors combine and remove handlers under a lock on this object.
        /// </summary>
        public event ListModelStateChangedEventHandler StateChangedEvent 
        {
            add
            {
                lock (this)
                {
                    _stateChangedHandlers = (ListModelStateChangedEventHandler)Delegate.Combine(_stateChangedHandlers, value);
                }
            }
            remove
            {
                lock (this)
                {
                    _stateChangedHandlers = (ListModelStateChangedEventHandler)Delegate.Remove(_stateChangedHandlers, value);
                }
            }
        }

        /// <summary>
        /// Does nothing when there are no subscribers; each call passes a fresh EventArgs.
        /// </summary>
        private void fireStateChange()
        {
            if (_stateChangedHandlers != null)
            {
                _stateChangedHandlers(this, new EventArgs());
            }
        }

        /// <summary>
        /// Only node rows toggle; a leaf row or no selection leaves the list unchanged.
        /// </summary>
        public void ToggleSelectedNode()
        {
            Object o = _listView.SelectedItem;
            if (o is BuddyListNode)
            {
                ToggleNode((BuddyListNode)o);
            }
        }

        /// <summary>
        /// Row 0 is the account bar after any refresh, because doRefresh adds it first. Returns
        /// false while the list is empty, so the first refresh starts with the accounts expanded.
        /// </summary>
        public bool IsAccountsCollapsed
        {
            get
            {
                if (_listView != null && _listItems.Count > 0)
                {
                    return IsNodeCollapsed(0);
                }

                return false;
            }
        }

        public bool IsGroupCollapsed(Group group)
        {
            GroupNode gn = GetGroupNode(group);
            if (gn != null)
            {
                return gn.IsCollapsed;
            }

            return false;
        }

        /// <summary>
        /// Leaf rows report true. A row outside the list throws from the List indexer.
        /// </summary>
        public bool IsNodeCollapsed(int row)
        {
            if (_listItems[row] is BuddyListNode)
            {
                return ((BuddyListNode) _listItems[row]).IsCollapsed;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when this call actually collapsed the bar.
        /// </summary>
        public bool CollapseAccountBar()
        {
            if (IsAccountsCollapsed)
            {
                return false;
            }

            ToggleNode((BuddyListNode) _listItems[0]);
            return true;
        }

        /// <summary>
        /// Toggle runs first, so IsCollapsed already holds the new state. Example: a node at row 3
        /// with 4 children. Collapsing removes rows 4 to 7; a selection at row 9 moves to 5, and a
        /// selection on a child (rows 4 to 7) moves to the node at 3. Expanding inserts the
        /// children at row 4, and any selection below row 3 moves down by 4.
        /// </summary>
        public void ToggleNode(BuddyListNode node)
        {
            node.Toggle();
            int index = node.Index;
            int childrenCount = node.ChildrenCount;
            int selectedIndex = _listView.SelectedIndex;

            List<Object> items;
            if (node.IsCollapsed)
            {
                // The work is done on a copy and passed to setListItems, so the y offsets and
                // sibling indices are recomputed for the new row order.
                items = new List<object>(_listItems);
                items.RemoveRange(index + 1, childrenCount);

                setListItems(items);
                if (selectedIndex > index + childrenCount)
                    _listView.SetSelectedIndex(selectedIndex - childrenCount);
                else if (selectedIndex > index)
                    _listView.SetSelectedIndex(index);
            }
            else
            {
                items = new List<object>(_listItems);
                items.InsertRange(index + 1, node.Children);
                setListItems(items);
                
                if (selectedIndex > index)
                {
                    _listView.SetSelectedIndex(selectedIndex + childrenCount);
                }
            }

            // Group nodes below the toggled node move by the number of rows inserted or removed,
            // so GroupNode.Index keeps matching the node's row; nodes above it, and the account
            // bar at row 0, keep their index.
            int shiftVal = node.IsCollapsed ? -1 * childrenCount : childrenCount;
            foreach (GroupNode gn in _groupNodes.Values)
            {
                if (gn.Index > node.Index)
                {
                    gn.ShiftIndex(shiftVal);
                }
            }

            // tell the view to refresh/invalidate().

            fireStateChange();
        }

        /// <summary>
        /// While the view is hidden, the rebuild is deferred to the next BeforeDisplay instead of
        /// running now.
        /// </summary>
        internal void Invalidate()
        {
            if (!_listView.Visible)
                _needRefresh = true;
            else
                doRefresh();
        }
        
        private void doRefresh()
        {
            List<Object> newListItems = new List<Object>();
            Dictionary<Group, GroupNode> newGroupNodes = new Dictionary<Group, GroupNode>();
            
            // Read before the list is replaced, so the account bar keeps its collapsed state
            // across refreshes.
            bool accountsCollapsed = IsAccountsCollapsed;
            List<Account> accounts = Accounts.AllAccounts;
            AccountBarNode accountBar = 
                new AccountBarNode(accounts, Accounts.NumberOfLoggedInAccounts, 0, accountsCollapsed);
            newListItems.Add(accountBar);
            if (!accountBar.IsCollapsed)
                newListItems.AddRange(accountBar.Children);

            bool dispOfflineBuddies = Preferences.INSTANCE.IsDisplayOfflineBuddies;
            List<Group> allGroups = _controller.RefreshAllGroupsForDisplay();
            foreach (Group group in allGroups)
            {
                GroupNode pgn = GetGroupNode(group);
                // When a group has no previous node, it starts collapsed if it is the offline
                // group and expanded otherwise. When it has one, the previous state is kept.
                bool collapsed = group.IsOfflineGroup ? (pgn == null || pgn.IsCollapsed) : (pgn != null && pgn.IsCollapsed);

                // The node's index is the row it is about to occupy, because it is appended next.
                // The last argument is true for the offline group whatever the preference says.
                GroupNode gn = new GroupNode(group, newListItems.Count, collapsed, dispOfflineBuddies || group.IsOfflineGroup);
                newGroupNodes[group] = gn;

                newListItems.Add(gn);
                if(!gn.IsCollapsed)
                    newListItems.AddRange(gn.Children);
            }
            _groupNodes = newGroupNodes;

            _modeImages = null;
            if (Accounts.IsConnected)
            {
                Mode[] modes = Accounts.AllModes;
                if (modes != null && modes.Length > 0)
                {
                    _modeImages = new AlphaImage[modes.Length];
                    for (int i = 0; i < modes.Length; i++)
                    {
                        _modeImages[i] = ImageSet.GetModeIcon(modes[i]);
                    }
                }

                // An empty status string makes paintAccountBar skip the status text.
                _statusString = "";
            }
            else
            {
                _statusString = "Offline";
            }
            
            // The rows are installed before the view is invalidated, so the repaint sees the new
            // list and its metrics.
            setListItems(newListItems);

            _listView.Invalidate();

            _needRefresh = false;
            fireStateChange();
        }

        /// <summary>
        /// Single pass that stacks row heights and numbers leaf rows within their parent. Example:
        /// [AccountBar, Account, Account, Group, Contact] with node height N and double height D
        /// gives y offsets 0, N, N+D, N+2D, 2N+2D and sibling indices 0, 0, 1, 0, 0. Node rows keep
        /// the array default of 0 and reset the counter.
        /// </summary>
        private void setListItems(List<Object> items)
        {
            _listItems = items;
            
            int[] yPositions = new int[items.Count];
            int[] rowSiblingIndices = new int[items.Count];
            int yPos = 0;
            int sibling = 0;
            for (int i = 0; i < _listItems.Count; i++)
            {
                yPositions[i] = yPos;
                yPos += GetRowHeight(_listItems[i]);
                
                if (_listItems[i] is BuddyListNode)
                {
                    sibling = 0;
                }
                else
                {
                    rowSiblingIndices[i] = sibling++;
                }
            }

            _listRowYPositions = yPositions;
            _listRowSiblingIndices = rowSiblingIndices;
        }

        #region IListModel Members

        /// <summary>
        /// Gives the view a hook to run a refresh that was deferred while the list was hidden.
        /// </summary>
        public void BeforeDisplay()
        {
            if (_needRefresh)
                doRefresh();
        }
                
        public int Size
        {
            get
            {
                return _listItems.Count;
            }
        }

        /// <summary>
        /// Returns null for out-of-range rows instead of throwing.
        /// </summary>
        public object GetItem(int row)
        {
            return (row < 0 || row >= _listItems.Count) ? null : _listItems[row];
        }

        public IListRowRenderer GetRenderer(int row)
        {
            return this;
        }

        #endregion

        #region IListRowRenderer Members

        /// <summary>
        /// Yields the contact of a contact row or of a conversation row. Account rows, node rows
        /// and no selection yield null.
        /// </summary>
        public Prireria.JiveTalk.Domain.Contact SelectedBuddy
        {
            get
            {
                object selection = _listView.SelectedItem;
                if (selection == null) return null;
                
                if (selection is Contact)
                    return (Contact) selection;
                if (selection is ConversationController)
                    return ((ConversationController) selection).Contact;

                return null;
            }
        }

        /// <summary>
        /// For a leaf row, walks back to the nearest GroupNode above it. The loop stops before row
        /// 0, so account rows under the bar, which are not Contact or ConversationController, never
        /// match and return null.
        /// </summary>
        public Prireria.JiveTalk.Domain.Group CurrentGroup
        {
            get
            {
                object selection = _listView.SelectedItem;
                if (selection == null) return null;

                if (selection is GroupNode)
                    return ((GroupNode)selection).Group;

                if (selection is Contact || selection is ConversationController)
                {
                    // search backwards through the items until we hit the folder/group that owns this guy
                    for (int i = _listView.SelectedIndex - 1; i > 0; i--)
                    {
                        if (_listItems[i] is GroupNode)
                        {
                            return ((GroupNode)_listItems[i]).Group;
                        }
                    }
                }
                
                return null;
            }
        }

        public bool IsNothingSelected
        {
            get 
            { 
                return _listView.SelectedIndex == -1; 
            }
        }

        public Prireria.JiveTalk.Domain.Account SelectedAccount
        {
            get
            {
                object selection = _listView.SelectedItem;

                if(selection is Account)
                    return (Account) selection;

                return null;
            }
        }

        public bool IsAllAccountsSelected
        {
            get
            {
                // Row 0 is the account bar, so this is true when the bar itself is selected.
                return _listView.SelectedIndex == 0;
            }
        }

        public Prireria.JiveTalk.Domain.Group SelectedGroup
        {
            get
            {
                object selection = _listView.SelectedItem;

                if (selection is GroupNode)
                    return ((GroupNode)selection).Group;

                return null;
            }
        }

        public bool IsGroupSelected(Prireria.JiveTalk.Domain.Group group)
        {
            object selection = _listView.SelectedItem;

            if (selection is GroupNode)
                return ((GroupNode)selection).Group.Equals(group);

            return false;
        }

        public void SelectTopBuddy(Prireria.JiveTalk.Domain.Group group)
        {
            SetSelectedBuddyIndex(group, 0);
        }

        /// <summary>
        /// Does nothing for a missing or collapsed group, an empty group or a negative index. An
        /// index past the end is clamped to the last child. Example: 3 children and index 5 selects
        /// child 2, at row gn.Index+3.
        /// </summary>
        public void SetSelectedBuddyIndex(Group group, int index)
        {
            GroupNode gn = GetGroupNode(group);
            if (gn == null || gn.IsCollapsed)
                return;

            int size = gn.ChildrenCount;

            if (size == 0 || index < 0)
            {
                return;
            }
            if (size <= index)
            {
                index = size - 1;
            }

            _listView.SetSelectedIndex(gn.Index + index + 1);
        }

        /// <summary>
        /// Node rows use the panel height; every other value, including the null that GetItem
        /// returns for a bad row, uses the two-line height.
        /// </summary>
        private int GetRowHeight(Object item)
        {
            if (item is BuddyListNode)
            {
                return _nodeRowHeight;
            }
            
            return _doubleRowHeight;
        }
        
        public int GetRowHeight(int row)
        {
            return GetRowHeight(GetItem(row));
        }
        
        public int MaxRowHeight
        {
            get
            {
                return _doubleRowHeight;
            }
        }

        /// <summary>
        /// Height of rows start through end inclusive, or -1 for an empty or out-of-range span.
        /// Example: offsets [0, 20, 48, 76] with rows 1 to 2 gives 76-20=56. When end is the last
        /// row there is no next offset, so that row's own height is added: 76+28-20.
        /// </summary>
        public int CalculateCumulativeHeight(int start, int end)
        {
            if (start > end || start < 0 || end >= Size)
                return -1;
            
            if (end < Size - 1)
                return _listRowYPositions[end + 1] - _listRowYPositions[start];

            return _listRowYPositions[end] + GetRowHeight(end) - _listRowYPositions[start];
        }

        public void PaintRow(Graphics g, int row, int y, int width, bool selected, Object item)
        {
            // Runs on every paint so the cached panel bitmaps follow any width change before a
            // node row is drawn.
            initPanelBackground();
            if (item is AccountBarNode)
            {
                paintAccountBar(g, y, selected, row, (AccountBarNode) item);
            }
            else if (item is GroupNode)
            {
                paintGroupBar(g, y, selected, row, (GroupNode) item);
            }
            else
            {
                paintItem(g, y, selected, row, item);
            }
        }

        /// <summary>
        /// Painting order matters. The buddy icon is drawn first because it reports the left edge
        /// that bounds the text width. The second line is drawn before the first because its result
        /// decides where the first line goes.
        /// </summary>
        private void paintItem(Graphics g, int y, bool selected, int row, Object item)
        {
            Contact c = null;
            ConversationController conv = null;
            Account a = null;
            IBuddyIconOwner biOwner;
            if (item is Contact)
            {
                c = (Contact) item;
                biOwner = c;
            }
            else if (item is ConversationController)
            {
                conv = (ConversationController) item;
                c = conv.Contact;
                biOwner = c;
            }
            else
            {
                // Any leaf that is neither a contact nor a conversation is cast to Account.
                a = (Account) item;
                biOwner = a;
            }

            Color bgColor;
            if (selected)
            {
                bgColor = ListViewConstants.bgcolor_selected;
            }
            else
            {
                // account items are direct children of folders
                if (_listRowSiblingIndices[row] % 2 == 1)
                {
                    bgColor = ListViewConstants.bgcolor_alt;
                }
                else
                {
                    bgColor = ListViewConstants.bgcolor;
                }
            }

            g.FillRectangle(NativeResources.SolidBrush(bgColor), new Rectangle(0, y, ListWidth, _doubleRowHeight));

            paintModeIcon(g, y, c, a, bgColor);
            
            int availableIconLeftEdge;
            paintBuddyIcon(g, y, bgColor, biOwner, out availableIconLeftEdge);

            int x = ListViewConstants.rowInsetLeft + ListViewConstants.textMargin + 13;
            int availableWidth = availableIconLeftEdge - x;

            bool oneLineRow = false;
            if(conv != null)
                oneLineRow = paintConversationSecondLine(g, x + 2, y, selected, conv, availableWidth - 0);
            else if (c != null)
                oneLineRow = paintBuddySecondLine(g, x + 2, y, selected, c, availableWidth - 3);
            else
                oneLineRow = paintAccountSecondLine(g, x + 2, y, selected, a, availableWidth);
            
            // A true result means a second line was drawn, and the first line stays at the row
            // top. Otherwise the first line moves down by (double - single row height)/2, for
            // example (28-16)/2=6.
            int firstLineY = !oneLineRow ?
                y + (_doubleRowHeight - _rowHeight) / 2 :
                y;
            if (c != null)
            {
                paintBuddyFirstLine(g, x, firstLineY, selected, c, conv != null, availableWidth);
            }
            else
            {
                paintAccountFirstLine(g, x, firstLineY, selected, a, availableWidth);
            }            
        }

        /// <summary>
        /// Each bitmap is rebuilt only when it is missing or its width differs from ListWidth; the
        /// old bitmap is disposed first.
        /// </summary>
        void initPanelBackground()
        {
            Graphics g;
            if (_panelBackgroundSelected == null || _panelBackgroundSelected.Width != ListWidth)
            {
                if (_panelBackgroundSelected != null) _panelBackgroundSelected.Dispose();
                _panelBackgroundSelected = new Bitmap(ListWidth, _nodeRowHeight, PixelFormat.Format32bppRgb);
                g = Graphics.FromImage(_panelBackgroundSelected);
                paintPanelBackground(g, true, _nodeRowHeight, 0);
                g.Dispose();
            }

            if (_panelBackgroundNotSelected == null || _panelBackgroundNotSelected.Width != ListWidth)
            {
                if (_panelBackgroundNotSelected != null) _panelBackgroundNotSelected.Dispose();
                _panelBackgroundNotSelected = new Bitmap(ListWidth, _nodeRowHeight, PixelFormat.Format32bppRgb);
                g = Graphics.FromImage(_panelBackgroundNotSelected);
                paintPanelBackground(g, false, _nodeRowHeight, 0);
                g.Dispose();
            }
        }

        // the panel background comes in two flavors: selected and not selected.
        // a strip of panelHeight pixels is copied from the image (the bottom for selected,
        // the top otherwise) and tiled across the list width.
        void paintPanelBackground(Graphics g, bool selected, int panelHeight, int y)
        {
            // Tiles from x=0 in steps of the source image width until ListWidth is covered, so the
            // last tile may overhang. Tiles start one pixel down; the top line is drawn at y and
            // the bottom line over the strip's last pixel row.
            int x = 0;
            AlphaImage alimg = ImageSet.GetAlphaImage(selected ? "barbkg_sel" : "barbkg").ResizeByScale();

            Bitmap img = new Bitmap(alimg.Width, alimg.Height);
            using (Graphics ig = Graphics.FromImage(img))
                alimg.Draw(ig, 0, 0);
            Rectangle srcRect = new Rectangle(0, selected ? img.Height - panelHeight : 0, img.Width, panelHeight);
            while (x < ListWidth)
            {
                g.DrawImage(img, x, y + 1, srcRect, GraphicsUnit.Pixel);
                x += img.Width;
            }

            Color c = Color.FromArgb(selected ? 0x808080 : 0xa0a0a0);
            g.DrawLine(NativeResources.Pen(c), 0, y, ListWidth, y);
            c = Color.FromArgb(selected ? 0x606060 : 0x909090);
            g.DrawLine(NativeResources.Pen(c), 0, y + panelHeight - 1, ListWidth, y + panelHeight - 1);
            img.Dispose();
        }

        /// <summary>
        /// Lays out left to right: expander arrow, mode icons, optional status text, then "(logged
        /// in/total)", for example "(2/3)", and finally one service icon per account. The icon is
        /// in colour when logged in and greyscale otherwise, and drawing stops once x reaches the
        /// list width.
        /// </summary>
        private void paintAccountBar(Graphics g, int y, bool selected, int row, AccountBarNode accountBar)
        {
            g.DrawImage(selected ? _panelBackgroundSelected : _panelBackgroundNotSelected, 0, y, 
                new Rectangle(0, 0, _listView.Width, _nodeRowHeight), GraphicsUnit.Pixel);
            int x = ListViewConstants.rowInsetLeft;
            y += ListViewConstants.rowPanelMarginTop;
            int midY = y + _rowHeight / 2;

            Font font = Fonts.font_buddyListLabel;
            // Text is centred vertically using the measured height of "Gp" in the label font, not
            // the cached _fontHeight.
            int fontHeight = (int) g.MeasureString("Gp", font).Height;
            int textTop = y + (_rowHeight - fontHeight) / 2;
            
            string imgName = accountBar.IsCollapsed ?
                             (selected ? "groupclose_selected" : "groupclose") :
                             (selected ? "groupopen_selected" : "groupopen");
            AlphaImage img = ImageSet.GetAlphaImage(imgName);
            img.Draw(g, x, y + (_rowHeight - img.Height) / 2);
            x += img.Width + ListViewConstants.textMargin;

            if (_modeImages != null && _modeImages.Length > 0)
            {
                int iy = y + (_rowHeight - _modeImages[0].Height) / 2;
                foreach (AlphaImage mi in _modeImages)
                {
                    mi.Draw(g, x, iy);
                    x += mi.Width;
                }
                x += ListViewConstants.textMargin;
            }

            Color textColor = selected ? ListViewConstants.textcolor_panel_selected : ListViewConstants.textcolor_panel_not_selected;
            if (TextUtil.isNotEmpty(_statusString))
            {
                g.DrawString(_statusString, font, NativeResources.SolidBrush(textColor), x, textTop);
                x += DisplayUtils.StringWidth(_statusString, font, g) + ListViewConstants.textMargin;
            }

            string countStatus = "(" + accountBar.GetNumberOfLoggedInAccounts() + "/" +
                                 accountBar.getAccounts().Count + ")";
            g.DrawString(countStatus, font, NativeResources.SolidBrush(textColor), x, textTop);
            x += DisplayUtils.StringWidth(countStatus, font, g) + ListViewConstants.textMargin;

            // draw account icons
            AlphaImage smim;
            foreach (Account a in accountBar.getAccounts())
            {
                smim = a.IsLoggedIn ? ImageSet.GetServiceImage(a.Service) : ImageSet.GetServiceImageBW(a.Service);
                smim.Draw(g, x, y + (_rowHeight - smim.Height) / 2);
                x += smim.Width + 2;
                if (x >= ListWidth) break;
            }

        }

        /// <summary>
        /// Builds the label from the group kind. Every group except the conversation groups gets a
        /// count suffix: the offline group shows its size, others show online/size, for example
        /// "Friends (3/10)". A group with an account that is collapsed or empty shows the service
        /// icon at the right edge. A collapsed group also gets counts and icons from the first two
        /// conversation statistics.
        /// </summary>
        private void paintGroupBar(Graphics g, int y, bool selected, int row, GroupNode groupNode)
        {
            Group group = groupNode.Group;

            string name;
            if (group.IsConversationGroup)
            {
                name = group.IsOfflineConversationGroup? "Conversations - Offline" : "Conversations";
            }
            else if (group.IsAllGroup)
            {
                if (group.Account == null)
                    name = "Buddies";
                else 
                    name = group.Account.UserName;
            }
            else if (group.IsOfflineGroup)
            {
                name = "Offline";
            }
            else 
            {
                name = group.Name;
            }
            if (!group.IsConversationGroup)
            {
                if (group.IsOfflineGroup)
                    name += " (" + group.Size + ")";
                else
                    name += " (" + group.OnlineCount + "/" + group.Size + ")";
            }

            AlphaImage serviceImageForOffline = null;
            if (group.Account != null && (groupNode.IsCollapsed || group.IsEmpty))
                serviceImageForOffline = ImageSet.GetServiceImage(group.Account.Service);

            g.DrawImage(selected ? _panelBackgroundSelected : _panelBackgroundNotSelected, 0, y,
                new Rectangle(0, 0, _listView.Width, _nodeRowHeight), GraphicsUnit.Pixel);
            int x = ListViewConstants.rowInsetLeft;
            y += ListViewConstants.rowPanelMarginTop;
            int midY = y + _rowHeight / 2;

            Font font = Fonts.font_buddyListLabel;
            int textTop = y + (_rowHeight - _fontHeight) / 2;
            
            string imgName = groupNode.IsCollapsed ? 
                             (selected ? "groupclose_selected" : "groupclose") :
                             (selected ? "groupopen_selected" : "groupopen");
            AlphaImage img = ImageSet.GetAlphaImage(imgName);
            img.Draw(g, x, y + (_rowHeight - img.Height)/2);
            x += img.Width + ListViewConstants.textMargin;

            int maxXEdge = ListWidth - ListViewConstants.rowInsetRight;
            if (serviceImageForOffline != null)
            {
                maxXEdge -= serviceImageForOffline.Width;
                serviceImageForOffline.Draw(g, maxXEdge, y + (_rowHeight - serviceImageForOffline.Height) / 2);
                maxXEdge -= ListViewConstants.textMargin;
            }

            Color textColor;
            // Groups whose account is invisible use the offline panel text colours.
            if (group.Account != null && group.Account.IsInvisible)
            {
                textColor = selected ? ListViewConstants.textcolor_panel_offline_selected :
                                       ListViewConstants.textcolor_panel_offline_not_selected;
            }
            else
            {
                textColor = selected ? ListViewConstants.textcolor_panel_selected :
                                       ListViewConstants.textcolor_panel_not_selected;
            }
            g.DrawString(name, font, NativeResources.SolidBrush(textColor), x, textTop);
            
            x += DisplayUtils.StringWidth(name, font, g) ;

            if (groupNode.IsCollapsed)
            {
                int[] convCount = new int[3];
                ActiveConversations.GetConversationStatsForGroup(group, out convCount[0], out convCount[1], out convCount[2]);

                if (convCount[0] > 0)
                {
                    name = ", " + convCount[0];
                    g.DrawString(name, font, NativeResources.SolidBrush(textColor), x, textTop);
                    x += DisplayUtils.StringWidth(name, font, g) + 2;
                    img = ImageSet.GetActiveChatImage();
                    img.Draw(g, x, y + (_rowHeight - img.Height) / 2);
                    x += img.Width;
                }

                if (convCount[1] > 0)
                {
                    name = ", " + convCount[1];
                    g.DrawString(name, font, NativeResources.SolidBrush(textColor), x, textTop);
                    x += DisplayUtils.StringWidth(name, font, g) + 2;
                    img = ImageSet.GetActiveChatWithNewMessageImage();
                    img.Draw(g, x, y + (_rowHeight - img.Height) / 2);
                }
            }
        }

        /// <summary>
        /// The display name is cut to the available width by GetViewableString before drawing.
        /// </summary>
        private void paintAccountFirstLine(Graphics g, int x, int y, bool selected, Account account, int availableWidth)
        {
            string sname = account.UIDisplayName;

            Color textColor = selected ? ListViewConstants.textcolor_selected : ListViewConstants.textcolor_not_selected;
            g.DrawString(DisplayUtils.GetViewableString(availableWidth, Fonts.font_buddyListLabel, sname, g), 
                Fonts.font_buddyListLabel, NativeResources.SolidBrush(textColor), x, y + _firstLineTopOffset);
        }

        /// <summary>
        /// Priority: the offline label, then a non-empty custom message, then the mode label.
        /// Available with no message returns false, so the row is drawn as one centred line.
        /// </summary>
        private bool paintAccountSecondLine(Graphics g, int x, int y, bool selected, Account account, int availableWidth)
        {
            Mode mode = account.Mode;
            string modeText;
            if (mode == Mode.OFFLINE)
            {
                modeText = Resource.ConvertToModeDisplay(Mode.OFFLINE);
            }
            else if (TextUtil.isNotEmpty(account.CustomMessage))
            {
                modeText = account.CustomMessage;
            }
            else
            {
                if (mode == Mode.AVAILABLE)
                {
                    // default; no second line
                    return false;
                }

                modeText = Resource.ConvertToModeDisplay(mode);
            }

            Color textColor = selected ? ListViewConstants.textcolor_offline_selected : ListViewConstants.textcolor_offline;
            g.DrawString(DisplayUtils.GetViewableString(availableWidth, Fonts.font_buddyListStatus, modeText, g), 
                Fonts.font_buddyListStatus, NativeResources.SolidBrush(textColor), x, y + _secondLineTopOffset);

            return true;
        }

        /// <summary>
        /// Before truncating the name, the text width is reduced by each icon that will follow it
        /// plus a 2-pixel gap. Icons are drawn after the name in the order blocked, pounce,
        /// conversation, file transfer.
        /// </summary>
        private void paintBuddyFirstLine(Graphics g, int x, int y, bool selected, Contact contact, bool isConversation, int availableWidth)
        {
            Color textColor;
            AlphaImage imgBuddyPounce = _controller.IsBuddyPounceOn(contact) ? ImageSet.GetBuddyPounceImage() : null;
            AlphaImage imgConv = null;
            AlphaImage imgFT = null;
            if (ActiveConversations.HasActiveConversation(contact))
            {
                ConversationController convController = ActiveConversations.GetConversation(contact);
                if (convController.HasUnViewed)
                    imgConv = ImageSet.GetActiveChatWithNewMessageImage();
                else
                    imgConv = ImageSet.GetActiveChatImage();

                if (convController.IsFileTransferInProgress)
                    imgFT = ImageSet.GetFileTransferImage();
            }

            AlphaImage imgBlocked = contact.IsBlocked ? ImageSet.GetBlockedImage() : null;

            availableWidth = availableWidth 
                - (imgConv == null ? 0 : imgConv.Width + 2)
                - (imgFT == null ? 0 : imgFT.Width + 2)
                - (imgBuddyPounce == null ? 0 : imgBuddyPounce.Width + 2)
                - (imgBlocked == null ? 0 : imgBlocked.Width + 2);

            // The name is greyed when the contact is blocked or its account is invisible or logged
            // out.
            if (contact.IsBlocked || contact.Account.IsInvisible || !contact.Account.IsLoggedIn)
                textColor = selected ? ListViewConstants.textcolor_offline_selected : ListViewConstants.textcolor_offline;
            else
                textColor = selected ? ListViewConstants.textcolor_selected : ListViewConstants.textcolor_not_selected;

            Font font = Fonts.font_buddyListLabel;
            string buddyName = DisplayUtils.GetViewableString(availableWidth, font, contact.UIDisplayName, g);

            g.DrawString(buddyName, Fonts.font_buddyListLabel, NativeResources.SolidBrush(textColor), x, y + _firstLineTopOffset);
            x += DisplayUtils.StringWidth(buddyName, font, g) + ListViewConstants.textMargin;

            x = paintImageInRowCentered(g, imgBlocked, x, y, _rowHeight);
            x = paintImageInRowCentered(g, imgBuddyPounce, x, y, _rowHeight);
            x = paintImageInRowCentered(g, imgConv, x, y, _rowHeight);
            x = paintImageInRowCentered(g, imgFT, x, y, _rowHeight);
        }

        /// <summary>
        /// Returns the next free x: unchanged for a null image, otherwise past the image plus a
        /// 2-pixel gap.
        /// </summary>
        private int paintImageInRowCentered(Graphics g, AlphaImage img, int x, int y, int rowHeight)
        {
            if (img == null)
                return x;

            img.Draw(g, x, y + (rowHeight - img.Height) / 2);
            x += img.Width + 2;
            
            return x;
        }

        /// <summary>
        /// Shows the last message, prefixed "Me: " when outgoing. When there is no message but the
        /// draft is non-empty it shows "... editing ...", and with neither it returns false. An
        /// outgoing message that is not confirmed uses the offline colour.
        /// </summary>
        private bool paintConversationSecondLine(Graphics g, int x, int y, bool selected, ConversationController conv, int availableWidth)
        {
            ChatMessage lastMsg = conv.LastIM;
            string status = null;
            bool isOutgoing = false;
            bool isChatConfirmed = false;

            if (lastMsg != null)
            {
                status = lastMsg.Message;
                isChatConfirmed = lastMsg.IsConfirmed;
                isOutgoing = lastMsg.IsOutgoing;
                
                if (isOutgoing) status = "Me: " + status;
            }
            else
            {
                if (TextUtil.isNotEmpty(conv.CurrentlyEditingMessage))
                    status = "... editing ...";
                else
                    return false;
            }

            Color textColor;
            if (lastMsg == null)
            {
                textColor = selected ? ListViewConstants.textcolor_conv_outgoing_selected : ListViewConstants.textcolor_conv_outgoing;
            }
            else if (isOutgoing && !isChatConfirmed)
            {
                textColor = selected ? ListViewConstants.textcolor_offline_selected : ListViewConstants.textcolor_offline;
            }
            else if (isOutgoing)
            {
                textColor = selected ? ListViewConstants.textcolor_conv_outgoing_selected : ListViewConstants.textcolor_conv_outgoing;
            }
            else
            {
                textColor = selected ? ListViewConstants.textcolor_conv_selected : ListViewConstants.textcolor_conv;
            }

            g.DrawString(DisplayUtils.GetViewableString(availableWidth, Fonts.font_buddyListStatus, status, g),
                Fonts.font_buddyListStatus, NativeResources.SolidBrush(textColor), x, y + _secondLineTopOffset);

            return true;
        }

        /// <summary>
        /// Follows the same priority as paintAccountSecondLine, using the contact's mode and custom
        /// message.
        /// </summary>
        private bool paintBuddySecondLine(Graphics g, int x, int y, bool selected, Contact contact, int availableWidth)
        {
            Mode mode;
            string customMessage;
            contact.GetModeAndCustomMessage(out mode, out customMessage);

            string modeText;
            if (mode == Mode.OFFLINE)
            {
                modeText = Resource.ConvertToModeDisplay(Mode.OFFLINE);
            }
            else if (TextUtil.isNotEmpty(customMessage))
            {
                modeText = customMessage;
            }
            else
            {
                if (mode == Mode.AVAILABLE)
                {
                    // default; no second line
                    return false;
                }

                modeText = Resource.ConvertToModeDisplay(mode);
            }

            Color textColor = selected ? ListViewConstants.textcolor_offline_selected : ListViewConstants.textcolor_offline;
            g.DrawString(DisplayUtils.GetViewableString(availableWidth, Fonts.font_buddyListStatus, modeText, g),
                Fonts.font_buddyListStatus, NativeResources.SolidBrush(textColor), x, y + _secondLineTopOffset);

            return true;
        }

        /// <summary>
        /// Both contact and account rows get an icon; nothing is drawn when the icon lookup returns
        /// null.
        /// </summary>
        private void paintModeIcon(Graphics g, int y, Contact c, Account a, Color backgroundColor)
        {
            AlphaImage modeImage;
            if (c != null)
            {
                modeImage = ImageSet.GetStatusIcon(c);
            }
            else
            {
                modeImage = ImageSet.GetModeIcon(a.Mode);
            }

            if (modeImage == null)
                return;

            // The position is computed once from the first icon drawn, and later icons reuse that
            // top offset whatever their height.
            if (_rowModeImgLeft == 0)
            {
                _rowModeImgLeft = (ListViewConstants.rowInsetLeft + ListViewConstants.textMargin) / 2;
                _rowModeImgTop = (_doubleRowHeight - modeImage.Height) / 2;
            }

            modeImage.Draw(g, backgroundColor, _rowModeImgLeft, y + _rowModeImgTop);
        }

        /// <summary>
        /// Fills the top-left width x height area of the scratch buffer with the row colour, then
        /// blends it over the target area through ImageUtils.AlphaMask with the value 146.
        /// </summary>
        private void maskRegion(Graphics g, Color maskColor, int left, int top, int width, int height)
        {
            if (_buddyIconMaskBufferImage == null)
            {
                _buddyIconMaskBufferImage = new Bitmap(64, 64, PixelFormat.Format32bppRgb);
                _buddyIconMaskBuffer = Graphics.FromImage(_buddyIconMaskBufferImage);
            }

            _buddyIconMaskBuffer.FillRectangle(NativeResources.SolidBrush(maskColor), new Rectangle(0, 0, width, height));
            ImageUtils.AlphaMask(g, 146, _buddyIconMaskBuffer, left, top, width, height);
        }

        /// <summary>
        /// Falls back to the service's "big_" image when buddy icons are off or none is stored.
        /// Example: ListWidth 240, right inset 4 and double row 28 give a left edge of
        /// 240-4-28+1=209; a 26-pixel icon is then drawn at 209+(31-26)/2=211. Owners that are not
        /// online get the row-colour mask over the icon.
        /// </summary>
        private void paintBuddyIcon(Graphics g, int y, Color rowBgColor, IBuddyIconOwner biOwner, out int leftEdge)
        {
            AlphaImage biImage = null;
            if(Preferences.INSTANCE.IsBuddyIconsEnabled)
                biImage = BuddyIconStore.GetBuddyIconImageSized(biOwner, _doubleRowHeight - 2);

            if (biImage == null)
                biImage = ImageSet.GetAlphaImage("big_" + biOwner.Service);

            leftEdge =  ListWidth - ListViewConstants.rowInsetRight - _doubleRowHeight + 1;
            int top = (_doubleRowHeight - biImage.Height) / 2 + y;
            int left = leftEdge + (ListWidth - leftEdge - biImage.Width) / 2;
            
            biImage.Draw(g, rowBgColor, left, top);
            if (!biOwner.IsOnline)
                maskRegion(g, rowBgColor, left, top, biImage.Width, biImage.Height);
        }
        #endregion
    }
}
