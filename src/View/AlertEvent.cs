/*
 * Raises the app's new-message and sent-message alerts on Windows Mobile. At static construction
 * it seeds per-alert values under CurrentUser\ControlPanel\Notifications, keeps read-only handles
 * to them and caches their Wave path, a sound handle and Options bits. Each time the app returns
 * to the foreground it reads them again. Received messages either play the cached sound and
 * vibrate in the foreground, or update one shared tray notification when the app is in the
 * background or idle. Shutdown disposes the notification, the sound handles and the registry keys.
 */
using System;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using syritia.windowsce.forms;
using Prireria.JiveTalk.Domain;
using Prireria.JiveTalk.Sound;
using System.Drawing;
using Microsoft.Win32;
using System.Reflection;
using System.Threading;

namespace Prireria.JiveTalk.View
{
	public class AlertEvent
	{
		/// <summary>
		/// Bit flags matching the registry Options DWORD; PlayAlert tests them with a bitwise AND,
		/// so any combination can be set.
		/// </summary>
		private const int OPTION_PLAY_SOUND = 0x01;
		private const int OPTION_VIBRATE = 0x02;
		private const int OPTION_FLASH_LIGHT = 0x04;
        private const int OPTION_DISPLAY_BUBBLE = 0x08;

		private const string DEFAULT_NEW_MESSAGE_BACKGROUND_NAME = "PrireriaIM: New IM";
		/// <summary>
		/// 0x0D is 0x01 | 0x04 | 0x08: play sound, flash light and display bubble, without vibrate.
		/// </summary>
		private const int DEFAULT_NEW_MESSAGE_BACKGROUND_OPTIONS = 0x0D;
		private const int DEFAULT_NEW_MESSAGE_BACKGROUND_DURATION = 60;		// seconds
		private const string DEFAULT_NEW_MESSAGE_BACKGROUND_WAVE = @"\Windows\notify.wma";

		private const string DEFAULT_NEW_MESSAGE_FOREGROUND_NAME = "PrireriaIM: Foreground IM";
		private const string DEFAULT_SENT_MESSAGE_NAME = "PrireriaIM: Sent IM";

		private static Guid NOTIFY_NEW_MESSAGE_BACKGROUND = 
			new Guid("{AB45D289-58FA-4fe3-987D-EC69043E08A0}");
		private static Guid NOTIFY_NEW_MESSAGE_FOREGROUND =
			new Guid("{2DC61810-18EC-4afe-970F-F01B8D093C69}");
		private static Guid NOTIFY_SENT_MESSAGE = 
			new Guid("{D8272C92-D340-43ee-BE50-AD1389732AD4}");

        /// <summary>
        /// Compared with NotificationMode in PlayAlert: MODE_ON allows both sound and vibration,
        /// MODE_VIBRATE allows only vibration, and any other value allows neither.
        /// </summary>
        public const int MODE_ON = 0;
		public const int MODE_VIBRATE = 1;
		public const int MODE_OFF = 2;

        /// <summary>
        /// Built by the static constructor, disposed and set to null by cancelNotification, then
        /// rebuilt on demand by GetBackgroundMessageNotification.
        /// </summary>
        private static NotificationWithSoftKeys backgroundNotify;
        private static string default_new_message_foreground_sound_path;
		private static string default_sent_sound_path;

		/// <summary>
		/// Serialises showNotification and cancelNotification, so a dispose cannot interleave with
		/// an update of the same backgroundNotify instance.
		/// </summary>
		private static object mutax = new object();

		/***** watched values ******/

		private static IntPtr soundHandleReceived;
		private static string soundReceivedPath;
		private static int receivedOptions;

		private static IntPtr soundHandleSent;
		private static string soundSentPath;
		private static int sentOptions;

		/****** config keys *******/
		private static RegistryKey sentConfigKey;
		private static RegistryKey receivedConfigKey;
		private static RegistryKey notificationModeKey;

