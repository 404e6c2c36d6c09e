using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Microsoft.WindowsMobile.Status;
using Prireria.JiveTalk.Domain;
using Prireria.DotNetUtils;
using System.Threading;
using System.Net;

namespace Prireria.JiveTalk.Network
{
    /// <summary>
    /// Summary description for Server.
    /// </summary>
    public class Server
    {
        public event IOStateChangedEventHandler IOStateChangedEvent;
        public event CoverageStateChangedEventHandler CoverageStateChangedEvent;

        private static readonly Guid DEFAULT_DEST_INTERNET = new Guid("436ef144-b4fb-4863-a041-8f905a62c572");

        private static readonly String VERSION_CHECK_URL = System.Configuration.ConfigurationManager.AppSettings["VersionCheckUrl"] ?? "http://www.imvendor.example/wm6/ppc/version.txt";

        public const String CALLBACK_CALLNAME = "listen";
        public const String SEND_MESSAGE_CALLNAME = "sendmessage";

        private const int MAX_NUMBER_OF_CALLBACK_ERRORS = 120;        

        private SocketConnection _conn;
        private bool _shutdown;
        private Queue<InvokeDelegate> _queue;
        private AutoResetEvent _queueNotifier;

        private IJiveTalkCallback _callback;

        private Dictionary<Account, String> _loggedInAccount;
        private JiveTalkParams _jtParams;

        private List<String> _receivedSysMsgIds;
        
        private int _ioErrorCount;
        private int _ioErrorStartTick;

        /// <summary>
        /// The Guid for the connection to use only when
        /// running on device
        /// the reason for this is because the device was losing
        /// the IAP for the device IP Address which caused all
        /// other apps to stop connecting
        /// </summary>
        private Guid guid_Dest_Internet;

        /// <summary>
        /// Create a new server with the specified callback object.
        /// </summary>
        /// <param name="callback">The JiveTalkCallback that events will be fired
        /// from</param>
        /// <param name="jtParams">the identifiers used to uniquely identify
        /// the client and device, etc.</param>
        public Server(JiveTalkParams jtParams, IJiveTalkCallback callback)
        {   
            _jtParams = jtParams;
            _callback = callback;

            _loggedInAccount = new Dictionary<Account, String>();
            _queue = new Queue<InvokeDelegate>();
            _receivedSysMsgIds = new List<string>();
            _queueNotifier = new AutoResetEvent(false);

            _shutdown = false;

            // start the execution loop that runs in the background
            // this thread will constantly monitor the status of the
            // queues and add execution the user requested
            startExecutionThread();

            // Mapping the bootstrap URL may fail on the emulator or on devices without a matching
            // destination. Either way a fixed destination guid is used instead.
            try
            {
                this.guid_Dest_Internet = Win32.MapURL(jtParams.BootstrapUrl);
            }
            catch (Exception exp)
            {
                Log.error("unable to map URL", exp);
                guid_Dest_Internet = Guid.Empty;
            }

            //get default wap connection id for login after no IP Address errors
            if (guid_Dest_Internet.Equals(Guid.Empty))
            {
                this.guid_Dest_Internet = DEFAULT_DEST_INTERNET;
                Log.error("SET INTERNET GUID TO DEFAULT");
            }
            else
            {
                Log.info("INTERNET GUID MAPPED");
            }            
        }

        /// <summary>
        /// Starts the background thread that runs the execution queue.
        /// </summary>
        private void startExecutionThread()
        {
            Thread execThread = new Thread(new ThreadStart(runExecutionLoop));
            execThread.Name = "ServerQueueExecThread";
            execThread.IsBackground = true;
            execThread.Start();
        }

        /// <summary>
        /// Returns a string representation of the session token.
        /// </summary>
        public String SessionToken
        {
            get
            {
                return _conn == null ? null : _conn.SessionToken;
            }
        }

        /// <summary>
        /// Return the bootstrap parameters for this server.
        /// </summary>
        public JiveTalkParams JiveTalkParameters
        {
            get { return _jtParams; }
        }

        public String ClientKey
        {
            get { return _jtParams.ClientKey; }
        }

        public String BootstrapUrl
        {
            get { return _jtParams.BootstrapUrl; }
        }

        /// <summary>
        /// Returns the session url in the format 
        /// device://tcpconn2/IPADDR:PORT
        /// 
        /// if this client is not logged in, null will be returned.
        /// </summary>
        public String SessionUrl
        {
            get { return _conn == null ? null : _conn.URL.ToString(); }
        }
        
        /// <summary>
        /// The guid for the connection to open.  This is mostly
        /// only used when running on the device, it is recommended 
        /// not to use this unless explicitly needed because the 
        /// default guid will be used.
        /// </summary>
        public Guid GuidDestConnection
        {
            get { return this.guid_Dest_Internet; }
        }

        /// <summary>
        /// Shutdown this server -> stop receiving callbacks, terminate
        /// all network connections and background threads.
        /// </summary>
        public void Shutdown()
        {
            // Logout runs directly rather than through the queue, because the queue is cleared and
            // the loop stopped right after.
            if (IsConnected)
                doLogout(null/*logout everyone*/);

            _shutdown = true;
            // Pending requests are dropped. Setting the event wakes the loop so it sees _shutdown
            // without waiting out the 10 seconds.
            lock (_queue) _queue.Clear();
            _queueNotifier.Set();

            closeConnection();
        }

        /// <summary>
        /// Queue an execution to the working queue.  The working queue
        /// is the queue that must be processed SEQUENTIALLY without overlapping
        /// callbacks unless explicitly allowed losing execution in this queue.
        /// 
        /// Typically all application executions do not happen concurrently, they
        /// can be tolerated in most instances and queued here.
        /// </summary>
        public void queueExecution(InvokeDelegate method)
        {
            lock (_queue) _queue.Enqueue(method);
            _queueNotifier.Set();
        }

        /// <summary>
        /// Set the status of the connection.
        /// </summary>
        public void SetStatus(List<Account> accts, Mode mode, String customMessage)
        {
            if (!IsConnected)
                throw new ConnectionException("Not Connected");

            // A null list means all accounts. An empty list is a no-op rather than an error.
            if (accts != null)
            {
                if (accts.Count == 0)
                    return; //no accts to set

                foreach (Account a in accts)
                {
                    if (!a.IsLoggedIn)
                        throw new ConnectionException("Not Logged In");
                }
            }

            // The network is checked on the caller's thread so the user sees coverage or retry
            // errors at once instead of through a later event.
            validateNetwork();

            //use delegate because the _conn.calls are serialized in the working queue
            queueExecution(delegate
            {
                DoSetStatus(accts, mode, customMessage, false/*not auto*/);
            });
        }

