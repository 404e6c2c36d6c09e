/*
 * Builds the preferences form and saves each setting the moment its control changes, so nothing
 * waits until the screen closes. BuildScreen creates the controls section by section, fills each
 * from Preferences.INSTANCE and attaches a handler that writes the new value back. Buddy-list
 * handlers also invalidate the buddy list model, the auto-away checkbox starts or stops
 * AutoAwayUtils polling, and the login-status handler re-saves every account. Both soft-key items
 * close the screen by popping it from JTWindowManager. Closing pushes the screen it was opened
 * from when one was given.
 */
#region

using System;
using System.Windows.Forms;
using System.Collections.Generic;
using Prireria.JiveTalk.Domain;
using Prireria.JiveTalk;
using System.Drawing;
using Prireria.JiveTalk.Network;

#endregion

namespace Prireria.JiveTalk.View
{
    public class PreferencesScreen : AbstractFormScreen, IScreen
    {
        #region Fields

        /// <summary>
        /// Shared preferences store, read for every initial value and written by every handler.
        /// </summary>
        private Preferences _prefs;

        /// <summary>
        /// Screen to return to on closing; it is null when built with the parameterless
        /// constructor.
        /// </summary>
        private IScreen _screen;

        private CheckBox inputAutoLogin;

        private CheckBox inputLoginLastSatus;

        private ComboBox inputBuddyGrouping;

        private ComboBox inputOfflineGrouping;

        private CheckBox inputBuddySortByStatus;
        private CheckBox inputShowEmptyGroups;
        private CheckBox inputEnableBuddyIcons;

        private ComboBox inputChatStyle;
        

        private CheckBox inputChatTimestamps;
        private CheckBox inputChatDisplayHandle;
        private CheckBox inputChatDisplayBuddyStatusChange;
        private CheckBox inputChatDisplayEmoticons;
        
        private CheckBox inputChatUseServiceEmoticons;
        private CheckBox inputChatLogging;
        private CheckBox inputChatBackspaceDelete;        
        
        private CheckBox inputAutoAwayIdle;
        private TextBox inputMinutesTillIdle;
        private TextBox inputAutoAwayMessage;

        private CheckBox inputNewVersionAlert;
        private CheckBox inputMessageEncryption;
        private CheckBox inputMessageCompression;
        
        /// <summary>
        /// Both soft-key items are built in InitializeMenu with the label Done and the same close
        /// action.
        /// </summary>
        private ScreenMenuItem _menuItemCancel;

        private ScreenMenuItem _menuItemSave;

        #endregion

        #region Constructors

        /// <summary>
        /// this() builds the whole form before _screen is assigned, so nothing in building may rely
        /// on _screen.
        /// </summary>
        public PreferencesScreen(IScreen screen) : this()
        {
            _screen = screen;
        }

        public PreferencesScreen()
        {
            // Assigned before the screen is built, since BuildScreen reads _prefs for each
            // control's initial value.
            _prefs = Preferences.INSTANCE;

            InitializeScreen();

            InitializeMenu();
        }
        #endregion

        #region IScreen impl

