/*
 * Caches buddy icons in memory by each owner's Key, where an owner is either an account or one of
 * its contacts, and mirrors them to a BuddyIcon table in SQL Server Compact. The static
 * constructor creates the table when it is missing and registers a shutdown handler that disposes
 * the cached data. Init fills the cache from every row; after that, lookups read only the cache.
 * SetBuddyIcon and RemoveIcon change the cache at once and defer the database work to
 * PersistUtils.QueueUpdate. CheckBuddyIcon compares an advertised hash with the cached one to tell
 * callers whether new image data is needed.
 */
using System;
using System.Data.SqlServerCe;
using System.Collections.Generic;
using System.Data;
using Prireria.JiveTalk.Domain;
using Prireria.JiveTalk.Persist;
using Prireria.JiveTalk.View;

namespace Prireria.JiveTalk.Persist {
    public class BuddyIconStore {
        /// <summary>
        /// Holds one entry per owner Key; a later write for the same key replaces the earlier
        /// entry.
        /// </summary>
        private static Dictionary<string, BuddyIconData> _buddyIcons = new Dictionary<string, BuddyIconData>();

        /// <summary>
        /// A hash value that means the owner has no icon; CheckBuddyIcon compares against its
        /// upper-cased Base64 form.
        /// </summary>
        private static byte[] NO_ICON_HASH = new byte[] { 0x2, 0x1, 0xD2, 0x4, 0x72 };
        private static string NO_ICON_HASH_BASE_64 = Convert.ToBase64String(NO_ICON_HASH).ToUpper();

        static BuddyIconStore() {
            // A row with a null BuddyUserName is the account's own icon; otherwise the row belongs
            // to that contact of the account.
            PersistUtils.INSTANCE.CheckCreateTable("BuddyIcon",
                                                   "CREATE TABLE BuddyIcon (\n" +
                                                   "BuddyIconID int IDENTITY NOT NULL PRIMARY KEY,\n" +
                                                   "Account nVarchar(100) NOT NULL,\n" +
                                                   "BuddyUserName nVarChar(100) NULL,\n" +
                                                   "Hash nVarChar(255) NOT NULL,\n" +
                                                   "ImageData IMAGE NOT NULL)\n");


            Startup.ShutdownEvent += new ShutdownEventHandler(Startup_ShutdownEvent);
        }

        /// <summary>
        /// Disposes each cached icon and empties the cache, so later lookups return null.
        /// </summary>
        private static void Startup_ShutdownEvent(Object sender, EventArgs args) {
            if (_buddyIcons != null) {
                foreach (BuddyIconData data in _buddyIcons.Values) {
                    data.Dispose();
                }

                _buddyIcons.Clear();
            }
        }


        /// <summary>
        /// Reads every row and rebuilds its owner: a null BuddyUserName makes the Account the
        /// owner, and any other value makes a new Contact of that account. When two rows share an
        /// owner key, the later row wins. After the loop, the buddy list model is invalidated
        /// through BeginInvoke so it redraws with the icons. Errors are logged, and the reader and
        /// connection are closed in every case.
        /// </summary>
        public static void Init() {
            SqlCeConnection conn = null;
            SqlCeResultSet rs = null;
            try {
                conn = PersistUtils.INSTANCE.OpenConnection();
                SqlCeCommand cmd =
                    new SqlCeCommand(
                        "SELECT BuddyIconID, Account, BuddyUserName, Hash, ImageData FROM BuddyIcon",
                        conn);
                rs = cmd.ExecuteResultSet(ResultSetOptions.Scrollable);
                while (rs.Read()) {
                    Int32 buddyIconID = rs.GetInt32(0);
                    String account = rs.GetString(1);
                    String buddyUsername = rs.IsDBNull(2) ? null : rs.GetString(2);
                    String hash = rs.GetString(3);
                    Byte[] imgData = rs.GetSqlBinary(4).Value;

                    Account acct = Domain.Accounts.GetAccount(account);
                    Contact buddy = null;
                    if (buddyUsername != null)
                        buddy = new Domain.Contact(acct, buddyUsername);

                    BuddyIconData data =
                        new BuddyIconData(buddyIconID, buddy == null ? (IBuddyIconOwner) acct : (IBuddyIconOwner) buddy, hash, imgData);
                    _buddyIcons[data.Owner.Key] = data;

                    Log.info("loaded icon for " + data.Owner.Key);
                }

                // invalidate buddy list to force update with icon
                Prireria.JiveTalk.JiveTalkParams.BeginInvoke(
                    (InvokeDelegate)delegate { Prireria.JiveTalk.View.BuddyListController.INSTANCE.InvalidateModel(); });
            } catch (Exception e) {
                Log.error("Unexpected exception when loading buddy icons", e);
            } finally {
                if (rs != null)
                    rs.Close();
                if (conn != null)
                    conn.Close();
            }
        }