        private void DoSetStatus(List<Account> accts, Mode mode, String message, bool autoSet)
        {
            try
            {
                Dictionary<String, String> _params = new Dictionary<string, string>();

                if (accts != null)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (Account a in accts)
                    {
                        if (sb.Length > 0)
                            sb.Append('|');
                        sb.Append(a.Key);
                    }
                    _params["account"] = sb.ToString();
                }

                _params["mode"] = Resource.ConvertToStringMode(mode);

                if (!String.IsNullOrEmpty(message))
                    _params["message"] = message;

                Packet response
                    = _conn.call("setstatus", _params);

                AssertCallResultIsSuccessful(response);
            }
            catch (Exception exp)
            {
                if (Log.IsErrorEnabled)
                    Log.error("set status error", exp);
                // Errors from automatic status changes are only logged, so background updates do
                // not show error dialogs.
                if (!autoSet)
                    addEvent(new ExceptionEvent(exp));
            }
        }

        /// <summary>
        /// Call to send a message.  An error is returned if the certain params are not specified.
        /// </summary>
        public void SendMessage(Resource to, String room, String msg, InvokeDelegate onSentConfirm)
        {
            Account acct = to.Owner.Account;

            if (!IsConnected)
            {
                throw new ConnectionException("Not Connected");
            }

            if (!IsLoggedIn(acct))
            {
                throw new ConnectionException("Not Logged In");
            }

            validateNetwork();

            InvokeDelegate runnable = delegate
            {                
                try
                {
                    Dictionary<String, String> _params = new Dictionary<string, string>(5);

                    _params["account"] = acct.Key;
                    _params["to"] = to.Address;
                    if(TextUtil.isNotEmpty(room))
                    {
                        _params["room"] = room;
                    }
                    _params["body"] = msg;

                    // The response handler gets the message details so a send failure reported
                    // later can still be tied to this message.
                    _conn.call(SEND_MESSAGE_CALLNAME, _params, new SendMessageResponseHandler(this, acct, to, room, msg));                    

                    // The confirmation runs on the UI thread once the call has been made. It does
                    // not wait for delivery.
                    if (onSentConfirm != null)
                        JiveTalkParams.BeginInvoke(onSentConfirm);
                }
                catch (OutOfCoverageException e)
                {
                    AddSendMessageError(acct, to, room, "NO COVERAGE ERROR!!  Your message: " + msg, e);
                }
                catch (Exception exp)
                {
                    AddSendMessageError(acct, to, room, msg, exp);
                }
            };

            //queue sends instead of overlapping them because command requests can come in between, putting
            //them in order will cause less complications
            queueExecution(runnable);
        }

        /// <summary>
        /// A single background thread runs queued work one item at a time, in order. The 10 second
        /// wait bounds how long a missed signal can delay work, and it lets the loop notice
        /// _shutdown.
        /// </summary>
        private void runExecutionLoop()
        {
            while (!_shutdown)
            {
                InvokeDelegate exec = null;
                if (_queue.Count == 0)
                {
                    //wait for 10 seconds to see if we have to do anything
                    _queueNotifier.WaitOne(10000, false);
                }

                lock (_queue)
                {
                    if (_queue.Count > 0)
                        exec = _queue.Dequeue();
                }

                if (exec != null)
                {
                    try
                    {
                        // Exceptions are caught per delegate so one failing request cannot end the
                        // loop and stall every later request.
                        exec();
                    }
                    catch (Exception ex)
                    {
                        Log.error("unexpected error in delegate", ex);                        
                    }//catch
                }
            }//while

            Log.info("SHUTDOWN");
        }

        /// <summary>
        /// return true if a connection to the server can be made, this method
        /// sends test data to the server and verifies it gets the same data
        /// back.
        /// </summary>
        public bool PingServer()
        {
            Packet response = null;
            try
            {
                Dictionary<String, String> _params = new Dictionary<string, string>();

                // With a session open, the ping goes over the socket. Otherwise it goes over HTTP
                // to the bootstrap URL, so the result reflects only that transport.
                if (_conn != null)
                {
                    response = _conn.call("ping", _params);
                }
                else
                {
                    response = Packet.callHttp(_jtParams.BootstrapUrl, "ping", _params);
                }

                AssertCallResultIsSuccessful(response);                
                return true;
            }
            catch (Exception exp)
            {
                if (Log.IsErrorEnabled)
                    Log.error("Ping Server Error", exp);
                return false;
            }
        }

        /// <summary>
        /// call this method with a valid license key to get the client key
        /// the license key is generated for that client
        /// </summary>
        public void SetLicenseKey(String licenseKey, String deviceId)
        {
            CallLicense("set", licenseKey, null, deviceId, null);
        }

        /// <summary>
        /// call this method to wipe out the client key
        /// </summary>
        public void WipeClientKey(String clientKey, String deviceId)
        {
            CallLicense("delete", null, clientKey, deviceId, null);
        }

        /// <summary>
        /// request client key for a preloaded device
        /// </summary>
        public void RequestClientKey(String deviceId)
        {
            CallLicense("get", null, null, deviceId, null);
        }

        /// <summary>
        /// this method asks the server to send the client an sms with the 
        /// username:password to use to log into the server
        /// </summary>
        public void ActivatePIN(String deviceId, String phoneNumber)
        {
            CallLicense("activate", null, null, deviceId, phoneNumber);
        }

        public void CheckVersion()
        {
            queueExecution(delegate
            {
                CallVersionCheck();
            });
        }

        private void CallVersionCheck()
        {
            // The tick count is added to the query so caches along the way do not return an old
            // version file.
            String url = VERSION_CHECK_URL + "?" + "t=" + Environment.TickCount;

            try
            {
                int status;

                //read
                Byte[] raw
                    = Packet.callHttpRaw(url, null, out status);

                // Any status other than 200 is logged and dropped. No event is raised, so the
                // caller hears nothing.
                if (status != 200)
                {
                    Log.error("UNABLE TO CHECK VERSION!!, RESPONSECODE=" + status);
                    return;
                }

                String response = Encoding.UTF8.GetString(raw, 0, raw.Length).Trim();

                addEvent(new InfoUpdatedEvent("version", response));
            }
            catch(Exception exp)
			{
                Log.error("Unable to check version", exp);
			}//catch

        }

