/*
 * Reads callback XML one element at a time from an XmlTextReader that must already sit on the
 * element's start tag. Each reader method checks the start tag with requireElement and reads its
 * attributes first. It then consumes the content through readTextToEndElement, which leaves the
 * reader on the matching end tag (or on the start tag if the element is self-closing). Tag and
 * attribute names come from the IXmlConstants passed in, and account keys are resolved through
 * Domain.Accounts.GetAccount. A wrong node raises XmlParsingException, while numeric attributes go
 * straight to int.Parse or long.Parse and throw on bad text.
 */
using System;
using System.Xml;
using System.IO;
using Prireria.JiveTalk;

namespace Prireria.JiveTalk.Domain {
	public class Parser {

		public static Message readMessage(XmlTextReader reader, IXmlConstants xmlConstants) {
			requireElement(reader, XmlNodeType.Element, xmlConstants.TAG_MESSAGE);
			String errorCodeString = reader.GetAttribute(xmlConstants.ATTR_MESSAGE_ERROR_CODE);
			String errorMessage = reader.GetAttribute(xmlConstants.ATTR_MESSAGE_ERROR_MSG);
			// All attributes must be read before ReadString, because ReadString moves the reader
			// off the start tag to the end tag, where the attributes are no longer visible.
			bool isAutoReply = readBooleanAttribute(reader, xmlConstants.ATTR_MESSAGE_AUTOREPLY);
			Account account = Domain.Accounts.GetAccount(reader.GetAttribute(xmlConstants.ATTR_ACCT));
			String from = reader.GetAttribute(xmlConstants.ATTR_FROM);
			String to = reader.GetAttribute(xmlConstants.ATTR_TO);
			long timestamp = long.Parse(reader.GetAttribute(xmlConstants.ATTR_TIMESTAMP));
			bool offline = readBooleanAttribute(reader, xmlConstants.ATTR_MESSAGE_OFFLINE);
			
			String text = reader.ReadString();
			
			Message msg = new Message(null, account, from, to, timestamp, text);
			// The error code and error message are set only when an error code attribute is
			// present and non-empty.
			if( errorCodeString != null && errorCodeString.Length > 0 ){
				msg.ErrorCode = int.Parse(errorCodeString);
				msg.ErrorMessage = errorMessage;
			}
			msg.IsAutoReply = isAutoReply;
			msg.IsOffline = offline;
			
			requireElement(reader, XmlNodeType.EndElement, xmlConstants.TAG_MESSAGE);
			return msg;
		}
		
		internal static bool readBooleanAttribute(XmlTextReader reader, String attrName) {
			String val = reader.GetAttribute(attrName);
			// Matching is case-sensitive and accepts only "true" or "1"; a missing attribute,
			// "True" or "yes" give false.
			return val != null && (val.Equals("true") || val.Equals("1"));
		}
		
		public static AccountPropertyChangeEvent readAcctProperty(XmlTextReader reader, IXmlConstants xmlConstants) {
			requireElement(reader, XmlNodeType.Element, xmlConstants.TAG_ACCT_PROPERTY);
			Account acct = Domain.Accounts.GetAccount(reader.GetAttribute(xmlConstants.ATTR_ACCT));
			String name = reader.GetAttribute(xmlConstants.ATTR_NAME);
			String val = reader.GetAttribute(xmlConstants.ATTR_VALUE);
			
			// The value travels in attributes; any body text is read only to move the reader to
			// the end tag, then dropped.
			readTextToEndElement(reader, xmlConstants.TAG_ACCT_PROPERTY);
			return new AccountPropertyChangeEvent(acct, name, val);
		}
		
		public static InfoUpdatedEvent readInfoEvent(XmlTextReader reader, IXmlConstants xmlConstants) {
			requireElement(reader, XmlNodeType.Element, xmlConstants.TAG_INFO);
			String name = reader.GetAttribute(xmlConstants.ATTR_NAME);
			String text = readTextToEndElement(reader, xmlConstants.TAG_INFO);
			return new InfoUpdatedEvent(name, text);
		}

