using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Prireria.DotNetUtils;
using Prireria.JiveTalk;
using Prireria.JiveTalk.Domain;
using Prireria.JiveTalk.Network;
using Prireria.JiveTalk.Persist;
using Prireria.JiveTalk.View;
using Xunit;

namespace JiveTalk.Tests
{
	/// <summary>The device, storage, image and network layers the jobs rest on.</summary>
	[Collection("App")]
	public class PlatformTests
	{
		[Fact]
		public void DeviceAnswersAsThisMachine()
		{
			Assert.True(Server.IsCoverageAvailable);
			Assert.Equal(40, JiveTalkParams.DeviceID.Length);
			Assert.Equal(JiveTalkParams.DeviceID, Prireria.DotNetUtils.Win32.GetDeviceIDAsString("jIVeTaLk"));
			System.Drawing.Size one = AppFixture.Ui(() => DisplayUtils.MeasureString("hello", Fonts.font_buddyListLabel));
			System.Drawing.Size two = AppFixture.Ui(() => DisplayUtils.MeasureString("hello hello", Fonts.font_buddyListLabel));
			Assert.True(one.Width > 0 && two.Width > one.Width && two.Height == one.Height);
		}

		[Fact]
		public void RecordsAreStoredUpdatedEncryptedAndDeleted()
		{
			bool added;
			PersistUtils.INSTANCE.SetRecord("PLATFORM", "Key", "one", out added);
			PersistUtils.INSTANCE.SetRecord("PLATFORM", "key", "two", out added);
			Assert.Equal("two", PersistUtils.INSTANCE.GetRecord("PLATFORM", "KEY").ValueAsString);
			PersistUtils.INSTANCE.SetRecordEncrypted("PLATFORM", "secret", "hidden", out added);
			Prireria.JiveTalk.Persist.Record secret = PersistUtils.INSTANCE.LoadAllRecords("PLATFORM").Single(r => r.Key == "secret");
			Assert.DoesNotContain("hidden", System.Text.Encoding.UTF8.GetString(secret.Value));
			Assert.Equal("hidden", secret.DecryptedString);
			Assert.True(PersistUtils.INSTANCE.DeleteRecord("PLATFORM", "key"));
			Assert.Null(PersistUtils.INSTANCE.GetRecord("PLATFORM", "key"));
			Assert.False(PersistUtils.INSTANCE.DeleteRecord("PLATFORM", "key"));
		}

		[Fact]
		public void UpdatesQueuedFromTwoThreadsEachRunOnce()
		{
			int runs = 0;
			ThreadStart queue = () => { for (int i = 0; i < 5000; i++) PersistUtils.QueueUpdate(() => Interlocked.Increment(ref runs), "count"); };
			Thread other = new Thread(queue);
			other.Start();
			queue();
			other.Join();
			AppFixture.WaitFor(() => runs == 10000);
		}

		[Fact]
		public void BuddyIconIsSavedAndReadBackFromTheDatabase()
		{
			Contact buddy = new Contact(new Account("aim", "platformowner"), "platformbuddy");
			byte[] png = File.ReadAllBytes(Path.Combine(AppFixture.Dir, "../../../../src/img/barbkg.png"));
			BuddyIconStore.SetBuddyIcon(buddy, "ABC", png);
			AppFixture.WaitFor(() => BuddyIconStore.LoadBuddyIconFromDB(buddy) != null);
			Assert.Equal("ABC", BuddyIconStore.LoadBuddyIconFromDB(buddy).IconHash);
			Assert.False(BuddyIconStore.CheckBuddyIcon(buddy, "abc"));
			Assert.True(BuddyIconStore.CheckBuddyIcon(buddy, "DEF"));
		}

		[Fact]
		public void ImagesLoadByNameAndFromBytes()
		{
			AlphaImage online = ImageSet.GetAlphaImage("online");
			Assert.Equal(16, online.Width);
			byte[] png = File.ReadAllBytes(Path.Combine(AppFixture.Dir, "../../../../src/img/barbkg.png"));
			Assert.Equal(40, ImageUtils.ToAlphaImage(png).Height);
			Assert.Null(ImageUtils.ToAlphaImage(png.Take(29).ToArray()));
		}

		[Fact]
		public void EmoticonsAreFoundLeftToRightWithoutLookAlikes()
		{
			EmoticonSection[] found = Emoticons.scanForEmoticons("hi :-) there :)) and : ) ok", "msn");
			Assert.Equal(new[] { 3, 13 }, found.Select(s => s.StartIndex));
			Assert.Equal(16, found[1].EndIndex);
		}

		[Fact]
		public void SocketCallGetsItsReplyOrTimesOut()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			SocketConnection conn = new SocketConnection(JiveTalkParams.Server, (IPEndPoint)listener.LocalEndpoint, "token", 0);
			Socket peer = listener.AcceptSocket();
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						Packet p = Packet.readPacketBlocking(peer);
						Thread.Sleep(100); // the client registers for the reply after writing the call
						if (p.RawXml.Contains("call=ping"))
							Packet.writePacket(peer, p.ID, new Dictionary<string, string> { { "code", "200" } }, new Dictionary<string, string>(), "reply");
					}
				}
				catch (IOException) { }
			}) { IsBackground = true }.Start();
			try
			{
				Assert.Equal(200, conn.call("ping", null).ResponseCode);
				Assert.Null(new ResponsePacketCollector(999, conn).waitForPacket(300));
			}
			finally
			{
				conn.stop();
				listener.Stop();
			}
		}
	}
}