        private void CallLicense(String op, String licenseKey, String clientKey, String deviceId, String phoneNumber)
        {
            // Licence calls run on the caller's thread, not the queue, and rethrow every failure
            // to the caller.
            validateNetwork();
            Packet response = null;

            try
            {
                Dictionary<String, String> _params = new Dictionary<string, string>();
                _params["op"] = op;

                String device = JiveTalkParams.Device;
                String model = JiveTalkParams.DeviceModel;

                // Keys are masked in the log. Only their presence is recorded.
                Log.info("op=" + op + ", licenseKey=" + (licenseKey == null ? "null" : "****")
                    + ", clientKey=" + (clientKey == null ? "null" : "****") + ", deviceID=" + deviceId
                    + ", phone=" + phoneNumber + ", device=" + device + ", model=" + model);

                if (deviceId != null)
                    _params["pin"] = deviceId;
                if (phoneNumber != null)
                    _params["phonenumber"] = phoneNumber;
                if (device != null)
                    _params["device"] = device;
                if (model != null)
                    _params["model"] = model;
                if ("set".Equals(op))
                    _params["licensekey"] = licenseKey;
                if ("delete".Equals(op))
                    _params["clientkey"] = clientKey;

                response = Packet.callHttp(BootstrapUrl, "license", _params);

                XmlTextReader parser
                        = response.openReader();


                parser.Read();
                Parser.requireElement(parser, XmlNodeType.Element, "body");
                Parser.CheckCallResultIsSuccessful(parser);
                
                // A delete returns no key element, so nothing is read past the result.
                if (!"delete".Equals(op))
                {                    
                    parser.Read();
                    Parser.requireElement(parser, XmlNodeType.Element, "key");
                    String cKey = parser.GetAttribute("clientkey");
                    String expireTime = parser.GetAttribute("expirationtime");

                    //if type is perpetual, set the expiration time to LONG_MAX, this avoids us having to read the type
                    String type = parser.GetAttribute("type");
                    // The key type is folded into the expiration value so consumers read one
                    // field. Perpetual becomes Int64.MaxValue, NoTransfer becomes MaxValue minus
                    // 1, and Beta becomes 0. Other types keep the server's time.
                    if("Perpetual".Equals(type))
                        expireTime = "" + Int64.MaxValue;
                    else if("NoTransfer".Equals(type))
                        expireTime = "" + (Int64.MaxValue-1);
                    else if("Beta".Equals(type))
                        expireTime = "" + 0;
                     

                    addEvent(new InfoUpdatedEvent("clientkey", cKey));
                    addEvent(new InfoUpdatedEvent("expirationtime", expireTime));
                }
            }
            catch (Exception ite)
            {
                Log.error("call license error, " + op + ", " + ite.Message, ite);                

                throw ite;
            }
        }

        /// <summary>
        /// Log out accounts.  If an account is not specified, all accounts
        /// are logged out.
        /// </summary>
        /// <param name="account">the account to log out, or null for all</param>
        public void logoutAccounts(Account account)
        {
            if (!IsConnected)
            {
                throw new ConnectionException("Not Connected");
            }

            if (account != null && !IsLoggedIn(account))
            {
                throw new ConnectionException("Not Logged In");
            }

            queueExecution(delegate
            {
                doLogout(account);
            });
        }
        
        private void doLogout(Account account)
        {
            Packet logoutResponse = null;
            try
            {
                Dictionary<String, String> _params = new Dictionary<string, string>(2);

                // A null account logs out every account with one "all" request.
                if (account == null)
                    _params["all"] = "true";
                else
                    _params["account"] = account.Key;

                if (Log.IsInfoEnabled)
                    Log.info("calling log out for " + (account == null ? "all accounts" : account.Key));

                logoutResponse = _conn.call("disconnect", _params);

                if (Log.IsInfoEnabled)
                    Log.info("log out call returned for " + (account == null ? "all accounts" : account.Key));

                XmlTextReader parser
                    = logoutResponse.openReader();

                parser.Read();

                Parser.CheckCallResultIsSuccessful(parser);

                parser.Read();

                IXmlConstants mapping;

                while (parser.NodeType != XmlNodeType.EndElement)
                {
                    if (parser.NodeType == XmlNodeType.Element)
                    {
                        if ((mapping = XmlConstantsUtils.CheckConnectionEventTag(parser.Name)) != null)
                        {
                            ConnectionEvent evt = Parser.readConnectionEvent(parser, mapping);
                            if (!evt.IsConnected)
                                removeLoggedInAccount(evt.Account);

                            addEvent(evt);
                        }
                    }
                    parser.Read();
                }//while

                Parser.requireElement(parser, XmlNodeType.EndElement, "body");
            }
            catch (Exception exp)
            {
                if (Log.IsErrorEnabled)
                    Log.error("logout error, account=" + account, exp);
                //workaround, throw out connection now if failed on a specific account
                if (account != null)
                {
                    stopOnError(exp);
                }
                else
                {
                    //manually disconnect all accounts so there's no hang
                    Log.error("DISCONNECTING ALL ACCOUNTS");
                    addEvent(new ConnectionEvent(null, false, null));
                    removeAllLoggedInAccount();
                }
            }
        }

        /// <summary>
        /// Authenticate one or more accounts to the network.  The accounts and passwords
        /// must be the same length and the passwords in the same order as the accounts.
        /// (passwords[1] is the corresponding password for accts[1])
        /// 
        /// Accounts cannot be added once the login has started, if more accounts
        /// need to be authenticated, use addContact.  ANY AND ALL ACCOUNTS ADDED HERE WILL
        /// BE KEPT TRACK OF AND WILL BE SIGNED OUT WHEN LogoutAccounts IS CALLED
        /// 
        /// BlockingState will notify you if an account is blocked from continuting login
        /// because of a network error.
        /// </summary>
        public void loginAccounts(Account[] accts, String[] passwords)
        {
            // The check uses local state only. Any account already logged in rejects the whole
            // batch before anything is queued.
            foreach (Account a in accts)
            {
                if (IsLoggedIn(a))
                {
                    Log.error(a + " is logged in according to server state (multiple), returning...");
                    throw new ArgumentException(a + " is already logged in");
                }                
            }

            validateNetwork();

            queueExecution(delegate
                {
                    doLoginAccounts(accts, passwords, false);
                });                
        }

