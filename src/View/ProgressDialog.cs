using System.Windows.Forms;

namespace Prireria.JiveTalk.View
{
	/// <summary>
	/// Pops up a dialog to show progress of launching an app or doing other calculations.
	/// Once a progress dialog is launched it cannot be closed except by ProgressDialog.
	/// </summary>
	public class ProgressDialog
	{
		private static IProgressForm _current = null;

		/// <summary>
		/// Shows a window with a message on it that we are doing something asynchronous.
		/// It may be closed anytime by calling CancelProgress() with the returned value.
		/// </summary>
		/// <param name="message">The message to be displayed</param>
		/// <returns>A handle for cancelling the process</returns>
		public static IProgressForm ShowProgress(string message)
		{
			// Only one dialog is tracked at a time, so any earlier one is cancelled before the new
			// one replaces it.
			CloseProgress();
			
			IProgressForm pf;
			// Touch phones get the Ppc form and keypad phones get the Sph form.
			if (!JiveTalkParams.IsSmartphone)
			{
				pf = new ProgressFormPpc(message);
			}
			else
			{
				pf = new ProgressFormSph(message);
			}
			_current = pf;
			_current.Popup();
			return _current;
		}

		
		/// <summary>
		/// Cancels the progress dialog box, if it hadn't already gone away on its own.
		/// </summary>
		/// <param name="dialog">current progress dialog, or null</param>
		public static void CancelProgress(IProgressForm dialog)
		{
			// Null is accepted so callers can pass a handle that was never set.
			if (dialog==null) return;
			dialog.Cancel();
		}
		
		/// <summary>
		/// Returns true if the progress dialog is currently shown.
		/// </summary>
		/// <returns></returns>
		private static bool isShown()
		{
			return _current!=null && _current.Visible;
		}

		/// <summary>
		/// Closes the current progress window if it is currently
		/// open.  No harm if it is not currently open.
		/// </summary>
		public static void CloseProgress()
		{
			if (_current!=null) _current.Cancel();
			_current = null;
		}

		/// <summary>
		/// Called when a progress form is closed.
		/// </summary>
		/// <param name="justClosed">The form we just closed.</param>
		internal static void checkClosed(IProgressForm justClosed)
		{
			// An older form closing late must not clear the reference to a newer dialog.
			if (justClosed==_current)
			{
				_current = null;
			}
		}
	}
}
