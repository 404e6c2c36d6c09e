/*
 * Integration tests for chat history, the log viewer, preferences, the About and key dialogs, the
 * version alert and the server connection. The tests share the App collection with the chat tests.
 * Tests that need the buddy list call Home first and Back last, so the Add Account screen of a
 * first start is put back afterwards. Menu items are found by text through Menu and clicked on the
 * UI thread. Items that raise a message box are queued with Later, so that AppFixture.Answer can
 * close the box from the test thread. Library internals such as message-box text and context-menu
 * state are read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Prireria.JiveTalk;
using Prireria.JiveTalk.Domain;
using Prireria.JiveTalk.Network;
using Prireria.JiveTalk.Persist;
using Prireria.JiveTalk.View;
using Xunit;

namespace JiveTalk.Tests
{
	/// <summary>Chat logs, View Log, Preferences, About, licence, version check and the connection.</summary>
	[Collection("App")]
	public class HistoryTests
	{
		/// <summary>
		/// Kept for the connection test, which restarts the server through it.
		/// </summary>
		readonly AppFixture _app;

		public HistoryTests(AppFixture app)
		{
			_app = app;
		}

		[Fact]
		public void ChatLogsListOpenAndDeleteSessionsOfABuddyStoredWithoutNickname()
		{
			Account a = new Account("aim:histlog");
			Contact buddy = new Contact(a, "histlogbud");
			// A session with a null buddy prints nothing after "buddy=".
			Assert.EndsWith("buddy=", new ChatSession(a, null, DateTime.Now).ToString());
			// This log is for a room, and the wait below for 4 messages shows that room logs are
			// left out of the buddy's sessions.
			new ChatLog(a, "histroom", buddy, DateTime.Now).SaveChatMessage(buddy, "in the room", ChatLog.FLAG_NORMAL, DateTime.Now);
			foreach (int hours in new[] { 2, 1 })
			{
				ChatLog log = new ChatLog(a, null, buddy, DateTime.Now.AddHours(-hours));
				// A null sender marks the account's own message, which the viewer shows as "Me".
				log.SaveChatMessage(null, "mine " + hours, ChatLog.FLAG_NORMAL, DateTime.Now);
				log.SaveChatMessage(buddy, "theirs " + hours, ChatLog.FLAG_NORMAL, DateTime.Now);
			}
			// The count is polled instead of asserted, so that the saved messages are in place
			// before the database is changed.
			AppFixture.WaitFor(() => ChatLog.FindChatSessions(buddy).Sum(s => s.Messages.Count) == 4);
			SqlCeConnection conn = PersistUtils.INSTANCE.OpenConnection();
			// Clears the stored nickname directly in the database, so the list and viewer must
			// cope with a participant that has none.
			SqlCeCommand cmd = new SqlCeCommand("UPDATE ChatParticipants SET NickName=NULL WHERE UniqueName=@u", conn);
			cmd.Parameters.AddWithValue("@u", buddy.UserName);
			cmd.ExecuteNonQuery();
			conn.Close();

			bool login = Home();
			ChatLogController logs = AppFixture.Ui(() => new ChatLogController(buddy, BuddyListController.INSTANCE));
			AppFixture.Ui(() => JTWindowManager.PushScreen(logs, true));
			// The sessions are listed newest first: the one started 1 hour ago, then the one from
			// 2 hours ago.
			Assert.Equal(new[] { 1, 2 }, Enumerable.Range(0, logs.Size).Select(i => (int)Math.Round((DateTime.Now - ((ChatSession)logs.GetItem(i)).StartTime).TotalHours)));
			AppFixture.Ui(() => logs.UIComponent.Controls.OfType<Prireria.JiveTalk.View.ListView>().Single().SetSelectedIndex(0));
			Click(logs, "Open");
			ChatCanvas canvas = AppFixture.Ui(() => logs.UIComponent.Controls.OfType<ChatCanvas>().Single());
			// Opening the newest session shows only its two messages, with the buddy named by user
			// name because no nickname is stored.
			Assert.Equal(new[] { "Me: mine 1", "histlogbud: theirs 1" }, canvas.ChatSession.Messages.Select(m => m.From + ": " + m.Message));

			ClickLater(logs, "Delete");
			AppFixture.Answer("delete this chat", DialogResult.Yes);
			AppFixture.WaitFor(() => logs.Size == 1 && AppFixture.Ui(() => logs.UIComponent.Controls.OfType<ChatCanvas>().Count()) == 0);
			ClickLater(logs, "Delete");
			AppFixture.Answer("delete this chat", DialogResult.Yes);
			// After the last session is deleted, the list holds a single placeholder string
			// instead of sessions.
			AppFixture.WaitFor(() => "No chat sessions".Equals(logs.GetItem(0)));
			Assert.Empty(ChatLog.FindChatSessions(buddy));
			AppFixture.Ui(() => JTWindowManager.PopScreen(logs));
			Back(login);
		}

		[Fact]
		public void ViewLogChangesLevelDumpsClearsAndIsSavedAndLoaded()
		{
			bool login = Home();
			LogScreen screen = AppFixture.Ui(() => new LogScreen(BuddyListController.INSTANCE));
			AppFixture.Ui(() => JTWindowManager.PushScreen(screen, true));
			Click(screen, "Debug");
			// Besides the log level, exactly one level item in the menu should be checked.
			AppFixture.WaitFor(() => Log.Level == LogLevel.DEBUG && Menu(screen).Where(m => m.Checked).Select(m => m.Text).SingleOrDefault() == "Debug");
			Click(screen, "Dump Info");
			AppFixture.WaitFor(() => AppFixture.Ui(() => screen.Controls[0].Text).Contains("[DUMPINFO] bootUrl: " + JiveTalkParams.Server.BootstrapUrl));
			// The log text is read-only: its menu copies a selection but neither cuts nor clears it.
			TextBox log = AppFixture.Ui(() => (TextBox)screen.Controls[0]);
			AppFixture.Ui(() =>
			{
				log.Select(0, 5);
				// Sets the menu's source control and raises its popup through private members, so
				// the items are enabled as on a real right-click.
				typeof(ContextMenu).GetField("src_control", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(log.ContextMenu, log);
				typeof(ContextMenu).GetMethod("OnPopup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(log.ContextMenu, new object[] { EventArgs.Empty });
			});
			Assert.Equal(new[] { "Copy", "Select All" }, AppFixture.Ui(() => log.ContextMenu.MenuItems.Cast<MenuItem>().Where(m => m.Enabled && m.Text != "-").Select(m => m.Text).ToArray()));
			Click(screen, "Move To End");
			// Move To End puts the caret after the last character.
			Assert.Equal(AppFixture.Ui(() => screen.Controls[0].Text.Length), AppFixture.Ui(() => ((TextBox)screen.Controls[0]).SelectionStart));
			Click(screen, "Clear");
			AppFixture.WaitFor(() => !AppFixture.Ui(() => screen.Controls[0].Text).Contains("DUMPINFO"));

			// Once closed, the screen no longer follows the level.
			int changes = 0;
			// This counts menu changes from the level change below, which should not reach the
			// closed screen.
			screen.MenuChanged += (s, e) => changes++;
			JTWindow window = AppFixture.Ui(() => JTWindowManager.GetWindow(screen));
			Click(screen, "Close");
			AppFixture.WaitFor(() => AppFixture.Ui(() => JTWindowManager.GetWindow(screen)) == null);
			// Nor is its closed window still held by the keyboard panel.
			object sip = typeof(JTWindow).GetField("sipPanel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
			// The private event field is null when no handler remains subscribed to the panel's
			// EnabledChanged.
			Assert.Null(sip.GetType().GetField("EnabledChanged", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sip));
			AppFixture.Ui(() => Log.Level = LogLevel.INFO);
			// A round trip through the UI thread, so the count is checked after any handlers for
			// the level change would have run.
			AppFixture.Ui(() => { });
			Assert.Equal(0, changes);

			Log.write("HISTORY", "saved line");
			AppFixture.WaitFor(() => Log.LogContents.ToString().Contains("saved line"));
			// Save, Clear and Load in turn show that the line survives a round trip through
			// storage with its tag in brackets.
			Log.Save();
			Log.Clear();
			Log.Load();
			Assert.Contains("[HISTORY] saved line", Log.LogContents.ToString());
			Back(login);
		}

		[Fact]
		public void PreferencesSaveEachControlAtOnceAndIdleMinutesFallBackToTen()
		{
			bool login = Home();
			Click(BuddyListController.INSTANCE, "Preferences");
			PreferencesScreen prefs = null;
			// The preferences screen opens in its own window, which is found among the open forms
			// and polled until it appears.
			AppFixture.WaitFor(() => (prefs = AppFixture.Ui(() => Application.OpenForms.OfType<JTWindow>().Select(w => w.Screen).OfType<PreferencesScreen>().FirstOrDefault())) != null);
			bool sort = Preferences.INSTANCE.IsBuddySortByStatus;
			CheckBox box = AppFixture.Ui(() => All(prefs).OfType<CheckBox>().Single(c => c.Text == "Sort Buddies By Status"));
			AppFixture.Ui(() => box.CheckState = sort ? CheckState.Unchecked : CheckState.Checked);
			Assert.Equal(!sort, Preferences.INSTANCE.IsBuddySortByStatus);
			// The change is stored at once in the preference record as name="value" text, with no
			// Done needed.
			Assert.Contains("buddy.sort.status=\"" + (!sort ? "true" : "false") + "\"", PersistUtils.INSTANCE.GetRecord("pref", "pref").ValueAsString);
			AppFixture.Ui(() => box.CheckState = sort ? CheckState.Checked : CheckState.Unchecked);

			TextBox minutes = AppFixture.Ui(() => All(prefs).OfType<TextBox>().First());
			foreach (string typed in new[] { "7", "abc", "99999999999", "0" })
			{
				AppFixture.Ui(() =>
				{
					minutes.Text = typed;
					typeof(Control).GetMethod("OnLostFocus", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(minutes, new object[] { EventArgs.Empty });
				});
				// Only "7" is kept. Text that isn't a number, one too large to parse, and zero all
				// fall back to 10.
				Assert.Equal(typed == "7" ? 7 : 10, Preferences.INSTANCE.GetMinutesTillIdle);
			}
			// The box keeps what was typed even when the stored value fell back.
			Assert.Equal("0", AppFixture.Ui(() => minutes.Text));
			Click(prefs, "Done");
			AppFixture.WaitFor(() => AppFixture.Ui(() => JTWindowManager.GetWindow(prefs)) == null);
			Back(login);
		}

		[Fact]
		public void AboutShowsVersionDeviceOsRuntimeAndKey()
		{
			ClickLater(BuddyListController.INSTANCE, "About PrireriaIM");
			// Answer finds the box by the start of its text, closes it and returns the full text
			// for the checks below.
			string about = AppFixture.Answer("Ver: ", DialogResult.OK);
			Assert.Contains("Ver: 1.0.0.0\nM/M: ", about);
			Assert.Contains("\nOS: " + Environment.OSVersion + "\nCLR: " + Environment.Version + "\nKey: N/A", about);
		}

		[Fact]
		public void GetKeyIsRefusedAndNoKeyIsMade()
		{
			ClickLater(BuddyListController.INSTANCE, "Get Key");
			AppFixture.Answer("Activate PrireriaIM?", DialogResult.Yes);
			// Activation fails, so no client key is stored, none is given to the server, and there
			// is no Delete Key item.
			Assert.Contains("Could not activate PrireriaIM", AppFixture.Answer("unable to get key", DialogResult.OK));
			Assert.Null(License.GetClientKey());
			Assert.Null(JiveTalkParams.Server.ClientKey);
			Assert.DoesNotContain(Menu(BuddyListController.INSTANCE), m => m.Text == "Delete Key");
			AppFixture.Ui(License.DoWipeClientKey);
			// Wiping with no key asks nothing.
			Assert.False(Shown("Delete Key?"));
		}

		[Fact]
		public void VersionCheckOffersOnlyANewerVersionAndOnlyWithTheAlertOn()
		{
			Log.Clear();
			// The server's version equals the app's, so the check only logs and offers nothing.
			JiveTalkParams.Server.CheckVersion();
			AppFixture.WaitFor(() => Log.LogContents.ToString().Contains("latest version: 1.0.0.0"));
			AppFixture.Ui(() => { });
			Assert.False(Shown("is now available"));

			// Reports a newer version on the UI thread without waiting, since the offer is a modal
			// box.
			Later(() => JiveTalkController.INSTANCE.InfoUpdated("version", "2.0.0.0"));
			Assert.Contains("Current Version: 1.0.0.0", AppFixture.Answer("Version 2.0.0.0 of PrireriaIM is now available", DialogResult.No));
			Preferences.INSTANCE.SaveNewVersionAlert(false);
			// With the alert preference off, the same newer version shows no box; the preference
			// is set back on afterwards.
			Later(() => JiveTalkController.INSTANCE.InfoUpdated("version", "2.0.0.0"));
			AppFixture.Ui(() => { });
			Assert.False(Shown("is now available"));
			Preferences.INSTANCE.SaveNewVersionAlert(true);
		}

		[Fact]
		public void ConnectionShowsTheServersSignOffAndSignsOnAgainAfterARestart()
		{
			bool login = Home();
			Account a = new Account("aim:histconn");
			LogIn(a);
			// Signs the same user on through HTTP from outside the app, so the server ends the
			// app's session and the app reports the sign-off.
			Packet.callHttp(JiveTalkParams.Server.BootstrapUrl, "signon", new Dictionary<string, string>
				{ { "accounts", "1" }, { "service0", "aim" }, { "user0", "histconn" }, { "password0", "pw" } });
			AppFixture.Answer("Signed on from another place", DialogResult.OK);
			AppFixture.WaitFor(() => !a.IsLoggedIn);

			LogIn(a);
			string token = JiveTalkParams.Server.SessionToken;
			_app.RestartServer();
			// After the restart, the app has to sign on again by itself. A new, non-null session
			// token shows that this is a new session; the wait allows up to 60000 ms.
			AppFixture.WaitFor(() => a.IsLoggedIn && JiveTalkParams.Server.SessionToken != null && JiveTalkParams.Server.SessionToken != token, 60000);
			AppFixture.Ui(() => BuddyListController.DoLogout(a));
			AppFixture.WaitFor(() => !a.IsLoggedIn);
			AppFixture.Ui(() => Accounts.RemoveAccount(a));
			Back(login);
		}

		/// <summary>Closes the Add Account screen shown over the buddy list at a first start; Back shows
		/// it again.</summary>
		static bool Home()
		{
			return AppFixture.Ui(() =>
			{
				bool login = JTWindowManager.TopScreen is LoginScreen;
				if (login)
					JTWindowManager.PopScreen(JTWindowManager.TopScreen);
				return login;
			});
		}

		static void Back(bool login)
		{
			if (!login)
				return;
			// Waits for the buddy list to be on top before the Add Account screen is pushed over
			// it again.
			AppFixture.WaitFor(() => AppFixture.Ui(() => JTWindowManager.TopScreen) == BuddyListController.INSTANCE);
			AppFixture.Ui(() => JTWindowManager.PushScreen(new LoginScreen(true), true));
			AppFixture.WaitFor(() => AppFixture.Ui(() => JTWindowManager.TopScreen) is LoginScreen);
		}

		static void LogIn(Account a)
		{
			AppFixture.Ui(() =>
			{
				// The account is saved only if it isn't stored yet, so that LogIn can be called
				// again for the same account.
				if (!Accounts.HasAccount(a.Service, a.UserName))
					Accounts.SaveAccount(a, true, true);
				JiveTalkParams.Server.loginAccounts(new[] { a }, new[] { "pw" });
			});
			AppFixture.WaitFor(() => a.IsLoggedIn);
		}

		/// <summary>The screen's soft-key menu items, submenus included.</summary>
		static List<MenuItem> Menu(IScreen s)
		{
			Func<MenuItem, IEnumerable<MenuItem>> flat = null;
			// flat is declared null first so that the lambda can call itself, yielding each item
			// followed by all items below it.
			flat = m => new[] { m }.Concat(m.MenuItems.Cast<MenuItem>().SelectMany(flat));
			return AppFixture.Ui(() => new MenuItem[] { s.LeftSoftKeyMenuItem }.Concat(s.RightSoftKeyMenuItems).SelectMany(flat).ToList());
		}

		static void Click(IScreen s, string text)
		{
			MenuItem item = Menu(s).First(m => m.Text == text);
			AppFixture.Ui(item.PerformClick);
		}

		/// <summary>Clicks without waiting, for items that show a message box.</summary>
		static void ClickLater(IScreen s, string text)
		{
			MenuItem item = Menu(s).First(m => m.Text == text);
			// Queued without waiting, because the item's handler blocks in its message box until
			// Answer closes it.
			Later(item.PerformClick);
		}

		static void Later(Action a)
		{
			// BeginInvoke on the first open form queues the action on the UI thread and returns at
			// once.
			Application.OpenForms.Cast<Form>().First().BeginInvoke(a);
		}

		static bool Shown(string text)
		{
			// Reads the private text field of the message-box form type nested in MessageBox, and
			// reports whether any open box contains the text.
			FieldInfo box = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic).GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
			return Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "MessageBoxForm" && ((string)box.GetValue(f)).Contains(text));
		}

		static List<Control> All(Control c)
		{
			// Returns every descendant control depth-first, each parent before its children.
			return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))).ToList();
		}
	}
}
