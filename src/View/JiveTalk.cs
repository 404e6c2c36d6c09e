/*
 * Starts the chat client, holds its process-wide state and turns network callbacks into buddy-list
 * and conversation updates. Main calls Startup.Run, which logs unhandled exceptions, makes the
 * buddy-list screen the main form, and registers that form and a Server (with JiveTalkController
 * as its callback) in the static JiveTalkParams. It then starts background initialization and
 * queues the login, auto-away and alert setup on the UI thread before the message loop runs. The
 * main form and the server may each be registered only once, and both must be registered before
 * anything reads them. ChatMessage is a display record built by type-specific factories, and
 * ChatMessageOldSchool paints one as coloured text lines.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Xml.Serialization;
using System.Threading;
using System.Runtime.CompilerServices;

using System.Reflection;

using Microsoft.WindowsCE.Forms;


namespace Prireria.JiveTalk.View
{
	/// <summary>
	/// Instances come only from the internal factories because the constructor is private; Confirm
	/// and the Renderer setter are the only later changes.
	/// </summary>
	public class ChatMessage
	{
		/// <summary>
		/// Set through Renderer; ResetRenderer sets it back to null.
		/// </summary>
		private ChatMessageRenderer _renderer;

		private DateTime _ts;
		private Prireria.JiveTalk.Domain.Mode _statusMode;
		private String _msg;
		private String _from;
		private String _service;
		private bool _outgoing;
		/// <summary>
		/// Every factory sets this to true except CreateNormalMessage for an outgoing message,
		/// which stays unconfirmed until Confirm is called.
		/// </summary>
		private bool _confirmed;

		public ChatMessageRenderer Renderer
		{
			get { return _renderer; }
			set { _renderer = value; }
		}

		public void ResetRenderer()
		{
			_renderer = null;
		}

		public DateTime Timestamp
		{
			get { return _ts; }
		}

		public Prireria.JiveTalk.Domain.Mode Mode
		{
			get { return _statusMode; }
		}

		public String Message
		{
			// DATE and TIMESTAMP messages carry no text, so their text is built from _ts: "f"
			// gives the full date with a short time, and ToShortTimeString gives only the time.
			// Both follow the current culture.
			get
			{
				if (IsDateMessage)
				{
					return _ts.ToString("f");
				}
				else if (IsTimestampMessage)
				{
					return _ts.ToShortTimeString();
				}

				return _msg;
			}
		}

		public String From
		{
			get
			{
				// Outgoing messages show the literal "Me" unless the display-handle preference is
				// set. Only normal messages have a sender, so other types return null here.
				return IsOutgoing && !Preferences.INSTANCE.IsChatDisplayHandle ? "Me" : _from;
			}
		}

		public String Service
		{
			get { return _service; }
		}

		public bool IsOutgoing
		{
			get { return _outgoing; }
		}

		public bool IsConfirmed
		{
			get { return _confirmed; }
		}

		/// <summary>
		/// Defaults to NORMAL, but every factory sets it explicitly.
		/// </summary>
		private ChatMessageType _type = ChatMessageType.NORMAL;

		public ChatMessageType Type
		{
			get { return _type; }
		}

		public bool IsErrorMessage
		{
			get { return _type == ChatMessageType.ERROR; }
		}

		public bool IsNormalMessage
		{
			get { return _type == ChatMessageType.NORMAL; }
		}

		public bool IsStatusMessage
		{
			get { return _type == ChatMessageType.STATUS; }
		}

		public bool IsDateMessage
		{
			get { return _type == ChatMessageType.DATE; }
		}

		public bool IsTimestampMessage
		{
			get { return _type == ChatMessageType.TIMESTAMP; }
		}

		private ChatMessage()
		{
		}

		/// <summary>
		/// An incoming message counts as confirmed at once. An outgoing one (outgoing=true) starts
		/// with _confirmed=false.
		/// </summary>
		internal static ChatMessage CreateNormalMessage(String msg, String from, String service, DateTime ts, bool outgoing)
		{
			return new ChatMessage()
			{
				_msg = msg,
				_outgoing = outgoing,
				_ts = ts,
				_confirmed = !outgoing,
				_from = from,
				_service = service,
				_type = ChatMessageType.NORMAL
			};
		}

		internal static ChatMessage CreateErrorMessage(String msg, DateTime ts)
		{
			return new ChatMessage()
			{
				_msg = msg,
				_outgoing = false,
				_ts = ts,
				_confirmed = true,
				_type = ChatMessageType.ERROR
			};
		}

		/// <summary>
		/// Only this factory sets _statusMode; every other type keeps the enum's default value.
		/// </summary>
		internal static ChatMessage CreateStatusUpdateMessage(String msg, Prireria.JiveTalk.Domain.Mode mode, DateTime ts)
		{
			return new ChatMessage()
			{
				_msg = msg,
				_outgoing = false,
				_ts = ts,
				_statusMode = mode,
				_confirmed = true,
				_type = ChatMessageType.STATUS
			};
		}

		/// <summary>
		/// A separator has no text; Message formats its timestamp as a full date.
		/// </summary>
		internal static ChatMessage CreateDateSeparatorMessage(DateTime ts)
		{
			return new ChatMessage()
			{
				_outgoing = false,
				_ts = ts,
				_confirmed = true,
				_type = ChatMessageType.DATE
			};
		}

		/// <summary>
		/// Same as the date separator, but Message shows only the time.
		/// </summary>
		internal static ChatMessage CreateTimeSeparatorMessage(DateTime ts)
		{
			return new ChatMessage()
			{
				_outgoing = false,
				_ts = ts,
				_confirmed = true,
				_type = ChatMessageType.TIMESTAMP
			};
		}

		/// <summary>
		/// Idempotent; a confirmed message stays confirmed.
		/// </summary>
		public void Confirm()
		{
			_confirmed = true;
		}
	}
}
namespace Prireria.JiveTalk.View
{
	/// <summary>
	/// Renderer that draws the message lines directly, with a fixed 2-pixel left margin and no
	/// extra decoration.
	/// </summary>
	internal class ChatMessageOldSchool : ChatMessageRenderer
	{
		public ChatMessageOldSchool(ChatMessage msg, ChatMessageRenderer previous, int index)
			: base(msg, previous, index)
		{
		}

		protected override void PaintChatMessage(Graphics graphics, int bottomY, bool isPortrait, bool isActiveChat, Size overallSize, Size textSize, List<ChatMessageLine> lines, int canvasWidth)
		{
			int left = 2;
			// The text block ends at bottomY, shifted down by 3 pixels. For example, bottomY=200
			// and an overall height of 40 give top=163.
			int top = bottomY - overallSize.Height + 3;

			// Two flags select one of four colours: active chat or backlog, and outgoing or
			// incoming.
			Color lineColor = isActiveChat ? (GetChatMessage.IsOutgoing ? ChatMessageRenderer.text_outgoing : ChatMessageRenderer.text_incoming) : (GetChatMessage.IsOutgoing ? ChatMessageRenderer.text_outgoing_backlog : ChatMessageRenderer.text_incoming_backlog);

			renderMessage(graphics, lines, left, top, lineColor, textSize);
		}
	}
}
namespace Prireria.JiveTalk
{
    public class Startup
    {
        /// <summary>
        /// logSaved and its lock make Log.Save run at most once, whether shutdown goes through
        /// Exit, a normal return from Run, or the unhandled-exception path. The flag is checked
        /// again inside the lock.
        /// </summary>
        private static bool logSaved = false;
        private static Object lockSaveLog = new Object();


		private static ShutdownEventHandler _shutdownHandlers;

		/// <summary>
		/// The accessors are synchronized, so adding and removing handlers on this static delegate
		/// do not interleave.
		/// </summary>
		public static event ShutdownEventHandler ShutdownEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _shutdownHandlers += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _shutdownHandlers -= value; }
		}

        public static void Run()
        {
            // The handler is hooked first, so failures during the rest of startup are still logged
            // and shut down through OnExit.
            AppDomain.CurrentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            Log.info("*** STARTING UP APP ***");

            // The buddy-list screen becomes the main form; it has to exist before registerMainForm
            // and before BeginInvoke is called on it.
            Form mainForm = View.JTWindowManager.PushScreen(View.BuddyListController.INSTANCE, false);

            JiveTalkParams.registerMainForm(mainForm);

            // Falls back to a built-in URL when the setting is missing. The same URL serves as
            // both bootstrap and failover, and the null client key makes JiveTalkParams.ClientKey
            // read from License.
            String url = System.Configuration.ConfigurationManager.AppSettings["BootstrapUrl"] ?? "http://appsrv4.example";
            JiveTalkParams jtParams = new JiveTalkParams(null, url, url);

			// The controller passed here receives every network callback.
			Prireria.JiveTalk.Network.Server server = new Prireria.JiveTalk.Network.Server(jtParams, Prireria.JiveTalk.View.JiveTalkController.INSTANCE);
            JiveTalkParams.registerServer(server);

			// Has to follow registerServer, because the background thread calls
			// JiveTalkParams.Server.CheckVersion.
			RunAsyncInitialization();

            // The queued delegate runs only once Application.Run starts pumping messages. With no
            // accounts it pushes the login screen; otherwise it logs in to all accounts if the
            // login-on-start preference is set.
            mainForm.BeginInvoke(new InvokeDelegate(delegate()
            {
                View.License.CheckClientKey();
				if (Prireria.JiveTalk.Domain.Accounts.Count == 0)
                {
                    Prireria.JiveTalk.View.JTWindowManager.PushScreen(new JiveTalk.View.LoginScreen(true), true);
                }
                else if (Preferences.INSTANCE.IsLoginOnStart)
                {
                    View.BuddyListController ctlr = View.BuddyListController.INSTANCE;
                    ctlr.DoLoginAll();
                }

				if (Preferences.INSTANCE.IsAutoAwayIdle)
					AutoAwayUtils.InitCheckAutoAway();

				View.AlertEvent.Init();
            }));

            // Blocks until the main form closes or Application.Exit is called; OnExit then runs on
            // this thread.
            Application.Run(mainForm);
            
			Log.info("EXITING APP NORMALLY");
            OnExit();
        }

        private static void SaveLog()
        {
            if (!logSaved)
            {
                lock (lockSaveLog)
                {
                    if (!logSaved)
                    {
                        Log.Save();
                        logSaved = true;
                    }
                }
            }
        }

        /// <summary>
        /// The log is saved before the shutdown handlers run, and the handlers receive a null
        /// sender.
        /// </summary>
        private static void OnExit()
        {
            SaveLog();
            if (_shutdownHandlers != null)
            {
                _shutdownHandlers(null, new EventArgs());
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
			// The exception object is logged, its trace is logged when it is an Exception, and
			// then the message and stack trace are shown in a dialog before the normal exit steps
			// run.
			Exception ex = (Exception)args.ExceptionObject;

            Log.error("UNCAUGHT EXCEPTION: " + args.ExceptionObject);

            if (args.ExceptionObject is Exception)
            {
                Log.error("Trace", (Exception)args.ExceptionObject);
            }

            Log.error("EXITING APP FROM EXCEPTION");
			if (ex != null)
			{
				Prireria.JiveTalk.View.DisplayUtils.ShowError("Unexpected Error: " + ex.Message + "\n" + ex.StackTrace, "" + ex.GetType(), ex);
			}

            OnExit();
        }

        private static void RunAsyncInitialization()
        {

            // Device info is logged on the calling thread before the worker starts.
            if (Log.IsInfoEnabled) Log.info("Device Info: " + JiveTalkParams.LocalDeviceInfo);

            // A background thread does not keep the process alive after the UI exits. Its steps
            // run in this order: icon store, version check, chat log, message bubbles.
            new Thread(new ThreadStart(delegate()
            {
				Persist.BuddyIconStore.Init();
				JiveTalkParams.Server.CheckVersion();
				Persist.ChatLog.Init();
				View.ChatMessageBubbles.init();


			})){IsBackground=true, Name = "BackgroundInitThread"}.Start();
        }
        /// <summary>
        /// SaveLog runs first. Application.Exit then ends the loop in Run, whose OnExit finds
        /// logSaved already set and only notifies the shutdown handlers.
        /// </summary>
        internal static void Exit()
        {
            SaveLog();
            Application.Exit();
        }

    }
}
namespace Prireria.JiveTalk.Domain
{
    /// <summary>
    /// One event type carries two kinds of notice: a hash notice (hash with no data) or a data
    /// notice (icon data present). A null contact username means the icon belongs to the account
    /// itself.
    /// </summary>
    public class BuddyIconEvent : IJiveTalkCallbackEvent
    {
		private Account _account;
		private String _contactUsername;
		private String _hash;
		private String _iconData;

		public Account Account
		{
			get { return _account; }
		}

		public String ContactUsername
		{
			get { return _contactUsername; }
		}

		public Contact ContactProxy
		{
			// Builds a new Contact on every read rather than returning a stored one.
			get { return _contactUsername == null ? null : new Contact(_account, _contactUsername); }
		}

		public String IconHash
		{
			get { return _hash; }
		}

		public String IconData
		{
			get { return _iconData; }
		}

		public bool IsForContact
		{
			get { return _contactUsername != null; }
		}

		public bool IsForAccount
		{
			get { return _contactUsername == null && _account != null; }
		}

		public bool IsHashEvent
		{
			// For example, hash "h" with null data is a hash event. Any non-null data makes it a
			// data event, whatever the hash.
			get { return _hash != null && _iconData == null; }
		}

		public bool isDataEvent
		{
			get { return _iconData != null; }
		}

		public IBuddyIconOwner Owner
		{
			get
			{
				// Returns the contact proxy when a username is present, otherwise the account,
				// which can itself be null.
				if (IsForContact) return ContactProxy;
				else return _account;
			}
		}

		public BuddyIconEvent(Account acct, String buddy, String hash, String data)
		{
			_account = acct;
			_contactUsername = buddy;
			_hash = hash;
			_iconData = data;
		}

		public override String ToString()
		{
			return "BuddyIcon" + (IsHashEvent ? "HashEvent" : "DataEvent") + ", Owner: " + Owner;
		}

		/// <summary>
		/// Double dispatch: the event picks the callback method that handles it.
		/// </summary>
		public void FireEvent(IJiveTalkCallback callback)
		{
			callback.BuddyIconEventReceived(this);
		}
    }
}
namespace Prireria.JiveTalk.View
{
	class ChatMessageImage : ChatMessageItem
	{
		/// <summary>
		/// The item is sized to the image's own width and height.
		/// </summary>
		public ChatMessageImage(AlphaImage item)
			: base(item, new Size(item.Width, item.Height))
		{
		}
	}
}
namespace Prireria.JiveTalk
{
    public class JiveTalkParams
    {
        public enum HTTPReturnCode { UNAUTHORIZED = 401 }

        private String _clientKey;
        private String _bootstrapUrl;
		private String _failoverUrl;

		/// <summary>
		/// The accessors are synchronized, like those of the shutdown event.
		/// </summary>
		private static SIPEnabledDelegate _sipEnabledHandlers;
		public static event SIPEnabledDelegate SIPEnabledChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _sipEnabledHandlers += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _sipEnabledHandlers -= value; }
		}
		/// <summary>
		/// The panel is passed both as sender and inside the args; with no subscribers nothing is
		/// raised.
		/// </summary>
		internal static void FireSIPEnabledChanged(InputPanel sipPanel)
		{
			View.SIPEnabledEventArgs args = new View.SIPEnabledEventArgs(sipPanel);
			if (_sipEnabledHandlers != null)
			{
				_sipEnabledHandlers(sipPanel, args);
			}
		}
		/// <summary>
		/// The main form and server are process-wide and set once at startup; _mainFormDisposed is
		/// set from the form's Disposed event.
		/// </summary>
		private static Form _mainForm;
		private static bool _mainFormDisposed = false;
		private static Prireria.JiveTalk.Network.Server _server;

		private static String _deviceID;
		private static String _modelInfo;
		private static String _oemInfo;
		private static String _platformType;
		private static bool _smartphone;
		private static bool _pocketpc;
		private static String _make;
		private static String _model;

		/// <summary>
		/// Throws when called a second time. It subscribes to Disposed so that BeginInvoke can tell
		/// when the form is gone.
		/// </summary>
		public static void registerMainForm(Form form)
		{
			if (_mainForm != null)
			{
				throw new ArgumentException("main form already set");
			}

			_mainForm = form;
			_mainForm.Disposed += new EventHandler(_mainForm_Disposed);
			_mainFormDisposed = false;
		}

		private static void _mainForm_Disposed(object sender, EventArgs e)
		{
			_mainFormDisposed = true;
		}

		public static bool IsMainFormRegistered
		{
			get
			{
				return _mainForm != null;
			}
		}

		/// <summary>
		/// Reads the field into a local before using it. Throws if no form is registered; after
		/// disposal the call is logged and dropped instead of posted.
		/// </summary>
		public static void BeginInvoke(Delegate del)
		{
			Form mainForm = _mainForm;
			if (mainForm == null)
			{
				throw new ArgumentException("illegal state, mainForm null");
			}

			if (!_mainFormDisposed)
			{
				mainForm.BeginInvoke(del);
			}
			else
			{
				Log.error("ignore this call???!!");
			}
		}

		public static Prireria.JiveTalk.Network.Server Server
		{
			get
			{
				return _server;
			}
		}

		/// <summary>
		/// Like registerMainForm, this accepts only one server per process.
		/// </summary>
		internal static void registerServer(Prireria.JiveTalk.Network.Server server)
		{
			if (_server != null)
			{
				throw new ArgumentException("server already set");
			}

			_server = server;
		}

		public static bool IsTopLevelApplication
		{
			get
			{
				return Prireria.JiveTalk.View.JTWindowManager.IsInForeground;
			}
		}

		public static String DeviceID
		{
			get { return _deviceID; }
		}

		public static String DeviceIDShort
		{
			// Null or empty gives "". Otherwise it returns the first eight characters of the
			// device ID.
			get { return String.IsNullOrEmpty(_deviceID) ? "" : _deviceID.Substring(0, 8); }
		}

		public static String Device
		{
			get { return "WindowsMobile"; }
		}

		public static String DeviceModel
		{
			get {	return _modelInfo; }
		}

		public static String OEMInfo
		{
			get { return _oemInfo; }
		}

		public static String PlatformType
		{
			get { return _platformType; }
		}

		public static bool IsSmartphone
		{
			get { return _smartphone; }
		}

		private static bool IsPocketPC
		{
			get { return _pocketpc; }
		}

		public static String Make
		{
			get { return _make; }
		}

		public static String Model
		{
			get { return _model; }
		}

		public static String AssemblyDirectory
		{
			get
			{
				return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			}
		}

		/// <summary>
		/// Runs once, before the first use of any static member, and fills the device fields from
		/// the Win32 helpers.
		/// </summary>
		static JiveTalkParams()
		{
			_deviceID = Prireria.DotNetUtils.Win32.GetDeviceIDAsString("jIVeTaLk");

			String make;
			String model;

			Prireria.DotNetUtils.Win32.GetManufacturerAndModel(out make, out model);

			_make = make;
			_model = model;
			_oemInfo = Prireria.DotNetUtils.Win32.GetOEMInfo();
			_platformType = Prireria.DotNetUtils.Win32.GetPlatformType();

			bool isCE = System.Environment.OSVersion.Platform == PlatformID.WinCE;

			// The flags are set only on a WinCE platform and only when the platform type matches
			// exactly, with case.
			_smartphone = isCE && "SmartPhone".Equals(_platformType);
			_pocketpc = isCE && "PocketPC".Equals(_platformType);

			// For example, make "A", model "B" and OEM info "C" give "A B (C)". When both make and
			// model are empty the result is "" with no OEM suffix.
			_modelInfo = TextUtil.isNotEmpty(make) ? make : "";
			if (TextUtil.isNotEmpty(model))
			{
				if (_modelInfo.Length > 0)
				{
					_modelInfo += " ";
				}
				_modelInfo += model;
			}
			if (_modelInfo.Length > 0)
			{
				_modelInfo = _modelInfo + " ("+Prireria.DotNetUtils.Win32.GetOEMInfo()+")";
			}
		}

		public static Version Version
		{
			get	{ return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version; }
		}

		public static String LocalDeviceInfo
		{
			get
			{
				// Builds a pipe-separated list of key=value pairs ending with the screen size as
				// width x height, for example "…|size=240x320".
				StringBuilder info = new StringBuilder(1000);
				info.Append("device=").Append(DeviceModel);
				info.Append("|os=").Append(Environment.OSVersion);
				info.Append("|plat=").Append(Environment.Version);
				info.Append("|cep=").Append(_platformType);
				info.Append("|deviceID=").Append(DeviceIDShort);
				info.Append("|ver=").Append(Version);
				info.Append("|buildName=wm6");

				Size s = Screen.PrimaryScreen.Bounds.Size;

				info.Append("|size=").Append(s.Width).Append("x").Append(s.Height);

				return info.ToString();
			}
		}

        public JiveTalkParams(String clientKey, String bootstrapUrl, String failoverUrl)
        {
            _clientKey = clientKey;
            _bootstrapUrl = bootstrapUrl;
            _failoverUrl = failoverUrl;
        }

        public String ClientKey
        {
            // Uses the key given to the constructor, or asks License when it is null, which is the
            // case for the instance Startup creates.
            get { return _clientKey != null ? _clientKey : View.License.GetClientKey(); }
        }

		
        public String BootstrapUrl
        {
            get { return _bootstrapUrl; }
        }

        public String FailoverUrl
        {
            get { return _failoverUrl; }
        }

        public bool IsBuddyIconCapable
        {
            get { return true; }
        }
    }
}
namespace JiveTalkWinMo
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[MTAThread]
		static void Main()
		{
			// Hands all startup and shutdown to Startup.Run, which returns only after the message
			// loop ends.
			Prireria.JiveTalk.Startup.Run();	
		}
	}
}
namespace Prireria.JiveTalk.View
{
    /// <summary>
    /// The callback sink the Server reports to. Each method updates the buddy list, the
    /// conversations, the account state or the license in response to a network event.
    /// </summary>
    public class JiveTalkController : Prireria.JiveTalk.Domain.IJiveTalkCallback
    {

        /// <summary>
        /// Created on first access; the constructor also fetches BuddyListController.INSTANCE.
        /// </summary>
        public static JiveTalkController INSTANCE {
            get
            {
                if (_instance == null)
                {
                    _instance = new JiveTalkController();
                }
                return _instance;
            }
        }

        private static JiveTalkController _instance;

        private BuddyListController _buddyListController;

        private JiveTalkController()
        {
            _buddyListController = BuddyListController.INSTANCE;
        }

        public Prireria.JiveTalk.Network.Server Server
        {
            get
            {
                return JiveTalkParams.Server;
            }
        }

        public void ContactsPresenceChanged(List<Prireria.JiveTalk.Domain.Contact> contacts)
        {
            _buddyListController.AddOrUpdateContacts(contacts);
        }

        /// <summary>
        /// Only a "removed" type, matched exactly and with case, has any effect. A Contact built
        /// from the account and username is enough to remove the display entry.
        /// </summary>
        public void ContactChanged(Prireria.JiveTalk.Domain.ContactEvent evt)
        {
            if (evt.Type.Equals("removed"))
            {
                Prireria.JiveTalk.Domain.Contact contact = new Prireria.JiveTalk.Domain.Contact(evt.Account, evt.ContactUsername);
                _buddyListController.RemoveContactFromDisplay(contact);
            }
        }

        public void MessageReceived(Prireria.JiveTalk.Domain.Message msg)
        {
            Log.info("Message From: " + msg.FromAddress);
            Prireria.JiveTalk.Domain.Account account = msg.Account;
            String name = msg.FromAddress;
            // Drops any resource suffix, so "user@host/phone" becomes "user@host" before the buddy
            // lookup.
            if (name.IndexOf('/') != -1)
            {
                name = name.Substring(0, name.IndexOf('/'));
            }

            // look for contact
            Prireria.JiveTalk.Domain.Contact fromContact = _buddyListController.getOrCreateBuddy(account, name);
            if (!fromContact.IsNonBuddy || fromContact.IsSystemBuddy)
            {
                ActiveConversations.GetConversation(fromContact).MessageReceived(msg);
            }
            else
            {
                ActiveConversations.GetConversation(fromContact).MessageReceived(msg);
            }

            // Error messages still reach the conversation but raise no new-message alert.
            if (!msg.IsError)
            {
                AlertEvent.FireNewMessageReceivedAlert(msg);
            }
        }

        public void BuddyIconEventReceived(Prireria.JiveTalk.Domain.BuddyIconEvent evt)
        {
            if (evt.IsHashEvent)
            {
                if (Log.IsDebugEnabled)
                    Log.debug("buddy icon hash event received: " + evt.Owner);
                if (Persist.BuddyIconStore.CheckBuddyIcon(evt.Owner, evt.IconHash))
                {
                    // changed, request icon
                    Log.info("NEED TO UPDATE ICON: " + evt.Owner);
                    // A null ContactUsername asks for the account's own icon.
                    JiveTalkParams.Server.requestBuddyIcon(evt.Account, evt.ContactUsername);
                    Log.info("Buddy Icon Requested: " + evt.Owner);
                }
            }
            else if (evt.isDataEvent)
            {
                Log.info("buddy icon data event received: " + evt.Owner);
                // The icon is stored first; invalidating the model then lets the buddy list redraw
                // with it.
                Persist.BuddyIconStore.SetBuddyIcon(evt.Owner, evt.IconHash, evt.IconData);
                _buddyListController.InvalidateModel();
            }
        }

        public void FileTransferRequestReceived(Prireria.JiveTalk.Domain.FileTransferRequest request)
        {
            if (Log.IsInfoEnabled)
                Log.info("file transfer request received");
        }

        public void AccountsStatusChanged(List<Prireria.JiveTalk.Domain.AccountStatusChange> evts)
        {
            // Every change updates its account's mode and custom message. The model is invalidated
            // once after the loop, and not at all for an empty list.
            foreach (Prireria.JiveTalk.Domain.AccountStatusChange chg in evts)
            {
                Prireria.JiveTalk.Domain.Account account = chg.Account;
                Prireria.JiveTalk.Domain.Mode mode = chg.Mode;
                String customMessage = chg.CustomMessage;

                if (Log.IsInfoEnabled)
                    Log.info("status changed, account=" + account + ", mode=" + Prireria.JiveTalk.Domain.Resource.ConvertToModeDisplay(mode));
				account.UpdateMode(mode, customMessage);
			}

            if (evts.Count > 0)
            {
                _buddyListController.InvalidateModel();
            }
        }

        public void AccountPropertyChanged(Prireria.JiveTalk.Domain.Account acct, String name, String value)
        {
            if (Log.IsInfoEnabled)
                Log.info("property changed, account=" + acct + ", name=" + name + ", value=" + value);
            acct.setExtendedProperty(name, value);

            _buddyListController.InvalidateModel();
        }

        public void InfoUpdated(String name, String value)
        {
            Log.info("INFO UPDATED: NAME=" + name + ", VALUE=" + value);
            // Names are compared after lowering their case, and the expiration time must parse as
            // a long.
            if ("clientkey".Equals(name.ToLower()))
            {
                License.SetClientKey(value);
            }
            else if ("expirationtime".Equals(name.ToLower()))
            {
                License.SetExpirationTime(long.Parse(value));
            }
            else if ("version".Equals(name.ToLower())) {
                Log.info("latest version: "+value);
                if (Preferences.INSTANCE.IsNewVersionAlert)
                {
                    // check and prompt user if this is different
                    try
                    {
                        Version serverVersion = new Version(value);
                        Version clientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                        if (clientVersion.CompareTo(serverVersion) < 0)
                        {
                            String msg = "Version "+serverVersion+" of PrireriaIM is now available.  Do you want to download now?\n\nCurrent Version: "+clientVersion;

                            DialogResult r = MessageBox.Show(msg, "PrireriaIM Update", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);

                            if (r == DialogResult.Yes)
                            {
                                Log.info("upgrade selected");
                                Prireria.DotNetUtils.ShellExec.ExecuteFile("https://downloads.example/wm6/ppc/beta/JiveTalk.CAB");
                            }
                            else
                            {
                                Log.info("upgrade not selected");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.error("UNABLE TO DO VERSION DOWNLOAD, V="+value, e);
                    }
                }
						}
						else
            {
                Log.error("NOT HANDLED INFO TYPE " + name);
            }
        }

        public void Connected(Prireria.JiveTalk.Domain.Account acct)
        {
            // Looks the account up again by Key so the flags are set on the stored instance rather
            // than on the callback's copy. The login steps run only on the first connect.
            acct = Prireria.JiveTalk.Domain.Accounts.GetAccount(acct.Key);
            if (!acct.IsLoggedIn)
            {
                acct.IsLoggedIn = true;
                acct.UpdateMode(Prireria.JiveTalk.Domain.Mode.AVAILABLE, null);

                _buddyListController.AddAccountGroup(acct);
                _buddyListController.Model.CollapseAccountBar();
                _buddyListController.InvalidateModel();
                _buddyListController.AccountsConnectedStateChanged();
            }
            // The progress dialog closes on every connect. Keep-awake and connection counting
            // start once any account is connected.
            ProgressDialog.CloseProgress();
            if (Prireria.JiveTalk.Domain.Accounts.IsConnected)
            {
                Prireria.JiveTalk.Network.DataCounter.LogConnected();
                PowerUtils.EnableKeepAwake();
            }
        }

        /// <summary>
        /// A null account means all accounts are marked logged off.
        /// </summary>
        private void _doDisconnect(Prireria.JiveTalk.Domain.Account acct)
        {
            if (acct == null)
            {
                foreach (Prireria.JiveTalk.Domain.Account acctI in Prireria.JiveTalk.Domain.Accounts.AllAccounts)
                {
                    acctI.IsLoggedIn = false;
                    _buddyListController.AccountLoggedOff(acctI);
                }
            }
            else
            {
                acct.IsLoggedIn = false;
                _buddyListController.AccountLoggedOff(acct);
            }

            _buddyListController.InvalidateModel();
            ProgressDialog.CloseProgress();
            // Keep-awake is turned off only when no account remains connected.
            if (!Prireria.JiveTalk.Domain.Accounts.IsConnected)
            {
                Prireria.JiveTalk.Network.DataCounter.LogDisconnected();
                PowerUtils.DisableKeepAwake();
            }
        }

        public void Disconnected(Prireria.JiveTalk.Domain.Account acct)
        {
            _doDisconnect(acct);

            _buddyListController.AccountsConnectedStateChanged();
        }

        private static bool IsShuttingDown
        {
            get
            {
                return false;
            }
        }

        public void DisconnectedOnError(Prireria.JiveTalk.Domain.Account[] accts, Exception error)
        {
            // A null array disconnects all accounts. Otherwise each account is handled in turn.
            if (accts == null) _doDisconnect(null);
            else
            {
                foreach (Prireria.JiveTalk.Domain.Account acct in accts)
                {
                    _doDisconnect(acct);
                }
            }

            if (!IsShuttingDown)
            {
                String msg = GetDisconnectedMessage(error);

                String title;
                // The dialog title is the username when exactly one account failed, and null
                // otherwise.
                if (accts != null && accts.Length == 1)
                {
                    title = accts[0].UserName;
                }
                else
                {
                    title = null;
                }

                _buddyListController.AccountsConnectedStateChanged();

                MessageBox.Show(msg, title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Maps known service error identifiers, carried in the exception message, to user text. An
        /// empty message gives a generic text, and any other message is shown as it is. The error
        /// is logged only when debug logging is enabled.
        /// </summary>
        private String GetDisconnectedMessage(Exception ex)
        {
            if(Log.IsDebugEnabled)
                Log.error("disconnect error: " + ex.Message, ex);

            String errid = ex.Message;

            if ("yahoo.service.logoff".Equals(errid))
            {
                return "You have been logged off from Yahoo! Messenger as you have logged on "
                   + "from another location.";
            }
            else if ("aim.signon.exception".Equals(errid))
            {
                return "Error logging into AOL, please check your username and password.";
            }
            else if ("aim.service.logoff".Equals(errid))
            {
                return "You have been logged off from AOL, likely because you have logged on "
                   + "from another location.";
            }
            else if ("aim.connected.too.much".Equals(errid))
            {
                return "You have been connecting and disconnecting too frequently.  "
                    + "Wait 10 minutes and try again.  "
                    + "If you continue to try, you will need to wait longer.";
            }
            else if ("msn.logged.on.elsewhere".Equals(errid))
            {
                return "You have been logged off from Windows Live Messenger as you "
                    + "you have logged on from another location.";
            }
            else if ("msn.server.shutdown".Equals(errid))
            {
                return "The Windows Live Messenger servers have shutdowm, please "
                    + "try again in a few minutes.";
            }
            else if ("msn.service.disconnect".Equals(errid))
            {
                return "Connection to Windows Live Messenger server lost.";
            }
            else if (TextUtil.isEmpty(errid))
            {
                return "An error has occurred, you have been logged off, please try logging in again.";
            }
            else
            {
                return errid;
            }
        }

        /// <summary>
        /// Shows the exception type and message in a modal dialog.
        /// </summary>
        public void ExceptionOccured(Exception ex)
        {
            MessageBox.Show(ex.GetType() + ": " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
        }
    }
}
