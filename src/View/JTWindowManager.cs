/*
 * Tracks application windows, the screens they host and whether the app is in the foreground.
 * activationCount goes up and down with window activation and deactivation, and when it crosses
 * zero, AppBackgroundEvent is raised. screenMap links each screen to its window, and windows holds
 * windows in activation order, with the most recent last. PushScreen and PopScreen are the entry
 * points for showing and closing screens, while JTWindow calls the internal methods to keep both
 * collections up to date.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Prireria.JiveTalk.View
{
	public class JTWindowManager
	{

        /// <summary>
        /// This count is above zero while any window is active. activated() increments it at once,
        /// and deactivated() decrements it through a queued call.
        /// </summary>
        private static volatile int activationCount = 0;
        private static AppBackgroundEventHandler appBackgroundHandler;

        /// <summary>
        /// Because the accessors are static and Synchronized, add and remove lock on the type. The
        /// handler is called with null arguments for both transitions, so handlers must check
        /// IsInForeground to tell which one happened.
        /// </summary>
        public static event AppBackgroundEventHandler AppBackgroundEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { appBackgroundHandler += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { appBackgroundHandler -= value; }
        }

        internal static void activated()
        {
            // The event fires only on the change from zero to one, which is the move into the
            // foreground.
            bool wasInBackground = IsInBackground;
            activationCount++;
            if (Log.IsDebugEnabled)
                Log.debug("activated, count=" + activationCount);
            if (wasInBackground && appBackgroundHandler != null)
            {
                if (Log.IsDebugEnabled)
                    Log.debug("App moved to foreground");
                appBackgroundHandler(null, null);
            }
        }

        internal static void deactivated()
        {
            bool wasInForeground = IsInForeground;
            // The decrement is queued, so during a window switch the next window's activation, if
            // handled first, increments before this runs and the count does not pass through zero.
            // wasInForeground is captured now, so the event fires only if the app was in the
            // foreground at call time.
            JiveTalkParams.BeginInvoke(new InvokeDelegate(delegate()
            {
                activationCount--;
                if (Log.IsDebugEnabled)
                    Log.debug("deactivated, count=" + activationCount);
                if (wasInForeground && JTWindowManager.IsInBackground && appBackgroundHandler != null)
                {
                    if (Log.IsDebugEnabled)
                        Log.debug("App moved to background");
                    appBackgroundHandler(null, null);
                }
            }));
        }

        public static bool IsInForeground
        {
            get { return activationCount > 0; }
        }

        public static bool IsInBackground
        {
            get { return activationCount == 0; }
        }

        public static String MainTitle
        {
            get { return BuddyListController.INSTANCE.Title; }
        }

		/// <summary>
		/// This map links each screen to the window currently hosting it. Entries are added by
		/// ScreenActivated and PushScreen and removed by ScreenClosed.
		/// </summary>
		private static Dictionary<IScreen, JTWindow> screenMap = new Dictionary<IScreen, JTWindow>();
		public static JTWindow GetWindow(IScreen screen)
		{
			JTWindow ret;
			if(screenMap.TryGetValue(screen, out ret)) return ret; 
			else return null;
		}

		public static bool IsModal(IScreen screen)
		{
			JTWindow window = GetWindow(screen);
			return window != null && window.Modal;
		}

		public static void MinimizeScreen(IScreen screen)
		{
			JTWindow window = GetWindow(screen);
			if(window != null) window.Minimize();
		}

		public static bool IsCurrentlyVisibleToUser(IScreen screen)
		{
			// A screen counts as visible only while the app is in the foreground and its top-level
			// form is visible.
			if(IsInBackground) return false;
			System.Windows.Forms.Control uiComponent = screen.UIComponent;
			return uiComponent.TopLevelControl != null && uiComponent.TopLevelControl.Visible;
		}

		public static JTWindow PushScreen(IScreen screen, bool isDialog)
		{
			// handle dupes
			JTWindow dupe = GetWindow(screen);
			bool isBack = IsInBackground;
			if(dupe != null)
			{
				// For a screen that already has a window, the modal flag is reset to match
				// isDialog, and the window is re-shown instead of making a new one.
				dupe.MinimizeBox = !isDialog;
				dupe.Show();
				// Show leaves a shown window behind others here; the device brings it to the front.
				dupe.Activate();
				return dupe;
			}
			else
			{

				JTWindow topWindow;
				if(isDialog)
				{
					topWindow = TopWindow;
					// Reusing the top modal window means SetScreen closes the screen it held and
					// reports it to ScreenClosed.
					if(!(topWindow == null) && topWindow.Modal)
					{
						// if it's modal, re-use UI, since you can't switch between windows
						topWindow.Screen = screen;
					}
					else
					{
						// otherwise, create a new window, so they'll get a dropdown list
						topWindow = new JTWindow(screen);
					}
				}
				else
				{
					topWindow = new JTWindow(screen);
				}

				if(isDialog)
				{
					topWindow.ShowDialogNonBlocking();
				}
				else
				{
					topWindow.Show();
				}
				topWindow.Activate();

				// SetScreen has already mapped the screen through ScreenActivated, so this
				// assignment stores the same window again.
				screenMap[screen] = topWindow;
				return topWindow;
			}
		}

		public static void PopScreen(IScreen screen)
		{
			JTWindow window = GetWindow(screen);
			// Otherwise Close goes through JTWindow.OnClosing, where the screen can cancel it.
			if(window == null)
			{
				if(Log.IsInfoEnabled)
					Log.info("screen not visible: "+screen);
			}
			else
				window.Close();
		}

		/// <summary>
		/// Windows are kept in activation order, and the last entry is the top window.
		/// </summary>
		private static List<JTWindow> windows = new List<JTWindow>();
		public static JTWindow TopWindow
		{
			get
			{
				if(windows.Count > 0)
				{
					return windows[windows.Count - 1];
				}
				else
				{
					Log.error("NULL TOP WINDOW!!!");
					return null;
				}
			}
		}

		public static int WindowCount
		{
			get { return windows.Count; }
		}

		public static int ScreenCount
		{
			get { return screenMap.Count; }
		}

		public static IScreen TopScreen
		{
			get
			{
				JTWindow window = TopWindow;		
				// This is null when no windows are tracked, in which case TopWindow has already
				// logged an error.
				return window != null ? window.Screen : null;
			}
		}

		internal static void ScreenClosed(IScreen screen)
		{
			// A second close of the same screen finds nothing to remove and is logged as a dupe.
			bool found = screenMap.Remove(screen);
			if(Log.IsDebugEnabled)
				Log.debug("screen close "+(found?"":"(dupe)")+": "+screen);
		}

		internal static void WindowClosed(JTWindow window)
		{
			bool found = windows.Remove(window);
			if(Log.IsDebugEnabled)
				Log.debug("window close "+(found?"":"(dupe)")+": "+window);
		}

		internal static void WindowActivated(JTWindow window)
		{
			// A window is moved or added to the end. For example, activating A in [A,B,C] gives
			// [B,C,A], while activating C leaves the list unchanged.
			int index = windows.IndexOf(window);
			bool wasAlreadyTop = false;
			if(index != -1)
			{
				if(index != windows.Count - 1)
				{
					windows.Remove(window); // not found or not top, push to top
				}
				else
				{
					wasAlreadyTop = true; // dupe
				}
			}
			if(!wasAlreadyTop) windows.Add(window);
			
			if(Log.IsDebugEnabled)
				Log.debug("window activate "+(wasAlreadyTop?"(dupe)":"")+": "+window);
		}

		internal static void ScreenActivated(IScreen screen, JTWindow window)
		{
			// The screen is overwritten, not duplicated, when it moves to another window.
			bool wasAlreadyPresent = screenMap.ContainsKey(screen);
			screenMap[screen] = window;
			if(Log.IsDebugEnabled)
				Log.debug("screen activate "+(wasAlreadyPresent?"(dupe)":"")+": "+screen);
		}

		public static bool IsScreen(System.Windows.Forms.Control control)
		{
			// This is true only for a control whose direct parent is a JTWindow, which is where
			// SetScreen adds screen UI controls.
			return control.Parent != null && control.Parent is JTWindow;
		}
    }
}