        private void doLoginAccounts(Account[] accts, String[] passwords, bool isRetry)
        {
            try
            {
                // Room is reserved for up to seven keys per account plus two extra. This is only a
                // capacity hint, so going over it just grows the dictionary.
                Dictionary<String, String>  _params 
                    = new Dictionary<string, string>(accts.Length * 7 + 2); //1 for mode, 1 for custom msg

                //if device is licensed, add the client key
                if (TextUtil.isNotEmpty(ClientKey))
                {
                    _params["key"] = ClientKey;
                }

                _params["accounts"] = "" + accts.Length;

                for (int i = 0; i < accts.Length; i++)
                {
                    _params["service" + i] = accts[i].Service;
                    _params["user" + i] = accts[i].UserName;
                    _params["password" + i] = passwords[i];

                    if (accts[i].Service.Equals("jabber") || accts[i].Service.Equals("gtalk"))
                    {
                        if (accts[i].ResourceName != null)
                            _params["resource" + i] = accts[i].ResourceName;
                        _params["priority" + i] = "" + accts[i].Priority;
                    }

                    if (accts[i].Service.Equals("jabber"))
                    {
                        if(accts[i].ServerHost != null)
                            _params["host" + i] = accts[i].ServerHost;
                        _params["port" + i] = "" + accts[i].ServerPort;
                        _params["legacyssl" + i] = "" + accts[i].IsLegacySSL;
                    }

                    // With log-in-last-status on, a first login uses the saved mode and message. A
                    // retry keeps the live mode so a reconnect does not undo a status the user set
                    // during the session.
                    if (Preferences.INSTANCE.IsLoginLastStatus)
                    {
                        Mode mode; String custMesg;

                        if (isRetry && accts[i].Mode != Mode.OFFLINE)
                        {
                            mode = accts[i].Mode;
                            custMesg = accts[i].CustomMessage;
                        }
                        else
                        {
                            mode = accts[i].SavedMode;
                            custMesg = accts[i].SavedCustomMessage;
                        }

                        _params["mode" + i] = Resource.ConvertToStringMode(mode);

                        if (TextUtil.isNotEmpty(custMesg))
                            _params["msg" + i] = custMesg;
                    }
                }


                Packet loginResponse;

                if (_conn != null)
                {
                    loginResponse = _conn.call("signon", _params);
                }
                else
                {
                    // Transport options such as encryption, compression, device identity and
                    // timeout are sent only on the first bootstrap signon. Later signons on an
                    // open socket reuse the session those options set up.
                    if (Preferences.INSTANCE.IsEncryptionOff)
                        _params["noencrypt"] = "true";
                    if (Preferences.INSTANCE.IsCompressionOn)
                        _params["zip"] = "true";

                    _params["device"] = JiveTalkParams.Device;
                    _params["deviceid"] = JiveTalkParams.DeviceID;

                    _params["dontuseprofile"] = "true";
                    _params["xf"] = "1";
                    _params["timeout"] = "1200";

                    _params["buddyicon"] = Preferences.INSTANCE.IsBuddyIconsEnabled ? "true" : "false";

                    loginResponse = Packet.callHttp(BootstrapUrl, "signon", _params);

                    DataCounter.LogSessionInitiated(isRetry);
                }//else _conn

                if (Log.IsTraceEnabled)
                    Log.trace(loginResponse.RawXml + "\n");


                XmlTextReader parser
                        = loginResponse.openReader();


                parser.Read();

                Parser.CheckCallResultIsSuccessful(parser);

                parser.Read();

                String session_URL = null;
                String session_IP = null;
                String session_Tok = null;
                int session_port = 0;

                List<ConnectionEvent> loginEvents = new List<ConnectionEvent>(accts.Length);

                int acctIndex = 0;

                while (parser.NodeType != XmlNodeType.EndElement)
                {
                    if (parser.NodeType == XmlNodeType.Element)
                    {
                        if ("sessionToken".Equals(parser.Name))
                        {
                            session_Tok = Parser.readSessionToken(parser, out session_URL, out session_IP, out session_port);
                        }
                        else if ("account".Equals(parser.Name))
                        {
                            String key;
                            bool blocked;
                            String reason;
                            bool connected;
                            Parser.readLoginAccount(parser, out key, out blocked, out reason, out connected);
                            //make sure theacct that gets back from the login response
                            //is in order
                            if (!accts[acctIndex].Key.Equals(key))
                            {
                                Log.error("UNEXPECTED ACCOUNT KEY RETURED ON LOGIN, expected=" + accts[acctIndex].Key + ", returned=" + key);
                                throw new Exception("Invalid account key returned: " + key);
                            }

                            if (!blocked)
                            {
                                // The password is kept alongside the account so RetryLoginOnce can
                                // sign in again without asking the user.
                                addLoggedInAccount(accts[acctIndex], passwords[acctIndex]);
                                //dont notify account has been connect
                                if (!isRetry)
                                {
                                    loginEvents.Add(new ConnectionEvent(accts[acctIndex], true, null));
                                }
                            }
                            else
                            {
                                loginEvents.Add(new ConnectionEvent(accts[acctIndex], false, new Exception(reason)));
                                removeLoggedInAccount(accts[acctIndex]);
                            }

                            acctIndex++;

                        }
                    }

                    parser.Read();
                }//while EndElement

                Parser.requireElement(parser, XmlNodeType.EndElement, "body");

                //only create the connection if its null, otherwise we've
                //already logged in, could be a retry..
                if (_conn == null && session_URL != null && session_Tok != null)
                {
                    _conn = new SocketConnection(this, toIPEndPoint(session_URL), session_Tok, session_port);
                }

                //notify
                foreach (ConnectionEvent evt in loginEvents)
                {
                    addEvent(evt);
                }            
            }
            catch (Exception exp)
            {
                Log.error("login error", exp);
                addEvent(new LoginErrorEvent(accts, exp));
            }
        }

        /// <summary>
        /// Add a contact to the specified group.
        /// </summary>
        public void addContact(Contact contact, String group)
        {
            validateNetwork();

            queueExecution(delegate
            {
                DoAddContact(contact, group);
            });
        }

