/*
 * Models one presence resource of a contact, meaning a resource name with its mode, status text
 * and priority, plus static helpers that map Mode values to wire names and display labels and rank
 * modes for sorting. The two string arrays are indexed by the integer value of Mode, so
 * ConvertToIntMode, ConvertToModeDisplay and ConvertToStringMode all depend on the arrays keeping
 * the enum's order. The owning Contact is attached after construction through setOwner, and
 * Address and ToString read it, so they need that call first.
 */
using System;
using Prireria.JiveTalk.Persist;
using Prireria.JiveTalk.View;

namespace Prireria.JiveTalk.Domain {
    /**
     * This class represents a Jabber Resource. 
     * Attributes XMPP Resource include:
     * - Resource(Key)
     * - Presence(Mode)
     * - Presence Status
     * - Presence Priority
     */
    public class Resource {
        /// <summary>
        /// Display labels looked up by (int)mode; position i must describe the same mode as
        /// modeStringNames[i].
        /// </summary>
        public static string[] modeDisplay = new string[] {
                                                       "Offline",
                                                       "Invisible",
                                                       "Extended Away",
                                                       "Away",
                                                       "Available",
                                                       "In Chat",
                                                       "Busy"
                                                   };

        public static string[] modeStringNames = new string[] {
                                                            "offline",
                                                            "invisible",
                                                            "xa",
                                                            "away",
                                                            "available",
                                                            "chat",
                                                            "dnd"
                                                        };



        /// <summary>
        /// Searches modeStringNames in order and casts the matching index to Mode, so "away" at
        /// index 3 yields (Mode)3. Null, empty or unknown input yields Mode.OFFLINE, and an unknown
        /// value is also logged as an error. Matching is case-sensitive, so "Away" counts as
        /// unknown.
        /// </summary>
        public static Mode ConvertToIntMode(string stringMode) {
            if (stringMode == null || stringMode.Length == 0)
                return Mode.OFFLINE;

            for (int i = 0; i < modeStringNames.Length; i++) {
                if (stringMode.Equals(modeStringNames[i]))
                    return (Mode)i;
            }
            if (Log.IsErrorEnabled)
                Log.error("Invalid mode: " + stringMode);
            return Mode.OFFLINE;
        }

        /// <summary>
        /// A Mode whose integer value falls outside the array bounds throws
        /// IndexOutOfRangeException, as does ConvertToStringMode.
        /// </summary>
        public static string ConvertToModeDisplay(Mode mode) {
            return modeDisplay[(int)mode];
        }

        public static string ConvertToStringMode(Mode mode) {
            return modeStringNames[(int)mode];
        }

        private Contact _owner;
        private string _name;
        private int _priority;
        private Mode _mode;
        private string _status;

        /// <summary>
        /// A resource built this way has no status text and a priority of -1.
        /// </summary>
        public Resource(string name, Mode mode)
            : this(name, mode, null, -1) {
        }

        public Resource(string name, Mode mode, string status, int priority) {
            _name = name;
            _mode = mode;
            _status = status;
            _priority = priority;
        }

        public Contact Owner {
            get { return _owner; }
        }

        internal void setOwner(Contact c) {
            _owner = c;
        }

        public string Name {
            get { return _name; }
        }

        public int Priority {
            get { return _priority; }
        }

        public Mode Mode {
            get { return _mode; }
        }

        public String ModeAsString {
            get { return ConvertToModeDisplay(_mode); }
        }

        public String Status {
            get { return _status; }
        }

        /// <summary>
        /// Joins the owner's user name and the resource name, so owner "user" with resource "home"
        /// gives "user/home". A null or empty resource name gives just "user".
        /// </summary>
        public String Address {
            get {
                return _owner.UserName + ((_name == null || _name.Length == 0) ? "" : ("/" + _name));
            }
        }

        public override string ToString() {
            return _owner.ToString() + ((_name == null || _name.Length == 0) ? "" : ("/" + _name));
        }

        /// <summary>
        /// Ranks modes for sorting, with lower meaning more reachable: available and chat are 0,
        /// away is 1, xa and dnd are 2, invisible is 3, and everything else, offline included, is
        /// 4.
        /// </summary>
        public static int ModeOrder(Mode mode) {
            int i;
            switch (mode) {
                case Mode.AVAILABLE:
                case Mode.CHAT:
                    i = 0;
                    break;
                case Mode.AWAY:
                    i = 1;
                    break;
                case Mode.XA:
                case Mode.DND:
                    i = 2;
                    break;
                case Mode.INVISIBLE:
                    i = 3;
                    break;
                default:
                    i = 4;
                    break;
            }
            return i;
        }

        /// <summary>
        /// Negative when m1 ranks ahead of m2 and zero on a tie, so AVAILABLE against AWAY gives 0
        /// - 1 = -1 and CHAT against AVAILABLE gives 0.
        /// </summary>
        public static int CompareMode(Mode m1, Mode m2) {
            int i1 = ModeOrder(m1);
            int i2 = ModeOrder(m2);
            return i1 - i2;
        }
    }
}