        /// <summary>
        /// Each control is created with its saved value first and its handler attached afterwards,
        /// so filling it in does not write back to the preferences. Chat style is the exception.
        /// </summary>
        protected override void BuildScreen()
        {
            CreateLabel("Preferences");

            // ----- general preferences -----
            StartBackgroundPanel(5);
           
            CreatePanelLabel("Buddy List", ContentAlignment.TopCenter, Color.Black);

            CreatePanelLabel("Buddy Grouping:");
            inputBuddyGrouping = CreatePanelComboBox();
            // Items are added and the saved value selected before the handler is attached, so the
            // initial selection saves nothing.
            CreateBuddyGroupList();
            inputBuddyGrouping.SelectedValueChanged += new EventHandler(autosave_BuddyGrouping);

            CreatePanelLabel("Offline Buddies:");
            inputOfflineGrouping = CreatePanelComboBox();
            CreateOfflineGroupList();
            inputOfflineGrouping.SelectedValueChanged += new EventHandler(autosave_OfflineGrouping);
                        
            inputBuddySortByStatus = CreatePanelCheckBox("Sort Buddies By Status", _prefs.IsBuddySortByStatus, 7);
            inputBuddySortByStatus.CheckStateChanged += new EventHandler(autosave_BuddySortByStatus);

            inputShowEmptyGroups = CreatePanelCheckBox("Show Empty Groups", _prefs.IsDisplayEmptyGroups);
            inputShowEmptyGroups.CheckStateChanged += new EventHandler(autosave_ShowEmptyGroups);
           
            inputEnableBuddyIcons = CreatePanelCheckBox("Enable Buddy Icons", _prefs.IsBuddyIconsEnabled);
            inputEnableBuddyIcons.CheckStateChanged += new EventHandler(autosave_EnableBuddyIcons);

            
            // ----- chat prefs -----
            CreatePanelLabel("Chats", ContentAlignment.TopCenter, Color.Black);

            CreatePanelLabel("Chat Style:");
            inputChatStyle = CreatePanelComboBox();
            // This handler is attached before CreateChatStyleList sets SelectedIndex, so that
            // initial selection can raise it and save the style as mapped back from the index.
            inputChatStyle.SelectedValueChanged += new EventHandler(autosave_ChatStyle);
            CreateChatStyleList();

            inputChatTimestamps = CreatePanelCheckBox("Show Timestamps", _prefs.IsChatDisplayTimestamps, 7);
            inputChatTimestamps.CheckStateChanged += new EventHandler(autosave_ChatTimestamps);

            inputChatDisplayHandle = CreatePanelCheckBox("Show My Handle in Chats", _prefs.IsChatDisplayHandle);
            inputChatDisplayHandle.CheckStateChanged += new EventHandler(autosave_ChatDisplayHandle);

            inputChatDisplayBuddyStatusChange = CreatePanelCheckBox("Show Buddy Status Change", _prefs.IsChatDisplayBuddyStatusChange);
            inputChatDisplayBuddyStatusChange.CheckStateChanged += new EventHandler(autosave_ChatDisplayBuddyStatusChange);

            inputChatDisplayEmoticons = CreatePanelCheckBox("Show Emoticons in Chats", _prefs.IsChatDisplayEmoticons);
            inputChatDisplayEmoticons.CheckStateChanged += new EventHandler(autosave_ChatDisplayEmoticons);
            
            inputChatUseServiceEmoticons = CreatePanelCheckBox("Service-Specific Emoticons", _prefs.IsChatUseServiceEmoticons);
            inputChatUseServiceEmoticons.CheckStateChanged += new EventHandler(autosave_ChatUseServiceEmoticons);

            // The backspace option exists only on smartphones. Elsewhere inputChatBackspaceDelete
            // stays null and its handler is never attached, so autosave_ChatBackspaceDelete cannot
            // run there.
            if(JiveTalkParams.IsSmartphone)
            {
                inputChatBackspaceDelete = CreatePanelCheckBox("Backspace Deletes Text", _prefs.IsChatBackspaceDelete);
                inputChatBackspaceDelete.CheckStateChanged += new EventHandler(autosave_ChatBackspaceDelete);
            }

            inputChatLogging = CreatePanelCheckBox("Enable Chat Logging", _prefs.IsChatLoggingEnabled);
            inputChatLogging.CheckStateChanged += new EventHandler(autosave_ChatLogging);
            
            // ----- convenience prefs -----   
            CreatePanelLabel("Login", ContentAlignment.TopCenter, Color.Black);

            inputAutoLogin = CreatePanelCheckBox("Auto Login On Start", _prefs.IsLoginOnStart, 8);
            inputAutoLogin.CheckStateChanged += new EventHandler(autosave_AutoLogin);

            inputLoginLastSatus = CreatePanelCheckBox("Login With Last Status", _prefs.IsLoginLastStatus);
            inputLoginLastSatus.CheckStateChanged += new EventHandler(autosave_LoginLastSatus);
            


            // ----- auto away -----   
            CreatePanelLabel("Auto Away", ContentAlignment.TopCenter, Color.Black);
           
            inputAutoAwayIdle = CreatePanelCheckBox("Auto Away When Idle", _prefs.IsAutoAwayIdle, 8);
            inputAutoAwayIdle.CheckStateChanged += new EventHandler(autosave_AutoAwayIdle);
            
            CreatePanelLabel("Minutes Untill Idle:");            
            // Both text boxes save on LostFocus, so a value is written when the user leaves the
            // box, not on each keystroke.
            inputMinutesTillIdle = CreatePanelTextBox(_prefs.GetMinutesTillIdle.ToString());
            inputMinutesTillIdle.LostFocus += new EventHandler(autosave_MinutesTillIdle);
            // The minutes and message boxes are enabled only while auto away is checked;
            // autosave_AutoAwayIdle keeps them in step afterwards.
            inputMinutesTillIdle.Enabled = inputAutoAwayIdle.Checked;

            CreatePanelLabel("Auto Away Message:");                        
            inputAutoAwayMessage = CreatePanelTextBox(_prefs.GetAutoAwayMessage);
            inputAutoAwayMessage.LostFocus += new EventHandler(autosave_AutoAwayMessage);
            inputAutoAwayMessage.Enabled = inputAutoAwayIdle.Checked;



            // ----- parainoid prefs -----   
            CreatePanelLabel("Miscellaneous", ContentAlignment.TopCenter, Color.Black);

            inputNewVersionAlert = CreatePanelCheckBox("Alert When New Version", _prefs.IsNewVersionAlert, 8);
            inputNewVersionAlert.CheckStateChanged += new EventHandler(autosave_NewVersionAlert);

            // The stored flag is negative, so it is inverted for display. A checked box means
            // encryption is on, and the handler passes Checked to SaveMessageEncryption in that
            // same sense.
            inputMessageEncryption = CreatePanelCheckBox("Enable Msg Encryption", !_prefs.IsEncryptionOff);
            inputMessageEncryption.CheckStateChanged += new EventHandler(autosave_MessageEncryption);

            inputMessageCompression = CreatePanelCheckBox("Enable Msg Compression", _prefs.IsCompressionOn);
            inputMessageCompression.CheckStateChanged += new EventHandler(autosave_MessageCompression);

            EndBackgroundPanel();

        }

