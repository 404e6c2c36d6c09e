/*
 * A chat conversation screen: a ChatCanvas of messages sits above a multi-line input box, and menu
 * actions go through the ConversationController. Incoming messages arrive through MessageReceived
 * and outgoing ones through send_Clicked. Both are built by BuildChatMessage, shown on the canvas
 * and, when logging is enabled, saved to a ChatLog created on first use. Text and size changes
 * call doResize, which grows the input box with its content and gives the remaining height to the
 * canvas. Activated re-renders when chat preferences changed, and the unviewed flag is reported to
 * ActiveConversations whenever it flips.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Prireria.JiveTalk;
using Prireria.JiveTalk.Domain;
using Prireria.JiveTalk.Persist;

namespace Prireria.JiveTalk.View
{
  public class ChatScreen:UserControl, IScreen
  {
    /// <summary>
    /// Sender name that BuildChatMessage turns into an error message instead of a normal one.
    /// </summary>
    internal const string SYSTEM_ERROR_IDENTIFIER = "_error_";

    /// <summary>
    /// Milliseconds within which two Enter presses on empty input count as a double press.
    /// </summary>
    const int DOUBLE_ENTER_TICK_INTERVAL = 500;

    /// <summary>
    /// Margins in doResize: X is subtracted from the measuring width and Y is added to the measured
    /// height.
    /// </summary>
    int _txtBoxMarginY;  
    int _txtBoxMarginX;  
    /// <summary>
    /// The input box's designer height. It is the box's minimum height, and the Up key uses it to
    /// tell a single-line box.
    /// </summary>
    int _originalSizeY;  

    /// <summary>
    /// Set when a message arrives while the screen is not visible to the user, and cleared by
    /// justViewed.
    /// </summary>
    bool _hasUnviewed;

    /// <summary>
    /// Resource of the last incoming message, used as the send target; null when the sender address
    /// had no resource part.
    /// </summary>
    Resource _lastResource;

    ConversationController _controller;
    ChatCanvas _chatCanvas;

    /// <summary>
    /// Snapshot of the chat preferences that NeedsReRender compares against the current ones.
    /// </summary>
    string _chatStyle;
    bool _chatDisplayHandle;
    bool _displayTimestamps;

    ChatLog _chatLog;

    TextBox txtBoxMessage;
    TextBox chatCanvas;

    System.ComponentModel.IContainer components = null;

    public ChatScreen(ConversationController controller)
    {
      _controller = controller;

      InitializeComponent();
      
      // create the canvas and stick in where the original one was
      _chatCanvas = new ChatCanvas(_controller);
      _chatCanvas.Anchor = AnchorStyles.None;
      _chatCanvas.Location = new Point(0, 0);
      _chatCanvas.Size = new Size(240, 240);
      _chatCanvas.TabStop = false;
      // The designer's placeholder TextBox is swapped for the custom canvas; doResize later sets
      // the canvas bounds.
      this.Controls.Remove(chatCanvas);
      this.Controls.Add(_chatCanvas);

      // setup events
      txtBoxMessage.Multiline = true;
      txtBoxMessage.WordWrap = true;
      txtBoxMessage.BorderStyle = BorderStyle.FixedSingle;
      
      txtBoxMessage.TextChanged += new EventHandler(txtBoxMessage_TextChanged);
      txtBoxMessage.KeyDown += new KeyEventHandler(txtBoxMessage_KeyDown);
      txtBoxMessage.KeyPress += new KeyPressEventHandler(txtBoxMessage_KeyPress);

      _chatCanvas.NavigateDownRequested += new EventHandler(_chatCanvas_NavigateDownRequested);
      _chatCanvas.GotFocus += new EventHandler(_chatCanvas_GotFocus);
      
      int height = calculateTextHeight("ABg", this.Width);
      // Read before any resize, so this holds the designer height.
      _originalSizeY = txtBoxMessage.Height;

      _txtBoxMarginY = 7;
      _txtBoxMarginX = 7;

      TextBoxContextMenu.InitScreen(this);
      initMenuItems();

      _chatStyle = Preferences.INSTANCE.ChatStyle;
      _chatDisplayHandle = Preferences.INSTANCE.IsChatDisplayHandle;
      _displayTimestamps = Preferences.INSTANCE.IsChatDisplayTimestamps;
    }

    public void AddEmoticonText(string val)
    {
      // The Text assignment raises TextChanged, which resizes the box; the caret is then moved
      // past the inserted text.
      txtBoxMessage.Text += val;
      txtBoxMessage.SelectionStart = txtBoxMessage.Text.Length;
    }

    void _chatCanvas_GotFocus(object sender, EventArgs e)
    {
      _chatCanvas.GotFocusFromSibling();
    }

    void _chatCanvas_NavigateDownRequested(object sender, EventArgs e)
    {
      if (this.Parent != null && this.Visible)
      {
        txtBoxMessage.Focus();
      }
    }

    void txtBoxMessage_KeyDown(object sender, KeyEventArgs e)
    {
      switch (e.KeyCode)
      {
      case Keys.Up:
        // Up moves to the canvas only when the box is at its minimum height, so in a grown box Up
        // still moves the caret. BeginInvoke defers the focus change until the key event finishes.
        if (txtBoxMessage.Height == _originalSizeY) {
            this.BeginInvoke(new InvokeDelegate(delegate { _chatCanvas.Focus(); } ));
        }
        break;

      case Keys.Back:
        // KeyPress treats a backspace character that arrives without this preceding KeyDown as a
        // request to close the chat.
        if (JiveTalkParams.IsSmartphone)
          back_key_down = true;
        break;

      case Keys.Return:
        // On smartphones, Return inserts CRLF at the caret; for example, caret 5 in "hello world"
        // gives "hello\r\n world" with the caret at 7. A newline inserted at the very end is
        // stripped again by TextChanged.
        if (JiveTalkParams.IsSmartphone) {
          // insert new line after current cursor position
          int cursorIndex = txtBoxMessage.SelectionStart;
          txtBoxMessage.Text = txtBoxMessage.Text.Insert(cursorIndex, "\r\n"); 
          txtBoxMessage.SelectionStart = cursorIndex + 2;
          txtBoxMessage.ScrollToCaret();
          e.Handled = true;
        }
        break;
      }
    }

    private bool NeedsReRender
    {
      get {
        // True when no style was captured, when style or handle display differs from the snapshot,
        // or when the timestamp setting changed.
        return !(_chatStyle != null && _chatStyle.Equals(Preferences.INSTANCE.ChatStyle) && _chatDisplayHandle.Equals(Preferences.INSTANCE.IsChatDisplayHandle))
            || !_displayTimestamps.Equals(Preferences.INSTANCE.IsChatDisplayTimestamps);
      }
    }

    bool back_key_down = false;

    /// <summary>
    /// Tick of the last Enter on empty input. Deactivated resets it to 0.
    /// </summary>
    int _lastReturnTypedTick = 0;

    void txtBoxMessage_KeyPress(object sender, KeyPressEventArgs e)
    {
      if (this.Parent == null || !this.Visible)
        return;

      switch (e.KeyChar)
      {
        case '\r':
          e.Handled = true;

          // Enter acts only with the caret at the end and no selection. Non-blank text is sent;
          // blank text checks for a double press, for example a previous tick of 1000 and a
          // current one of 1300 give a gap of 300, under 500, so the next chat is shown.
          bool cursorAtEnd = txtBoxMessage.SelectionStart == txtBoxMessage.Text.Length && txtBoxMessage.SelectionLength == 0;

          if (cursorAtEnd)
          {
            bool hasText = txtBoxMessage.Text.Trim().Length > 0;
            if (hasText)
            {
              send_Clicked(null, null);
            }
            else {
              // if user pressed, enter on an empty message field within 500ms of last pressing of enter, move to next window
              int previousReturnTick = _lastReturnTypedTick;
              _lastReturnTypedTick = Environment.TickCount;

              // TickCount wraps, but the subtraction, taken unsigned, still gives the right gap
              // across the wrap and against the 0 that Deactivated resets the last tick to.
              if ((uint)(_lastReturnTypedTick - previousReturnTick) < DOUBLE_ENTER_TICK_INTERVAL) {
                SwitchToNextChat();
              }
            }
          }
          break;

        case '\b':
          // Unless the preference makes Back a delete key, a backspace without the matching
          // KeyDown closes the chat after 200 ms. The close is posted back through
          // JiveTalkParams.BeginInvoke. The flag is then cleared so the next press is tested
          // afresh.
          if (JiveTalkParams.IsSmartphone && !Preferences.INSTANCE.IsChatBackspaceDelete)
          {
            if (!back_key_down) 
            {
              e.Handled = true;

              new Thread(delegate()
              {
                Thread.Sleep(200);
                JiveTalkParams.BeginInvoke(new InvokeDelegate(delegate
                {
                  _controller.Close();
                }));
              }).Start();
            }
            back_key_down = false;
          }

          break;
      }
    }
    private List<char> sentenceBuffer = new List<char>();

    /// <summary>
    /// Returns true when another chat was shown. It prefers the last unviewed conversation,
    /// otherwise the one NextConversation gives, and does nothing with fewer than two conversations
    /// or when the choice is this chat.
    /// </summary>
    private bool SwitchToNextChat()
    {
      if (ActiveConversations.NumberOfConversations > 1)
      {
        ConversationController next = ActiveConversations.LastUnviewed;
        if (next == null)
        {
          next = ActiveConversations.NextConversation(_controller);
        }

        if (next != null && next != _controller)
        {
          next.Show();

          return true;
        }
      }

      return false;
    }

    public ConversationController Controller
    {
      get {
        return _controller;
      }
    }

    public Prireria.JiveTalk.Domain.Contact Buddy
    {
      get {
        return _controller.Contact;
      }
    }

    int calculateTextHeight(string txt, int width)
    {
      return DisplayUtils.MeasureString(txt, txtBoxMessage.Font, width).Height;
    }
    
    void txtBoxMessage_TextChanged(object sender, EventArgs args)
    {
      // Trailing CR/LF is stripped and written back. That assignment raises TextChanged again,
      // which now takes the else branch. The caret is clamped, so "hi\r\n" with the caret at 4
      // becomes "hi" with the caret at 2.
      string txt = txtBoxMessage.Text.TrimEnd('\r', '\n');
      if (txt.Length < txtBoxMessage.Text.Length)
      {
        // ugly workaround for TextBox not supporting limited line invalid text
        int selStart = Math.Min(txtBoxMessage.SelectionStart, txt.Length);
        txtBoxMessage.Text = txt;
        txtBoxMessage.SelectionStart = selStart;
      }
      else
      {
        autoFormatText();
        doResize(true);
        checkMenuItemState();
      }
    }

    void autoFormatText()
    {
    }

    void checkMenuItemState()
    {
      // Send is enabled only when EnteredText is non-blank.
      _menuItemSend.Enabled = EnteredText.Length > 0;
    }
    
    protected override void OnParentChanged(EventArgs e) {
      base.OnParentChanged(e);
      
      // doResize skips layout while detached, so it runs again once a parent is set.
      doResize(false);
    }

    void checkUnviewed()
    {
      bool oldState = _hasUnviewed;
      
      _hasUnviewed = !JTWindowManager.IsCurrentlyVisibleToUser(this);
      // Only changes are reported, so repeated messages to a hidden chat notify once.
      if (_hasUnviewed != oldState)
        ActiveConversations.UnviewStateChanged(_controller);
    }
    
    public void MessageReceived(Domain.Message msg)
    {
      if (msg.IsError) {
        // Error messages are shown under SYSTEM_ERROR_IDENTIFIER and leave the resource and
        // unviewed state untouched.
        string errorMessage = "Error " + msg.ErrorCode + ", Message Body: \"" + msg.MessageBody + "\"";
        AddBuddyMessage(SYSTEM_ERROR_IDENTIFIER, null, errorMessage, DateTime.Now, true, false, false, false);
        
      } else {
        // LF is normalised to CRLF for display and logging.
        string messageBody = msg.MessageBody.Replace("\n", "\r\n");
        AddBuddyMessage(Buddy.UIDisplayName, Buddy.Service, messageBody, DateTime.Now, true, msg.IsAutoReply, msg.IsOffline, false);      
        
        string fromResourceIdentifier = msg.FromAddress;
        // The part after the first '/' of FromAddress names the resource. An unknown resource is
        // created with the buddy's mode and added to the buddy, so replies go back to it.
        int resourceIdenfierSlashIndex = fromResourceIdentifier.IndexOf('/');
        if (resourceIdenfierSlashIndex == -1)
        {
          _lastResource = null;
          
        } else {
          string resourceName = fromResourceIdentifier.Substring(resourceIdenfierSlashIndex + 1);
          _lastResource = Buddy.GetResource(resourceName);
          if (_lastResource == null) {
            _lastResource = new Resource(resourceName, Buddy.Mode);
            Buddy.addResource(_lastResource);
          }
        }
        
        checkUnviewed();
      }
    }

    public void Clear()
    {
      _chatCanvas.Clear();
    }
    
    // if we haven't received anything from the other person, we have to default to something for sending
    Resource ResourceToSendTo
    {
      get {
        // Until the buddy has sent from a resource, each read builds a new unnamed Resource owned
        // by the buddy.
        if (_lastResource != null)
          return _lastResource;
          
        Resource res = new Resource("", Buddy.Mode);
        res.setOwner(Buddy);
        return res;
      }
    }

    public ChatMessage LastIM
    {
      get {
        return _chatCanvas.LastIM;
      }
    }

    public bool HasUnviewed
    {
      get {
        return _hasUnviewed;
      }
    }

    internal ChatMessage CreateSelfMessage(string body, Contact buddy, DateTime timestamp)
    {
      // Own messages carry the account's display name, are outgoing and start unconfirmed;
      // send_Clicked confirms them through the server callback.
      return BuildChatMessage(buddy.Account.UIDisplayName, buddy.Service, body, timestamp, false, false, false, true);
    }

    internal void AddSelfMessageToDisplay(ChatMessage msg)
    {
      _chatCanvas.AddMessage(msg, true);

      
      if (Preferences.INSTANCE.IsChatLoggingEnabled)
      {
        int flags = ChatLog.FLAG_NORMAL;
        if (msg.IsErrorMessage) flags = ChatLog.FLAG_ERROR;
        // Own messages are saved with a null contact, while buddy messages are saved with
        // _controller.Contact.
        MyChatLog.SaveChatMessage(null, msg.Message, flags, msg.Timestamp);
      }
    }

    private ChatLog MyChatLog
    {
      get {
        // Created on the first save with the current time, so ChatLogID stays -1 until something
        // is logged.
        if (_chatLog == null) {
          _chatLog = new ChatLog(_controller.Contact.Account, null, _controller.Contact, DateTime.Now);
        }
        return _chatLog;
      }
    }

    public int ChatLogID
    {
      get {
        if (_chatLog == null)
          return -1;

        return _chatLog.ChatID;
      }
    }

    private ChatMessage BuildChatMessage(string from, string service, string body, DateTime timestamp, bool confirmed, bool autoReply, bool offline, bool outgoing)
    {
      // An auto-reply prefix takes precedence over the offline one.
      if (autoReply) {
        body = "<AUTO-REPLY>: " + body;
      } else if (offline) {
        body = "<OFFLINE MSG>: " + body;
      }
      
      ChatMessage msg;
      if (SYSTEM_ERROR_IDENTIFIER.Equals(from)) {
        msg = ChatMessage.CreateErrorMessage(body, timestamp);
      } else {
        msg = ChatMessage.CreateNormalMessage(body, from, service, timestamp, outgoing);
      }
        
      // Only outgoing messages are confirmed here; the confirmed flag has no effect on incoming
      // ones.
      if (msg.IsOutgoing && confirmed) {
        msg.Confirm();
      }
      
      return msg;
    }
    
    internal ChatMessage AddBuddyMessage(string from, string service, string body, DateTime timestamp, bool confirmed, bool autoReply, bool offline, bool outgoing)
    {
      ChatMessage msg = BuildChatMessage(from, service, body, timestamp, confirmed, autoReply, offline, false);
      
      _chatCanvas.AddMessage(msg, true);

      if (Preferences.INSTANCE.IsChatLoggingEnabled) {
        // Flags are combined by OR; for example, an offline message is logged as FLAG_NORMAL |
        // FLAG_OFFLINE.
        int flags = ChatLog.FLAG_NORMAL;
        if (msg.IsErrorMessage) flags |= ChatLog.FLAG_ERROR;
        if (autoReply) flags |= ChatLog.FLAG_AUTO_REPLY;
        if (offline) flags |= ChatLog.FLAG_OFFLINE;
        MyChatLog.SaveChatMessage(_controller.Contact, msg.Message, flags, timestamp);
      }

      return msg;
    }
    
    /// <summary>
    /// With txtChangeTriggered, typing skips layout when the box height is unchanged; resize and
    /// parent changes always lay out.
    /// </summary>
    private void doResize(bool txtChangeTriggered)
    {
      if (this.Parent == null)
        return;
      
      // we need to add a pixel for some reason.. :(
      int txtBoxWidth = this.Width + 2;
      int newHeight = calculateTextHeight(txtBoxMessage.Text, txtBoxWidth-_txtBoxMarginX);
      int availableHeight = this.Height - 60;
      
      // The box grows with its text but leaves 60 px for the canvas and never shrinks below its
      // original height. For example, Width 240, Height 268 and text 14 px high at width 235 give
      // min(208, 21) = 21, then max(21, 21) = 21.
      int maxHeight = Math.Min(availableHeight, newHeight + _txtBoxMarginY);
      
      int txtBoxHeight = Math.Max(maxHeight, _originalSizeY);
      
      if (txtChangeTriggered && txtBoxHeight == txtBoxMessage.Height)
        return;
      
      // With height 268 and box height 21 this gives Y 248. The box overhangs the control by one
      // pixel at the left, right and bottom, and the canvas fills everything above Y.
      int txtBoxY = this.Height - txtBoxHeight + 1;

      this.SuspendLayout();

      txtBoxMessage.Bounds = new Rectangle(-1, txtBoxY, txtBoxWidth, txtBoxHeight);
      _chatCanvas.Bounds = new Rectangle(0, 0, this.Width, txtBoxY);

      this.ResumeLayout();
    }

    protected override void OnResize(EventArgs e)
    {
      doResize(false);
      base.OnResize(e);
    }

    public Control UIComponent
    {
      get {
        return this;
      }
    }
    
    void send_Clicked(object sender, EventArgs args)
    {
      // TrimStart and TrimEnd with an empty array trim whitespace, so blank input sends nothing.
      string body = txtBoxMessage.Text.TrimStart(new char[0]).TrimEnd(new char[0]);
      if (body.Length == 0)
        return;

      this.SuspendLayout();
      
      try
      {
        // The message is built before sending so the server's completion delegate can confirm it
        // and raise the sent alert. It is displayed and the box cleared as soon as SendMessage
        // returns. If SendMessage throws, nothing is displayed and the typed text stays.
        ChatMessage toConfirm =
          CreateSelfMessage(body, Buddy, DateTime.Now);
        
        JiveTalkParams.Server.SendMessage(
          ResourceToSendTo, 
          null, 
          body,
          delegate { toConfirm.Confirm(); AlertEvent.FireNewMessageSentAlert(); });
        
        AddSelfMessageToDisplay(toConfirm);
        txtBoxMessage.Text = "";
        
        Log.info("sent message to " + _controller.Contact.UserName);
      }
      catch(Exception e)
      {
        Log.error("SEND MESSSAGE ERROR", e);
        DisplayUtils.ShowError(e.Message, "Unable to send", e);
      }
      finally 
      {
        this.ResumeLayout();
      }
    }
    
    void clear_Clicked(object sender, EventArgs args)
    {
      Clear();
    }
    
    void close_Clicked(object sender, EventArgs args)
    {
      _controller.Close();
    }
    
    void end_Clicked(object sender, EventArgs args)
    {
      _controller.EndChat();
    }
    
    void buddyList_Clicked(object sender, EventArgs args)
    {
      // This chat is closed before the buddy list is pushed.
      _controller.Close();
      JTWindowManager.PushScreen(BuddyListController.INSTANCE, false);
    }
    
    void emoticons_Clicked(object sender, EventArgs args)
    {
      JTWindowManager.PushScreen(new EmoticonPicker(_controller.Contact, this), true);
    }

    void preferences_Clicked(object sender, EventArgs args)
    {
      JTWindowManager.PushScreen(new PreferencesScreen(this), true);
    }
    
    void setStatus_Clicked(object sender, EventArgs args)
    {
      Account account = _controller.Contact.Account;
      
      if (!account.IsLoggedIn)
        return;
      
      // if we are logged in to more than one account, ask what user wants to do
      if (Accounts.NumberOfLoggedInAccounts > 1) {
        // With several accounts logged in, Cancel aborts, Yes passes a null account to
        // SetStatusController, and No keeps this chat's account.
        DialogResult result = MessageBox.Show("Do you want to set the status for all logged in accounts?", "Set Status",
          MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
        if (result == DialogResult.Cancel)
          return;
        if (result == DialogResult.Yes)
          account = null;
      }

      JTWindowManager.PushScreen(new SetStatusController(account, this), true);
    }

    void chatLogs_Clicked(object sender, EventArgs args)
    {
      try
      {
        JTWindowManager.PushScreen(new ChatLogController(_controller.Contact, this), true);
      }
      catch (Exception ex)
      {
        Log.error("unable to dump chat sessions", ex);
        DisplayUtils.ShowError("Unable to open chat sessions", "Error", ex);
      }
    }

    ScreenMenuItem _menuItemSetStatus;
    ScreenMenuItem _menuItemSend;
    ScreenMenuItem _menuItemClear;
    ScreenMenuItem _menuItemClose;
    ScreenMenuItem _menuItemEnd;
    ScreenMenuItem _menuItemBuddyList;
    ScreenMenuItem _menuItemChatLogs;
    ScreenMenuItem _menuItemEmoticons;
    ScreenMenuItem _menuItemPreferences;

    protected void initMenuItems()
    {
      _menuItemSetStatus = new ScreenMenuItem("Set Status", setStatus_Clicked);
      _menuItemSend = new ScreenMenuItem("Send", send_Clicked);
      _menuItemClear = new ScreenMenuItem("Clear Chat", clear_Clicked);

      // Smartphones get the shorter label.
      string closeString = JiveTalkParams.IsSmartphone ? "Close" : "Close Chat";
      _menuItemClose = new ScreenMenuItem(closeString, close_Clicked);
      _menuItemEnd = new ScreenMenuItem("End Chat", end_Clicked);
      _menuItemBuddyList = new ScreenMenuItem("Buddy List", buddyList_Clicked);
      _menuItemChatLogs = new ScreenMenuItem("Chat Logs", chatLogs_Clicked);
      _menuItemEmoticons = new ScreenMenuItem("Emoticons", emoticons_Clicked);
      _menuItemPreferences = new ScreenMenuItem("Preferences", preferences_Clicked);
    }
    
    public bool IsEmpty
    {
      get {
        // Empty only when there are no messages and nothing has been typed.
        return _chatCanvas.Messages.Count == 0 && TextUtil.isEmpty(EnteredText);
      }
    }

    public List<MenuItem> RightSoftKeyMenuItems
    {
      get {
        List<MenuItem> items = new List<MenuItem>();
       
        // On smartphones the left soft key is Close, so Send goes into this menu; other devices
        // instead get Close at the end.
        if (JiveTalkParams.IsSmartphone)
          items.Add(_menuItemSend);

        items.Add(_menuItemEmoticons);
        items.Add(DisplayUtils.CreateMenuSeparator());
        items.Add(_menuItemEnd);
        items.Add(_menuItemClear);
        items.Add(_menuItemChatLogs);
        items.Add(DisplayUtils.CreateMenuSeparator());

        // The list is rebuilt on every read, so Set Status follows the current login state and a
        // new Advanced submenu is created each time.
        if (_controller.Contact.Account.IsLoggedIn)
          items.Add(_menuItemSetStatus);
        
        items.Add(_menuItemBuddyList);
        items.Add(_menuItemPreferences);

        MenuItem advancedMenu = new MenuItem();
        advancedMenu.Text = "Advanced";
        advancedMenu.MenuItems.Add(
          new ScreenMenuItem("View Log", delegate 
          { 
              JTWindowManager.PushScreen(new LogScreen(this), true); 
          }));
        items.Add(advancedMenu);
          
        if (!JiveTalkParams.IsSmartphone)
        {
          items.Add(DisplayUtils.CreateMenuSeparator());
          items.Add(_menuItemClose);
        }

        return items;
      }
    }
    
    public string EnteredText
    {
      get {
        return txtBoxMessage.Text.TrimStart(new char[0]).TrimEnd(new char[0]);
      }
    }
    
    public ScreenMenuItem LeftSoftKeyMenuItem
    {
      get {
        string entered = EnteredText;
        // The left soft key is Close on smartphones and Send elsewhere.
        return JiveTalkParams.IsSmartphone ? _menuItemClose : _menuItemSend;
      }
    }

    public string Title
    {
      get {
        return Buddy.UIDisplayName;
      }
    }

    public void Activated()
    {
      // After re-rendering, the snapshot is refreshed so the next activation re-renders only on a
      // new preference change.
      if (NeedsReRender)
      {
        Log.info("re-rendering chat");
        _chatCanvas.reRender();
        _chatStyle = Preferences.INSTANCE.ChatStyle;
        _chatDisplayHandle = Preferences.INSTANCE.IsChatDisplayHandle;
        _displayTimestamps = Preferences.INSTANCE.IsChatDisplayTimestamps;
        this.Invalidate();
      }
      justViewed();
      _chatCanvas.Activated();
    }

    public bool Closing()
    {
      if (this.Parent != null) {
        // Detaches itself from its parent and returns false.
        this.Parent.Controls.Remove(this);
      }
      return false;
    }
    
    public void Closed()
    {
      _controller.checkClosed();
      
      _chatCanvas.Closed();
    }

    public void Deactivated()
    {
      _chatCanvas.Deactivated();
      // Reset so the first Enter after reactivation cannot count as a double press.
      _lastReturnTypedTick = 0;
    }

    private void justViewed()
    {
      if (_hasUnviewed)
      {
        // Only the change from unviewed to viewed is reported.
        _hasUnviewed = false;
        ActiveConversations.UnviewStateChanged(_controller);
      }
    }

    public event TitleChangedEventHandler TitleChanged;
    
    public event MenuChangedEventHandler MenuChanged;
    
    internal void ContactUpdated() {
      _chatCanvas.CheckBuddyStatusChanged();
      _chatCanvas.BuddyIconChanged();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.txtBoxMessage = new TextBox();
      this.chatCanvas = new TextBox();
      this.SuspendLayout();
      // 
      // txtBoxMessage
      // 
      this.txtBoxMessage.Anchor = AnchorStyles.None;
      this.txtBoxMessage.Location = new Point(0, 247);
      this.txtBoxMessage.Name = "txtBoxMessage";
      this.txtBoxMessage.Size = new Size(240, 21);
      this.txtBoxMessage.TabIndex = 0;
      // 
      // chatCanvas
      // 
      this.chatCanvas.AcceptsReturn = true;
      this.chatCanvas.Anchor = AnchorStyles.None;
      this.chatCanvas.BackColor = SystemColors.ControlLight;
      this.chatCanvas.BorderStyle = BorderStyle.None;
      this.chatCanvas.Location = new Point(0, 0);
      this.chatCanvas.Multiline = true;
      this.chatCanvas.Name = "chatCanvas";
      this.chatCanvas.ReadOnly = true;
      this.chatCanvas.Size = new Size(240, 240);
      this.chatCanvas.TabIndex = 1;
      this.chatCanvas.TabStop = false;
      // 
      // ChatScreen
      // 
      this.AutoScaleDimensions = new SizeF(96F, 96F);
      this.AutoScaleMode = AutoScaleMode.Dpi;
      this.BackColor = SystemColors.ControlLight;
      this.Controls.Add(this.chatCanvas);
      this.Controls.Add(this.txtBoxMessage);
      this.Name = "ChatScreen";
      this.Size = new Size(240, 268);
      this.ResumeLayout(false);
    }
  }
}
