/*
 * Builds a form for adding a new messaging account or for editing or logging in an existing one,
 * with fields chosen per service: gtalk and jabber get priority and resource, jabber also gets
 * host, port and legacy SSL, msn gets no login-invisible box, and the rest get login-invisible.
 * The constructors set flags, then InitScreen lays out the panel, wires text-box context menus and
 * creates the menu items. For a new account, changing the network adds or removes those
 * service-specific fields. Login and Save both validate, copy the inputs onto an Account, save it
 * through Accounts and pop the screen; Login also starts a login through BuddyListController.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;

using Prireria.JiveTalk.Domain;

namespace Prireria.JiveTalk.View
{
	public class LoginScreen : AbstractFormScreen, IScreen   
	{
    
		/// <summary>
		/// Null on the add-account screen; set to the account being edited otherwise, and that same
		/// object is changed and saved.
		/// </summary>
		private Account _account;
    private bool _isNew; 
    /// <summary>
    /// Swaps which of Login and Save sits on the left soft key and which in the right menu, and
    /// picks the "Login" title for existing accounts.
    /// </summary>
    private bool _defaultLogin; 
    /// <summary>
    /// The initial states of the three checkboxes; the checkbox values, not these flags, are read
    /// when saving.
    /// </summary>
    private bool _savePassword; 
    private bool _doLoginAll; 
    private bool _doLoginInvisible;
    
    private TextBox inputUsername;
    private TextBox inputPassword;
    private ComboBox inputNetworks;
    private CheckBox inputSavePassword;
    private CheckBox  inputLoginAll;
    private CheckBox  inputLoginInvisible;
    
    private FormImage networkImg;

    /// <summary>
    /// These service-specific controls are null whenever the current service does not show them;
    /// the remove methods reset them to null, and the network handler tests them for null to know
    /// what is on screen.
    /// </summary>
    private Label labelHost;
    private Label labelPort;
    private Label labelResource;
    private Label labelPriority;
    private TextBox inputHost;
    private TextBox  inputPort;
    private TextBox  inputResource;
    private CheckBox inputLegacySsl;
    private TextBox  inputPriority;
    
    //menu items    
    private ScreenMenuItem _menuItemCancel;
    private ScreenMenuItem _menuItemLogin;
    private ScreenMenuItem _menuItemSave;
    private ScreenMenuItem _menuItemDelete;
    
    #region constructors
		
    // creating a new account
		public LoginScreen(bool defaultLogin)
		{			
			// New accounts start with Save Password and Login All checked and Login Invisible
			// unchecked.
			_defaultLogin = defaultLogin;
      _isNew = true;
      _savePassword = true;
      _doLoginAll = true;
      _doLoginInvisible = false;
			InitScreen();
		} 
			
    // editing a existing account
    public LoginScreen(Account acct, bool defaultLogin)
		{ 
            _account = acct;
            _defaultLogin = defaultLogin;
			_isNew = false;
            // Save Password starts checked only when the account has a stored password.
            _savePassword = acct.Password != null;
            _doLoginAll = acct.IsAutoLogin;
            _doLoginInvisible = acct.IsLoginInvisible;
			InitScreen();
        } 
    #endregion constructors
    
    private void InitScreen()
	{ 
		// Base-class screen setup runs first, so the controls exist before the context menus are
		// attached and the menu items are created.
		InitializeScreen();
        TextBoxContextMenu.InitScreen(this);
        InitializeMenu(); 
	} 
    //from base
    protected override void BuildScreen()
	{
    // Every control is created between StartBackgroundPanel and EndBackgroundPanel, in the order
    // it appears on screen.
    StartBackgroundPanel();
        if (_isNew)
        {
            CreatePanelLabel("Network (Select One):");
            // Starts with the aim image; the network handler replaces it once the combo box gets a
            // selection.
            networkImg = CreatePanelServiceImage("aim");
            inputNetworks = CreatePanelComboBox(networkImg);
            inputNetworks.SelectedValueChanged += new EventHandler(networks_SelectedIndexChanged);
            
            CreatePanelLabel("Username:");
            inputUsername = CreatePanelTextBox("");
        }
        else
        {
            CreatePanelLabel("Network:");
            FormImage serviceImage=CreatePanelServiceImage(_account.Service);
            CreatePanelValueLabel(DisplayUtils.GetServiceDisplayName(_account.Service),serviceImage);

            CreatePanelLabel("Username:");
            CreatePanelValueLabel(_account.UserName);
        }
        
        CreatePanelLabel("Password:");
        // Prefills the stored password only when editing and one was saved; otherwise the box
        // starts empty.
        String password = !_isNew && _account.Password != null ? _account.Password : "";	
        inputPassword = CreatePanelTextBox(password);
        inputPassword.PasswordChar = '*';
        // When editing, the username is fixed, so focus goes straight to the password box.
        if (!_isNew) FocusOnLoad = inputPassword;
        
        
        inputSavePassword = CreatePanelCheckBox("Save Password", _savePassword, 10);
        inputSavePassword.CheckStateChanged += new EventHandler(savePassword_CheckStateChanged);
        
        inputLoginAll = CreatePanelCheckBox("Include In Login All", _doLoginAll);
        inputLoginAll.CheckStateChanged += new EventHandler(loginAll_CheckStateChanged);
        
        if (_isNew)
        {
            // The login-invisible box is added before the network list is filled, so the handler
            // that runs on the first selection can take it off again if that network has no such
            // option.
            addLoginInvisibleField();
            CreateNetworkList();
        }
        else
        {
            // For an existing account the service cannot change, so the fields are laid out once
            // here and the network handler is never wired.
            if (_account.Service.Equals("gtalk") || _account.Service.Equals("jabber"))
            {
                addPriorityResourceFields();
                // An undefined priority shows as an empty box, which EnteredPriority turns back
                // into int.MinValue.
                inputPriority.Text = _account.IsPriorityDefined ? _account.Priority.ToString() : "";
                inputResource.Text = _account.ResourceName != null ? _account.ResourceName : "";
            }
            else if (_account.Service.Equals("msn"))
            {
                // no login invisible for msn 
            }
            else
            {
                addLoginInvisibleField();
                inputLoginInvisible.Checked = _account.IsLoginInvisible;
            }
            
            if (_account.Service.Equals("jabber"))
            {
                addJabberFields();
                inputHost.Text = _account.ServerHost != null ? _account.ServerHost : "";
                // A port of 0 shows as empty, matching EnteredPort, which reads empty text as 0.
                inputPort.Text = _account.ServerPort != default(int) ? _account.ServerPort.ToString() : "";
                inputLegacySsl.Checked = !_isNew && _account.IsLegacySSL;
            }
        }
    EndBackgroundPanel();
        
	} 
    
    private void CreateNetworkList()
    {
        //add list items
        ComboBox.ObjectCollection items = inputNetworks.Items;
        // Fills the combo box from DisplayUtils, then selects the first entry; the change of
        // selection raises SelectedValueChanged and runs the network handler.
        items = DisplayUtils.getNewtorkComboBoxItems(items);
        inputNetworks.SelectedIndex=0;
    }
    private void ChangeNetworkImage(int index)
    {
        // The image comes from the service name that matches the combo index, scaled before it is
        // set.
        AlphaImage networkAlphaImg = ImageSet.GetAlphaImage(DisplayUtils.indexToService(index));
        networkImg.setImage(networkAlphaImg.ResizeByScale());
    }
    #region UIControl
    public String EnteredService
    {
        // A new account takes its service from the combo selection; an existing one keeps the
        // stored service.
        get { return _isNew ? DisplayUtils.indexToService(inputNetworks.SelectedIndex) : _account.Service; }
    }

    public String EnteredUsername
    {
        get { return _isNew ? inputUsername.Text.TrimStart(new char[0]).TrimEnd(new char[0]).ToLower() : _account.UserName; }
    }

    public String EnteredPassword
    {
        get { return inputPassword.Text; }
    }

    public bool EnteredAutoLogin
    {
        get { return inputLoginAll.Checked; }
    }

    public bool EnteredLoginInvisible
    {
        // inputLoginInvisible is null for jabber, gtalk and msn, so this is read only for other
        // services, as GetAccountToSave does.
        get { return inputLoginInvisible.Checked; }
    }

    public bool EnteredSavePassword
    {
        get { return inputSavePassword.Checked; }
    }

    public int EnteredPriority
    {
        // Empty text gives int.MinValue; any other text must already have passed the numeric check
        // in ValidateForm, or Convert.ToInt32 throws.
        get { return inputPriority.Text.Length == 0 ? int.MinValue : Convert.ToInt32(inputPriority.Text); }
    }

    public String EnteredHost
    {
        get { return inputHost.Text.Length == 0 ? null : inputHost.Text; }
    }

    public int EnteredPort
    {
        // Empty text gives 0, the same value BuildScreen shows as an empty box.
        get { return inputPort.Text.Length == 0 ? 0 : Convert.ToInt32(inputPort.Text); }
    }

    public String EnteredResource
    {
        get { return inputResource.Text.Length == 0 ? null : inputResource.Text; }
    }

    public bool EnteredLegacySsl
    {
        get { return inputLegacySsl.Checked; }
    }

    private void showValidationError(String message, String caption, Control focus)
    {
        // Focuses the offending control at once, while BeginInvoke shows the message box later on
        // the UI thread, after the current menu handler has returned.
        if (focus != null) focus.Focus();
        InvokeDelegate d = delegate()
                               {
                                   MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                               };
        BeginInvoke(d);
    }

    /// <summary>
    /// Returns false on the first failed check after showing its message, so the callers stop
    /// before saving anything.
    /// </summary>
    private bool ValidateForm()
    {
        if (!ValidateUsername()) return false;
        if (EnteredService.Equals("gtalk") || EnteredService.Equals("jabber"))
        {
            if (inputPriority.Text.Length != 0)
            {
                try
                {
                    int priority = int.Parse(inputPriority.Text);
                    // The range is inclusive on both ends: -128 and 128 pass, 129 or -129 fail,
                    // and text that does not parse, such as "abc", fails through the catch.
                    if (priority < -128 || priority > 128)
                    {
                        showValidationError("Please enter a valid priority between 128 and -128", "Invalid Priority",inputPriority);
                        return false;
                    }
                }
                catch (Exception e)
                {
                    showValidationError("Please enter a valid priority between 128 and -128", "Invalid Priority", inputPriority);
                    return false;
                }
            }
        }
        if (EnteredService.Equals("jabber"))
        {
            // An empty port is allowed and later saved as 0; any other text only has to parse as
            // an int.
            if (inputPort.Text.Length != 0)
            {
                try
                {
                    int port = int.Parse(inputPort.Text);
                }
                catch (Exception e)
                {
                    showValidationError("Please enter a valid port number", "Invalid Port", inputPort);
                    return false;
                }
            }
        }

        return true;
     }

    private bool ValidateUsername()
    {
        // Only new accounts are checked, because an existing account's username cannot be edited
        // on this screen.
        if (_isNew)
        {
            String service = EnteredService;
            String selectedNetwork = (String)inputNetworks.SelectedItem;
            String username = EnteredUsername;
            if (username.Length == 0)
            {
                // Clears the box, since the trimmed value being empty means it held only
                // whitespace.
                inputUsername.Text = "";
                showValidationError("Please enter your username", "Invalid Username", inputUsername);
                return false;
            }

            int atIndex = username.IndexOf('@');
            if ("jabber".Equals(service) || "msim".Equals(service)  || "msn".Equals(service))
            {
                if (atIndex == -1 || username.LastIndexOf('.') < atIndex || username.IndexOf(' ') != -1)
                {
                    inputUsername.Focus();
                    showValidationError(selectedNetwork + " usernames must be in the form of an email address (for example, jane@example.com)", "Invalid Username", inputUsername);
                    return false;
                }
            }
            if ("icq".Equals(service))
            {
                bool valid;
                try
                {
                    // ICQ names must parse as a positive int, so "0", "abc" or a number too large
                    // for int all fail.
                    valid = int.Parse(username) > 0;
                }
                catch (Exception e1)
                {
                    valid = false;
                }
                if (!valid)
                {
                    showValidationError("Username must be an ICQ number", "Invalid Username", inputUsername);
                    return false;
                }
            }
            if ("jabber".Equals(service) && (username.IndexOf("@gmail.com") != -1 || username.IndexOf("@googlemail.com") != -1))
            {
                // Moving a gmail address from jabber to gtalk changes the combo selection, which
                // reruns the network handler and rearranges the fields; EnteredService reads gtalk
                // from here on.
                inputNetworks.SelectedIndex = DisplayUtils.serviceToIndex("gtalk");
                if (Log.IsInfoEnabled) Log.info("ServiceType set to GTalk, username=" + username);
            }
            else if ("gtalk".Equals(service))
            {
                if (atIndex == -1)
                {
                    inputUsername.Text = username + "@gmail.com";
                    if (Log.IsInfoEnabled) Log.info("Appended @gmail.com to GTalk username, username=" + inputUsername.Text);
                }
            }
            // Runs after any service switch or address completion, so the duplicate check sees the
            // final service and username.
            if (Accounts.HasAccount(EnteredService, EnteredUsername))
            {
                Log.error("Account already exists");
                showValidationError("Account already exists!", "Invalid username", inputUsername);
                return false;
            }

        }
        return true;
    }

    private void DoCancel(Object sender, EventArgs e)
    {
        close();
    }

    private void DoDelete(Object sender, EventArgs e)
    {
         // The screen closes only when BuddyListController reports the deletion went through.
         if (BuddyListController.INSTANCE.DoDeleteAccount(_account)) close();
    }

    private void DoLogin(Object sender, EventArgs e)
    {

        // Order matters: validate, save the account, log in with the typed password even if it is
        // not being saved, then close.
        if (!ValidateForm()) return;

        Account acct = GetAccountToSave();
        Accounts.SaveAccount(acct,_isNew,EnteredSavePassword); 
        BuddyListController.INSTANCE.DoLogin(acct, EnteredPassword);
        close();
    }

    private void DoSave(Object sender, EventArgs e)
    {
        if (!ValidateForm()) return;
        Account acct = GetAccountToSave();
        Accounts.SaveAccount(acct, _isNew, EnteredSavePassword);
        close();
    }


    private Account GetAccountToSave()
    {
        // When editing, the existing Account is changed in place instead of copied.
        Account acct = _account;
        if ( acct == null )
        {
             acct = new Account(EnteredService, EnteredUsername);
        }
        // The password is kept only when Save Password is checked; otherwise any stored password
        // is cleared to null.
        acct.Password = EnteredSavePassword ? EnteredPassword : null;
        acct.IsAutoLogin = EnteredAutoLogin;
        // handle gtalk and jabber specific settings
        if (acct.Service.Equals("gtalk") || acct.Service.Equals("jabber"))
        {
            acct.Priority = EnteredPriority;
            acct.ResourceName = EnteredResource;
        }
        // this is not available for msn and gtalk
        if (!acct.Service.Equals("gtalk") && 
            !acct.Service.Equals("jabber") && 
            !acct.Service.Equals("msn")
            ) acct.IsLoginInvisible = EnteredLoginInvisible;
        // handle jabber specific settings
        if (acct.Service.Equals("jabber"))
        {
            acct.ServerHost = EnteredHost;
            acct.ServerPort = EnteredPort;
            acct.IsLegacySSL = EnteredLegacySsl;
        }
        return acct;
    }
    #endregion UIControl

    #region event handlers

    private void networks_SelectedIndexChanged(object sender, EventArgs e)
    {
        ChangeNetworkImage(inputNetworks.SelectedIndex);
        String service = DisplayUtils.indexToService(inputNetworks.SelectedIndex);
        // Fields the new service lacks are removed first, then missing ones are added; the null
        // checks keep a field from being created twice when the service changes within the same
        // group.
        if (inputLoginInvisible != null &&
            (service.Equals("jabber") ||
            service.Equals("gtalk") ||
            service.Equals("msn")))
            removeLoginInvisibleField();
        // -- remove priority, resource
        if (labelPriority != null &&
            (!service.Equals("jabber") &&
            !service.Equals("gtalk")
            )) removePriorityResourceFields();
        // -- remove host, port, legacy_ssl
        if (!service.Equals("jabber"))
            removeJabberFields();
        
        // -- add login invisible
        if (inputLoginInvisible == null &&
            (!service.Equals("jabber") &&
            !service.Equals("gtalk") &&
            !service.Equals("msn")
            ))
            addLoginInvisibleField();
        // -- add priority, resource
        if (labelPriority == null &&
            (service.Equals("jabber") ||
            service.Equals("gtalk")
            ))
            addPriorityResourceFields();
        // -- add host, port, legacy_ssl
        if (service.Equals("jabber"))
            addJabberFields();
        // Repaints the form after controls have been added or removed.
        UIComponent.Invalidate();
    }

    private void close()
    {
        //get rid of this screen
        JTWindowManager.PopScreen(this);
    }
   
    #endregion event handlers

    #region menu
    private void InitializeMenu()
    {   
        _menuItemCancel = new ScreenMenuItem( "Cancel", new EventHandler(DoCancel) );
        _menuItemLogin =  new ScreenMenuItem( "Login", new EventHandler(DoLogin) );
        _menuItemSave =   new ScreenMenuItem( "Save", new EventHandler(DoSave) );
        _menuItemDelete = new ScreenMenuItem( "Delete", new EventHandler(DoDelete));
    }
    #endregion menu


    #region IScreen Member


    public List<MenuItem> RightSoftKeyMenuItems
    {
        get {
			// A new list is built on each read, so the Delete item's enabled state is checked
			// again against the account's login state every time.
			List<MenuItem> menu = new List<MenuItem>();
			// The primary item here is always the one not on the left soft key, so Login and Save
			// both stay reachable.
			menu.Add(_defaultLogin ? _menuItemSave : _menuItemLogin);
            menu.Add(_menuItemCancel);
			// only allow delete for edit
			if ( !_isNew )
			{
				menu.Add(DisplayUtils.CreateMenuSeparator());
				menu.Add(_menuItemDelete);
				// As in the buddy list's menu, a logged-in account cannot be deleted.
				_menuItemDelete.Enabled = !_account.IsLoggedIn;
			}
			return menu;
        }
    }

    public ScreenMenuItem LeftSoftKeyMenuItem
    {
        get { return _defaultLogin ? _menuItemLogin : _menuItemSave; }
    }

    public string Title
    {
        // An existing account opened with defaultLogin is titled "Login"; without it, "Edit
        // Account".
        get { return _isNew ? "Add Account" : (_defaultLogin? "Login" :"Edit Account"); }
    }

    public void Activated()
    {
    
    }

    public void Deactivated()
    
    {
    
    }

    public bool Closing()
    {
       return false;
    }

    public void Closed()
    {
 
    }

    public event TitleChangedEventHandler TitleChanged;

    public event MenuChangedEventHandler MenuChanged;

    public Control UIComponent
    {
        get { return this; }
    }

    #endregion
    #region event handlers
    private void loginAll_CheckStateChanged(object sender, EventArgs e)
    {
        // Login All and Save Password are kept consistent: checking Login All forces Save Password
        // on, and the handler below forces Login All off when Save Password is cleared, so Login
        // All is never left on without a saved password.
        if (inputLoginAll.Checked)
        {
            // save password if it is login all
            inputSavePassword.Checked = true;
        }
    }

    private void savePassword_CheckStateChanged(object sender, EventArgs e)
    {
        // Changing inputLoginAll here raises its handler, but that handler acts only when the box
        // becomes checked, so the two do not loop.
        if (!inputSavePassword.Checked)
        {
            // cannot login all if the password wasn't even saved
            inputLoginAll.Checked = false;
        }

    }
    #endregion

    #region # dynamic fields
    private void addLoginInvisibleField()
    {
        // Starts from the flag set by the constructor, so a new account shows it unchecked and an
        // edited one its stored setting.
        inputLoginInvisible = CreatePanelCheckBox("Login Invisible", _doLoginInvisible);
    }

    private void removeLoginInvisibleField()
    {
        RemoveFromBackgroundPanel(inputLoginInvisible);
        inputLoginInvisible = null;
    }

    private void addPriorityResourceFields()
    {
        // Each add appends its controls to the background panel, so they show up below the
        // existing fields.
        labelPriority = CreatePanelLabel("Priority:");
        inputPriority = CreatePanelTextBox("");
        labelResource = CreatePanelLabel("Resource:");
        inputResource = CreatePanelTextBox("");
    }

    private void removePriorityResourceFields()
    {
        RemoveFromBackgroundPanel(labelPriority);
        RemoveFromBackgroundPanel(inputPriority);
        RemoveFromBackgroundPanel(labelResource);
        RemoveFromBackgroundPanel(inputResource);
        labelPriority = null; inputPriority = null;
        labelResource = null; inputResource = null;
    }

    private void addJabberFields()
    {
        labelHost = CreatePanelLabel("Host:");
        inputHost = CreatePanelTextBox("");
        labelPort = CreatePanelLabel("Port:");
        inputPort = CreatePanelTextBox("");
        // Legacy SSL starts unchecked; BuildScreen sets the stored value afterwards when editing.
        inputLegacySsl = CreatePanelCheckBox("Legacy SSL", false, 10);
    }

    private void removeJabberFields()
    {
        RemoveFromBackgroundPanel(labelHost);
        RemoveFromBackgroundPanel(inputHost);
        RemoveFromBackgroundPanel(labelPort);
        RemoveFromBackgroundPanel(inputPort);
        RemoveFromBackgroundPanel(inputLegacySsl);
        labelHost = null; inputHost = null;
        labelPort = null; inputPort = null;
        inputLegacySsl = null;
    }
    #endregion
    #region Component Designer generated code
    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if( disposing && components != null )
      {
        components.Dispose();
      }
      base.Dispose( disposing );
    }

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		}
        #endregion
        #endregion

   
  } 
}