		/// <summary>
		/// The registry defaults are written before the monitored keys are read. The cached path
		/// starts as null and the options as 0, so the first CheckUpdateProfileChange always loads
		/// a handle whenever Wave is set.
		/// </summary>
		static AlertEvent()
		{
			string assemblyPath = JiveTalkParams.AssemblyDirectory;
			default_new_message_foreground_sound_path = assemblyPath + @"\res\received.wav";
			default_sent_sound_path = assemblyPath + @"\res\sent.wav";

			RegistryKey subkey = null;

			//adding background notification registry setting
			InitAlertRegistrySetting(NOTIFY_NEW_MESSAGE_BACKGROUND, DEFAULT_NEW_MESSAGE_BACKGROUND_NAME,
			                         DEFAULT_NEW_MESSAGE_BACKGROUND_OPTIONS, DEFAULT_NEW_MESSAGE_BACKGROUND_DURATION,
									 DEFAULT_NEW_MESSAGE_BACKGROUND_WAVE, out subkey);
			BuildBackgroundNotify();	//builds the notification so it can be rebound later

			//adding new message registry settins
			InitAlertRegistrySetting(NOTIFY_NEW_MESSAGE_FOREGROUND, DEFAULT_NEW_MESSAGE_FOREGROUND_NAME, 
			                         OPTION_PLAY_SOUND, 0, default_new_message_foreground_sound_path, out receivedConfigKey);
			CheckUpdateProfileChange(receivedConfigKey, ref receivedOptions, ref soundReceivedPath, ref soundHandleReceived);

			//adding sent registry settings
			InitAlertRegistrySetting(NOTIFY_SENT_MESSAGE, DEFAULT_SENT_MESSAGE_NAME,
			                         OPTION_PLAY_SOUND, 0, default_sent_sound_path, out sentConfigKey);
			CheckUpdateProfileChange(sentConfigKey, ref sentOptions, ref soundSentPath, ref soundHandleSent);

			JTWindowManager.AppBackgroundEvent +=
				new AppBackgroundEventHandler(JTWindowManager_AppBackgroundEvent);
			ActiveConversations.UnreadConversationEvent +=
				new UnreadConversationEventHandler(ActiveConversations_UnreadConversationEvent);

			Startup.ShutdownEvent += new ShutdownEventHandler(Startup_ShutdownEvent);
		}

		/// <summary>
		/// Has no body; calling it only forces the static constructor above to run.
		/// </summary>
		internal static void Init() { }

		/// <summary>
		/// Creates the alert's key if absent and writes Default, Duration, Options and Wave only
		/// where they are missing, so values the user has changed are left alone.
		/// </summary>
		private static void InitAlertRegistrySetting(Guid guid, string defaultName, int options, int duration, string wavePath, 
		                                             out RegistryKey keyToMonitor)
		{
			RegistryKey softwareKey = null, prireriaKey = null, notifyKey = null,
						alertKey = null;
			keyToMonitor = null;
			
			try
			{
				softwareKey = Registry.CurrentUser;
				prireriaKey = softwareKey.CreateSubKey("ControlPanel");
				notifyKey = prireriaKey.CreateSubKey("Notifications");
				// The "B" format gives the GUID in braces, and that string is used as the subkey
				// name.
				alertKey = notifyKey.CreateSubKey(guid.ToString("B"));

				// ShellOverrides is opened only on the first call. If it cannot be opened the
				// field stays null, and NotificationMode then reports MODE_ON.
				if (notificationModeKey == null)
				{
					try
					{
						notificationModeKey = notifyKey.OpenSubKey("ShellOverrides");
					}
					catch (Exception e)
					{
						Log.error ("unable to load shelloverride key", e);
					}
				}

				bool changesMade = false;
				//check (or init) Default
				if (alertKey.GetValue("Default") == null)
				{
					alertKey.SetValue("Default", defaultName, RegistryValueKind.String);
					changesMade = true;
				}

				//check (or init) Duration
				if (alertKey.GetValue("Duration") == null)
				{
					alertKey.SetValue("Duration", duration, RegistryValueKind.DWord);
					changesMade = true;
				}

				//check (or init) Options
				if (alertKey.GetValue("Options") == null)
				{
					alertKey.SetValue("Options", options, RegistryValueKind.DWord);
					changesMade = true;
				}

				//check (or init) Wave
				if (wavePath != null && alertKey.GetValue("Wave") == null)
				{
					alertKey.SetValue("Wave", wavePath, RegistryValueKind.String);
					changesMade = true;
				}

				Log.info(changesMade ? "INITIALIZED NEW MESSAGE ALERT REGISTRY SETTING" 
							 : "CHECKED NEW MESSAGE ALERT REGISTRY SETTING");
			}
			catch (Exception e)
			{
				Log.error("init registry error", e);
			}
			finally
			{
				if (alertKey != null) alertKey.Close();

				//now close the notification config key and open the one to monitor
				if (notifyKey != null) 
				{
					// Runs in finally, so the read-only handle is opened even if a write above
					// threw. It stays null only when notifyKey was never created.
					keyToMonitor = notifyKey.OpenSubKey(guid.ToString("B"), false);
					notifyKey.Close();
				}

				if (prireriaKey != null) prireriaKey.Close();
				if (softwareKey != null) softwareKey.Close();
			}
		}