        /// <summary>
        /// Update the nickname of a contact.
        /// </summary>
        public void updateContact(Contact contact)
        {
            validateNetwork();

            queueExecution(delegate
            {
                DoUpdateContact(contact);
            });
        }

        /// <summary>
        /// Move a contact from one group to another.
        /// </summary>
        public void moveContact(Contact contact, String newGroup, String oldGroup)
        {
            validateNetwork();

            queueExecution(delegate
            {
                DoMoveContact(contact, newGroup, oldGroup);
            });
        }

        /// <summary>
        /// Remove a contact.
        /// </summary>
        public void removeContact(Contact contact)
        {
            validateNetwork();

            queueExecution(delegate
            {
                DoRemoveContact(contact);
            });
        }

        /// <summary>
        /// Block a buddy.
        /// </summary>
        public void blockBuddy(Contact contact)
        {
            validateNetwork();

            queueExecution(delegate
            {
                DoBlockBuddy(contact);
            });
        }

        /// <summary>
        /// Unblock a buddy.
        /// </summary>
        public void unBlockBuddy(Contact contact)
        {
            validateNetwork();

            queueExecution(delegate
            {
                DoUnBlockBuddy(contact);
            });
        }

        /// <summary>
        /// Request the buddy icon of a buddy, the request is dropped
        /// if the network is not available.
        /// </summary>
        public void requestBuddyIcon(Account acct, String buddyUsername)
        {
            // Icon requests are optional, so a bad network silently drops them instead of throwing
            // to the caller.
            try
            {
                validateNetwork();
            }
            catch (Exception exp)
            {
                Log.error("network not valid", exp);
                return;
            }

            queueExecution(delegate
            {
                DoRequestBuddyIcon(acct, buddyUsername);
            });
        }

        private void DoRequestBuddyIcon(Account acct, String buddyUsername)
        {
            try
            {
                Dictionary<String, String> _params = new Dictionary<string, string>(2);

                _params["account"] = acct.Key;
                if (!String.IsNullOrEmpty(buddyUsername))
                    _params["buddy"] = buddyUsername;

                Packet response = _conn.call("requestbuddyicon", _params);

                AssertCallResultIsSuccessful(response);
            }
            catch (Exception exp)
            {
                Log.error("request buddy icon error", exp);
            }
        }

        private void DoAddContact(Contact contact, String group)
        {
            try
            {
                Dictionary<String, String> _params = new Dictionary<string, string>(2);

                _params["account"] = contact.Account.Key;
                _params["contact"] = contact.UserName;
                _params["nickname"] = contact.Name;
                _params["group"] = group;

                Packet response = _conn.call("addcontact", _params);

                AssertCallResultIsSuccessful(response);
            }
            catch (Exception exp)
            {
                if (Log.IsErrorEnabled)
                    Log.error("add contact error, contact= " + contact.UserName + " account=" + contact.Account, exp);
                addEvent(new ExceptionEvent(exp));
            }
        }

        private void DoUpdateContact(Contact contact)
        {
            try
            {
                Dictionary<String, String> _params = new Dictionary<string, string>(2);

                _params["account"] = contact.Account.Key;
                _params["contact"] = contact.UserName;
                _params["nickname"] = contact.Name;

                Packet response = _conn.call("editcontact", _params);

                AssertCallResultIsSuccessful(response);
            }
            catch (Exception exp)
            {
                if (Log.IsErrorEnabled)
                    Log.error("update contact error, contact= " + contact.UserName + " account=" + contact.Account, exp);
                addEvent(new ExceptionEvent(exp));
            }
        }

        private void DoMoveContact(Contact contact, String newGroup, String oldGroup)
        {
            try
            {
                Dictionary<String, String> _params = new Dictionary<string, string>(2);

                _params["account"] = contact.Account.Key;
                _params["contact"] = contact.UserName;
                _params["from"] = oldGroup;
                _params["to"] = newGroup;

                Packet response = _conn.call("movecontact", _params);

                AssertCallResultIsSuccessful(response);
            }
            catch (Exception exp)
            {
                if (Log.IsErrorEnabled)
                    Log.error("move contact group error, contact= " + contact.UserName + " account=" + contact.Account, exp);
                addEvent(new ExceptionEvent(exp));
            }
        }

        private void DoRemoveContact(Contact contact)
        {
            try
            {
                Dictionary<String, String> _params = new Dictionary<string, string>(2);

                _params["account"] = contact.Account.Key;
                _params["contact"] = contact.UserName;

                Packet response = _conn.call("removecontact", _params);

                AssertCallResultIsSuccessful(response);
            }
            catch (Exception exp)
            {
                if (Log.IsErrorEnabled)
                    Log.error("remove contact error, contact= " + contact.UserName + " account=" + contact.Account, exp);
                addEvent(new ExceptionEvent(exp));
            }
        }

        private void DoBlockBuddy(Contact contact)
        {
            try
            {
                Dictionary<String, String> _params = new Dictionary<string, string>(2);

                _params["account"] = contact.Account.Key;
                _params["contact"] = contact.UserName;

                Packet response = _conn.call("blockcontact", _params);

                AssertCallResultIsSuccessful(response);
            }
            catch (Exception exp)
            {
                if (Log.IsErrorEnabled)
                    Log.error("block buddy error, contact= " + contact.UserName + " account=" + contact.Account, exp);
                addEvent(new ExceptionEvent(exp));
            }
        }

        private void DoUnBlockBuddy(Contact contact)
        {
            try
            {
                Dictionary<String, String> _params = new Dictionary<string, string>(2);

                _params["account"] = contact.Account.Key;
                _params["contact"] = contact.UserName;

                Packet response = _conn.call("unblockcontact", _params);

                AssertCallResultIsSuccessful(response);
            }
            catch (Exception exp)
            {
                if (Log.IsErrorEnabled)
                    Log.error("unblock buddy error, contact= " + contact.UserName + " account=" + contact.Account, exp);
                addEvent(new ExceptionEvent(exp));
            }
        }

        private static IPEndPoint toIPEndPoint(String url)
        {
            if (TextUtil.isEmpty(url))
            {
                throw new ConnectionException("Invalid Url, EMPTY");
            }
            else if (!url.StartsWith("socket://"))
            {
                throw new ConnectionException("Invalid Url Format: " + url);
            }

            String[] parts = url.Substring(9).Split(':');

            IPAddress[] ipAddrs
                = Dns.GetHostEntry(parts[0]).AddressList;

            IPAddress addr = ipAddrs[0];

            int port = int.Parse(parts[1]);

            return new IPEndPoint(addr, port);
        }

