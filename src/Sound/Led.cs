/*
 * Wraps the coredll notification-LED calls. The constructor asks NLedGetDeviceInfo once for the
 * number of LEDs, and Count returns that stored number. SetLedStatus fills a settings struct for
 * one LED and passes it to NLedSetDevice.
 */
using System;
using System.Runtime.InteropServices;

namespace Prireria.JiveTalk.Sound
{
	/// <summary>
	/// The notification LEDs through the NLed calls of coredll; on many devices the vibrator is the
	/// last of them.
	/// </summary>
	internal class Led
	{
		public enum LedState
		{
			Off = 0,
			On = 1
		}

		private struct NLED_COUNT_INFO
		{
			public int cLeds;
		}

		private struct NLED_SETTINGS_INFO
		{
			public int LedNum;
			public int OffOnBlink;
			public int TotalCycleTime;
			public int OnTime;
			public int OffTime;
			public int MetaCycleOn;
			public int MetaCycleOff;
		}

		/// <summary>
		/// Each info id tells the NLed call which struct its pointer holds, so an id must always go
		/// with its matching struct type.
		/// </summary>
		private const int NLED_COUNT_INFO_ID    = 0;
		private const int NLED_SETTINGS_INFO_ID = 2;

		[DllImport("coredll.dll")]
		private static extern bool NLedGetDeviceInfo(int nInfoId, ref NLED_COUNT_INFO pOutput);
		[DllImport("coredll.dll")]
		private static extern bool NLedSetDevice(int nDeviceId, ref NLED_SETTINGS_INFO pInput);

		private int count;

		public Led()
		{
			// The struct starts zeroed, so Count stays 0 unless the call writes a count into it.
			NLED_COUNT_INFO info = new NLED_COUNT_INFO();
			NLedGetDeviceInfo(NLED_COUNT_INFO_ID, ref info);
			count = info.cLeds;
		}

		public int Count
		{
			get { return count; }
		}

		public void SetLedStatus(int led, LedState state)
		{
			NLED_SETTINGS_INFO info = new NLED_SETTINGS_INFO();
			info.LedNum = led;
			// Off gives 0 and On gives 1, and the cycle and time fields stay zero.
			info.OffOnBlink = (int)state;
			NLedSetDevice(NLED_SETTINGS_INFO_ID, ref info);
		}
	}
}
