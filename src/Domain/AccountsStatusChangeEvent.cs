/*
 * Gathers account status changes into one event and passes them to the callback as a single list,
 * skipping the call when nothing was added. Each change records an account, its mode and an
 * optional custom message.
 */
using System.Collections.Generic;

namespace Prireria.JiveTalk.Domain {
  public class AccountsStatusChangeEvent : IJiveTalkCallbackEvent {
    private List<AccountStatusChange> _changes;

    public List<AccountStatusChange> Changes {
      get {
        return _changes;
      }
    }

    public void Add(AccountStatusChange change) {
      _changes.Add(change);
    }

    public bool IsEmpty {
      get {
        return _changes.Count == 0;
      }
    }

    public AccountsStatusChangeEvent() {
      _changes = new List<AccountStatusChange>();
    }

    public void FireEvent(IJiveTalkCallback callback) {
      if (!IsEmpty) callback.AccountsStatusChanged(_changes);
    }
  }

  public class AccountStatusChange {
    private Account _account;
    private Mode _mode;
    private string _msg;

    public Account Account {
      get { return _account; }
    }

    public Mode Mode {
      get { return _mode; }
    }

    public string CustomMessage {
      get { return _msg; }
    }

    public AccountStatusChange(Account acct, Mode m, string msg) {
      _account = acct;
      _mode = m;
      _msg = msg;
    }

    public override string ToString() {
      // The message and its dash separator appear only when the message is not null.
      return _account.ToString() + ", " + Resource.ConvertToStringMode(_mode) + (_msg == null ? "" : " - " + _msg);
    }
  }
}
