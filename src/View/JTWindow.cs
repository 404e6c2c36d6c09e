/*
 * A form that hosts one IScreen at a time and switches between screens through SetScreen.
 * SetScreen moves the screen's UI control, title, left soft-key text and event subscriptions over
 * to the new screen, and reports each change to JTWindowManager. The window's Activated,
 * Deactivate and Closed events are passed on to the screen and to JTWindowManager, which tracks
 * foreground state and window order. On devices that are not smartphones, the screen control is
 * resized to leave room for the input panel whenever that panel is enabled or disabled. The right
 * soft-key submenu is rebuilt from the screen's items each time it pops up, and it is emptied
 * again on deactivation.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
namespace Prireria.JiveTalk.View
{
	public class JTWindow : Form
	{

		private IScreen screen;
		private IntPtr sipPrefControlHandle;
		/// <summary>
		/// These delegate instances are kept so that SetScreen can unsubscribe the same objects
		/// from the old screen.
		/// </summary>
		private TitleChangedEventHandler titleChangeHandler;
		private MenuChangedEventHandler menuChangedHandler;
		
		// Smartphone menu stuff
		private	 MenuItem leftMenuItem;
		private	 MenuItem rightMenuItem;

		// Handpc screen resize tracking
		private InputPanel sipPanel;
		private bool _disposed = false;
		/// <summary>
		/// This counts nested resizeScreen calls. Any value other than zero makes a nested call
		/// return straight away.
		/// </summary>
		private int resizeRecursionWorkaround = 0;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public JTWindow(IScreen s)
		{
			InitializeComponent();
			if(!JiveTalkParams.IsSmartphone)
			{
				sipPanel = new InputPanel();
				sipPanel.EnabledChanged += new EventHandler(sipPanel_EnabledChanged);
			}
			Activated += new EventHandler(window_Activated);
			Deactivate += new EventHandler(window_Deactivated);
			// This flag lets sipPanel_EnabledChanged ignore input-panel events that arrive after
			// the window has been disposed.
			Disposed += new EventHandler(delegate(object a, EventArgs b) {_disposed = true;});
			
			InitMenu();

			// SetScreen must run after InitMenu, because it subscribes the handlers that InitMenu
			// creates and updates leftMenuItem.
			SetScreen(s);
		}

		private void InitMenu()
		{
			Menu = new MainMenu();
			leftMenuItem = new MenuItem();
			leftMenuItem.Click += new EventHandler(leftMenu_Clicked);
			rightMenuItem = new MenuItem();
			rightMenuItem.Text = "Menu";
			// A blank placeholder gives the right item a submenu, so it acts as a popup and raises
			// Popup, where the real items are filled in.
			rightMenuItem.MenuItems.Add(new MenuItem());
			Menu.MenuItems.Add(leftMenuItem);
			Menu.MenuItems.Add(rightMenuItem);
			rightMenuItem.Popup += new EventHandler(rightItem_Popup);
			titleChangeHandler = new TitleChangedEventHandler(screen_TitleChanged);
			menuChangedHandler = new MenuChangedEventHandler(screen_MenuChanged);
		}

		public IScreen Screen
		{
		    set { SetScreen(value); }
		    get { return screen; }
		}

		public bool IsShownModal
		{
			// A window counts as modal when MinimizeBox is false, a value that
			// ShowDialogNonBlocking and PushScreen set.
			get { return Visible && !MinimizeBox; }
		}

		public bool Modal
		{
			get { return !MinimizeBox; }
		}

		/// <summary>
		/// not api compatible with .net, but life sucks i gots p
		/// </summary>
		public void ShowDialogNonBlocking()
		{
			bool inForeground = JTWindowManager.IsInForeground;
			// A modal window already showing while the app is in the foreground is left as it is.
			// Otherwise Show is used, which returns at once, unlike ShowDialog.
			if(IsShownModal && inForeground) return;

			MinimizeBox = false;
			Show();
		}
		
		private void rightItem_Popup(object sender, EventArgs args)
		{
			if(screen == null) return;
			MenuItem.MenuItemCollection menuItems = rightMenuItem.MenuItems;
			// A blank item is added before the old entries are removed, so the collection never
			// becomes empty during the rebuild. That blank is then removed once the screen's items
			// follow it.
			menuItems.Add(new MenuItem());					// add a blank at the end
			while(menuItems.Count > 1)
			{
				menuItems.RemoveAt(0);
			}
			foreach(MenuItem menu in screen.RightSoftKeyMenuItems)
			{
				if(menu.Parent == null)		// if its parent isn't null, add will fail silently
					menuItems.Add(menu);					// only add if its parent is null
				else
				{
					Log.error("menu item "+menu.Text+" is already added to a menu somewhere...  ERROR!!!");
				}
			}
			menuItems.RemoveAt(0);
		}

        private void leftMenu_Clicked(object sender, EventArgs args)
        {
            if (screen == null) return;
            // The click is forwarded to the current screen's left soft-key handler.
            screen.LeftSoftKeyMenuItem.ClickEventHandler(sender, args);
        }

        internal void Minimize()
		{
			DisplayUtils.MinimizeWindow(this);
		}

		private void screen_TitleChanged(object sender, EventArgs args)
		{
			Text = screen.Title;
		}

		private void screen_MenuChanged(object sender, EventArgs args)
		{
			string leftMenuText = screen.LeftSoftKeyMenuItem.Text;
			// The text is set only when it differs, which avoids needless menu updates.
			if(!leftMenuText.Equals(leftMenuItem.Text))
			{
				leftMenuItem.Text = leftMenuText;
			}
		}

		private void SetScreen(IScreen newScreen)
		{
			// Foreground state is read once, before any deactivation is queued, so the deactivate
			// and reactivate steps below are paired.
			bool inForeground = JTWindowManager.IsInForeground;

			SuspendLayout();

			IScreen oldScreen = screen;
			if(oldScreen != null)
			{
				oldScreen.TitleChanged -= titleChangeHandler;
				oldScreen.MenuChanged -= menuChangedHandler;
				Controls.Remove(oldScreen.UIComponent);

				// If the window is live, the old screen is deactivated here and the new one is
				// reactivated at the end. This keeps the screen callbacks and the activation count
				// balanced when screens are swapped.
				if(Visible && inForeground)
				{
					window_Deactivated(this, new EventArgs());
				}
				JTWindowManager.ScreenClosed(oldScreen);
			}

			screen = newScreen;
			screen.TitleChanged += titleChangeHandler;
			screen.MenuChanged += menuChangedHandler;

			// Adding the control before resizeScreen lets it take the client bounds right away.
			Controls.Add(screen.UIComponent);

			resizeScreen();
			
			// Calling both handlers directly copies the new screen's left-key text and title
			// straight away, without waiting for change events.
			screen_MenuChanged(screen.UIComponent, new EventArgs());
			screen_TitleChanged(screen.UIComponent, new EventArgs());

			JTWindowManager.ScreenActivated(screen, this);

			ResumeLayout();

			if(oldScreen != null && Visible && inForeground)
			{				
				window_Activated(this, new EventArgs());
			}
		}
		
		protected override void OnLoad(EventArgs e)
		{
		}

		protected void window_Activated(object sender, EventArgs e)
		{
			JTWindowManager.activated();

			if(Log.IsDebugEnabled)
				Log.debug("ACTIVATED: "+screen);

			JTWindowManager.WindowActivated(this);
			screen.Activated();
			
			// Focus is posted, so it runs after the current activation handling has finished.
			BeginInvoke(new InvokeDelegate(delegate() { screen.UIComponent.Focus(); }));
		}

		protected void window_Deactivated(object sender, EventArgs e)
		{
			JTWindowManager.deactivated();

			if(Log.IsDebugEnabled)
				Log.debug("DEACTIVATED: "+screen);

			screen.Deactivated();

			// Clearing the submenu detaches the screen's items, so their Parent is null again and
			// they can be added on the next popup, here or in another window. The blank keeps the
			// item a popup.
			rightMenuItem.MenuItems.Clear();
			rightMenuItem.MenuItems.Add(new MenuItem());
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);
			// When the screen's Closing returns true, the close is cancelled. DisableSIP still
			// runs in either case.
			e.Cancel = screen.Closing();
			DisableSIP();
		}

		private void DisableSIP()
		{
			if(!(sipPanel == null) && sipPanel.Enabled)
				sipPanel.Enabled = false;
		}
		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);

			JTWindowManager.ScreenClosed(screen);
			JTWindowManager.WindowClosed(this);

			if(Log.IsDebugEnabled)
			    Log.debug("CLOSED: "+screen);
			screen.Closed();

			// After a modal window closes, the buddy list screen is pushed as a normal window. If
			// that screen already has a window, PushScreen reuses it.
			if(Modal) JTWindowManager.PushScreen(BuddyListController.INSTANCE, false);
		}

		private void InitSIPPrefControl()
		{
		}

		private void resizeScreen()
		{
			if(screen == null) return;
			// Setting the Bounds can lead back into this method. The counter stops a nested call,
			// and the finally block restores the counter even when the screen has been disposed.
			if(resizeRecursionWorkaround != 0)
			{
				Log.error("RECURSIVE RESIZESCREEN CALL!!!");
				return;
			}
			try
			{
				resizeRecursionWorkaround++;
				screen.UIComponent.Bounds = CalcBoundsAccountForSIP();
			}
			catch(ObjectDisposedException ode)
			{
				Log.error("object disposed on resize, ignoring...  screen="+screen, ode);
			}
			finally
			{
				resizeRecursionWorkaround--;
			}
		}

		private Rectangle CalcBoundsAccountForSIP()
		{
			// For example, a 240x294 client area with an 80-pixel input panel enabled gives the
			// screen 240x214.
			Rectangle bounds = ClientRectangle;

			if(!(sipPanel == null) && sipPanel.Enabled)
			{
				bounds.Height -= sipPanel.Bounds.Height;
			}
			return bounds;
		}

		protected override void OnResize(EventArgs e)
		{
			// The screen is resized before base.OnResize raises the Resize event.
			resizeScreen();
			base.OnResize(e);
		}

		private void sipPanel_EnabledChanged(object sender, EventArgs e)
		{
			if(!_disposed)
				resizeScreen();
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
				// A new delegate with the same target and method removes the earlier subscription.
				if (sipPanel != null)
					sipPanel.EnabledChanged -= new EventHandler(sipPanel_EnabledChanged);
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// JTWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(240, 294);
			this.Name = "JTWindow";
			this.Text = "PrireriaIM";
			this.ResumeLayout(false);

		}


		#endregion

	}
}
