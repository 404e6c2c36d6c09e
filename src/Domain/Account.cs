/*
 * Holds one instant-messaging login: the service and user name that identify it, its connection
 * options, and its live and saved presence state. Identity is the "service:username" Key, which
 * Equals, GetHashCode, ToString and the key constructor all rest on, and which Accounts uses to
 * find and persist records. Mode and custom message track current presence. UpdateMode also copies
 * them into the saved pair and persists the account through Accounts.SaveAccount, unless the mode
 * is offline or auto-away is active. Extended properties are a string map created on first write,
 * and they supply the server-based display name.
 */
using System;
using System.Collections.Generic;

namespace Prireria.JiveTalk.Domain
{
    public class Account : IBuddyIconOwner
    {
        // service constants
        public const string GTALK = "gtalk"; 
        public const string JABBER = "jabber";
        public const string YAHOO = "yahoo";
        public const string AIM = "aim";
        public const string ICQ = "icq";
        public const string MSN = "msn";
	    public const string MSIM = "msim";
	    public const string SAMETIME = "sametime";

        // shared human readable service names
        public const string GTALK_DISPLAY = "Google Talk";
        public const string JABBER_DISPLAY = "Jabber";
        public const string YAHOO_DISPLAY = "Yahoo! Messenger";
        public const string AIM_DISPLAY = "AOL Instant Messenger";
        public const string ICQ_DISPLAY = "ICQ";
        public const string MSN_DISPLAY = "Windows Live / MSN";
        public const string MSIM_DISPLAY = "MySpace IM";
        public const string SAMETIME_DISPLAY = "IBM Lotus Sametime";

        /// <summary>
        /// Marks that no priority is set. IsPriorityDefined compares against it, and Accounts.ToXml
        /// writes a priority attribute only when the value differs from it.
        /// </summary>
        public const int PRIORITY_UNDEFINED = int.MinValue;

        private String _service;
        private String _username;
        private String _password;

        private string _serverHost;     // optional
        private int _serverPort;        // optional
        private string _resourceName;   // optional
        private bool _autoLogin = true;
        private bool _loginInvisible;
        private bool _legacySSL;
        private int _priority = PRIORITY_UNDEFINED;

        // some under owner care
        private bool _loggedIn;
        private Mode _mode;
        private string _customMessage;

        // also under owner care
        private Mode _savedMode;
        private string _savedCustomMessage;	// keep in sync with _customMessage, unless auto away

        public String Service { get { return _service; } }
        public String UserName { get { return _username; } }

        private Dictionary<string,string> _extendedProperties;

        public string ServerBasedDisplayName
        {
            get
            {
                return getExtendedProperty("displayName");
            }
        }

        /// <summary>
        /// Falls back to the user name when the server has supplied no display name, so the UI has
        /// a label before the server sends one.
        /// </summary>
        public string UIDisplayName
        {
            get
            {
                string s = ServerBasedDisplayName;
                return TextUtil.isEmpty(s) ? _username : s;
            }
        }

        public Account(string service, string userName)
        {
            _service = service;
            _username = userName;
        }

        /// <summary>
        /// Splits at the first colon only, so "gtalk:a:b" gives service "gtalk" and user "a:b",
        /// matching what Key rebuilds. A key with no colon throws ArgumentException.
        /// </summary>
        public Account(string key)
        {
            int i = key.IndexOf(':');
            if (i == -1) throw new ArgumentException("Invalid key: " + key);
            _service = key.Substring(0, i);
            _username = key.Substring(i + 1);
        }

        public string Key { get { return _service + ":" + _username; } }

        public string Password
        {
            set { _password = value; }
            get { return _password; }
        }

        public string ServerHost
        {
            set { _serverHost = value; }
            get { return _serverHost; }
        }

        public int ServerPort
        {
            set { _serverPort = value; }
            get { return _serverPort; }
        }

        public string ResourceName
        {
            set { _resourceName = value; }
            get { return _resourceName; }
        }

        public bool IsAutoLogin
        {
            set { _autoLogin = value; }
            get { return _autoLogin; }
        }

        public bool IsLoginInvisible
        {
            set { _loginInvisible = value; }
            get { return _loginInvisible; }
        }

        public bool IsLegacySSL
        {
            set { _legacySSL = value; }
            get { return _legacySSL; }
        }

        public int Priority
        {
            get { return _priority; }
            set { _priority = value; }
        }

        public bool IsPriorityDefined
        {
            get { return PRIORITY_UNDEFINED != _priority; }
        }

        /// <summary>
        /// The setter resets the mode to OFFLINE and clears the custom message whatever value is
        /// assigned, so setting true after UpdateMode wipes the new presence. UpdateMode writes
        /// _loggedIn directly to avoid this.
        /// </summary>
        public bool IsLoggedIn
        {
            set
            {
                _loggedIn = value;

                // clear state, probably logged out
                _mode = Mode.OFFLINE;
                _customMessage = null;
            }
            get
            {
                return _loggedIn;
            }
        }

