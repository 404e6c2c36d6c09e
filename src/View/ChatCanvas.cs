using System;
using System.Collections.Generic;

using System.Drawing;
using System.Windows.Forms;

using Prireria.JiveTalk.Domain;
using Prireria.JiveTalk.Persist;

namespace Prireria.JiveTalk.View 
{
  /// <summary>
  /// Draws a chat in "chat space", a y axis that starts at 0 and grows downward. An instance is
  /// either an active chat (controller set) or a backlog (chat session set), never both. In a
  /// backlog the switch panel is null, so every use of it is guarded by IsActiveChat.
  /// </summary>
  public class ChatCanvas : UserControl, IDisposable, IFlickable 
  {
    private ConversationController _controller = null;
    private ChatSwitchPanel _chatSwitchPanel = null;

    private UnreadConversationEventHandler unreadHandler = null;

    private Bitmap _buddyIconImage = null;
    private Graphics _buddyIconGraphics = null;
    private bool _buddyIconValid = false;

    /// <summary>
    /// Chat history: only non null when this is for a historical chat
    /// (no associated conversation).
    /// </summary>
    private ChatSession _chatSession = null;
    public ChatSession ChatSession {
      get { return _chatSession; }
    }

    public event EventHandler NavigateUpRequested;
    public event EventHandler NavigateDownRequested;

    public bool IsBackLog {
      get { return _chatSession != null; }
    }

    public bool IsActiveChat {
      get { return _controller != null; }
    }

    /// <summary>
    /// A time separator is added when a message comes more than five minutes after the last
    /// labelled timestamp.
    /// </summary>
    private static TimeSpan interval = new TimeSpan(0, 5, 0);

    private DateTime _lastTsLabeled = DateTime.MinValue;
    private Size _lastSize = new Size();

    public ChatCanvas(ConversationController controller)
    {
      _messages = new List<ChatMessage>();
      _flickController = new FlickController(this);
      _flickController.MouseDown += new MouseEventHandler(flick_MousePosition);
      _flickController.MouseMove += new MouseEventHandler(flick_MousePosition);
      _flickController.MouseUp += new MouseEventHandler(flick_MouseUp);

      _controller = controller;
      _mode = controller.Contact.Mode;
      _chatSwitchPanel = new ChatSwitchPanel(controller);
      _chatSwitchPanel.Invalidated += new EventHandler(_chatSwitchPanel_Invalidated);
      MouseUp += new MouseEventHandler(ChatCanvas_MouseUp);

      unreadHandler = new UnreadConversationEventHandler(ActiveConversations_UnreadConversationEvent);
    }

    /// <summary>
    /// A backlog canvas has no controller and does not subscribe to unread events. Its messages are
    /// added without scrolling.
    /// </summary>
    public ChatCanvas(ChatSession chatSession)
    {
      _messages = new List<ChatMessage>();
      _flickController = new FlickController(this);
      _flickController.MouseDown += new MouseEventHandler(flick_MousePosition);
      _flickController.MouseMove += new MouseEventHandler(flick_MousePosition);
      _flickController.MouseUp += new MouseEventHandler(flick_MouseUp);

      MouseUp += new MouseEventHandler(ChatCanvas_MouseUp);

      _chatSession = chatSession;
      
      foreach (ChatMessage m in _chatSession.Messages) {
        AddMessage(m, false);
      }
    }
    
    /// <summary>
    /// Event for handling mouse clicks on this panel.  Need to determine
    /// if the click was on a link.  If it was, launch the associated action.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ChatCanvas_MouseUp(object sender, MouseEventArgs e) {
      ChatCanvas cc = (ChatCanvas)sender;
      // Need to factor in the scrollbar offset to find actual click position on screen
      int yPos = (cc._totalClientHeight > cc._visibleClientHeight) ? 
        (e.Y + cc._clientYTop) : (e.Y - (cc.Height - cc._totalClientHeight));