		public static Message readSystemMessage(XmlTextReader reader, IXmlConstants xmlConstants) {
			requireElement(reader, XmlNodeType.Element, xmlConstants.TAG_SYSTEM_MESSAGE);
			
			// C# evaluates arguments left to right, so every attribute is read before
			// readTextToEndElement, the last argument, moves the reader; putting it earlier would
			// read attributes from the end tag. The recipient is always the JTAccount's own user
			// name.
			return new Message(reader.GetAttribute(xmlConstants.ATTR_SYSTEM_MESSAGE_ID), Accounts.JTAccount, 
				reader.GetAttribute(xmlConstants.ATTR_FROM), JiveTalk.Domain.Accounts.JTAccount.UserName, 
				long.Parse(reader.GetAttribute(xmlConstants.ATTR_SYSTEM_MESSAGE_TIMESTAMP)),
				readTextToEndElement(reader, xmlConstants.TAG_SYSTEM_MESSAGE));
		}
		
		
		public static Contact readContact(XmlTextReader reader, IXmlConstants xmlConstants) {
			requireElement(reader, XmlNodeType.Element, xmlConstants.TAG_CONTACT);
			
			Contact contact = new Contact(Domain.Accounts.GetAccount(reader.GetAttribute(xmlConstants.ATTR_ACCT)),
				reader.GetAttribute(xmlConstants.ATTR_USER), 
				reader.GetAttribute(xmlConstants.ATTR_SUBSCRIPTION),
				reader.GetAttribute(xmlConstants.ATTR_NAME),
				readBooleanAttribute(reader, xmlConstants.ATTR_ONLINE),
				reader.GetAttribute(xmlConstants.ATTR_PENDING),
				readBooleanAttribute(reader, xmlConstants.ATTR_BLOCKED));

			// Any attribute starting with "x_" becomes an extended property with the prefix
			// removed, e.g. x_color="red" stores "color" = "red".
			for (int i = 0; i < reader.AttributeCount; i++) {
				reader.MoveToAttribute(i);
				if (reader.Name.StartsWith("x_")) {
					contact.setExtendedProperty(reader.Name.Substring(2), reader.Value);
				}
			}
			// Returns from the last visited attribute to the element node, which IsEmptyElement
			// and Read both need.
			reader.MoveToElement();
			// A self-closing contact has no children and no end tag; the reader stays on it.
			if (reader.IsEmptyElement)
				return contact;
			
			reader.Read();
			
			// Each child is fully consumed down to its own end tag, so the first end tag seen at
			// this level is the contact's. Whitespace and other non-element nodes are skipped by
			// the Read at the bottom of the loop.
			while (reader.NodeType != XmlNodeType.EndElement) {
				if (reader.NodeType == XmlNodeType.Element) {
					IXmlConstants xmlConstantsPresence;
					IXmlConstants xmlConstantsGroup;
					if ((xmlConstantsPresence = XmlConstantsUtils.CheckPresenceTag(reader.Name)) != null) {
						// The constants object returned by the tag check, not the contact's, names
						// this child's attributes. A missing resource name becomes "" and a
						// missing or empty priority becomes -1.
						String resource = reader.GetAttribute(xmlConstantsPresence.ATTR_RESOURCE);
						if (resource == null)
							resource = "";
						String priorityStr = reader.GetAttribute(xmlConstantsPresence.ATTR_PRIORITY);
						int priority = priorityStr == null || priorityStr.Length == 0 ? -1 : Int32.Parse(priorityStr);
						Resource res = new Resource(resource,
							Domain.Resource.ConvertToIntMode(reader.GetAttribute(xmlConstantsPresence.ATTR_MODE)), 
							reader.GetAttribute(xmlConstantsPresence.ATTR_STATUS), priority);
						contact.addResource(res);
						readTextToEndElement(reader, xmlConstantsPresence.TAG_PRESENCE);
					} else if ((xmlConstantsGroup = XmlConstantsUtils.CheckGroupTag(reader.Name)) != null) {
						contact.addGroup(readTextToEndElement(reader, xmlConstantsGroup.TAG_GROUP));
					} else {
						handleUnexpectedTag(reader, reader.Name);
					}
				}
				reader.Read();
			}
			requireElement(reader, XmlNodeType.EndElement, xmlConstants.TAG_CONTACT);
			return contact;
		}
		
		public static ConnectionEvent readConnectionEvent(XmlTextReader reader, IXmlConstants xmlConstants) {
			requireElement(reader, XmlNodeType.Element, xmlConstants.TAG_CONNECTION_EVENT);
			String acctKey = reader.GetAttribute(xmlConstants.ATTR_ACCT);
			bool isError = readBooleanAttribute(reader, xmlConstants.ATTR_ERROR);
			String type = reader.GetAttribute(xmlConstants.ATTR_TYPE);
			String errorString = readTextToEndElement(reader, xmlConstants.TAG_CONNECTION_EVENT);
			
			// Only a "disconnected" type is accepted, and the error text becomes an Exception only
			// when the error flag is set. The text has already been read, so the reader is on the
			// end tag even when this throws.
			if ("disconnected".Equals(type)) {
				return new ConnectionEvent(Accounts.GetAccount(acctKey), false, 
					isError ? new Exception(errorString) : null);
			}
			throw new XmlParsingException("Unexpected connectionEvent type: " + type);
		}
		
