/*
 * Keeps an in-memory log as one bounded text buffer that the UI can show, and persists it together
 * with the current level. Callers use the level-filtered info, debug, trace and error methods,
 * which only queue entries. A background thread started by the static constructor drains that
 * queue, formats each entry, appends it to the shared StringBuilder, trims the oldest text, and
 * raises LogChanged through JiveTalkParams.BeginInvoke. A second background thread loads the saved
 * log and level at startup, so text may already be buffered when it runs. Changes to the buffer
 * and the queue are made under a lock on each object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Prireria.JiveTalk.Persist;
using Prireria.JiveTalk.View;
using System.Diagnostics;

namespace Prireria.JiveTalk {
    public delegate void LogChangedEventHandler(Object sender, EventArgs args);

    public delegate void LogLevelChangedEventHandler(Object sender, EventArgs args);

    public class Log {
        public const int MAX_BUFFER_SIZE = 100000;

        private const string TYPE_LOG = "LOG";

        private const string KEY_DEFAULT_LOG = "DEFAULT";
        private const string KEY_LOG_LEVEL = "LEVEL";

        public static event LogChangedEventHandler LogChanged;

        public static event LogLevelChangedEventHandler LevelChanged;

        /// <summary>
        /// Messages are written only when their level's value is at or above this one; see
        /// isLevelEnabled.
        /// </summary>
        private static LogLevel level;

        private static StringBuilder _logContents;

        public static StringBuilder LogContents {
            get { return _logContents; }
        }

        /// <summary>
        /// One pending entry, holding the level label such as "INFO" or "ERROR" and the raw message
        /// before it is timestamped.
        /// </summary>
        private struct QueuedLogEntry {
            internal String level;
            internal String msg;
        }

        private static List<QueuedLogEntry> _logEntries = new List<QueuedLogEntry>();
        /// <summary>
        /// write signals this so the writer thread wakes at once instead of waiting out its
        /// timeout.
        /// </summary>
        private static AutoResetEvent _logNotifier = new AutoResetEvent(false);

        /// <summary>
        /// Capacity is set 500 over the cap, since the buffer briefly exceeds MAX_BUFFER_SIZE after
        /// an append and before the trim.
        /// </summary>
        static Log() {
            _logContents = new StringBuilder(MAX_BUFFER_SIZE + 500);

            // default to be an info log
            level = LogLevel.INFO;

            // Start the debug thread
            new Thread(runWriteLogQueue) {Name = "WriteLogThread", IsBackground = true}.Start();

            new System.Threading.Thread(Load) {Name = "LoadLogThread", IsBackground = true}.Start();
        }

        public static LogLevel Level {
            get { return level; }
            // Assigning the current value does nothing; a real change raises LevelChanged with a
            // null sender.
            set {
                if (level == value)
                    return;

                level = value;

                if (LevelChanged != null)
                    LevelChanged(null, new EventArgs());
            }
        }

        /// <summary>
        /// Sets the level directly and, unlike the Level setter, raises no LevelChanged event.
        /// </summary>
        public static void Set(LogLevel newLevel) {
            level = newLevel;
        }

        public static bool IsErrorEnabled {
            get { return isLevelEnabled(LogLevel.ERROR); }
        }

        public static bool IsInfoEnabled {
            get { return isLevelEnabled(LogLevel.INFO); }
        }

        public static bool IsDebugEnabled {
            get { return isLevelEnabled(LogLevel.DEBUG); }
        }

        public static bool IsTraceEnabled {
            get { return isLevelEnabled(LogLevel.TRACE); }
        }


        public static void info(String msg) {
            if (IsInfoEnabled)
                write("INFO", msg);
        }

        public static void trace(String msg) {
            if (IsTraceEnabled)
                write("TRACE", msg);
        }

        public static void debug(String msg) {
            if (IsDebugEnabled)
                write("DEBUG", msg);
        }

        public static void error(String msg) {
            if (IsErrorEnabled)
                write("ERROR", msg);
        }

        public static void error(System.Exception ex) {
            if (IsErrorEnabled)
                write("ERROR",
                      "exception=" + ex.GetType() + ", msg=" + ex.Message + ", Trace=" + ex.StackTrace);
        }
        public static void error(String msg, System.Exception ex) {
            if (IsErrorEnabled)
                write("ERROR",
                      msg + ", exception=" + ex.GetType() + ", msg=" + ex.Message + ", Trace=" + ex.StackTrace);
        }

        /// <summary>
        /// Compares enum values, so with level INFO a message is enabled when its level's value is
        /// not below INFO's.
        /// </summary>
        private static Boolean isLevelEnabled(LogLevel inQuestion) {
            return (inQuestion >= level);
        }

        /// <summary>
        /// Empties the buffer under its lock, then raises LogChanged synchronously on the calling
        /// thread.
        /// </summary>
        internal static void Clear() {
            lock (_logContents) _logContents.Remove(0, _logContents.Length);

            if (LogChanged != null)
                LogChanged(null, new EventArgs());
        }

        /// <summary>
        /// Only enqueues the entry and signals the writer thread, so it returns quickly;
        /// timestamping and buffering happen later on that thread.
        /// </summary>
        internal static void write(string level, string msg) {
            QueuedLogEntry entry;
            entry.level = level;
            entry.msg = msg;
            lock (_logEntries) _logEntries.Add(entry);
            _logNotifier.Set();
        }

        /// <summary>
        /// Runs on the writer thread. The entry goes to the debug output without a timestamp, then
        /// into the buffer as "time [LEVEL] msg", with CRLF separating it from earlier text. If the
        /// buffer then exceeds the cap, the oldest characters are removed, so at 100,050 characters
        /// the first 50 are dropped.
        /// </summary>
        private static void DoWrite(QueuedLogEntry entry) {
            String level = entry.level;
            String msg = entry.msg;

            System.Diagnostics.Debug.WriteLine(msg, level);

            msg =
                DateTime.Now.ToShortTimeString() + " [" + level + "] " + msg;

            lock (_logContents) {
                if (_logContents.Length > 0)
                    msg = "\r\n" + msg;

                _logContents.Append(msg);

                if (_logContents.Length > MAX_BUFFER_SIZE) {
                    _logContents.Remove(0, _logContents.Length - MAX_BUFFER_SIZE);
                }
            }

            if (LogChanged != null) {
                // The handler check is repeated inside the queued delegate because a handler may
                // be detached before the delegate runs.
                JiveTalkParams.BeginInvoke((InvokeDelegate)delegate {
                                               if (LogChanged != null) LogChanged(null, new EventArgs());
                                           });
            }
        }

        /// <summary>
        /// Writes entries in arrival order and removes each one only after it has been written. The
        /// wait times out after 10 seconds, so the loop also runs when no signal arrives.
        /// </summary>
        private static void runWriteLogQueue() {
            while (true) {
                while (_logEntries.Count > 0) {
                    DoWrite(_logEntries[0]);
                    lock (_logEntries) _logEntries.RemoveAt(0);
                }
                _logNotifier.WaitOne(10000, false); // Wakes up every 10 seconds to check for more logs.
            }
        }

        /// <summary>
        /// Reads every LOG record, and for a repeated key the last record wins. A known level name
        /// sets Level, which raises LevelChanged; an unknown name is logged and the current level
        /// is kept. Any failure is logged rather than thrown.
        /// </summary>
        internal static void Load() {
            try {
                List<Persist.Record> records = PersistUtils.INSTANCE.LoadAllRecords(TYPE_LOG);
                if (records.Count == 0)
                    return;

                string loadedLog = null;
                string loadedLevel = null;
                foreach (Record r in records) {
                    if (r.Key.Equals(KEY_DEFAULT_LOG)) {
                        loadedLog = r.ValueAsString;
                    } else if (r.Key.Equals(KEY_LOG_LEVEL)) {
                        loadedLevel = r.ValueAsString;
                    }
                }

                if (TextUtil.isNotEmpty(loadedLevel)) {
                    if ("trace".Equals(loadedLevel)) {
                        Level = LogLevel.TRACE;
                    } else if ("debug".Equals(loadedLevel)) {
                        Level = LogLevel.DEBUG;
                    } else if ("info".Equals(loadedLevel)) {
                        Level = LogLevel.INFO;
                    } else if ("error".Equals(loadedLevel)) {
                        Level = LogLevel.ERROR;
                    } else if ("silent".Equals(loadedLevel)) {
                        Level = LogLevel.SILENT;
                    } else {
                        Log.error("INVALID SAVED LEVEL: "  + loadedLevel);
                    }
                }

                // The saved text is placed in front of anything buffered since startup, with a
                // CRLF between them, so older history comes before newer lines.
                if (TextUtil.isNotEmpty(loadedLog)) lock (_logContents) {
                    if (_logContents.Length > 0)
                        _logContents.Insert(0, "\r\n");
                    _logContents.Insert(0, loadedLog);
                }

                if (IsDebugEnabled)
                    debug("Log Loaded");
            } catch (Exception e) {
                Log.error("Error loading log", e);
            }
        }

        /// <summary>
        /// Writes the whole buffer and the level name as LOG records. A level outside the five
        /// named ones saves no level record. Failures are shown to the user through DisplayUtils.
        /// </summary>
        internal static void Save() {
            try {
                bool isAdded;
                lock (_logContents) PersistUtils.INSTANCE.SetRecord(TYPE_LOG, KEY_DEFAULT_LOG, _logContents.ToString(), out isAdded);

                string levelAsString = null;
                switch (Level) {
                    case LogLevel.TRACE:
                        levelAsString = "trace";
                        break;
                    case LogLevel.DEBUG:
                        levelAsString = "debug";
                        break;
                    case LogLevel.INFO:
                        levelAsString = "info";
                        break;
                    case LogLevel.ERROR:
                        levelAsString = "error";
                        break;
                    case LogLevel.SILENT:
                        levelAsString = "silent";
                        break;
                }

                if (TextUtil.isNotEmpty(levelAsString)) {
                    PersistUtils.INSTANCE.SetRecord(TYPE_LOG, KEY_LOG_LEVEL, levelAsString, out isAdded);
                }
            } catch (Exception e) {
                DisplayUtils.ShowError("Unable to save log", "Error", e);
            }
        }
    }
}
