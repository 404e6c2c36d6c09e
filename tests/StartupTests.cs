/*
 * Checks what the app shows on start: at the first run the login screen over the buddy list, and
 * with an account saved, the buddy list with that account under its account bar. Both tests sit in
 * the "App" collection, so they never run in parallel with the other tests there.
 */
using System.Linq;
using System.Windows.Forms;
using Prireria.JiveTalk.Domain;
using Prireria.JiveTalk.Persist;
using Prireria.JiveTalk.View;
using Xunit;

namespace JiveTalk.Tests
{
	[Collection("App")]
	public class StartupTests
	{
		[Fact]
		public void FirstStartShowsTheBuddyListWithAddAccountOverIt()
		{
			Assert.IsType<LoginScreen>(AppFixture.FirstScreen);
			Assert.Same(BuddyListController.INSTANCE, AppFixture.Ui(() => JTWindowManager.GetWindow(BuddyListController.INSTANCE).Screen));
		}

		[Fact]
		public void NextStartShowsTheBuddyListWithTheSavedAccount()
		{
			Account a = new Account("gtalk", "startsaved@gmail.com") { Password = "p", IsAutoLogin = false };
			AppFixture.Ui(() => Accounts.SaveAccount(a, true, true));
			// The record the next start loads, and the buddy list shown as Startup.Run shows it.
			Assert.Equal(a.Key, AppFixture.Ui(() => Accounts.FromXml(PersistUtils.INSTANCE.GetRecord("Acct", a.Key).DecryptedString).Key));
			JTWindow w = AppFixture.Ui(() => JTWindowManager.PushScreen(BuddyListController.INSTANCE, false));
			Assert.Same(BuddyListController.INSTANCE, w.Screen);
			Assert.Contains(a, AppFixture.Ui(() => ((AccountBarNode)BuddyListController.INSTANCE.Model.GetItem(0)).Children));
			// Removing the account keeps it out of later tests.
			AppFixture.Ui(() => Accounts.RemoveAccount(a));
		}
	}
}