		public static AccountStatusChange readAccountStatusEvent(XmlTextReader reader, IXmlConstants xmlConstants) {
			requireElement(reader, XmlNodeType.Element, xmlConstants.TAG_STATUS);
			Account account = Accounts.GetAccount(reader.GetAttribute(xmlConstants.ATTR_ACCT));
			Mode mode = Resource.ConvertToIntMode(reader.GetAttribute(xmlConstants.ATTR_MODE));
			String status = reader.GetAttribute(xmlConstants.ATTR_STATUS);
						
			readTextToEndElement(reader, xmlConstants.TAG_STATUS);

			return new AccountStatusChange(account, mode, status);
		}
		
		public static FileTransferRequest readFileTransferRequest(XmlTextReader reader, IXmlConstants xmlConstants) {
			requireElement(reader, XmlNodeType.Element, xmlConstants.TAG_FILE_TRANSFER);
			String acct = reader.GetAttribute(xmlConstants.ATTR_ACCT);
			String from = reader.GetAttribute(xmlConstants.ATTR_FROM);
			String token = reader.GetAttribute(xmlConstants.ATTR_TOKEN_FILE_TRANSFER); 
			String name = reader.GetAttribute(xmlConstants.ATTR_NAME);
			int size = int.Parse(reader.GetAttribute(xmlConstants.ATTR_SIZE));
			String message = readTextToEndElement(reader, xmlConstants.TAG_FILE_TRANSFER);
			return new FileTransferRequest(Accounts.GetAccount(acct), from, name, token, size, message);
		}

		public static BuddyIconEvent readBuddyIconEvent(XmlTextReader reader, IXmlConstants xmlConstants) {
			requireElement(reader, XmlNodeType.Element, xmlConstants.TAG_BUDDY_ICON_EVENT);
			String acct = reader.GetAttribute(xmlConstants.ATTR_ACCT);
			String from = reader.GetAttribute(xmlConstants.ATTR_CONTACT);
			String hash = reader.GetAttribute(xmlConstants.ATTR_BUDDYICON_HASH);
			String data = reader.GetAttribute(xmlConstants.ATTR_BUDDYICON_DATA);
			readTextToEndElement(reader, xmlConstants.TAG_BUDDY_ICON_EVENT);
			return new BuddyIconEvent(Accounts.GetAccount(acct), from, hash, data);
		}

		public static ContactEvent readContactEvent(XmlTextReader reader, IXmlConstants xmlConstants) {
			requireElement(reader, XmlNodeType.Element, xmlConstants.TAG_CONTACT_EVENT);
			String acct = reader.GetAttribute(xmlConstants.ATTR_ACCT);
			String from = reader.GetAttribute(xmlConstants.ATTR_CONTACT);
			String type = reader.GetAttribute(xmlConstants.ATTR_TYPE);
			String message = null;
			// A self-closing event keeps a null message and leaves the reader on its start tag.
			if(!reader.IsEmptyElement) {
				message = readTextToEndElement(reader, xmlConstants.TAG_CONTACT_EVENT);
			}
			return new ContactEvent(Accounts.GetAccount(acct), from, type, message);
		}
		
		public static String readSessionToken(XmlTextReader reader, out String socketUrl, out String directHttpUrl, out int startingStanzaId) {
			requireElement(reader, XmlNodeType.Element, "sessionToken");
			directHttpUrl = reader.GetAttribute("directUrl");
			socketUrl = reader.GetAttribute("socketUrl");
			// The stanza id defaults to 0, and an unparsable value is logged and reset to 0
			// instead of failing the whole read.
			startingStanzaId = 0;
			String startingStanzaIdStr = reader.GetAttribute("startingStanzaId");
			if(TextUtil.isNotEmpty(startingStanzaIdStr)) {
				try {
					startingStanzaId = int.Parse(startingStanzaIdStr);
					if (Log.IsDebugEnabled) Log.debug("starting stanzaId: " + startingStanzaId);
				} catch (Exception) {
					Log.error("Invalid StartingStanzaId: " + startingStanzaIdStr);
					startingStanzaId = 0;
				}
			}
			
			String token = readTextToEndElement(reader, "sessionToken");
			// The trace line prints "***" in place of a non-empty token, so the token value never
			// reaches the log.
			if (Log.IsTraceEnabled) Log.trace("tokenReturned=" + (TextUtil.isNotEmpty(token) ? "***" : "") + ", directHttpUrl=" + directHttpUrl + ", directSocketUrl=" + socketUrl + ", startStanza=" + startingStanzaId);
			return token;
		}