      // First, determine what message bubble was clicked on in this chat
      // screen
      int index = GetMessageIndexFromYPosition(yPos);
      if (index != -1) {
        ChatMessage msg = cc._messages[index];

        if (msg.IsNormalMessage && msg.Renderer.Links != null) {
          // Determine what link bubble was clicked on; set username and url
          foreach (ChatMessageLink link in msg.Renderer.Links) {
            // Link bounds are relative to the top of their message.
            int myYPos = yPos - msg.Renderer.GetYTop(_isPortrait);

            if (link.Contains(myYPos, e.X)) {
              if (Log.IsDebugEnabled)
                Log.debug("clicked on link: " + link.Link);
 
              if (link.Type == ChatMessageLink.TYPE_PHONE)
                Prireria.DotNetUtils.Win32.MakePhoneCall(link.Link);
              else
                Prireria.DotNetUtils.ShellExec.ExecuteFile(link.Link);
            }
          }
        }
      }
    }

    internal ChatMessage LastIM {
      get {
        if (_messages == null || _messages.Count == 0)
          return null;

        // Find last non-time, non-status message
        int i = _messages.Count - 1;
        ChatMessage m = null;
        // The assignment inside the condition keeps m at the last message examined. If no message
        // is normal, m ends on the first one, which fails the check below, so null is returned.
        while (i >= 0 && !(m = (_messages[i])).IsNormalMessage)
          i--;
        
        if (m != null && m.IsNormalMessage)
          return m;

        return null;
      }
    }

    private void _chatSwitchPanel_Invalidated(object sender, EventArgs e) {
      invalidateChatSwitch();
    }

    internal void BuddyIconChanged() {
      _buddyIconValid = false;
      this.Invalidate();
    }

    internal void CheckBuddyStatusChanged()
    {
      // Requires an active chat, because _controller is dereferenced.
      if (Preferences.INSTANCE.IsChatDisplayBuddyStatusChange && !_controller.Contact.Mode.Equals(_mode)) {
        _mode = _controller.Contact.Mode;

        string s = _controller.Contact.UIDisplayName + " is " + Resource.ConvertToModeDisplay(_mode) + ".";
        ChatMessage msg = ChatMessage.CreateStatusUpdateMessage(s, _mode, DateTime.Now);
        AddMessage(msg, true);
      }
    }

    public bool MoveByY(int changeInYOffset) {
      return flick_Move(changeInYOffset);
    }

    public Rectangle ActiveNonFlickRegion {
      get { 
        if (!IsActiveChat)
          return new Rectangle(0, 0, 0, 0);
        else if (!_chatSwitchPanel.Applicable) 
          return new Rectangle(0, 0, 0, 0);
        else 
          return new Rectangle(0, 0, Width, _chatSwitchPanel.Height);
      }
    }

    public Control UIComponent {
      get { return this; }
    }

    public int TotalClientHeight {
      get { return _totalClientHeight; }
    }

    public int VisibleClientHeight {
      get { return _visibleClientHeight; }
    }

    public int ClientYTop {
      get { return _clientYTop; }
    }

    internal void Activated()
    {
      if (IsActiveChat) {
        // Subscribed here and unsubscribed in Deactivated. The two must stay paired, or the
        // handler stays attached to the static event.
        ActiveConversations.UnreadConversationEvent += unreadHandler;
      }
    }

    private void ActiveConversations_UnreadConversationEvent(object sender, EventArgs args)
    {
      if (!IsActiveChat)
        return;

      ConversationController c = (ConversationController)sender;
      if (Log.IsDebugEnabled)
        Log.debug("GOT UNREAD CONV EVENT: " + c.Contact + ", THIS: " + _controller.Contact);

      // Events for this canvas's own conversation are ignored. Only other conversations repaint
      // the switch panel.
      if (c == _controller)
        return;
      invalidateChatSwitch();
    }

    internal  void Deactivated()
    {
      if (IsActiveChat) {
        ActiveConversations.UnreadConversationEvent -= unreadHandler;
      }
    }

