using Prireria.JiveTalk;
using Xunit;

namespace JiveTalk.Tests
{
	public class UtilsTests
	{
		[Fact]
		public void EncryptedTextDecryptsBackAndIsNotPlain()
		{
			byte[] cipher = Utils.encryptText("call=signon&user0=alice");
			Assert.NotEqual("call=signon&user0=alice", System.Text.Encoding.UTF8.GetString(cipher));
			Assert.Equal("call=signon&user0=alice", Utils.decryptText(cipher));
		}

		[Fact]
		public void UrlEncodeKeepsSafeCharactersAndEscapesTheRest()
		{
			Assert.Equal("a-b_c.d*e+%26%3D%C3%A9", Utils.urlEncode("a-b_c.d*e &=\u00e9"));
		}

		[Fact]
		public void ConnectedTimeStopsAtDisconnect()
		{
			Prireria.JiveTalk.Network.DataCounter.LogConnected();
			Prireria.JiveTalk.Network.DataCounter.LogDisconnected();
			int total = Prireria.JiveTalk.Network.DataCounter.TotalConnectedTicks;
			int start = System.Environment.TickCount;
			JiveTalk.Tests.AppFixture.WaitFor(() => System.Environment.TickCount - start > 300);
			Assert.Equal(total, Prireria.JiveTalk.Network.DataCounter.TotalConnectedTicks);
		}
	}
}
