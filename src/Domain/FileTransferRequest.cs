using System;
using Prireria.JiveTalk.Domain;

namespace Prireria.JiveTalk.Domain {
    /// <summary>
    /// An incoming file offer, delivered to the client through FireEvent.
    /// </summary>
    public class FileTransferRequest : IJiveTalkCallbackEvent {
        private Account _account;
        // the from address
        private string _contactUsername;

        //Only need the username here because all ids should be available to the jive script.
        private string _transferToken;
        // the public name of the file
        private string _fileName;

        //If a message is sent with the transfer request, put it here.
        private string _message;

        //Size in bytes
        private Int32 _size;

        #region Accessors

        public Account Account {
            get { return _account; }
        }

        public string ContactUsername {
            get { return _contactUsername; }
        }

        /// <summary>
        /// Builds a new Contact on every call rather than returning a shared instance; null when
        /// the sender is unknown.
        /// </summary>
        public Contact ContactProxy {
            get { return (_contactUsername == null ? null : new Contact(_account, _contactUsername)); }
        }

        public string TransferToken {
            get { return _transferToken; }
        }

        public string FileName {
            get { return _fileName; }
        }

        public string Message {
            get { return _message; }
        }

        /// <summary>
        /// Signed 32-bit, so sizes above about 2 GB cannot be represented.
        /// </summary>
        public Int32 Size {
            get { return _size; }
        }

        #endregion

        public FileTransferRequest(Account acct, string from, string fileName, string transferToken, Int32 size, string message) {
            _account = acct;
            _contactUsername = from;
            _fileName = fileName;
            _transferToken = transferToken;
            _size = size;
            _message = message;
        }

        /// <summary>
        /// Passes this offer to the callback's FileTransferRequestReceived handler.
        /// </summary>
        public void FireEvent(IJiveTalkCallback callback) {
            callback.FileTransferRequestReceived(this);
        }
    }
}