		public static void readLoginAccount(XmlTextReader reader, out String accountKey, 
				out bool error, out String msg, out bool aimRateLimit) {
			requireElement(reader, XmlNodeType.Element, "account");
			// Accepts only the exact text "true", unlike readBooleanAttribute, which also accepts
			// "1".
			error = "true".Equals(reader.GetAttribute("error"));
			msg = reader.GetAttribute("msg");
			aimRateLimit = readBooleanAttribute(reader, "aimRL");
			accountKey = readTextToEndElement(reader, "account");
			// readTextToEndElement already checks this end tag; this repeats the check. A
			// self-closing account has no end tag and leaves the reader on its start tag.
			if (!reader.IsEmptyElement)
				requireElement(reader, XmlNodeType.EndElement, "account");
		}
		
		/// <summary>
		/// Checks only the body start tag and does not move the reader. "invalidKey" raises
		/// InvalidLicenseKeyException. Any other result, including a missing one, raises
		/// XmlParsingException with the msg attribute, or with "callResult=busy" for
		/// callResult="busy" and no msg.
		/// </summary>
		public static void CheckCallResultIsSuccessful(XmlTextReader reader) {
			requireElement(reader, XmlNodeType.Element, "body");
			String callResult = reader.GetAttribute("callResult");
			if ("success".Equals(callResult)) {
				return;
			}
			
			if ("invalidKey".Equals(callResult)) {
				String invalidKeyReason = reader.GetAttribute("reason");
				Log.error("CALL RESULT INVALID KEY, REASON=" + invalidKeyReason);
				throw new InvalidLicenseKeyException(invalidKeyReason);
			}
			
			String msg = reader.GetAttribute("msg");
			Log.error("CALL RESULT ERROR, CALLRESULT=" + callResult + ", MSG=" + msg);
			if (TextUtil.isEmpty(msg))
				msg = "callResult=" + callResult;
			throw new XmlParsingException(msg);
		}
		
		public static void handleUnexpectedTag(XmlTextReader reader, String name) {
			Log.error("UNEXPECTED TAG INSIDE CALLBACK: " + name);
			// Depth counter: each non-empty start tag lowers it and each end tag raises it, so it
			// reaches 1 on the end tag that closes the element being skipped. For example,
			// <a><b/></a> counts 0, 0 (the empty b yields no end node), then 1 at </a>. A
			// self-closing element has nothing to skip and leaves the reader on it.
			if (reader.IsEmptyElement)
				return;
			int state = 0;
			while (state != 1) {
				reader.Read();
				if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
					--state;
				} else if (reader.NodeType == XmlNodeType.EndElement) {
					++state;
				}
			}
			// Leaves the reader on the skipped element's end tag, so a caller's next Read moves
			// past it, as the loop in readContact expects.
			requireElement(reader, XmlNodeType.EndElement, name);			
		}
		
		public static void requireElement(XmlTextReader reader, XmlNodeType nodeType, String name) {
			// Checks both node type and name, case-sensitively, without moving the reader.
			if (reader.NodeType != nodeType || !name.Equals(reader.Name)) {
				throw new XmlParsingException("Unexpected Node: " +
					reader.NodeType + ", " + reader.Name + ", expected: " + nodeType + ", " + name);
			}		
		}
		
		public static String readTextToEndElement(XmlTextReader reader, String elementName) {
			requireElement(reader, XmlNodeType.Element, elementName);
			// A self-closing element has no text or end tag, so this returns null and leaves the
			// reader on the start tag. Otherwise the reader ends on the end tag, and <a></a> gives
			// "".
			if (reader.IsEmptyElement) {
				return null;
			}
			String text = reader.ReadString();
			requireElement(reader, XmlNodeType.EndElement, elementName);
			return text;
		}
		
		public static XmlTextReader newReader(String xmlText) {
			// The new reader starts before the first node, so a caller must advance it onto a
			// start tag before calling any reader method here.
			return new XmlTextReader(new StringReader(xmlText));
		}
	}
}
