/*
 * Shows the shared application log in a read-only text box, with menu items to change the log
 * level, clear the log, dump diagnostics and jump to the end. While the screen is active it
 * subscribes to the Log's change events. Each log change is marshalled onto the UI thread, copies
 * the tail of Log.LogContents into the box and scrolls to the bottom. Level changes update the
 * check marks and raise MenuChanged. On close the screen either pushes the screen it came from or
 * removes itself from its parent control.
 */
using System.Collections.Generic;
using System;
using System.Windows.Forms;
using System.Text;
using Prireria.JiveTalk.Network;

namespace Prireria.JiveTalk.View
{
    public partial class LogScreen : UserControl, IScreen
    {
        public LogScreen(IScreen parent)
        {
            returnTo = parent;
            if (parent != null)
            {
                // Whether the parent was modal is captured now so that Closing and Closed can push
                // it back in the same mode.
                returnToModal = JTWindowManager.IsModal(parent);
            }

            InitializeComponent();
            InitMenuItems();

            // Both delegates are kept in fields and reused for every subscribe and unsubscribe on
            // the Log events.
            LogChangedHandler = new LogChangedEventHandler(handleLogChanged);
            LevelChangedHandler = new LogLevelChangedEventHandler(handleLogLevelChanged);
            TextBoxContextMenu.InitScreen(this);
        }

        void DumpInfo()
        {
            Server server = JiveTalkParams.Server;
            string s   = "bootUrl: " + server.BootstrapUrl + "\r\n";
            s         += "sessionUrl: " + server.SessionUrl + "\r\n";
            s         += "encrypt: " + !Preferences.INSTANCE.IsEncryptionOff + "\r\n";
            s         += "keepAwake: " + PowerUtils.IsKeepAwakeActive+ "\r\n";
            s         += "windows: " + JTWindowManager.WindowCount + " (" + JTWindowManager.ScreenCount + ")" + "\r\n";
            s         += "\r\n";
            // Appending a StringBuilder to a string uses its ToString, so DataCounter's counter
            // block follows the URLs and settings.
            s         += DataCounter.StatsToString;
            s         += PowerUtils.StatsToString;

            Log.write("DUMPINFO", s);
        }

        void InitMenuItems()
        {
            _menuItemClose = new ScreenMenuItem("Close", delegate(object a, EventArgs b)
            {
                JTWindowManager.PopScreen(this);
            });
            _menuItemClear = new ScreenMenuItem("Clear", delegate(object a, EventArgs b)
            {
                Log.Clear();
            });
            _menuItemTrace = new ScreenMenuItem("Trace", delegate(object a, EventArgs b) 
            {
                Log.Level = LogLevel.TRACE; Log.write("LEVEL CHANGE", "*** TRACE ***");
            });
            _menuItemDebug = new ScreenMenuItem("Debug", delegate(object a, EventArgs b) 
            {
                Log.Level = LogLevel.DEBUG; Log.write("LEVEL CHANGE", "*** DEBUG ***");
            });
            _menuItemInfo  = new ScreenMenuItem("Info", delegate(object a, EventArgs b) 
            {
                Log.Level = LogLevel.INFO; Log.write("LEVEL CHANGE", "*** INFO ***");
            });
            _menuItemError = new ScreenMenuItem("Error", delegate(object a, EventArgs b) 
            {
                Log.Level = LogLevel.ERROR; Log.write("LEVEL CHANGE", "*** ERROR ***");
            });
            _menuItemSilent = new ScreenMenuItem("Silent", delegate(object a, EventArgs b) 
            {
                Log.Level = LogLevel.SILENT; Log.write("LEVEL CHANGE", "*** SILENT ***");
            });
            _menuItemDump = new ScreenMenuItem("Dump Info", delegate(object a, EventArgs b)
            {
                DumpInfo();
            });
            _menuItemMoveToEnd = new ScreenMenuItem("Move To End", delegate(object a, EventArgs b)
            {
                // A zero-length selection at Text.Length puts the caret after the last character,
                // and ScrollToCaret then brings that line into view.
                txtBoxLogContent.Select(txtBoxLogContent.Text.Length, 0);
                txtBoxLogContent.ScrollToCaret();
            });

        }

