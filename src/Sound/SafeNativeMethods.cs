using System;
using System.Runtime.InteropServices;

namespace Prireria.JiveTalk.Sound
{
	/// <summary>
	/// Holds P/Invoke declarations for the sound and vibration calls of aygshell. Each returns an
	/// HRESULT, 0 on success, except VibrateGetDeviceCaps, which returns the number of levels.
	/// </summary>
	internal sealed class SafeNativeMethods
	{
		[DllImport("aygshell.dll")]
		internal static extern uint SndOpen(string pszSoundFile, ref IntPtr phSound);
		[DllImport("aygshell.dll")]
		internal static extern uint SndPlayAsync(IntPtr hSound, uint dwFlags);
		[DllImport("aygshell.dll")]
		internal static extern uint SndClose(IntPtr hSound);
		[DllImport("aygshell.dll")]
		internal static extern uint SndStop(int soundScope, IntPtr hSound);
		[DllImport("aygshell.dll")]
		internal static extern int Vibrate(int cvn, IntPtr rgvn, bool fRepeat, uint dwTimeout);
		[DllImport("aygshell.dll")]
		internal static extern int VibrateStop();
		[DllImport("aygshell.dll")]
		internal static extern int VibrateGetDeviceCaps(SoundPlayer.VibrationCapabilities caps);
	}
}
