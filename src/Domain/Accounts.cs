/*
 * Keeps the process-wide list of accounts and mirrors it in an encrypted persistent store, one
 * record per account under the "Acct" type, keyed by the account Key. The static constructor loads
 * every record on first use. SaveAccount and RemoveAccount change the list, write or delete the
 * record, and then invalidate the buddy list model. Records are XML text built by ToXml and read
 * back by FromXml, both following one fixed element order. The remaining members scan the list
 * linearly to answer lookup and login-state questions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using Prireria.JiveTalk.Persist;
using Prireria.JiveTalk.View;
using System.Windows.Forms;

namespace Prireria.JiveTalk.Domain
{
    public class Accounts
    {
        private const string ACCT_DB_TYPE = "Acct";

        private static List<Account> accts;

        // just to get at the status
        private static Account _jtAccount;
        public static Account JTAccount { get { return _jtAccount; } }

        /// <summary>
        /// Runs before any member is first used. The "jt" account is built from the device ID and
        /// is kept out of the list that the scans below walk.
        /// </summary>
        static Accounts()
        {
            _jtAccount = new Account("jt", JiveTalkParams.DeviceID);
            accts = DoLoadAccounts();
        }

        /// <summary>
        /// A miss logs an error and returns a fresh Account built from the key, which is not added
        /// to the list. Changes to it are not kept unless it is saved as new, and a key without a
        /// colon makes that constructor throw.
        /// </summary>
        public static Account GetAccount(string accountKey)
        {
            foreach (Account a in accts)
            {
                if (a.Key.Equals(accountKey)) return a;
            }
            Log.error("ACCOUNT NOT FOUND, RETURNING NEW PROXY: " + accountKey);
            return new Account(accountKey);
        }

        /// <summary>
        /// When isNew is true the account is appended without a duplicate check, so passing true
        /// for an account already listed adds a second entry. When it is false, only the stored
        /// record under the same key is rewritten.
        /// </summary>
        public static void SaveAccount(Account acct, bool isNew, bool savePassword)
        {
            if (isNew)
            {
                accts.Add(acct);
                if (Log.IsInfoEnabled) Log.info("adding account " + acct);
            }

            DoSaveAccount(acct, savePassword);

            BuddyListController.INSTANCE.InvalidateModel();
        }

        /// <summary>
        /// Removal matches by Equals (service and user name) and then deletes the stored record for
        /// that key.
        /// </summary>
        public static void RemoveAccount(Account acct)
        {
            accts.Remove(acct);

            DoDeleteAccount(acct);


            BuddyListController.INSTANCE.InvalidateModel();
        }

        public static bool HasAccount(string service, string username)
        {
            string accountKey = service + ":" + username;
            foreach (Account a in accts)
            {
                if (a.Key.Equals(accountKey)) return true;
            }
            return false;
        }

        /// <summary>
        /// Works in memory only. It replaces the listed account equal to acct (same Key) or appends
        /// it, writes nothing to the store and does not invalidate the buddy list.
        /// </summary>
        public static void _AddAccount(Account acct)
        {
            if (accts.Contains(acct))
            {
                accts[accts.IndexOf(acct)] = acct;
            }
            else
            {
                accts.Add(acct);
            }
        }

        /// <summary>
        /// Returns a copy, so callers can add or remove entries without changing the internal list;
        /// the Account objects themselves are shared.
        /// </summary>
        public static List<Account> AllAccounts { get { return new List<Account>(accts); } }

        public static int Count { get { return accts.Count; } }

        public static List<Account> LoggedInAccounts
        {
            get
            {
                List<Account> loggedInAccts = new List<Account>();
                foreach (Account a in accts) { if (a.IsLoggedIn) loggedInAccts.Add(a); }
                return loggedInAccts;
            }
        }

        /// <summary>
        /// With no account logged in this returns just OFFLINE. Otherwise it returns the distinct
        /// modes of logged-in accounts in list order, so AVAILABLE, AWAY, AVAILABLE gives
        /// {AVAILABLE, AWAY}.
        /// </summary>
        public static Mode[] AllModes
        {
            get
            {
                if (!IsConnected) return new Mode[] { Mode.OFFLINE };

                List<Mode> ret = new List<Mode>();
                foreach (Account a in accts)
                {
                    if (a.IsLoggedIn)
                    {
                        if (ret.Contains(a.Mode)) continue;
                        ret.Add(a.Mode);
                    }
                }
                return ret.ToArray();
            }
        }

        /// <summary>
        /// OFFLINE also means "no mode yet". The first logged-in account's mode is taken, and any
        /// later logged-in account with a different mode returns false at once. Logged-in AWAY and
        /// AWAY give true with m = AWAY. AVAILABLE then AWAY gives false with m = AVAILABLE. None
        /// logged in gives false with m = OFFLINE.
        /// </summary>
        public static bool CheckAllAccountMode(out Mode m)
        {
            m = Mode.OFFLINE;
            foreach (Account a in accts)
            {
                if (a.IsLoggedIn)
                {
                    if (m == Mode.OFFLINE)
                    {
                        m = a.Mode;
                    }
                    else if (m != a.Mode)
                    {
                        return false;
                    }
                }
            }
            return (m != Mode.OFFLINE);
        }

        public static bool IsConnected
        {
            get
            {
                foreach (Account a in accts) { if (a.IsLoggedIn) return true; }
                return false;
            }
        }

        public static int NumberOfAutoLoginAccounts
        {
            get
            {
                int num = 0;
                foreach (Account a in accts) { if (a.IsAutoLogin) num++; }
                return num;
            }
        }

        public static int NumberOfLoggedInAccounts
        {
            get
            {
                int num = 0;
                foreach (Account a in accts) { if (a.IsLoggedIn) num++; }
                return num;
            }
        }

        /// <summary>
        /// The record is written as &lt;rec&gt;&lt;acct attrs&gt;service:user&lt;/acct&gt;, then
        /// optional &lt;pwd&gt; and &lt;status&gt;, then &lt;/rec&gt;, and FromXml reads the parts
        /// in this order. Attributes appear only when they differ from their defaults, so unset
        /// options read back as defaults.
        /// </summary>
        public static string ToXml(Account acct, bool savePassword)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<rec>").Append("<acct");
            if (acct.IsAutoLogin) sb.Append(" auto=\"true\"");
            if (acct.IsLoginInvisible) sb.Append(" loginInvisible=\"true\"");
            if (TextUtil.isNotEmpty(acct.ServerHost)) sb.Append(" host=\"" + TextUtil.EscapeForXML(acct.ServerHost) + "\"");
            if (acct.ServerPort != 0) sb.Append(" port=\"" + acct.ServerPort + "\"");
            if (acct.IsLegacySSL) sb.Append(" ssl=\"true\"");
            if (acct.IsPriorityDefined) sb.Append(" priority=\"" + acct.Priority + "\"");
            if (TextUtil.isNotEmpty(acct.ResourceName)) sb.Append(" resource=\"" + TextUtil.EscapeForXML(acct.ResourceName) + "\"");

            sb.Append(">").Append(TextUtil.EscapeForXML(acct.Key)).Append("</acct>");
            // When the password is not saved, the element is left out entirely, and FromXml reads
            // that back as a null password.
            if (savePassword)
            {
                sb.Append("<pwd>").Append(TextUtil.EscapeForXML(acct.Password)).Append("</pwd>");
            }

            // Status is stored only while the login-last-status preference is on. SavedMode never
            // yields OFFLINE here, because its getter maps OFFLINE to AVAILABLE.
            if (Preferences.INSTANCE.IsLoginLastStatus)
            {
                sb.Append("<status mode=\"").Append(Resource.ConvertToStringMode(acct.SavedMode)).Append("\">");
                string savedMsg = acct.SavedCustomMessage;
                if (TextUtil.isNotEmpty(savedMsg)) sb.Append(TextUtil.EscapeForXML(savedMsg));
                sb.Append("</status>");
            }

            sb.Append("</rec>");

            return sb.ToString();
        }

        /// <summary>
        /// Reads the ToXml layout with a forward-only reader, so the record must keep that element
        /// order. Parser.requireElement checks each expected node, and an exception here is caught
        /// by DoLoadAccounts.
        /// </summary>
        public static Account FromXml(string xml)
        {
            XmlTextReader xmlReader = new XmlTextReader(new StringReader(xml));
            xmlReader.Read();
            Parser.requireElement(xmlReader, XmlNodeType.Element, "rec");
            xmlReader.Read();

            Parser.requireElement(xmlReader, XmlNodeType.Element, "acct");
            bool auto = "true".Equals(xmlReader.GetAttribute("auto"));
            string host = xmlReader.GetAttribute("host");
            string port = xmlReader.GetAttribute("port");
            bool ssl = "true".Equals(xmlReader.GetAttribute("ssl"));
            string priority = xmlReader.GetAttribute("priority");
            string resource = xmlReader.GetAttribute("resource");
            bool loginInvisible = "true".Equals(xmlReader.GetAttribute("loginInvisible"));

            string acctName = Parser.readTextToEndElement(xmlReader, "acct");
            // The key text is split at its first colon, as the Account key constructor does.
            int i = acctName.IndexOf(':');
            string service = acctName.Substring(0, i);
            string user = acctName.Substring(i + 1);
            Account acct = new Account(service, user);
            Parser.requireElement(xmlReader, XmlNodeType.EndElement, "acct");
            xmlReader.Read();
            string pwd = null;
            if (xmlReader.NodeType == XmlNodeType.Element && "pwd".Equals(xmlReader.Name))
            {
                pwd = Parser.readTextToEndElement(xmlReader, "pwd");
                xmlReader.Read();
            }

            // These defaults apply when there is no status element: AVAILABLE and an empty
            // message. An empty string, unlike null, stops SavedCustomMessage from falling back to
            // the current message.
            string msg = "";
            Mode m = Mode.AVAILABLE;

            if (xmlReader.NodeType == XmlNodeType.Element && "status".Equals(xmlReader.Name))
            {
                m = Resource.ConvertToIntMode(xmlReader.GetAttribute("mode"));
                msg = Parser.readTextToEndElement(xmlReader, "status");
                xmlReader.Read();
            }

            acct.SavedMode = m;
            acct.SavedCustomMessage = msg;


            Parser.requireElement(xmlReader, XmlNodeType.EndElement, "rec");

            acct.IsAutoLogin = auto;
            acct.ServerHost = host;
            // A port that does not parse is logged and left at 0, which ToXml treats as unset.
            if (TextUtil.isNotEmpty(port))
            {
                try { acct.ServerPort = int.Parse(port); }
                catch (Exception ex) { Log.error("Invalid port stored: " + port + ", acct=" + acct); }
            }
            acct.Password = pwd;
            acct.IsLoginInvisible = loginInvisible;
            try
            {
                if (TextUtil.isNotEmpty(priority))
                {
                    // The value is parsed as a short, so a stored value outside -32768..32767 is
                    // logged and the priority stays undefined.
                    acct.Priority = short.Parse(priority);
                }
            }
            catch (Exception ex)
            {
                Log.error("Invalid priority stored: " + priority + ", acct=" + acct);
            }
            acct.IsLegacySSL = ssl;
            acct.ResourceName = resource;
            return acct;
        }

        private static void DoSaveAccount(Account acct, bool savePassword)
        {
            bool isNew;
            // The store reports whether the key was new, and that flag is used only for the log
            // line.
            PersistUtils.INSTANCE.SetRecordEncrypted(ACCT_DB_TYPE, acct.Key, ToXml(acct, savePassword), out isNew);

            if (Log.IsInfoEnabled) Log.info("Saved account " + acct + ", savePwd=" + savePassword + ", new=" + isNew);
        }

        private static void DoDeleteAccount(Account acct)
        {
            PersistUtils.INSTANCE.DeleteRecord(ACCT_DB_TYPE, acct.Key);
        }

        /// <summary>
        /// A record whose parsed key differs from its store key is skipped. A record that fails to
        /// parse is replaced by a stub made from the store key with auto-login off, so
        /// NumberOfAutoLoginAccounts does not count it. If even the stub cannot be built, the
        /// record is dropped.
        /// </summary>
        private static List<Account> DoLoadAccounts()
        {
            List<Record> recs = PersistUtils.INSTANCE.LoadAllRecords(ACCT_DB_TYPE);
            List<Account> ret = new List<Account>(recs.Count);
            foreach (Record rec in recs)
            {
                string accountKey = rec.Key;
                try
                {
                    Account account = Accounts.FromXml(rec.DecryptedString);
                    if (!accountKey.Equals(account.Key))
                    {
                        Log.error("INVALID ACCOUNT RECORD, KEY MISMATCH!!!");
                        continue;
                    }
                    ret.Add(account);
                }
                catch (Exception ex)
                {
                    Log.error("ERROR LOADING ACCOUNT: " + accountKey, ex);
                    try
                    {
                        // put a dummy stub there
                        Account acct = new Account(accountKey);
                        acct.IsAutoLogin = false;
                        ret.Add(acct);
                    }
                    catch (Exception e)
                    {
                        Log.error("ERROR CREATING STUB", e);
                    }
                }
            }
            return ret;
        }
    }
}
