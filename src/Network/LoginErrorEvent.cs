/*
 * Carries the accounts and exception from a failed login so that FireEvent can later hand them, as
 * stored, to the callback's DisconnectedOnError.
 */
using System;
using Prireria.JiveTalk.Domain;

namespace Prireria.JiveTalk.Network
{
    class LoginErrorEvent : IJiveTalkCallbackEvent
    {

        private Account[] accounts;
        private Exception error;

        public Account[] Accounts
        {
            get { return accounts; }
        }

        public Exception Error
        {
            get { return error; }
        }

        public LoginErrorEvent(Account[] accts, Exception err)
        {
            accounts = accts;
            error = err;
        }

        public void FireEvent(IJiveTalkCallback callback)
        {
            // Login failures are reported through the disconnected-on-error path.
            callback.DisconnectedOnError(accounts, error);
        }


    }
}