        /// <summary>
        /// Always true, because each setting is written by its handler as it changes.
        /// </summary>
        private bool SettingsSaved
        {
            get
            {
                return true;
            }
        }

        /* save prefs as the user makes them */


        private void autosave_AutoLogin(object sender, EventArgs e)
        {
            // Each checkbox handler writes the box's current Checked state, so one handler serves
            // both checking and unchecking.
            _prefs.SaveLoginOnStart(inputAutoLogin.Checked);
        }

        /// <summary>
        /// After the preference is saved, every account is passed back to Accounts.SaveAccount. The
        /// third argument is true only when that account has a password.
        /// </summary>
        private void autosave_LoginLastSatus(object sender, EventArgs e)
        {
            _prefs.SaveLoginLastStatus(inputLoginLastSatus.Checked);
            
            // update all the accounts in the keychain!
            foreach(Account acct in Accounts.AllAccounts)
                Accounts.SaveAccount(acct, false, acct.Password != null);

        }

        private void autosave_BuddySortByStatus(object sender, EventArgs e)
        {
            _prefs.SaveBuddySortByStatus(inputBuddySortByStatus.Checked);
            // Settings that change how the buddy list is sorted, grouped or drawn also call
            // InvalidateModel; the chat settings only save.
            BuddyListController.INSTANCE.InvalidateModel();
        }

        private void autosave_ShowEmptyGroups(object sender, EventArgs e)
        {
            _prefs.SaveShowEmptyGroups(inputShowEmptyGroups.Checked);
            BuddyListController.INSTANCE.InvalidateModel();
        }

        private void autosave_EnableBuddyIcons(object sender, EventArgs e)
        {
            _prefs.SaveEnableBuddyIcons(inputEnableBuddyIcons.Checked);
            BuddyListController.INSTANCE.InvalidateModel();
        }

        private void autosave_ChatTimestamps(object sender, EventArgs e)
        {
            _prefs.SaveChatDisplayTimestamps(inputChatTimestamps.Checked);
        }


        private void autosave_ChatDisplayHandle(object sender, EventArgs e)
        {
            _prefs.SaveChatDisplayHandle(inputChatDisplayHandle.Checked);
        }

        private void autosave_ChatDisplayBuddyStatusChange(object sender, EventArgs e)
        {
            _prefs.SaveChatDisplayBuddyStatusChange(inputChatDisplayBuddyStatusChange.Checked);
        }

        private void autosave_ChatDisplayEmoticons(object sender, EventArgs e)
        {
            _prefs.SaveChatDisplayEmoticons(inputChatDisplayEmoticons.Checked);
        }

