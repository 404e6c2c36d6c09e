using System.Linq;
using System.Windows.Forms;
using Prireria.JiveTalk.Domain;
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
			AppFixture.WaitFor(() => JTWindowManager.TopScreen is LoginScreen);
			Assert.Same(BuddyListController.INSTANCE, AppFixture.Ui(() => JTWindowManager.GetWindow(BuddyListController.INSTANCE).Screen));
		}
	}
}