        /// <summary>
        /// Queries the table for one owner without touching the cache. A Contact is matched by
        /// account key and user name; any other owner is cast to Account and matched on a null
        /// BuddyUserName. Returns the first matching row's data, or null when nothing matches or
        /// any exception occurs.
        /// </summary>
        public static BuddyIconData LoadBuddyIconFromDB(IBuddyIconOwner owner) {
            SqlCeConnection conn = null;
            SqlCeResultSet rs = null;
            try {
                conn = PersistUtils.INSTANCE.OpenConnection();

                Contact buddy = owner as Contact;
                Account account = (buddy == null ? (Account) owner : buddy.Account);
                SqlCeCommand cmd = new SqlCeCommand(buddy == null ?
                    "SELECT BuddyIconID, Account, BuddyUserName, Hash, ImageData FROM BuddyIcon WHERE Account=@account AND BuddyUserName IS NULL"
                    : "SELECT BuddyIconID, Account, BuddyUserName, Hash, ImageData FROM BuddyIcon WHERE Account=@account AND BuddyUserName=@buddyUsername",
                    conn);

                cmd.Parameters.Add("@account", SqlDbType.NVarChar).Value = account.Key;
                if (buddy != null)
                    cmd.Parameters.Add("@buddyUsername", SqlDbType.NVarChar).Value = buddy.UserName;

                rs = cmd.ExecuteResultSet(ResultSetOptions.Scrollable);
                if (rs.Read()) {
                    Int32 buddyIconID = rs.GetInt32(0);
                    String hash = rs.GetString(3);
                    Byte[] imgData = rs.GetSqlBinary(4).Value;
                    BuddyIconData data =
                        new BuddyIconData(buddyIconID, owner, hash, imgData);

                    Log.info("loaded icon for " + owner.Key);

                    return data;
                }
                return null;
            } catch (Exception e) {
                Log.error("Unexpected exception when loading buddy icons", e);
                return null;
            } finally {
                if (rs != null)
                    rs.Close();
                if (conn != null)
                    conn.Close();
            }
        }

        /// <summary>
        /// Reads only the cache, so an owner that has a stored row but no cache entry yields null.
        /// </summary>
        public static BuddyIconData GetIconData(IBuddyIconOwner owner) {
            BuddyIconData data = null;
            if (_buddyIcons.TryGetValue(owner.Key, out data)) {
                return data;
            }

            return null;
        }

        /// <summary>
        /// Drops the cached entry immediately; the row is deleted later on the update queue, after
        /// any save queued before it, and only if it was saved by then.
        /// </summary>
        public static void RemoveIcon(IBuddyIconOwner owner) {
            BuddyIconData data = null;
            if (_buddyIcons.TryGetValue(owner.Key, out data))
                _buddyIcons.Remove(owner.Key);

            if (data == null)
                return;

            PersistUtils.QueueUpdate(delegate { if (data.IsSaved) DeleteIcon(data); }, "delete icon: " + owner.Key);
        }

        /// <summary>
        /// Deletes the row by its id; a failure is logged and not rethrown.
        /// </summary>
        private static void DeleteIcon(BuddyIconData data) {
            SqlCeConnection conn = null;
            try {
                conn = PersistUtils.INSTANCE.OpenConnection();

                SqlCeCommand cmd =
                    new SqlCeCommand("DELETE FROM BuddyIcon WHERE BuddyIconID=@id", conn);
                    cmd.Parameters.Add("@id", SqlDbType.Int).Value = data.DB_ID;
                cmd.ExecuteNonQuery();
            } catch (Exception e) {
                Log.error("Unexpected error in remove icon: " + data.Owner.Key, e);
            } finally {
                if (conn != null)
                    conn.Close();
            }
        }

