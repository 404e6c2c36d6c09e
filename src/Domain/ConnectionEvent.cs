/*
 * Carries one account's connection change, and FireEvent turns it into the matching
 * IJiveTalkCallback call.
 */
#region

using System;

#endregion

namespace Prireria.JiveTalk.Domain
{
    public class ConnectionEvent : IJiveTalkCallbackEvent
    {


        /**
         * Whether the connection has successfully connected
         */

        private Boolean _connected;

        private Account _account;

        private Exception _error;



        public bool IsConnected
        {
            get
            {
                return _connected;
            }
        }

        public Account Account
        {
            get
            {
                return _account;
            }
        }

        public Boolean IsError
        {
            get
            { 
                // An error exists exactly when an exception was supplied; this is independent of
                // the connected flag.
                return _error != null; 
            }
        }

        public Exception Error
        {
            get
            {
                return _error;
            }
        }




        public ConnectionEvent(Account acct, Boolean connected, Exception error)
        {
            _account = acct;
            _connected = connected;
            _error = error;
        }

        public override string ToString()
        {
            // For example, a failure prints "DisconnectedEvent, account=...,
            // System.Exception[message]". Without an error the text ends in ", ".
            return (_connected ? "ConnectedEvent" : "DisconnectedEvent")
            + ", account=" + _account
            + ", " + (IsError ? ("" + Error.GetType() + "[" + Error.Message + "]") : "");
        }

        public void FireEvent(IJiveTalkCallback callback)
        {
            // Connected takes precedence, so an event built with connected true and an exception
            // still calls Connected. An error event with no account passes null rather than an
            // array.
            if (this.IsConnected)
                callback.Connected(this.Account);
            else if (this.IsError)
                callback.DisconnectedOnError(this.Account == null ? null : new Account[]{ this.Account }, this.Error);
            else
                callback.Disconnected(this.Account);
            
        }
    }
}
