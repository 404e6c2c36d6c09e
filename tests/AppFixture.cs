using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Prireria.JiveTalk;
using Prireria.JiveTalk.View;
using Xunit;

namespace JiveTalk.Tests
{
	/// <summary>
	/// Starts the stand-in gateway (ports from the tests' App.config) and the program itself through
	/// Startup.Run on its own UI thread, on a fresh database, answering the activation prompt with No.
	/// Disposing exits the program the way Menu > Exit does.
	/// </summary>
	public class AppFixture : IDisposable
	{
		public static readonly string Dir = Path.GetDirectoryName(typeof(AppFixture).Assembly.Location);
		Process _server;
		string _serverArgs;
		Thread _ui;

		public AppFixture()
		{
			File.Delete(Path.Combine(Dir, "JiveTalk.sdf"));
			string exe = Path.GetFullPath(Path.Combine(Dir, "../../../../stubs/server/bin/Debug/net48/server.exe"));
			Directory.CreateDirectory(IconDir);
			int port = new Uri(System.Configuration.ConfigurationManager.AppSettings["BootstrapUrl"]).Port;
			_serverArgs = "\"" + exe + "\" --http " + port + " --socket " + (port + 1) + " --icons \"" + IconDir + "\" --version 1.0.0.0";
			StartServer();
			_ui = new Thread(Startup.Run) { IsBackground = true };
			_ui.SetApartmentState(ApartmentState.STA);
			_ui.Start();
			Answer("Activate", DialogResult.No);
			// Kept for the first-start test, whichever test runs first.
			WaitFor(() => (FirstScreen = Ui(() => JTWindowManager.TopScreen)) is LoginScreen);
		}

		public static IScreen FirstScreen;

		void StartServer()
		{
			_server = Process.Start(new ProcessStartInfo("mono", _serverArgs) { UseShellExecute = false, RedirectStandardOutput = true });
			_server.BeginOutputReadLine();
			Thread.Sleep(1500);
		}

		/// <summary>Stops the stand-in server and starts it again: it has forgotten every session.</summary>
		public void RestartServer()
		{
			_server.Kill();
			_server.WaitForExit();
			StartServer();
		}

		public static string IconDir { get { return Path.Combine(Dir, "icons"); } }

		/// <summary>Runs code on the program's UI thread and returns its result.</summary>
		public static T Ui<T>(Func<T> f)
		{
			Form main = Application.OpenForms.Cast<Form>().First();
			return (T)main.Invoke(f);
		}

		public static void Ui(Action a)
		{
			Ui<object>(() => { a(); return null; });
		}

		/// <summary>Waits until the condition holds, or fails after the timeout.</summary>
		public static void WaitFor(Func<bool> condition, int ms = 10000)
		{
			for (int t = 0; t < ms; t += 100)
			{
				if (condition()) return;
				Thread.Sleep(100);
			}
			Assert.True(condition(), "condition not met in time");
		}

		/// <summary>Waits for a message box whose text contains the given words, closes it with the
		/// given answer, and returns its text.</summary>
		public static string Answer(string contains, DialogResult result)
		{
			Form box = null;
			Func<Form, string> text = f => (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
			WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && text(f).Contains(contains))) != null, 20000);
			string msg = text(box);
			box.Invoke((Action)(() => { box.DialogResult = result; box.Close(); }));
			return msg;
		}

		public void Dispose()
		{
			try { Ui(Startup.Exit); _ui.Join(10000); } catch (Exception) { }
			if (!_server.HasExited) _server.Kill();
		}
	}

	[CollectionDefinition("App")]
	public class AppCollection : ICollectionFixture<AppFixture> { }
}
