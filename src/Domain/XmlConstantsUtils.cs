/*
 * Maps an element's tag name to the constant set it was written with. Each method tests one tag
 * against the trimmed instance first, then the legacy instance, and returns the matching set. It
 * returns null when neither set matches. Callers can then read the element's attributes through
 * the returned set's ATTR_ names.
 */
namespace Prireria.JiveTalk.Domain
{
	/// <summary>
	/// Static utility functions to decide which <see cref="IXmlConstants"/> to use.
	/// </summary>
	public class XmlConstantsUtils
	{
		/// <summary>
		/// Reading INSTANCE on either class creates that singleton, so the first call to any method
		/// here builds both instances if needed.
		/// </summary>
		public static IXmlConstants CheckAcctPropertyTag(string tagName)
		{
			// The trimmed set is tested first, so a tag name equal in both sets resolves to the
			// trimmed one.
			if (XmlConstantsTrimmed.INSTANCE.TAG_ACCT_PROPERTY.Equals(tagName))
				return XmlConstantsTrimmed.INSTANCE;	
			else if (XmlConstantsLegacy.INSTANCE.TAG_ACCT_PROPERTY.Equals(tagName))
				return XmlConstantsLegacy.INSTANCE;
			
			// A null result means the tag is none of the known forms. The caller must check for it
			// before reading attributes through the result.
			return null;
		}
		
		public static IXmlConstants CheckBuddyTag(string tagName)
		{
			// For example, CheckBuddyTag("b") returns the trimmed instance because TAG_BUDDY is
			// "b" there.
			if (XmlConstantsTrimmed.INSTANCE.TAG_BUDDY.Equals(tagName))
				return XmlConstantsTrimmed.INSTANCE;	
			else if (XmlConstantsLegacy.INSTANCE.TAG_BUDDY.Equals(tagName))
				return XmlConstantsLegacy.INSTANCE;
			
			return null;
		}
		
		public static IXmlConstants CheckBuddyIconEventTag(string tagName)
		{
			// string.Equals with a null argument returns false, so a null tagName falls through
			// both tests to the null return.
			if (XmlConstantsTrimmed.INSTANCE.TAG_BUDDY_ICON_EVENT.Equals(tagName))
				return XmlConstantsTrimmed.INSTANCE;	
			else if (XmlConstantsLegacy.INSTANCE.TAG_BUDDY_ICON_EVENT.Equals(tagName))
				return XmlConstantsLegacy.INSTANCE;
			
			return null;
		}
		
		public static IXmlConstants CheckConnectionEventTag(string tagName)
		{
			// Matching is exact and case-sensitive: "CN" does not match the trimmed "cn".
			if (XmlConstantsTrimmed.INSTANCE.TAG_CONNECTION_EVENT.Equals(tagName))
				return XmlConstantsTrimmed.INSTANCE;	
			else if (XmlConstantsLegacy.INSTANCE.TAG_CONNECTION_EVENT.Equals(tagName))
				return XmlConstantsLegacy.INSTANCE;
			
			return null;
		}
		
		public static IXmlConstants CheckContactTag(string tagName)
		{
			// CheckContactTag("c") returns the trimmed set. This holds even though ATTR_CONTACT
			// also uses "c", since only the tag value is compared.
			if (XmlConstantsTrimmed.INSTANCE.TAG_CONTACT.Equals(tagName))
				return XmlConstantsTrimmed.INSTANCE;	
			else if (XmlConstantsLegacy.INSTANCE.TAG_CONTACT.Equals(tagName))
				return XmlConstantsLegacy.INSTANCE;
			
			return null;
		}
		
		public static IXmlConstants CheckContactEventTag(string tagName)
		{
			// Same two-step test as the other methods, applied to the contact event tag "ce" in
			// the trimmed set.
			if (XmlConstantsTrimmed.INSTANCE.TAG_CONTACT_EVENT.Equals(tagName))
				return XmlConstantsTrimmed.INSTANCE;	
			else if (XmlConstantsLegacy.INSTANCE.TAG_CONTACT_EVENT.Equals(tagName))
				return XmlConstantsLegacy.INSTANCE;
			
			return null;
		}
		
