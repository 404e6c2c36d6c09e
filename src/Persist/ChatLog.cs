/*
 * Writes chat history to a SQL Server Compact database and reads it back as session summaries. The
 * static constructor hands three table definitions to PersistUtils: sessions, participants per
 * session, and entries. An instance wraps one ChatSession. End and SaveChatMessage only queue work
 * through PersistUtils.QueueUpdate. The queued save inserts the session row on the first saved
 * message, adds participant rows just in time, and then stores the text split into 255-character
 * rows with sequence numbers. FindChatSessions and DeleteChatSession are static and run directly
 * on the calling thread.
 */
using System;
namespace Prireria.JiveTalk.Persist {
	using System;
	using System.Collections.Generic;
	using System.Data.SqlServerCe;
	using Prireria.JiveTalk.Domain;
	using Prireria.JiveTalk.View;

	public class ChatLog {
		/// <summary>
		/// Bit values OR-ed into the Flag column, so an offline auto-reply is 2|4 = 6. When
		/// reading, ChatSession.DoLoad tests only the FLAG_ERROR bit; every entry without it is
		/// shown as a normal message.
		/// </summary>
		public const int FLAG_NORMAL = 0;
		public const int FLAG_ERROR = 1; // only error, not offline message
		public const int FLAG_OFFLINE = 2;
		public const int FLAG_AUTO_REPLY = 4; // can also be offline or whatever

		/// <summary>
		/// Runs once before ChatLog is first used and hands each table name and its CREATE TABLE
		/// text to CheckCreateTable. The order matters: ChatSession comes first because both other
		/// tables reference it. ChatParticipants comes before ChatEntry because ChatEntry's
		/// ParticipantID references it.
		/// </summary>
		static ChatLog() {
			PersistUtils.INSTANCE.CheckCreateTable(TABLE_CHAT_SESSION, "CREATE TABLE " + TABLE_CHAT_SESSION + " (\n" +
				FIELD_CHAT_SESSION_PK + " int IDENTITY NOT NULL PRIMARY KEY,\n" +
				FIELD_ACCOUNT_USERNAME + " nVarChar(" + FIELD_ACCOUNT_USERNAME_LEN + ") NOT NULL,\n" +
				FIELD_CHAT_SESSION_ROOM_NAME + " nVarChar(" + FIELD_CHAT_SESSION_ROOM_NAME_LEN + ") NULL,\n" +
				FIELD_CHAT_SESSION_START_TS + " datetime NOT NULL,\n" +
				FIELD_CHAT_SESSION_END_TS + " datetime NULL)");
			PersistUtils.INSTANCE.CheckCreateTable(TABLE_CHAT_PARTICIPANTS, "CREATE TABLE " + TABLE_CHAT_PARTICIPANTS + " (\n" +
				FIELD_PARTICIPANTS_PK + " int IDENTITY NOT NULL PRIMARY KEY,\n" +
				FIELD_PARTICIPANTS_SESSION_PK + " int NOT NULL REFERENCES " + TABLE_CHAT_SESSION + "(" + FIELD_CHAT_SESSION_PK + "),\n" +
				FIELD_PARTICIPANTS_USER_NAME + " nVarChar(" + FIELD_PARTICIPANTS_USER_NAME_LEN + ") NOT NULL,\n" +
				FIELD_PARTICIPANTS_NICK_NAME + " nVarChar(" + FIELD_PARTICIPANTS_NICK_NAME_LEN + ") NULL)");
			// ParticipantID may be NULL; such a row is a line written by the account itself, which
			// DoLoad shows under the account's display name.
			PersistUtils.INSTANCE.CheckCreateTable(TABLE_CHAT_ENTRY, "CREATE TABLE " + TABLE_CHAT_ENTRY + " (\n" +
				FIELD_CHAT_ENTRY_PK + " int IDENTITY NOT NULL PRIMARY KEY,\n" +
				FIELD_CHAT_ENTRY_SESSION_PK + " int NOT NULL REFERENCES " + TABLE_CHAT_SESSION + "(" + FIELD_CHAT_SESSION_PK + "),\n" +
				FIELD_CHAT_ENTRY_PARTICIPANT_PK + " int NULL REFERENCES " + TABLE_CHAT_PARTICIPANTS + "(" + FIELD_PARTICIPANTS_PK + "),\n" +
				FIELD_CHAT_ENTRY_MESSAGE + " nVarchar(" + FIELD_CHAT_ENTRY_MESSAGE_LEN + ") NOT NULL,\n" +
				FIELD_CHAT_ENTRY_SEQ_NO + " int NOT NULL,\n" +
				FIELD_CHAT_ENTRY_FLAG + " int NOT NULL,\n" +
				FIELD_CHAT_ENTRY_TIMESTAMP + " datetime NOT NULL)");
		}

