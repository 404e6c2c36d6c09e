using System;
using System.Threading;
using System.Text;
using Microsoft.WindowsMobile.Status;

using Prireria.DotNetUtils;

namespace Prireria.JiveTalk
{
  /// <summary>
  /// Battery readings and keep-awake control through Windows Mobile power APIs; smartphones skip
  /// keep-awake.
  /// </summary>
  public class PowerUtils
  {
    public static event KeepAwakeChangedEventHandler KeepAwakeChanged;

    public static void GetBatteryLevel(out BatteryState batteryState, out BatteryLevel batteryLevel)
    {
      batteryState = SystemState.PowerBatteryState;
      batteryLevel = SystemState.PowerBatteryStrength;
    }

    public static string StatsToString
    {
      get {
        return "Battery Level: " + SystemState.PowerBatteryStrength
          + ", State: " + SystemState.PowerBatteryState + "\r\n";
      }
    }
    
    private static int _lastIdleTimerTick = 0;
    
    public static void EnableKeepAwake()
    {
      if (JiveTalkParams.IsSmartphone)
        return;
      
      bool wasOff = false;

      if (!unattendedMode)
      {
        // Enters unattended mode only once; the event fires only when the state really changed.
        bool result = Win32.PowerPolicyNotify(Win32.PPN_UNATTENDEDMODE, 1);
        if (Log.IsDebugEnabled) Log.debug("Enter unattended mode, result=" + result);
        unattendedMode = true;
        wasOff = true;
      }
      
      if (keepAwakeTimer == null)
      {
        if (Log.IsDebugEnabled) Log.debug("Starting keep alive timer");
        // Starts at once, then every 30 seconds resets the system idle timer.
        keepAwakeTimer = new Timer(new TimerCallback(systemIdleTimerReset), null, 0, 30000 /* time in ms between calls */);
      }
      
      if (wasOff && KeepAwakeChanged != null)
        KeepAwakeChanged(null, new EventArgs());
    }
    
    public static void DisableKeepAwake()
    {
      if (JiveTalkParams.IsSmartphone)
        return;

      bool wasOn = false;
      
      if (unattendedMode)
      {
        bool result = Win32.PowerPolicyNotify(Win32.PPN_UNATTENDEDMODE, 0);
        if (Log.IsDebugEnabled) Log.debug("Leave unattended mode, result=" + result);
        unattendedMode = false;
        wasOn = true;
      }
      
      if (keepAwakeTimer != null)
      {
        if (Log.IsDebugEnabled) Log.debug("Stopping keep alive timer");
        // Stopped before Dispose so no further callback is queued.
        keepAwakeTimer.Change(-1, -1);
        keepAwakeTimer.Dispose();
        keepAwakeTimer = null;
      }

      if (wasOn && KeepAwakeChanged != null)
        KeepAwakeChanged(null, new EventArgs());
    }

    /// <summary>
    /// Returns a bitmask of the power state. Use PowerState non-flag enum to test against it.
    /// </summary>
    public static int GetSystemPowerState()
    {
      // "A long power-state string can be returned. None of the strings should exceed 250 characters."
      StringBuilder tString = new StringBuilder(250);

      uint lFlags = 0;
      Win32.GetSystemPowerState(tString, 250, ref lFlags);

      if (Log.IsDebugEnabled) Log.debug("Powerstate: " + tString + ", " + lFlags.ToString("X2"));

      return (int)lFlags;
    }

    public static bool IsKeepAwakeActive
    {
      get {
        return keepAwakeTimer != null;
      }
    }
    
    public static bool IsIdle
    {
      get {
        int state = GetSystemPowerState();
        
        // Idle counts as unattended or backlight off.
        return (state & (int)Win32.PowerStateFlags.UNATTENDED) != 0 
              || (state & (int)Win32.PowerStateFlags.BACKLIGHT_ON) == 0; // we don't want to invoke ourselves if e.g. the device took a reset
      }
    }

    public static bool IsUnattended
    {
      get {
        return (GetSystemPowerState() & (int)Win32.PowerStateFlags.UNATTENDED) != 0;
      }
    }

    public static bool IsBacklightOn
    {
      get {
        return (GetSystemPowerState() & (int)Win32.PowerStateFlags.BACKLIGHT_ON) != 0;
      }
    }

    /// <summary>
    /// Called by the timer to keep the display on while an unattended power state exists.
    /// </summary>
    /// <remarks>
    /// Timers are always running, but should check any conditions under which they should reset the idleTimer
    /// </remarks>
    private static void systemIdleTimerReset(object token)
    {
      if (Log.IsTraceEnabled) Log.trace("SystemIdleTimerReset Called");
      try
      {
        Win32.SystemIdleTimerReset();
      }
      catch(Exception ex)
      {
        Log.error("RESET ERROR", ex);
      }

      uint state = (uint)GetSystemPowerState();
      
      bool blOff = (state & (uint)Win32.PowerStateFlags.BACKLIGHT_ON) == 0;
      bool unattended = (state & (uint)Win32.PowerStateFlags.UNATTENDED) != 0;
      bool idle = (state & (uint)Win32.PowerStateFlags.IDLE) != 0;

      bool isCharging = SystemState.PowerBatteryState == BatteryState.Charging;
      
      if (Log.IsDebugEnabled) Log.debug("state: blOff=" + blOff + ", unattended=" + unattended + ", idle=" + idle);
      
      if (blOff || unattended || idle) // we check these flags since we don't want clients to take over power management
      {
        // Not idle and on battery: the first tick only records the time; a second tick within 45
        // seconds, with the 30 s period, requests the idle state to turn the screen off.
        if (!idle && !isCharging) {
          int now = Environment.TickCount;
          if (now - _lastIdleTimerTick < 45000) // was there an idle tick since 45 sec ago?
          {
            long result = Win32.SetSystemPowerState(null, (int)Win32.PowerStateFlags.IDLE, 0);
            if (result == 0)
              Log.info("screen turned off");
            else
              Log.error("screen turn off failed");
          } else {
            _lastIdleTimerTick = now;
            if (Log.IsDebugEnabled) Log.debug("set last idle tick");
          }
        }
        else if (isCharging) {
          if (Log.IsDebugEnabled) Log.debug("charging");
        } else {
          if (Log.IsDebugEnabled) Log.debug("already idle");
        }
      } else {
        // Backlight on and attended, so the idle count starts over.
        _lastIdleTimerTick = 0;
      }
    }
    
    #region static data

    /// <summary>
    /// If set, will prevent an inactive device from entering into a sleep/idle mode. Lights will always be on.
    /// </summary>
    static bool unattendedMode = false;
    
    /// <summary>
    /// Used to keep timer running/alive. Timer controls whether unattended mode
    /// should be on or off.
    /// </summary>
    static Timer keepAwakeTimer = null;

    static Timer autoAwayTimer = null;

    #endregion
  }
}