    internal void Closed()
    {
    }

    private bool flick_Move(int pixels)
    {
      // When a switch panel cell is masked, the movement is consumed to clear it and the view does
      // not scroll.
      if (IsActiveChat && _chatSwitchPanel.ClearMaskCell()) {
        return false; // ate it
      } else {
        int win_height = ClientTotalHeight;
        int min = Math.Min(Height, ClientTotalHeight);
        // limit the max so that we don't flick empty pixels at the end
        int newBottomY = Math.Max(min, Math.Min(_bottomY + pixels, win_height));
        // if we're in the middle (not at the end), report a change in view
        bool handledMove = newBottomY > min && newBottomY < win_height;
        moveToBottomY(newBottomY);
        return handledMove;
      }
    }

    private void flick_MousePosition(object sender, MouseEventArgs args)
    {
      if (IsActiveChat) _chatSwitchPanel.DoMouseMove(args);
    }

    private void flick_MouseUp(object sender, MouseEventArgs args)
    {
      if (IsActiveChat) _chatSwitchPanel.DoMouseUp(args);
    }

    internal List<ChatMessage> Messages {
      get { return _messages; }
    }

    protected override void OnResize(EventArgs e)
    {
      base.OnResize(e);

      if (Width != _lastSize.Width) {
        _isPortrait = Width == DisplayUtils.PortraitWidth;
        // The anchor is found with the previous orientation's layout, which assumes every width
        // change flips orientation. Its bottom is then read under the new layout, so the same
        // message stays at the bottom of the view.
        int oldBottomMsgIndex = GetMessageIndexFromYPosition(_bottomY, !_isPortrait);
        int newBottomY;
        if (oldBottomMsgIndex == -1) {
          newBottomY = _messages.Count == 0 ? 0 : _messages[_messages.Count - 1].Renderer.GetYBottom(_isPortrait);
        } else {
          newBottomY = _messages[oldBottomMsgIndex].Renderer.GetYBottom(_isPortrait);
        }

        if (IsActiveChat) {
          _chatSwitchPanel.Bounds = new Rectangle(0, 0, Width, ChatSwitchPanel.CELL_HEIGHT);
        }
        // The buffer is rebuilt for the new width before any repaint, and its contents are marked
        // stale.
        initBuffer();

        invalidateBufferedData();

        _totalClientHeight = _messages.Count == 0 ? 0 : _messages[_messages.Count - 1].Renderer.GetYBottom(_isPortrait);
        moveToBottomY(newBottomY);
      } else if (Height != _lastSize.Height) {
        moveToBottomY(_bottomY);
      }

      _lastSize.Width = Width;
      _lastSize.Height = Height;
    }

    /// <summary>
    /// Rebuilds every renderer in order, because each one is linked to the previous renderer. Then
    /// it scrolls to the end.
    /// </summary>
    public void reRender() {
      int i = 0;
      ChatMessageRenderer prev = null;
      foreach (ChatMessage msg in _messages) {
        prev = GetChatMessageRenderer(msg, prev, i);
        msg.Renderer = prev;
        _totalClientHeight = prev.GetYBottom(_isPortrait);
        i++;
      }
      invalidateBufferedData();
      moveToBottomY(ClientTotalHeight);
    }

    /// <summary>
    /// Mark the buffer content stale
    /// </summary>
    private void invalidateBufferedData() {
      // With 0 recorded as the buffered bottom, OnPaint finds no overlap and repaints every
      // visible row.
      _bottomYInBuffer = 0;
      Invalidate();
    }

    private void invalidateChatSwitch() {
      Invalidate();
    }

    public void Clear()
    {
      _messages.Clear();
      _lastTsLabeled = DateTime.MinValue;
      _bottomY = 0;
      _visibleClientHeight = 0;
      _clientYTop = 0;
      _totalClientHeight = 0;
      invalidateBufferedData();
    }

    public int ClientTopY {
      get {
        return Math.Max(0, _bottomY - Height);
      }
    }