		/// <summary>
		/// Empty; calling it makes the runtime run the static constructor, so the tables are set up
		/// before any other ChatLog use.
		/// </summary>
		public static void Init() {} // dummy

		/// <summary>
		/// Its ChatID stays -1 until the first saved message inserts the session row.
		/// </summary>
		private ChatSession _chatSession;
		/// <summary>
		/// The other side of a one-to-one chat. It is used to add a participant row when the first
		/// saved message has no sender contact.
		/// </summary>
		private Contact _chatBuddy;

		public ChatLog(Account acct, string roomName, Contact chatBuddy, DateTime startTime){
			_chatSession = new ChatSession(acct, roomName, startTime);
			_chatBuddy = chatBuddy;
		}

		/// <summary>
		/// -1 while no session row has been inserted.
		/// </summary>
		public int ChatID { get {
			return _chatSession == null ? -1 : _chatSession.ChatID;
		} }

		#region saving messages

		/// <summary>
		/// Queues the update rather than running it. The label includes ChatID as read at queue
		/// time, which is -1 if no message has been saved yet.
		/// </summary>
		public void End(DateTime endTime) {
			PersistUtils.QueueUpdate(delegate {
				DoEnd(endTime);
			}, "end chat: " + ChatID);
		}

		/// <summary>
		/// Writes EndTs to the saved session row and copies the time into the in-memory session
		/// only when exactly one row changed. A session that was never inserted is logged and
		/// skipped, so ending a chat in which nothing was saved stores no end time.
		/// </summary>
		private void DoEnd(DateTime endTime) {
			if (_chatSession.IsNew) {
				Log.error("chat not saved, ignoring");
				return;
			}
			SqlCeConnection conn = null;
			try {
				conn = PersistUtils.INSTANCE.OpenConnection();
				SqlCeCommand cmd = new SqlCeCommand("UPDATE " + TABLE_CHAT_SESSION + " SET " + FIELD_CHAT_SESSION_END_TS + "=@endTs WHERE " + FIELD_CHAT_SESSION_PK + "=@chatID", conn);
				cmd.Parameters.Add("@endTs", System.Data.SqlDbType.DateTime).Value = endTime;
				cmd.Parameters.Add("@chatID", System.Data.SqlDbType.Int).Value = _chatSession.ChatID;
				int rows = cmd.ExecuteNonQuery();
				if (rows != 1) {
					Log.error("Unable to save end time, updated=" + rows);
					return;
				}
				_chatSession.SetEndTime(endTime);
				cmd.Dispose();
			} finally {
				if (conn != null) conn.Close();
			}
			return;
		}

		/// <summary>
		/// Queues the save. A null contact stores the entry with no participant, which DoLoad reads
		/// back as the account's own message.
		/// </summary>
		public void SaveChatMessage(Contact c, string msg, int flag, DateTime ts) {
			PersistUtils.QueueUpdate(delegate {
				DoSaveChatMessage(c, msg, flag, ts);
			}, "save chat message " + c);
		}

