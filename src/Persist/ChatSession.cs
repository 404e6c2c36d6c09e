/*
 * Holds one chat session in memory. A new session has id -1 until ChatLog inserts its row; a
 * stored one is built from database rows by ChatLog.FindChatSessions. ChatLog changes it through
 * the internal Saved, ParticipantSaved and SetEndTime members as rows are written. Messages load
 * lazily: the first read of Messages fetches every entry for the id and rejoins multipart rows,
 * and later reads return copies of the cached list.
 */
using System;
namespace Prireria.JiveTalk.Persist {
	using System;
	using System.Collections.Generic;
	using Prireria.JiveTalk.Domain;
	using Prireria.JiveTalk.View;
	using System.Data.SqlServerCe;

	/// <summary>
	/// A transient (or saved) chat session.
	/// </summary>
	public class ChatSession : IDisposable {
		/// <summary>
		/// -1 means there is no database row yet; IsNew and ChatID depend on this.
		/// </summary>
		private int _id = -1;
		private Account _account;
		private string _roomName;
		/// <summary>
		/// _endTime stays DateTime.MinValue until the session ends. HasEnded and ChatLog's NULL
		/// EndTs both rely on that value.
		/// </summary>
		private DateTime _startTime, _endTime;
		private List<ChatParticipant> _participants;
		/// <summary>
		/// Null until DoLoad runs, which is what IsLoaded tests.
		/// </summary>
		private List<ChatMessage> _messages;

		public int ChatID { get { return _id; } }
		public bool IsNew { get { return _id == -1; } }
		public Account Account { get { return _account; } }
		public string RoomName { get { return _roomName; } }
		public bool IsGroupChat { get { return _roomName != null; } }
		public DateTime StartTime { get { return _startTime; } }
		public DateTime EndTime { get { return _endTime; } }
		internal void SetEndTime(DateTime end) { _endTime = end; }
		public bool HasEnded { get { return _endTime != DateTime.MinValue; } }
		/// <summary>
		/// Null for a group chat, and for a one-to-one session before any participant is saved.
		/// </summary>
		public ChatParticipant Buddy { get {
			if (IsGroupChat || _participants.Count == 0) return null;
			return _participants[0];
		} }
		public List<ChatParticipant> Participants { get { return _participants; } }

		internal ChatSession(int id, Account acct, string room, DateTime start, DateTime end, List<ChatParticipant> participants) {
			_id = id;
			_account = acct;
			_roomName = room;
			_startTime = start;
			_endTime = end;
			_participants = participants;
		}

		internal ChatSession(Account acct, string room, DateTime startTime) : this(-1, acct, room, startTime, DateTime.MinValue, new List<ChatParticipant>()) {}

		/// <summary>
		/// In a one-to-one session only Buddy, the first participant, is compared. A group session
		/// scans the whole list. Returns null when nothing matches.
		/// </summary>
		public ChatParticipant GetParticipant(int participantID) {
			if (_participants == null || _participants.Count == 0) return null;
			else if (Buddy != null) return Buddy.ParticipantID == participantID ? Buddy : null;
			else {
				foreach (ChatParticipant p in _participants) {
					if (p.ParticipantID == participantID) return p;
				}
				return null;
			}
		}

		/// <summary>
		/// The same lookup by user name, using ordinal, case-sensitive string equality.
		/// </summary>
		public ChatParticipant GetParticipant(string userName) {
			if (_participants == null || _participants.Count == 0) return null;
			else if (Buddy != null) return Buddy.UserName.Equals(userName) ? Buddy : null;
			else {
				foreach (ChatParticipant p in _participants) {
					if (p.UserName.Equals(userName)) return p;
				}
				return null;
			}
		}

		internal void ParticipantSaved(ChatParticipant participant) { _participants.Add(participant); }
		/// <summary>
		/// Takes the id from ChatLog's insert; an id of -1 keeps the session new.
		/// </summary>
		internal void Saved(int id) { _id = id; }

		private void AddMessage(ChatMessage msg) { _messages.Add(msg); }
		/// <summary>
		/// Returns a fresh list on every read, so changes to it do not reach the cache. The first
		/// read loads from the database.
		/// </summary>
		public List<ChatMessage> Messages {
			get {
				if (!IsLoaded) DoLoad();
				return new List<ChatMessage>(_messages);
			}
		}