    public int ClientBottomY {
      get {
        return _bottomY;
      }
    }

    public int ClientTotalHeight {
      get {
        return _messages.Count == 0 ? 0 : _messages[_messages.Count - 1].Renderer.GetYBottom(_isPortrait);
      }
    }
    
    private void initBuffer() {
      // dispose the old graphics and image
      if (_offscreen_buffer != null) {
        _offscreen_buffer.Dispose();
        _offscreen_buffer = null;
      }
      if (_offscreen_buffer_img != null) {
        _offscreen_buffer_img.Dispose();
        _offscreen_buffer_img = null;
      }

      int b_width = Width;
      // allocate the buffer with the size equal to the maximum possible window dimension -
      // in the case it's smaller, we'd be wasting some memory and require more scrolling,
      // but holding the entire containing frame in memory sucks. We can make this more
      // efficient in the future by allocating on-demand and giving memory back to the
      // system later...
      int b_height = b_width == DisplayUtils.PortraitWidth ? DisplayUtils.LandscapeWidth : DisplayUtils.PortraitWidth;
      _offscreen_buffer_img = new Bitmap(b_width, b_height);
      _offscreen_buffer = Graphics.FromImage(_offscreen_buffer_img);
      _bottomYInBuffer = 0;
    }

    internal void AddMessage(ChatMessage msg, bool moveToBottom) {
      ChatMessage prevMsg = _messages.Count == 0 ? null : _messages[_messages.Count - 1];
      ChatMessageRenderer prevRenderer = prevMsg == null ? null : prevMsg.Renderer;

      ChatMessage timestampMessage = null;
      // MinValue guarantees the first message gets a date separator. _lastTsLabeled moves only
      // when a separator is added, so the five-minute gap is counted from the last label. Example:
      // label at 10:00, then messages at 10:03 and 10:06; only 10:06 gets a separator.
      if (_lastTsLabeled.Date < msg.Timestamp.Date) {
        timestampMessage = ChatMessage.CreateDateSeparatorMessage(msg.Timestamp);
      } else if (msg.Timestamp.Subtract(_lastTsLabeled) > interval) {
        timestampMessage = ChatMessage.CreateTimeSeparatorMessage(msg.Timestamp);
      }
      
      if (timestampMessage != null) {
        // The separator goes in before the message and becomes its previous renderer. The index
        // passed always equals the list position.
        timestampMessage.Renderer = new ChatMessageTime(timestampMessage, prevRenderer, _messages.Count);
        _messages.Add(timestampMessage);
        prevRenderer = timestampMessage.Renderer;
        _lastTsLabeled = msg.Timestamp;
      }
      
      msg.Renderer = GetChatMessageRenderer(msg, prevRenderer, _messages.Count);
      _messages.Add(msg);
      _totalClientHeight = msg.Renderer.GetYBottom(_isPortrait);

      Invalidate();
      if (moveToBottom)
        moveToBottomY(ClientTotalHeight);
    }

    private ChatMessageRenderer GetChatMessageRenderer(ChatMessage msg, ChatMessageRenderer previous, int index) {
      if (msg.IsDateMessage || msg.IsTimestampMessage) 
        return new ChatMessageTime(msg, previous, index);
      else if (msg.IsErrorMessage)
        return new ChatMessageError(msg, previous, index);
      else if (msg.IsStatusMessage)
        return new ChatMessageStatus(msg, previous, index);
      else {
        // Only create msg bubbles for "real" messages
        string chatStyle = Preferences.INSTANCE.ChatStyle;
        // Any other style value falls through to bubbles.
        if (chatStyle.Equals(Preferences.CHAT_STYLE_CLASSIC_PINGPONG))
          return new ChatMessageClassic(msg, previous, index, true, true);
        else if (chatStyle.Equals(Preferences.CHAT_STYLE_CLASSIC_COLORS))
          return new ChatMessageClassic(msg, previous, index, true);
        else if (chatStyle.Equals(Preferences.CHAT_STYLE_CLASSIC))
          return new ChatMessageClassic(msg, previous, index);
        else if (chatStyle.Equals(Preferences.CHAT_STYLE_OLDSCHOOL))
          return new ChatMessageOldSchool(msg, previous, index);

        // default
        return new ChatMessageBubbles(msg, previous, index);
      }
    }