		/// <summary>
		/// Uses one connection for all steps: create the session row if needed, resolve the
		/// sender's participant, split the text, then insert one entry row per part. Each failed
		/// step logs and returns, and finally still closes the connection.
		/// </summary>
		private void DoSaveChatMessage(Contact c, string msg, int flag, DateTime ts) {
			SqlCeConnection conn = null;
			try {
				conn = PersistUtils.INSTANCE.OpenConnection();

				// create session if needed
				if (_chatSession.IsNew) {
					// Saved stores whatever id the insert returned. A failed insert returns -1,
					// which leaves IsNew true, and the next check catches that.
					_chatSession.Saved(CreateChatSessionRecord(conn));
					if (_chatSession.IsNew) {
						Log.error("abort save msg (session)");
						return;
					}
					if (Log.IsDebugEnabled) Log.debug("inserted chat: " + _chatSession.ChatID);

					// When the account's own message is the first one saved in a one-to-one chat,
					// the buddy would otherwise have no participant row. FindChatSessions joins on
					// participants, so it could not find that session.
					if (c == null && !_chatSession.IsGroupChat && _chatBuddy != null) {
						if (GetOrCreateParticipant(_chatBuddy, conn) == null) {
							Log.error("unable to create chat participant entry, abort");
							return;
						}
					}
				}

				// get participant
				ChatParticipant p = c == null ? null : GetOrCreateParticipant(c, conn);

				// split up message
				int msgLen = msg.Length;
				// Sized to the part count plus one: 600 characters gives 600/255+1 = 3 slots for 3
				// parts, and 510 gives 3 slots for 2 parts.
				List<string> parts = new List<string>(msgLen / ChatLog.FIELD_CHAT_ENTRY_MESSAGE_LEN + 1);
				// Takes 255-character slices. For 600 characters, pos is 0, 255 and 510, and the
				// slices are 255, 255 and 90 long. An empty message yields no parts, so no entry
				// row is inserted.
				while (msgLen > 0) {
					int pos = msg.Length - msgLen;
					string part = msg.Substring(pos, Math.Min(ChatLog.FIELD_CHAT_ENTRY_MESSAGE_LEN, msgLen));
					parts.Add(part);
					msgLen -= part.Length;
				}

				// insert the entry
				if (!CreateChatEntryRecord(p, parts, flag, ts, conn)) {
					Log.error("abort save msg (entry)");
					return;
				}
			} finally {
				if (conn != null) conn.Close();
			}
		}

		/// <summary>
		/// Looks up the contact's user name in the session's cached participants first and inserts
		/// a row only when none is found. Returns null if that insert fails.
		/// </summary>
		private ChatParticipant GetOrCreateParticipant(Contact c, SqlCeConnection conn) {
			// try to find an existing participant first
			ChatParticipant p = _chatSession.GetParticipant(c.UserName);
			if (p == null) {
				// not yet created so do it just-in-time
				p = CreateChatParticipant(c, conn);
			}
			if (p == null) {
				Log.error("abort save msg (part)");
				return null;
			}
			_chatSession.ParticipantSaved(p);
			return p;
		}

