/*
 * Holds the short tag and attribute names of the trimmed XML form as fixed strings, mostly one to
 * three letters, behind the IXmlConstants interface. The class shares one instance through
 * INSTANCE. XmlConstantsUtils compares incoming tag names against these values and against
 * XmlConstantsLegacy's values to choose which constant set to use.
 */
namespace Prireria.JiveTalk.Domain
{
	/// <summary>
	/// Trimmed version of XML constants.
	/// </summary>
	public class XmlConstantsTrimmed : IXmlConstants
	{
		/// <summary>
		/// Created lazily the first time INSTANCE is read. Later reads reuse it.
		/// </summary>
		private static XmlConstantsTrimmed _instance;
		public static IXmlConstants INSTANCE
		{
			get
			{
				// A null check and an assignment are the only guard, so every read after the first
				// returns the same object.
				if (_instance == null) _instance = new XmlConstantsTrimmed();
				return _instance;
			}
		}

		public string ATTR_ID
		{
			get { return "i"; }
		}
			
		/// <summary>
		/// Attribute names and tag names are matched separately, so an attribute and a tag may
		/// share a letter, as ATTR_CONTACT and TAG_CONTACT both use "c".
		/// </summary>
		public string ATTR_ACCT
		{
			get { return "a"; }
		}
		
		public string ATTR_ALLOWED
		{
			get { return "al"; }
		}
		
		public string ATTR_BLOCKED
		{
			get { return "blk"; }
		}

		public string ATTR_BUDDYICON_HASH
		{
			get { return "h"; }
		}
		
		public string ATTR_BUDDYICON_DATA
		{
			get { return "d"; }
		}
		
		public string ATTR_CONTACT
		{
			get { return "c"; }
		}

		public string ATTR_ERROR
		{
			get { return "e"; }
		}

		public string ATTR_FROM
		{
			get { return "f"; }
		}
		
		public string ATTR_MESSAGE
		{
			get { return "mg"; }
		}
		
		public string ATTR_MESSAGE_AUTOREPLY
		{
			get { return "ma"; }
		}
		
		public string ATTR_MESSAGE_OFFLINE
		{
			get { return "mo"; }
		}
		
		public string ATTR_MESSAGE_ERROR_CODE
		{
			get { return "mec"; }
		}
		
		public string ATTR_MESSAGE_ERROR_MSG
		{
			get { return "mem"; }
		}
		
		public string ATTR_MODE
		{
			get { return "m"; }
		}

		public string ATTR_NAME
		{
			get { return "n"; }
		}

		public string ATTR_ONLINE
		{
			get { return "o"; }
		}
		
		public string ATTR_PENDING
		{
			get { return "pd"; }
		}

		public string ATTR_PRIORITY
		{
			get { return "p"; }
		}

		public string ATTR_RESOURCE
		{
			get { return "r"; }
		}

		public string ATTR_ROOM
		{
			get { return "rm"; }
		}

		public string ATTR_SIZE
		{
			get { return "sz"; }
		}

		public string ATTR_STATUS
		{
			get { return "s"; }
		}

		public string ATTR_SUBSCRIPTION
		{
			get { return "sp"; }
		}
		
		public string ATTR_SYSTEM_MESSAGE_ID
		{
			// This is the only five-letter name. The other trimmed values are one to three
			// characters.
			get { return "msgid"; }
		}
		
		public string ATTR_SYSTEM_MESSAGE_TIMESTAMP
		{
			// Returns "ts", the same value as ATTR_TIMESTAMP. An element carrying both could not
			// tell them apart by name.
			get { return "ts"; }
		}
		
		public string ATTR_TIMESTAMP
		{
			get { return "ts"; }
		}

		public string ATTR_TO
		{
			get { return "to"; }
		}

		public string ATTR_TOKEN_CHAT_ROOM
		{
			get { return "tk"; }
		}
		
		public string ATTR_TOKEN_FILE_TRANSFER
		{
			// Returns "tk", the same value as ATTR_TOKEN_CHAT_ROOM. Which meaning applies depends
			// only on the element it is read from.
			get { return "tk"; }
		}

		public string ATTR_TYPE
		{
			get { return "t"; }
		}
		
		public string ATTR_USER
		{
			get { return "u"; }
		}

		public string ATTR_VALUE
		{
			get { return "v"; }
		}

		public string TAG_ACCT_PROPERTY
		{
			get { return "ap"; }
		}

		public string TAG_BUDDY
		{
			get { return "b"; }
		}

		public string TAG_BUDDY_ICON_EVENT
		{
			get { return "bi"; }
		}

		public string TAG_CONNECTION_EVENT
		{
			get { return "cn"; }
		}

		public string TAG_CONTACT
		{
			// Shares "c" with ATTR_CONTACT. Because this one is a tag, CheckContactTag("c")
			// matches on it.
			get { return "c"; }
		}

		public string TAG_CONTACT_EVENT
		{
			get { return "ce"; }
		}

		public string TAG_CHAT_ROOM_EVENT
		{
			get { return "re"; }
		}

		public string TAG_CHAT_ROOM_INVITE
		{
			get { return "ri"; }
		}

		public string TAG_END_STREAM
		{
			// Shares "e" with ATTR_ERROR, and TAG_INFO shares "i" with ATTR_ID, so a tag check
			// never confuses them with attributes.
			get { return "e"; }
		}

		public string TAG_FILE_TRANSFER
		{
			get { return "ft"; }
		}

		public string TAG_GROUP
		{
			get { return "g"; }
		}

		public string TAG_INFO
		{
			get { return "i"; }
		}

		public string TAG_MESSAGE
		{
			get { return "m"; }
		}

		public string TAG_PRESENCE
		{
			// Shares "p" with ATTR_PRIORITY. TAG_MESSAGE likewise shares "m" with ATTR_MODE.
			get { return "p"; }
		}
		
		public string TAG_STATUS
		{
			get { return "s"; }
		}
		
		public string TAG_SYSTEM_MESSAGE
		{
			get { return "sys"; }
		}
	}
}
