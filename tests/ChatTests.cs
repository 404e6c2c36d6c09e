/*
 * Integration tests for chat on a running app, where three accounts signed on to the same server
 * message each other. ChatPair is a class fixture that signs the accounts on once, makes chata and
 * chatb buddies and hands their contacts to the tests. It undoes all of this when the class is
 * done. Each test starts from no open chats, drives the screens through their private handlers,
 * found by reflection, and reads back private state. Work on the app goes through AppFixture.Ui.
 * Waits poll with AppFixture.WaitFor, and modal boxes are raised from a pool task so that
 * AppFixture.Answer can close them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Prireria.JiveTalk;
using Prireria.JiveTalk.Domain;
using Prireria.JiveTalk.View;
using Xunit;

namespace JiveTalk.Tests
{
	/// <summary>
	/// Signs on aim:chata and aim:chatb as each other's buddies and aim:chatc with no buddies (as
	/// Login All does), with the Add Account screen of a first start closed as a user would; at the
	/// end ends every chat, logs the three out, removes them and puts the Add Account screen back.
	/// </summary>
	public class ChatPair : IDisposable
	{
		/// <summary>
		/// A and B are buddies of each other, and C has no buddies; AB is A's entry for chatb and
		/// BA is B's entry for chata.
		/// </summary>
		public Account A, B, C;
		public Contact AB, BA;
		/// <summary>
		/// Whether the Add Account screen was on top at the start, so that Dispose can show it
		/// again.
		/// </summary>
		bool hadLogin;

		public ChatPair()
		{
			// Startup either restores stored accounts or shows the Add Account screen; this waits
			// up to 20000 ms for one of the two.
			AppFixture.WaitFor(() => Accounts.AllAccounts.Count > 0 || JTWindowManager.TopScreen is LoginScreen, 20000);
			AppFixture.Ui(() =>
			{
				// The assignment inside the condition records the screen's presence and closes it
				// in a single step.
				if (hadLogin = JTWindowManager.TopScreen is LoginScreen) JTWindowManager.PopScreen(JTWindowManager.TopScreen);
				Account[] all = { A = new Account("aim", "chata"), B = new Account("aim", "chatb"), C = new Account("aim", "chatc") };
				foreach (Account a in all) { a.Password = "pw"; Accounts.SaveAccount(a, true, true); }
				// Logs the three accounts in together, each with the password that SaveAccount was
				// just given.
				JiveTalkParams.Server.loginAccounts(all, new[] { "pw", "pw", "pw" });
			});
			AppFixture.WaitFor(() => A.IsLoggedIn && B.IsLoggedIn && C.IsLoggedIn);
			AppFixture.Ui(() =>
			{
				JiveTalkParams.Server.addContact(new Contact(A, "chatb") { Name = "" }, "Buddies");
				JiveTalkParams.Server.addContact(new Contact(B, "chata") { Name = "" }, "Buddies");
			});
			// The private group of all buddies is read once, but it is only queried inside UI
			// calls, because the app changes it on the UI thread.
			Group everyone = ChatTests.Field<Group>(BuddyListController.INSTANCE, "_allBuddies");
			AppFixture.WaitFor(() => AppFixture.Ui(() => everyone.Contains(new Contact(A, "chatb")) && everyone.Contains(new Contact(B, "chata"))));
			// getOrCreateBuddy returns the buddy list's own contact objects, and tests open chats
			// on these.
			AppFixture.Ui(() => { AB = BuddyListController.INSTANCE.getOrCreateBuddy(A, "chatb"); BA = BuddyListController.INSTANCE.getOrCreateBuddy(B, "chata"); });
		}

		public void Dispose()
		{
			// The order matters: chats end before logout, and accounts are removed only after all
			// three are confirmed logged out.
			ChatTests.EndAll();
			AppFixture.Ui(() => { foreach (Account a in new[] { A, B, C }) if (a.IsLoggedIn) JiveTalkParams.Server.logoutAccounts(a); });
			AppFixture.WaitFor(() => !A.IsLoggedIn && !B.IsLoggedIn && !C.IsLoggedIn);
			AppFixture.Ui(() =>
			{
				foreach (Account a in new[] { A, B, C }) Accounts.RemoveAccount(a);
				if (hadLogin) JTWindowManager.PushScreen(new LoginScreen(true), true);
			});
		}
	}

	[Collection("App")]
	public class ChatTests : IClassFixture<ChatPair>
	{
		/// <summary>
		/// Reaches private and public instance members; Field adds Static so that it can also read
		/// type-level fields.
		/// </summary>
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
		readonly ChatPair p;

		public ChatTests(ChatPair pair)
		{
			p = pair;
			// xUnit builds a new ChatTests for each test while sharing the one ChatPair, so every
			// test starts with no open conversations.
			EndAll();
		}

		internal static T Field<T>(object o, string name)
		{
			// When o is a Type, the search starts at that type, and GetValue is then used for a
			// static field. Otherwise the search climbs base classes, because GetField does not
			// return private fields declared on a base type.
			for (Type t = o as Type ?? o.GetType(); ; t = t.BaseType)
				if (t.GetField(name, Any | BindingFlags.Static) != null) return (T)t.GetField(name, Any | BindingFlags.Static).GetValue(o);
		}

		static object Call(object o, string name, params object[] args)
		{
			// Picks the first method with this name and argument count. Overloads with equal
			// counts resolve by reflection order, and handlers are invoked directly without a real
			// event.
			return o.GetType().GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args);
		}

		internal static void EndAll()
		{
			AppFixture.Ui(() => { foreach (ConversationController c in ActiveConversations.AllConversations) c.EndChat(); });
		}

		static ChatScreen Screen(ConversationController c) { return Field<ChatScreen>(c, "_view"); }
		static ChatCanvas Canvas(ConversationController c) { return Field<ChatCanvas>(Screen(c), "_chatCanvas"); }
		static TextBox Box(ConversationController c) { return Field<TextBox>(Screen(c), "txtBoxMessage"); }
		static List<ChatMessage> Messages(ConversationController c) { return Canvas(c).Messages; }
		static ConversationController Chat(Contact c) { return ActiveConversations.GetConversation(c); }

		static void Send(ConversationController c, string text)
		{
			Box(c).Text = text;
			// The click handler gets a null sender and null args, as its body here reads only the
			// text box.
			Call(Screen(c), "send_Clicked", null, null);
		}

		/// <summary>Waits until the contact has a conversation whose last message is the given text.</summary>
		static ConversationController Received(Contact from, string text)
		{
			// Both the conversation lookup and the messages are read inside one UI call, so the
			// check sees a consistent state; the conversation may not exist yet on the first
			// polls.
			AppFixture.WaitFor(() => AppFixture.Ui(() => ActiveConversations.HasActiveConversation(from)
				&& Messages(Chat(from)).Count > 0 && Messages(Chat(from)).Last().Message == text));
			return AppFixture.Ui(() => Chat(from));
		}

		static void Show(ConversationController c)
		{
			AppFixture.Ui(() => c.Show());
			Showing(c);
		}

		static void Showing(ConversationController c)
		{
			AppFixture.WaitFor(() => AppFixture.Ui(() => JTWindowManager.TopScreen == Screen(c)));
		}

		static Contact Buddy(Account a, string name)
		{
			return AppFixture.Ui(() => BuddyListController.INSTANCE.getOrCreateBuddy(a, name));
		}

		static void Mouse(Control c, string what, MouseButtons b, int x, int y)
		{
			Call(c, what, new MouseEventArgs(b, 1, x, y, 0));
		}

		/// <summary>Selects the first buddy-list row the condition holds for and presses Delete; the
		/// confirmation is answered with the given result.</summary>
		static void DeleteOnRow(Func<BuddyList, bool> row, string question, DialogResult answer)
		{
			Prireria.JiveTalk.View.ListView view = AppFixture.Ui(() => BuddyListController.INSTANCE.View);
			BuddyList list = Field<BuddyList>(BuddyListController.INSTANCE, "_model");
			AppFixture.Ui(() =>
			{
				int i = 0;
				// Selects rows from index 0 upward until the predicate holds on the model. The
				// assert fails the test instead of running past the last row.
				for (view.SetSelectedIndex(i); !row(list); view.SetSelectedIndex(++i)) Assert.True(i < list.Size);
			});
			// The Delete key opens a modal confirmation that would block the UI call, so the key
			// press is sent from a pool task while this thread answers the box and then waits for
			// the task.
			Task delete = Task.Run(() => AppFixture.Ui(() => Call(view, "OnKeyDown", new KeyEventArgs(Keys.Delete))));
			AppFixture.Answer(question, answer);
			delete.Wait();
		}

		static Form Bubble()
		{
			// The notification bubble is found among the open forms by its type name; it returns
			// null when none is open.
			return AppFixture.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "Bubble"));
		}

		[Fact]
		public void ChatsOpenAndSwitchByTheStripTheArrowsAndDoubleEnter()
		{
			ConversationController ab = AppFixture.Ui(() => Chat(p.AB)), ba = AppFixture.Ui(() => Chat(p.BA));
			Show(ab);
			Show(ba);
			// a tap on ab's cell of the strip in ba's chat
			AppFixture.Ui(() =>
			{
				// Places the tap inside ab's cell of the switch strip at the canvas's right edge.
				// With ab at index 0, x is Width − 2 − 2·CELL_WIDTH + 12, which is 12 px into the
				// cell two widths from the edge; at index 1 it is one width.
				int x = Canvas(ba).Width - 2 - ChatSwitchPanel.CELL_WIDTH * (2 - ActiveConversations.IndexOf(ab)) + 12;
				Mouse(Canvas(ba), "OnMouseDown", MouseButtons.Left, x, 10);
				Mouse(Canvas(ba), "OnMouseUp", MouseButtons.Left, x, 10);
			});
			Showing(ab);
			// Left picks the other chat and Enter goes there; the canvas gets the arrows rather than losing the focus
			AppFixture.Ui(() =>
			{
				System.Windows.Forms.Message left = System.Windows.Forms.Message.Create(IntPtr.Zero, 0x100, (IntPtr)Keys.Left, IntPtr.Zero);
				// PreProcessMessage returns false, so the canvas does not consume the arrow as a
				// dialog key and OnKeyDown gets it.
				Assert.False(Canvas(ab).PreProcessMessage(ref left));
				Call(Canvas(ab), "OnKeyDown", new KeyEventArgs(Keys.Left));
				Call(Canvas(ab), "OnKeyDown", new KeyEventArgs(Keys.Enter));
			});
			Showing(ba);
			// Enter twice on an empty box
			AppFixture.Ui(() =>
			{
				// The two Enter presses on the empty box switch back to ab, as the wait that
				// follows checks.
				Call(Screen(ba), "txtBoxMessage_KeyPress", Box(ba), new KeyPressEventArgs('\r'));
				Call(Screen(ba), "txtBoxMessage_KeyPress", Box(ba), new KeyPressEventArgs('\r'));
			});
			Showing(ab);
		}

		[Fact]
		public void SendIgnoresSpacesDeliversConfirmedAndKeepsTheTextWhenItCannot()
		{
			ConversationController ab = AppFixture.Ui(() => Chat(p.AB));
			// A message of only spaces adds nothing to the chat.
			AppFixture.Ui(() => Send(ab, "   "));
			Assert.Empty(Messages(ab));
			AppFixture.Ui(() => Send(ab, "hello b"));
			Received(p.BA, "hello b");
			// Success means the sender's copy is confirmed, is the last message, and the box has
			// been emptied.
			AppFixture.WaitFor(() => AppFixture.Ui(() => Messages(ab).Last().IsConfirmed && Messages(ab).Last().Message == "hello b" && Box(ab).Text == ""));

			Account off = new Account("aim", "chatoff");
			// The account is stored but never logged in, so sending from it has to fail.
			AppFixture.Ui(() => Accounts.SaveAccount(off, true, false));
			ConversationController offline = AppFixture.Ui(() => Chat(Buddy(off, "chata")));
			// The failure raises a modal box titled "Unable to send", so Send runs on a task while
			// the test thread answers it.
			Task send = Task.Run(() => AppFixture.Ui(() => Send(offline, "still here")));
			AppFixture.WaitFor(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "Unable to send"));
			AppFixture.Answer("Not Logged In", DialogResult.OK);
			send.Wait();
			// A failed send leaves the typed text in the box.
			Assert.Equal("still here", AppFixture.Ui(() => Box(offline).Text));
			// The box is emptied before the chat ends, and the offline account is removed so that
			// later tests don't see it.
			AppFixture.Ui(() => { Box(offline).Text = ""; offline.EndChat(); Accounts.RemoveAccount(off); });
		}

		[Fact]
		public void ReceivedMessagesAreUnreadStyledAndFlaggedAndStrangersBecomeNonBuddies()
		{
			// The chat style is a saved preference, so the old value is kept and put back in
			// finally.
			string style = Preferences.INSTANCE.ChatStyle;
			AppFixture.Ui(() => Preferences.INSTANCE.SaveChatStyle(Preferences.CHAT_STYLE_CLASSIC));
			try
			{
				AppFixture.Ui(() => Send(Chat(p.AB), "ping"));
				ConversationController ba = Received(p.BA, "ping");
				// The new chat on B's side is unread and is the one LastUnviewed points to.
				Assert.True(AppFixture.Ui(() => ba.HasUnViewed && ActiveConversations.LastUnviewed == ba));
				Assert.IsType<ChatMessageClassic>(Messages(ba).Last().Renderer);

				// from someone not on the list, then to him while he is away: kept and shown as offline
				Contact ca = Buddy(p.C, "chata");
				AppFixture.Ui(() => Send(Chat(ca), "stranger here"));
				// A never added chatc, so A's side gets a contact flagged as a non-buddy.
				Contact ac = Received(new Contact(p.A, "chatc"), "stranger here").Contact;
				Assert.True(ac.IsNonBuddy);
				AppFixture.Ui(() => JiveTalkParams.Server.logoutAccounts(p.C));
				AppFixture.WaitFor(() => !p.C.IsLoggedIn);
				// C is logged out when A replies, and the reply reaches C on its next login,
				// marked as an offline message.
				AppFixture.Ui(() => Send(Chat(ac), "later"));
				AppFixture.Ui(() => JiveTalkParams.Server.loginAccounts(new[] { p.C }, new[] { "pw" }));
				Received(ca, "<OFFLINE MSG>: later");

				// to an unknown user: an error message; to an away buddy: his auto-reply
				AppFixture.Ui(() => Send(Chat(Buddy(p.A, "chatnobody")), "anyone?"));
				// Sending to a user the server doesn't know comes back into the same chat as an
				// error message that quotes the body.
				Assert.True(Messages(Received(new Contact(p.A, "chatnobody"), "Error 404, Message Body: \"anyone?\"")).Last().IsErrorMessage);
				// While B is away with a message, A's send gets that message back as an
				// auto-reply; finally sets B available again.
				AppFixture.Ui(() => JiveTalkParams.Server.SetStatus(new List<Account> { p.B }, Mode.AWAY, "at lunch"));
				AppFixture.Ui(() => Send(Chat(p.AB), "lunch?"));
				Received(p.AB, "<AUTO-REPLY>: at lunch");
			}
			finally
			{
				AppFixture.Ui(() => Preferences.INSTANCE.SaveChatStyle(style));
				AppFixture.Ui(() => JiveTalkParams.Server.SetStatus(new List<Account> { p.B }, Mode.AVAILABLE, null));
			}
		}

		[Fact]
		public void ChatsClearCloseAndEndWithTheirConfirmations()
		{
			ConversationController ab = AppFixture.Ui(() => Chat(p.AB));
			AppFixture.Ui(() => Send(ab, "one"));
			ConversationController ba = Received(p.BA, "one");
			// Clear Chat empties it, and an empty chat ends when closed
			Show(ab);
			AppFixture.Ui(() => Call(Screen(ab), "clear_Clicked", null, null));
			Assert.Empty(Messages(ab));
			AppFixture.Ui(() => Call(Screen(ab), "close_Clicked", null, null));
			AppFixture.WaitFor(() => AppFixture.Ui(() => !ActiveConversations.HasActiveConversation(p.AB)));
			// a chat with messages stays when closed; Delete on its buddy ends it after Yes, and it is no longer unread
			Show(ba);
			AppFixture.Ui(() => Call(Screen(ba), "close_Clicked", null, null));
			// Answering No keeps the chat open.
			DeleteOnRow(l => p.BA.Equals(l.SelectedBuddy), "end the chat with chata", DialogResult.No);
			Assert.True(AppFixture.Ui(() => ActiveConversations.HasActiveConversation(p.BA)));
			AppFixture.Ui(() => Send(Chat(p.AB), "two"));
			Received(p.BA, "two");
			DeleteOnRow(l => p.BA.Equals(l.SelectedBuddy), "end the chat with chata", DialogResult.Yes);
			// Ending the chat also clears it as the last unread one.
			Assert.True(AppFixture.Ui(() => !ActiveConversations.HasActiveConversation(p.BA) && ActiveConversations.LastUnviewed == null));
			// Delete on the chats group ends them all after Yes
			AppFixture.Ui(() => Send(Chat(p.AB), "three"));
			Received(p.BA, "three");
			// The conversation group's row ends every chat at once.
			DeleteOnRow(l => l.SelectedGroup != null && l.SelectedGroup.IsConversationGroup, "end all chats", DialogResult.Yes);
			Assert.True(AppFixture.Ui(() => ActiveConversations.IsEmpty));
		}

		[Fact]
		public void PickedEmoticonGoesInTheBoxAndCodesAreDrawnAsImages()
		{
			ConversationController ab = AppFixture.Ui(() => Chat(p.AB));
			Show(ab);
			AppFixture.Ui(() => Call(Screen(ab), "emoticons_Clicked", null, null));
			AppFixture.WaitFor(() => AppFixture.Ui(() => JTWindowManager.TopScreen is EmoticonPicker));
			EmoticonPicker picker = AppFixture.Ui(() => (EmoticonPicker)JTWindowManager.TopScreen);
			// The expected text is the first visible emoticon of the pack, sorted by name, and the
			// tap below is meant to hit this one.
			string first = Emoticons.GetEmoticonPack("aim").EmoticonsArray.Where(e => !e.Hidden).OrderBy(e => e.Name, Comparer<string>.Create((x, y) => x.CompareTo(y))).First().Text;
			AppFixture.Ui(() =>
			{
				// a mouse passing over it first, then a tap on the first cell
				Mouse(picker, "OnMouseMove", MouseButtons.None, 200, 250);
				Mouse(picker, "OnMouseMove", MouseButtons.None, 36, 33);
				Mouse(picker, "OnMouseDown", MouseButtons.Left, 36, 33);
				Mouse(picker, "OnMouseUp", MouseButtons.Left, 36, 33);
			});
			Showing(ab);
			Assert.Equal(first, AppFixture.Ui(() => Box(ab).Text));
			AppFixture.Ui(() => Send(ab, "hi " + first));
			// portraitLines is the renderer's private list of laid-out lines. An image item among
			// them shows that the emoticon code was drawn as a picture.
			List<ChatMessageLine> lines = AppFixture.Ui(() => Field<List<ChatMessageLine>>(Messages(ab).Last().Renderer, "portraitLines"));
			Assert.Contains(lines.SelectMany(l => l.Items), i => i is ChatMessageImage);

			// with every emoticon of the pack the picker scrolls just far enough to show its last row
			bool service = Preferences.INSTANCE.IsChatUseServiceEmoticons;
			// The service-emoticon preference is turned off so that the picker lists the full
			// pack, and finally restores it.
			AppFixture.Ui(() => Preferences.INSTANCE.SaveChatUseServiceEmoticons(false));
			try
			{
				// The mask bitmap is a static field of the cell type, and it is captured before a
				// new picker builds its cells.
				System.Drawing.Bitmap mask = AppFixture.Ui(() => Field<System.Drawing.Bitmap>(typeof(EmoticonEntry), "maskCellImage"));
				EmoticonPicker all = AppFixture.Ui(() => new EmoticonPicker(p.AB, Screen(ab)));
				int bottom = AppFixture.Ui(() => Field<List<EmoticonEntry>>(all, "entries").Last().Bottom);
				// The scroll height is the larger of the screen's working-area height and the last
				// cell's bottom plus MARGIN. For example, a bottom of 900 with the working area at
				// 600 gives 900 + MARGIN.
				Assert.Equal(Math.Max(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height, bottom + EmoticonPicker.MARGIN), all.TotalClientHeight);
				// its cells free the mask the earlier picker's cells made
				Assert.Throws<ArgumentException>(() => mask.Width);
				// a resize builds the cells again, with the same scroll range
				List<EmoticonEntry> cells = AppFixture.Ui(() => Field<List<EmoticonEntry>>(all, "entries"));
				AppFixture.Ui(() => all.Height = 100);
				// A new list object shows that the resize rebuilt the cells instead of reusing
				// them.
				Assert.NotSame(cells, AppFixture.Ui(() => Field<List<EmoticonEntry>>(all, "entries")));
				Assert.Equal(Math.Max(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height, bottom + EmoticonPicker.MARGIN), all.TotalClientHeight);
			}
			finally
			{
				AppFixture.Ui(() => Preferences.INSTANCE.SaveChatUseServiceEmoticons(service));
			}
		}

		[Fact]
		public void LongWordsWrapWithoutLosingACharacterAndLinksOpenOnTheDesktop()
		{
			// This is a 63-character word with no spaces (30 w, 30 m, then "end"), so the wrap has
			// to cut inside it.
			string word = new string('w', 30) + new string('m', 30) + "end";
			ConversationController ba = AppFixture.Ui(() => Chat(p.BA));
			AppFixture.Ui(() => Send(ba, "see www.example.com/x " + word));
			ConversationController ab = Received(p.AB, "see www.example.com/x " + word);
			List<ChatMessageLine> lines = AppFixture.Ui(() => Field<List<ChatMessageLine>>(Messages(ab).Last().Renderer, "portraitLines"));
			Assert.True(lines.Count > 2);
			// Joining the text of every item on every line gives back the full message, so the
			// cuts dropped no character.
			Assert.Equal("see www.example.com/x " + word, string.Concat(lines.SelectMany(l => l.Items).Select(i => (string)i.Item)));
			// the forced wrap keeps a cut that falls just before a space at the space
			string text = "ab cd " + word;
			// Finds the smallest width from 1 to 300 at which exactly 5 characters fit. These are
			// "ab cd", which ends just before the space, and GetCharsOnFirstLine must agree at
			// that width.
			int width = Enumerable.Range(1, 300).First(w => AppFixture.Ui(() => DisplayUtils.GetCharsForWidth(text, w)) == 5);
			Assert.Equal(5, AppFixture.Ui(() => DisplayUtils.GetCharsOnFirstLine(text, width)));

			// a tap on the link hands it to xdg-open
			string bin = Path.Combine(Path.GetTempPath(), "chattests-bin"), opened = Path.Combine(bin, "opened");
			Directory.CreateDirectory(bin);
			// Deletes any result from an earlier run, so the wait below can only pass on a fresh
			// write.
			File.Delete(opened);
			File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > " + opened + "\n");
			System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
			string path = Environment.GetEnvironmentVariable("PATH");
			Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
			try
			{
				Show(ab);
				AppFixture.Ui(() =>
				{
					ChatCanvas canvas = Canvas(ab);
					// Refresh lays out the messages, so the link rectangles and offsets read below
					// are current.
					canvas.Refresh();
					ChatMessageRenderer r = Messages(ab).Last().Renderer;
					ChatMessageLink link = r.Links.First();
					int y = r.GetYTop(true) + link.MessageTopOffset + 2, total = Field<int>(canvas, "_totalClientHeight");
					// Turns the message position into canvas coordinates. Taller content is
					// scrolled, so ClientYTop is subtracted; shorter content is shifted by Height
					// − total, as the canvas places it against the bottom.
					y = total > Field<int>(canvas, "_visibleClientHeight") ? y - canvas.ClientYTop : y + canvas.Height - total;
					Mouse(canvas, "OnMouseDown", MouseButtons.Left, link.Rect.X + 2, y);
					Mouse(canvas, "OnMouseUp", MouseButtons.Left, link.Rect.X + 2, y);
				});
				// The link had no scheme in the text, and it reaches the launcher with an http
				// scheme added.
				AppFixture.WaitFor(() => File.Exists(opened) && File.ReadAllText(opened) == "http://www.example.com/x\n");
			}
			finally
			{
				// PATH is restored even when the tap or the wait fails.
				Environment.SetEnvironmentVariable("PATH", path);
			}
		}

		[Fact]
		public void NewMessagesShowTheBubbleWhoseViewOpensTheChatAndWhichGoesWhenAllIsRead()
		{
			// The bubble's first label holds its message text.
			Func<Form, string> text = f => f.Controls.OfType<Label>().First().Text;
			Action<string> press = key => AppFixture.Ui(() => Bubble().Controls.OfType<Button>().First(b => b.Text == key).PerformClick());
			AppFixture.Ui(() => Send(Chat(p.BA), "knock knock"));
			ConversationController ab = Received(p.AB, "knock knock");
			// A single sender is shown by name, followed by a non-breaking space and the message.
			AppFixture.WaitFor(() => Bubble() != null && AppFixture.Ui(() => Bubble().Visible && text(Bubble()) == "PrireriaIM\nchatb:\u00a0knock knock"));
			AppFixture.Ui(() => Send(Chat(Buddy(p.C, "chata")), "me too"));
			ConversationController ac = Received(new Contact(p.A, "chatc"), "me too");
			// With a second sender, the bubble switches to a count of buddies.
			AppFixture.WaitFor(() => AppFixture.Ui(() => text(Bubble()) == "PrireriaIM\nYou have new messages from 2 buddies."));
			// View opens the chat with the latest news
			press("View");
			// View opens the chat that received a message most recently, which is C's, and hides
			// the bubble.
			Showing(ac);
			Assert.False(AppFixture.Ui(() => Bubble().Visible));
			AppFixture.Ui(() => Send(Chat(p.BA), "again"));
			Received(p.AB, "again");
			AppFixture.WaitFor(() => AppFixture.Ui(() => Bubble().Visible && text(Bubble()) == "PrireriaIM\nchatb:\u00a0again"));
			press("Dismiss");
			Assert.False(AppFixture.Ui(() => Bubble().Visible));
			// reading the last unread chat takes the bubble away
			Show(ab);
			// Once the last unread chat is read, the bubble form is closed and no longer among the
			// open forms.
			AppFixture.WaitFor(() => Bubble() == null);
		}
	}
}
