/*
 * Carries one account property change (the account, the property name and the new value) and
 * delivers it by calling AccountPropertyChanged on whichever callback FireEvent is given.
 */
namespace Prireria.JiveTalk.Domain
{
    public class AccountPropertyChangeEvent : IJiveTalkCallbackEvent
    {
        private Account _account;
        private string _name;
        private string _value;

        public Account Account { get { return _account; } }
        public string Name { get { return _name; } }
        public string Value { get { return _value; } }

        public AccountPropertyChangeEvent(Account acct, string name, string value)
        {
            _account = acct;
            _name = name;
            _value = value;
        }

        public void FireEvent(IJiveTalkCallback callback)
        {
            callback.AccountPropertyChanged(this.Account, Name, Value);
        }
    }
}
