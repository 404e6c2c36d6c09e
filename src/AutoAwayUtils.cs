/*
 * Sets accounts to away once the device has been idle, using System.Threading.Timer callbacks,
 * which run on thread-pool threads. A 15-second poll checks PowerUtils.IsIdle. Once the device is
 * idle, the poll is replaced by a delay of the preferred idle minutes, and setAutoAway then moves
 * available and chat accounts to away. BackFromIdle reverts those accounts and restarts polling.
 * All state is static, and only one timer is held at a time.
 */
#region

using System;

using Prireria.JiveTalk.Domain;
using Prireria.JiveTalk.Network;

using System.Collections.Generic;

using System.Threading;

using Prireria.JiveTalk;

#endregion

namespace Prireria.JiveTalk
{
    public class AutoAwayUtils
    {
        private static Server server
        {
            get
            {
                return JiveTalkParams.Server;
            }
        }

        // need to be able to cancel timers
        private static System.Threading.Timer autoAwayTimer;

        private static TimeSpan checkAutoAwaySpan;

        // need a flag that says if we are in auto away currently
        private static Boolean autoAway;

        static AutoAwayUtils()
        {
            checkAutoAwaySpan = TimeSpan.FromSeconds(15);
        }

        public static Boolean IsAutoAway
        {
            get
            {
                return autoAway;
            }
        }

        public static void InitCheckAutoAway()
        {                        
            StopAutoAwayTimer();
            // Every restart clears autoAway, including the restart made by a poll that found the
            // device not idle, so IsAutoAway is true only from setAutoAway until the next restart.
            autoAway = false;
            autoAwayTimer = new System.Threading.Timer(new TimerCallback(checkAutoAway), null, checkAutoAwaySpan, checkAutoAwaySpan);
        }

        private static void initChangeStatusTimer()
        {            
            TimeSpan awayTimeSpan = TimeSpan.FromMinutes(Preferences.INSTANCE.GetMinutesTillIdle);
            // The period equals the due time, but setAutoAway stops the timer on its first
            // callback, so it acts once. With 10 minutes till idle, accounts go away about 10
            // minutes after the poll that saw the device idle.
            autoAwayTimer = new System.Threading.Timer(new TimerCallback(setAutoAway), null, awayTimeSpan, awayTimeSpan);
        }

        public static void StopAutoAwayTimer()
        {
            if (autoAwayTimer != null)
            {
                autoAwayTimer.Dispose();
                autoAwayTimer = null;
            }
        }

        private static void checkAutoAway(Object token)
        {
            if (PowerUtils.IsIdle)
            {
                StopAutoAwayTimer();
                initChangeStatusTimer();
            }
            else
            {
                InitCheckAutoAway();
            }            
        }


        private static void setAutoAway(Object token)
        {
            StopAutoAwayTimer();
            autoAway = true;

            List<Account> activeAccts = new List<Account>();            
            // Only accounts in available or chat mode are changed, and SetStatus is skipped when
            // there are none.
            foreach (Account act in Accounts.AllAccounts)            
                if(act.Mode.Equals(Mode.AVAILABLE) || act.Mode.Equals(Mode.CHAT))
                    activeAccts.Add(act);
            
            if(activeAccts.Count > 0)
                server.SetStatus(activeAccts, Mode.AWAY, Preferences.INSTANCE.GetAutoAwayMessage);
        }
        
        
        public static void BackFromIdle()
        {
            StopAutoAwayTimer();

            if (IsAutoAway)
            {
                List<Account> acctsToRevert;
                foreach (Account act in Accounts.AllAccounts)
                {
                    // Only accounts still away with exactly the auto-away message are reverted, so
                    // an account set away with any other message keeps it. Each account goes back
                    // to its own SavedMode and SavedCustomMessage in a separate single-account
                    // SetStatus call.
                    if(act.Mode.Equals(Mode.AWAY) && act.CustomMessage.Equals(Preferences.INSTANCE.GetAutoAwayMessage))
                    {
                        acctsToRevert = new List<Account>();
                        acctsToRevert.Add(act);
                        server.SetStatus(acctsToRevert, act.SavedMode, act.SavedCustomMessage);
                    }
                }
            }

            // Polling restarts whether or not auto-away had fired.
            InitCheckAutoAway();
        }
    }
}
