/*
 * Declares the attribute and element names used to build and read the program's XML as read-only
 * string properties rather than constants. An implementing class supplies the actual text, and
 * callers look each name up through an instance instead of hard-coding it. ATTR_ members name
 * attributes and TAG_ members name elements. Nothing in the interface ties a given attribute to a
 * given tag; that pairing is left to the code that writes and parses the XML.
 */
namespace Prireria.JiveTalk.Domain
{
    /// <summary>
    /// Common constants shared betwen all platforms for building XML
    /// </summary>
    public interface IXmlConstants
    {
        // XML Attributes
        string ATTR_ID { get; }
        string ATTR_ACCT { get; }
        string ATTR_ALLOWED { get; }
        string ATTR_BLOCKED { get; }
        string ATTR_BUDDYICON_HASH { get; }
        string ATTR_BUDDYICON_DATA { get; }
        string ATTR_CONTACT { get; }
        string ATTR_ERROR { get; }
        string ATTR_FROM { get; }
        string ATTR_MESSAGE { get; }
        string ATTR_MESSAGE_AUTOREPLY { get; }
        string ATTR_MESSAGE_OFFLINE { get; }
        string ATTR_MESSAGE_ERROR_CODE { get; }
        string ATTR_MESSAGE_ERROR_MSG { get; }
        string ATTR_MODE { get; }
        string ATTR_NAME { get; }
        string ATTR_ONLINE { get; }
        string ATTR_PENDING { get; }
        string ATTR_PRIORITY { get; }
        string ATTR_RESOURCE { get; }
        string ATTR_ROOM { get; }
        string ATTR_SIZE { get; }
        string ATTR_STATUS { get; }
        string ATTR_SUBSCRIPTION { get; }
        string ATTR_SYSTEM_MESSAGE_ID { get; }
        string ATTR_SYSTEM_MESSAGE_TIMESTAMP { get; }
        string ATTR_TIMESTAMP { get; }
        string ATTR_TO { get; }
        string ATTR_TOKEN_CHAT_ROOM { get; }
        string ATTR_TOKEN_FILE_TRANSFER { get; }
        string ATTR_TYPE { get; }
        string ATTR_USER { get; }
        string ATTR_VALUE { get; }

        // XML Tags
        string TAG_ACCT_PROPERTY { get; }
        /// <summary>
        /// Interface properties cannot be const, so every implementer must return a value for each
        /// of these tags as well as for every attribute above.
        /// </summary>
        string TAG_BUDDY { get; }
        string TAG_CONNECTION_EVENT { get; }
        string TAG_CONTACT { get; }
        string TAG_CONTACT_EVENT { get; }
        string TAG_BUDDY_ICON_EVENT { get; }
        string TAG_CHAT_ROOM_EVENT { get; }
        string TAG_CHAT_ROOM_INVITE { get; }
        string TAG_END_STREAM { get; }
        string TAG_FILE_TRANSFER { get; }
        string TAG_GROUP { get; }
        string TAG_INFO { get; }
        string TAG_MESSAGE { get; }
        string TAG_PRESENCE { get; }
        string TAG_STATUS { get; }
        string TAG_SYSTEM_MESSAGE { get; }
    }
}