		/// <summary>
		/// Settings can be changed by the user while the app is in the background, so both alerts
		/// are re-read only on the switch back to the foreground.
		/// </summary>
		private static void JTWindowManager_AppBackgroundEvent(object sender, EventArgs args)
		{
			if (Log.IsDebugEnabled) Log.debug("APP CHANGED TO : " + (JTWindowManager.IsInBackground ? "BACKGROUND" : "FOREGROUND"));
			if (JTWindowManager.IsInForeground)
			{
				//the settings may change while in the background (e.g. switching to Shell Override),
				//so catch the new sound and options when we gain focus again
				CheckUpdateProfileChange(receivedConfigKey, ref receivedOptions, ref soundReceivedPath, ref soundHandleReceived);
				CheckUpdateProfileChange(sentConfigKey, ref sentOptions, ref soundSentPath, ref soundHandleSent);
			}
		}

		/// <summary>
		/// Returns true if either value changed. Example: with a cached path of null and a Wave of
		/// "\a.wav", the path is updated, a handle is created and true is returned. A missing
		/// Options value reads as 0, which later disables both sound and vibrate.
		/// </summary>
		private static bool CheckUpdateProfileChange(RegistryKey key, ref int options, ref string path, ref IntPtr soundHandle)
		{
			bool changesMade = false;

			if (key != null)
			{
				string savedSoundPath = (string) key.GetValue("Wave");
				if (!string.Equals(path, savedSoundPath))
				{
					path = savedSoundPath;
					// The old handle is deleted before a new one is fetched, so each alert slot
					// holds at most one handle.
					if (soundHandle != IntPtr.Zero) SoundPlayer.DeleteSoundHandle(soundHandle);
					soundHandle = SoundPlayer.GetSoundHandle(path);
					changesMade = true;
					Log.info("key changed: " + key.Name + ", sound: " + path);
				}

				object o = key.GetValue("Options");
				// The cast expects Options to be stored as a DWORD; a value of another type would
				// throw here.
				int savedOptions = o == null ? 0 : (int) o;
				if (savedOptions != options)
				{
					options = savedOptions;
					changesMade = true;
					Log.info("key changed: " + key.Name + ", options: " + options);
				}
			}

			return changesMade;
		}

		/// <summary>
		/// The instance is rebuilt on demand because cancelNotification nulls it after disposing
		/// it.
		/// </summary>
		private static NotificationWithSoftKeys GetBackgroundMessageNotification()
		{
		    if (backgroundNotify == null) BuildBackgroundNotify();
		    return backgroundNotify;
		}

		/// <summary>
		/// These settings are only the initial state; showNotification replaces the text, silence
		/// and alert flag on every update.
		/// </summary>
		private static void BuildBackgroundNotify()
		{
			backgroundNotify = new NotificationWithSoftKeys(NOTIFY_NEW_MESSAGE_BACKGROUND);
		    backgroundNotify.Icon = loadIcon();
		    backgroundNotify.Caption = "PrireriaIM";
		    backgroundNotify.InitialDuration = 0;
		    backgroundNotify.StraightToTray = true;
		    backgroundNotify.Text = "You have unread PrireriaIM messages";
			backgroundNotify.AlertOnUpdate = true;
			backgroundNotify.Silent = true;
			backgroundNotify.LeftSoftKey = new NotificationSoftKey(SoftKeyType.Hide, "View");
			backgroundNotify.RightSoftKey = new NotificationSoftKey(SoftKeyType.Hide, "Dismiss");

		    backgroundNotify.LeftSoftKeyClick += new EventHandler(view_Clicked);
		    backgroundNotify.RightSoftKeyClick += new EventHandler(dismiss_Clicked);
		}

