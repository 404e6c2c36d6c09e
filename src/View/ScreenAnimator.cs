using System;

using System.Threading;
using System.Windows.Forms;

namespace Prireria.JiveTalk.View
{
	/// <summary>
	/// Class to keep updating the screen at fixed intervals. There can be only 1 animation at any time.
	/// Note that only the animation on the current view is updated.
	/// </summary>
	public class ScreenAnimator
	{
		// This delegate checks if the animation should continue - eg: if there is no consumer of the animation
		// we can stop the animation
		private static InvokeDelegate checkAndDoAnimation = null;
		
		// This timer handles all the animation		
		private static System.Threading.Timer timer = null;
		
		static ScreenAnimator()
		{
			// Made with due time -1 and period -1, so it stays off until Animate arms it.
			timer = new System.Threading.Timer(new TimerCallback(animate_Tick), null, -1, -1);

			// On shutdown the timer is stopped and disposed. Any later Animate or ClearAnimation
			// call would then throw, because the field is null.
			Startup.ShutdownEvent += delegate(object sender, EventArgs e) {
				if (timer != null) {
					timer.Change(-1, -1);
					timer.Dispose();
					timer = null;
				}
			};
		}

		// When there is no consumer, stop the animation
		public static void ClearAnimation()
		{
			// The delegate is cleared before the timer is stopped, so a tick that has not yet read
			// it finds null and does nothing.
			checkAndDoAnimation = null;
			timer.Change(-1, -1);
		}

		// Animate the control at a regular interval.
		// The animation checks periodically if it should be stopped. If there is no consumer for the 
		// animation, stop the animation.
		// Check is invoked first. If it returns true(animation should proceed), animationCallback is invoked. 
		// If animationCallback is null, c is refreshed.
		public static void Animate(ShouldAnimate check, Control c, InvokeDelegate animationCallback, int delay)
		{
			if (c == null)
			{
				ScreenAnimator.ClearAnimation();
				return;
			}
			
			// Only one animation is kept: each call replaces the delegate that ran before.
			checkAndDoAnimation = delegate {
				try {
					// The timer runs on a pool thread, so all control work is marshalled to the UI
					// thread with Invoke. A disposed control is logged, not thrown.
					c.Invoke((InvokeDelegate)(delegate {
						try {
							if (check == null || check())
							{
								if (animationCallback != null) {
									animationCallback();
								} else {
									c.Invalidate();
								}
							}
						} catch (ObjectDisposedException) {
							if (Log.IsInfoEnabled) Log.info("disposed error in do animation");
						} catch (Exception ex) {
							Log.error("unexpected exception in do animation", ex);
						}
					}));
				} catch (ObjectDisposedException) {
					if (Log.IsInfoEnabled) Log.info("disposed error in invoke animation");
				} catch (Exception ex) {
					Log.error("unexpected exception in invoke animation", ex);
				}
			};
			// One-shot: there is no period, so the timer fires once after delay ms. The animation
			// only goes on if Animate is called again for each frame.
			timer.Change(delay, -1);
		}

		// Animate the control at a regular interval
		// The animation checks periodically if it should be stopped. If there is no consumer for the 
		// animation, stop the animation.
		public static void Animate(ShouldAnimate check, Control c, int delay)
		{
			Animate(check, c, null, delay);
		}
		
		// animate_Tick Handles the Tick event of the timer control
		private static void animate_Tick(System.Object state)
		{
			InvokeDelegate doAnimation = checkAndDoAnimation;
			if (doAnimation == null) return;
			
			doAnimation();
		}
	}
}
