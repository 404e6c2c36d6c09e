/*
 * Supplies one fixed set of XML attribute and element names through the IXmlConstants interface,
 * with each property returning a constant string literal. Code that holds an IXmlConstants
 * reference gets these spellings from the shared INSTANCE. A different implementation of the
 * interface could supply other spellings without changing that code. The class keeps no state
 * beyond the one cached instance.
 */
namespace Prireria.JiveTalk.Domain {
	public class XmlConstantsLegacy : IXmlConstants {
		/// <summary>
		/// Null until INSTANCE is first read.
		/// </summary>
		private static XmlConstantsLegacy _instance;
		/// <summary>
		/// Creates the object on the first read and returns that same object on every later read;
		/// callers see it only as IXmlConstants.
		/// </summary>
		public static IXmlConstants INSTANCE {
			get {
				if (_instance == null) _instance = new XmlConstantsLegacy();
				return _instance;
			}
		}

		/// <summary>
		/// Attribute names. Several differ from their property names on the wire: ATTR_MESSAGE is
		/// "msg", ATTR_SYSTEM_MESSAGE_ID is "msgid", ATTR_SYSTEM_MESSAGE_TIMESTAMP is "ts" and
		/// ATTR_TIMESTAMP is "time".
		/// </summary>
		public string ATTR_ID { get { return "id"; } }
		public string ATTR_ACCT { get { return "account"; } }
		public string ATTR_ALLOWED { get { return "allowed"; } }
		public string ATTR_BLOCKED { get { return "blocked"; } }
		public string ATTR_BUDDYICON_HASH { get { return "buddyIconHash"; } }
		public string ATTR_BUDDYICON_DATA { get { return "buddyIconData"; } }
		public string ATTR_CONTACT { get { return "contact"; } }
		public string ATTR_ERROR { get { return "error"; } }
		public string ATTR_FROM { get { return "from"; } }
		public string ATTR_MESSAGE { get { return "msg"; } }
		public string ATTR_MESSAGE_AUTOREPLY { get { return "autoReply"; } }
		public string ATTR_MESSAGE_OFFLINE { get { return "offline"; } }
		public string ATTR_MESSAGE_ERROR_CODE { get { return "errorCode"; } }
		public string ATTR_MESSAGE_ERROR_MSG { get { return "errorMsg"; } }
		public string ATTR_MODE { get { return "mode"; } }
		public string ATTR_NAME { get { return "name"; } }
		public string ATTR_ONLINE { get { return "online"; } }
		public string ATTR_PENDING { get { return "pending"; } }
		public string ATTR_PRIORITY { get { return "priority"; } }
		public string ATTR_RESOURCE { get { return "resource"; } }
		public string ATTR_ROOM { get { return "room"; } }
		public string ATTR_SIZE { get { return "size"; } }
		public string ATTR_STATUS { get { return "status"; } }
		public string ATTR_SUBSCRIPTION { get { return "subscription"; } }
		public string ATTR_SYSTEM_MESSAGE_ID { get { return "msgid"; } }
		public string ATTR_SYSTEM_MESSAGE_TIMESTAMP { get { return "ts"; } }
		public string ATTR_TIMESTAMP { get { return "time"; } }
		public string ATTR_TO { get { return "to"; } }
		public string ATTR_TOKEN_CHAT_ROOM { get { return "token"; } }
		public string ATTR_TOKEN_FILE_TRANSFER { get { return "transferToken"; } }
		public string ATTR_TYPE { get { return "type"; } }
		public string ATTR_USER { get { return "user"; } }
		public string ATTR_VALUE { get { return "value"; } }

		/// <summary>
		/// Element names. TAG_CONTACT and TAG_STATUS have the same text as ATTR_CONTACT and
		/// ATTR_STATUS, so "contact" or "status" means an element or an attribute only by where it
		/// appears. TAG_END_STREAM is just "end", and TAG_MESSAGE is "message" while the attribute
		/// is "msg".
		/// </summary>
		public string TAG_ACCT_PROPERTY { get { return "acctprop"; } }
		public string TAG_BUDDY { get { return "buddy"; } }
		public string TAG_CONNECTION_EVENT { get { return "connectionEvent"; } }
		public string TAG_CONTACT { get { return "contact"; } }
		public string TAG_CONTACT_EVENT { get { return "contactEvent"; } }
		public string TAG_BUDDY_ICON_EVENT { get { return "buddyIconEvent"; } }
		public string TAG_CHAT_ROOM_EVENT { get { return "chatRoomEvent"; } }
		public string TAG_CHAT_ROOM_INVITE { get { return "chatRoomInvite"; } }
		public string TAG_END_STREAM { get { return "end"; } }
		public string TAG_FILE_TRANSFER { get { return "file"; } }
		public string TAG_GROUP { get { return "group"; } }
		public string TAG_INFO { get { return "info"; } }
		public string TAG_MESSAGE { get { return "message"; } }
		public string TAG_PRESENCE { get { return "presence"; } }
		public string TAG_STATUS { get { return "status"; } }
		public string TAG_SYSTEM_MESSAGE { get { return "sysmsg"; } }
	}
}
