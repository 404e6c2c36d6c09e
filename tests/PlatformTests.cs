/*
 * Checks the layers under the screens one at a time: device identity and text measuring, the
 * record store and its update queue, buddy icons, images, emoticon scanning, and the packet and
 * socket code. Work on controls or fonts goes through AppFixture.Ui, and effects that land later
 * are polled with AppFixture.WaitFor. The socket tests act as the server through a loopback
 * TcpListener on port 0, so the system picks a free port. Their server side runs on a background
 * thread that ends on IOException.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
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
			// The device ID is expected to be 40 characters long and to match what
			// GetDeviceIDAsString returns for this string.
			Assert.Equal(40, JiveTalkParams.DeviceID.Length);
			Assert.Equal(JiveTalkParams.DeviceID, Prireria.DotNetUtils.Win32.GetDeviceIDAsString("jIVeTaLk"));
			System.Drawing.Size one = AppFixture.Ui(() => DisplayUtils.MeasureString("hello", Fonts.font_buddyListLabel));
			System.Drawing.Size two = AppFixture.Ui(() => DisplayUtils.MeasureString("hello hello", Fonts.font_buddyListLabel));
			// The longer text must measure wider in the same font, while the line height stays the
			// same.
			Assert.True(one.Width > 0 && two.Width > one.Width && two.Height == one.Height);
			// Too narrow for a letter, text shortens to the ellipsis alone.
			Assert.Equal("...", AppFixture.Ui(() => DisplayUtils.GetElipsisText("hello", 1)));
			Assert.Equal("...", AppFixture.Ui(() =>
			{
				// A 1x1 bitmap gives a Graphics to measure with, with no window needed, and 2
				// pixels fit none of the text.
				using (System.Drawing.Bitmap b = new System.Drawing.Bitmap(1, 1))
				using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b))
					return DisplayUtils.GetViewableString(2, Fonts.font_buddyListLabel, "hello", g);
			}));
		}

		[Fact]
		public void RecordsAreStoredUpdatedEncryptedAndDeleted()
		{
			bool added;
			PersistUtils.INSTANCE.SetRecord("PLATFORM", "Key", "one", out added);
			// Keys ignore case, so "key" replaces the record written as "Key", and a read by "KEY"
			// gets "two".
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
			// All 10000 updates share the key "count" and the total must come out exact, so
			// updates under one key are neither merged nor run twice.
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
			// The icon reaches the database later, so the test polls until a read finds it.
			AppFixture.WaitFor(() => BuddyIconStore.LoadBuddyIconFromDB(buddy) != null);
			Assert.Equal("ABC", BuddyIconStore.LoadBuddyIconFromDB(buddy).IconHash);
			// With "ABC" stored, CheckBuddyIcon returns false for "abc" and true for "DEF", so it
			// ignores case and answers true for a different hash.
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
			// The first 29 bytes are not a whole image, and ToAlphaImage must return null for them
			// rather than throw.
			Assert.Null(ImageUtils.ToAlphaImage(png.Take(29).ToArray()));
			// Disposed, an image holds no reference left on the image it wraps.
			IImage wrapped = ImageUtils.LoadImageFromBytes(png);
			new AlphaImage(wrapped).Dispose();
			// GetComInterfaceForObject adds a reference, and Release returns the count left after
			// taking it away; 0 shows the disposed AlphaImage kept none.
			Assert.Equal(0, Marshal.Release(Marshal.GetComInterfaceForObject(wrapped, typeof(IImage))));
		}

		[Fact]
		public void EmoticonsAreFoundLeftToRightWithoutLookAlikes()
		{
			// In this text ":-)" starts at 3 and ":))" at 13, and the second section ends at 16,
			// just after it; the spaced ": )" at 21 yields nothing.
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
						// Only pings get a reply, sent under the request's own packet ID so the
						// caller can pair the two.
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

		[Fact]
		public void SocketCallGetsAReplySentWhileItsRequestIsStillBeingWritten()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			// With 4096-byte buffers on both ends, the sender's reached through the private
			// _socket field, a 1,000,000-character body cannot fit, so the write blocks until the
			// peer reads.
			listener.Server.ReceiveBufferSize = 4096;
			listener.Start();
			SocketConnection conn = new SocketConnection(JiveTalkParams.Server, (IPEndPoint)listener.LocalEndpoint, "token", 0);
			((Socket)typeof(SocketConnection).GetField("_socket", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(conn)).SendBufferSize = 4096;
			Socket peer = listener.AcceptSocket();
			new Thread(() =>
			{
				try
				{
					Packet.readPacketBlocking(peer); // the listen
					byte[] start = Packet.readBlocking(peer, 4);
					// The first 4 bytes end in the header length, high byte first: 0x00 0x1A means
					// 26 header bytes. The ID is the text between the header's first '=' and any
					// next one.
					string header = System.Text.Encoding.UTF8.GetString(Packet.readBlocking(peer, (start[2] << 8) | start[3]));
					// answers from the header, while the long body still fills the socket
					Packet.writePacket(peer, int.Parse(header.Split('=')[1]), new Dictionary<string, string> { { "code", "200" } }, new Dictionary<string, string>(), "reply");
					// After the pause the peer drains the body, whose 4-byte length is in network
					// order, so the blocked write can finish.
					Thread.Sleep(300);
					byte[] length = Packet.readBlocking(peer, 4);
					Packet.readBlocking(peer, IPAddress.NetworkToHostOrder(System.BitConverter.ToInt32(length, 0)));
				}
				catch (IOException) { }
			}) { IsBackground = true }.Start();
			try
			{
				Dictionary<string, string> parameters = new Dictionary<string, string> { { "body", new string('a', 1000000) } };
				Assert.Equal(200, conn.call("ping", parameters).ResponseCode);
			}
			finally
			{
				conn.stop();
				listener.Stop();
			}
		}

		[Fact]
		public void ConnectionPingReadsAReplyInPiecesAndDisconnectsOnAReset()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Connection conn = new Connection();
			System.Reflection.BindingFlags own = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
			typeof(Connection).GetField("serverAddress", own).SetValue(conn, IPAddress.Loopback);
			typeof(Connection).GetField("serverPort", own).SetValue(conn, ((IPEndPoint)listener.LocalEndpoint).Port);
			conn.connect();
			Socket peer = listener.AcceptSocket();
			listener.Stop();
			// A request is an 8-byte head whose int at offset 4, in network order, gives how many
			// body bytes follow.
			System.Action readRequest = () => Packet.readBlocking(peer, IPAddress.NetworkToHostOrder(System.BitConverter.ToInt32(Packet.readBlocking(peer, 8), 4)));
			peer.Send(new byte[] { (byte)'J' });
			// The ping reply arrives in two pieces, 1 byte now and 7 after 300 ms, so ping must
			// read on until all 8 are in.
			new Thread(() => { Thread.Sleep(300); peer.Send(new byte[] { (byte)'T', 0, 0, 0, 0, 0, 0 }); }) { IsBackground = true }.Start();
			conn.ping();
			readRequest();
			// Closing with a zero linger resets the connection, and the second ping must then
			// throw and leave the connection marked down.
			new Thread(() => { readRequest(); peer.LingerState = new LingerOption(true, 0); peer.Close(); }) { IsBackground = true }.Start();
			Assert.Throws<ConnectionException>(() => conn.ping());
			Assert.False(conn.isConnected());
		}

		[Fact]
		public void NonBlockingReadAndWriteFailWhenThePeerResets()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// Each call builds a new connection whose server end is reset at once, and leaves the
			// client end non-blocking.
			System.Func<Socket> reset = () =>
			{
				Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				client.Connect(listener.LocalEndpoint);
				Socket peer = listener.AcceptSocket();
				client.Blocking = false;
				peer.LingerState = new LingerOption(true, 0);
				peer.Close();
				return client;
			};
			Assert.ThrowsAny<SocketException>(() => Packet.readBlocking(reset(), 4));
			Assert.ThrowsAny<SocketException>(() => Packet.writeBlocking(reset(), new byte[4]));
			listener.Stop();
		}
	}
}
