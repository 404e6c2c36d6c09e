/*
 * Shows a read-only info panel for one contact: user name, account with its service image,
 * nickname, first display group and a status line built from the contact's resources. The
 * constructor stores the contact before it calls InitializeScreen and InitializeMenu. Back closes
 * the screen. Edit closes it and pushes an AddBuddyScreen for the same contact. Remove asks the
 * server to drop the contact and closes the screen only if that call does not throw.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Generic;


using Prireria.JiveTalk.Domain;

namespace Prireria.JiveTalk.View 
{
  public class BuddyInfoScreen : AbstractFormScreen, IScreen
  {
    private Contact _buddy = null;

    private ScreenMenuItem _menuItemBack;
    private ScreenMenuItem _menuItemEdit;
    private ScreenMenuItem _menuItemRemove;

    public BuddyInfoScreen(Contact buddy) : base() 
    {
      _buddy = buddy;

      InitializeScreen();
      InitializeMenu();

      TextBoxContextMenu.InitScreen(this);
    }


    protected override void BuildScreen()
    {
      StartBackgroundPanel();

      CreatePanelLabel("Buddy:");
      CreatePanelValueLabel(_buddy.UserName);

      CreatePanelLabel("Account:");
      FormImage serviceImg = CreatePanelServiceImage(_buddy.Account.Service);
      CreatePanelValueLabel(_buddy.Account.UserName, serviceImg);

      CreatePanelLabel("Nickname:");
      // A null or empty nickname is shown as a placeholder rather than as a blank value.
      CreatePanelValueLabel(_buddy.Name == null || _buddy.Name.Length == 0 ? "- none -" : _buddy.Name);

      CreatePanelLabel("Group:");
      // Only the first display group is shown, so getGroupsForDisplay must return at least one
      // entry here.
      CreatePanelValueLabel(_buddy.getGroupsForDisplay()[0]);

      CreatePanelLabel("Status:");
      CreatePanelValueLabel(GetBuddyStatuses());

      EndBackgroundPanel();
    }

    /// <summary>
    /// An offline contact gives "Offline". Otherwise each resource adds "(name) mode - status",
    /// leaving out an empty name or status, and entries are joined with "   ::   ". For example,
    /// two resources give "(phone) &lt;mode&gt; - busy   ::   &lt;mode&gt;". An online contact with
    /// no resources gives an empty string.
    /// </summary>
    private string GetBuddyStatuses()
    {
      string result = "";
      if (!_buddy.IsOnline) {
        result = "Offline";
      } else {
        foreach (Resource r in _buddy.Resources) {
          // The separator goes in only once an earlier resource has added text, so it never leads
          // the string.
          if (TextUtil.isNotEmpty(result))
            result += "   ::   ";
          if (TextUtil.isNotEmpty(r.Name))
            result += "(" + r.Name + ") ";
          result += Resource.ConvertToModeDisplay(r.Mode);
          if (TextUtil.isNotEmpty(r.Status))
            result += " - " + r.Status;
        }
      }
      return result;
    }

    private void DoClose(object sender, EventArgs e)
    {
      close();
    }

    private void DoEdit(object sender, EventArgs e)
    {
      // This screen is popped before the edit screen for the same contact is pushed.
      close();

      JTWindowManager.PushScreen(new AddBuddyScreen(_buddy, false), true);
    }
    
    private void DoRemove(object sender, EventArgs e)
    {
      // The server receives a new Contact carrying only the account and user name, not the
      // displayed instance.
      Contact removeContact = new Contact(_buddy.Account, _buddy.UserName);
      try {
        Log.info("Remove Contact called, " + _buddy.UserName);
        JiveTalkParams.Server.removeContact(removeContact);
        // This is reached only if removeContact returns normally. On an exception the screen stays
        // open and an error is shown instead.
        close();
      } catch (Exception ex) {
        Log.error("Remove Contact Error", ex);
        DisplayUtils.ShowError("Unable to remove buddy, please try again in a few minutes.", null, ex);
      }
    }

    private void close()
    {
      JTWindowManager.PopScreen(this);
    }

    private void InitializeMenu()
    {
      _menuItemBack = new ScreenMenuItem("Back", new EventHandler(DoClose));
      _menuItemEdit = new ScreenMenuItem("Edit Buddy", new EventHandler(DoEdit));
      _menuItemRemove = new ScreenMenuItem("Remove Buddy", new EventHandler(DoRemove));
    }

    #region IScreen Members

    #region Inherited from IFormScreen
    public Control UIComponent {
      get { 
        return this; 
      }
    }

    public List<MenuItem> RightSoftKeyMenuItems {
      get { 
        // A new list is built on each read, with Back, a separator, Edit and Remove in that order.
        return new List<MenuItem>() { 
          _menuItemBack,
          DisplayUtils.CreateMenuSeparator(),
          _menuItemEdit,
          _menuItemRemove        
        }; 
      }
    }

    public ScreenMenuItem LeftSoftKeyMenuItem {
      get { 
        return _menuItemBack; 
      }
    }

    public string Title {
      get {
        return "Info: " + _buddy.UIDisplayName;
      }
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
    #endregion

    public event TitleChangedEventHandler TitleChanged;
    public event MenuChangedEventHandler MenuChanged;

    #endregion

   
    #region Component Designer generated code

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }
        
    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
    }

    private System.ComponentModel.IContainer components = null;

    #endregion

  }
}
