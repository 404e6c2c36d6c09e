/*
 * Holds user settings as one string-to-string map for the whole process, loaded from a persisted
 * record on first use of INSTANCE. Typed getters parse the stored strings and fall back to a
 * default when a key is absent. Each public setter changes the map and rewrites the whole record
 * as one XML element with an attribute per key. Load and save failures are logged, not thrown, so
 * the map keeps whatever it held. The keep-alive and retry intervals are fixed values, not stored
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Xml.Serialization;

using Prireria.JiveTalk.Domain;
using Prireria.JiveTalk.Persist;

namespace Prireria.JiveTalk
{
    public class Preferences
    {
        /// <summary>
        /// Values stored under PREFERENCE_OFFLINEBUDDIES_GROUP_BY; when the key is absent, Group
        /// applies.
        /// </summary>
        public const string OFFLINE_BUDDIES_HIDE  = "Hide";
        public const string OFFLINE_BUDDIES_SHOW  = "Show";
        public const string OFFLINE_BUDDIES_GROUP = "Group";
        
        /// <summary>
        /// Values stored under PREFERENCE_BUDDYLIST_GROUP_BY; when the key is absent, Group
        /// applies.
        /// </summary>
        public const string BUDDYLIST_GROUP_NONE       = "None";
        public const string BUDDYLIST_GROUP_BY_ACCOUNT = "Account";
        public const string BUDDYLIST_GROUP_BY_GROUP   = "Group";

        /// <summary>
        /// Keys become attribute names in toXml without escaping, so each must be a valid XML name;
        /// the dotted names here are.
        /// </summary>
        public const string PREFERENCE_OFFLINEBUDDIES_GROUP_BY      = "display.offline.buddies";
        public const string PREFERENCE_ENABLE_BUDDY_ICONS           = "enable.buddy.icons";
        public const string PREFERENCE_DISPLAY_EMPTY_GROUPS         = "display.empty.groups";
        public const string PREFERENCE_BUDDYLIST_GROUP_BY           = "buddylist.group.by";
        public const string PREFERENCE_ENCRYPTION_OFF               = "encryption.off";
        public const string PREFERENCE_COMPRESSION_ON               = "compression.on";
        public const string PREFERENCE_SEND_TIMEOUT_MS              = "send.timeout.ms";
        public const string PREFERENCE_CHAT_MESSAGE_STYLE           = "chat.message.style";
        public const string PREFERENCE_LOGIN_ONSTART                = "login.onstart";
        public const string PREFERENCE_LOGIN_LAST_STATUS            = "login.last.status";
        public const string PREFERENCE_BUDDY_SORT_STATUS            = "buddy.sort.status";

        public const string PREFERENCE_CHAT_DISPLAY_TIMESTAMPS              = "chat.display.timestamps";
        public const string PREFERENCE_CHAT_DISPLAY_BUDDY_STATUS_CHANGE     = "chat.display.buddy.status.change";
        public const string PREFERENCE_CHAT_DISPLAY_EMOTICONS               = "chat.display.emoticons";
        public const string PREFERENCE_CHAT_DISPLAY_HANDLE                  = "chat.display.handle";
        public const string PREFERENCE_CHAT_USE_SERVICE_ICONS               = "chat.service.icons";
        public const string PREFERENCE_CHAT_ENABLE_LOGGING                  = "chat.enable.logging";
        public const string PREFERENCE_CHAT_BACKSPACE_DELETE                = "chat.smartphone.backspace.delete";

        /// <summary>
        /// Minutes of idle before auto-away when none are stored.
        /// </summary>
        public const int   DEFAULT_AUTOAWAY_MINUES = 10;
        public const string DEFAULT_AUTOAWAY_MESSAGE = "Away From PrireriaIM";
        public const string PREFERENCE_AUTOAWAY_IDLE                = "autoaway.idle";
        public const string PREFERENCE_AUTOAWAY_MINUTES_TO_IDLE     = "autoaway.minutes";
        public const string PREFERENCE_AUTOAWAY_MESSAGE             = "autoaway.message";

        public const string PREFERENCE_NEW_VERSION_ALERT            = "enable.version.alert";
        
        /// <summary>
        /// Values for ChatStyle, which falls back to bubbles when nothing is stored.
        /// </summary>
        public static string CHAT_STYLE_BUBBLES           = "bubbles";
        public static string CHAT_STYLE_OLDSCHOOL         = "oldschool";
        public static string CHAT_STYLE_CLASSIC           = "classic";
        public static string CHAT_STYLE_CLASSIC_COLORS    = "classic_alt";
        public static string CHAT_STYLE_CLASSIC_PINGPONG  = "classic_pp";
        
        /// <summary>
        /// Type and key of the single persisted record that holds every setting.
        /// </summary>
        private const string PREF_TYPE = "pref";
        private const string PREF_KEY = "pref";

        private static Preferences _instance;
        /// <summary>
        /// The first access builds the object, and building it reads the persisted record, so that
        /// first access touches storage.
        /// </summary>
        public static Preferences INSTANCE
        {
            get
            {
                if (_instance == null)
                    _instance = new Preferences();

                return _instance;
            }
        }

        /// <summary>
        /// Raw string values. A missing key means the getter's default applies, which is why
        /// defaults are never stored.
        /// </summary>
        private Dictionary<string, string> _values;
        private Preferences()
        {
            _values = new Dictionary<string,string>();
            LoadFromDB();
        }

        /// <summary>
        /// Only the exact string "true" is true; "True", "1" or any other stored text gives false,
        /// not the default.
        /// </summary>
        public bool GetBooleanValue(string key, bool defaultValue)
        {
            string val = GetValue(key, null);
            if (val == null)
                return defaultValue;
            return "true".Equals(val);
        }

        /// <summary>
        /// Private setters change only the in-memory map; SaveToDB must follow, as each public Save
        /// method does.
        /// </summary>
        private void SetBooleanValue(string key, bool val)
        {
            _values[key] = (val ? "true" : "false");
        }

        /// <summary>
        /// A value that int.Parse rejects is logged and the default returned: "ten" gives
        /// defaultValue, while " 15" parses to 15.
        /// </summary>
        public int GetIntValue(string key, int defaultValue)
        {
            string val = GetValue(key, null);
            if (val == null)
                return defaultValue;
            try
            {
                return int.Parse(val);
            }
            catch (Exception ex)
            {
                Log.error("integer parse error: " + val, ex);
                return defaultValue;
            }
        }

        private void SetIntValue(string key, int value)
        {
            _values[key] = "" + value;
        }

        /// <summary>
        /// A stored empty string is returned as is; only an absent key yields defaultValue.
        /// </summary>
        public string GetValue(string key, string defaultValue)
        {
            string val;
            if (_values.TryGetValue(key, out val))
                return val;
            else
                return defaultValue;
        }

        private void SetValue(string key, string value)
        {
            _values[key] = value;
        }

        /// <summary>
        /// Removing a key makes its getter return the default again, in memory only until a save.
        /// </summary>
        private void RemoveValue(string key)
        {
            _values.Remove(key);
        }

        public bool IsDisplayEmptyGroups
        {
            get { return GetBooleanValue(PREFERENCE_DISPLAY_EMPTY_GROUPS, false); }
        }

        // 4 minutes in std mode
        public int KeepAliveIntervalMSecActive
        {
            // The socket listener uses this as its read timeout: 240000 ms while active.
            get { return (1000 * 4 * 60); }
        }

        // 10 minute in idle
        public int KeepAliveIntervalMSecIdle
        {
            // 600000 ms, used while the device is idle.
            get { return (1000 * 10 * 60); }
        }

        public int RetryTimespanInMilliseconds
        {
            // 7200000 ms, which is two hours.
            get { return (1000 * 60 * 60 * 2); }
        }

        public int SendTimeoutMilliseconds
        {
            // 0 when the key is absent or its value is not a number.
            get { return GetIntValue(PREFERENCE_SEND_TIMEOUT_MS, 0); }
        }

        public bool IsBuddyIconsEnabled
        {
            get { return GetBooleanValue(PREFERENCE_ENABLE_BUDDY_ICONS, true); }
        }

        public bool IsGroupOfflineBuddies
        {
            // String == compares contents; an unrecognised stored value makes all three offline
            // checks false.
            get { return OfflineBuddiesDisplayType == OFFLINE_BUDDIES_GROUP; }
        }

        public bool IsDisplayOfflineBuddies
        {
            get { return OfflineBuddiesDisplayType == OFFLINE_BUDDIES_SHOW; }
        }

        public bool IsHideOfflineBuddies
        {
            get { return OfflineBuddiesDisplayType == OFFLINE_BUDDIES_HIDE; }
        }

        public string OfflineBuddiesDisplayType
        {
            get { return GetValue(PREFERENCE_OFFLINEBUDDIES_GROUP_BY, OFFLINE_BUDDIES_GROUP); }
        }

        public bool IsBuddyListGroupNone
        {
            // An unrecognised stored value makes all three IsBuddyListGroup checks false.
            get { return this.BuddyListGroupBy.Equals(BUDDYLIST_GROUP_NONE); }
        }

        public bool IsBuddyListGroupByAccount
        {
            get { return this.BuddyListGroupBy.Equals(BUDDYLIST_GROUP_BY_ACCOUNT); }
        }

        public bool IsBuddyListGroupByGroup
        {
            get { return this.BuddyListGroupBy.Equals(BUDDYLIST_GROUP_BY_GROUP); }
        }

        public string BuddyListGroupBy
        {
            get { return this.GetValue(PREFERENCE_BUDDYLIST_GROUP_BY, BUDDYLIST_GROUP_BY_GROUP); }
        }

        public bool IsCompressionOn
        {
            get { return GetBooleanValue(PREFERENCE_COMPRESSION_ON, true); }
        }

        public bool IsEncryptionOff
        {
            get { return GetBooleanValue(PREFERENCE_ENCRYPTION_OFF, false); }
        }

        /// <summary>
        /// Encryption is stored inverted, so encrypt true writes encryption.off=false. Both values
        /// are written in one save.
        /// </summary>
        public void SetNetworkingWirePreference(bool encrypt, bool compress)
        {
            SetBooleanValue(PREFERENCE_COMPRESSION_ON, compress);
            SetBooleanValue(PREFERENCE_ENCRYPTION_OFF, !encrypt);
            SaveToDB();
        }

        public string ChatStyle
        {
            get { return GetValue(PREFERENCE_CHAT_MESSAGE_STYLE, CHAT_STYLE_BUBBLES); }
        }

        public void SaveChatStyle(string chatStyle)
        {
            SetValue(PREFERENCE_CHAT_MESSAGE_STYLE, chatStyle);
            SaveToDB();
        }

        public bool IsLoginOnStart
        {
            get { return GetBooleanValue(PREFERENCE_LOGIN_ONSTART, false); }
        }

        public void SaveLoginOnStart(bool val)
        {
            SetBooleanValue(PREFERENCE_LOGIN_ONSTART, val);
            SaveToDB();
        }


        public bool IsLoginLastStatus
        {
            get { return GetBooleanValue(PREFERENCE_LOGIN_LAST_STATUS, true); }
        }

        public void SaveLoginLastStatus(bool val)
        {
            SetBooleanValue(PREFERENCE_LOGIN_LAST_STATUS, val);
            SaveToDB();
        }

        /// <summary>
        /// This shares the key and the default with BuddyListGroupBy.
        /// </summary>
        public string BuddyGrouping
        {
            get { return GetValue(PREFERENCE_BUDDYLIST_GROUP_BY, BUDDYLIST_GROUP_BY_GROUP); }
        }

        /// <summary>
        /// Writes the key read by BuddyListGroupBy and BuddyGrouping, then logs the resulting check
        /// through INSTANCE, which is this same object.
        /// </summary>
        public void SaveBuddyGrouping(string val)
        {
            Log.info("val: " + val);
            SetValue(PREFERENCE_BUDDYLIST_GROUP_BY, val);
            SaveToDB();
            
            Log.info("Preferences.INSTANCE.IsBuddyListGroupByAccount: " + INSTANCE.IsBuddyListGroupByAccount);
        }

        /// <summary>
        /// Shares its key and default with OfflineBuddiesDisplayType.
        /// </summary>
        public string OfflineGrouping
        {
            get { return GetValue(PREFERENCE_OFFLINEBUDDIES_GROUP_BY, OFFLINE_BUDDIES_GROUP); }
        }

        /// <summary>
        /// Writes the key read by IsGroupOfflineBuddies, IsDisplayOfflineBuddies and
        /// IsHideOfflineBuddies.
        /// </summary>
        public void SaveOfflineGrouping(string val)
        {
            SetValue(PREFERENCE_OFFLINEBUDDIES_GROUP_BY, val);
            SaveToDB();

            Log.info("Preferences.INSTANCE.IsDisplayOfflineBuddies: " + INSTANCE.IsDisplayOfflineBuddies);
        }

        public bool IsBuddySortByStatus
        {
            get { return GetBooleanValue(PREFERENCE_BUDDY_SORT_STATUS, false); }
        }

        public void SaveBuddySortByStatus(bool val)
        {
            SetBooleanValue(PREFERENCE_BUDDY_SORT_STATUS, val);
            SaveToDB();
        }

        public void SaveShowEmptyGroups(bool val)
        {
            SetBooleanValue(PREFERENCE_DISPLAY_EMPTY_GROUPS, val);
            SaveToDB();
        }

        public void SaveEnableBuddyIcons(bool val)
        {
            SetBooleanValue(PREFERENCE_ENABLE_BUDDY_ICONS, val);
            SaveToDB();
        }

        public bool IsChatDisplayTimestamps
        {
            get { return GetBooleanValue(PREFERENCE_CHAT_DISPLAY_TIMESTAMPS, false); }
        }

        public void SaveChatDisplayTimestamps(bool val)
        {
            SetBooleanValue(PREFERENCE_CHAT_DISPLAY_TIMESTAMPS, val);
            SaveToDB();
        }

        public bool IsChatDisplayHandle
        {
            get { return GetBooleanValue(PREFERENCE_CHAT_DISPLAY_HANDLE, false); }
        }

        public void SaveChatDisplayHandle(bool val)
        {
            SetBooleanValue(PREFERENCE_CHAT_DISPLAY_HANDLE, val);
            SaveToDB();
        }

        public bool IsChatDisplayBuddyStatusChange
        {
            get { return GetBooleanValue(PREFERENCE_CHAT_DISPLAY_BUDDY_STATUS_CHANGE, true); }
        }

        public void SaveChatDisplayBuddyStatusChange(bool val)
        {
            SetBooleanValue(PREFERENCE_CHAT_DISPLAY_BUDDY_STATUS_CHANGE, val);
            SaveToDB();
        }

        public bool IsChatDisplayEmoticons
        {
            get { return GetBooleanValue(PREFERENCE_CHAT_DISPLAY_EMOTICONS, true); }
        }

        public void SaveChatDisplayEmoticons(bool val)
        {
            SetBooleanValue(PREFERENCE_CHAT_DISPLAY_EMOTICONS, val);
            SaveToDB();
        }

        public bool IsChatUseServiceEmoticons
        {
            get { return GetBooleanValue(PREFERENCE_CHAT_USE_SERVICE_ICONS, true); }
        }

        public void SaveChatUseServiceEmoticons(bool val)
        {
            SetBooleanValue(PREFERENCE_CHAT_USE_SERVICE_ICONS, val);
            SaveToDB();
        }

        public bool IsChatLoggingEnabled
        {
            get { return GetBooleanValue(PREFERENCE_CHAT_ENABLE_LOGGING, true); }
        }

        public void SaveChatLogging(bool val)
        {
            SetBooleanValue(PREFERENCE_CHAT_ENABLE_LOGGING, val);
            SaveToDB();
        }

        public bool IsChatBackspaceDelete
        {
            get { return GetBooleanValue(PREFERENCE_CHAT_BACKSPACE_DELETE, true); }
        }

        public void SaveChatBackspaceDelete(bool val)
        {
            SetBooleanValue(PREFERENCE_CHAT_BACKSPACE_DELETE, val);
            SaveToDB();
        }

        public bool IsAutoAwayIdle
        {
            get { return GetBooleanValue(PREFERENCE_AUTOAWAY_IDLE, false); }
        }

        public void SaveAutoAwayIdle(bool val)
        {
            SetBooleanValue(PREFERENCE_AUTOAWAY_IDLE, val);
            SaveToDB();
        }

        public int GetMinutesTillIdle
        {
            get { return GetIntValue(PREFERENCE_AUTOAWAY_MINUTES_TO_IDLE, DEFAULT_AUTOAWAY_MINUES); }
        }

        public void  SaveMinutesTillIdle(int val)
        {
            // Stored as decimal text and read back through GetIntValue.
            SetIntValue(PREFERENCE_AUTOAWAY_MINUTES_TO_IDLE, val);
            SaveToDB();
        }

        public string  GetAutoAwayMessage
        {
            get { return GetValue(PREFERENCE_AUTOAWAY_MESSAGE, DEFAULT_AUTOAWAY_MESSAGE); }
        }

        public void  SaveAutoAwayMessage(string val)
        {
            SetValue(PREFERENCE_AUTOAWAY_MESSAGE, val);
            SaveToDB();
        }

        public bool IsNewVersionAlert
        {
            get { return GetBooleanValue(PREFERENCE_NEW_VERSION_ALERT, true); }
        }

        public void SaveNewVersionAlert(bool val)
        {
            SetBooleanValue(PREFERENCE_NEW_VERSION_ALERT, val);
            SaveToDB();
        }

        /// <summary>
        /// Stored inverted under encryption.off, as in SetNetworkingWirePreference.
        /// </summary>
        public void SaveMessageEncryption(bool val)
        {
            SetBooleanValue(PREFERENCE_ENCRYPTION_OFF, !val);
            SaveToDB();
        }

        public void SaveMessageCompression(bool val)
        {
            SetBooleanValue(PREFERENCE_COMPRESSION_ON, val);
            SaveToDB();
        }

        
        /// <summary>
        /// Builds one self-closing element with each entry as an attribute, in the dictionary's
        /// enumeration order; values are escaped and keys are not. Example: login.onstart=true
        /// gives &lt;preferences login.onstart="true"/&gt;, and an empty map gives
        /// &lt;preferences/&gt;.
        /// </summary>
        private string toXml()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<preferences");
            foreach (string key in _values.Keys)
            {
                sb.Append(" ").Append(key).Append("=\"").Append(TextUtil.EscapeForXML(_values[key])).Append("\"");
            }
            sb.Append("/>");

            return sb.ToString();
        }

        /// <summary>
        /// Overwrites the single record with the whole map. A failure is only logged and the
        /// in-memory change stays, so the setting holds for this run but the old value loads next
        /// time.
        /// </summary>
        private void SaveToDB()
        {
            try
            {
                bool newrec;
                PersistUtils.INSTANCE.SetRecord(PREF_TYPE, PREF_KEY, toXml(), out newrec);
            }
            catch (Exception ex)
            {
                Log.error("UNABLE TO SAVE PREFERENCES", ex);
            }
        }

        /// <summary>
        /// When no record exists the map stays empty, so every getter returns its default.
        /// Attributes are copied one at a time, so an exception partway keeps the ones already
        /// read; the error is logged, not thrown.
        /// </summary>
        private void LoadFromDB()
        {
            try
            {
                Record rec = PersistUtils.INSTANCE.GetRecord(PREF_TYPE, PREF_KEY);
                if (rec == null)
                {
                    return;
                }

                TextReader textReader = new StringReader(rec.ValueAsString);
                XmlTextReader reader = new XmlTextReader(textReader);
                // Moves to the first node, which must be the preferences element.
                reader.Read();

                Parser.requireElement(reader, XmlNodeType.Element, "preferences");

                for (int i = 0; i < reader.AttributeCount; i++)
                {
                    reader.MoveToAttribute(i);
                    _values[reader.Name] = reader.Value;
                }

                // Returns from the last attribute to the element before reading to its end.
                reader.MoveToElement();
                Parser.readTextToEndElement(reader, "preferences");
            }
            catch (Exception ex)
            {
                Log.error("UNABLE TO LOAD PREFERENCES", ex);
            }
        }

    }
}
