/*
 * Shows the contact's service emoticons as a scrollable grid and inserts the chosen one's text
 * into the chat screen. The constructor filters and sorts the emoticons, CreateEmoticonEntries
 * lays them into EmoticonEntry cells and sizes the content, and initBuffer makes an offscreen
 * bitmap as tall as that content, into which OnPaint draws all cells once. Each paint then copies
 * the buffer shifted by _clientYTop and highlights either the pressed cell or the keyboard
 * selection. The FlickController scrolls through MoveByY and the IFlickable properties; a tap,
 * Return or the Add soft key passes the entry's text to AddEmoticonText and pops this screen.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using Prireria.DotNetUtils;
using Prireria.JiveTalk.Domain;

namespace Prireria.JiveTalk.View
{
    public class EmoticonPicker : UserControl, IScreen, IFlickable
    {
        public const int MARGIN = 15;

        public static Color highlightColor = Color.FromArgb(222, 227, 231);

        private List<Emoticon> emoticons;
        private List<EmoticonEntry> entries;
        private Contact buddy;
        private ChatScreen chatScreen;
        private FlickController _flickController;

        /// <summary>
        /// emoteIndex is the keyboard selection and downIndex the cell under a press, or -1; both
        /// index entries.
        /// </summary>
        private int emoteIndex;
        private int downIndex;

        private int columns;

        /// <summary>
        /// Holds every cell rendered at content coordinates; needsRepaint marks that the cells have
        /// not yet been drawn into it.
        /// </summary>
        private Image _offscreen_buffer_img;
        private Graphics _offscreen_buffer;
        private bool needsRepaint;

        /// <summary>
        /// _totalClientHeight is the content height in pixels, and _clientYTop is the scroll
        /// offset, the content row shown at the view's top.
        /// </summary>
        int _visibleClientHeight;
        int _totalClientHeight;
        int _clientYTop;
        int _cellWidth;
        int _cellHeight;

        public EmoticonPicker(Contact buddy, ChatScreen chatScreen)
        {
            this.buddy = buddy;
            this.chatScreen = chatScreen;
            this.emoteIndex = 0;
            this.downIndex = -1;
            _flickController = new FlickController(this);

            // Layout is declared at 96 DPI so the control scales with the device's DPI.
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;

            emoticons = new List<Emoticon>();
            {
                EmoticonPack pack = Emoticons.GetEmoticonPack(buddy.Service);
                bool filterServiceEmoticons = Preferences.INSTANCE.IsChatUseServiceEmoticons;
                // When this preference is on, emoticons marked Hidden are left out.
                foreach (Emoticon e in pack.EmoticonsArray)
                {
                    if (filterServiceEmoticons && e.Hidden)
                        continue;
                    emoticons.Add(e);
                }
            }
            {
                // Sorted by name before layout, so grid order follows CompareEmoticons.
                Comparison<Emoticon> sort = CompareEmoticons;
                emoticons.Sort(sort);
            }

            CreateEmoticonEntries();
            this.SuspendLayout();

            // This must follow CreateEmoticonEntries, which resets the height. A margin is added
            // above and below, the result is raised to at least the working-area height, and
            // initBuffer sizes the bitmap from it.
            _totalClientHeight += DisplayUtils.scaleh(MARGIN) * 2;
            if (_totalClientHeight < Screen.PrimaryScreen.WorkingArea.Height)
                _totalClientHeight = Screen.PrimaryScreen.WorkingArea.Height;

            _visibleClientHeight = Screen.PrimaryScreen.WorkingArea.Height;

            initBuffer();

            Paint += new PaintEventHandler(flick_Paint);

            Resize += new EventHandler(flick_Resize);
            KeyDown += new KeyEventHandler(picker_KeyDown);

            _flickController.MouseClicked += new MouseClickedEventHandler(_flickController_MouseClicked);
            _flickController.MouseDown += new MouseEventHandler(_flickController_MouseDown);

            this.BackColor = Color.White;
            this.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            ResumeLayout(false);

            InitializeMenu();
            TextBoxContextMenu.InitScreen(this);
        }

        void _flickController_MouseDown(object sender, MouseEventArgs e)
        {
            // Adding _clientYTop turns a view coordinate into a content coordinate; a press
            // outside every cell stores -1, which clears the press highlight.
            downIndex = getSelectedEmoticon(e.X, e.Y + _clientYTop);
            Invalidate();
        }

        void _flickController_MouseClicked(object sender, MouseClickedEventArgs e)
        {
            // A click outside every cell does nothing and leaves the picker open.
            int entry = getSelectedEmoticon(e.X, e.Y + _clientYTop);

            if (entry != -1)
            {
                chatScreen.AddEmoticonText(entries[entry].Value);
                close();
            }
        }

        private int getSelectedEmoticon(int x, int y)
        {
            int index = 0;            
            // Linear scan; the first entry whose inclusive rectangle holds the point wins, so a
            // shared edge goes to the earlier cell.
            foreach (EmoticonEntry emote in entries)
            {
                if (emote.Contains(x, y))
                    return index;

                index++;
            }

            return -1;
        }

        protected override void OnResize(EventArgs e)
        {
            
            // Entries are rebuilt for the screen's width, the scroll range gets its margins and
            // floor again as in the constructor, and the buffer is rebuilt to match.
            needsRepaint = true;
            CreateEmoticonEntries();
            _totalClientHeight = Math.Max(_totalClientHeight + DisplayUtils.scaleh(MARGIN) * 2, Screen.PrimaryScreen.WorkingArea.Height);
            initBuffer();
            Invalidate();
            // base.OnResize raises Resize, so flick_Resize clamps the scroll offset only after the
            // height has been rebuilt.
            base.OnResize(e);
        }

        /// <summary>
        /// Left empty so the background is not erased before the buffer image is copied over the
        /// view.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            /*  nop   */
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // repaint any rendered emoticons
            if (needsRepaint)
            {
                // Cells are drawn into the buffer only after initBuffer; later paints just copy
                // it.
                foreach (EmoticonEntry emoticonEntry in entries)
                    emoticonEntry.DoPaint(_offscreen_buffer);
                needsRepaint = false;
            }

            // copy from the pre-rendered image
            e.Graphics.DrawImage(_offscreen_buffer_img, 0, -1 * _clientYTop);

            // A pressed cell gets the border plus the mask; otherwise the keyboard selection gets
            // only the border.
            if(downIndex != -1)
                entries[downIndex].DoHighlight(e.Graphics, _clientYTop);
            else
                entries[emoteIndex].DoHighlightSelected(e.Graphics, _clientYTop);

            _flickController.paintScrollBar(e.Graphics);
        }

        /**

         * In this picker, we need to scroll on on the bottom of 
         * the item when we are moving down and in addition to that,
         * we need to draw a label beside and the padding below that
         * screws up the calculation of the scrolling. Yay.
         */
        private void scrollOnHighlight()
        {
            // Works in content coordinates: with _clientYTop 0, a visible height of 268 and a
            // selected Bottom of 250, the padded bottom of 284 exceeds 268, so the view moves down
            // by 16; a cell whose Top lies above _clientYTop moves the view up to it instead.
            EmoticonEntry selected = entries[emoteIndex];
            
            int annotatedBottom = _clientYTop + _visibleClientHeight;
            //padding for the title...hopefully
            int titleBottom = selected.Bottom + 34;
            int itemTop = selected.Top;

            if (titleBottom > annotatedBottom)
                MoveByY(titleBottom - annotatedBottom);
            else if (_clientYTop > itemTop)
                MoveByY(itemTop - _clientYTop);
        }

        protected void CreateEmoticonEntries() 
        {
            this.entries = new List<EmoticonEntry>();
            SuspendLayout(); 

            int margin = DisplayUtils.scalew(MARGIN);
            int index = 0;
            
            // Both values are the same scaled 18; a cell is twice that in each direction.
            int cellContentHeight = DisplayUtils.scaleh(18);
            int scaledCellContentHeight = DisplayUtils.scaleh(18); 
            int cellContentWidth = scaledCellContentHeight * EmoticonEntry.CELL_WIDTH_MULTIPLIER; 
            
            // For example, a working width of 240 with a margin of 15 and a content height of 18
            // gives clientArea 210, cells 36 wide, 5 columns, a _cellWidth of 42 once the leftover
            // is spread, and a _cellHeight of 36.
            int clientArea = Screen.PrimaryScreen.WorkingArea.Width - margin * 2;
            this.columns = clientArea / cellContentWidth;
           
            _cellWidth   = clientArea / columns;
            _cellHeight  = cellContentHeight * EmoticonEntry.CELL_HEIGHT_MULTIPLIER;
            // The total height is rebuilt on each call, from the first row.
            _totalClientHeight = _cellHeight;

            int cellY         = 0 + margin;
            AlphaImage origImg;

            // Each emoticon takes the next column; reaching column 0 after the first entry starts
            // a new row and adds a row to the height.
            foreach (Emoticon emote in this.emoticons)
            {
                origImg = ImageSet.GetAlphaImage(emote.ImageName);
                origImg = origImg.ResizeByScale(); 
                int column = index % columns;
                int cellX      = _cellWidth * column + margin;
                // The image is centred horizontally by its own width but vertically by the fixed
                // content height, not by the image's height.
                int emotionX   = cellX + (_cellWidth - origImg.Width) / 2;

                if (column == 0 && index != 0)
                {
                    cellY += _cellHeight;
                    _totalClientHeight += _cellHeight;
                }
                int emotionY   = cellY + (_cellHeight - cellContentHeight) / 2;

                entries.Add(new EmoticonEntry(emotionX, emotionY, origImg, cellX, cellY, _cellWidth, _cellHeight, emote.Text));
                index++;
            }

            this.ResumeLayout();
        }

        public class EmoticonNameComparer: System.Collections.IComparer
        {
            /// <summary>
            /// Compares by Name without regard to case; arguments that are not Emoticon throw
            /// InvalidCastException.
            /// </summary>
            int System.Collections.IComparer.Compare(object o1, object o2)
            {
                return (new System.Collections.CaseInsensitiveComparer()).Compare(((Emoticon)o1).Name, ((Emoticon)o2).Name);
            }
        }

        private int CompareEmoticons(Emoticon e1, Emoticon e2)
        {
            // Culture-aware String.CompareTo on the two names.
            return e1.Name.CompareTo(e2.Name);
        }

        private void initBuffer()
        {
            if (_offscreen_buffer != null)
            {
                _offscreen_buffer.Dispose();
                _offscreen_buffer = null;
            }
            if (_offscreen_buffer_img != null)
            {
                _offscreen_buffer_img.Dispose();
                _offscreen_buffer_img = null;
            }
            // Sized to the whole content rather than the view, so scrolling only changes the
            // offset of the copy.
            _offscreen_buffer_img = new Bitmap(Screen.PrimaryScreen.WorkingArea.Width, TotalClientHeight);
            _offscreen_buffer = Graphics.FromImage(_offscreen_buffer_img);
            _offscreen_buffer.Clear(Color.White);
            needsRepaint = true;
        }

        // The arrows and Enter come to picker_KeyDown, as on the device, rather than moving the
        // focus.
        protected override bool IsInputKey(Keys keyData)
        {
            return true;
        }

        public void picker_KeyDown(Object sender, KeyEventArgs e) 
        {
            // Up and Down move by one full row of columns, and PageUp and PageDown do the same.
            switch (e.KeyCode)
            {
                case Keys.Return: 
                    chatScreen.AddEmoticonText(entries[emoteIndex].Value);
                    e.Handled = true;
                    close();
                    break;
                case Keys.Left:
                    updateEmoticonIndex(-1);
                    e.Handled = true;
                    break;
                case Keys.Right:
                    updateEmoticonIndex(1);
                    e.Handled = true;
                    break;
                case Keys.Down:
                case Keys.PageDown:
                    updateEmoticonIndex(columns);
                    e.Handled = true;
                    break;
                case Keys.Up:
                case Keys.PageUp:
                    updateEmoticonIndex(-1 * columns);
                    e.Handled = true;
                    break;
                case Keys.Home:
                    break;
                case Keys.End:
                    break;
            }
        }
        
        private void updateEmoticonIndex(int tabAmount)
        {
            // Moves the selection with wrap-around. With 5 columns and 12 entries (maxIndex 11,
            // last row holding columns 0 and 1): Up from 3 gives 11 - (5 - 2) = 8, the same column
            // one row higher; Up from 1 gives 11; Down from 8 gives 3; Left from 0 gives 11; Right
            // from 11 gives 0.
            int newEmoteIndex = emoteIndex + tabAmount;

            int maxIndex = entries.Count - 1;
            if (newEmoteIndex < 0)
            {
                // edge case, wrap on top 
                if (tabAmount == -1)
                {
                    // first element, select last on the list
                    newEmoteIndex = maxIndex;
                }
                else
                {
                    // left from very first element in the list
                    int column = emoteIndex % columns;
                    int lastColumn = maxIndex % columns;
                    if (column <= lastColumn)
                        newEmoteIndex = maxIndex - (lastColumn - column);
                    else
                        newEmoteIndex = maxIndex - (columns - (column - lastColumn));
                }
            }
            else if (newEmoteIndex > maxIndex) 
            {
                // edge case, wrap on bottom
                if (tabAmount == 1)
                {
                    // last element in the list, select first
                    newEmoteIndex = 0;
                }
                else
                {
                    // right from the very last element in the list
                    newEmoteIndex = emoteIndex % columns; 
                }
            }

            emoteIndex = newEmoteIndex;
            
            // Scrolls to keep the new selection visible, then repaints the highlight.
            scrollOnHighlight();
            this.Invalidate();
        }

        void DoCancel(Object sender, EventArgs e) 
        {
            close();
        }

        void DoAdd(Object sender, EventArgs e) 
        {
            chatScreen.AddEmoticonText(entries[emoteIndex].Value);
            close();
        }

        private void close()
        {
            // Pops this screen; Closing then pushes the chat screen back and disposes this
            // control.
            JTWindowManager.PopScreen(this);
        }

        private void flick_Resize(Object sender, EventArgs e)
        {
            //clamps offset as needed
            MoveByY(0);
        }

        private void flick_Paint(Object sender, PaintEventArgs e)
        {
            _flickController.paintScrollBar(e.Graphics);
        }

        public bool MoveByY(int changeInYOffset)
        {
            // Any scroll cancels the press highlight.
            downIndex = -1;
            // Calculate the new client Y
            int newClientYTop = _clientYTop;
            
            newClientYTop += changeInYOffset;

            // Asert the client Y top is within the proper range, given the 
            // amount visible in the window
            int totalClientHeight = TotalClientHeight;
            // Clamped to the range 0 to TotalClientHeight - Height, with the lower bound applied
            // last, so content shorter than the view pins the offset to 0. Example: total 500,
            // Height 268, offset 200 and change +100 give 300, which is capped to 232.
            newClientYTop = Math.Min(totalClientHeight - this.Height, newClientYTop);
            newClientYTop = Math.Max(0, newClientYTop);

            // Determine the change in the offset
            int offsetDelta = newClientYTop - _clientYTop;

            // If the offset changed, redraw the view at the new offset
            if (offsetDelta != 0)
            {
                _clientYTop = newClientYTop;
                Invalidate();
            }

            // Always reports true, even when clamping left the offset unchanged.
            return true;
        }
        #region IFlickable Members

        public Rectangle ActiveNonFlickRegion
        {
            get { return new Rectangle(0, 0, 0, 0); }
        }

        public int TotalClientHeight
        {
            get
            {
                return _totalClientHeight;
            }
        }

        public int VisibleClientHeight
        {
            // Reports the control's height, the bound MoveByY clamps against, whereas
            // scrollOnHighlight uses the working-area height stored in _visibleClientHeight.
            get { return this.Height; }
        }

        public int ClientYTop
        {
            get
            {
                return _clientYTop;
            }
        }
        #endregion

        #region IScreen members
        private void InitializeMenu()
        {
            _menuItemCancel = new ScreenMenuItem("Cancel", new EventHandler(this.DoCancel));
            _menuItemAdd    = new ScreenMenuItem("Add", new EventHandler(this.DoAdd));
        }

        public Control UIComponent
        {
            get
            {
                return this;                
            }
        }

        public List<MenuItem> RightSoftKeyMenuItems
        {
            get
            {
                // A new list is built on each read, holding only Cancel.
                return new List<MenuItem>(new MenuItem[] {_menuItemCancel});
            }
        }

        public ScreenMenuItem LeftSoftKeyMenuItem
        {
            get
            {
                return _menuItemAdd;
            }
        }

        public string Title
        {
            get
            {
                return "Emoteicons";
            }
        }

        public void Activated()
        {
        }

        public void Deactivated()
        {
        }

        /// <summary>
        /// Hands the display back to the chat screen and releases this picker's resources, then
        /// allows the close.
        /// </summary>
        public bool Closing()
        {
            JTWindowManager.PushScreen(chatScreen, true);
            Dispose();
            return true;
        }


        public void Closed()
        {
            
        }

        private TitleChangedEventHandler _titleChangedHandlers;
        public event TitleChangedEventHandler TitleChanged
        {
            // Synchronized accessors lock on this instance while delegates are combined or
            // removed.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                _titleChangedHandlers = (TitleChangedEventHandler)System.Delegate.Combine(_titleChangedHandlers, value);
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                _titleChangedHandlers = (TitleChangedEventHandler)System.Delegate.Remove(_titleChangedHandlers, value);
            }
        }

        private MenuChangedEventHandler _menuChangedHandlers;
        public event MenuChangedEventHandler MenuChanged
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                _menuChangedHandlers = (MenuChangedEventHandler)System.Delegate.Combine(_menuChangedHandlers, value);
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                _menuChangedHandlers = (MenuChangedEventHandler)System.Delegate.Remove(_menuChangedHandlers, value);
            }
        }

        private ScreenMenuItem _menuItemCancel;
        private ScreenMenuItem _menuItemAdd;
        #endregion
        #region Windows Form Designer generated code
        private System.ComponentModel.IContainer components = null;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Releases the offscreen Graphics and its bitmap, which Closing reaches through
            // Dispose.
            if (disposing && _offscreen_buffer != null)
            {
                _offscreen_buffer.Dispose();
                _offscreen_buffer_img.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
        }
        #endregion
    }
}
