// Stands in for the client's IM gateway and licence server: HTTP sign-on,
// licence and ping calls, the session socket and the version file, on 127.0.0.1 only. It keeps
// accounts, buddy lists, presence and messages in memory and refuses every licence request.
// mono server.exe --http PORT --socket PORT [--icons DIR] [--version X.Y.Z.W]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Prireria.JiveTalk.Stubs
{
	class Buddy
	{
		public string Name, Nick, Group = "";
		public bool Blocked;
	}

	class Acct
	{
		public string Key, Svc, User, Pwd, Mode = "offline", Msg;
		public Session Sess;
		public List<Buddy> Buddies = new List<Buddy>();
		public List<string> Offline = new List<string>();
	}

	class Session
	{
		public string Token;
		public bool Plain;
		public int Timeout, Last, ListenReq;
		public List<Acct> Accts = new List<Acct>();
		public List<string> Events = new List<string>();
		public Socket Listener;
		public DateTime ListenAt, Seen = DateTime.Now;
	}

	static class Gateway
	{
		const string Ok = "<body callResult=\"success\"></body>";
		static readonly object L = new object();
		static Dictionary<string, Acct> accts = new Dictionary<string, Acct>();
		static Dictionary<string, Session> sessions = new Dictionary<string, Session>();
		static string socketPort, icons, version;

		static void Main(string[] args)
		{
			Dictionary<string, string> o = new Dictionary<string, string>();
			for (int i = 0; i + 1 < args.Length; i += 2)
				o[args[i]] = args[i + 1];
			socketPort = o["--socket"];
			o.TryGetValue("--icons", out icons);
			o.TryGetValue("--version", out version);
			TcpListener tcp = new TcpListener(IPAddress.Loopback, int.Parse(socketPort));
			tcp.Start();
			HttpListener http = new HttpListener();
			http.Prefixes.Add("http://127.0.0.1:" + o["--http"] + "/");
			http.Start();
			new Thread(delegate()
			{
				while (true)
				{
					Socket s = tcp.AcceptSocket();
					new Thread(delegate() { Serve(s); }) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
			new Thread(Tick) { IsBackground = true }.Start();
			Console.WriteLine("gateway: http 127.0.0.1:" + o["--http"] + ", socket 127.0.0.1:" + socketPort);
			while (true)
			{
				HttpListenerContext c = http.GetContext();
				ThreadPool.QueueUserWorkItem(delegate { Http(c); });
			}
		}

		// POST: an encrypted call (signon, license, ping); GET: the version file.
		static void Http(HttpListenerContext c)
		{
			HttpListenerResponse r = c.Response;
			try
			{
				byte[] b = null;
				if (c.Request.HttpMethod != "POST")
				{
					if (version == null)
						r.StatusCode = 404;
					else
						b = Encoding.UTF8.GetBytes(version);
				}
				else
				{
					MemoryStream ms = new MemoryStream();
					c.Request.InputStream.CopyTo(ms);
					Dictionary<string, string> p = Params(Utils.decryptText(ms.ToArray()));
					string call = Get(p, "call"), xml;
					Console.WriteLine("http " + call);
					lock (L)
					{
						if (call == "signon")
							xml = SignOn(null, p);
						else if (call == "license")
							xml = "<body callResult=\"invalidKey\" reason=\"This server gives no licence keys\"></body>";
						else
							xml = call == "ping" ? Ok : Err("Unknown call: " + call);
						Flush();
					}
					bool plain = Get(p, "noencrypt") == "true";
					if (plain)
						r.AddHeader("pl", "t");
					b = plain ? Encoding.UTF8.GetBytes(xml) : Utils.encryptText(xml);
				}
				if (b != null)
				{
					r.ContentLength64 = b.Length;
					r.OutputStream.Write(b, 0, b.Length);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				r.StatusCode = 500;
			}
			r.Close();
		}

		// One session socket: frames are "JT", u16 header length, header, s32 body length, body.
		static void Serve(Socket s)
		{
			try
			{
				while (Encoding.ASCII.GetString(Read(s, 2)) == "JT")
				{
					byte[] n = Read(s, 2);
					Dictionary<string, string> h = Params(Encoding.UTF8.GetString(Read(s, n[0] << 8 | n[1])));
					n = Read(s, 4);
					Handle(s, int.Parse(h["reqid"]), Params(Utils.decryptText(Read(s, n[0] << 24 | n[1] << 16 | n[2] << 8 | n[3]))));
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("socket closed: " + e.Message);
			}
			s.Close();
		}

		static byte[] Read(Socket s, int len)
		{
			byte[] b = new byte[len];
			for (int i = 0, r; i < len; i += r)
				if ((r = s.Receive(b, i, len - i, SocketFlags.None)) == 0)
					throw new IOException("end of stream");
			return b;
		}

		static void Send(Socket s, int reqid, string head, string xml, bool plain)
		{
			byte[] b = plain ? Encoding.UTF8.GetBytes(xml) : Utils.encryptText(xml);
			byte[] h = Encoding.UTF8.GetBytes("reqid=" + reqid + "&code=" + head + (plain ? "&pl=t" : ""));
			MemoryStream ms = new MemoryStream();
			ms.Write(new byte[] { (byte)'J', (byte)'T', (byte)(h.Length >> 8), (byte)h.Length }, 0, 4);
			ms.Write(h, 0, h.Length);
			ms.Write(new byte[] { (byte)(b.Length >> 24), (byte)(b.Length >> 16), (byte)(b.Length >> 8), (byte)b.Length }, 0, 4);
			ms.Write(b, 0, b.Length);
			try
			{
				s.Send(ms.ToArray());
			}
			catch (Exception e)
			{
				Console.WriteLine("send failed: " + e.Message);
			}
		}

		static void Handle(Socket s, int reqid, Dictionary<string, string> p)
		{
			string call = Get(p, "call");
			Session ss;
			lock (L)
			{
				sessions.TryGetValue(Get(p, "token") ?? "", out ss);
				if (ss == null)
				{
					Send(s, reqid, "401&codemsg=Not signed on", "", true);
					return;
				}
				ss.Seen = DateTime.Now;
				if (call == "listen")
				{
					// Events up to lastStanza have arrived; the rest wait for this, the newest listen.
					int done = int.Parse(Get(p, "lastStanza") ?? "0") - (ss.Last - ss.Events.Count);
					ss.Events.RemoveRange(0, Math.Max(0, Math.Min(done, ss.Events.Count)));
					ss.Listener = s;
					ss.ListenReq = reqid;
					ss.ListenAt = DateTime.Now;
					Flush();
					return;
				}
			}
			// The events a call makes follow its reply.
			lock (L)
			{
				Console.WriteLine(call + " " + Get(p, "account"));
				Send(s, reqid, "200", Call(ss, call, p), ss.Plain);
				Flush();
			}
		}

		static string Call(Session ss, string call, Dictionary<string, string> p)
		{
			if (call == "signon")
				return SignOn(ss, p);
			if (call == "ping")
				return Ok;
			string key = Get(p, "account");
			if (call == "setstatus")
			{
				foreach (Acct x in ss.Accts)
				{
					if (key != null && !key.Split('|').Contains(x.Key))
						continue;
					x.Mode = Get(p, "mode") ?? x.Mode;
					x.Msg = Get(p, "message");
					Push(x, S(x));
					Notify(x);
				}
				return Ok;
			}
			if (call == "disconnect")
			{
				StringBuilder sb = new StringBuilder();
				foreach (Acct x in ss.Accts.ToList())
				{
					if (Get(p, "all") != "true" && x.Key != key)
						continue;
					sb.Append("<cn a=" + Q(x.Key) + " t=\"disconnected\"></cn>");
					SignOff(x);
				}
				return "<body callResult=\"success\">" + sb + "</body>";
			}
			Acct a = ss.Accts.Find(x => x.Key == key);
			if (a == null)
				return Err("Account not signed on: " + key);
			string c = Get(p, "contact");
			Buddy b = a.Buddies.Find(x => x.Name == c);
			if (call == "sendmessage")
				Deliver(a, Get(p, "to").Split('/')[0], Get(p, "body"));
			else if (call == "requestbuddyicon")
			{
				string bn = Get(p, "buddy");
				byte[] d = Icon(bn == null ? a : Find(a, bn));
				if (d != null)
					Push(a, "<bi a=" + Q(a.Key) + (bn == null ? "" : " c=" + Q(bn)) + " h=" + Q(Hash(d)) + " d=" + Q(Convert.ToBase64String(d)) + "></bi>");
			}
			else if (call == "addcontact")
			{
				if (b == null)
					a.Buddies.Add(b = new Buddy { Name = c });
				b.Nick = Get(p, "nickname");
				b.Group = Get(p, "group") ?? "";
				Push(a, C(a, b));
			}
			else if (b == null)
				return Err(call.EndsWith("contact") ? "Not a buddy: " + c : "Unknown call: " + call);
			else if (call == "removecontact")
			{
				a.Buddies.Remove(b);
				Push(a, "<ce a=" + Q(a.Key) + " c=" + Q(c) + " t=\"removed\"></ce>");
			}
			else
			{
				if (call == "editcontact")
					b.Nick = Get(p, "nickname");
				else if (call == "movecontact")
					b.Group = Get(p, "to") ?? "";
				else if (call == "blockcontact" || call == "unblockcontact")
					b.Blocked = call == "blockcontact";
				else
					return Err("Unknown call: " + call);
				Push(a, C(a, b));
			}
			return Ok;
		}

		// The first sign-on of service:user registers it with its password; later ones must match.
		static string SignOn(Session ss, Dictionary<string, string> p)
		{
			StringBuilder sb = new StringBuilder();
			List<Acct> ok = new List<Acct>();
			for (int i = 0; i < int.Parse(Get(p, "accounts") ?? "0"); i++)
			{
				string svc = Get(p, "service" + i), user = Get(p, "user" + i), pwd = Get(p, "password" + i) ?? "", key = svc + ":" + user, mode = Get(p, "mode" + i);
				Acct a;
				if (!accts.TryGetValue(key, out a))
					accts[key] = a = new Acct { Key = key, Svc = svc, User = user, Pwd = pwd };
				// A refused AIM sign-on carries the error id the client turns into its AOL message.
				if (a.Pwd != pwd)
				{
					sb.Append("<account error=\"true\" msg=\"" + (svc == "aim" ? "aim.signon.exception" : "Incorrect password for " + X(key)) + "\">" + X(key) + "</account>");
					continue;
				}
				sb.Append("<account>" + X(key) + "</account>");
				a.Mode = mode == null || mode == "offline" ? "available" : mode;
				a.Msg = Get(p, "msg" + i);
				ok.Add(a);
			}
			if (ss == null && ok.Count > 0)
			{
				ss = new Session { Token = Guid.NewGuid().ToString("N"), Plain = Get(p, "noencrypt") == "true", Timeout = int.Parse(Get(p, "timeout") ?? "1200") };
				sessions[ss.Token] = ss;
				sb.Insert(0, "<sessionToken socketUrl=\"socket://127.0.0.1:" + socketPort + "\" directUrl=\"\" startingStanzaId=\"0\">" + ss.Token + "</sessionToken>");
			}
			foreach (Acct a in ok)
			{
				if (a.Sess != ss)
				{
					if (a.Sess != null)
					{
						Push(a, "<cn a=" + Q(a.Key) + " e=\"true\" t=\"disconnected\">Signed on from another place</cn>");
						a.Sess.Accts.Remove(a);
					}
					a.Sess = ss;
					ss.Accts.Add(a);
				}
				foreach (Buddy b in a.Buddies)
					Push(a, C(a, b));
				Push(a, S(a));
				byte[] d = Icon(a);
				if (d != null)
					Push(a, "<bi a=" + Q(a.Key) + " h=" + Q(Hash(d)) + "></bi>");
				foreach (string m in a.Offline)
					Push(a, m);
				a.Offline.Clear();
				Notify(a);
			}
			return "<body callResult=\"success\">" + sb + "</body>";
		}

		static void SignOff(Acct a)
		{
			a.Sess.Accts.Remove(a);
			a.Sess = null;
			a.Mode = "offline";
			Notify(a);
		}

		// A message to a signed-on account is pushed, to a known one kept for its next sign-on; an
		// account away with a status message answers with it as an auto-reply.
		static void Deliver(Acct from, string to, string body)
		{
			Acct t = Find(from, to);
			string ts = " ts=\"" + Utils.systemTimeInMillis() + "\"";
			if (t == null)
			{
				Push(from, "<m a=" + Q(from.Key) + " f=" + Q(to) + " to=" + Q(from.User) + ts + " mec=\"404\" mem=\"No such user: " + X(to) + "\">" + X(body) + "</m>");
				return;
			}
			Buddy fb = t.Buddies.Find(x => Find(t, x.Name) == from);
			if (fb != null && fb.Blocked)
				return;
			string m = "<m a=" + Q(t.Key) + " f=" + Q(fb != null ? fb.Name : from.User) + " to=" + Q(t.User) + ts;
			if (t.Sess == null)
				t.Offline.Add(m + " mo=\"true\">" + X(body) + "</m>");
			else
			{
				Push(t, m + ">" + X(body) + "</m>");
				if (t.Mode == "away" && !string.IsNullOrEmpty(t.Msg))
					Push(from, "<m a=" + Q(from.Key) + " f=" + Q(to) + " to=" + Q(from.User) + ts + " ma=\"true\">" + X(t.Msg) + "</m>");
			}
		}

		// A buddy name means the account of the owner's service with that user, else any with it.
		static Acct Find(Acct owner, string name)
		{
			Acct t;
			if (accts.TryGetValue(name.Contains(":") ? name : owner.Svc + ":" + name, out t))
				return t;
			return accts.Values.FirstOrDefault(x => x.User == name);
		}

		// Tells every signed-on account that has a as a buddy its presence.
		static void Notify(Acct a)
		{
			foreach (Acct x in accts.Values)
				if (x.Sess != null)
					foreach (Buddy b in x.Buddies)
						if (Find(x, b.Name) == a)
							Push(x, C(x, b));
		}

		static string C(Acct a, Buddy b)
		{
			Acct t = Find(a, b.Name);
			byte[] d = Icon(t);
			bool on = t != null && t.Sess != null && t.Mode != "invisible" && t.Mode != "offline";
			return "<c a=" + Q(a.Key) + " u=" + Q(b.Name) + " sp=\"both\" n=" + Q(b.Nick) + " o=\"" + (on ? "true" : "false") + "\" blk=\"" + (b.Blocked ? "true" : "false") + "\""
				+ (d == null ? "" : " x_buddyIconHash=" + Q(Hash(d))) + ">"
				+ (on ? "<p m=" + Q(t.Mode) + " s=" + Q(t.Msg) + "></p>" : "")
				+ (b.Group == "" ? "" : "<g>" + X(b.Group) + "</g>") + "</c>";
		}

		static string S(Acct a)
		{
			return "<s a=" + Q(a.Key) + " m=" + Q(a.Mode) + " s=" + Q(a.Msg) + "></s>";
		}

		static byte[] Icon(Acct a)
		{
			string f = a == null || icons == null ? null : Path.Combine(icons, a.Key + ".png");
			return f != null && File.Exists(f) ? File.ReadAllBytes(f) : null;
		}

		static string Hash(byte[] d)
		{
			return BitConverter.ToString(SHA1.Create().ComputeHash(d)).Replace("-", "").ToLower();
		}

		static void Push(Acct a, string xml)
		{
			if (a.Sess == null)
				return;
			a.Sess.Events.Add(xml);
			a.Sess.Last++;
		}

		// Answers every held listen that has events waiting.
		static void Flush()
		{
			foreach (Session ss in sessions.Values)
				if (ss.ListenReq != 0 && ss.Events.Count > 0)
					Answer(ss, "200&JiveTalk-Last-StanzaId=" + ss.Last);
		}

		static void Answer(Session ss, string head)
		{
			Send(ss.Listener, ss.ListenReq, head, "<body>" + string.Concat(ss.Events) + "</body>", ss.Plain);
			ss.ListenReq = 0;
		}

		// Ends held listens after about a minute and signs off sessions silent past their timeout.
		static void Tick()
		{
			while (true)
			{
				Thread.Sleep(1000);
				lock (L)
				{
					foreach (Session ss in sessions.Values.ToList())
					{
						if (ss.ListenReq != 0 && (DateTime.Now - ss.ListenAt).TotalSeconds > 55)
							Answer(ss, "200");
						if ((DateTime.Now - ss.Seen).TotalSeconds > ss.Timeout)
						{
							sessions.Remove(ss.Token);
							foreach (Acct a in ss.Accts.ToList())
								SignOff(a);
						}
					}
					Flush();
				}
			}
		}

		static Dictionary<string, string> Params(string s)
		{
			Dictionary<string, string> p = new Dictionary<string, string>();
			foreach (string kv in s.Split('&'))
				if (kv.IndexOf('=') > 0)
					p[kv.Substring(0, kv.IndexOf('='))] = WebUtility.UrlDecode(kv.Substring(kv.IndexOf('=') + 1));
			return p;
		}

		static string Get(Dictionary<string, string> p, string k)
		{
			string v;
			return p.TryGetValue(k, out v) ? v : null;
		}

		static string Err(string msg)
		{
			return "<body callResult=\"error\" msg=" + Q(msg) + "></body>";
		}

		static string Q(string s)
		{
			return "\"" + X(s) + "\"";
		}

		static string X(string s)
		{
			return SecurityElement.Escape(s ?? "");
		}
	}
}