		private static Icon loadIcon()
		{
			// The resource name must match the embedded manifest name exactly, or no stream is
			// found.
			System.IO.Stream str = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Prireria.img.newmessage.ico");
			return new System.Drawing.Icon(str);
		}

		private static void dismiss_Clicked(object sender, EventArgs e) {
			if (Log.IsDebugEnabled) Log.debug("background notify dismissed");
		}

		/// <summary>
		/// The handler work is queued through JiveTalkParams.BeginInvoke and opens the most recent
		/// unviewed conversation; if there is none, nothing is shown.
		/// </summary>
		private static void view_Clicked(object sender, EventArgs e) {
			InvokeDelegate action = delegate
			                        	{
			                        		ConversationController latest = ActiveConversations.LastUnviewed;
											if (latest != null) {
												latest.Show();
											}
										};
			JiveTalkParams.BeginInvoke(action);
		}

		/// <summary>
		/// Cancels the notification first, then releases any sound handle that is non-zero and
		/// closes every registry key that was opened.
		/// </summary>
		private static void Startup_ShutdownEvent(object sender, EventArgs args)
		{
			cancelNotification();

			if (soundHandleSent != IntPtr.Zero)
			{
				SoundPlayer.DeleteSoundHandle(soundHandleSent);
			}
			if (soundHandleReceived != IntPtr.Zero)
			{
				SoundPlayer.DeleteSoundHandle(soundHandleReceived);
			}

			if (receivedConfigKey != null) receivedConfigKey.Close();
			if (sentConfigKey != null) sentConfigKey.Close();
			if (notificationModeKey != null) notificationModeKey.Close();
		}

		/// <summary>
		/// Clears the tray entry as soon as no conversations remain unviewed.
		/// </summary>
		private static void ActiveConversations_UnreadConversationEvent(object sender, EventArgs args)
		{
			if (ActiveConversations.UnviewedCount == 0) cancelNotification();
		}

		internal static void showNotification()
		{
			lock(mutax)
			{
				int unviewed = ActiveConversations.UnviewedCount;
				string msg;
				// Exactly one unviewed conversation shows "<b>Name:&nbsp;</b>text". Zero, or two
				// or more, shows the count instead, e.g. "You have new messages from 3 buddies."
				if (unviewed == 1)
				{
					ConversationController last = ActiveConversations.LastUnviewed;
					if (last == null)
					{
						Log.error("Unexpected, cannot find unviewed");
						return;
					}

					msg = "<b>" + HtmlEncode(last.Contact.UIDisplayName) + ":&nbsp;</b>" + HtmlEncode(last.LastIM.Message);
				}
				else
				{
					msg = "You have new messages from " + unviewed + " buddies.";
				}

				bool shouldPlaySound = ShouldDoBackgroundAlert();
				NotificationWithSoftKeys notify = GetBackgroundMessageNotification();
				// Example: in the background with 3 unviewed, silent is false and alertOnUpdate is
				// true. In the foreground and not idle, silent is true whatever the count.
				bool silent = !shouldPlaySound || unviewed == 0;
				bool alertOnUpdate = shouldPlaySound;
				notify.Update("PrireriaIM", msg, silent, alertOnUpdate);
				notify.Active = true;

				//prevent notification flickering when sending a message that is an echo of the one locally sent and viewing the conversation
				if (unviewed == 0)
				{
					// A background thread, so it does not keep the process alive. After the delay
					// the check is sent back through BeginInvoke and the count is re-read before
					// cancelling.
					new Thread((ThreadStart)delegate
					           	{
					           		Thread.Sleep(2000);	//give the last echo some time to get here 
					           		JiveTalkParams.BeginInvoke((InvokeDelegate)delegate
									{
																	if (ActiveConversations.UnviewedCount == 0) cancelNotification();
																});
								})
						{ IsBackground=true}.Start();
				}
			}
		}