        private void autosave_ChatUseServiceEmoticons(object sender, EventArgs e)
        {
            _prefs.SaveChatUseServiceEmoticons(inputChatUseServiceEmoticons.Checked);
        }

        private void autosave_ChatBackspaceDelete(object sender, EventArgs e)
        {
            _prefs.SaveChatBackspaceDelete(inputChatBackspaceDelete.Checked);
        }

        private void autosave_ChatLogging(object sender, EventArgs e)
        {
            _prefs.SaveChatLogging(inputChatLogging.Checked);
        }

        private void autosave_AutoAwayIdle(object sender, EventArgs e)
        {
            // The order is: save first, then make the two text boxes follow the checkbox, then
            // start polling fresh or cancel whichever AutoAwayUtils timer is running. Starting
            // also clears any current auto-away flag.
            _prefs.SaveAutoAwayIdle(inputAutoAwayIdle.Checked);
            inputMinutesTillIdle.Enabled = inputAutoAwayIdle.Checked;
            inputAutoAwayMessage.Enabled = inputAutoAwayIdle.Checked;
            
            if(inputAutoAwayIdle.Checked)
                AutoAwayUtils.InitCheckAutoAway();
            else
                AutoAwayUtils.StopAutoAwayTimer();
        }

        /// <summary>
        /// Parses the typed minutes. Text that is not a number, or too large a number, falls back
        /// to 10 and the box is reset to show it. Zero or a negative number also saves 10, but the
        /// box keeps what was typed.
        /// </summary>
        private void autosave_MinutesTillIdle(object sender, EventArgs e)
        {
            int mins = 10;
            try
            { 
                // For example, "25" saves 25. "0" saves 10 while the box still shows 0. "abc"
                // saves 10 and rewrites the box to 10.
                int entered = Convert.ToInt32(inputMinutesTillIdle.Text);
                if(entered > 0)
                    mins = entered;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                // mins is still 10 here, because a throw from Convert.ToInt32 skips the
                // assignment.
                inputMinutesTillIdle.Text = mins.ToString();
            }

            _prefs.SaveMinutesTillIdle(mins);
        }

        private void autosave_AutoAwayMessage(object sender, EventArgs e)
        {
            // The text is saved exactly as typed. It is the message setAutoAway applies and
            // BackFromIdle matches when reverting accounts.
            _prefs.SaveAutoAwayMessage(inputAutoAwayMessage.Text);
        }

        private void autosave_NewVersionAlert(object sender, EventArgs e)
        {
            _prefs.SaveNewVersionAlert(inputNewVersionAlert.Checked);
        }

        private void autosave_MessageEncryption(object sender, EventArgs e)
        {
            _prefs.SaveMessageEncryption(inputMessageEncryption.Checked);
        }
        
        private void autosave_MessageCompression(object sender, EventArgs e)
        {
            _prefs.SaveMessageCompression(inputMessageCompression.Checked);
        }                

        private void autosave_BuddyGrouping(object sender, EventArgs e)
        {
            // SelectedItem is one of the strings added in CreateBuddyGroupList, so the saved value
            // is None, Account or Group.
            _prefs.SaveBuddyGrouping(inputBuddyGrouping.SelectedItem.ToString());
            BuddyListController.INSTANCE.InvalidateModel();
        }

        private void autosave_OfflineGrouping(object sender, EventArgs e)
        {
            // The saved value is one of the items added in CreateOfflineGroupList: Group, Show or
            // Hide.
            _prefs.SaveOfflineGrouping(inputOfflineGrouping.SelectedItem.ToString());
            BuddyListController.INSTANCE.InvalidateModel();
        }

        private void CreateBuddyGroupList()
        {
            ComboBox.ObjectCollection col = inputBuddyGrouping.Items;
            col.Add("None");
            col.Add("Account");
            col.Add("Group");
            // The stored string is selected by value, so it must equal one of these items to
            // appear selected.
            inputBuddyGrouping.SelectedItem = _prefs.BuddyGrouping;
        }
        private void CreateOfflineGroupList()
        {
            ComboBox.ObjectCollection col = inputOfflineGrouping.Items;
            col.Add("Group");
            col.Add("Show");
            col.Add("Hide");
            inputOfflineGrouping.SelectedItem = _prefs.OfflineGrouping;
        }