		public bool IsLoaded { get { return _messages != null; } }
		/// <summary>
		/// Reads the entries in EntryID order and rebuilds the messages. A row with SeqNo above
		/// zero is appended to the previous message, which is removed and added again. For example,
		/// "ab" (seq 0) followed by "cd" (seq 1) becomes one message "abcd".
		/// </summary>
		private void DoLoad() {
			SqlCeConnection conn = null;
			SqlCeResultSet rs = null;
			try {
				conn = PersistUtils.INSTANCE.OpenConnection();
				SqlCeCommand cmd = new SqlCeCommand("SELECT EntryID, ParticipantID, Message, SeqNo, Flag, Timestamp FROM ChatEntry WHERE ChatID=@chatID ORDER BY EntryID", conn);
				cmd.Parameters.Add("@chatID", System.Data.SqlDbType.Int).Value = ChatID;
				rs = cmd.ExecuteResultSet(ResultSetOptions.Scrollable);

				_messages = new List<ChatMessage>();
				ChatMessage lastMsg = null;
				while (rs.Read()) {
					int pk = rs.GetInt32(0);
					int pid = rs.IsDBNull(1) ? -1 : rs.GetInt32(1);
					string msg = rs.GetString(2);
					int seq = rs.GetInt32(3);
					int flag = rs.GetInt32(4);
					DateTime ts = rs.GetDateTime(5);
					// A continuation row with no message before it is logged and kept as a message
					// of its own.
					if (seq > 0 && lastMsg != null) {
						msg = lastMsg.Message + msg;
						_messages.RemoveAt(_messages.Count-1);
					} else if (seq > 0) {
						Log.error("UNEXPECTED SEQNO: " + seq);
					}
					// A joined message takes the flag and timestamp of its last part. ChatLog
					// writes all parts with the same values.
					bool error = (flag & ChatLog.FLAG_ERROR) != 0;
					if (error) {
						lastMsg = ChatMessage.CreateErrorMessage(msg, ts);
					} else {
						// A NULL participant column (read as -1) is the account's own line, shown
						// under the account's display name.
						bool fromMe = (pid == -1);
						string displayName;
						if (pid == -1) {
							displayName = _account.UIDisplayName;
						} else {
							ChatParticipant p = GetParticipant(pid);
							// Falls back to the user name when no nickname was stored.
							displayName = p.NickName == null ? p.UserName : p.NickName;
						}
						lastMsg = ChatMessage.CreateNormalMessage(msg, displayName, _account.Service, ts, fromMe);
					}
					_messages.Add(lastMsg);
				}
			} finally {
				if (rs != null) rs.Close();
				if (conn != null) conn.Close();
			}
		}

		/// <summary>
		/// Includes the end time only once the session has ended, then the room for a group chat or
		/// the buddy otherwise.
		/// </summary>
		public override string ToString() {
			return "ChatLog (" + _id + "), acct=" + _account + ", start=" + _startTime + ", " +
				(HasEnded ? "end=" + _endTime + ", " : "") +
				(IsGroupChat ? "room=" + _roomName : "buddy=" + Buddy);
		}
		public void Dispose() { throw new Exception("The method or operation is not implemented."); }
	}

	/// <summary>
	/// A chat session participant, whether me, buddy, or group participant.
	/// Realistically used only within the context of one ChatSession.
	/// </summary>
	public class ChatParticipant {
		/// <summary>
		/// The identity value of the ChatParticipants row.
		/// </summary>
		private int _id;
		private string _userName;
		private string _nickName;

		public int ParticipantID { get { return _id; } }
		public string UserName { get { return _userName; } }
		public string NickName { get { return _nickName; } }

		internal ChatParticipant(int id, string userName, string nickName) {
			_id = id;
			_userName = userName;
			_nickName = nickName;
		}

		/// <summary>
		/// Nickname N and user name U give "N (U)". When the nickname is null or empty, only U is
		/// shown.
		/// </summary>
		public override string ToString() { return String.IsNullOrEmpty(_nickName) ? _userName : _nickName + " (" + _userName + ")"; }
	}
}