		/// <summary>
		/// "&amp;" is escaped first, so the entities added afterwards are not escaped twice.
		/// Example: "a&lt;b" becomes "a&amp;lt;b", and null becomes an empty string.
		/// </summary>
		private static string HtmlEncode(string text)
		{
			if (text == null) return string.Empty;
			return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
			           .Replace("\"", "&quot;").Replace("'", "&#39;");
		}

		/// <summary>
		/// Deactivates, disposes and nulls the notification under the lock; the next
		/// showNotification builds a fresh one.
		/// </summary>
		internal static void cancelNotification()
		{
			lock(mutax)
			{
				if (backgroundNotify != null) 
				{
					backgroundNotify.Active = false;
					backgroundNotify.Dispose();
					backgroundNotify = null;
				}
			}
		}

		/// <summary>
		/// True when the app is in the background or the device reports idle.
		/// </summary>
		private static bool ShouldDoBackgroundAlert()
		{
			return JTWindowManager.IsInBackground || PowerUtils.IsIdle;
		}

		/// <summary>
		/// In the foreground the sound and vibration follow the user's received Options. The tray
		/// notification is updated when the app is in the background or idle, or when unviewed
		/// conversations exist.
		/// </summary>
		public static void FireNewMessageReceivedAlert(Domain.Message msg)
		{
			bool doBackgroundAlert = ShouldDoBackgroundAlert();
			
			//1st: play sound and vibrate as necessary (only if we're in the foreground)
			//if we're in the foreground, play the foreground sound
			if (!doBackgroundAlert) {
				PlayAlert(soundHandleReceived, receivedOptions);
			}

			//2nd: fire off a background notification, because, regardless, if the user is in the background, they need to know
			//Or, if the user is in the foreground and they have new convos, then we should flip the notification
			if (doBackgroundAlert || ActiveConversations.UnviewedCount > 0) {
				showNotification();
			}
		}

		/// <summary>
		/// Plays regardless of foreground state; PlayAlert still applies the Options bits and the
		/// phone mode.
		/// </summary>
		public static void FireNewMessageSentAlert()
		{
			PlayAlert(soundHandleSent, sentOptions);
		}

		/// <summary>
		/// Reads Mode from ShellOverrides. A missing key or missing value gives MODE_ON, and a
		/// stored value is cast to int, so it must be a DWORD.
		/// </summary>
		public static int NotificationMode
		{
			get
			{
				if (notificationModeKey == null)
				{
					if (Log.IsDebugEnabled) Log.debug("shelloverride mode key not bound");
					return MODE_ON;
				}

				object o = notificationModeKey.GetValue("Mode");
				if (o == null)
				{
					if (Log.IsDebugEnabled) Log.debug("Mode not set, assuming ON...");
					return MODE_ON;
				}

				return (int) o;
			}
		}

		/// <summary>
		/// Example: options 0x03 with mode MODE_VIBRATE vibrates (if possible) but plays no sound.
		/// Sound also needs a non-zero handle, so an alert with no Wave stays quiet.
		/// </summary>
		private static void PlayAlert(IntPtr soundHandle, int options)
		{
			int mode = NotificationMode;
			if ((options & OPTION_VIBRATE) != 0)
			{
				if (mode != MODE_ON && mode != MODE_VIBRATE)
				{
					if (Log.IsDebugEnabled) Log.debug("Phone ringer off, no vib");
				}
				else
				{
					if (SoundPlayer.IsVibratePossible)
					{
						bool vibRes = SoundPlayer.Vibrate(150);
						if (Log.IsDebugEnabled) Log.debug("vibrate result: " + vibRes);
					}
					else
					{
						if (Log.IsDebugEnabled) Log.debug("vibrate not supported");
					}
				}
			}

			if ((options & OPTION_PLAY_SOUND) != 0 && soundHandle != IntPtr.Zero)
			{
				if (mode != MODE_ON)
				{
					if (Log.IsDebugEnabled) Log.debug("Phone mode set to mode, no sound.");
				}
				else
				{
					SoundPlayer.PlaySound(soundHandle, false);
				}
			}
		}

		public static void FireBuddyPounceAlert()
		{
		}
	}
}
