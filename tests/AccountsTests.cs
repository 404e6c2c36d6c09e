/*
 * Drives the account screens the way a user would: each test clicks menu items on the buddy list
 * controller or on a LoginScreen, fills in its controls, and answers the message boxes it expects
 * through AppFixture.Answer. It then checks the accounts, their stored records and the list rows.
 * Every read or change of controls or the model runs on the program's UI thread through
 * AppFixture.Ui. Clicks that may open a modal box go through Post, so the test thread stays free
 * to answer it. The tests share one running program through the App collection, so each one
 * removes the accounts it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Prireria.JiveTalk;
using Prireria.JiveTalk.Domain;
using Prireria.JiveTalk.Persist;
using Prireria.JiveTalk.View;
using Xunit;

namespace JiveTalk.Tests
{
	/// <summary>
	/// The account jobs of issue 11 (add, edit, delete, log in, Login All, log out, exit), driven
	/// through the program's menus and screens.
	/// </summary>
	[Collection("App")]
	public class AccountsTests : IDisposable
	{
		static BuddyListController Blc { get { return BuddyListController.INSTANCE; } }

		// The Add Account screen of a first start, which these screens replace, is put back after.
		readonly bool _addAccountWasOpen = AppFixture.Ui(() => JTWindowManager.TopScreen is LoginScreen);

		public void Dispose()
		{
			// Nothing is restored if no LoginScreen was on top when the test was built, or if one
			// is on top again now; otherwise a new LoginScreen(true) is pushed.
			if (!_addAccountWasOpen || AppFixture.Ui(() => JTWindowManager.TopScreen is LoginScreen)) return;
			AppFixture.Ui(() => JTWindowManager.PushScreen(new LoginScreen(true), true));
			// The wait makes sure the pushed screen is on top before the next test in the
			// collection starts.
			AppFixture.WaitFor(() => AppFixture.Ui(() => JTWindowManager.TopScreen) is LoginScreen);
		}

		// Runs code on the UI thread without waiting: it may open a message box.
		static void Post(Action a)
		{
			// BeginInvoke queues the action on the UI thread and returns at once. A blocking
			// Invoke would hang the test thread while a modal box waits for AppFixture.Answer.
			Application.OpenForms.Cast<Form>().First().BeginInvoke(a);
		}

		// Clicks the soft-key or menu item with this text.
		static void Click(IScreen s, string text)
		{
			Post(() =>
			{
				// The left soft key is listed first and the right soft-key items after it. First
				// throws if no item has exactly this text, and because the lambda is posted, that
				// error is raised on the UI thread rather than in the test.
				List<MenuItem> items = new List<MenuItem> { s.LeftSoftKeyMenuItem };
				items.AddRange(s.RightSoftKeyMenuItems);
				items.First(m => m.Text == text).PerformClick();
			});
		}

		/// <summary>
		/// Walks the control tree depth first, adding each parent before its children, so the list
		/// follows the order of each Controls collection; Fill and Network index into that order.
		/// Children of a ComboBox are not added, so they don't shift the indexes, but their own
		/// descendants are still walked.
		/// </summary>
		static List<T> All<T>(Control c) where T : Control
		{
			List<T> l = new List<T>();
			foreach (Control k in c.Controls)
			{
				if (k is T && !(k.Parent is ComboBox)) l.Add((T)k);
				l.AddRange(All<T>(k));
			}
			return l;
		}

		// Clicks the menu item and waits for the Add Account, Edit Account or Login screen it opens.
		static LoginScreen Open(string item, string title)
		{
			// The screen on top before the click is remembered, so a LoginScreen that is already
			// showing isn't taken for the one the click opens.
			IScreen before = AppFixture.Ui(() => JTWindowManager.TopScreen);
			Click(Blc, item);
			LoginScreen s = null;
			AppFixture.WaitFor(() => (s = AppFixture.Ui(() => JTWindowManager.TopScreen as LoginScreen)) != null && s != before && s.Title == title);
			return s;
		}

		static string Record(Account a)
		{
			// Returns the decrypted text of the account's stored record of type Acct under its
			// Key, which the tests search or parse for account fields.
			return AppFixture.Ui(() => PersistUtils.INSTANCE.GetRecord("Acct", a.Key).DecryptedString);
		}

		/// <summary>
		/// Text boxes are filled in tree order: texts[i] goes to the i-th box, and a null entry
		/// leaves that box alone. For example, Fill(s, null, null, "-128") changes only the third
		/// box. Passing more texts than there are boxes throws.
		/// </summary>
		static void Fill(LoginScreen s, params string[] texts)
		{
			AppFixture.Ui(() =>
			{
				List<TextBox> boxes = All<TextBox>(s);
				for (int i = 0; i < texts.Length; i++)
					if (texts[i] != null) boxes[i].Text = texts[i];
			});
		}

		static void Check(LoginScreen s, string text, bool on)
		{
			// First throws if no check box has exactly this text.
			AppFixture.Ui(() => All<CheckBox>(s).First(c => c.Text == text).Checked = on);
		}

		static void Network(LoginScreen s, string service)
		{
			// Takes the first combo box in tree order as the network picker and sets it to the
			// index serviceToIndex gives for the service.
			AppFixture.Ui(() => All<ComboBox>(s)[0].SelectedIndex = DisplayUtils.serviceToIndex(service));
		}

		// Expands the account bar if needed and selects the row.
		static void Select(object item)
		{
			AppFixture.Ui(() =>
			{
				// Row 0 is toggled open when the accounts bar is collapsed, so the account rows
				// can be found among the items. Every matching row is selected in turn, so the
				// last match wins; with no match the selection is left as it was.
				if (Blc.Model.IsAccountsCollapsed) Blc.Model.ToggleNode((BuddyListNode)Blc.Model.GetItem(0));
				for (int i = 0; i < Blc.Model.Size; i++)
					if (item.Equals(Blc.Model.GetItem(i))) Blc.View.SetSelectedIndex(i);
			});
		}

		static bool InList(Func<object, bool> row)
		{
			return AppFixture.Ui(() =>
			{
				// Expands the accounts bar the same way Select does, so a check for an account row
				// doesn't fail only because the bar is collapsed. The expansion stays in place
				// after the check.
				if (Blc.Model.IsAccountsCollapsed) Blc.Model.ToggleNode((BuddyListNode)Blc.Model.GetItem(0));
				return Enumerable.Range(0, Blc.Model.Size).Select(Blc.Model.GetItem).Any(row);
			});
		}

		static bool HasBuddy(string name)
		{
			// A contact with this user name under any account counts as a match.
			return InList(o => o is Contact && ((Contact)o).UserName == name);
		}

		static Account Saved(string service, string user, string password, bool loginAll = true)
		{
			// Builds the account and saves it directly through Accounts, without the Add Account
			// screen. loginAll sets IsAutoLogin, which the Login All test depends on.
			Account a = new Account(service, user) { Password = password, IsAutoLogin = loginAll };
			AppFixture.Ui(() => Accounts.SaveAccount(a, true, true));
			return a;
		}

		static void LogIn(params Account[] accts)
		{
			foreach (Account a in accts)
				AppFixture.Ui(() => Blc.DoLogin(a, a.Password));
			// All logins are started before the wait. The wait needs both the account's own flag
			// and the server's view to report logged in.
			AppFixture.WaitFor(() => accts.All(a => a.IsLoggedIn && JiveTalkParams.Server.IsLoggedIn(a)));
		}

		static void LogOut(params Account[] accts)
		{
			foreach (Account a in accts)
				AppFixture.Ui(() => BuddyListController.DoLogout(a));
			// Only the account's own flag is waited for here, not the server's view.
			AppFixture.WaitFor(() => accts.All(a => !a.IsLoggedIn));
		}

		static void Remove(params Account[] accts)
		{
			foreach (Account a in accts)
				AppFixture.Ui(() => Accounts.RemoveAccount(a));
		}

		[Fact]
		public void AddAccountChecksTheNameAndSavesTheAccountOffline()
		{
			LoginScreen s = Open("Add Account", "Add Account");
			// Saving with the username box empty brings up the username prompt.
			Click(s, "Save");
			AppFixture.Answer("Please enter your username", DialogResult.OK);
			Network(s, "icq");
			// A non-numeric name is refused for the icq network.
			Fill(s, "acct");
			Click(s, "Save");
			AppFixture.Answer("Username must be an ICQ number", DialogResult.OK);
			// The first two boxes are filled as username and password; with a numeric name the
			// save goes through.
			Fill(s, "70011", "pw");
			Click(s, "Save");
			AppFixture.WaitFor(() => Accounts.HasAccount("icq", "70011"));
			Account a = Accounts.GetAccount("icq:70011");
			Assert.False(a.IsLoggedIn);
			// The account is saved without logging in, and its own object is a row of the list.
			Assert.True(InList(o => o == a));

			// A second account with the same network and name is refused. Cancel leaves without
			// saving, and only the first account is removed.
			s = Open("Add Account", "Add Account");
			Network(s, "icq");
			Fill(s, "70011");
			Click(s, "Save");
			AppFixture.Answer("Account already exists!", DialogResult.OK);
			Click(s, "Cancel");
			Remove(a);
		}

		[Fact]
		public void AddJabberAccountChecksAddressPriorityAndPort()
		{
			LoginScreen s = Open("Add Account", "Add Account");
			Network(s, "jabber");
			Fill(s, "acctjab");
			Click(s, "Save");
			AppFixture.Answer("usernames must be in the form of an email address", DialogResult.OK);
			// username, password, priority, resource, host, port
			Fill(s, "acctjab@example.com", null, "129");
			Click(s, "Save");
			AppFixture.Answer("Please enter a valid priority between 128 and -128", DialogResult.OK);
			// With -128 accepted as the priority, the next complaint is about the port text "52x".
			Fill(s, null, null, "-128", null, null, "52x");
			Click(s, "Save");
			AppFixture.Answer("Please enter a valid port number", DialogResult.OK);
			Fill(s, null, null, null, null, null, "5222");
			Click(s, "Save");
			AppFixture.WaitFor(() => Accounts.HasAccount("jabber", "acctjab@example.com"));
			Account a = Accounts.GetAccount("jabber:acctjab@example.com");
			// The priority and port boxes end up as the account's Priority and ServerPort numbers.
			Assert.Equal(-128, a.Priority);
			Assert.Equal(5222, a.ServerPort);
			Remove(a);
		}

		[Fact]
		public void EditAndDeleteAccountButNotWhileLoggedIn()
		{
			Account a = Saved("yahoo", "acctedit", "pw");
			Select(a);
			LoginScreen s = Open("Edit Account", "Edit Account");
			// Unchecking the box clears IsAutoLogin, and the record saved afterwards has no auto=
			// field.
			Check(s, "Include In Login All", false);
			Click(s, "Save");
			AppFixture.WaitFor(() => !a.IsAutoLogin);
			Assert.DoesNotContain("auto=", Record(a));

			LogIn(a);
			Select(a);
			// While the account is logged in, Delete Account on the list and Delete on its Edit
			// Account screen are both disabled.
			Assert.False(AppFixture.Ui(() => Blc.RightSoftKeyMenuItems.First(m => m.Text == "Delete Account").Enabled));
			s = Open("Edit Account", "Edit Account");
			Assert.False(AppFixture.Ui(() => s.RightSoftKeyMenuItems.First(m => m.Text == "Delete").Enabled));
			Click(s, "Cancel");
			LogOut(a);
			Select(a);
			// After logout, deleting with a Yes answer removes both the account and its stored
			// record.
			Click(Blc, "Delete Account");
			AppFixture.Answer("Are you sure you want to delete this account?", DialogResult.Yes);
			AppFixture.WaitFor(() => !Accounts.HasAccount("yahoo", "acctedit"));
			Assert.Null(AppFixture.Ui(() => PersistUtils.INSTANCE.GetRecord("Acct", a.Key)));
		}

		[Fact]
		public void LoginIsRefusedWithTheWrongPasswordThenWorksWithTheRightOne()
		{
			Account a = Saved("aim", "acctlogin", "right"), pal = Saved("aim", "acctpal", "pal");
			LogIn(a, pal);
			// Making acctpal a contact of the first account gives a row that shows and hides with
			// that account's login state.
			AppFixture.Ui(() => JiveTalkParams.Server.addContact(new Contact(a, "acctpal") { Name = "Pal" }, "Friends"));
			AppFixture.WaitFor(() => HasBuddy("acctpal"));
			LogOut(a);
			// Logging the account out takes its buddies off the list.
			Assert.False(HasBuddy("acctpal"));

			Select(a);
			LoginScreen s = Open("Edit Account", "Edit Account");
			Fill(s, "wrong");
			Click(s, "Login");
			// Answer returns the box's full text, so the exact error is checked. The account then
			// stays offline both in the program and on the server.
			Assert.Equal("Error logging into AOL, please check your username and password.", AppFixture.Answer("AOL", DialogResult.OK));
			Assert.False(a.IsLoggedIn);
			Assert.False(JiveTalkParams.Server.IsLoggedIn(a));

			Select(a);
			s = Open("Edit Account", "Edit Account");
			Fill(s, "right");
			Click(s, "Login");
			AppFixture.WaitFor(() => a.IsLoggedIn && HasBuddy("acctpal"));
			// The window title follows the login state; the logout test checks the Offline title.
			Assert.Equal("PrireriaIM - Online", AppFixture.Ui(() => JTWindowManager.GetWindow(Blc).Text));
			LogOut(a, pal);
			Remove(a, pal);

			// A refused account may come back self-closing, without its key.
			System.Xml.XmlTextReader r = new System.Xml.XmlTextReader(new System.IO.StringReader("<account error=\"true\" msg=\"Refused\"/>"));
			// One Read puts the reader on the element before readLoginAccount parses its
			// attributes.
			r.Read();
			string key, msg;
			bool error, rateLimit;
			Parser.readLoginAccount(r, out key, out error, out msg, out rateLimit);
			Assert.True(error);
			Assert.Equal("Refused", msg);
		}

		[Fact]
		public void PasswordNotSavedIsAskedForAtTheNextLogin()
		{
			LoginScreen s = Open("Add Account", "Add Account");
			Network(s, "msn");
			Fill(s, "acctnopw@example.com", "secret");
			// With Save Password unchecked, Login still uses the typed password, but the record
			// saved after login holds none.
			Check(s, "Save Password", false);
			Click(s, "Login");
			AppFixture.WaitFor(() => Accounts.HasAccount("msn", "acctnopw@example.com"));
			Account a = Accounts.GetAccount("msn:acctnopw@example.com");
			AppFixture.WaitFor(() => JiveTalkParams.Server.IsLoggedIn(a) && a.IsLoggedIn);
			// The status change after the login saves the account again, still without a password.
			Assert.Null(Accounts.FromXml(Record(a)).Password);
			LogOut(a);

			Select(a);
			// With no stored password, Login on the list opens a screen titled Login to ask for
			// one; Cancel closes it.
			s = Open("Login", "Login");
			Click(s, "Cancel");
			Remove(a);
		}

		[Fact]
		public void LoginAllLogsInTheAccountsIncludedInLoginAll()
		{
			// Accounts already in Login All are taken out for this test, so only a and b are
			// expected online. The finally block marks them again, even if an assertion fails.
			List<Account> others = Accounts.AllAccounts.Where(x => x.IsAutoLogin).ToList();
			others.ForEach(x => x.IsAutoLogin = false);
			Account a = Saved("yahoo", "acctall1", "p1"), b = Saved("msim", "acctall2@example.com", "p2"), c = Saved("yahoo", "acctall3", "p3", false);
			try
			{
				Click(Blc, "Login All");
				AppFixture.WaitFor(() => JiveTalkParams.Server.IsLoggedIn(a) && JiveTalkParams.Server.IsLoggedIn(b));
				// c was saved with loginAll false, so Login All leaves it offline.
				Assert.False(c.IsLoggedIn);
				LogOut(a, b);
			}
			finally
			{
				others.ForEach(x => x.IsAutoLogin = true);
				Remove(a, b, c);
			}
		}

		[Fact]
		public void LogoutOneThenLogoutAllTakesAccountsAndBuddiesOffline()
		{
			Account a = Saved("aim", "acctout1", "p1"), b = Saved("aim", "acctout2", "p2");
			LogIn(a, b);
			// Each account has the other as a buddy, so logging out one account removes one buddy
			// row while the other row stays.
			AppFixture.Ui(() => JiveTalkParams.Server.addContact(new Contact(a, "acctout2") { Name = "Two" }, "Buddies"));
			AppFixture.Ui(() => JiveTalkParams.Server.addContact(new Contact(b, "acctout1") { Name = "One" }, "Buddies"));
			AppFixture.WaitFor(() => HasBuddy("acctout1") && HasBuddy("acctout2"));

			Select(a);
			// Logout acts on the selected account, a, and asks for confirmation first.
			Click(Blc, "Logout");
			AppFixture.Answer("Are you sure you want to log out?", DialogResult.Yes);
			AppFixture.WaitFor(() => !a.IsLoggedIn && !HasBuddy("acctout2"));
			Assert.True(b.IsLoggedIn);

			Click(Blc, "Logout All");
			AppFixture.Answer("Are you sure you want to log out?", DialogResult.Yes);
			AppFixture.WaitFor(() => !b.IsLoggedIn && !HasBuddy("acctout1"));
			Assert.Equal("PrireriaIM - Offline", AppFixture.Ui(() => JTWindowManager.GetWindow(Blc).Text));
			// The listener of the closed session ends without an error of its own.
			System.Threading.Thread.Sleep(1000);
			Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.GetType().Name == "MessageBoxForm");

			// With nothing logged in, Logout All shows Not Logged In. The call is posted because
			// that box is modal.
			Post(() => BuddyListController.DoLogoutAll());
			AppFixture.Answer("Not Logged In", DialogResult.OK);
			Remove(a, b);
		}

		[Fact]
		public void ExitAsksFirstWhileConnected()
		{
			Account a = Saved("yahoo", "acctexit", "p");
			LogIn(a);
			Click(Blc, "Exit");
			// Answering No to the exit prompt keeps the program running and the account connected.
			AppFixture.Answer("Are you sure you want to exit PrireriaIM?", DialogResult.No);
			Assert.True(a.IsLoggedIn);
			LogOut(a);
			Remove(a);
		}
	}
}