    private void moveToBottomY(int newBottomY) {
      // A bottom above the viewport height snaps to min(Height, total). Example: Height 300, total
      // 1000, bottom 100 becomes 300. With total 200 it becomes 200, so short content ends at the
      // viewport bottom.
      if (newBottomY < Height) {
        newBottomY = Math.Min(Height, TotalClientHeight);
      }
      _bottomY = newBottomY;
      _clientYTop = Math.Max(0, newBottomY - Height);
      _visibleClientHeight = _bottomY - _clientYTop;
      Invalidate();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
      // no-op.  OnPaint does background and scrolling itself
    }

    private int GetMessageIndexFromYPosition(int yPos, bool isPortrait) {
      if (yPos < 0)
        return -1;

      // Searches from the newest message backward. Returns -1 for a negative y or when no message
      // contains it.
      for (int i = _messages.Count - 1; i >= 0; i--) {
        if (_messages[i].Renderer.Contains(yPos, isPortrait))
          return i;
      }
      return -1;
    }

    private int GetMessageIndexFromYPosition(int yPos) {
      return GetMessageIndexFromYPosition(yPos, _isPortrait);
    }

    /// <summary>
    /// Paints bottom-up, following the Previous links from the message at toExclusive-1. Each
    /// message is clipped to [max(from, its top), place). Chat-space y is shifted by
    /// bufferTopOffset into buffer rows. Nothing is painted unless toExclusive &gt; fromInclusive.
    /// </summary>
    private void paintBufferRegion(int fromInclusive, int toExclusive, int bufferTopOffset) {
      int place = toExclusive;
      if (place > fromInclusive) {
        // find the first msg to paint
        int i = GetMessageIndexFromYPosition(place - 1);
        ChatMessageRenderer m = null;
        if (i >= 0) {
          m = _messages[i].Renderer;
          place = m.GetYBottom(_isPortrait);
        }

        while (m != null && place > fromInclusive) {
          int clipY = Math.Max(fromInclusive, m.GetYTop(_isPortrait));
          _offscreen_buffer.Clip = new Region(new Rectangle(0, clipY - bufferTopOffset, 
                    _offscreen_buffer_img.Width, place - clipY));
          m.PaintMessage(_offscreen_buffer, place - bufferTopOffset, _isPortrait, IsActiveChat);
          place -= m.GetHeight(_isPortrait);
          m = m.Previous;
        }
      }
    }

    private void PaintBuffer(ChatCanvasPaintStruct s)
    {
      // Rows shared by the old and new buffer windows are copied inside the bitmap, not repainted.
      // The +1 makes overlapBottom exclusive. With no overlap both values stay -1, so the first
      // call repaints everything up to newBottom and the second paints nothing.
      s.newTop = Math.Max(s.newBottom - s.bufferH, 0);
      DisplayUtils.CalculateOverlappedRows(s.newTop, s.newBottom - 1, s.oldBufferTop, s.oldBufferBottom - 1, 
        out s.overlapTop, out s.overlapBottom);
      if (s.overlapBottom != -1)
        s.overlapBottom = s.overlapBottom + 1;

      if (s.overlapTop != -1) {
        // copy the overlap
        int bufferOverlapH = s.overlapBottom - s.overlapTop;
        int bufferOldOverlapY = s.overlapTop - s.oldBufferTop;
        int bufferNewOverlapY = s.overlapTop - s.newTop;
        Rectangle src = new Rectangle(0, bufferOldOverlapY, s.bufferW, bufferOverlapH);
        Rectangle dest = new Rectangle(0, bufferNewOverlapY, s.bufferW, bufferOverlapH);
        _offscreen_buffer.Clip = new Region(dest);
        _offscreen_buffer.DrawImage(_offscreen_buffer_img, dest, src, GraphicsUnit.Pixel);
      }

      // paint the new area
      paintBufferRegion(s.overlapBottom, s.newBottom, s.newTop);

      // paint the remaining (old) part
      paintBufferRegion(s.newTop, s.overlapTop, s.newTop);

      _bottomYInBuffer = s.newBottom;
    }

