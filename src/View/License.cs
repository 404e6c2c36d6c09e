/*
 * Keeps the activation key and its expiry in persisted LICENSE records, with static caches in
 * front of PersistUtils. CheckClientKey and DoWipeClientKey prompt the user and then call the
 * server; the getters load lazily from records and the setters write the record and update the
 * cache. WipeKey clears the records and resets both caches so the next read goes back to storage.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Prireria.DotNetUtils;


using Prireria.JiveTalk.Persist;

namespace Prireria.JiveTalk.View
{
    public class License
    {
        /// <summary>
        /// Sentinel expiry values: long.MaxValue is reported as USER, one less as DEVICE, 0 as
        /// BETA, rather than as dates.
        /// </summary>
        public const long PERPETUAL_EXP_TS = 9223372036854775807;
        public const long DEVICE_EXP_TS = 9223372036854775806;
        public const long BETA_EXP_TS = 0;

        private const string TYPE_LICENSE = "LICENSE";

        private const string KEY_CLIENT_KEY = "ClientKey";
        private const string KEY_EXP_TIME = "ExpTime";

        private static string _clientKey;
        /// <summary>
        /// long.MinValue marks that no expiry has been loaded or found.
        /// </summary>
        private static long _expTime = long.MinValue;

        internal static void CheckClientKey() {
            // Skips the prompt when a key is already stored; this path only requests the key from
            // the server and does not store it itself.
            if (GetClientKey() != null) return;

            // prompt for CK here
            DialogResult res = MessageBox.Show("Activate PrireriaIM?", "Activation", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button1);

            if (res == DialogResult.No) return;

            try {
                JiveTalkParams.Server.RequestClientKey(JiveTalkParams.DeviceID);
                MessageBox.Show("PrireriaIM activated");
            }
            catch (Exception e) {
                DisplayUtils.ShowError("Could not activate PrireriaIM, unable to get key", "Error", e);
            }
        }

        internal static void DoWipeClientKey() {
            string clientKey = GetClientKey();
            if (clientKey == null) return;

            // prompt for deletion here
            DialogResult res = MessageBox.Show("Delete Key?", "Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button1);

            if (res == DialogResult.No) return;

            try {
                // Local records are deleted before the server call, so if that call throws the key
                // is already gone locally and the error is shown.
                WipeKey();
                JiveTalkParams.Server.WipeClientKey(clientKey, JiveTalkParams.DeviceID);
                MessageBox.Show("Key Deleted");
            }
            catch (Exception e) {
                DisplayUtils.ShowError("Unable to delete key", "Error", e);
            }
        }

        internal static string GetClientKey() {
            // A null cache triggers a load, so while no ClientKey record exists every call rereads
            // the LICENSE records.
            if (_clientKey == null) {
                List<Record> records = PersistUtils.INSTANCE.LoadAllRecords(TYPE_LICENSE);

                foreach (Record r in records) {
                    if (!KEY_CLIENT_KEY.Equals(r.Key)) continue;

                    _clientKey = r.DecryptedString;
                    break;
                }

                // Only whether a key exists is logged; the key itself is masked.
                Log.info("CLIENT KEY: [" + (_clientKey == null ? "" : "***") + "]");
            }

            return _clientKey;
        }


        internal static void SetClientKey(string key) {
            Log.info("SET CLIENT KEY");

            bool successful;
            PersistUtils.INSTANCE.SetRecordEncrypted(TYPE_LICENSE, KEY_CLIENT_KEY, key, out successful);

            _clientKey = key;
        }

        internal static long GetExpirationTime() {
            if (_expTime == long.MinValue) {
                List<Record> records = PersistUtils.INSTANCE.LoadAllRecords(TYPE_LICENSE);

                foreach (Record r in records) {
                    if (!KEY_EXP_TIME.Equals(r.Key)) continue;

                    // The expiry is stored as decimal text by SetExpirationTime and parsed back
                    // here; a non-numeric value makes long.Parse throw.
                    _expTime = long.Parse(r.ValueAsString);
                    break;
                }
            }

            return _expTime;
        }

        internal static string GetExpirationString() {
            long expTime = GetExpirationTime();
            if (expTime == long.MinValue) return "N/A";
            if (expTime == 0) return "BETA";
            if (expTime == DEVICE_EXP_TS) return "DEVICE";
            if (expTime == PERPETUAL_EXP_TS) return "USER";

            // Any other value goes through Utils.FromUnixTime and is shown in local time.
            DateTime date = Utils.FromUnixTime(expTime);
            date = date.ToLocalTime();
            return date.ToString();
        }

        internal static void WipeKey() {
            PersistUtils.INSTANCE.DeleteAllRecords(TYPE_LICENSE);
            _expTime = long.MinValue;
            _clientKey = null;
        }

        internal static void SetExpirationTime(long expTime) {
            Log.info("SET EXP: " + expTime);

            bool successful;
            PersistUtils.INSTANCE.SetRecord(TYPE_LICENSE, KEY_EXP_TIME, "" + expTime, out successful);

            _expTime = expTime;
        }
    }
}
