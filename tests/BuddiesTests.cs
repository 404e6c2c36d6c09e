/*
 * Tests the buddy list by saving and logging in accounts on the server process AppFixture starts,
 * then adding buddies through JiveTalkParams.Server. Results are read back from the rows of the
 * list model, which give groups, buddies and their presence. LogIn closes a first-start Add
 * Account screen, and LogOut removes the accounts and pushes that screen back, so every test that
 * calls LogIn ends with LogOut on the accounts it received. Screens are found among the open
 * JTWindow forms. Gap measures layout with DisplayUtils._dpi set to 192 and restores the previous
 * value afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Prireria.JiveTalk;
using Prireria.JiveTalk.Domain;
using Prireria.JiveTalk.Persist;
using Prireria.JiveTalk.View;
using Xunit;

namespace JiveTalk.Tests
{
	/// <summary>The buddy list and buddy management, run on accounts of the stand-in server.</summary>
	[Collection("App")]
	public class BuddiesTests
	{
		static BuddyListController List { get { return BuddyListController.INSTANCE; } }

		[Fact]
		public void ListGroupsBuddiesAndFollowsTheirPresence()
		{
			// The second account's user is added as a buddy of the first, along with a user that
			// has no account, so that buddy stays offline.
			Account[] p = LogIn("aim:blista", "aim:blistb");
			Preferences prefs = Preferences.INSTANCE;
			// The two grouping properties must agree before the test changes the preferences.
			Assert.Equal(prefs.BuddyListGroupBy, prefs.BuddyGrouping);
			try
			{
				AddContact(p[0], "blistb", "Pals");
				AddContact(p[0], "blist0ghost", "Pals");
				AppFixture.WaitFor(() => GroupOf(p[0], "blistb") == "Pals" && Header(g => g.IsOfflineGroup) != null);
				// The buddy that never logs in is listed in the offline group.
				Assert.Contains(new Contact(p[0], "blist0ghost"), Header(g => g.IsOfflineGroup).AllContacts);

				AppFixture.Ui(() => JiveTalkParams.Server.SetStatus(new List<Account> { p[1] }, Mode.AWAY, "busy"));
				AppFixture.WaitFor(() => Shown(p[0], "blistb").Mode == Mode.AWAY);
				Mode mode;
				string message;
				Shown(p[0], "blistb").GetModeAndCustomMessage(out mode, out message);
				Assert.Equal("busy", message);

				// Offline buddies shown in their group come after the online ones; then by account, and all in one.
				Regroup(Preferences.OFFLINE_BUDDIES_SHOW, Preferences.BUDDYLIST_GROUP_BY_GROUP);
				Assert.Equal(new[] { "blistb", "blist0ghost" }, Rows().OfType<Contact>().Where(c => c.Account.Equals(p[0])).Select(c => c.UserName));
				Regroup(Preferences.OFFLINE_BUDDIES_GROUP, Preferences.BUDDYLIST_GROUP_BY_ACCOUNT);
				Assert.Contains(new Contact(p[0], "blistb"), Header(g => g.IsAccountGroup && g.Account.Equals(p[0])).AllContacts);
				Regroup(Preferences.OFFLINE_BUDDIES_GROUP, Preferences.BUDDYLIST_GROUP_NONE);
				Assert.Contains(new Contact(p[0], "blistb"), Header(g => g.IsAllBuddiesGroup).AllContacts);
			}
			finally
			{
				// Restores group-by-group with a separate offline group even when an assertion
				// fails, so later tests see the usual layout.
				Regroup(Preferences.OFFLINE_BUDDIES_GROUP, Preferences.BUDDYLIST_GROUP_BY_GROUP);
			}

			AppFixture.Ui(() => BuddyListController.DoLogout(p[1]));
			// Logging out the buddy's own account moves it into the offline group of the first
			// account's list.
			AppFixture.WaitFor(() => Header(g => g.IsOfflineGroup) != null && Header(g => g.IsOfflineGroup).Contains(new Contact(p[0], "blistb")));
			LogOut(p);
		}

		[Fact]
		public void ListPlacedBeforeItHasRowsSelectsNoRow()
		{
			// A BuddyList whose view is placed into a parent before it has any rows reports a
			// selected index of -1.
			Assert.Equal(-1, AppFixture.Ui(() =>
			{
				BuddyList list = new BuddyList(List);
				using (Panel parent = new Panel())
				{
					parent.Controls.Add(list.View);
					return list.View.SelectedIndex;
				}
			}));
		}

		[Fact]
		public void AddBuddyAsksForAHandleAndTheBuddyArrivesInItsGroup()
		{
			Account[] p = LogIn("aim:badda", "aim:baddb");
			AddContact(p[0], "baddghost", "");
			// The offline buddy creates an offline group header, which the test can then select.
			AppFixture.WaitFor(() => Header(g => g.IsOfflineGroup) != null);

			Select(o => o is GroupNode && ((GroupNode)o).Group.IsOfflineGroup);
			AddBuddyScreen add = Open<AddBuddyScreen>(List, "Add Buddy");
			// With the offline header selected, Add Buddy opens with an empty group box.
			Assert.Equal("", AppFixture.Ui(() => add.EnteredGroup));
			Click(add, "Add");
			AppFixture.Answer("Please enter a buddy handle", DialogResult.OK);

			AppFixture.Ui(() =>
			{
				// Counting as Boxes does, box 0 is the handle and box 2 is the group. The single
				// combo box chooses which account the buddy is added to.
				Boxes(add)[0].Text = "baddb";
				Boxes(add)[2].Text = "Pals";
				All(add).OfType<ComboBox>().Single().SelectedItem = p[0];
			});
			Click(add, "Add");
			AppFixture.WaitFor(() => GroupOf(p[0], "baddb") == "Pals");
			// The Add Buddy screen closes after a successful add.
			Assert.Null(Screen<AddBuddyScreen>());
			// On a denser screen the account box still starts one padding right of its service image.
			Assert.Equal(6, Gap<ComboBox>(() => new AddBuddyScreen(p[0])));
			LogOut(p);
		}

		[Fact]
		public void ContactSkipsUnknownChildrenAndKeepsItsGroup()
		{
			System.Xml.XmlTextReader r = new System.Xml.XmlTextReader(new StringReader("<body><c a=\"aim:bparse\" u=\"bud\"><x/><y><z/></y><g>Pals</g></c></body>"));
			r.Read();
			// Two Reads move past body onto the c element. The unknown x and y children, including
			// y's nested z, are skipped, and g is still read as the group.
			r.Read();
			Contact c = Parser.readContact(r, XmlConstantsUtils.CheckContactTag("c"));
			Assert.Equal(new[] { "Pals" }, c.getGroupsForDisplay());
			// A self-closing c with no children still yields a contact with its user name.
			r = new System.Xml.XmlTextReader(new StringReader("<body><c a=\"aim:bparse\" u=\"bud2\"/></body>"));
			r.Read();
			r.Read();
			Assert.Equal("bud2", Parser.readContact(r, XmlConstantsUtils.CheckContactTag("c")).UserName);
		}

		[Fact]
		public void EditBuddyRenamesAndMovesTheBuddy()
		{
			Account[] p = LogIn("aim:bedita", "aim:beditb");
			AddContact(p[0], "beditb", "Pals");
			AppFixture.WaitFor(() => GroupOf(p[0], "beditb") == "Pals");

			Select(o => o.Equals(new Contact(p[0], "beditb")));
			AddBuddyScreen edit = Open<AddBuddyScreen>(List, "Edit Buddy");
			AppFixture.Ui(() =>
			{
				Boxes(edit)[0].Text = "Bee";
				// On Edit Buddy, box 0 holds the display name and box 1 the group; after Update,
				// the row shows under Work with the name Bee.
				Boxes(edit)[1].Text = "Work";
			});
			Click(edit, "Update");
			AppFixture.WaitFor(() => GroupOf(p[0], "beditb") == "Work" && Shown(p[0], "beditb").Name == "Bee");
			LogOut(p);
		}

		[Fact]
		public void RemoveBuddyFromEditBuddyTakesItOffTheList()
		{
			Account[] p = LogIn("aim:bremovea", "aim:bremoveb");
			AddContact(p[0], "bremoveb", "Pals");
			AppFixture.WaitFor(() => Shown(p[0], "bremoveb") != null);

			Select(o => o.Equals(new Contact(p[0], "bremoveb")));
			Click(Open<AddBuddyScreen>(List, "Edit Buddy"), "Remove Buddy");
			AppFixture.WaitFor(() => Shown(p[0], "bremoveb") == null);
			// Removing the only buddy in Pals also removes the Pals header.
			Assert.Null(Header(g => g.Name == "Pals"));
			LogOut(p);
		}

		[Fact]
		public void BuddyInfoShowsTheBuddyAndCanRemoveIt()
		{
			Account[] p = LogIn("aim:binfoa", "aim:binfob");
			AddContact(p[0], "binfob", "Pals");
			AppFixture.Ui(() => JiveTalkParams.Server.SetStatus(new List<Account> { p[1] }, Mode.AWAY, "out"));
			AppFixture.WaitFor(() => Shown(p[0], "binfob") != null && Shown(p[0], "binfob").Mode == Mode.AWAY);

			Select(o => o.Equals(new Contact(p[0], "binfob")));
			BuddyInfoScreen info = Open<BuddyInfoScreen>(List, "Buddy Info");
			// Labels ending in a colon are captions and are dropped, leaving the values in tree
			// order: buddy, account, a none placeholder, group, and status with its message.
			Assert.Equal(new[] { "binfob", "binfoa", "- none -", "Pals", "Away - out" },
				AppFixture.Ui(() => All(info).OfType<Label>().Select(l => l.Text).Where(t => !t.EndsWith(":")).ToArray()));
			// On a denser screen the account name still starts one padding right of its service image.
			Assert.Equal(6, Gap<Label>(() => new BuddyInfoScreen(new Contact(p[0], "binfob"))));
			Click(info, "Remove Buddy");
			AppFixture.WaitFor(() => Shown(p[0], "binfob") == null);
			Assert.Null(Screen<BuddyInfoScreen>());
			LogOut(p);
		}

		[Fact]
		public void BlockedBuddyIsNotHeardUntilUnblocked()
		{
			Account[] p = LogIn("aim:bblocka", "aim:bblockb", "gtalk:bblockg");
			AddContact(p[0], "bblockb", "");
			AddContact(p[1], "bblocka", "");
			AddContact(p[2], "bblockb", "");
			AppFixture.WaitFor(() => Shown(p[0], "bblockb") != null && Shown(p[1], "bblocka") != null && Shown(p[2], "bblockb") != null);
			Select(o => o.Equals(new Contact(p[2], "bblockb")));
			// The gtalk account also lists bblockb, but Block Buddy is not offered for that row.
			Assert.DoesNotContain("Block Buddy", MenuTexts(List));

			Contact blocked = new Contact(p[0], "bblockb");
			Select(o => o.Equals(blocked));
			Click(List, "Block Buddy");
			AppFixture.WaitFor(() => Shown(p[0], "bblockb").IsBlocked);
			// A message sent while the buddy is blocked does not open a conversation, not even
			// after the buddy is unblocked.
			Send(p[1], "bblocka", "hush");
			Click(List, "Unblock Buddy");
			AppFixture.WaitFor(() => !Shown(p[0], "bblockb").IsBlocked);
			Assert.False(ActiveConversations.HasActiveConversation(blocked));

			Send(p[1], "bblocka", "hello");
			// Once the buddy is unblocked, a new message does open a conversation.
			AppFixture.WaitFor(() => ActiveConversations.HasActiveConversation(blocked));
			AppFixture.Ui(() =>
			{
				// The conversation and its alert are ended so they don't carry over into other
				// tests.
				ActiveConversations.GetConversation(blocked).EndChat();
				AlertEvent.cancelNotification();
			});
			LogOut(p);
		}

		[Fact]
		public void BuddyIconIsFetchedStoredAndShown()
		{
			byte[] png;
			using (Bitmap bmp = new Bitmap(16, 16))
			using (Graphics g = Graphics.FromImage(bmp))
			using (MemoryStream ms = new MemoryStream())
			{
				g.Clear(Color.Red);
				bmp.Save(ms, ImageFormat.Png);
				png = ms.ToArray();
			}
			// The file is named service:user.png in the icon folder the server is started with.
			// Its SHA-1, as lower-case hex without dashes, is the hash expected in the store.
			File.WriteAllBytes(Path.Combine(AppFixture.IconDir, "aim:biconb.png"), png);
			string hash = BitConverter.ToString(SHA1.Create().ComputeHash(png)).Replace("-", "").ToLower();

			Account[] p = LogIn("aim:bicona", "aim:biconb");
			AddContact(p[0], "biconb", "");
			Contact buddy = new Contact(p[0], "biconb");
			AppFixture.WaitFor(() => AppFixture.Ui(() => BuddyIconStore.GetBuddyIconImageSized(buddy, 30)) != null);
			AppFixture.WaitFor(() => BuddyIconStore.LoadBuddyIconFromDB(buddy) != null);
			Assert.Equal(hash, BuddyIconStore.LoadBuddyIconFromDB(buddy).IconHash);
			// CheckBuddyIcon returns false when given the hash that is already stored.
			Assert.False(BuddyIconStore.CheckBuddyIcon(buddy, hash));
			LogOut(p);
		}

		/// <summary>
		/// Shared by LogIn and LogOut across tests; it holds what the most recent LogIn found.
		/// </summary>
		static bool _addAccountWasOpen;

		/// <summary>Saves and logs in the accounts (service:user), with the list on top: the first
		/// start's Add Account is closed, and LogOut opens it again.</summary>
		static Account[] LogIn(params string[] keys)
		{
			Account[] accts = keys.Select(k => new Account(k)).ToArray();
			// Waits until the program is past its first start, meaning accounts exist or a
			// LoginScreen is open.
			AppFixture.WaitFor(() => Accounts.Count > 0 || Screen<LoginScreen>() != null);
			AppFixture.Ui(() =>
			{
				// The assignment records whether Add Account was open and, if it was, pops it so
				// the list is on top.
				if (_addAccountWasOpen = Screen<LoginScreen>() != null)
					JTWindowManager.PopScreen(Screen<LoginScreen>());
				foreach (Account a in accts)
					Accounts.SaveAccount(a, true, true);
				// Every account logs in with the password pw.
				JiveTalkParams.Server.loginAccounts(accts, accts.Select(a => "pw").ToArray());
			});
			AppFixture.WaitFor(() => accts.All(a => a.IsLoggedIn));
			return accts;
		}

		static void LogOut(params Account[] accts)
		{
			foreach (Account a in accts)
			{
				// DoLogout is called only for accounts still logged in. Each account is removed
				// once it is offline.
				if (a.IsLoggedIn)
					AppFixture.Ui(() => BuddyListController.DoLogout(a));
				AppFixture.WaitFor(() => !a.IsLoggedIn);
				AppFixture.Ui(() => Accounts.RemoveAccount(a));
			}
			if (_addAccountWasOpen)
				AppFixture.Ui(() => JTWindowManager.PushScreen(new LoginScreen(true), true));
		}

		static void AddContact(Account a, string user, string group)
		{
			// The contact is added with an empty Name.
			AppFixture.Ui(() => JiveTalkParams.Server.addContact(new Contact(a, user) { Name = "" }, group));
		}

		static void Send(Account from, string to, string text)
		{
			// Sends to the first resource of the buddy as shown in the sender's list; this throws
			// if the buddy isn't shown.
			AppFixture.Ui(() => JiveTalkParams.Server.SendMessage(Shown(from, to).Resources[0], null, text, null));
		}

		static void Regroup(string offline, string grouping)
		{
			AppFixture.Ui(() =>
			{
				Preferences.INSTANCE.SaveOfflineGrouping(offline);
				Preferences.INSTANCE.SaveBuddyGrouping(grouping);
				// The list model is invalidated only after both preferences have been saved.
				List.InvalidateModel();
			});
		}

		static List<object> Rows()
		{
			return AppFixture.Ui(() => Enumerable.Range(0, List.Model.Size).Select(i => List.Model.GetItem(i)).ToList());
		}

		/// <summary>The buddy as the list shows it, or null.</summary>
		static Contact Shown(Account a, string user)
		{
			// Matches by equality with a new Contact for the same account and user. The object
			// returned is the list's own, so it carries the current mode and name.
			return Rows().OfType<Contact>().FirstOrDefault(c => c.Equals(new Contact(a, user)));
		}

		/// <summary>The name of the group whose rows show the buddy, or null.</summary>
		static string GroupOf(Account a, string user)
		{
			// Rows come in display order, so the last header before the buddy's row is its group.
			// For example, rows Pals then blistb give Pals; a buddy above every header gives null.
			GroupNode node = null;
			foreach (object o in Rows())
			{
				if (o is GroupNode) node = (GroupNode)o;
				else if (o.Equals(new Contact(a, user))) return node == null ? null : node.Group.Name;
			}
			return null;
		}

		static Group Header(Func<Group, bool> f)
		{
			return Rows().OfType<GroupNode>().Select(n => n.Group).FirstOrDefault(f);
		}

		static void Select(Func<object, bool> f)
		{
			List<object> rows = Rows();
			// Selects the first matching row and fails the test if no row matches.
			int row = rows.FindIndex(o => f(o));
			Assert.True(row >= 0, "no such row");
			AppFixture.Ui(() => List.View.SetSelectedIndex(row));
		}

		static IEnumerable<MenuItem> Menu(IScreen s)
		{
			return new MenuItem[] { s.LeftSoftKeyMenuItem }.Concat(s.RightSoftKeyMenuItems);
		}

		static string[] MenuTexts(IScreen s)
		{
			return AppFixture.Ui(() => Menu(s).Select(m => m.Text).ToArray());
		}

		static void Click(IScreen s, string text)
		{
			AppFixture.Ui(() => Menu(s).First(m => m.Text == text).PerformClick());
		}

		/// <summary>Clicks the menu item and returns the screen it opened.</summary>
		static T Open<T>(IScreen s, string text) where T : class, IScreen
		{
			Click(s, text);
			// Waits for any open screen of type T; Screen returns the last one found among the
			// open forms.
			AppFixture.WaitFor(() => Screen<T>() != null);
			return Screen<T>();
		}

		static T Screen<T>() where T : class, IScreen
		{
			return AppFixture.Ui(() => Application.OpenForms.OfType<JTWindow>().Select(w => w.Screen).OfType<T>().LastOrDefault());
		}

		static List<Control> All(IScreen s)
		{
			List<Control> all = new List<Control>();
			Action<Control> walk = null;
			// A depth-first walk from the screen's UI component that keeps ComboBox children;
			// Boxes filters those out.
			walk = c => { foreach (Control x in c.Controls) { all.Add(x); walk(x); } };
			walk(s.UIComponent);
			return all;
		}

		/// <summary>Builds the screen at 192 dpi and returns the gap from the service image to the
		/// control of that type on its row.</summary>
		static int Gap<T>(Func<IScreen> make) where T : Control
		{
			return AppFixture.Ui(() =>
			{
				int dpi = DisplayUtils._dpi;
				// The saved dpi is put back in finally, even if building or measuring throws.
				DisplayUtils._dpi = 192;
				try
				{
					IScreen s = make();
					FormImage image = All(s).OfType<FormImage>().Single();
					// The screen must have exactly one FormImage and exactly one T at the same
					// Top; the gap is that control's Left minus the image's Right.
					int gap = All(s).OfType<T>().Single(c => c.Top == image.Top).Left - image.Right;
					// The screen was built only to be measured, so it is disposed before
					// returning.
					s.UIComponent.Dispose();
					return gap;
				}
				finally
				{
					DisplayUtils._dpi = dpi;
				}
			});
		}

		static TextBox[] Boxes(IScreen s)
		{
			return All(s).OfType<TextBox>().Where(t => !(t.Parent is ComboBox)).ToArray();
		}
	}
}