    protected override void OnPaint(PaintEventArgs e) {
      ChatCanvasPaintStruct s = new ChatCanvasPaintStruct();
      s.newBottom = _bottomY;
      s.newTop = Math.Max(0, _bottomY - Height);
      s.bufferW = _offscreen_buffer_img.Width;
      s.bufferH = _offscreen_buffer_img.Height;
      s.oldBufferBottom = _bottomYInBuffer;
      s.oldBufferTop = Math.Max(0, s.oldBufferBottom - s.bufferH);
      DisplayUtils.CalculateOverlappedRows(s.newTop, s.newBottom - 1, s.oldBufferTop, s.oldBufferBottom - 1, 
        out s.overlapTop, out s.overlapBottom);
      if (s.overlapBottom != -1)
        s.overlapBottom = s.overlapBottom + 1;
      // The buffer is refreshed only when the visible rows are not fully covered by its current
      // contents. An empty canvas (bottom 0) skips it.
      if (s.newBottom > 0 && (s.overlapTop > s.newTop || s.overlapBottom < s.newBottom)) {
        PaintBuffer(s);
      }

      // composite stuff
      Graphics doubleBuffer = ScreenDoubleBuffer.Graphics;
      Image img = ScreenDoubleBuffer.Image;
      doubleBuffer.Clip = new Region(e.ClipRectangle);

      Rectangle r = e.ClipRectangle;
      int bufferTopY = Math.Max(0, _bottomYInBuffer - _offscreen_buffer_img.Height);

      // Rows above the content are filled with background. filler_top holds the height of the
      // strip copied from the buffer. Example: Height 300, bottom 200, buffer top 0, full clip:
      // rows 0-99 are filled, and 200 rows are copied from buffer y 0 to screen y 100.
      int filler_bottom = Math.Max(r.Y, Height - (_bottomY - bufferTopY));
      int filler_top = r.Y + r.Height - filler_bottom;
      int src_offset_y = _bottomY - bufferTopY - (Height - filler_bottom);

      if (filler_bottom > r.Y) {
          doubleBuffer.FillRectangle(NativeResources.SolidBrush(ChatMessageRenderer.background),
              new Rectangle(0, r.Y, r.Width, filler_bottom - r.Y));
      }
      if (filler_top > 0) {
        doubleBuffer.DrawImage(_offscreen_buffer_img, r.X, filler_bottom, 
          new Rectangle(r.X, src_offset_y, r.Width, filler_top), GraphicsUnit.Pixel);
      }
      if (IsActiveChat) 
        _chatSwitchPanel.paintSwitch(doubleBuffer);

      // Paint buddy icon in bottom right
      if (IsActiveChat) {
        PaintBuddyIcon(doubleBuffer);
      }
      
      _flickController.paintScrollBar(doubleBuffer);
      // The clip area is composed in the shared double buffer first. The mask overlay is drawn
      // straight on the screen afterwards, so it stays above everything else.
      e.Graphics.DrawImage(img, r.Left, r.Top, new Rectangle(r.Left, r.Top, r.Width, r.Height), GraphicsUnit.Pixel);
      if (IsActiveChat && _chatSwitchPanel.MaskCell != -1) {
        _chatSwitchPanel.alphaMaskCell(e.Graphics, Size);
      }
    }

