/*
 * Lets the user add a buddy to a logged-in account, or edit an existing buddy's nickname and
 * group, and sends the change to JiveTalkParams.Server. Each constructor sets _isNew, _account,
 * _groupName and _buddy before InitScreen runs, and BuildScreen reads them to choose between
 * editable name and account fields (adding) or fixed labels (editing). The soft-key menus follow
 * the same flag: the left key runs DoAdd or DoUpdate, and the right menu holds Cancel, plus Remove
 * when editing. DoAdd and DoRemove pop the screen only when the server call succeeds, while
 * DoUpdate pops it even after showing an error.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;

using Prireria.JiveTalk.Domain;
using MenuItem = System.Windows.Forms.MenuItem;

namespace Prireria.JiveTalk.View {
    /// <summary>
    /// Screen shown through JTWindowManager; the IScreen members near the end supply its title and
    /// soft-key menus.
    /// </summary>
    public class AddBuddyScreen : AbstractFormScreen, IScreen {

        /// <summary>
        /// _isNew picks add or edit mode throughout; _buddy is set only for an edit, and _account
        /// and _groupName preset the account combo and the group box.
        /// </summary>
        private bool _isNew;
        private Contact _buddy;
        private Account _account;
        private string _groupName;

        private TextBox buddyUsername;
        private TextBox buddyNickname;
        private TextBox buddyGroup;
        private ComboBox buddyAccount;
        private FormImage buddyAccountImg;

        private ScreenMenuItem _menuItemAdd;
        private ScreenMenuItem _menuItemUpdate;
        private ScreenMenuItem _menuItemCancel;
        private ScreenMenuItem _menuItemRemove;

        /**************************************
         * Constructors
         *************************************/
        public AddBuddyScreen(bool isNew) {
            // With no account or group given, the combo starts on the first logged-in account and
            // the group box is blank.
            _isNew = isNew;
            InitScreen();
        }

        /// <summary>
        /// Preselects this account in the combo when BuildScreen runs.
        /// </summary>
        public AddBuddyScreen(Account account) {
            _account = account;
            _isNew = true;
            InitScreen();
        }

        public AddBuddyScreen(Group group) {
            // The chats, offline and all-buddies groups are named by internal keys, which are no
            // group to add to. An account's group names its account instead.
            _account = group.Account;
            if (group.IsRealGroup && !group.IsAllGroup)
                _groupName = group.Name;

            _isNew = true;
            InitScreen();
        }

        /// <summary>
        /// Only an edit keeps _buddy; with isNew true the buddy just prefills account and group. A
        /// first display group of "Unfiled" shows as an empty box, and DoUpdate maps it the same
        /// way, so leaving the box untouched moves nothing.
        /// </summary>
        public AddBuddyScreen(Contact buddy, bool isNew) {
            _account = buddy.Account;
            _groupName = (buddy.getGroupsForDisplay()[0] == "Unfiled") ? "" : buddy.getGroupsForDisplay()[0];
            if (!isNew)
              _buddy = buddy;
            _isNew = isNew;
            InitScreen();
        }

        /*************************************
         * Screen Init/Construction
         *************************************/

        private void InitScreen() {
            InitializeScreen();
            InitializeMenu();
        }

        protected override void BuildScreen()
        {
            StartBackgroundPanel();

            CreatePanelLabel("Buddy Screen Name:");

            // In edit mode the screen name and account are fixed labels, because EnteredBuddyname
            // and DoUpdate take them from _buddy rather than from any input.
            if (!_isNew && _buddy != null)
            {
                CreatePanelValueLabel(_buddy.UserName);

                CreatePanelLabel("Account:");
                FormImage img = CreatePanelServiceImage(_buddy.Account.Service);
                CreatePanelValueLabel(_buddy.Account.UserName, img);
            }
            else
            {
                buddyUsername = CreatePanelTextBox("");

                CreatePanelLabel("Account:");

                // The "aim" image is only a starting picture; ChangeAccountImage below replaces it
                // with the selected account's service.
                buddyAccountImg = CreatePanelServiceImage("aim");
                buddyAccount = CreatePanelComboBox(buddyAccountImg);
                CreateAccountList();

                if (_account != null)
                    buddyAccount.SelectedItem = _account;

                ChangeAccountImage((Account)buddyAccount.SelectedItem);

                // The handler is attached after the first selection is made, so that selection is
                // covered by the direct ChangeAccountImage call above instead.
                buddyAccount.SelectedIndexChanged += new EventHandler(buddyAccount_SelectedIndexChanged);
            }

            CreatePanelLabel("Buddy Nickname:");
            buddyNickname = CreatePanelTextBox((_buddy != null && _buddy.Name != null) ? _buddy.Name : "");

            // When editing, the nickname box gets the initial focus since the name and account
            // cannot change.
            if (!_isNew && _buddy != null)
              FocusOnLoad = buddyNickname;

            CreatePanelLabel("Group:");
            buddyGroup = CreatePanelTextBox((_groupName != null) ? _groupName : "");

            EndBackgroundPanel();
        }

        /// <summary>
        /// Fills the combo with logged-in accounts only, in AllAccounts order, and selects the
        /// first as default; the constructor's account may override it afterwards.
        /// </summary>
        private void CreateAccountList()
        {
            ComboBox.ObjectCollection col = buddyAccount.Items;
            List<Account> allAccounts = Accounts.AllAccounts;
            foreach (Account account in allAccounts)
            {
                // just show the logged in accounts when creating a new buddy
                if (!account.IsLoggedIn)
                    continue;
                col.Add(account);
            }
            buddyAccount.SelectedIndex = 0;
        }

        private void ChangeAccountImage(Account account)
        {
            buddyAccountImg.setService(account.Service);
        }

        public string EnteredBuddyname {
            get {
                // An empty trim-character array makes TrimStart and TrimEnd strip white space, so
                // "  Bob " becomes "bob" when adding; in edit mode the stored user name is
                // returned unchanged.
                return _isNew ? buddyUsername.Text.TrimStart(new char[] { }).TrimEnd(new char[] { }).ToLower() : _buddy.UserName;
            }
        }

        public string EnteredGroup {
            get {
                return buddyGroup.Text.TrimStart(new char[] { }).TrimEnd(new char[] { });
            }
        }

        public string EnteredNickname {
            get {
                return buddyNickname.Text.TrimStart(new char[] { }).TrimEnd(new char[] { });
            }
        }

        private void DoAdd(object sender, EventArgs e) {

            // An empty handle puts focus on the name box and shows a message without contacting
            // the server.
            string buddyname = this.EnteredBuddyname;
            if (buddyname.Length == 0) {
                showValidationError("Please enter a buddy handle", "Invalid Buddy Handle", buddyUsername);
                return;
            }

            Contact contact = new Contact((Account)this.buddyAccount.SelectedItem, buddyname);
            contact.Name = this.EnteredNickname;

            // A blank group falls back to the service's default group. A non-blank group is sent
            // trimmed.
            string group = this.EnteredGroup == "" ? (contact.Account.Service == "yahoo" ? "Friends" : "Buddies") : this.EnteredGroup;

            // The screen closes only when addContact returns; on an exception it stays open so the
            // user can retry.
            try {
                JiveTalkParams.Server.addContact(contact, group);
                close();
            }
            catch (Exception exc) {
                Log.error("Add Contact Error", exc);
                DisplayUtils.ShowError("Unable to add buddy, please try again in a few minutes.", null, exc);
            }
        }

        /// <summary>
        /// A fresh contact carries only account and user name, with Name filled in only when the
        /// nickname changed.
        /// </summary>
        private void DoUpdate(object sender, EventArgs e) {
            // my shallow copy operator is not working.
            Contact contact = new Contact(_buddy.Account, _buddy.UserName);
            // A null stored nickname counts as "", so an empty box against a missing nickname
            // sends no update.
            if (!(_buddy.Name ?? "").Equals(this.EnteredNickname)) {
                contact.Name = this.EnteredNickname;

                try {
                    JiveTalkParams.Server.updateContact(contact);
                }
                catch (Exception exc) {
                    Log.error("Update Contact Error", exc);
                    DisplayUtils.ShowError("Unable to update buddy's nickname, please try again in a few minutes.", null, exc);
                }
            }

            string oldGroup = _buddy.getGroupsForDisplay()[0].Equals("Unfiled") ? "" : _buddy.getGroupsForDisplay()[0];

            // Example: old group "" (shown for "Unfiled") and entered "Work" calls
            // moveContact(contact, "Work", ""). A nickname failure does not stop this step.
            if (!oldGroup.Equals(this.EnteredGroup)) {
                // change the group
                try {
                    JiveTalkParams.Server.moveContact(contact, this.EnteredGroup, oldGroup);
                }
                catch (Exception exc) {
                Log.error("Move Contact Error", exc);
                    DisplayUtils.ShowError("Unable to update buddy's group, please try again in a few minutes.", null, exc);
                }
            }

            // Closes even if either server call failed, after its error has been shown.
            close();
        }

        private void showValidationError(string message, string caption, Control focus)
        {
            if (focus != null)
                focus.Focus();
            // Focus moves first; the message box is posted through BeginInvoke so it opens after
            // the current menu handler has returned.
            this.BeginInvoke(new InvokeDelegate(delegate()
            {
                MessageBox.Show(message, caption,
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation,
                    MessageBoxDefaultButton.Button1);
            }));
        }

        private void DoRemove(object sender, EventArgs e) {
            Contact contact = new Contact(_buddy.Account, _buddy.UserName);
            try {
                JiveTalkParams.Server.removeContact(contact);
                close();
            }
            catch (Exception exc) {
                Log.error("Remove Contact Error", exc);
                DisplayUtils.ShowError("Unable to remove buddy, please try again in a few minutes.", null, exc);
            }
        }

        private void DoClose(object sender, EventArgs e) {
            close();
        }

        private void close() {
            JTWindowManager.PopScreen(this);
        }

        private void InitializeMenu() {
            _menuItemAdd = new ScreenMenuItem("Add", new EventHandler(this.DoAdd));
            _menuItemUpdate = new ScreenMenuItem("Update", new EventHandler(this.DoUpdate));

            _menuItemRemove = new ScreenMenuItem("Remove Buddy", new EventHandler(this.DoRemove));
            _menuItemCancel = new ScreenMenuItem("Cancel", new EventHandler(this.DoClose));
        }

        public Control UIComponent {
            get { return this; }
        }

        /// <summary>
        /// Cancel always; the separator and Remove Buddy are added only when editing an existing
        /// buddy.
        /// </summary>
        public List<MenuItem> RightSoftKeyMenuItems {
            get {
                List<MenuItem> list = new List<MenuItem>();
                list.Add(_menuItemCancel);
                if (!_isNew) {
                    list.Add(DisplayUtils.CreateMenuSeparator());
                    list.Add(_menuItemRemove);
                }

                return list;
            }
        }

        public ScreenMenuItem LeftSoftKeyMenuItem {
            get {
                return _isNew ? _menuItemAdd : _menuItemUpdate;
            }
        }

        public string Title {
            get { return _isNew ? "Add Buddy" : "Edit Buddy"; }
        }

        public void Activated() {
        }

        public void Deactivated() {
        }

        public bool Closing() {
            return false;
        }

        public void Closed() {
        }

        public event TitleChangedEventHandler TitleChanged;
        public event MenuChangedEventHandler MenuChanged;

        /// <summary>
        /// Keeps the service image beside the combo in step with the chosen account.
        /// </summary>
        private void buddyAccount_SelectedIndexChanged(object sender, EventArgs e) {
            ChangeAccountImage((Account)buddyAccount.SelectedItem);
        }

        //*** Let's just let visual C# deal with these incomprehensible methods ***

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {

        }

        private IContainer components = null;
    }
}