        public bool IsConnected
        {
            get
            {
                return _loggedInAccount.Count > 0;
            }
        }

        public int LoggedInCount
        {
            get
            {
                return _loggedInAccount.Count;
            }
        }

        private void addLoggedInAccount(Account acct, String password)
        {
            _loggedInAccount[acct] = password;
        }

        public bool IsLoggedIn(Account acct)
        {
            return _loggedInAccount.ContainsKey(acct);
        }

        private void removeLoggedInAccount(Account acct)
        {
            // A logout notice for an unknown account is ignored, so a duplicate disconnect event
            // does not close a connection that other accounts still use.
            bool found = _loggedInAccount.Remove(acct);
            if (!found)
            {
                Log.error("Got removed for an account not logged in, ignoring...");
                return;
            }

            // When the last account leaves, the socket is closed and the error count cleared.
            // IsConnected is defined by this dictionary being non-empty.
            if (_loggedInAccount.Count == 0)
            {
                closeConnection();
                ClearIOErrors();
            }
        }

        private void removeAllLoggedInAccount()
        {
            _loggedInAccount.Clear();
            closeConnection();
            ClearIOErrors();
        }

        private void closeConnection()
        {
            if (_conn != null)
            {
                _conn.stop();
                _conn = null;
            }
        }

        /// <summary>
        /// stops the connection
        /// </summary>
        private void stop()
        {
            closeConnection();
            _shutdown = true;
        }

        /// <summary>
        /// One disconnect event with no account tells the application that every account went
        /// offline. Local state is then cleared and the socket closed.
        /// </summary>
        internal void stopOnError(Exception ex)
        {
            addEvent(new ConnectionEvent(null, false, ex));
            removeAllLoggedInAccount();

            Log.error("Stopped server for all accounts", ex);
        }

        /// <summary>
        /// increment the network error count
        /// </summary>
        internal void IncrementIOErrors()
        {
            bool notify;

            // A notification fires only on the move from a valid to an error state. The start tick
            // is set only then, so later errors in the same run keep the first tick, and the retry
            // window in HandleKeepAliveException counts from it.
            notify = IsConnectionValid;

            if (notify)
            {
                _ioErrorStartTick = Environment.TickCount;
            }            

            _ioErrorCount++;

            if (notify && IOStateChangedEvent != null)
            {
                InvokeDelegate notifyListeners = delegate
                {
                    IOStateChangedEvent(this, new System.EventArgs());
                };
                JiveTalkParams.BeginInvoke(notifyListeners);
            }            
        }

        /// <summary>
        /// the number of io errors which occured, or 0 if
        /// the connection is valid
        /// </summary>
        internal int IOErrorCount
        {
            get { return _ioErrorCount; }
        }

        /// <summary>
        /// returns true if the network is not in an error state
        /// </summary>
        internal bool IsConnectionValid
        {
            get { return _ioErrorCount == 0; }
        }

        /// <summary>
        /// clear the i/o error count
        /// </summary>
        internal void ClearIOErrors()
        {
            bool notify;

            // This mirrors IncrementIOErrors: listeners hear only the move from an error state
            // back to valid. Zeroing the start tick also stops HandleKeepAliveException from
            // timing an old error run.
            notify = !IsConnectionValid;

            _ioErrorCount = 0;
            _ioErrorStartTick = 0;

            if (notify && IOStateChangedEvent != null)
            {
                InvokeDelegate notifyListeners = delegate
                {
                    IOStateChangedEvent(this, new System.EventArgs());
                };
                JiveTalkParams.BeginInvoke(notifyListeners);
            }            
        }

        /// <summary>
        /// retry logging in from error
        /// </summary>
        internal void RetryLoginOnce()
        {
            // The error count is raised before the login is retried, so validateNetwork rejects
            // new user requests while the retry is in flight. Once the retry login succeeds, the
            // caller has to clear the count.
            IncrementIOErrors(); //increment io error    

            //clean up connection
            _conn.stop();
            _conn = null;

            // Accounts and passwords are copied in the dictionary's own order. doLoginAccounts
            // then expects the server to answer with accounts in this same order.
            Account[] accts = new Account[_loggedInAccount.Count];
            String[] pwds = new string[_loggedInAccount.Count];

            //copy accounts to new accounts list
            int n = 0;
            foreach (Account a in _loggedInAccount.Keys)
            {
                accts[n] = a;
                pwds[n] = _loggedInAccount[a];
                n++;
            }

            //call login accounts again
            doLoginAccounts(accts, pwds, true/* this is a retry login */);            
        }

        /// <summary>
        /// throws a Connection Exception if data coverage is not
        /// available or a connection retry is in progress.
        /// </summary>
        private void validateNetwork()
        {            
            // Coverage is checked before the retry state, so without coverage the user sees the
            // coverage message even during a retry.
            if (!IsCoverageAvailable)
                throw new OutOfCoverageException("Data network coverage unavailable, please try again later...");

            if (!IsConnectionValid)
                throw new ConnectionException("Connection retry in progress, please try again later...");
        }