    private void CheckBuddyIcon() {
      if (_buddyIconImage == null) {
        _buddyIconImage = new Bitmap(32, 36);
        _buddyIconGraphics = Graphics.FromImage(_buddyIconImage);
      }
      if (!_buddyIconValid) {
        _buddyIconGraphics.Clear(Color.White);
        AlphaImage ai = ImageSet.GetAlphaImage("big_" + _controller.Contact.Service);
        int x = ai.Width > 32 ? 0 : (32 - ai.Width) / 2;
        int y = ai.Height > 32 ? 0 : (32 - ai.Height) / 2;
        ai.Draw(_buddyIconGraphics,  x, y);

        AlphaImage status = ImageSet.GetStatusIcon(_controller.Contact);
        y = 32 - status.Height + 4;
        x = (32 - status.Width) / 2;
        status.Draw(_buddyIconGraphics, x, y);
      }
    }

    private void PaintBuddyIcon(Graphics doubleBuffer) {
      AlphaImage ai = BuddyIconStore.GetBuddyIconImageSized(_controller.Contact, 48);
      bool validBuddyIcon = (ai != null);
      // use the "shadow" image if there's no custom buddy icon
      if (!validBuddyIcon) {
        ai = ImageSet.GetAlphaImage("big_" + _controller.Contact.Service);
      }

      // The icon is centred in a box at least 32x32. The status icon is centred horizontally and
      // sits 4 px below the box bottom. Example: a 48 px icon with a 16 px status icon puts the
      // status at y 36.
      int width = Math.Max(ai.Width, 32);
      int height = Math.Max(ai.Height, 32);

      int x = (width - ai.Width) / 2;
      int y = (height - ai.Height) / 2;
      bool succeeded = ai.Draw(doubleBuffer, x, y);
      // if drawing the stored buddy icon fails, drop its cached images and try again
      if (validBuddyIcon && !succeeded) {
        BuddyIconData buddyIconData = BuddyIconStore.GetIconData(_controller.Contact);
        if (buddyIconData != null) {
            buddyIconData.ClearCachedImages();
            ai = buddyIconData.GetThumbnailAlphaImage(48);
            if (ai != null) ai.Draw(doubleBuffer, x, y);
        }
      }
      
      AlphaImage status = ImageSet.GetStatusIcon(_controller.Contact);
      y = height - status.Height + 4;
      x = (width - status.Width) / 2;
      status.Draw(doubleBuffer, x, y);
    }

    private void MarkScrollOnKeyMove()
    {
      // The scrollbar stays visible for 500 ms after a key scroll.
      _flickController.ShowScrollTill(Environment.TickCount + 500);
      Invalidate();
    }

    internal void GotFocusFromSibling()
    {
      MarkScrollOnKeyMove();
    }

    // The arrows and Enter come here, as on the device, rather than moving the focus.
    protected override bool IsInputKey(Keys keyData)
    {
      return true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
      switch (e.KeyCode) {
        case Keys.Up:
          if (_clientYTop > 0) {
            MoveByY(-1 * Height / 3);
          } else {
            // At the top, Up asks to navigate out instead of scrolling. BeginInvoke posts the
            // request so it runs after this key handler returns.
            InvokeDelegate d = delegate() {
              if (NavigateUpRequested != null)
                NavigateUpRequested(this, new EventArgs());
            };
            BeginInvoke(d);
          }
          MarkScrollOnKeyMove();
          if (IsActiveChat) _chatSwitchPanel.ClearMaskCell();
          break;
        case Keys.Down:
          if (_bottomY < TotalClientHeight) {
            MoveByY(Height / 3);
          } else {
            InvokeDelegate d = delegate() {
              if (NavigateDownRequested != null)
                NavigateDownRequested(this, new EventArgs());
            };
            BeginInvoke(d);
          }
          MarkScrollOnKeyMove();
          if (IsActiveChat) _chatSwitchPanel.ClearMaskCell();
          break;
        case Keys.PageUp:
          if (_clientYTop > 0) {
            // Page moves keep 20 px of the previous view on screen. Example: Height 300 moves 280.
            MoveByY(-1 * Height + 20);
          }
          MarkScrollOnKeyMove();
          if (IsActiveChat) _chatSwitchPanel.ClearMaskCell();
          break;
        case Keys.PageDown:
          if (_bottomY < TotalClientHeight) {
            MoveByY(Height - 20);
          }
          MarkScrollOnKeyMove();
          if (IsActiveChat) _chatSwitchPanel.ClearMaskCell();
          break;
        case Keys.Left:
          if (IsActiveChat) {
            _chatSwitchPanel.MoveMaskCell(-1);
          }
          break;
        case Keys.Right:
          if (IsActiveChat) {
            _chatSwitchPanel.MoveMaskCell(1);
          }
          break;
        case Keys.Enter:
        case Keys.Space:
          if (IsActiveChat) {
            _chatSwitchPanel.FireMaskCell();
          }
          break;
        default:
          base.OnKeyDown(e);
          break;
      }
    }

