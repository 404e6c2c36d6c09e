/*
 * Provides a scrollable, flick-driven list control for Windows CE, plus two helper types.
 * StatusRow is a sortable, XML-serialisable status entry; SelectionEventArgs tells handlers how a
 * selection happened. ListView paints rows from an IListModel into an offscreen bitmap twice its
 * height, and marks the visible window inside it with a buffer top row and a pixel offset. Each
 * paint copies that window to the screen. Scrolling within the buffer only moves the offset;
 * otherwise a new top row is chosen. After each paint, recenter moves the buffer around the
 * window, so the next paint reuses overlapping pixels and repaints only the rest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using Microsoft.WindowsCE.Forms;

using Prireria.DotNetUtils;
using Prireria.JiveTalk.Domain;

namespace Prireria.JiveTalk.View
{
    /// <summary>
    /// One entry of a status list, in one of three kinds set by the factory methods: a standard
    /// status, an editable custom message, or the "New Custom Message..." placeholder (_new).
    /// Equality and hashing use all four fields; ordering uses mode, placeholder flag and message.
    /// </summary>
    public class StatusRow : IComparable
    {
        private Mode _mode;
        private string _message;
        private bool _new = false;
        private bool _custom = false;
        
        public Mode Mode
        {
            get { return _mode; }
        }
        /// <summary>
        /// The placeholder shows fixed text, a row without a message shows its mode's display name,
        /// and any other row shows its message.
        /// </summary>
        public string DisplayText
        {
            get
            {
                if (_new)
                {
                    return "New Custom Message...";
                }
                else if (_message == null)
                {
                    return Resource.ConvertToModeDisplay(_mode);
                }
                else
                {
                    return _message;
                }
            }
        }
        public string CustomMessage
        {
            get { if (_new) { return null; } else { return _message; } }
            // Writes are ignored unless the row is a custom one, so standard and placeholder rows
            // keep their text.
            set { if (!_custom) { return; } _message = value; }
        }
        public bool IsNew
        {
            get { return _new; }
        }
        public bool IsCustomMessage
        {
            get { return _custom; }
        }
        internal static StatusRow NewStandardStatus(Mode mode, string msg)
        {
            return new StatusRow(false, false, mode, msg);
        }
        internal static StatusRow NewCustomStatus(Mode mode, string msg)
        {
            return new StatusRow(false, true, mode, msg);
        }
        internal static StatusRow NewCreateNewStatus(Mode mode)
        {
            return new StatusRow(true, false, mode, null);
        }
        internal StatusRow(bool isNew, bool custom, Mode mode, string messageText)
        {
            _mode = mode;
            _custom = custom;
            _new = isNew;
            _message = messageText;
        }

        public override string ToString()
        {
            return Resource.ConvertToModeDisplay(Mode) + " - " + DisplayText;
        }
        /// <summary>
        /// Serialises DisplayText, not the raw message, so a row with no message is written with
        /// its mode's display name as msg. The text goes through TextUtil.EscapeForXML so quotes
        /// and markup characters stay inside the attribute.
        /// </summary>
        internal static StringBuilder ToXml(StatusRow row)
        {
            StringBuilder  xml = new StringBuilder();
            xml.Append("<status ");
            xml.Append("mode=\"").Append(Resource.ConvertToStringMode(row.Mode)).Append("\" ");
            xml.Append("msg=\"").Append(TextUtil.EscapeForXML(row.DisplayText)).Append("\"/>");
            
            return xml;
        }
        /// <summary>
        /// Reads one status element and consumes input through its end tag. Every row read back is
        /// a custom row, whatever kind was written.
        /// </summary>
        internal static StatusRow FromXml(System.Xml.XmlTextReader reader)
        {
            Parser.requireElement(reader, System.Xml.XmlNodeType.Element, "status");
            Mode mode = Resource.ConvertToIntMode(reader.GetAttribute("mode"));
            string msg = reader.GetAttribute("msg");
            Parser.readTextToEndElement(reader, "status");
            return new StatusRow(false, true, mode, msg);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is StatusRow))
            {
                return false;
            }
            else
            {
                StatusRow that = (StatusRow)obj;
                return this._mode == that._mode && this._new == that._new && this._custom == that._custom && string.Equals(this._message, that._message);
            }
        }

        public override int GetHashCode()
        {
            // Combines the same fields Equals compares, so equal rows hash alike; a null message
            // adds 0.
            return 29 * (int)this._mode + (this._new ? 5 : 0) + (this._custom ? 17 : 0) + 37 * (this._message == null ? 0 : this._message.GetHashCode());
        }

        /// <summary>
        /// Sorts by mode order from Resource.CompareMode, then puts the placeholder after the other
        /// rows of the same mode, then orders by message with string.Compare, where null comes
        /// first. A non-StatusRow argument always compares as -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is StatusRow))
            {
                return -1;
            }
            else
            {
                StatusRow that = (StatusRow)obj;
                int cmode = Resource.CompareMode(this.Mode, that.Mode);
                if (cmode != 0)
                {
                    return cmode;
                }
                else if (this.IsNew != that.IsNew)
                {
                    return this.IsNew ? 1 : -1;
                }
                else
                {
                    return string.Compare(this._message, that._message);
                }
            }
        }
    }
    /// <summary>
    /// Carries the index selected before the event, plus its source. A mouse click also records how
    /// long the press lasted; a key press does not. Each factory sets exactly one of the two source
    /// flags.
    /// </summary>
    public class SelectionEventArgs : EventArgs
    {
        private int _previousSelection;
        private bool _buttonPress = false;
        private bool _mouseClick = false;
        public int _downDuration = 0;
        
        public int PreviousSelectedIndex
        {
            get { return _previousSelection; }
        }
        public bool IsButtonPress
        {
            get { return _buttonPress; }
        }
        public bool IsMouseClick
        {
            get { return _mouseClick; }
        }
        public int MouseDownDuration
        {
            get { return _downDuration; }
        }
        public SelectionEventArgs(int previous)
        {
            _previousSelection = previous;
        }
        public static SelectionEventArgs FromMouseClick(int previous, int duration)
        {
            return new SelectionEventArgs(previous) { _mouseClick = true, _downDuration = duration };
        }
        public static SelectionEventArgs FromButtonPress(int previous)
        {
            return new SelectionEventArgs(previous) { _buttonPress = true };
        }
    }
    /// <summary>
    /// Implements IFlickable so a FlickController can scroll it through MoveByY and read its
    /// heights and top position as pixel values in whole-list coordinates.
    /// </summary>
    public class ListView : UserControl, IDisposable, IFlickable
    {
        public event SelectionChangedEventHandler SelectionChangedEvent;
        public event SelectionFiredEventHandler SelectionFiredEvent;
        public event DeleteFiredEventHandler DeleteFiredEvent;
        private int selectedIndex = -1; // selectedIndex = -1 indicates that nothing is selected)
        //after "recenter: target variables == current variables
        private int firstRowInBufferCurrent = -1; //which row is drawn on the top of the list view
        private int lastRowInBufferCurrent = -1; //which row is drawn on the bottom of the list view
        /// <summary>
        /// Target values are what the next paint should draw: the row at the top of the offscreen
        /// buffer and, with _topOffset, where the visible window sits. paintListOffScreen copies
        /// them into the Current fields, which describe what the buffer now holds.
        /// </summary>
        private int firstRowInBufferTarget;
        private int lastRowInBufferTarget;
        private int firstWholeRowInView; //top view row that is seen on screen
        private int lastWholeRowInView; //bottom view row that is seen on screen
        /// <summary>
        /// Row drawn highlighted in the buffer, or -1. paintListOffScreen compares it with
        /// selectedIndex to repaint only the rows whose highlight changed.
        /// </summary>
        private int selectedRowInBufferCurrent = -1;
        /// <summary>
        /// Buffer y just below the last painted row. On screen, the space from here down to the
        /// view bottom is filled with the background colour.
        /// </summary>
        private int lastPaintedYPositionInBuffer = 0;
        /// <summary>
        /// Twice the control height, set in initBuffer; recenter splits the spare height above and
        /// below the view.
        /// </summary>
        private int offscreen_buffer_height;
        private int _topOffset = 0; // how past the top of the first item is shown
        private int mouseDownRow = -1; // which row the mouse is down on, -1 for none
        private IListModel model;
        private Bitmap offscreen_buffer_img = null;
        private Graphics offscreen_buffer = null;
        /// <summary>
        /// Graphics over a solid black bitmap that DoPaintListView alpha-blends onto a pressed row.
        /// </summary>
        private Bitmap row_mouse_down_mask_img = null;
        private Graphics row_mouse_down_mask = null;

        /// <summary>
        /// Total height of all rows, absolute y of the view top, and how much of the view the list
        /// actually fills. reposition keeps the last two current.
        /// </summary>
        private float _totalClientHeight;
        private float _clientYTop;
        private float _visibleClientHeight;

        /// <summary>
        /// Supplies the mouse down and click events, reports whether a flick is moving or sliding,
        /// and paints the scroll bar.
        /// </summary>
        private FlickController _flickController;

        /// <summary>
        /// modelChanged runs once before subscribing, so the total height and view are set up from
        /// the initial model.
        /// </summary>
        public ListView(IListModel model)
        {
            this.model = model;
            modelChanged(model, new EventArgs());
            this.model.StateChangedEvent += new ListModelStateChangedEventHandler(modelChanged);

            _flickController = new FlickController(this);
            _flickController.MouseDown += new MouseEventHandler(mouseDown);
            _flickController.MouseClicked += new MouseClickedEventHandler(mouseClicked);
        }
        /// <summary>
        /// Scrolls by a pixel delta; a positive delta moves further down the list.
        /// </summary>
        public bool MoveByY(int changeInYOffset)
        {
            return doMoveByY(changeInYOffset);
        }
        public Rectangle ActiveNonFlickRegion
        {
            get { return new Rectangle(0,0,0,0);  }
        }
        public Control UIComponent
        {
            get { return this; }
        }

        public int TotalClientHeight
        {
            get { return (int)_totalClientHeight; }
        }
        public int VisibleClientHeight
        {
            get { return (int)_visibleClientHeight; }
        }
        public int ClientYTop
        {
            get { return (int)_clientYTop; }
        }

        /// <summary>
        /// Recomputes the total height and pulls the selection back to the last row if rows were
        /// removed (to -1 for an empty model). Moves the view to the last page if its first row no
        /// longer exists, then forces a full repaint.
        /// </summary>
        private void modelChanged(object sender, EventArgs args)
        {
            int newHeight = cumulativeHeight(0, model.Size - 1);
            if (newHeight != _totalClientHeight)
            {
                _totalClientHeight = newHeight;
            }

            if (selectedIndex > model.Size - 1)
                SetSelectedIndex(model.Size - 1);

            if (firstWholeRowInView > model.Size - 1)
            {
                // onePageUp(Size - 1) is the first row of a page that ends on the last row.
                reposition(onePageUp(model.Size - 1), 0);
            }

            invalidateBuffer();
            this.Invalidate();
        }

        /// <summary>
        /// Discards the buffered rows so the next paint draws the new model from scratch.
        /// </summary>
        public void setModel(IListModel model)
        {
            this.model = model;
            invalidateBuffer();
        }
        public void invalidateBuffer()
        {
            // this invalidates buffered view so that next paint will start
            // from recomputation
            firstRowInBufferCurrent = -1;
            lastRowInBufferCurrent = -1;
            // recenter re-derives the buffer top row from the current view position, which also
            // updates _clientYTop and the visible height.
            recenter();
        }

        /// <summary>
        /// Does nothing until the control has a parent. Rebuilds the offscreen bitmap at the
        /// current width and twice the current height, disposing the old Graphics before its
        /// bitmap.
        /// </summary>
        public void initBuffer()
        {
            if (this.Parent == null)
            {
                return;
            }

            this.offscreen_buffer_height = this.Height * 2;
            if (offscreen_buffer != null)
            {
                offscreen_buffer.Dispose();
                offscreen_buffer = null;
            }
            if (offscreen_buffer_img != null)
            {
                offscreen_buffer_img.Dispose();
                offscreen_buffer_img = null;
            }

            offscreen_buffer_img = new Bitmap(this.Width, offscreen_buffer_height);
            offscreen_buffer = Graphics.FromImage(offscreen_buffer_img);

            // The mask is created once. Its width is the longer screen side, so it covers the
            // control in either orientation; its height is renderer 0's MaxRowHeight.
            if (row_mouse_down_mask_img == null)
            {
                Size screenSize = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Size;
                row_mouse_down_mask_img = new Bitmap(Math.Max(screenSize.Width, screenSize.Height), model.GetRenderer(0).MaxRowHeight);
                row_mouse_down_mask = Graphics.FromImage(row_mouse_down_mask_img);
                row_mouse_down_mask.FillRectangle(NativeResources.SolidBrush(Color.Black), new Rectangle(0, 0, row_mouse_down_mask_img.Width, row_mouse_down_mask_img.Height));
            }

            invalidateBuffer();

            // Gives a freshly shown non-empty list a selection on row 0.
            if (selectedIndex == -1 && model.Size > 0)
                SetSelectedIndex(0);
        }

        public object SelectedItem
        {
            get { return selectedIndex == -1 ? null : model.GetItem(selectedIndex); }
        }
        public int SelectedIndex
        {
            get { return selectedIndex; }
        }
        /// <summary>
        /// Clears any pressed row and scrolls so the new row is fully visible. Raises
        /// SelectionChangedEvent only when the index actually changed, then requests a repaint.
        /// </summary>
        public void SetSelectedIndex(int newIndex)
        {
            int oldIndex = selectedIndex;
            mouseDownRow = -1;

            if (!(newIndex < model.Size))
            {
                Log.error("SetSelectedIndex, Index out of bounds, " + newIndex + ">=" + model.Size);
            }

            selectedIndex = newIndex;

            if (firstWholeRowInView > selectedIndex)
            {
                //if top item > selectedIndex, (new selection item is above where we view)
                //then move atthe top of the screen. ie. first view= selected item
                reposition(Math.Max(0, selectedIndex), 0);
            }
            else if (selectedIndex > lastWholeRowInView)
            {
                //moving down, need to move the first view down
                //1-page-up moves selectedIndex to lastView, we must subtract the excess
                int firstView = Math.Max(0, onePageUp(selectedIndex));
                // Example with Height 100 and 30-pixel rows, selecting row 10: three rows fit
                // backwards, so firstView is 8. Rows 7..10 total 120, and the offset of 20 is
                // positive, so the view starts 20 pixels into row 7 and row 10's bottom lands
                // exactly on the view bottom.
                int offset;
                if (firstView == 0)
                    offset = 0;
                else
                {
                    offset = cumulativeHeight(firstView - 1, selectedIndex) - this.Height;
                    if (offset > 0)
                        firstView--;
                }
                reposition(firstView, offset);
            }
            if (oldIndex != selectedIndex && SelectionChangedEvent != null)
                SelectionChangedEvent(this, new SelectionEventArgs(oldIndex));
            Invalidate();
        }
        /// <summary>
        /// Moves the buffer so the current view sits roughly in its middle, clamped at the list's
        /// top and bottom, then rounds the buffer top down to a row start. Example with Height 100,
        /// buffer 200, 20-pixel rows and view top at y 500: topY is 450 and 22 whole rows fit above
        /// it. The buffer therefore starts at row 22 (y 440), and the view sits at offset 60.
        /// </summary>
        private void recenter()
        {
            int first = firstRowInBufferTarget;
            int top = _topOffset;

            // firstY is the absolute y of the view top in the whole list.
            int firstY = first > 0 ? cumulativeHeight(0, first - 1) : 0;
            firstY += top;
            int topY = firstY - (offscreen_buffer_height - this.Height) / 2;
            if (topY < 0)
            {
                topY = 0;
            }
            int bottomY = firstY + offscreen_buffer_height;
            // Near the end, the buffer bottom is pulled back to one maximum row height past the
            // list end, and topY is recomputed without going below 0.
            int maxY = (int)_totalClientHeight + model.GetRenderer(0).MaxRowHeight;
            if (bottomY >= maxY)
            {
                bottomY = maxY;
                topY = Math.Max(0, bottomY - offscreen_buffer_height);
            }

            // recenter and repaint
            first = rowsInDistanceFromIndex(topY, 0, true);
            // first is the count of whole rows above topY, i.e. the index of the row containing
            // it. top becomes the view's distance from that row's start.
            top = firstY;
            if (first > 0)
            {
                top -= cumulativeHeight(0, first - 1);
            }

            reposition(first, top);
        }

        /// <summary>
        /// Only records the new buffer top row and view offset and updates the client values;
        /// nothing is drawn until the next paint.
        /// </summary>
        private void reposition(int newFirstVisibleRow, int newOffsetY)
        {
            this.firstRowInBufferTarget = newFirstVisibleRow;
            _topOffset = newOffsetY;
            IListRowRenderer renderer = model.GetRenderer(0);
            if (firstRowInBufferTarget == 0)
                _clientYTop = _topOffset;
            else
                _clientYTop = _topOffset + cumulativeHeight(0, firstRowInBufferTarget - 1);

            // Near the end of the list the view is only partly filled, so the visible height is
            // what remains below _clientYTop.
            _visibleClientHeight = Math.Min((float)Height, _totalClientHeight - _clientYTop);
        }

        /// <summary>
        /// Counts rows, starting at index and stepping forward or backward, whose summed heights
        /// stay within distanceY; the row that would overflow is not counted. Example: 20-pixel
        /// rows and distanceY 50 give 2. Counting stops at either end of the model.
        /// </summary>
        private int rowsInDistanceFromIndex(int distanceY, int index, bool forward)
        {
            int rows = 0;
            int totalHeight = 0;
            while (index >= 0 && index < model.Size)
            {
                totalHeight += model.GetRenderer(index).GetRowHeight(index);
                if (totalHeight > distanceY)
                {
                    break;
                }
                rows++;
                if (forward) index++;
                else index--;
            }
            return rows;
        }
        /// <summary>
        /// Sums row heights from start to end inclusive. Renderer 0 may supply the total directly;
        /// a result of -1 falls back to adding each row's height. In the fallback, an end below
        /// start gives 0.
        /// </summary>
        private int cumulativeHeight(int start, int end) //(inclusive)
        {
            int height = model.GetRenderer(0).CalculateCumulativeHeight(start, end);
            if (height == -1)
            {
                height = 0;
                for (int i = start; i <= end; i++)
                {
                    height += model.GetRenderer(i).GetRowHeight(i);
                }
            }
            return height;
        }

        /// <summary>
        /// Returns the first row of a page whose last whole row is index. Example with Height 100
        /// and 20-pixel rows, index 10: five rows fit, so the result is 6.
        /// </summary>
        public int onePageUp(int index)
        {
            return index - rowsInDistanceFromIndex(this.Height, index, false) + 1;
        }

        /// <summary>
        /// Example with the same rows: from index 10 five rows fit, so the last row shown is 14.
        /// </summary>
        public int onePageDown(int index)
        {
            // return index of last element to be shown with PgDown on index
            return index + rowsInDistanceFromIndex(this.Height, index, true) - 1;
        }

        /// <summary>
        /// Brings the buffer up to date with the target position in three steps. First it copies
        /// the pixels of rows shared by the old and new buffer ranges to their new place. Then it
        /// paints rows that weren't in the buffer and rows whose highlight changed. Finally it
        /// updates the view bounds and the Current fields.
        /// </summary>
        protected void paintListOffScreen()
        {
            Region clipRegion = new Region(new Rectangle(0, 0, this.Width, offscreen_buffer_height));
            offscreen_buffer.Clip = clipRegion;

            // Last row that fits wholly in the buffer from the new top row; used only to find the
            // overlap with the rows already drawn.
            int newLastRowInBufferTarget = firstRowInBufferTarget + rowsInDistanceFromIndex(offscreen_buffer_height, firstRowInBufferTarget, true) - 1;
            int firstOverlappedRow, lastOverlappedRow;
            DisplayUtils.CalculateOverlappedRows(this.firstRowInBufferCurrent, lastRowInBufferCurrent, firstRowInBufferTarget, newLastRowInBufferTarget, out firstOverlappedRow, out lastOverlappedRow);
            // When CalculateOverlappedRows finds an overlap (-1 means none) and the top row moved,
            // the shared rows are copied within the same bitmap from their old y to their new y
            // instead of being repainted.
            if (firstOverlappedRow != -1 && firstRowInBufferCurrent != firstRowInBufferTarget)
            {
                int overlappedHeight = cumulativeHeight(firstOverlappedRow, lastOverlappedRow);
                offscreen_buffer.DrawImage(offscreen_buffer_img,
                    new Rectangle(0, cumulativeHeight(firstRowInBufferTarget, firstOverlappedRow - 1), this.Width, overlappedHeight),
                    new Rectangle(0, cumulativeHeight(firstRowInBufferCurrent, firstOverlappedRow - 1), this.Width, overlappedHeight),
                    GraphicsUnit.Pixel);
            }

            bool seen = false;
            int yTarget = 0;
            for (int i = firstRowInBufferTarget; i < model.Size; i++)
            {
                int h = model.GetRenderer(i).GetRowHeight(i);
                // Rows are drawn only if they fit wholly in the buffer.
                if (yTarget + h > offscreen_buffer_height)
                {
                    break;
                }

                // Rows inside the copied overlap keep their pixels unless their highlight has to
                // change.
                if (i > lastOverlappedRow || i < firstOverlappedRow)
                {
                    paintRow(offscreen_buffer, i, yTarget, selectedIndex == i);
                }
                else if (i == selectedRowInBufferCurrent && i != this.selectedIndex)
                { // unhighlight previously highlighted row if not same as current
                    paintRow(offscreen_buffer, i, yTarget, false);
                }
                else if (i != selectedRowInBufferCurrent && i == this.selectedIndex)
                { // highlight newly selected row if did not use to be selected
                    paintRow(offscreen_buffer, i, yTarget, true);
                }

                // The first row whose top is at or below the view top becomes firstWholeRowInView.
                // lastWholeRowInView ends up as the last row whose bottom is within the view.
                if (!seen && yTarget >= _topOffset)
                {
                    firstWholeRowInView = i;
                    seen = true;
                }

                yTarget = yTarget + h;

                if (yTarget <= (this.Height + _topOffset))
                    lastWholeRowInView = i;

                lastRowInBufferTarget = i;
            }

            // When the list ends inside the view, the rest of the buffer is cleared to the
            // background colour so rows left from an earlier paint don't show through.
            lastPaintedYPositionInBuffer = yTarget;

            // fill rest with blank
            if (yTarget <= (_topOffset + this.Height))
            {
                offscreen_buffer.Clip = clipRegion;
                offscreen_buffer.FillRectangle(NativeResources.SolidBrush(ListViewConstants.bgcolor), 0, yTarget,
                    this.Width, offscreen_buffer_height - yTarget);
            }

            // update buffer variables
            firstRowInBufferCurrent = firstRowInBufferTarget;
            lastRowInBufferCurrent = lastRowInBufferTarget;
            // selectedRowInBufferCurrent records the highlight only if the selected row was drawn
            // in this buffer.
            if (selectedIndex >= firstRowInBufferTarget && selectedIndex <= lastRowInBufferTarget)
            {
                selectedRowInBufferCurrent = selectedIndex;
            }
            else
            {
                selectedRowInBufferCurrent = -1;
            }
        }

        /// <summary>
        /// Uses the bounds computed by the last paint, so it reflects the screen as last drawn.
        /// </summary>
        public bool IsVisible(int row)
        {
            return row >= firstWholeRowInView && row <= lastWholeRowInView;
        }

        /// <summary>
        /// Clips to the row's band so the renderer's drawing stays within that row.
        /// </summary>
        private void paintRow(Graphics graphics, int row, int y, bool selected)
        {
            IListRowRenderer renderer = model.GetRenderer(row);

            // Set up the clipping.
            graphics.Clip = new Region(new Rectangle(0, y, this.Width, renderer.GetRowHeight(row)));

            // Paint the row.
            renderer.PaintRow(graphics, row, y, this.Width, selected, model.GetItem(row));
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Bypassing the paintbackground routine is done as an optimization
            // technique against the .Net client framework.  This change will
            // prevent the background from first filling with the background
            // color before executing the OnPaint event.
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            DoPaintListView(e);
        }

        /// <summary>
        /// Each paint updates the offscreen buffer, copies the window at -_topOffset, overlays the
        /// press feedback and scroll bar, then re-centres the buffer for the next paint. Any
        /// exception is logged rather than thrown out of the paint.
        /// </summary>
        internal void DoPaintListView(PaintEventArgs e)
        {
            try
            {
                // what we get..
                Graphics graphics = e.Graphics;
                int clipTop = e.ClipRectangle.Top;

                // While the flick controller reports movement that isn't sliding, drawing goes
                // straight to the screen. Otherwise it is composed in ScreenDoubleBuffer and
                // copied in one step.
                bool useDblBuffer = (!_flickController.IsMoving || _flickController.IsSliding);

                    model.BeforeDisplay();
                    paintListOffScreen();
                    
                Graphics g;
                if (useDblBuffer)
                {
                    g = ScreenDoubleBuffer.Graphics;
                    g.Clip = new Region(e.ClipRectangle);
                }
                else
                {
                    g = graphics;
                }
                
                g.DrawImage(offscreen_buffer_img, 0, -1 * _topOffset);

                    // fill rest with blank
                    if (lastPaintedYPositionInBuffer < (_topOffset + this.Height))
                    {
                        g.FillRectangle(NativeResources.SolidBrush(ListViewConstants.bgcolor),
                            new Rectangle(0, lastPaintedYPositionInBuffer - _topOffset,
                            this.Width, this.Height - lastPaintedYPositionInBuffer + _topOffset));
                    }

                    // Press feedback shows only while a row other than the selected one is held.
                    bool mouseTrackingSelect = mouseDownRow != -1 && mouseDownRow != selectedIndex;
                    // while another row is pressed, the selected row is drawn without highlight
                    bool selectedIndexVisible = mouseTrackingSelect && selectedIndex >= firstRowInBufferTarget && selectedIndex <= lastRowInBufferTarget;
                    // The selected row is redrawn unhighlighted straight onto the target, over the
                    // highlighted copy from the buffer.
                    if (selectedIndexVisible)
                    {
                        paintRow(g, selectedIndex, cumulativeHeight(firstRowInBufferTarget, selectedIndex - 1) - _topOffset, false);
                    }

                    if (mouseTrackingSelect)
                    {
                        int pressedRowY = cumulativeHeight(firstRowInBufferTarget, mouseDownRow - 1) - _topOffset;
                        int pressedRowHeight = model.GetRenderer(mouseDownRow).GetRowHeight(mouseDownRow);

                        g.Clip = new Region(new Rectangle(0, pressedRowY, this.Width, pressedRowHeight));
                        // Darkens the pressed row by blending the black mask over it with
                        // ImageUtils.AlphaMask.
                        ImageUtils.AlphaMask(g, (byte)68, row_mouse_down_mask, 0, pressedRowY, this.Width, pressedRowHeight);
                    }

                g.Clip = new Region(new Rectangle(0, 0, this.Width, this.Height));
                bool scrollDirty = _flickController.paintScrollBar(g);

                if (useDblBuffer)
                {
                    graphics.Clip = new Region(e.ClipRectangle);
                    graphics.DrawImage(ScreenDoubleBuffer.Image, 0, 0);
                }

                // Re-centring after the copy means a changed target is redrawn, mostly by copying,
                // on the next paint. It is skipped when paintScrollBar returns true.
                if (!scrollDirty)
                    recenter();
            }
            catch (Exception exc)
            {
                Log.error("List View Paint Error", exc);
            }
        }
        private bool shouldPaintScroll()
        {
            return _flickController.IsMoving;
        }
        /// <summary>
        /// Both size and parent feed the buffer dimensions, so either change rebuilds the buffer
        /// through resetUI.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            resetUI();
            base.OnResize(e);
        }
        private void resetUI()
        {
            this.invalidateBuffer();
            this.initBuffer();
        }
        protected override void OnParentChanged(EventArgs e)
        {
            resetUI();
            base.OnParentChanged(e);
        }

        /// <summary>
        /// Returns false when the move reaches the top or bottom of the list and is clamped there,
        /// true otherwise. Any pressed row is dropped first.
        /// </summary>
        private bool doMoveByY(int changeInYOffset)
        {
            mouseDownRow = -1;
            int newTopOffset = _topOffset + changeInYOffset;
            int newBottomOffset = newTopOffset + Height;

            // if new clientY intersects with target buffer, just change vertical offset
            if (newTopOffset >= 0 && (_clientYTop - _topOffset + newTopOffset) > 0 && newBottomOffset < offscreen_buffer_height
                && (_clientYTop - _topOffset + newBottomOffset) < _totalClientHeight)
            {
                reposition(firstRowInBufferTarget, newTopOffset);
                this.Invalidate();
                return true;

            }
            else
            {
                // Outside the buffer, a new top row and offset are computed; an offset past the
                // buffer top is turned into whole rows plus a remainder.
                bool scroll = true;
                int newFirstVisibleRow;
                if (newTopOffset > 0)
                {
                    // How much height is left at the bottom?
                    int yleft = cumulativeHeight(firstRowInBufferTarget, model.Size - 1) - newTopOffset;
                    // Bottom clamp example with Height 100, 30-pixel rows and 20 rows: three rows
                    // fit backwards, so newFirstVisibleRow is 17. 90 - 100 = -10 is negative, so
                    // row 16 becomes first with offset 20, and row 19 ends at the view bottom.
                    if (yleft <= this.Height)
                    {   // Less than window height left at bottom => bottom of the list view
                        newFirstVisibleRow = this.model.Size - rowsInDistanceFromIndex(Height, this.model.Size - 1, false);
                        if (newFirstVisibleRow == 0)
                        {
                            newTopOffset = 0;
                        }
                        else
                        {
                            newTopOffset = cumulativeHeight(newFirstVisibleRow, model.Size - 1) - Height;
                            if (newTopOffset < 0)
                            {
                                newFirstVisibleRow--;
                                newTopOffset += model.GetRenderer(newFirstVisibleRow).GetRowHeight(newFirstVisibleRow);
                            }
                        }
                        scroll = false;
                    }
                    else
                    {    // delta has scrolled us further down in list
                         // determine the first visible row and adjust TopOffset to accomodate for any
                         // blank space left between buffer top and the top of first complete row.
                        newFirstVisibleRow = firstRowInBufferTarget + rowsInDistanceFromIndex(newTopOffset, firstRowInBufferTarget, true);
                        if (newFirstVisibleRow > firstRowInBufferTarget)
                            newTopOffset -= cumulativeHeight(firstRowInBufferTarget, newFirstVisibleRow - 1); // adjust vertical offset
                    }
                }
                else
                {
                    // How much height is left at the top?
                    int yleft = (firstRowInBufferTarget == 0 ? 0 : cumulativeHeight(0, firstRowInBufferTarget - 1)) + newTopOffset;
                    // yleft is the absolute y of the new view top. A positive value is split into
                    // whole rows from the list top plus the remainder within the next row.
                    if (yleft > 0)
                    {
                        newFirstVisibleRow = rowsInDistanceFromIndex(yleft, 0, true);
                        newTopOffset = yleft;
                        if (newFirstVisibleRow != 0)
                        {
                            newTopOffset -= cumulativeHeight(0, newFirstVisibleRow - 1);
                        }
                    }
                    else
                    {    // top of list view
                        newFirstVisibleRow = 0;
                        newTopOffset = 0;
                        scroll = false;
                    }
                }

                reposition(newFirstVisibleRow, newTopOffset);
                Invalidate();
                return scroll;
            }
        }

        /// <summary>
        /// A press while the list is still moving only stops tracking. Pressing the selected row,
        /// or below the last row, gives no feedback. Any other row is tracked, and ScreenAnimator
        /// is handed shouldPaintMouseDownAnimation, which turns false once mouseDownRow is cleared.
        /// </summary>
        protected void mouseDown(object sender, MouseEventArgs e)
        {
            if (_flickController.IsMoving)
            {
                mouseDownRow = -1;
                return;
            }

            int row = calculateRow(new Point(e.X, e.Y));

            if (row == -1 || row == selectedIndex)
            {
                mouseDownRow = -1;
            }
            else
            {
                mouseDownRow = row;
                ScreenAnimator.Animate(new ShouldAnimate(shouldPaintMouseDownAnimation), this, 50);
            }
        }
        private bool shouldPaintMouseDownAnimation()
        {
            return mouseDownRow != -1;
        }

        /// <summary>
        /// A click selects the row under it and fires SelectionFiredEvent even when that row was
        /// already selected; a click below the last row is ignored.
        /// </summary>
        protected void mouseClicked(object sender, MouseClickedEventArgs e)
        {
            mouseDownRow = -1;

            int row =  calculateRow(new Point(e.X, e.Y));
            if (row == -1)
                return;

            int oldSelected = selectedIndex;
            if (row != oldSelected)
                SetSelectedIndex(row);

            if (SelectionFiredEvent != null)
            {
                SelectionFiredEvent(this, SelectionEventArgs.FromMouseClick(oldSelected, e.Duration));
            }
        }
        
        /// <summary>
        /// Keeps the scroll bar shown until 500 milliseconds after the key move, measured with
        /// Environment.TickCount.
        /// </summary>
        private void MarkScrollOnKeyMove()
        {
            _flickController.ShowScrollTill(Environment.TickCount + 500);
            Invalidate();
        }
        /// <summary>
        /// Up and Down wrap between the first and last rows when there are at least two; with
        /// nothing selected, Down selects row 0 and Up does nothing. PageUp/Left selects the row
        /// that makes the current one the last row of a page; PageDown/Right selects the row that
        /// makes it the first.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            mouseDownRow = -1;
            switch (e.KeyCode)
            {
                case Keys.Up:
                {
                    if (selectedIndex > 0)
                    {
                        SetSelectedIndex(selectedIndex - 1);
                    }
                    else if (selectedIndex == 0 && model.Size > 1)
                    {
                        SetSelectedIndex(model.Size - 1);
                    }
    
                    e.Handled = true;
                    MarkScrollOnKeyMove();
                    break;
                }
                case Keys.Down:
                {
                    if (selectedIndex < model.Size - 1)
                    {
                        SetSelectedIndex(selectedIndex + 1);
                    }
                    else if (selectedIndex == model.Size - 1 && selectedIndex > 0)
                    {
                        SetSelectedIndex(0);
                    }
                       
                    e.Handled = true;
                    MarkScrollOnKeyMove();
                    break;
                }
                case Keys.PageUp:
                case Keys.Left:
                {
                    SetSelectedIndex(onePageUp(selectedIndex));
                    e.Handled = true;
                    MarkScrollOnKeyMove();
                    break;
                }
                case Keys.PageDown:
                case Keys.Right:
                {
                    SetSelectedIndex(onePageDown(selectedIndex));
                    e.Handled = true;
                    MarkScrollOnKeyMove();
                    break;
                }
                case Keys.Enter:
                case Keys.Space:
                {
                    if (selectedIndex != -1)
                    {
                        if (SelectionFiredEvent != null)
                        {
                            // FromButtonPress receives the current selection, so
                            // PreviousSelectedIndex equals the selected row here.
                            SelectionFiredEvent(this, SelectionEventArgs.FromButtonPress(selectedIndex));
                        }
                    }
                    e.Handled = true;
                    break;
                }
                case Keys.Back:
                case Keys.Delete:
                {
                    if (selectedIndex != -1)
                    {
                        if (DeleteFiredEvent != null)
                        {
                            DeleteFiredEvent(this, SelectionEventArgs.FromButtonPress(selectedIndex));
                        }
                    }
                    e.Handled = true;
                    break;
                }
                default:
                {
                    base.OnKeyDown(e);
                    break;
                }
            }
        }
        /// <summary>
        /// Converts a control y to a row by adding the view offset and counting whole rows from the
        /// buffer's top row. Example: offset 10, 20-pixel rows and y 35 give buffer y 45, where two
        /// rows fit, so the row is firstRowInBufferTarget + 2. The result is -1 past the last row.
        /// </summary>
        private int calculateRow(Point point)
        {
            int y = point.Y + _topOffset;
            int row = firstRowInBufferTarget + rowsInDistanceFromIndex(y, firstRowInBufferTarget, true);
            if (row >= model.Size)
                return -1;
            return row;
        }

        #region IDisposable Members

        /// <summary>
        /// Each Graphics is released before the bitmap it draws on. The fields are nulled, so the
        /// null checks skip them on a second call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (offscreen_buffer != null)
            {
                offscreen_buffer.Dispose();
                offscreen_buffer = null;
            }
            if (offscreen_buffer_img != null)
            {
                offscreen_buffer_img.Dispose();
                offscreen_buffer_img = null;
            }
            if (row_mouse_down_mask != null)
            {
                row_mouse_down_mask.Dispose();
                row_mouse_down_mask = null;
            }
            if (row_mouse_down_mask_img != null)
            {
                row_mouse_down_mask_img.Dispose();
                row_mouse_down_mask_img = null;
            }
        }

        #endregion
    }
}