        /// <summary>
        /// Converts the combo position to a stored style constant; with nothing selected (-1) the
        /// result is bubbles.
        /// </summary>
        private string EnteredChatStyle
        {
            get
            {
                return indexToChatStyle(inputChatStyle.SelectedIndex);
            }
        }

        private void autosave_ChatStyle(object sender, EventArgs e)
        {
            _prefs.SaveChatStyle(EnteredChatStyle);
        }

        private void CreateChatStyleList()
        {
            // Each label's position is the index that chatStyleToIndex and indexToChatStyle agree
            // on, so reordering these items means changing both methods.
            ComboBox.ObjectCollection col = inputChatStyle.Items;
            col.Add("Bubbles");
            col.Add("Old School");
            col.Add("Classic");
            col.Add("Classic Alternating Colors");
            col.Add("Classic Ping Pong");
            inputChatStyle.SelectedIndex = chatStyleToIndex(_prefs.ChatStyle);
        }

        /// <summary>
        /// Inverse of indexToChatStyle for indices 0 to 4. Any string matching none of the four
        /// named constants, bubbles included, maps to 0. cs must not be null, since Equals is
        /// called on it.
        /// </summary>
        private int chatStyleToIndex(string cs)
        {
            if(cs.Equals(Preferences.CHAT_STYLE_CLASSIC_PINGPONG))
                return 4;
            else if(cs.Equals(Preferences.CHAT_STYLE_CLASSIC_COLORS))
                return 3;
            else if(cs.Equals(Preferences.CHAT_STYLE_CLASSIC))
                return 2;
            else if(cs.Equals(Preferences.CHAT_STYLE_OLDSCHOOL))
                return 1;
            else
                return 0;
        }

        /// <summary>
        /// For example, 3 gives CHAT_STYLE_CLASSIC_COLORS, and any index outside 1 to 4, such as
        /// -1, gives CHAT_STYLE_BUBBLES.
        /// </summary>
        private string indexToChatStyle(int index)
        {
            if(index == 4)
                return Preferences.CHAT_STYLE_CLASSIC_PINGPONG;
            else if (index == 3)
                return Preferences.CHAT_STYLE_CLASSIC_COLORS;
            else if (index == 2)
                return Preferences.CHAT_STYLE_CLASSIC;
            else if (index == 1)
                return Preferences.CHAT_STYLE_OLDSCHOOL;
            else
                return Preferences.CHAT_STYLE_BUBBLES;
        }

        /// <summary>
        /// Both items run DoClose, so either key only closes the screen; every setting has already
        /// been saved by its handler.
        /// </summary>
        private void InitializeMenu()
        {
            _menuItemCancel = new ScreenMenuItem("Done", DoClose);
            _menuItemSave = new ScreenMenuItem("Done", DoClose);
        }

        #endregion

        #region IScreen impl

        public Control UIComponent
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// A new single-item list is built on each read.
        /// </summary>
        public List<MenuItem> RightSoftKeyMenuItems
        {
            get
            {
                List<MenuItem> list = new List<MenuItem>();
                list.Add(_menuItemSave);
                return list;
            }
        }

        /// <summary>
        /// The left soft key uses the same item as the right-hand menu.
        /// </summary>
        public ScreenMenuItem LeftSoftKeyMenuItem
        {
            get
            {
                return _menuItemSave;
            }
        }

        public string Title
        {
            get
            {
                return "Preferences";
            }
        }

        public void Activated()
        {
        }

        public void Deactivated()
        {
        }

        /// <summary>
        /// When a return screen was given, it is pushed back and true is returned; otherwise
        /// nothing is pushed and false is returned.
        /// </summary>
        public bool Closing()
        {
            if (_screen != null)
            {
                JTWindowManager.PushScreen(_screen, true);
                return true;
            }
            else
            {
                return false;
            }
        }

        public void Closed()
        {
        }

        public event TitleChangedEventHandler TitleChanged;

        public event MenuChangedEventHandler MenuChanged;

        /// <summary>
        /// Both soft-key items route here, and closing pops this screen from JTWindowManager.
        /// </summary>
        private void DoClose(object sender, EventArgs e)
        {
            close();
        }

        private void close()
        {
            JTWindowManager.PopScreen(this);
        }

        #endregion
    }
}
