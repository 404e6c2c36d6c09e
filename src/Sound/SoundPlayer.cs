using System;
using System.Threading;
using System.IO;

namespace Prireria.JiveTalk.Sound
{
    class SoundPlayer
    {
        public enum VibrationCapabilities
        {
            Amplitude = 0,
            Frequency = 1
        }

        public enum SndScope
        {
            Process = 1
        }

        /// <summary>
        /// Return values of the native sound and vibration calls; every call here treats 0 as
        /// success.
        /// </summary>
        public enum HResultValues : uint
        {
            Ok = 0,
            NotImplemented = 0x80004001,
            Fail = 0x80004005,
            InvalidArgument = 0x80070057,
            DeviceNotConnected = 0x8018048F
        }

        
        /**
         * stop all sounds
         */ 
        public static void StopAllSounds()
        {
            if (0 != SafeNativeMethods.SndStop((int)SndScope.Process, IntPtr.Zero))
            {
                Log.error("UNABLE TO STOP ALL SOUNDS");
            }

        }

        /**
        * Opens a new sound handle via the Filename.
        *
        * @Remarks Call Stop() before any call to Open() for the sound player.
        * Return value should be non-zero in all use-cases,
        * 
        * @param filePath
        *            The sound filename to open a handle on.
        * @return  The handle for the sound filename on success, or 0 if unsucessful.
        */
        public static IntPtr GetSoundHandle(string filePath)
        {
            UInt32 hResult;
            IntPtr handle = IntPtr.Zero;

            // Returns IntPtr.Zero for a null or missing path or a failed open. A non-zero handle
            // must be released with DeleteSoundHandle.
            if (filePath != null && File.Exists(filePath))
            {
                hResult = SafeNativeMethods.SndOpen(filePath, ref handle);
            }
            else
            {
                Log.error("File not found: " + filePath);
                return IntPtr.Zero;
            }

            if (0 != hResult)
            {
                Log.error("Unable to open handle");
                return IntPtr.Zero;
            }

            return handle;
        }


        /**
        * Closes a sound handle.
        * 
        * @param handle
        *            The sound handle to close.
        */
        public static bool DeleteSoundHandle(IntPtr handle)
        {
            if (SafeNativeMethods.SndClose(handle) != 0)
            {
                Log.error("Unable to close handle");
                return false;
            }

            return true;
        }


        /**
         * Play the sound associated with the handle.
         * 
         * @param handle
        *            The sound handle to play.
         */
        public static bool PlaySound(IntPtr handle, bool ignoreUserSettings)
        {
            // Stopping first keeps a new notification from overlapping one still playing.
            StopAllSounds();

            uint result = SafeNativeMethods.SndPlayAsync(handle, ignoreUserSettings ? 1U : 0U);

            if (0 != result)
            {
                Log.error("Unable Play Sound");
                return false;
            }

            return true;
        }







        //availability
        static bool _useVibrateFunction = false;

        static Led _led = null;
        static int _ledVibratorIndex = -1;

        static System.Threading.Timer _vibrator = null;
        static int _vibrateTimeout = 150;

        static public bool IsVibratePossible
        {
            get
            {
                // The LED fallback needs more than one LED, matching the check in the static
                // constructor.
                return (_useVibrateFunction || ((_led != null) && _led.Count > 1));
            }
        }

        private static bool VibrateIndefinitely()
        {
            // Passes UInt32.MaxValue, the same value that Vibrate(-1) produces.
            return VibrateFor(UInt32.MaxValue);
        }


        //timeout in ms of indefinite - -1
        public static bool Vibrate(int timeout)
        {
            // A timeout of -1 becomes UInt32.MaxValue (4294967295) through the cast. The LED path
            // ignores timeout and lights for _vibrateTimeout milliseconds.
            if (_useVibrateFunction)
            {
                //use vib function
                return VibrateFor((uint)timeout);
            }
            else if(_vibrator != null)
            {
                _vibrator.Change(0, Timeout.Infinite); //schedules for immediate execution (see do_vibrate()->vib_time)
                return true;
            }
            else
            {
                if(Log.IsDebugEnabled) Log.debug("neither vib nor led supported");
                return false;
            }
        }

        static SoundPlayer()
        {
            
            // A positive frequency capability is taken as a hardware vibrator; the LED is only
            // tried without one.
            int frequencyLevels = GetDeviceVibrateCaps(VibrationCapabilities.Frequency);
            if (frequencyLevels > 0)
            {
                _useVibrateFunction = true;
            }
            else //no vibration capability in hardware, try to vibrate using LED
            {
                try
                {
                    _led = new Led();
                    if (_led != null && _led.Count > 1)
                    {
                        _vibrator = new System.Threading.Timer(new TimerCallback(do_vibrate), null, Timeout.Infinite, Timeout.Infinite);
                        // The last LED acts as the vibrator.
                        _ledVibratorIndex = _led.Count - 1;
                    }
                }
                catch (Exception e)
                {
                    // If new Led() throws, _led stays null and IsVibratePossible returns false.
                    Log.error("cannot init LED", e);
                }
            }
        }

        //private thread for led sounds - h/w vibrator has its own thraed
        private static void do_vibrate(object target)
        {
            // Runs on a timer thread and blocks it for the whole pulse. A timeout of zero or less
            // falls back to 150 ms.
            int currentTimeout = _vibrateTimeout;
            if (currentTimeout <= 0)
                currentTimeout = 150;

            _led.SetLedStatus(_ledVibratorIndex, Led.LedState.On); 
            Thread.Sleep(currentTimeout);
            _led.SetLedStatus(_ledVibratorIndex, Led.LedState.Off);
        }

        //vibrate for timeout in ms
        private static bool VibrateFor(uint timeout)
        {
            // The timeout is in milliseconds; a non-zero result is reported as failure.
            int result = SafeNativeMethods.Vibrate(0, IntPtr.Zero, true, timeout);
            if (0 != result)
            {
                return false;
            }

            return true;
        }

        //stop vibration
        private static bool StopVibrate()
        {
            int result = SafeNativeMethods.VibrateStop();
            if (0 != result)
            {
                return false;
            }

            return true;
        }

        public static int GetDeviceVibrateCaps(VibrationCapabilities caps)
        {
            return SafeNativeMethods.VibrateGetDeviceCaps(caps);
        }
    }
}