        /// <summary>
        /// Runs on the update queue. A saved icon is rewritten in place by its id. An unsaved icon
        /// is inserted, with DBNull in BuddyUserName for an account's own icon, and the new
        /// identity is stored in DB_ID so later updates and deletes by id reach that row. Errors
        /// are logged and not rethrown.
        /// </summary>
        private static void SaveIcon(BuddyIconData data) {
            SqlCeConnection conn = null;
            try {
                conn = PersistUtils.INSTANCE.OpenConnection();

                if (data.IsSaved) {
                    SqlCeCommand cmd =
                        new SqlCeCommand("UPDATE BuddyIcon SET Hash=@hash, ImageData=@image WHERE BuddyIconID=@id", conn);
                    cmd.Parameters.Add("@hash", SqlDbType.NVarChar).Value = data.IconHash;
                    cmd.Parameters.Add("@image", SqlDbType.Image).Value = data.IconData;
                    cmd.Parameters.Add("@id", SqlDbType.Int).Value = data.DB_ID;
                    cmd.ExecuteNonQuery();

                    Log.info("buddy icon updated: " + data.Owner.Key);
                } else {
                    SqlCeCommand cmd =
                        new SqlCeCommand("INSERT INTO BuddyIcon (Account, BuddyUserName, Hash, ImageData) " +
                            "VALUES (@account, @buddyUsername, @hash, @image)",
                                         conn);
                    cmd.Parameters.Add("@account", SqlDbType.NVarChar).Value = data.Account.Key;
                    cmd.Parameters.Add("@buddyUsername", SqlDbType.NVarChar).Value =
                        (data.Contact == null ? (Object) DBNull.Value : data.Contact.UserName);
                    cmd.Parameters.Add("@hash", SqlDbType.NVarChar).Value = data.IconHash;
                    cmd.Parameters.Add("@image", SqlDbType.Image).Value = data.IconData;
                    int newID = PersistUtils.INSTANCE.InsertRecordAndGetIdentity(cmd);
                    data.DB_ID = newID;

                    Log.info("buddy icon inserted, id=" + newID + ", " + data.Owner.Key);
                }
            } catch (Exception e) {
                Log.error("unexpected error in save icon: " + data.Owner.Key, e);
            } finally {
                if (conn != null) {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Returns null when no icon is cached; otherwise returns the owner's thumbnail limited by
        /// sizeLimit.
        /// </summary>
        public static AlphaImage GetBuddyIconImageSized(IBuddyIconOwner owner, int sizeLimit) {
            BuddyIconData data = GetIconData(owner);
            return (data == null ? null : data.GetThumbnailAlphaImage(sizeLimit));
        }

        public static AlphaImage GetBuddyIconImageRaw(IBuddyIconOwner owner) {
            BuddyIconData data = GetIconData(owner);
            return (data == null ? null : data.GetAlphaImage());
        }

        /// <summary>
        /// Returns true when the caller should fetch the image, meaning no icon is cached or the
        /// hash differs, compared without regard to case. The no-icon hash instead drops any cached
        /// icon, which queues deletion of its row, and returns false.
        /// </summary>
        public static Boolean CheckBuddyIcon(IBuddyIconOwner owner, String hash) {
            BuddyIconData data = GetIconData(owner);
            if (NO_ICON_HASH_BASE_64.Equals(hash.ToUpper())) {
                if (data != null) {
                    RemoveIcon(owner);
                }
                return false;
            } else {
                return (data == null || !data.IconHash.ToUpper().Equals(hash.ToUpper()));
            }
        }

        /// <summary>
        /// Invalid Base64 is logged and ignored, leaving any cached icon unchanged.
        /// </summary>
        public static void SetBuddyIcon(IBuddyIconOwner owner, String hash, String dataBase64) {
            Byte[] imageBytes = null;
            try {
                imageBytes = Convert.FromBase64String(dataBase64);
            } catch (Exception e) {
                Log.error("base64 conversion error", e);
                return;
            }

            SetBuddyIcon(owner, hash, imageBytes);
        }

        /// <summary>
        /// A new icon starts with row id 0, before any insert, while an existing one is updated in
        /// place. The cache holds the new data at once and the database write is queued. The queued
        /// delegate captures the same object, so a save that runs after further updates writes the
        /// latest values.
        /// </summary>
        public static void SetBuddyIcon(IBuddyIconOwner owner, String hash, Byte[] data) {
            BuddyIconData buddyIcon = GetIconData(owner);
            if (buddyIcon == null) {
                buddyIcon = new BuddyIconData(0, owner, hash, data);
                _buddyIcons[owner.Key] = buddyIcon;
            } else {
                buddyIcon.Update(hash, data);
            }

            PersistUtils.QueueUpdate(delegate { SaveIcon(buddyIcon); }, "save icon: " + owner.Key);
        }

    }
}
