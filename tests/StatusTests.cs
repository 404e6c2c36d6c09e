/*
 * Drives the status features through the menus a user would use: soft-key clicks, list selection
 * and typed text, each run on the UI thread through AppFixture.Ui. LogIn saves and logs in
 * accounts and waits until all are in. LogOut logs out any that are still in and then removes
 * them, so tests leave no accounts behind. Screens opened by a click are found afterwards by
 * scanning the open JTWindows, and changes that cross to the other account are awaited with
 * WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Prireria.JiveTalk;
using Prireria.JiveTalk.Domain;
using Prireria.JiveTalk.View;
using Xunit;

namespace JiveTalk.Tests
{
	/// <summary>Set Status, custom status messages, auto-away and keep-awake, on accounts of the stand-in server.</summary>
	[Collection("App")]
	public class StatusTests
	{
		static BuddyListController List { get { return BuddyListController.INSTANCE; } }

		[Fact]
		public void SetStatusShowsOnTheOtherSideAsksToSetAllFromAChatAndOfflineLogsOut()
		{
			Account[] p = LogIn("aim:stsseta", "aim:stssetb");
			AddContact(p[0], "stssetb");
			AddContact(p[1], "stsseta");
			AppFixture.WaitFor(() => Shown(p[1], "stsseta") != null && Shown(p[0], "stssetb") != null);

			// The left key on a logged-in account sets that account only.
			AppFixture.Ui(() => { List.View.SetSelectedIndex(0); if (List.Model.IsAccountsCollapsed) List.Model.ToggleSelectedNode(); });
			Select(List.Model, List.View, o => o.Equals(p[0]));
			SetStatusController one = Open<SetStatusController>(List, "Set Status");
			Assert.Same(p[0], one.Account);
			Choose(one, r => r.Mode == Mode.AWAY && !r.IsNew && r.CustomMessage == null);
			AppFixture.WaitFor(() => Shown(p[1], "stsseta").Mode == Mode.AWAY);
			// p[0]'s change shows on p[1]'s list, while p[1]'s own mode stays as it was.
			Assert.Equal(Mode.AVAILABLE, p[1].Mode);

			// From a chat, with two accounts logged in, the program asks whether to set all.
			Select(List.Model, List.View, o => o.Equals(new Contact(p[0], "stssetb")));
			ChatScreen chat = Open<ChatScreen>(List, "Chat");
			// The click is queued with BeginInvoke, so Ui returns while the question it raises is
			// open, leaving Answer to reply Yes.
			AppFixture.Ui(() => Application.OpenForms[0].BeginInvoke((Action)(() => Menu(chat).First(m => m.Text == "Set Status").PerformClick())));
			AppFixture.Answer("set the status for all logged in accounts", DialogResult.Yes);
			AppFixture.WaitFor(() => Screen<SetStatusController>() != null);
			SetStatusController all = Screen<SetStatusController>();
			// Answering Yes gives a screen for all accounts, so DND reaches both accounts and also
			// what p[1] sees of p[0].
			Assert.True(all.IsForAllAccounts);
			Choose(all, r => r.Mode == Mode.DND && !r.IsNew && r.CustomMessage == null);
			AppFixture.WaitFor(() => p[0].Mode == Mode.DND && p[1].Mode == Mode.DND && Shown(p[1], "stsseta").Mode == Mode.DND);
			AppFixture.Ui(() => ActiveConversations.GetConversation(new Contact(p[0], "stssetb")).EndChat());

			// Offline logs the accounts out.
			Select(List.Model, List.View, o => o is AccountBarNode);
			// With the account bar selected, Offline logs out both accounts once the question is
			// answered.
			Choose(Open<SetStatusController>(List, "Set Status"), r => r.Mode == Mode.OFFLINE);
			AppFixture.Answer("Are you sure you want to log out?", DialogResult.Yes);
			AppFixture.WaitFor(() => !p[0].IsLoggedIn && !p[1].IsLoggedIn);
			LogOut(p);
		}

		[Fact]
		public void CustomMessagesAreCreatedEditedDeletedAndKeptButAnEmptyOneIsDropped()
		{
			Account a = new Account("aim:stscustom");
			SetStatusController s = AppFixture.Ui(() => { SetStatusController c = new SetStatusController(a, List); JTWindowManager.PushScreen(c, true); return c; });
			Func<StatusRow, bool> newAway = r => r.IsNew && r.Mode == Mode.AWAY;
			Edit(s, newAway, "Select", "At lunch");
			Select(s, s.UIComponent, o => ((StatusRow)o).CustomMessage == "At lunch");
			Edit(s, null, "Edit", "Out to lunch");
			int size = s.Size;
			Edit(s, newAway, "Select", "  ");
			// A message of only spaces adds no row, so the count stays as it was.
			Assert.Equal(size, s.Size);
			Edit(s, r => r.IsNew && r.Mode == Mode.DND, "Select", "Meeting");
			Select(s, s.UIComponent, o => ((StatusRow)o).CustomMessage == "Meeting");
			Click(s, "Delete");

			// A new screen reads them back from the database, as after a restart.
			List<StatusRow> kept = AppFixture.Ui(() => Rows(new SetStatusController(a, null)).Where(r => r.IsCustomMessage).ToList());
			Assert.Equal(new[] { StatusRow.NewCustomStatus(Mode.AWAY, "Out to lunch") }, kept);
			Select(s, s.UIComponent, o => o.Equals(kept[0]));
			Click(s, "Delete");
			// Deleting the kept message clears it for later runs, and Cancel closes the screen
			// opened above.
			Click(s, "Cancel");
		}

		/// <summary>
		/// These Xlib calls, with a null name for the display taken from DISPLAY, let the test turn
		/// the screen saver on and off.
		/// </summary>
		[DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
		[DllImport("libX11.so.6")] static extern int XSetScreenSaver(IntPtr d, int timeout, int interval, int preferBlanking, int allowExposures);
		[DllImport("libX11.so.6")] static extern int XForceScreenSaver(IntPtr d, int mode);
		[DllImport("libX11.so.6")] static extern int XFlush(IntPtr d);
		[DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr d);

		[Fact]
		public void AutoAwaySetsAvailableAccountsAwayWhileIdleAndBringsThemBack()
		{
			Account[] p = LogIn("aim:stsidlea", "aim:stsidleb");
			Preferences prefs = Preferences.INSTANCE;
			IntPtr d = XOpenDisplay(IntPtr.Zero);
			try
			{
				AppFixture.Ui(() => JiveTalkParams.Server.SetStatus(new List<Account> { p[0] }, Mode.AVAILABLE, "Here"));
				AppFixture.Ui(() => JiveTalkParams.Server.SetStatus(new List<Account> { p[1] }, Mode.DND, "Busy"));
				// p[0] is available and p[1] is busy, so one must go away and the other must not.
				AppFixture.WaitFor(() => p[0].CustomMessage == "Here" && p[1].Mode == Mode.DND);
				prefs.SaveAutoAwayIdle(true);
				prefs.SaveMinutesTillIdle(0); // away at the first poll (15 s) that finds the device idle
				prefs.SaveAutoAwayMessage("Idle here");
				AutoAwayUtils.InitCheckAutoAway();

				// The device reports idle while the screen saver is on.
				XSetScreenSaver(d, 1, 0, 0, 1);
				// After the 1-second timeout set just above, the screen saver comes on; XFlush
				// sends the request at once.
				XFlush(d);
				AppFixture.WaitFor(() => PowerUtils.IsIdle);
				AppFixture.WaitFor(() => p[0].Mode == Mode.AWAY && p[0].CustomMessage == "Idle here", 25000);
				Assert.Equal(Mode.DND, p[1].Mode);
				System.Threading.Thread.Sleep(1000); // the next listen goes out while idle, holding updates

				// Input again: the user is back and the account returns to its earlier status.

				XSetScreenSaver(d, 0, 0, 0, 1);
				// A timeout of 0 turns the saver off, and mode 0 resets it as input would.
				XForceScreenSaver(d, 0);
				XFlush(d);
				AppFixture.WaitFor(() => p[0].Mode == Mode.AVAILABLE && p[0].CustomMessage == "Here");
				// p[0] gets back its message as well as its mode, and p[1]'s message is left
				// alone.
				Assert.Equal("Busy", p[1].CustomMessage);
			}
			finally
			{
				// The screen saver, the timer and the preferences are put back even when an assert
				// fails, so no idle state reaches other tests.
				XSetScreenSaver(d, 0, 0, 0, 1);
				XForceScreenSaver(d, 0);
				XCloseDisplay(d);
				prefs.SaveAutoAwayIdle(false);
				AutoAwayUtils.StopAutoAwayTimer();
				prefs.SaveMinutesTillIdle(Preferences.DEFAULT_AUTOAWAY_MINUES);
				prefs.SaveAutoAwayMessage(Preferences.DEFAULT_AUTOAWAY_MESSAGE);
				LogOut(p);
			}
		}

		[Fact]
		public void KeepAwakeIsOnFromTheFirstLoginToTheLastLogout()
		{
			int changes = 0;
			KeepAwakeChangedEventHandler count = (s, e) => changes++;
			PowerUtils.KeepAwakeChanged += count;
			try
			{
				Assert.False(PowerUtils.IsKeepAwakeActive);
				Account[] p = LogIn("aim:stsawakea", "aim:stsawakeb");
				AppFixture.WaitFor(() => PowerUtils.IsKeepAwakeActive);
				LogOut(p[0]);
				Assert.True(PowerUtils.IsKeepAwakeActive);
				LogOut(p[1]);
				AppFixture.WaitFor(() => !PowerUtils.IsKeepAwakeActive);
				// There are only two changes: one on at the logins and one off at the last logout,
				// with none at the first logout.
				Assert.Equal(2, changes);
			}
			finally
			{
				PowerUtils.KeepAwakeChanged -= count;
			}
		}

		/// <summary>Selects the row and fires the left key: Select opens the editor on a new row,
		/// Edit on the selected one; the text is typed and saved.</summary>
		static void Edit(SetStatusController s, Func<StatusRow, bool> row, string key, string text)
		{
			// With no row given, the current selection is kept.
			if (row != null)
				Select(s, s.UIComponent, o => row((StatusRow)o));
			Click(s, key);
			// The editor is the list's one ListViewEdit, which holds one TextBox; Single throws if
			// either is missing or doubled.
			AppFixture.Ui(() => s.UIComponent.Controls.OfType<ListViewEdit>().Single().Controls.OfType<TextBox>().Single().Text = text);
			Click(s, "Save");
		}

		static void Choose(SetStatusController s, Func<StatusRow, bool> row)
		{
			Select(s, s.UIComponent, o => row((StatusRow)o));
			Click(s, "Select");
		}

		static List<StatusRow> Rows(SetStatusController s)
		{
			return Enumerable.Range(0, s.Size).Select(i => (StatusRow)s.GetItem(i)).ToList();
		}

		static Account[] LogIn(params string[] keys)
		{
			Account[] accts = keys.Select(k => new Account(k)).ToArray();
			AppFixture.Ui(() =>
			{
				if (JTWindowManager.TopScreen is LoginScreen)
					JTWindowManager.PopScreen(JTWindowManager.TopScreen);
				foreach (Account a in accts)
					Accounts.SaveAccount(a, true, true);
				JiveTalkParams.Server.loginAccounts(accts, accts.Select(a => "pw").ToArray());
			});
			AppFixture.WaitFor(() => accts.All(a => a.IsLoggedIn));
			return accts;
		}

		static void LogOut(params Account[] accts)
		{
			foreach (Account a in accts)
			{
				if (a.IsLoggedIn)
					AppFixture.Ui(() => BuddyListController.DoLogout(a));
				// The wait covers a logout that finishes later, and an account already logged out
				// passes at once.
				AppFixture.WaitFor(() => !a.IsLoggedIn);
				AppFixture.Ui(() => Accounts.RemoveAccount(a));
			}
		}

		static void AddContact(Account a, string user)
		{
			AppFixture.Ui(() => JiveTalkParams.Server.addContact(new Contact(a, user) { Name = "" }, ""));
		}

		/// <summary>The buddy as the list shows it, or null.</summary>
		static Contact Shown(Account a, string user)
		{
			// Contact equality finds the list's own object, whose Mode the callers read.
			return AppFixture.Ui(() => Enumerable.Range(0, List.Model.Size).Select(i => List.Model.GetItem(i)).OfType<Contact>().FirstOrDefault(c => c.Equals(new Contact(a, user))));
		}

		static void Select(IListModel model, Control view, Func<object, bool> f)
		{
			// First throws when no item matches, failing the test rather than selecting nothing.
			AppFixture.Ui(() => ((Prireria.JiveTalk.View.ListView)view).SetSelectedIndex(Enumerable.Range(0, model.Size).First(i => f(model.GetItem(i)))));
		}

		static IEnumerable<MenuItem> Menu(IScreen s)
		{
			// The left soft key comes first, then the right menu in order, so Click takes the left
			// item when texts repeat.
			return new MenuItem[] { s.LeftSoftKeyMenuItem }.Concat(s.RightSoftKeyMenuItems);
		}

		static void Click(IScreen s, string text)
		{
			AppFixture.Ui(() => Menu(s).First(m => m.Text == text).PerformClick());
		}

		static T Open<T>(IScreen s, string text) where T : class, IScreen
		{
			Click(s, text);
			AppFixture.WaitFor(() => Screen<T>() != null);
			return Screen<T>();
		}

		static T Screen<T>() where T : class, IScreen
		{
			// LastOrDefault takes the latest of the open forms holding a T, or null when none
			// does.
			return AppFixture.Ui(() => Application.OpenForms.OfType<JTWindow>().Select(w => w.Screen).OfType<T>().LastOrDefault());
		}
	}
}