		/// <summary>
		/// Inserts the session row and returns the identity from InsertRecordAndGetIdentity;
		/// callers treat -1 as failure. EndTs is stored as NULL while EndTime still holds
		/// DateTime.MinValue, the not-ended marker.
		/// </summary>
		private int CreateChatSessionRecord(SqlCeConnection conn) {
			SqlCeCommand cmd = new SqlCeCommand("INSERT INTO " + TABLE_CHAT_SESSION + " (" + FIELD_ACCOUNT_USERNAME + ", " + FIELD_CHAT_SESSION_ROOM_NAME + ", " + FIELD_CHAT_SESSION_START_TS + ", " + FIELD_CHAT_SESSION_END_TS + ") VALUES (@acctUserName, @roomName, @startTs, @endTs)", conn);
			cmd.Parameters.Add("@acctUserName", System.Data.SqlDbType.NVarChar, FIELD_ACCOUNT_USERNAME_LEN).Value = _chatSession.Account.Key;
			// A one-to-one chat has no room name and stores NULL.
			cmd.Parameters.Add("@roomName", System.Data.SqlDbType.NVarChar, FIELD_CHAT_SESSION_ROOM_NAME_LEN).Value = (object)_chatSession.RoomName ?? DBNull.Value;
			cmd.Parameters.Add("@startTs", System.Data.SqlDbType.DateTime).Value = _chatSession.StartTime;
			if (_chatSession.EndTime == DateTime.MinValue)
				cmd.Parameters.Add("@endTs", System.Data.SqlDbType.DateTime).Value = DBNull.Value;
			else
				cmd.Parameters.Add("@endTs", System.Data.SqlDbType.DateTime).Value = _chatSession.EndTime;

			int result = PersistUtils.INSTANCE.InsertRecordAndGetIdentity(cmd);
			if (Log.IsDebugEnabled && result != -1)
				Log.debug("inserted chat session: " + result);
			return result;
		}

		/// <summary>
		/// Needs the session row to exist first, because the current ChatID is written as the
		/// foreign key. The contact's display name is stored as the nickname. An insert result of
		/// -1 returns null instead of a ChatParticipant.
		/// </summary>
		private ChatParticipant CreateChatParticipant(Contact c, SqlCeConnection conn) {
			SqlCeCommand cmd = new SqlCeCommand("INSERT INTO " + TABLE_CHAT_PARTICIPANTS + " (" + FIELD_PARTICIPANTS_SESSION_PK + ", " + FIELD_PARTICIPANTS_USER_NAME + ", " + FIELD_PARTICIPANTS_NICK_NAME + ") VALUES (@chatID, @uniqueName, @nickName)", conn);
			cmd.Parameters.Add("@chatID", System.Data.SqlDbType.Int).Value = _chatSession.ChatID;
			cmd.Parameters.Add("@uniqueName", System.Data.SqlDbType.NVarChar, FIELD_PARTICIPANTS_USER_NAME_LEN).Value = c.UserName;
			cmd.Parameters.Add("@nickName", System.Data.SqlDbType.NVarChar, FIELD_PARTICIPANTS_NICK_NAME_LEN).Value = c.UIDisplayName;

			int id = PersistUtils.INSTANCE.InsertRecordAndGetIdentity(cmd);
			if (id == -1) return null;
			if (Log.IsDebugEnabled) Log.debug("inserted chat participant: " + id + ", " + c.UserName);
			return new ChatParticipant(id, c.UserName, c.UIDisplayName);
		}

		/// <summary>
		/// Reuses one command for every part and changes only SeqNo and Message, so all parts share
		/// session, participant, flag and timestamp. DoLoad rejoins rows with SeqNo above zero onto
		/// the message before them. Returns false at the first failed insert.
		/// </summary>
		private bool CreateChatEntryRecord(ChatParticipant p, List<string>parts, int flag, DateTime timestamp, SqlCeConnection conn) {
			SqlCeCommand cmd = new SqlCeCommand("INSERT INTO " + TABLE_CHAT_ENTRY + " (" + FIELD_CHAT_ENTRY_SESSION_PK + ", " + FIELD_CHAT_ENTRY_PARTICIPANT_PK + ", " + FIELD_CHAT_ENTRY_MESSAGE + ", " + FIELD_CHAT_ENTRY_SEQ_NO + ", " + FIELD_CHAT_ENTRY_FLAG + ", " + FIELD_CHAT_ENTRY_TIMESTAMP + ") VALUES (@chatID, @participantID, @message, @seqNo, @flag, @timestamp)", conn);
			cmd.Parameters.Add("@chatID", System.Data.SqlDbType.Int).Value = _chatSession.ChatID;
			// A NULL participant marks the account's own line.
			if (p == null)
				cmd.Parameters.Add("@participantID", System.Data.SqlDbType.Int).Value = DBNull.Value;
			else
				cmd.Parameters.Add("@participantID", System.Data.SqlDbType.Int).Value = p.ParticipantID;
			cmd.Parameters.Add("@flag", System.Data.SqlDbType.Int).Value = flag;
			cmd.Parameters.Add("@timestamp", System.Data.SqlDbType.DateTime).Value = timestamp;
			SqlCeParameter paramSeq = cmd.Parameters.Add("@seqNo", System.Data.SqlDbType.Int);
			SqlCeParameter paramMsg = cmd.Parameters.Add("@message", System.Data.SqlDbType.NVarChar, ChatLog.FIELD_CHAT_ENTRY_MESSAGE_LEN);

			// just sort of guarantee multipart correctness [still not super safe that the
			// message was inserted entirely correct since no transaction, etc... ugh]
			for (int i = 0; i < parts.Count; i ++) {
				paramSeq.Value = i;
				paramMsg.Value = parts[i];
				if (PersistUtils.INSTANCE.InsertRecordAndGetIdentity(cmd) == -1)
					return false;
			}
			return true;
		}
		#endregion