        #region IScreen members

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
                // A new list is built on each read, but it holds the same item objects, so Checked
                // flags set by handleLogLevelChanged show in every copy.
                return new List<MenuItem>() 
                    { 
                        _menuItemTrace, 
                        _menuItemDebug, 
                        _menuItemInfo, 
                        _menuItemError, 
                        _menuItemSilent,
                        DisplayUtils.CreateMenuSeparator(),
                        _menuItemDump,
                        _menuItemMoveToEnd,
                        _menuItemClear 
                    };
            }
        }

        public ScreenMenuItem LeftSoftKeyMenuItem
        {
            get
            {
                return _menuItemClose;
            }
        }

        public String Title
        {
            get
            {
                return "PrireriaIM Log";
            }
        }

        public void Activated()
        {
            Log.LogChanged += LogChangedHandler;
            Log.LevelChanged += LevelChangedHandler;
            // Calling both handlers directly fills the box and sets the check marks at once,
            // without waiting for the next log event.
            handleLogChanged(null, null);
            handleLogLevelChanged(null, null);
        }

        private void handleLogChanged(object sender, EventArgs args)
        {
            // Skipping while hidden or in the background avoids queuing UI work nobody will see;
            // Activated refreshes the text when the screen returns.
            if (!Visible || JTWindowManager.IsInBackground)
            {
                // ignore the changes
                return;
            }

            this.BeginInvoke(new InvokeDelegate(delegate()
                {
                    // The check is repeated on the UI thread because visibility can change between
                    // queuing and running.
                    if (!Visible || JTWindowManager.IsInBackground)
                    {
                        // ignore the changes
                        return;
                    }

                    SuspendLayout();
                
                    StringBuilder logContent = Log.LogContents;
                    string newText;
                    // The lock covers only the following if/else, holding the builder steady while
                    // its length is read and the copy is taken.
                    lock (logContent)
                    if (logContent.Length > txtBoxLogContent.MaxLength)
                    {
                        // Keeps the newest MaxLength characters: with a 40000-character log and
                        // MaxLength 32567, copying starts at index 7433.
                        newText = logContent.ToString(logContent.Length - txtBoxLogContent.MaxLength, txtBoxLogContent.MaxLength);
                    }
                    else
                    {
                        newText = logContent.ToString();
                    }

                    txtBoxLogContent.Text = newText;
                    txtBoxLogContent.Select(newText.Length, 0);
                    txtBoxLogContent.ScrollToCaret();

                    ResumeLayout();
                }
            ));
        }

        private void handleLogLevelChanged(object sender, EventArgs args)
        {
            this.BeginInvoke(new InvokeDelegate(delegate()
            {
                // When the level is one of these five, exactly one item ends up checked;
                // MenuChanged is then raised for any subscriber.
                _menuItemTrace.Checked = Log.Level == LogLevel.TRACE;
                _menuItemDebug.Checked = Log.Level == LogLevel.DEBUG;
                _menuItemInfo.Checked  = Log.Level == LogLevel.INFO;
                _menuItemError.Checked = Log.Level == LogLevel.ERROR;
                _menuItemSilent.Checked = Log.Level == LogLevel.SILENT;
                if (MenuChanged != null) MenuChanged(this, new EventArgs());
            }));
        }

        /// <summary>
        /// Both subscriptions are removed; Activated adds them again and brings the checks up to
        /// date.
        /// </summary>
        public void Deactivated()
        {
            Log.LogChanged -= LogChangedHandler;
            Log.LevelChanged -= LevelChangedHandler;
        }

        public bool Closing()
        {
            // Only a modal return target is pushed here; with a non-modal or absent target the
            // screen detaches from its parent and returns false.
            if (returnTo != null && returnToModal)
            {
                // unhook the log changeds
                Log.LogChanged -= LogChangedHandler;

                JTWindowManager.PushScreen(returnTo, returnToModal);

                return true;
            }
            else
            {
                if (Parent != null) Parent.Controls.Remove(this);

                return false;
            }
        }

        public void Closed()
        {
            // The log subscription is dropped before leaving, so a closed screen stops receiving
            // updates.
            Log.LogChanged -= LogChangedHandler;

            if (null != returnTo)
            {
                JTWindowManager.PushScreen(returnTo, returnToModal);
            }
        }

        public event TitleChangedEventHandler TitleChanged;
        public event MenuChangedEventHandler MenuChanged;
        #endregion
    }

}