        public bool IsInvisible
        {
            get { return _mode == Mode.INVISIBLE; }
        }

        public bool IsOnline
        {
            get { return _loggedIn; }
        }

        public Mode Mode
        {
            set { _mode = value; }
            get { return _mode; }
        }

        /// <summary>
        /// When no message has been set, the getter supplies DefaultInitialStatusMessage, which is
        /// null for accounts set to log in invisible.
        /// </summary>
        public string CustomMessage
        {
            set { _customMessage = value; }
            get { return _customMessage == null ? DefaultInitialStatusMessage : _customMessage; }
        }

        /// <summary>
        /// A saved mode of OFFLINE reads back as AVAILABLE, so restoring the last status never
        /// selects offline.
        /// </summary>
        public Mode SavedMode
        {
            set { _savedMode = value; }
            get { return _savedMode == Mode.OFFLINE ? Mode.AVAILABLE : _savedMode; }
        }

        /// <summary>
        /// A null saved message falls back to the current _customMessage field itself, not to the
        /// CustomMessage default.
        /// </summary>
        public string SavedCustomMessage
        {
            set { _savedCustomMessage = value; }
            get { return _savedCustomMessage == null ? _customMessage : _savedCustomMessage; }
        }

        public string ModeForDisplay
        {
            get
            {
                string s = Resource.ConvertToModeDisplay(_mode);

                if (TextUtil.isNotEmpty(CustomMessage))
                {
                    s += " - " + _customMessage;
                }
                return s;
            }
        }

        public Mode DefaultInitialMode
        {
            get { return IsLoginInvisible ? Mode.INVISIBLE : Mode.AVAILABLE; }
        }

        public string DefaultInitialStatusMessage
        {
            get { if (IsLoginInvisible) return null; else return DEFAULT_MSG; }
        }

        /// <summary>
        /// Uses the device make and model when both are known, giving "On " followed by the make
        /// and model. Otherwise it uses the product name, with "Standard" on smartphones and "Pro"
        /// elsewhere.
        /// </summary>
        public static string DEFAULT_MSG
        {
            get
            {
                if (TextUtil.isNotEmpty(JiveTalkParams.Make) && TextUtil.isNotEmpty(JiveTalkParams.Model))
                    return "On " + JiveTalkParams.Make + " " + JiveTalkParams.Model;
                else
                    return "PrireriaIM for WM6 " + (JiveTalkParams.IsSmartphone ? "Standard" : "Pro");
            }
        }

        /// <summary>
        /// Offline updates and updates during auto-away leave the saved mode and message untouched.
        /// The status restored later is therefore the last one set outside auto-away.
        /// </summary>
        public void UpdateMode(Mode mode, string msg)
        {
            if (!(mode.Equals(Mode.OFFLINE)) && !AutoAwayUtils.IsAutoAway)
            {
                // keep saved mode/message
                _savedCustomMessage = msg;
                _savedMode = mode;

                // Rewrites the stored record (not as a new account) and keeps the password in it
                // only when one is held. This also invalidates the buddy list model.
                Accounts.SaveAccount(this, false, _password != null);
            }

            _mode = mode;
            _customMessage = msg;

            // A non-offline mode implies a live session, so the logged-in flag is forced true. The
            // field is set directly, because the IsLoggedIn setter would clear the mode just
            // assigned.
            if (_mode != Mode.OFFLINE && !IsLoggedIn)
            {
				Log.error("Account State Out of Sync, Setting To LoggedIn");
                _loggedIn = true;
            }
        }

		/// <summary>
		/// Returns null when no property has ever been set or the key is absent.
		/// </summary>
		public string getExtendedProperty(string key)
		{
			if ( null == _extendedProperties ) return null;

			string value = null;
			_extendedProperties.TryGetValue(key, out value);
			return value;
		}

		/// <summary>
		/// The map is created on first write with a small initial capacity, and an existing key is
		/// overwritten.
		/// </summary>
		public void setExtendedProperty(string key, string value)
		{
			if ( null == _extendedProperties )
			{
				_extendedProperties = new Dictionary<string, string>(5);
			}
			_extendedProperties[key] = value;
		}

        /// <summary>
        /// Identity is service plus user name only; password, options and presence are ignored. Two
        /// objects with the same Key are therefore equal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (this == obj) return true;
            else if (obj == null || GetType() != obj.GetType()) return false;
            else return _service.Equals(((Account)obj)._service)
                        && _username.Equals(((Account)obj)._username);
        }

        /// <summary>
        /// Combines the same two fields that Equals compares, as 29 × service hash + user hash,
        /// using 0 for a null field.
        /// </summary>
        public override int GetHashCode()
        {
            int result = _service != null ? _service.GetHashCode() : 0;
            result = 29 * result + (_username != null ? _username.GetHashCode() : 0);
            return result;
        }

        public override string ToString()
        {
            return Key;
        }
    }

}