		/// <summary>
		/// Returns the one-to-one sessions (RoomName NULL) of the buddy's account in which the
		/// buddy has a participant row, newest id first. Each result lists only that buddy as
		/// participant. EndTime is DateTime.MinValue when EndTs is NULL, and messages are not
		/// loaded yet.
		/// </summary>
		public static List<ChatSession> FindChatSessions(Contact buddy) {
			SqlCeConnection conn = null;
			try {
				conn = PersistUtils.INSTANCE.OpenConnection();
				SqlCeCommand cmd = new SqlCeCommand("SELECT c." + FIELD_CHAT_SESSION_PK + ", c." + FIELD_CHAT_SESSION_START_TS + ", c." + FIELD_CHAT_SESSION_END_TS + ", p." + FIELD_PARTICIPANTS_PK + ", p." + FIELD_PARTICIPANTS_NICK_NAME + " FROM " + TABLE_CHAT_SESSION + " c INNER JOIN " + TABLE_CHAT_PARTICIPANTS + " p ON c." + FIELD_CHAT_SESSION_PK + "=p." + FIELD_CHAT_ENTRY_SESSION_PK + " WHERE c." + FIELD_CHAT_SESSION_ROOM_NAME + " IS NULL AND p." + FIELD_PARTICIPANTS_USER_NAME + "=@uniqueName and c." + FIELD_ACCOUNT_USERNAME + "=@acctUserName ORDER BY c." + FIELD_CHAT_SESSION_PK + " DESC", conn);
				cmd.Parameters.Add("@uniqueName", System.Data.SqlDbType.NVarChar, FIELD_PARTICIPANTS_USER_NAME_LEN).Value = buddy.UserName;
				cmd.Parameters.Add("@acctUserName", System.Data.SqlDbType.NVarChar, FIELD_ACCOUNT_USERNAME_LEN).Value = buddy.Account.Key;
				SqlCeResultSet rs = cmd.ExecuteResultSet(ResultSetOptions.Scrollable);

				List<ChatSession> result = new List<ChatSession>();
				while (rs.Read()) {
					int chatId = rs.GetInt32(0);
					DateTime startTime = rs.GetDateTime(1);
					DateTime endTime = rs.IsDBNull(2) ? DateTime.MinValue : rs.GetDateTime(2);
					int participantId = rs.GetInt32(3);
					string nickName = rs.IsDBNull(4) ? null : rs.GetString(4);
					List<ChatParticipant> participants = new List<ChatParticipant>(1);
					participants.Add(new ChatParticipant(participantId, buddy.UserName, nickName));
					result.Add(new ChatSession(chatId, buddy.Account, null, startTime, endTime, participants));
				}
				rs.Close();
				rs.Dispose();
				cmd.Dispose();
				return result;
			}  finally {
				if (conn != null) conn.Close();
			}
		}