    protected override void Dispose(bool disposing) {
      base.Dispose(disposing);

      // dispose the old graphics and image
      if (_offscreen_buffer != null) {
        _offscreen_buffer.Dispose();
        _offscreen_buffer = null;
      }
      if (_offscreen_buffer_img != null) {
        _offscreen_buffer_img.Dispose();
        _offscreen_buffer_img = null;
      }

      if (_buddyIconGraphics != null)
      {
        _buddyIconGraphics.Dispose();
        _buddyIconGraphics = null;
      }
      if (_buddyIconImage != null)
      {
        _buddyIconImage.Dispose();
        _buddyIconImage = null;
      }
    }

    /// <summary>
    /// We preallocate a graphics object and image here that is the same size
    /// as the screen, such that it can be rendered off-screen to double buffer
    /// more efficiently.
    /// </summary>
    private Bitmap _offscreen_buffer_img = null;
    private Graphics _offscreen_buffer = null;
    /// <summary>
    /// offscreen buffer will contained data rendered upto y value in chat space.
    /// we assume width of the screen wouldn't change
    /// </summary>
    private int _bottomYInBuffer = 0;

    /// <summary>
    /// This canvas has lots of bits describing certain metadata for the canvas
    /// each of these metadata is inclusive, meaning if height is 10 as a result
    /// the range is from 0 to 9
    /// 
    /// A typical ratio is that Top + Height - 1 == Bottom
    /// 
    /// Another important notion is that the Top and Bottom are defined in chat space.
    /// A chat space is all possible y locations that could be rendered. This is 
    /// arbitrary. The space starts at 0 and can scroll arbitrary long downwards.
    /// </summary>
    
    /// <summary>
    /// The messages we will show
    /// </summary>
    private List<ChatMessage> _messages;

    /// <summary>
    /// Y Axis exclusively points down.
    /// Our chat history is an ordered list of messages where every new message is 
    /// displayed below the old ones. The most recent chat message will be last.
    /// The information we are keeping here is the y value of bottom of the viewport as scrollable canvas.
    /// This is essentially the y (chat space) that should be painted at the very bottom of our viewable area.
    /// 
    /// The viewable area must follow these rules.
    /// 
    /// (1) Client area is not filled with red bar as long as there are messages that can be viewed
    /// (2) User can always scroll to up to the top.
    /// 
    /// These rules are achieved implicitly by the messages so are robust against layout changes through 
    /// orientation change etc.
    /// </summary>
    private int _bottomY = 0;
    /// <summary>
    /// Visible height of the client area is from where (chat space) to where (chat space).
    /// </summary>
    private int _visibleClientHeight = 0;
    
    /// <summary>
    /// The total height of the client area.
    /// </summary>
    private int _totalClientHeight = 0;

    /// <summary>
    /// The top of the client area. This is useful to decide when to tell the parent
    /// that the user is at the top of the chat.
    /// </summary>
    private int _clientYTop = 0;

    private FlickController _flickController = null;
    
    /// <summary>
    /// Treated as portrait until the first width change in OnResize.
    /// </summary>
    private bool _isPortrait = true;

    private Mode _mode;
  }
}