		public static IXmlConstants CheckEndStreamTag(string tagName)
		{
			// The trimmed end-stream tag is "e". An element named "e" therefore yields the trimmed
			// set here.
			if (XmlConstantsTrimmed.INSTANCE.TAG_END_STREAM.Equals(tagName))
				return XmlConstantsTrimmed.INSTANCE;	
			else if (XmlConstantsLegacy.INSTANCE.TAG_END_STREAM.Equals(tagName))
				return XmlConstantsLegacy.INSTANCE;
			
			return null;
		}
		
		public static IXmlConstants CheckFileTransferTag(string tagName)
		{
			// Only the file transfer tag is compared. The shared "tk" token attribute plays no
			// part in the choice.
			if (XmlConstantsTrimmed.INSTANCE.TAG_FILE_TRANSFER.Equals(tagName))
				return XmlConstantsTrimmed.INSTANCE;	
			else if (XmlConstantsLegacy.INSTANCE.TAG_FILE_TRANSFER.Equals(tagName))
				return XmlConstantsLegacy.INSTANCE;
			
			return null;
		}
		
		public static IXmlConstants CheckGroupTag(string tagName)
		{
			// For example, CheckGroupTag("g") returns the trimmed instance.
			if (XmlConstantsTrimmed.INSTANCE.TAG_GROUP.Equals(tagName))
				return XmlConstantsTrimmed.INSTANCE;	
			else if (XmlConstantsLegacy.INSTANCE.TAG_GROUP.Equals(tagName))
				return XmlConstantsLegacy.INSTANCE;
			
			return null;
		}
		
		public static IXmlConstants CheckInfoTag(string tagName)
		{
			// The trimmed info tag "i" is compared as a tag only, so its clash with ATTR_ID does
			// not matter here.
			if (XmlConstantsTrimmed.INSTANCE.TAG_INFO.Equals(tagName))
				return XmlConstantsTrimmed.INSTANCE;	
			else if (XmlConstantsLegacy.INSTANCE.TAG_INFO.Equals(tagName))
				return XmlConstantsLegacy.INSTANCE;
			
			return null;
		}
		
		public static IXmlConstants CheckMessageTag(string tagName)
		{
		
			// The trimmed message tag is "m", so CheckMessageTag("m") returns the trimmed set.
			if (XmlConstantsTrimmed.INSTANCE.TAG_MESSAGE.Equals(tagName))
				return XmlConstantsTrimmed.INSTANCE;	
			else if (XmlConstantsLegacy.INSTANCE.TAG_MESSAGE.Equals(tagName))
				return XmlConstantsLegacy.INSTANCE;
			
			return null;
		}
		
		public static IXmlConstants CheckPresenceTag(string tagName)
		{
			// The trimmed presence tag is "p".
			if (XmlConstantsTrimmed.INSTANCE.TAG_PRESENCE.Equals(tagName))
				return XmlConstantsTrimmed.INSTANCE;	
			else if (XmlConstantsLegacy.INSTANCE.TAG_PRESENCE.Equals(tagName))
				return XmlConstantsLegacy.INSTANCE;
			
			return null;
		}
		
		public static IXmlConstants CheckStatusTag(string tagName)
		{	
			// The trimmed status tag is "s". A tag named "s" picks the trimmed set before the
			// legacy set is consulted.
			if (XmlConstantsTrimmed.INSTANCE.TAG_STATUS.Equals(tagName))
				return XmlConstantsTrimmed.INSTANCE;	
			else if (XmlConstantsLegacy.INSTANCE.TAG_STATUS.Equals(tagName))
				return XmlConstantsLegacy.INSTANCE;
			
			return null;
		}
		
		public static IXmlConstants CheckSystemMessageTag(string tagName)
		{
			// The trimmed system message tag is "sys".
			if (XmlConstantsTrimmed.INSTANCE.TAG_SYSTEM_MESSAGE.Equals(tagName))
				return XmlConstantsTrimmed.INSTANCE;	
			else if (XmlConstantsLegacy.INSTANCE.TAG_SYSTEM_MESSAGE.Equals(tagName))
				return XmlConstantsLegacy.INSTANCE;
			
			// Returned when neither set's system message tag equals tagName.
			return null;
		}
	}
}
