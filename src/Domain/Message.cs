
/*
 * Holds one chat message: id, account, sender, recipient, timestamp and body are fixed at
 * construction, while room, error details and the auto-reply and offline flags can be set later.
 * As an IJiveTalkCallbackEvent it is delivered by passing itself to the callback's
 * MessageReceived.
 */
namespace Prireria.JiveTalk.Domain
{
    public class Message : IJiveTalkCallbackEvent
    {
        private Account _account;
        private string _from, _room, _to, _body;
        private int _errorCode;
        private string _errorMsg;
        private long _timestamp;
        private string _msgId;
        private bool _autoReply, _offline;

        public Account Account { get { return _account; } }

        public string FromAddress { get { return _from; } }

        public string Room { get { return _room; } set { _room = value; } }

        public string ToAddress { get { return _to; } }

        public string MessageBody { get { return _body; } }

        public int ErrorCode { get { return _errorCode; } set { _errorCode = value; } }

        /// <summary>
        /// Error state comes only from ErrorCode: any nonzero code counts as an error, whether or
        /// not ErrorMessage is set.
        /// </summary>
        public bool IsError { get { return _errorCode != 0; } }

        public string ErrorMessage { get { return _errorMsg; } set { _errorMsg = value; } }

        public long Timestamp { get { return _timestamp; } }

        public string MessageID { get { return _msgId; } }

        public bool IsAutoReply { get { return _autoReply; } set { _autoReply = value; } }

        public bool IsOffline { get { return _offline; } set { _offline = value; } }

        public Message(string msgId, Account acct, string from, string to, long ts, string body)
        {
            _msgId = msgId;
            _account = acct;

            _from = from;
            _to = to;

            _timestamp = ts;
            _body = body;
        }
		
		public override string ToString() {
			// The error code is appended only when nonzero, e.g. code 404 adds ", errorCode=404";
			// body and room are never included.
			return "Message, from=" + _from + ", to=" + _to + ( _errorCode != 0 ? ", errorCode=" + _errorCode : "" );
		}

        #region IJiveTalkCallbackEvent methods

        public void FireEvent(IJiveTalkCallback callback)
        {
            callback.MessageReceived(this);
        }

        #endregion
    }
}
