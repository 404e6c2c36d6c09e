/*
 * Checks small helpers on their own: text encryption round trips, URL encoding, XML escaping and
 * the connected-time counter.
 */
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
			Assert.Equal(System.Text.Encoding.UTF8.GetBytes("abc"), Utils.decryptBytes(Utils.encryptText("abc")));
		}

		[Fact]
		public void UrlEncodeKeepsSafeCharactersAndEscapesTheRest()
		{
			// '-', '_', '.' and '*' stay, a space becomes '+', and '&' and '=' are escaped. é
			// becomes UTF-8 C3 A9 unless Latin-1 is given, where it is E9.
			Assert.Equal("a-b_c.d*e+%26%3D%C3%A9", Utils.urlEncode("a-b_c.d*e &=\u00e9"));
			Assert.Equal("a%E9", Utils.urlEncode("a\u00e9", System.Text.Encoding.GetEncoding("iso-8859-1")));
			// A character outside the BMP becomes its four UTF-8 bytes, not two escaped
			// surrogates.
			Assert.Equal("a%F0%9F%98%80", Utils.urlEncode("a\U0001F600"));
		}

		[Fact]
		public void EscapeForXmlKeepsThreeDigitReferences()
		{
			Assert.Equal("ab&#123;&lt;", TextUtil.EscapeForXML("ab&#123;<"));
		}

		[Fact]
		public void ConnectedTimeStopsAtDisconnect()
		{
			Prireria.JiveTalk.Network.DataCounter.LogConnected();
			Prireria.JiveTalk.Network.DataCounter.LogDisconnected();
			// After the disconnect the total must not grow over the next 300 ms.
			int total = Prireria.JiveTalk.Network.DataCounter.TotalConnectedTicks;
			int start = System.Environment.TickCount;
			JiveTalk.Tests.AppFixture.WaitFor(() => System.Environment.TickCount - start > 300);
			Assert.Equal(total, Prireria.JiveTalk.Network.DataCounter.TotalConnectedTicks);
		}
	}
}