        /// <summary>
        /// handle keep alive exception, waits a certain amout of time
        /// before exiting
        /// </summary>
        internal void HandleKeepAliveException(Exception ex)
        {
            IncrementIOErrors(); //increment error count
            int cur = Environment.TickCount;

            Log.error("keep alive exception, errorCount=" + _ioErrorCount
                    + ", time=" + (cur - _ioErrorStartTick) / 60000 + " min", ex);            
            
            int diff = cur - _ioErrorStartTick;
            // The window is measured from the tick of the first error in the current run, so with
            // a retry span of 300000 ms, a first error at tick 1000000 and this one at 1300000
            // give a diff of 300000 and stop every account. A start tick of zero means no run is
            // being timed, so nothing is stopped on that test alone.
            if ((_ioErrorStartTick > 0)
                && (diff >= Preferences.INSTANCE.RetryTimespanInMilliseconds))
            {
                stopOnError(ex);
            }
            else
            {
                // Out of coverage waits up to 30 seconds for the radio to come back. Any other
                // error only pauses five seconds from the second error on, so the first failure is
                // retried at once.
                if (ex is OutOfCoverageException)
                {
                    outOfCoverageWait();
                }
                else if(_ioErrorCount > 1)
                {
                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// waits till data coverage returns but only
        /// for 30 seconds
        /// </summary>
        private void outOfCoverageWait()
        {
            int startTick = Environment.TickCount;

            Log.info("Out of coverage wait start");
            bool coverageBack = false;

            //go into a loop for 30 seconds, test the connection
            while (IsConnected && !_shutdown && (Environment.TickCount - startTick < 30 * 1000))
            {
                if (IsCoverageAvailable)
                {
                    coverageBack = true;

                    if (PingServer())
                        ClearIOErrors();
                    break;
                }

                Thread.Sleep(500);
            }

            Log.info("Out of coverage ended, coverageBack=" + coverageBack + ", errCount=" + IOErrorCount);
        }

        /// <summary>
        /// Checks connection now, no retries on getting it
        /// </summary>        
        public static bool HasConnectionNow
        {
            get
            {
                int cell = SystemState.ConnectionsCellularCount;
                int wifi = SystemState.ConnectionsNetworkCount;
                int desktop = SystemState.ConnectionsDesktopCount;

                if (Log.IsDebugEnabled)
                    Log.debug("Cellular: " + cell + ", WLan: " + wifi + ", Desktop: " + desktop);

                return ((cell > 0) || (wifi > 0) || (desktop > 0));
            }
        }

        /// <summary>
        /// Checks phone network status
        /// </summary>
        public static bool IsRadioActive
        {
            get
            {
                // Cell counts only with the radio present, switched on, and GPRS or 1xRTT
                // coverage. Wi-Fi counts when it is present and powered, even if it is not
                // associated.
                bool cell = SystemState.PhoneRadioPresent && !SystemState.PhoneRadioOff && (SystemState.PhoneGprsCoverage || SystemState.Phone1xRttCoverage);
                if (cell)
                {
                    if (Log.IsDebugEnabled)
                        Log.debug("cell: " + cell);
                    return true;
                }

                //checks wifi status
                bool wifi = SystemState.WiFiStateHardwarePresent && SystemState.WiFiStatePowerOn;
                if (wifi)
                {
                    if (Log.IsDebugEnabled)
                        Log.debug("wifi:" + wifi);
                    return true;
                }

                if (Log.IsDebugEnabled)
                    Log.debug("No data coverage");

                return false;                                
            }
        }

        /// <summary>
        /// This method will return true if an internet connection is possible, eg.,
        /// we may need to connect the phone before returning true.
        /// </summary>
        public static bool IsCoverageAvailable
        {
            // An active connection is enough. Otherwise an active cell or Wi-Fi radio counts only
            // when an internet connection can still be set up.
            get { return HasConnectionNow || (IsRadioActive && Win32.IsInternetConnectionPossible()); }
        }

        /// <summary>
        /// Call back parsing, recieve packets and events from the server.
        /// </summary>
        internal void parseCallback(Packet packet)
        {
            try
            {
                XmlTextReader parser = packet.openReader();

                parser.Read();
                Parser.requireElement(parser, XmlNodeType.Element, "body");
                parser.Read();
                List<Contact> contacts = new List<Contact>();

                List<BuddyIconEvent> buddy_icons = new List<BuddyIconEvent>();

                AccountsStatusChangeEvent asc = new AccountsStatusChangeEvent();

                bool ended = false;

                String elName;
                IXmlConstants mapping;

                while (parser.NodeType != XmlNodeType.EndElement)
                {
                    if (parser.NodeType == XmlNodeType.Element)
                    {
                        elName = parser.Name;
                        if (Log.IsTraceEnabled)
                            Log.trace("parsing stanza, id=" + parser.GetAttribute("id"));


                        // Contact presence and buddy icons are batched while contact tags come one
                        // after another. Any other tag flushes the batch first, so events reach
                        // the application in stream order.
                        if (XmlConstantsUtils.CheckContactTag(elName) == null)
                        {
                            if (contacts.Count > 0)
                            {
                                addEvent(new ContactsPresenceChangedEvent(contacts));
                                contacts = new List<Contact>();
                            }

                            if (buddy_icons.Count > 0)
                            {
                                foreach (BuddyIconEvent bie in buddy_icons)
                                {
                                    handleBuddyIconEvent(bie);
                                }

                                buddy_icons.Clear();
                            }
                        }//if it's not a contact tag, send contacts contacts to App


                        // A disconnect for one account drops it from the logged-in set. If it was
                        // the last one, the socket closes while this packet is still being parsed.
                        if ((mapping = XmlConstantsUtils.CheckConnectionEventTag(elName)) != null)
                        {
                            ConnectionEvent evt = Parser.readConnectionEvent(parser, mapping);
                            if (!evt.IsConnected)
                                removeLoggedInAccount(evt.Account);
                            addEvent(evt);
                        }
                        else if ((mapping = XmlConstantsUtils.CheckContactTag(elName)) != null)
                        {
                            Contact contact = Parser.readContact(parser, mapping);
                            contacts.Add(contact);

                            String hash = contact.GetExtendedProperty("buddyIconHash");
                            bool buddy_capable = _jtParams.IsBuddyIconCapable;
                            if (hash != null && buddy_capable)
                            {
                                //add as a buddy icon event
                                BuddyIconEvent bievt
                                    = new BuddyIconEvent(contact.Account, contact.UserName,
                                        hash, contact.GetExtendedProperty("buddyIconData"));
                                buddy_icons.Add(bievt);
                            }
                            else if (hash != null && !buddy_capable)
                            {
                                if (Log.IsDebugEnabled)
                                    Log.debug("Got icon hash but device not capable");
                            }
                        }
                        else if ((mapping = XmlConstantsUtils.CheckBuddyIconEventTag(elName)) != null)
                        {
                            BuddyIconEvent bie = Parser.readBuddyIconEvent(parser, mapping);

                            handleBuddyIconEvent(bie);
                        }
                        else if ((mapping = XmlConstantsUtils.CheckContactEventTag(elName)) != null)
                        {
                            ContactEvent c = Parser.readContactEvent(parser, mapping);
                            addEvent(c);
                        }
                        else if ((mapping = XmlConstantsUtils.CheckFileTransferTag(elName)) != null)
                        {
                            FileTransferRequest ft = Parser.readFileTransferRequest(parser, mapping);

                            addEvent(ft);
                        }
                        else if ((mapping = XmlConstantsUtils.CheckAcctPropertyTag(elName)) != null) //property events
                        {
                            AccountPropertyChangeEvent pevt = Parser.readAcctProperty(parser, mapping);
                            addEvent(pevt);
                        }
                        else if ((mapping = XmlConstantsUtils.CheckEndStreamTag(elName)) != null) //end session
                        {
                            String session = Parser.readTextToEndElement(parser, mapping.TAG_END_STREAM);
                            ended = true;

                            if (Log.IsTraceEnabled)
                                Log.trace("END session from server, session=" + session);
                        }
                        else if ((mapping = XmlConstantsUtils.CheckMessageTag(elName)) != null)
                        {
                            Message im = Parser.readMessage(parser, mapping);

                            DataCounter.LogMessageReceived();

                            addEvent(im);
                        }
                        else if ((mapping = XmlConstantsUtils.CheckSystemMessageTag(elName)) != null)
                        {
                            Message m = Parser.readSystemMessage(parser, mapping);
                            //dont allow dupped messages
                            if (!_receivedSysMsgIds.Contains(m.MessageID))
                            {
                                addEvent(m);
                                _receivedSysMsgIds.Add(m.MessageID);
                            }
                            else
                            {
                                Log.info("sys message " + m.ToString() + " already received");
                            }
                        }
                        else if ((mapping = XmlConstantsUtils.CheckInfoTag(elName)) != null) //info event
                        {
                            InfoUpdatedEvent ievt = Parser.readInfoEvent(parser, mapping);
                            addEvent(ievt);
                        }
                        else if ((mapping = XmlConstantsUtils.CheckStatusTag(elName)) != null)
                        {
                            AccountStatusChange ac = Parser.readAccountStatusEvent(parser, mapping);
                            asc.Add(ac);
                        }
                        else
                        {
                            Parser.handleUnexpectedTag(parser, elName);
                        }
                    }//if Element

                    if (Log.IsTraceEnabled)
                        Log.trace("next stanza");

                    parser.Read();

                    //dont do the require element because the next tag might be re-login for term session
                    if (ended)
                    {
                        //this is an error since end message took more than one stanza
                        try
                        {
                            Parser.requireElement(parser, XmlNodeType.EndElement, "body");
                            Log.error("GOT END MESSAGE");
                            removeAllLoggedInAccount();
                        }
                        catch (XmlParsingException)
                        {
                            Log.error("out of order end token, ignoring...");
                            ended = false;
                        }
                    }
                }//while EndElement

                if (contacts.Count > 0)
                {
                    addEvent(new ContactsPresenceChangedEvent(contacts));                                    
                }

                if (buddy_icons.Count > 0)
                {
                    foreach (BuddyIconEvent bie in buddy_icons)
                    {
                        handleBuddyIconEvent(bie);
                    }

                    buddy_icons.Clear();
                }


                //notify account status events
                if (!asc.IsEmpty)
                {
                    addEvent(asc);
                }


                if (Log.IsTraceEnabled)
                    Log.trace("end tag");

                Parser.requireElement(parser, XmlNodeType.EndElement, "body");
            }
            catch (Exception ex)
            {
                // Any parse or handling failure drops every account and closes the connection,
                // because the stream position can no longer be trusted.
                Log.error(ex);
                stopOnError(ex);
            }
        }

        /// <summary>
        /// send the buddy icon
        /// </summary>
        private void handleBuddyIconEvent(BuddyIconEvent evt)
        {
            if (_jtParams.IsBuddyIconCapable)
            {
                // Hash-only icon events go through the low-priority path. Events that carry icon
                // data are raised at once.
                if (evt.IsHashEvent)
                {
                    addLowPriorityEvent(evt);
                }
                else
                {
                    addEvent(evt);
                }
            }
            else
            {
                Log.info("Not Buddy Icon Capable");
            }
        }

        /// <summary>
        /// adds an event to the callback, if the main form is started, the event
        /// is practically pushed to the main thread and executed, otherwise
        /// the event is just executed in this thread.
        /// </summary>
        private void addEvent(IJiveTalkCallbackEvent evt)
        {
            // Once the main form is registered, events are marshalled to the UI thread and run
            // later. Before that they run synchronously on the caller's thread, which may be the
            // queue thread or the socket thread.
            if (JiveTalkParams.IsMainFormRegistered)
            {
                InvokeDelegate fireEvent = delegate
                {
                    evt.FireEvent(_callback);
                };
                JiveTalkParams.BeginInvoke(fireEvent);
            }
            else
            {
                evt.FireEvent(_callback);
            }
        }

        /// <summary>
        /// sometimes a buddy icon event is not very important, it is logged
        /// and added like any other event.
        /// </summary>
        private void addLowPriorityEvent(BuddyIconEvent evt)
        {
            Log.info("add low priority event: " + evt);

            addEvent(evt);
        }

        /// <summary>
        /// Asserts that a call response is successful (status=200)
        /// </summary>
        internal static void AssertCallResultIsSuccessful(Packet packet)
        {
            // The response must be exactly an empty body holding only a successful result. Any
            // extra element fails the check and throws.
            XmlTextReader parser
                = packet.openReader();

            parser.Read();
            Parser.requireElement(parser, XmlNodeType.Element, "body");
            Parser.CheckCallResultIsSuccessful(parser);
            parser.Read();
            Parser.requireElement(parser, XmlNodeType.EndElement, "body");
        }

        /// <summary>
        /// gets fired whenever there is an error in sending
        /// a message corresponding to the specified jid
        /// </summary>
        internal void AddSendMessageError(Account acct, Resource resource, String room, String body, Exception ex)
        {
            if (Log.IsErrorEnabled)
                Log.error("send message error, resource=" + resource, ex);

            // When the resource is null the error is addressed to the account's own user name, so
            // it still has a conversation to appear in.
            Message m = new Message(null, // there is no group for im messages 
                /*account*/ acct,
                /*remoteAddr*/resource == null ? acct.UserName : resource.Address,
                /*senderAddr*/ acct.UserName, Utils.systemTimeInMillis(), body);
            if (room != null)
                m.Room = room;
            // 503 marks the message as a local send failure so the UI can show it as undelivered.
            // The body is the user's text, with a coverage note added for OutOfCoverageException.
            m.ErrorCode = 503; //the exception, internal server error

            addEvent(m);
        }
    }
}