		/// <summary>
		/// Deletes entries, then participants, then the session, removing children before their
		/// parent. Entries reference both other tables and participants reference the session, so
		/// any other order would break those references. Every WHERE clause can use
		/// FIELD_CHAT_SESSION_PK because all three tables name the column ChatID.
		/// </summary>
		public static void DeleteChatSession(int chatID) {
			SqlCeConnection conn = null;
			try {
				conn = PersistUtils.INSTANCE.OpenConnection();
				SqlCeCommand cmd;
				cmd = new SqlCeCommand("DELETE FROM " + TABLE_CHAT_ENTRY + " WHERE " + FIELD_CHAT_SESSION_PK + "=@chatID", conn);
				cmd.Parameters.Add("@chatID", System.Data.SqlDbType.Int).Value = chatID;
				cmd.ExecuteNonQuery();
				cmd.Dispose();
	
				cmd = new SqlCeCommand("DELETE FROM " + TABLE_CHAT_PARTICIPANTS + " WHERE " + FIELD_CHAT_SESSION_PK + "=@chatID", conn);
				cmd.Parameters.Add("@chatID", System.Data.SqlDbType.Int).Value = chatID;
				cmd.ExecuteNonQuery();
				cmd.Dispose();
	
				cmd = new SqlCeCommand("DELETE FROM " + TABLE_CHAT_SESSION + " WHERE " + FIELD_CHAT_SESSION_PK + "=@chatID", conn);
				cmd.Parameters.Add("@chatID", System.Data.SqlDbType.Int).Value = chatID;
				cmd.ExecuteNonQuery();
				cmd.Dispose();
			} finally {
				if (conn != null) conn.Close();
			}
		}

		#region private constants
		/// <summary>
		/// Each _LEN constant sets both a column width in the CREATE TABLE text and the size of the
		/// matching command parameter.
		/// </summary>
		private const string TABLE_CHAT_SESSION = "ChatSession";
		private const string FIELD_CHAT_SESSION_PK = "ChatID";
		private const string FIELD_ACCOUNT_USERNAME = "AccountUserName";
		private const int FIELD_ACCOUNT_USERNAME_LEN = 100;
		private const string FIELD_CHAT_SESSION_ROOM_NAME = "RoomName";
		private const int FIELD_CHAT_SESSION_ROOM_NAME_LEN = 100;
		private const string FIELD_CHAT_SESSION_START_TS = "StartTs";
		private const string FIELD_CHAT_SESSION_END_TS = "EndTs";

		private const string TABLE_CHAT_PARTICIPANTS = "ChatParticipants";
		private const string FIELD_PARTICIPANTS_PK = "ParticipantID";
		private const string FIELD_PARTICIPANTS_SESSION_PK = "ChatID";
		private const string FIELD_PARTICIPANTS_USER_NAME = "UniqueName";
		private const int FIELD_PARTICIPANTS_USER_NAME_LEN = 100;
		private const string FIELD_PARTICIPANTS_NICK_NAME = "NickName";
		private const int FIELD_PARTICIPANTS_NICK_NAME_LEN = 100;

		// stores both message and error messages
		private const string TABLE_CHAT_ENTRY = "ChatEntry";
		private const string FIELD_CHAT_ENTRY_PK = "EntryID";
		private const string FIELD_CHAT_ENTRY_SESSION_PK = "ChatID";
		private const string FIELD_CHAT_ENTRY_PARTICIPANT_PK = "ParticipantID";
		private const string FIELD_CHAT_ENTRY_MESSAGE = "Message";
		/// <summary>
		/// The longest text one ChatEntry row holds; longer messages become several rows with
		/// increasing SeqNo.
		/// </summary>
		private const int FIELD_CHAT_ENTRY_MESSAGE_LEN = 255;
		private const string FIELD_CHAT_ENTRY_SEQ_NO = "SeqNo";
		private const string FIELD_CHAT_ENTRY_FLAG = "Flag";
		private const string FIELD_CHAT_ENTRY_TIMESTAMP = "Timestamp";
		#endregion
	}
}
