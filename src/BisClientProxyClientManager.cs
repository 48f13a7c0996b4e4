using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Timers;
using BisClientProxyWcfContracts;
using BisClientProxyInterfaces.Authentication;
using BisClientProxyInterfaces.LogonData;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using BisClientProxyInterfaces.Entities;
using System.IO;
using Ixdalin.BIS.CommonRequirementsInterfaces;

namespace BisClientProxyWcfClient
{
    #region Classes

    #region public

    /// <summary>
    /// Indicates if the Multi-BIS feature is licensed
    /// </summary>
    public enum MultiBisFeatureLicensedResult
    {
        /// <summary>
        /// Initial state
        /// </summary>
        Undefined,
        /// <summary>
        /// Server is not configured
        /// </summary>
        NotConfigured,
        /// <summary>
        /// License: Yes
        /// </summary>
        Licensed,
        /// <summary>
        /// License: No
        /// </summary>
        NotLicensed
    }

    /// <summary>
    /// Handles the communication to another computer.
    /// The BisMgt logon can result in a reconnect, because there is no appropriate computer connection available:<br />
    /// <br />
    /// 1. BisMgt logon comes in:<br />
    ///    - Start Check Connection timer<br />
    ///    - Do not notify the observers of the intermediate result State = <see cref="WcfConnectionState.SynchronLogonPending" /><br />
    ///      This is no longer true: The notification is sent but subject to customer feedback if that causes issues <br />
    /// 2. Timer elapsed within 2 s:<br />
    ///    - Stop Start Check Connection timer<br />
    ///    - Try to connect to the computer and LOGIN at Start.IceView (synchron).<br />
    ///    - If the logon result is no error: <br />
    ///        - <see cref="WcfConnectionState.Connected" /> a new timer will be started elapsing every 5 s.<br />
    ///        - Else: start Check Connection timer again (Check not elapsing within 2 s)<br />
    ///    - Notify the observers of the final, new State <see cref="WcfConnectionState.Connected" /> or <see cref="WcfConnectionState.ConnectError" /><br />
    ///    - Check Connection timer elapsing every 5 s:<br />
    ///        - Stop Check Connection timer.<br />
    ///        - If State = <see cref="WcfConnectionState.Connected" /><br />
    ///            - Ping<br />
    ///            - Any error: set State <see cref="WcfConnectionState.ConnectError" /><br />
    ///        - If State = <see cref="WcfConnectionState.ConnectError" /><br />
    ///            - re-login: Follow the same steps as in Logon of the BisMgt.<br />
    ///        - If State = <see cref="WcfConnectionState.SynchronLogonPending" /><br />
    ///            - re-login: Follow the same steps as in Logon of the BisMgt.<br />
    ///        - Notify the observers of the final, new State.<br />
    /// </summary>
    public class BisClientProxyClientManager : IDisposable
    {
        #region Private Attributes
        /// <summary>
        /// Last open error type
        /// </summary>
        private Type _LastOpenErrorType = null;
        /// <summary>
        /// Last open error
        /// </summary>
        private string _LastOpenError = String.Empty;
        /// <summary>
        /// Current WCF server session in communication with this client
        /// </summary>
        private string _WcfSession;
        /// <summary>
        /// List of states to notify
        /// </summary>
        private List<ConnectionState> _StateChangesToNotify = new List<ConnectionState>();

        /// <summary>
        /// Indicates if the endpoint was logged
        /// </summary>
        private bool _EndpointLogged;
        /// <summary>
        /// Current client connection state
        /// </summary>
        private ConnectionState _State;
        /// <summary>
        /// Computer name of the client
        /// </summary>
        private string _ComputerName = null;
        /// <summary>
        /// Client object for the WCF i/f
        /// </summary>
        private BisClientProxyClient _BisClientProxyClient = null;
        /// <summary>
        /// Client object for the WCF i/f for alarm messages
        /// </summary>        
        private AlarmMessagesProxyClient _AlarmMessagesProxyClient = null;
        /// <summary>
        /// WCF context 
        /// </summary>
        private InstanceContext _BisClientProxyContext = null;
        /// <summary>
        /// WCF context 
        /// </summary>
        private InstanceContext _AlarmMessagesProxyContext = null;
        /// <summary>
        /// Current endpoint of the communication to a computer
        /// </summary>
        private EndpointAddress _EndpointAddress;
        /// <summary>
        /// Call backs for the client
        /// </summary>
        private BisClientProxyCallBacks _BisClientProxyCallBacks;
        /// <summary>
        /// Call backs for the client for alarm messages
        /// </summary>
        private AlarmMessageWcfCallbacks _AlarmMessageWcfCallbacks = null;

        /// <summary>
        /// User name
        /// </summary>
        private string _UserName;
        /// <summary>
        /// Password
        /// </summary>
        private string _Password;
        /// <summary>
        /// Timeout for the synchron logon
        /// </summary>
        private int _SynchronLogonTimeoutSeconds;
        /// <summary>
        /// Computer name of the machine running the BIS Management Client
        /// </summary>
        private string _MyComputerName = null;

        /// <summary>
        /// Timer elapsing at <see cref="_CheckConnectionIntervalMilliseconds" /> to check the JMS connection
        /// </summary>
        private Timer _CheckConnectionTimer = new Timer(_CheckConnectionIntervalMilliseconds);
        /// <summary>
        /// Lock for the <see cref="_CheckConnectionTimer"/> 
        /// </summary>
        private Object _CheckConnectionTimerLock = new Object();

        /// <summary>
        /// Interval of the <see cref="_CheckConnectionTimer" /> in milliseconds
        /// </summary>
        private const double _CheckConnectionIntervalMilliseconds = 2000.0;   // send a ping every 2 sec
        /// <summary>
        /// Counter for the pings send to the server
        /// </summary>
        private int _PingNumber = 0;
        /// <summary>
        /// Indicates if this object is disposed
        /// </summary>
        private bool _Disposed = false;
        /// <summary>
        /// Timestamp of the last traced Check
        /// </summary>
        private DateTime _LastcheckConnectionTraced = DateTime.Now;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="computername">Name of the computer all instances of
        /// the <see cref="BisClientProxyClientManager"/> have to communicate with</param>
        public BisClientProxyClientManager(string computername)
        {
            // The handler is attached once here and detached in Dispose; the timer is not started
            // until SynchronLogon, so no check runs before the first logon.
            _CheckConnectionTimer.Elapsed += new ElapsedEventHandler(CheckConnection);
            _ComputerName = computername;
            // create the BisClientProxyWcfClient services
            string endpoint = string.Format("net.tcp://{0}:{1}/BisClientProxyInterfaces", computername, 27110);
            _EndpointAddress = new EndpointAddress(endpoint);
            InitMyComputerName();
        }

        /// <summary>
        /// Static initializer
        /// </summary>
        static BisClientProxyClientManager()
        {
            // configure the tracer
            // Root: log\<Executablename>\<Timestamp>
            BisBase.Core.WcfTracer.Instance.OutputRoot = @"C:\S3K_Logging\_BisClientProxyWcf";
            // key to activate tracing: log\[BisMgtExecutable]=
            BisBase.Core.WcfTracer.Instance.ActivationRegistryKey = "LogBisClientProxyWcf";
            // The executable name comes from the first command line argument, so the log file is
            // named after the hosting program, e.g. "BisMgt.exe" gives "BisMgt.log".
            FileInfo execInfo = new FileInfo(Environment.GetCommandLineArgs()[0]);
            // LastIndexOf strips only the last extension; a name without any '.' would make
            // Substring throw, and that would fail the static initializer and so the whole type.
            string execName = execInfo.Name.Substring(0, execInfo.Name.LastIndexOf('.'));
            BisBase.Core.WcfTracer.Instance.FileName = execName + ".log";
        }
        #endregion

        #region Private & internal methods
        /// <summary>
        /// Create the <see cref="BisClientProxyClient"/> object. This is necessary if WCF disposes the
        /// object because of faults.<br />
        /// The instance context is pertinacious and so are the call backs.<br />
        /// The proxy callbacks are session independent, the individual sessions have to be managed
        /// outside the callbacks!
        /// </summary>
        private void CreateWcfClient()
        {
            // close connections
            if (_BisClientProxyClient != null)
            {
                // The old callbacks are closed before the clients are torn down, so that
                // notifications from a dying session do not reach the new handlers.
                _BisClientProxyCallBacks.Close();   // Close old call backs
                // The client is only aborted: Close on a faulted channel throws, and on a duplex
                // client it waits for a timeout. Close after Abort only completes the context's teardown.
                _BisClientProxyClient.Abort();
                _BisClientProxyContext.Abort();
                _BisClientProxyContext.Close();
            }
            // A new callback object and instance context are built on every reconnect, because a
            // faulted WCF client cannot be reopened and must be replaced as a whole.
            _BisClientProxyCallBacks = new BisClientProxyCallBacks();
            _BisClientProxyCallBacks.SaveFileConfirmedHandler = SaveFileConfirmedHandler; // Callback for saving a file
            _BisClientProxyCallBacks.RestartCheckConnectionTimerHandler = new BisClientProxyCallBacks.RestartCheckConnectionTimerDelegate(RestartCheckConnectionTimer);
            _BisClientProxyContext = new InstanceContext (_BisClientProxyCallBacks);
            // Connection state reports from the server are routed into UpdateState, so they are
            // queued and notified like local state changes.
            _BisClientProxyCallBacks.ConnectionStateInternalHandler = new OnConnectionStateDelegate(OnConnectionState);
            _BisClientProxyCallBacks.ComputerName = _ComputerName;
            _BisClientProxyClient = new BisClientProxyClient(_BisClientProxyContext, _ComputerName);
            _BisClientProxyClient.ComputerName = _ComputerName;
            // _EndpointLogged limits these creation messages to the first connection; reconnects
            // every 2 s would otherwise fill the log.
            if (!_EndpointLogged) Bis.Core.BisLogger.Instance.WriteNormal("BisClientProxyClient created: {0}", _BisClientProxyClient.Endpoint.Address.ToString());

            // close connections - Alarms
            if (_AlarmMessagesProxyClient != null)
            {
                _AlarmMessagesProxyClient.Abort();
                _AlarmMessagesProxyContext.Abort();
                _AlarmMessagesProxyContext.Close();
            }
            // The alarm channel has its own callback object and context, which are independent of
            // the state channel callbacks.
            _AlarmMessageWcfCallbacks = new AlarmMessageWcfCallbacks();
            _AlarmMessagesProxyContext = new InstanceContext(_AlarmMessageWcfCallbacks);
            _AlarmMessageWcfCallbacks.ComputerName = _ComputerName;
            try
            {
                // The alarm endpoint is looked up in configuration by the computer name with
                // "-Alarms" appended; if no such entry exists, the constructor throws and the
                // fallback below applies.
                _AlarmMessagesProxyClient = new AlarmMessagesProxyClient(_AlarmMessagesProxyContext, _ComputerName + "-Alarms");
                _AlarmMessagesProxyClient.ComputerName = _ComputerName;
            }
            catch (Exception)
            {
                // don't log the exception message, since PlantDisplayDesigner uses log/JMS=! with an old bin file !
                System.ServiceModel.Channels.Binding binding = _BisClientProxyClient.Endpoint.Binding;
                if (!_EndpointLogged) Bis.Core.BisLogger.Instance.WriteWarning("{0} | AlarmMessagesProxyClient WCF Server: no endpoint configuration found, creating a default one using the Bis Client Proxy Enpoint (port+2)", _ComputerName);
                string address = _BisClientProxyClient.Endpoint.Address.Uri.ToString();
                int port = _BisClientProxyClient.Endpoint.Address.Uri.Port + 2;         // Alarm message port is ClientProxy port + 2!
                // The port is swapped by plain text replacement, so every occurrence of the port
                // digits in the URI is replaced, not only the port part.
                EndpointAddress endpointAddr = new EndpointAddress(address.Replace(_BisClientProxyClient.Endpoint.Address.Uri.Port.ToString(), port.ToString()));
                _AlarmMessagesProxyClient = new AlarmMessagesProxyClient(_AlarmMessagesProxyContext, binding, endpointAddr);
                _AlarmMessagesProxyClient.ComputerName = _ComputerName;
            }
            if (!_EndpointLogged) Bis.Core.BisLogger.Instance.WriteNormal("{0} | AlarmMessagesProxyClient created: {1}", _ComputerName, _AlarmMessagesProxyClient.Endpoint.Address.ToString());
            // Set only after both clients exist, so a failure in the first creation still logs
            // endpoints on the next attempt.
            _EndpointLogged = true;
        }

        /// <summary>
        /// Gets a value indicating if the connection is faulted
        /// </summary>
        public bool ConnectionFaulted { get; set; }

        /// <summary>
        /// Client is about to be closed.
        /// </summary>
        /// <param name="sender">The client</param>
        /// <param name="e">Parameters</param>
        void OnClientClosing(object sender, EventArgs e)
        {
            // Closing already marks the connection as faulted, so public calls are skipped while
            // the channel shuts down.
            BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "**** Connection closing !");
            ConnectionFaulted = true;
        }

        /// <summary>
        /// Client was closed.
        /// </summary>
        /// <param name="sender">The client</param>
        /// <param name="e">Parameters</param>
        void OnClientClosed(object sender, EventArgs e)
        {
            BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "**** Connection closed !");
            ConnectionFaulted = true;
            // A closed channel cannot be reused; moving to ConnectError makes the next timer tick
            // run a full reconnect and logon.
            ForceWcfReconnect();
        }

        /// <summary>
        /// Client faulted event. Recreate connection
        /// </summary>
        /// <param name="sender">The client</param>
        /// <param name="e">Parameters</param>
        void OnClientFaulted(object sender, EventArgs e)
        {
            BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "**** States Connection faulted !");
            ConnectionFaulted = true;
            // The reconnect is not done here but by CheckConnection, which rebuilds the clients
            // under the lock.
            ForceWcfReconnect();
        }

        /// <summary>
        /// Alarms client faulted event. Recreate connection
        /// </summary>
        /// <param name="sender">The client</param>
        /// <param name="e">Parameters</param>
        void OnAlarmsFaulted(object sender, EventArgs e)
        {
            // This handler is not attached in DoOpen; only Closing and Closed of the alarm channel
            // are subscribed there.
            BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "**** Alarms Connection faulted !");
            ConnectionFaulted = true;
            ForceWcfReconnect();
        }

        /// <summary>
        /// Opens the WCF connection.<br />
        /// This method does not open the connection if <see cref="_State" /> <> <see cref="ConnectionState.Unconnected" />.
        /// You should set the state <see cref="Connected" /> to close the channel properly.
        /// </summary>
        private void DoOpen()
        {
            // Both the public calls and the timer lock on this instance, so a channel rebuild
            // never overlaps a running remote call.
            lock (this)
            {
                try
                {
                    // Any previous clients are torn down before opening; calling DoOpen therefore
                    // always drops the current session.
                    CreateWcfClient();
                    // While reconnecting from ConnectError, the opening message is not logged, so
                    // repeated attempts every 2 s stay out of the log.
                    if (ConnectionState.ConnectError != _State)
                        Bis.Core.BisLogger.Instance.WriteNormal("{0} | Opening '{1}'...", _ComputerName, _EndpointAddress.Uri);
                    BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "**** Open");

                    // The state channel is opened first; if it fails, the alarm channel is not
                    // opened and the catch aborts both.
                    _BisClientProxyClient.Open();
                    _BisClientProxyClient.InnerChannel.OperationTimeout = new TimeSpan(0, 2, 0);   // 2 min.
                    _AlarmMessagesProxyClient.Open();
                    _AlarmMessagesProxyClient.InnerChannel.OperationTimeout = new TimeSpan(0, 2, 0);   // 2 min.
                    // Opened is set before the channel events are attached, so a Closed or Faulted
                    // raised later replaces it with ConnectError.
                    UpdateState(ConnectionState.Opened);

                    _BisClientProxyClient.InnerDuplexChannel.Closing += new EventHandler(OnClientClosing);
                    _BisClientProxyClient.InnerDuplexChannel.Closed += new EventHandler(OnClientClosed);
                    _BisClientProxyClient.InnerDuplexChannel.Faulted += new EventHandler(OnClientFaulted);
                    _AlarmMessagesProxyClient.InnerDuplexChannel.Closing += new EventHandler(OnClientClosing);
                    _AlarmMessagesProxyClient.InnerDuplexChannel.Closed += new EventHandler(OnClientClosed);
                    // This log line marks that no Faulted handler is attached to the alarm
                    // channel.
                    Bis.Core.BisLogger.Instance.WriteNormal("###Alarm fault not registered###");
                    // A successful open resets the error memory, so the next failure is logged
                    // again.
                    _LastOpenError = String.Empty;
                    _LastOpenErrorType = null;
                    // Clearing the flag here is what re-enables all public remote calls after a
                    // reconnect.
                    ConnectionFaulted = false;
                }
                catch (Exception x)
                {
                    // ConnectError makes the timer retry the open and logon on its next tick.
                    UpdateState(ConnectionState.ConnectError);
                    if (_BisClientProxyClient != null) _BisClientProxyClient.Abort();
                    if (_AlarmMessagesProxyClient != null) _AlarmMessagesProxyClient.Abort();
                    string openError = string.Format("{0} | BisClient Proxy Client Manager: Could not connect to {1}: {2}", _ComputerName, _EndpointAddress.Uri, x.Message);
                    // Repeated identical failures are logged only once, so a server that stays
                    // unreachable does not flood the log every 2 s.
                    if ((_LastOpenError != openError) && (x.GetType() != _LastOpenErrorType))
                    {
                        _LastOpenError = openError;
                        _LastOpenErrorType = x.GetType();
                        Bis.Core.BisLogger.Instance.WriteNormal(_LastOpenError);
                    }
                }
            }
        }

        /// <summary>
        /// Forces the WCF to reconnect by setting the state to <see cref="ConnectError" />
        /// and set a flag to force change the state.
        /// </summary>
        public void ForceWcfReconnect()
        {
            // No channel work is done here, so this is cheap enough to call from WCF event
            // handlers and catch blocks.
            UpdateState(ConnectionState.ConnectError);
        }

        /// <summary>
        /// Updates the state of the connection
        /// </summary>
        /// <param name="state">New state</param>
        private void UpdateState(ConnectionState state)
        {
            // Only real transitions are logged and queued; setting the same state again has no
            // effect.
            if (_State != state)
            {
                Bis.Core.BisLogger.Instance.WriteNormal("{0} | State: {1} -> {2}", _ComputerName, _State, state);
                _State = state;
                // notify the change, if requested
                if (ConnectionStateHandler != null)
                    lock (_StateChangesToNotify)
                    {
                        // The list is locked separately because CheckConnection drains it on the
                        // timer thread.
                        _StateChangesToNotify.Add(state);
                    }
            }
        }

        /// <summary>
        /// Gets the current connection state
        /// </summary>
        public ConnectionState State { get { return _State; } }

        /// <summary>
        /// Gets the object for alarm messages proxy communication 
        /// </summary>
        
        public IAlarmMessageWcfProcessing IAlarmMessageWcfProcessing { get { return _AlarmMessagesProxyClient; } }

        /// <summary>
        /// Gets the BIS computer name, this instance of the
        /// <see cref="BisClientProxyClientManager" /> communicates with
        /// </summary>
        internal string ComputerName { get { return _ComputerName; } }

        /// <summary>
        /// Initializes <see cref="_MyComputerName" />
        /// </summary>
        private void InitMyComputerName()
        {
            try
            {
                // The local name is sent with every logon and authentication so that the server
                // can identify this client.
                _MyComputerName = Environment.MachineName;
                Environment.GetEnvironmentVariables();
                // If USERDNSDOMAIN is set, the DNS domain is appended, e.g. "PC1" and "CORP.LOCAL"
                // give "PC1.CORP.LOCAL".
                string hostName = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
                if (!String.IsNullOrEmpty(hostName))
                    _MyComputerName = _MyComputerName + "." + hostName;
            }
            catch
            {
                // Any failure while reading the environment leaves a fixed placeholder rather than
                // null.
                _MyComputerName = "(unknown)";
            }
        }
        #endregion

        #region Public methods - Connection

        /// <summary>
        /// Logs on at IceView of the remote computer with given user name,
        /// password and session timeout in seconds.<br />
        /// Starts the <see cref="CheckConnection" /> timer.
        /// </summary>
        /// <param name="username">user name</param>
        /// <param name="password">password</param>
        /// <param name="timeoutSeconds">session timeout in seconds</param>
        /// <returns>a status and a message</returns>
        public AuthenticationResult SynchronLogon(string username, string password, int timeoutSeconds)
        {
            // The credentials are kept so the timer can log on again after a reconnect without
            // asking the caller.
            _UserName = username;
            _Password = password;
            _SynchronLogonTimeoutSeconds = timeoutSeconds;
            // The timer starts even if the logon fails, so a failed first logon is retried
            // automatically.
            AuthenticationResult result = SynchronLogonIntern(username, password, timeoutSeconds);
            // kick off the "checking connection" timer
            StartCheckConnectionTimer();
            return result;
        }

        /// <summary>
        /// Logs on at IceView of the remote computer with given user name,
        /// password and session timeout in seconds.<br />
        /// </summary>
        private void SynchronLogonForReconnect()
        {
            // The result is ignored; the outcome is reflected only in _State and in the state
            // notifications.
            SynchronLogonIntern(_UserName, _Password, _SynchronLogonTimeoutSeconds);
        }

        /// <summary>
        /// Logs on at IceView of the remote computer with given user name,
        /// password and session timeout in seconds.<br />
        /// </summary>
        /// <param name="username">user name</param>
        /// <param name="password">password</param>
        /// <param name="timeoutSeconds">session timeout in seconds</param>
        /// <returns>a status and a message</returns>
        AuthenticationResult SynchronLogonIntern(string username, string password, int timeoutSeconds)
        {
            lock (this)
            {
                // reconnecting ?!
                if ((_State == ConnectionState.Unconnected) || (ConnectionState.ConnectError == _State))
                    DoOpen();
                AuthenticationResult authenticationResult = null;
                switch (_State)
                {
                    // A logon is attempted only on an open channel; after a failed DoOpen the
                    // state is ConnectError and the default branch applies.
                    case ConnectionState.Opened:
                    case ConnectionState.SynchronLogonPending:
                        // If the channel is closing, authenticationResult stays null and null is
                        // returned.
                        if (!ConnectionFaulted)
                            using (new ConnectionTimerStopperStarter(this))
                            {
                                try
                                {
                                    // The stored fields are sent, not the parameters; both are the
                                    // same only because SynchronLogon stores them first.
                                    authenticationResult = _BisClientProxyClient.SynchronLogon(_MyComputerName, _UserName, _Password, _SynchronLogonTimeoutSeconds);
                                    if (authenticationResult != null)
                                    {
                                        // isn't there a BIS Management Client in front of us?!
                                        if (ELogonResult.NoError == authenticationResult.ELogonResult)
                                        {
                                            UpdateState(ConnectionState.Connected);
                                        }
                                        else
                                        {
                                            // Any logon result other than NoError keeps the link
                                            // in SynchronLogonPending, and the timer keeps pinging
                                            // in that state.
                                            UpdateState(ConnectionState.SynchronLogonPending);
                                        }
                                        // The session id is needed later by
                                        // SubscribeAlarmMessages; it is taken from any non-null
                                        // result, even an unsuccessful one.
                                        _WcfSession = authenticationResult.WcfSession;
                                    }
                                    else
                                    {
                                        UpdateState(ConnectionState.SynchronLogonPending);
                                    }
                                }
                                catch (Exception x)
                                {
                                    // A failing logon call is logged and null is returned; the
                                    // timer reconnects and logs on again.
                                    Bis.Core.BisLogger.Instance.WriteWarning("{0} | BisClient Proxy Client Manager: SynchronLogon Exception: '{1}'", _ComputerName, x.Message);
                                    ForceWcfReconnect();
                                }
                            }
                        else
                            BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "SynchronLogon() not called because the channel is closing");
                        break;
                    default:
                        // Without an open channel, a result is built locally with
                        // NotConnectedToComputer instead of returning null.
                        authenticationResult = new AuthenticationResult();
                        authenticationResult.ELogonResult = ELogonResult.NotConnectedToComputer;
                        break;
                }
                return authenticationResult;
            }
        }

        /// <summary>
        /// Checks the credentials of the user (can be used to accept alarm messages)
        /// </summary>
        /// <param name="username">username</param>
        /// <param name="password">password</param>
        /// <param name="timeoutSeconds">time in seconds when the client can be logoff after inactivity</param>
        /// <returns>usage rights of user</returns>
        public AuthenticationResult CheckUserAuthentication(string username, string password, int timeoutSeconds)
        {
            lock (this)
            {
                AuthenticationResult result = null;
                if (!ConnectionFaulted)
                {
                    // The channels are opened only when there are none, so an existing logon
                    // session is kept.
                    if ((_State == ConnectionState.Unconnected) || (ConnectionState.ConnectError == _State))
                        DoOpen();
                    try
                    {
                        // The result is null if the call throws or if the connection is marked
                        // faulted.
                        result = _BisClientProxyClient.CheckUserAuthentication(_MyComputerName, username, password, timeoutSeconds);
                    }
                    catch (Exception x)
                    {
                        Bis.Core.BisLogger.Instance.WriteWarning("{0} | BisClient Proxy Client Manager: CheckUserAuthentication Exception: '{1}'", _ComputerName, x.Message);
                    }
                }
                else
                    BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "CheckUserAuthentication() not called because the channel is closing");
                return result;
            }
        }

        /// <summary>
        /// Changes the password of the user
        /// </summary>
        /// <param name="username">username</param>
        /// <param name="oldPassword">old password of user</param>
        /// <param name="newPassword">new password of user</param>
        /// <param name="timeoutSeconds">time in seconds when the client can be logoff after inactivity</param>
        /// <returns>usage rights of user</returns>
        public AuthenticationResult ChangePassword(string username, string oldPassword, string newPassword, int timeoutSeconds)
        {
            lock (this)
            {
                AuthenticationResult result = null;
                if (!ConnectionFaulted)
                {
                    if ((_State == ConnectionState.Unconnected) || (ConnectionState.ConnectError == _State))
                        DoOpen();
                    try
                    {
                        // Failures are logged and turn into a null result; no reconnect is forced
                        // here.
                        result = _BisClientProxyClient.ChangePassword(_MyComputerName, username, oldPassword, newPassword, timeoutSeconds);
                    }
                    catch (Exception x)
                    {
                        Bis.Core.BisLogger.Instance.WriteWarning("{0} | BisClient Proxy Client Manager: CheckUserAuthentication Exception: '{1}'", _ComputerName, x.Message);
                    }
                }
                else
                    BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "CheckUserAuthentication() not called because the channel is closing");
                return result;
            }
        }

        /// <summary>
        /// Adds the IP-Address to the IIS Access List
        /// </summary>
        /// <param name="transactionId">id to assign to this add operation</param>
        /// <param name="ipAddress">IP Address(es) to add. Syntax: xxx.xxx.xxx.xxx or range xxx.xxx.xxx.xxx-xxx.xxx.xxx.xxx</param>
        /// <exception cref="XmlWcfServiceError">if there is an error processing the data (e.g. XML object format)</exception>
        /// <exception cref="XmlWcfPersistenceError">if persistence related error occurs</exception>
        public void AddIpToIISAccessListAsync(uint transactionId, string ipAddress)
        {
            lock (this)
            {
                // Unlike the read calls, this call does not check _State and is only skipped for a
                // faulted connection.
                if (!ConnectionFaulted)
                {
                    Bis.Core.AlarmMessagesTracer.Instance.WriteRemoteAMProcessing(null, _ComputerName, null, "BisCltPxyClientMgr", "Add IP to IIS access list", Bis.Core.AlarmMessagesTracer.AddArg(null, "IP address", ipAddress));
                    // The connection check timer is paused during the call, so a ping does not run
                    // alongside it.
                    using (new ConnectionTimerStopperStarter(this))
                    {
                        try
                        {
                            _AlarmMessagesProxyClient.AddIpToIISAccessListAsync(transactionId, ipAddress);
                        }
                        catch (FaultException e)
                        {
                            Bis.Core.BisLogger.Instance.WriteError("{0} | Fault Exception in AddIpToIISAccessListAsync, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                            // Every failure forces a reconnect and is then thrown again to the
                            // caller; the success trace below is then skipped.
                            ForceWcfReconnect();
                            throw;
                        }
                        catch (Exception e)
                        {
                            Bis.Core.BisLogger.Instance.WriteError("{0} | WCF Exception in AddIpToIISAccessListAsync, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                            ForceWcfReconnect();
                            throw;
                        }
                    }

                    Bis.Core.AlarmMessagesTracer.Instance.WriteRemoteAMCallback(_ComputerName, null, null, "BisCltPxyClientMgr", "IP address added to IIS access list", Bis.Core.AlarmMessagesTracer.AddArg(null, "IP address", ipAddress));
                }
                else
                    BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "AddIpToIISAccessListAsync() not called because the channel is closing");
            }
        }

        /// <summary>
        /// Logs off on the remote computer.<br />
        /// Stops the <see cref="CheckConnection" /> timer.
        /// </summary>
        public void Logoff()
        {
            // reconnecting ?!
            if (!ConnectionFaulted)
            {
                // The early ConnectionFaulted check is done before the lock, so the timer is not
                // stopped at all when the channel is closing.
                lock (this)
                {
                    // The timer is stopped first so that it does not log on again after the
                    // logoff.
                    StopCheckConnectionTimer();
                    // Logoff is sent only when a session may exist; in other states only the timer
                    // is stopped.
                    if ((ConnectionState.Connected == _State) ||
                        (ConnectionState.SynchronLogonPending == _State))
                    {
                        try
                        {
                            _BisClientProxyClient.Logoff();
                        }
                        catch (Exception x)
                        {
                            Bis.Core.BisLogger.Instance.WriteWarning("{0} | BisClient Proxy Client Manager: Logoff exception: '{1}'", _ComputerName, x.Message);
                        }
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "Logoff() not called because the channel is closing");
        }

        /// <summary>
        /// Gets or sets the handler which will be called when the state changes.
        /// </summary>
        OnConnectionStateDelegate ConnectionStateHandler { get; set; }

        /// <summary>
        /// Callback for the final state of a connection <br />
        /// Callback for connection state changes from the remote computer.
        /// </summary>
        /// <param name="state"></param>
        void OnConnectionState(ConnectionState state)
        {
            UpdateState(state);
        }

        /// <summary>
        /// Subscribes a method for notification about the connection state to a remote computer
        /// </summary>
        /// <param name="handler">handler to call for notifications about the connection state</param>
        public void SubscribeConnectionState(OnConnectionStateDelegate handler)
        {
            lock (this)
            {
                // Only one handler is kept; a new subscription replaces the previous one.
                ConnectionStateHandler = handler;
            }
        }
        #endregion

        #region Public methods - Timer
        /// <summary>
        /// Sets the <see cref="_CheckConnectionTimer" /> interval to <see cref="_CheckConnectionIntervalMilliseconds" />
        /// </summary>
        public void RestartCheckConnectionTimer()
        {
            lock (_CheckConnectionTimerLock)
            {
                // Setting Interval on a System.Timers.Timer restarts its countdown, so this
                // postpones the next check by a full 2 s.
                _CheckConnectionTimer.Interval = _CheckConnectionIntervalMilliseconds;
            }
        }

        /// <summary>
        /// Starts the <see cref="_CheckConnectionTimer" /> with an interval 
        /// of <see cref="_CheckConnectionIntervalMilliseconds" />.
        /// </summary>
        public void StartCheckConnectionTimer()
        {
            lock (_CheckConnectionTimerLock)
            {
                _CheckConnectionTimer.Start();
            }
        }

        /// <summary>
        /// Stops the <see cref="_CheckConnectionTimer" />.
        /// </summary>
        public void StopCheckConnectionTimer()
        {
            lock (_CheckConnectionTimerLock)
            {
                _CheckConnectionTimer.Stop();
            }
        }

        /// <summary>
        /// Stops the <see cref="_CheckConnectionTimer" /> and returns a value indicating if
        /// the timer was running.
        /// </summary>
        /// <returns><c>true</c> if the timer was running</returns>
        public bool StopCheckConnectionTimerIfRunning()
        {
            bool bRunning = false;
            lock (_CheckConnectionTimerLock)
            {
                // Enabled tells whether the timer ran, so the caller can restart it only in that
                // case.
                bRunning = _CheckConnectionTimer.Enabled;
                if (bRunning)
                {
                    _CheckConnectionTimer.Stop();
                }
            }
            return bRunning;
        }

        /// <summary>
        /// Notifies the state changes
        /// </summary>
        private void NotifyStateChanges()
        {
            lock (_StateChangesToNotify)
            {
                // The handler runs while the list lock is held; a handler that changes the state
                // from another thread would wait here.
                foreach (ConnectionState state in _StateChangesToNotify)
                {
                    if (ConnectionStateHandler != null)
                    {
                        Bis.Core.BisLogger.Instance.WriteNormal("{0} | Notify state change: {1}", _ComputerName, state);
                        ConnectionStateHandler(state);
                    }
                }
                // The queue is cleared after each drain, so every state change is notified at most
                // once.
                _StateChangesToNotify.Clear();
            }
        }

        /// <summary>
        /// Callback function of the check connection timer.
        /// </summary>
        /// <param name="sender">source of the timer</param>
        /// <param name="e">arguments</param>
        public void CheckConnection(object sender, ElapsedEventArgs e)
        {
            // Ticks that arrive during or after Dispose are ignored.
            if (!IsDisposed)
            {
                lock (this)
                {
                    // Changes queued by calls since the last tick are notified before the check.
                    NotifyStateChanges();
                    // The timer is paused during the check, so a slow ping or reconnect never
                    // overlaps the next tick.
                    using (new ConnectionTimerStopperStarter(this))
                    {
                        switch (_State)
                        {
                            // notified approved
                            case ConnectionState.Connected:
                            case ConnectionState.SynchronLogonPending:
                                {
                                    try
                                    {
                                        // Both channels are pinged; the ping number goes up only
                                        // once per tick, after the alarm ping.
                                        _BisClientProxyClient.Ping(_PingNumber);
                                        // A false alarm ping means the server side of the alarm
                                        // channel failed, so both channels are rebuilt.
                                        if (false == _AlarmMessagesProxyClient.Ping(_PingNumber++))
                                        {
                                            Bis.Core.BisLogger.Instance.WriteError("{0} | the WCF server has caught an exception in the alarms, Force a Wcf reconnect", _ComputerName);
                                            ForceWcfReconnect();
                                        }
                                    }
                                    catch
                                    {
                                        ForceWcfReconnect();
                                    }
                                }
                                break;

                            // notify
                            case ConnectionState.ConnectError:
                            case ConnectionState.Opened:
                                // Reconnect and logon again with the credentials saved by
                                // SynchronLogon; an open channel is only logged on.
                                SynchronLogonForReconnect();
                                break;
                        }
                    }
                    // Notifying again after the check sends this tick's transitions right away
                    // instead of one tick later.
                    NotifyStateChanges();
                }
            }
        }
        #endregion

        #region remote action methods

        /// <summary>
        /// Register the detectors (subscribe) to obtain changes notifications.
        /// </summary>
        /// <param name="handler">Handler to notify with changed detectors</param>
        /// <param name="displaynames">Qualified names of detectors (path and short descriptions of the configuration tree separeted with points) to register<br>Example: "BIS.MY_CAM1.MY_CAM2"</param>
        /// <returns>detailed detectors list or null if error occurs</returns>
        public Detector[] SubscribeDetectorQualifiedNames(OnLineConditionChangesDelegate handler, String[] displaynames)
        {
            Detector[] detectorsWithStates = null;
            // The faulted check is outside the lock, so the flag may change before the lock is
            // taken.
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    // Remote reads run only in Connected; in any other state null is returned
                    // silently.
                    if (ConnectionState.Connected == _State)
                    {
                        try
                        {
                            // The handler is set before subscribing, so notifications that arrive
                            // during the call are delivered.
                            _BisClientProxyCallBacks.NotificationsHandler = handler;  // Notification for detectos receiving
                            using (new ConnectionTimerStopperStarter(this))
                            {
                                detectorsWithStates = _BisClientProxyClient.SubscribeDetectorQualifiedNames(displaynames);
                            }
                        }
                        catch (Exception x)
                        {
                            // Failures here are only logged and return null; no reconnect is
                            // forced.
                            Bis.Core.BisLogger.Instance.WriteWarning("{0} | BisClient Proxy Client Manager: SubscribeDetectorQualifiedNames Exception: '{1}'", _ComputerName, x.Message);
                        }
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "SubscribeDetectorQualifiedNames() not called because the channel is closing");
            return detectorsWithStates;
        }

        /// <summary>
        /// Retrieves all the <see cref="LocationDetails" />
        /// </summary>
        /// <returns>list of location details</returns>
        public LocationDetails[] GetLocationDetailsForOperator()
        {
            LocationDetails[] result = null;
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    if (ConnectionState.Connected == _State)
                    {
                        try
                        {
                            using (new ConnectionTimerStopperStarter(this))
                            {
                                result = _BisClientProxyClient.GetLocationsForOperator();
                            }
                        }
                        catch (Exception x)
                        {
                            Bis.Core.BisLogger.Instance.WriteWarning("{0} | BisClient Proxy Client Manager: GetLocationsForOperator Exception: '{1}'", _ComputerName, x.Message);
                        }
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "GetLocationDetailsForOperator() not called because the channel is closing");
            return result;
        }

        /// <summary>
        /// Reads a file from a file share.
        /// </summary>
        /// <param name="filePath">file to read</param>
        /// <returns>the file read</returns>
        public byte[] GetFile(string filePath)
        {
            byte[] result = null;
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    if (ConnectionState.Connected == _State)
                    {
                        try
                        {
                            using (new ConnectionTimerStopperStarter(this))
                            {
                                result = _BisClientProxyClient.GetFile(filePath);
                            }
                        }
                        catch (Exception x)
                        {
                            Bis.Core.BisLogger.Instance.WriteWarning("{0} | BisClient Proxy Client Manager: GetFile Exception: '{1}'", _ComputerName, x.Message);
                        }
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "GetFile() not called because the channel is closing");
            return result;
        }

        /// <summary>
        /// Retrieves the detectors with the given qualified names.<br />
        /// Detailed detector structure with three levels: hardware, objects and states.
        /// </summary>
        /// <param name="links">links of the detectors</param>
        /// <returns>detailed detector structures</returns>
        public Detector[] GetDetectorsByLinks(string[] links)
        {
            Detector[] result = null;
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    if (ConnectionState.Connected == _State)
                    {
                        try
                        {
                            using (new ConnectionTimerStopperStarter(this))
                            {
                                result = _BisClientProxyClient.GetDetectorsByLinks(links);
                            }
                        }
                        catch (Exception x)
                        {
                            Bis.Core.BisLogger.Instance.WriteWarning("{0} | BisClient Proxy Client Manager: GetDetectorsByLinks Exception: '{1}'", _ComputerName, x.Message);
                        }
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "GetDetectorsByLinks() not called because the channel is closing");
            return result;
        }

        /// <summary>
        /// Retrieves the detectors with the given qualified names.<br />
        /// Detailed detector structure with three levels: hardware, objects and states.
        /// </summary>
        /// <param name="addresses">addresses of the detectors (no links)</param>
        /// <returns>detailed detector structures</returns>
        public Detector[] GetDetectorsByAddresses(string[] addresses)
        {
            Detector[] result = null;
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    if (ConnectionState.Connected == _State)
                    {
                        try
                        {
                            using (new ConnectionTimerStopperStarter(this))
                            {
                                result = _BisClientProxyClient.GetDetectorsByAddresses(addresses);
                            }
                        }
                        catch (Exception x)
                        {
                            Bis.Core.BisLogger.Instance.WriteWarning("{0} | BisClient Proxy Client Manager: GetDetectorsByAddresses Exception: '{1}'", _ComputerName, x.Message);
                        }
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "GetDetectoGetDetectorsByAddressesrsByLinks() not called because the channel is closing");
            return result;
        }

        /// <summary>
        /// Retrieves all the detector types
        /// </summary>
        /// <returns>xml structure with detector types definitions</returns>
        public string GetAllDetectorTypesAsXml()
        {
            string result = null;
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    if (ConnectionState.Connected == _State)
                    {
                        try
                        {
                            using (new ConnectionTimerStopperStarter(this))
                            {
                                result = _BisClientProxyClient.GetAllDetectorTypesAsXml();
                            }
                        }
                        catch (Exception x)
                        {
                            Bis.Core.BisLogger.Instance.WriteWarning("{0} | BisClient Proxy Client Manager: GetAllDetectorTypesAsXml Exception: '{1}'", _ComputerName, x.Message);
                        }
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "GetAllDetectorTypesAsXml() not called because the channel is closing");
            return result;
        }

        /// <summary>
        /// Retrieves all the detector type states
        /// </summary>
        /// <returns>xml structure with detector type states</returns>
        public string GetAllStateListAsXml()
        {
            string result = null;
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    if (ConnectionState.Connected == _State)
                    {
                        try
                        {
                            using (new ConnectionTimerStopperStarter(this))
                            {
                                result = _BisClientProxyClient.GetAllStateListAsXml();
                            }
                        }
                        catch (Exception x)
                        {
                            Bis.Core.BisLogger.Instance.WriteWarning("{0} | BisClient Proxy Client Manager: GetAllStateListAsXml Exception: '{1}'", _ComputerName, x.Message);
                        }
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "GetAllStateListAsXml() not called because the channel is closing");
            return result;
        }

        /// <summary>
        /// Gets the latest local states of all devices
        /// </summary>
        /// <returns>the states of all devices as xml string</returns>
        public string GetAllStatesAsXml()
        {
            string result = null;
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    if (ConnectionState.Connected == _State)
                    {
                        try
                        {
                            using (new ConnectionTimerStopperStarter(this))
                            {
                                result = _BisClientProxyClient.GetAllStatesAsXml();
                            }
                        }
                        catch (Exception x)
                        {
                            Bis.Core.BisLogger.Instance.WriteWarning("{0} | BisClient Proxy Client Manager: GetAllStatesAsXml Exception: '{1}'", _ComputerName, x.Message);
                        }
                    }
                    else
                    {
                        // Only this method logs when it is called while not connected.
                        Bis.Core.BisLogger.Instance.WriteWarning("{0} | State is not connected '{1}'", _ComputerName, _State.ToString());
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "GetAllStatesAsXml() not called because the channel is closing");
            return result;
        }

        /// <summary>
        /// Checks if the Multi-BIS feature is licensed
        /// </summary>
        /// <returns>true: it is licensed</returns>
        public MultiBisFeatureLicensedResult IsMultiBisFeatureLicensed()
        {
            // Undefined is kept when the call is skipped or throws, so callers can tell "unknown"
            // from NotLicensed.
            MultiBisFeatureLicensedResult result = MultiBisFeatureLicensedResult.Undefined;
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    if (ConnectionState.Connected == _State)
                    {
                        try
                        {
                            using (new ConnectionTimerStopperStarter(this))
                            {
                                if (_BisClientProxyClient.IsMultiBisFeatureLicensed())
                                    result = MultiBisFeatureLicensedResult.Licensed;
                                else
                                    result = MultiBisFeatureLicensedResult.NotLicensed;
                            }
                        }
                        catch (Exception x)
                        {
                            Bis.Core.BisLogger.Instance.WriteWarning("{0} | BisClient Proxy Client Manager: IsMultiBisFeatureLicensed Exception: '{1}'", _ComputerName, x.Message);
                        }
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "IsMultiBisFeatureLicensed() not called because the channel is closing");
            return result;
        }

        /// <summary>
        /// Executes a command on object referenced by given detectors
        /// </summary>
        /// <param name="detectors">references of detectors from the <see cref="Detectors"/></param>
        /// <param name="command">the command to execute</param>
        /// <returns>execution state</returns>
        public bool ExecuteCommand(Detector[] detectors, ICommandValue command)
        {
            bool result = false;
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    if (ConnectionState.Connected == _State)
                    {
                        try
                        {
                            using (new ConnectionTimerStopperStarter(this))
                            {
                                try
                                {
                                    result = _BisClientProxyClient.ExecuteCommand(detectors, command.CommandXml);
                                }
                                catch (FaultException e)
                                {
                                    Bis.Core.BisLogger.Instance.WriteError("{0} | Fault Exception in ExecuteCommand, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                                    ForceWcfReconnect();
                                    // The inner rethrow is caught by the outer catch below, so the
                                    // caller gets false, not an exception, after the reconnect is
                                    // forced.
                                    throw;
                                }
                                catch (Exception e)
                                {
                                    Bis.Core.BisLogger.Instance.WriteError("{0} | WCF Exception in ExecuteCommand, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                                    ForceWcfReconnect();
                                    throw;
                                }
                            }
                        }
                        catch (Exception x)
                        {
                            Bis.Core.BisLogger.Instance.WriteWarning("{0} | BisClient Proxy Client Manager: ExecuteCommand Exception: '{1}'", _ComputerName, x.Message);
                        }
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "ExecuteCommand() not called because the channel is closing");
            return result;
        }

        /// <summary>
        /// Executes a command on object referenced by given detectors
        /// </summary>
        /// <param name="addressIds">IDs of addresses to address devices to the command to</param>
        /// <param name="command">the command to execute</param>
        /// <returns>execution state</returns>
        public bool ExecuteCommandForAddressIds(string[] addressIds, ICommandValue command)
        {
            bool result = false;
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    if (ConnectionState.Connected == _State)
                    {
                        try
                        {
                            using (new ConnectionTimerStopperStarter(this))
                            {
                                try
                                {
                                    result = _BisClientProxyClient.ExecuteCommandForAddressIds(addressIds, command.CommandXml);
                                }
                                catch (FaultException e)
                                {
                                    Bis.Core.BisLogger.Instance.WriteError("{0} | Fault Exception in ExecuteCommandForAddressIds, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                                    ForceWcfReconnect();
                                    // As in ExecuteCommand, the rethrown exception ends in the
                                    // outer catch and the method returns false.
                                    throw;
                                }
                                catch (Exception e)
                                {
                                    Bis.Core.BisLogger.Instance.WriteError("{0} | WCF Exception in ExecuteCommandForAddressIds, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                                    ForceWcfReconnect();
                                    throw;
                                }
                            }
                        }
                        catch (Exception x)
                        {
                            Bis.Core.BisLogger.Instance.WriteWarning("{0} | BisClient Proxy Client Manager: ExecuteCommandForAddressIds Exception: '{1}'", _ComputerName, x.Message);
                        }
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "ExecuteCommandForAddressIds() not called because the channel is closing");
            return result;
        }

        /// <summary>
        /// Service confirmation for file save operation
        /// </summary>
        /// <param name="transactionId">id to assign to this operation</param>
        public delegate void OnSaveFileConfirmedDelegate(uint transactionId);

        /// <summary>
        /// Gets or sets the handler called with the confirmation of the <see cref="SaveFile" /> operation is confirmed
        /// </summary>
        public OnSaveFileConfirmedDelegate SaveFileConfirmedHandler { get; set; }

        /// <summary>
        /// Saves a file on the service. The operation must be confirmed server-side by a call to <see cref="OnSaveFileConfirmedDelegate" />.
        /// </summary>
        /// <param name="transactionId">id to assign to this operation</param>
        /// <param name="fileName">file name to save the file, without path separators ('\'), but extension definition is possible</param>
        /// <param name="fileContent">file content"/></param>
        /// <param name="identifier">identification number, so the confirmation of the file save operation is associated</param>
        public void SaveFileAsync(uint transactionId, string fileName, byte[] fileContent, uint identifier)
        {
            // No state check is done; the call goes out even when not logged on, and only a fault
            // is reported back.
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    Bis.Core.AlarmMessagesTracer.Instance.WriteRemoteAMProcessing(null, _ComputerName, null, "BisCltPxyClientMgr", "Save file",
                        Bis.Core.AlarmMessagesTracer.AddArg(Bis.Core.AlarmMessagesTracer.AddArg(
                            Bis.Core.AlarmMessagesTracer.AddArg(null, "Id", (int)identifier), "File name", fileName), "File size", fileContent.Length));
                    using (new ConnectionTimerStopperStarter(this))
                    {
                        try
                        {
                            // The confirmation arrives later through the SaveFileConfirmedHandler
                            // callback, which was wired in CreateWcfClient.
                            _BisClientProxyClient.SaveFileAsync(transactionId, fileName, fileContent, identifier);
                        }
                        catch (FaultException e)
                        {
                            Bis.Core.BisLogger.Instance.WriteError("{0} | Fault Exception in SaveFile, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                            ForceWcfReconnect();
                            throw;
                        }
                        catch (Exception e)
                        {
                            Bis.Core.BisLogger.Instance.WriteError("{0} | WCF Exception in SaveFile, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                            ForceWcfReconnect();
                            // The exception reaches the caller, and the trace after the call is
                            // skipped.
                            throw;
                        }
                    }

                    Bis.Core.AlarmMessagesTracer.Instance.WriteRemoteAMCallback(_ComputerName, null, null, "BisCltPxyClientMgr", "File saved",
                        Bis.Core.AlarmMessagesTracer.AddArg(Bis.Core.AlarmMessagesTracer.AddArg(
                            Bis.Core.AlarmMessagesTracer.AddArg(null, "Id", (int)identifier), "File name", fileName), "File size", fileContent.Length));
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "SaveFile() not called because the channel is closing");
        }
        #endregion

        #region IDisposable nach Richter, Seite 56, 57

        /// <summary>
        /// Gets a value indicating if this object is disposed
        /// </summary>
        public bool IsDisposed
        {
            get
            {
                // Reading the flag under the instance lock means CheckConnection waits for a
                // running Dispose check to finish.
                lock (this)
                {
                    return _Disposed;
                }
            }
        }

        /// <summary>
        /// Checks if the object is or already disposed<br />
        /// In a multithreaded app this is thread proof.
        /// </summary>
        /// <returns>the value of <see cref="_Disposed" />. <c>true</c> if the object is disposed,
        /// otherwise <c>false</c></returns>
        private bool MakeDisposed()
        {
            lock (this)
            {
                // The previous value is returned, so only the first caller gets false and runs the
                // disposal.
                bool bDispose = _Disposed;
                if (!_Disposed)
                {
                    _Disposed = true;
                }
                return bDispose;
            }
        }

        /// <summary>
        /// Disposes this object
        /// </summary>
        public void Dispose()
        {
            // Repeated or concurrent Dispose calls do nothing after the first one.
            if (!MakeDisposed())
            {
                if (_CheckConnectionTimer != null)
                {
                    _CheckConnectionTimer.Stop();
                    _CheckConnectionTimer.Elapsed -= new ElapsedEventHandler(CheckConnection);
                    // The timer is released before the logoff, so no check can start reconnecting
                    // during disposal.
                    _CheckConnectionTimer.Dispose();
                }

                // The channels are closed in every state in which the clients exist.
                if (_BisClientProxyClient != null)
                {
                    // Logoff stops the timer again, but that has no effect because the timer is
                    // already disposed.
                    Logoff(); // deinscribe
                    try
                    {
                        _BisClientProxyClient.Abort(); // abort closes the channels, Close would wait for a timeout
                        _AlarmMessagesProxyClient.Abort();
                    }
                    catch (Exception x)
                    {
                        Bis.Core.BisLogger.Instance.WriteWarning("{0} | BisClient Proxy Client Manager: Exception while closing: {1}", _ComputerName, x.Message);
                    }
                }
            }
        }
        #endregion

        #region AlarmMessages

        /// <summary>
        /// Subscribe for alarm messages direct communication of a service running on the local computer<br>
        /// Only needed if you want to process alarm messages, but you don't monitor operational detectors. In this case please use SubscribeXyz instead.
        /// </summary>
        /// <param name="callbacks">Callback object</param>
        public void SubscribeAlarmMessages(IAlarmMessageWcfCallbacks callbacks)
        {
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    // A WCF session id is only present after a SynchronLogon that got a result
                    // back.
                    if (_WcfSession != null)
                    {
                        Bis.Core.BisLogger.Instance.WriteNormal("{0} | BisClientProxyClientManager | SubscribeAlarmMessages", _ComputerName);
                        Bis.Core.AlarmMessagesTracer.Instance.WriteRemoteAMProcessing(null, _ComputerName, null, "BisCltPxyClientMgr", "Subscribe for alarm messages", null);
                        // The callbacks are set before subscribing, so messages that arrive during
                        // the call reach them.
                        _AlarmMessageWcfCallbacks.AlarmMessageCallbacks = callbacks;
                        using (new ConnectionTimerStopperStarter(this))
                        {
                            // Exceptions from this call are not caught and go straight to the
                            // caller, without a reconnect.
                            _AlarmMessagesProxyClient.SubscribeAlarmMessages(_WcfSession);
                        }
                    }
                    else
                        throw new InvalidOperationException("SynchronLogon must has been previously called !");
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "SubscribeAlarmMessages() not called because the channel is closing");
        }

        /// <summary>
        /// Unsubscribe from alarm messages
        /// </summary>
        public void UnsubscribeAlarmMessages()
        {
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    Bis.Core.BisLogger.Instance.WriteNormal("{0} | BisClientProxyClientManager | UnsubscribeAlarmMessages", _ComputerName);
                    Bis.Core.AlarmMessagesTracer.Instance.WriteRemoteAMProcessing(null, _ComputerName, null, "BisCltPxyClientMgr", "Unsubscribe for alarm messages", null);
                    // Unsubscribe needs a live Connected session; otherwise it throws instead of
                    // silently skipping.
                    if (_State != ConnectionState.Connected || _BisClientProxyClient == null)
                        throw new InvalidOperationException("No WCF connection established.");

                    using (new ConnectionTimerStopperStarter(this))
                    {
                        _AlarmMessagesProxyClient.UnsubscribeAlarmMessages();
                    }
                    // The callbacks are cleared only after the server call succeeds; if the call
                    // throws they stay in place.
                    _AlarmMessageWcfCallbacks.AlarmMessageCallbacks = null;
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "UnsubscribeAlarmMessages() not called because the channel is closing");
        }

        /// <summary>
        /// Accept an alarm message.
        /// </summary>
        /// <param name="identifier">the identifier from the alarm message</param>
        /// <param name="ipAddresses">the information of the caller from the alarm message</param>
        public void AcceptAlarmMessageAsync(uint identifier, string ipAddresses)
        {
            // This flag is never set, so the trace always records the result as "NOT accepted".
            bool result = false;
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    Bis.Core.AlarmMessagesTracer.Instance.WriteRemoteAMProcessing(null, _ComputerName, null, "BisCltPxyClientMgr", "Accept alarm message",
                        Bis.Core.AlarmMessagesTracer.AddArg(Bis.Core.AlarmMessagesTracer.AddArg(null, "Id", (int)identifier), "IP addresses", ipAddresses));
                    using (new ConnectionTimerStopperStarter(this))
                    {
                        try
                        {
                            // The acceptance is sent only; the method returns as soon as the
                            // request has been sent.
                            _AlarmMessagesProxyClient.AcceptAlarmMessageAsync(identifier, ipAddresses);

                            Bis.Core.AlarmMessagesTracer.Instance.WriteRemoteAMCallback(_ComputerName, null, null, "BisCltPxyClientMgr", "Message accept confirmed",
                                Bis.Core.AlarmMessagesTracer.AddArg(Bis.Core.AlarmMessagesTracer.AddArg(null, "Id", (int)identifier), "Result", result ? "accepted" : "NOT accepted"));

                            return;
                        }
                        catch (FaultException e)
                        {
                            Bis.Core.BisLogger.Instance.WriteError("{0} | Fault Exception while accepting a remote alarm, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                            ForceWcfReconnect();
                            throw;
                        }
                        catch (Exception e)
                        {
                            Bis.Core.BisLogger.Instance.WriteError("{0} | WCF Exception while accepting a remote alarm, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                            ForceWcfReconnect();
                            throw;
                        }
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "AcceptAlarmMessageAsync() not called because the channel is closing");
        }

        /// <summary>
        /// Deletes the given alarm messages
        /// </summary>
        /// <param name="identifiers">the identifiers of the messages to delete</param>
        /// <param name="transactionId">the transaction id of the operation</param>
        public void DeleteAlarmMessagesAsync(uint[] identifiers, uint transactionId)
        {
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    using (new ConnectionTimerStopperStarter(this))
                    {
                        try
                        {
                            // No trace is written for deletions, unlike accept and workflow calls.
                            _AlarmMessagesProxyClient.DeleteAlarmMessagesAsync(identifiers, transactionId);
                            return;
                        }
                        catch (FaultException e)
                        {
                            Bis.Core.BisLogger.Instance.WriteError("{0} | Fault Exception while deleting remote alarms, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                            ForceWcfReconnect();
                            throw;
                        }
                        catch (Exception e)
                        {
                            Bis.Core.BisLogger.Instance.WriteError("{0} | WCF Exception while deleting remote alarms, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                            ForceWcfReconnect();
                            throw;
                        }
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "DeleteAlarmMessagesAsync() not called because the channel is closing");
        }

        /// <summary>
        /// Deletes an ACCEPTED eyores alarm message<br>
        /// Also to be used if an alarm message shall be deleted without workflow
        /// </summary>
        /// <param name="message" >The alarm message</param>
        public void DeleteAcceptedAlarmMessage(AlarmMessage message)
        {
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    // message.Identifier is read for the trace, so a null message throws before
                    // any call goes out.
                    Bis.Core.AlarmMessagesTracer.Instance.WriteRemoteAMProcessing(null, _ComputerName, null, "BisCltPxyClientMgr", "Delete accepted alarm message", Bis.Core.AlarmMessagesTracer.AddArg(null, "Id", (int)message.Identifier));
                    using (new ConnectionTimerStopperStarter(this))
                    {
                        try
                        {
                            _AlarmMessagesProxyClient.DeleteAcceptedAlarmMessage(message);
                            return;
                        }
                        catch (FaultException e)
                        {
                            Bis.Core.BisLogger.Instance.WriteError("{0} | Fault Exception in DeleteAcceptedAlarmMessage, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                            ForceWcfReconnect();
                            throw;
                        }
                        catch (Exception e)
                        {
                            Bis.Core.BisLogger.Instance.WriteError("{0} | WCF Exception in DeleteAcceptedAlarmMessage, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                            ForceWcfReconnect();
                            throw;
                        }
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "DeleteAcceptedAlarmMessage() not called because the channel is closing");
        }

        /// <summary>
        /// Transfers an ACCEPTED alarm message to a Workflow authorization group<br>
        /// Alarms of eyore has no such workflow authorization groups.<br>
        /// This method does not fail, if there is already a workflow message in the group.<br>
        /// This method fails, if there is no authorization group of that name.<br>
        /// This method fails, if you are not member of that group.
        /// </summary>
        /// <param name="message" >The alarm message</param>
        /// <param name="authorizationGroup">Name of the authorization group</param>
        public void SetAlarmMessageToWorkflow(AlarmMessage message, string authorizationGroup)
        {
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    Bis.Core.AlarmMessagesTracer.Instance.WriteRemoteAMProcessing(null, _ComputerName, null, "BisCltPxyClientMgr", "Set alarm message to workflow",
                        Bis.Core.AlarmMessagesTracer.AddArg(Bis.Core.AlarmMessagesTracer.AddArg(null, "Id", (int)message.Identifier), "Authorization group", authorizationGroup));
                    using (new ConnectionTimerStopperStarter(this))
                    {
                        try
                        {
                            // As the summary says, the server may reject unknown groups or
                            // non-members; such faults force a reconnect and reach the caller.
                            _AlarmMessagesProxyClient.SetAlarmMessageToWorkflow(message, authorizationGroup);
                            return;
                        }
                        catch (FaultException e)
                        {
                            Bis.Core.BisLogger.Instance.WriteError("{0} | Fault Exception in SetAlarmMessageToWorkflow, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                            ForceWcfReconnect();
                            throw;
                        }
                        catch (Exception e)
                        {
                            Bis.Core.BisLogger.Instance.WriteError("{0} | WCF Exception in SetAlarmMessageToWorkflow, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                            ForceWcfReconnect();
                            throw;
                        }
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "SetAlarmMessageToWorkflow() not called because the channel is closing");
        }

        /// <summary>
        /// Sets an ACCEPTED alarm message in a waiting (to accept) state, if the alarm message has not been deleted by timeout.<br>
        /// To be used outside, if the caller of <see cref="AcceptAlarmMessageAsync" /> didn't ask for workflow or waitingForAccept parameters.
        /// </summary>
        /// <param name="identifier" >The id of the alarm message</param>
        public void FreeAlarmMessage(uint identifier)
        {
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    using (new ConnectionTimerStopperStarter(this))
                    {
                        try
                        {
                            _AlarmMessagesProxyClient.FreeAlarmMessage(identifier);
                        }
                        catch (FaultException e)
                        {
                            Bis.Core.BisLogger.Instance.WriteError("{0} | Fault Exception in FreeAlarmMessage, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                            ForceWcfReconnect();
                            throw;
                        }
                        catch (Exception e)
                        {
                            Bis.Core.BisLogger.Instance.WriteError("{0} | WCF Exception in FreeAlarmMessage, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                            ForceWcfReconnect();
                            throw;
                        }

                        // The trace is written only after a successful call, since failures
                        // rethrow.
                        Bis.Core.AlarmMessagesTracer.Instance.WriteRemoteAMProcessing(null, _ComputerName, null, "BisCltPxyClientMgr", "Free alarm message", Bis.Core.AlarmMessagesTracer.AddArg(null, "Id", (int)identifier));
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "FreeAlarmMessage() not called because the channel is closing");
        }

        /// <summary>
        /// Method to read logondata form the RPS server connected.
        /// </summary>
        /// <returns>User/password/directory combinations.</returns>
        public LogonData ReadLogonData()
        {
            LogonData result = null;
            if (!ConnectionFaulted)
            {
                lock (this)
                {
                    using (new ConnectionTimerStopperStarter(this))
                    {
                        try
                        {
                            // Unlike the other read calls, there is no state check, and failures
                            // are thrown to the caller instead of returning null.
                            result = _BisClientProxyClient.ReadLogonData();
                        }
                        catch (FaultException e)
                        {
                            Bis.Core.BisLogger.Instance.WriteError("{0} | Fault Exception in ReadLogonData, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                            ForceWcfReconnect();
                            throw;
                        }
                        catch (Exception e)
                        {
                            Bis.Core.BisLogger.Instance.WriteError("{0} | WCF Exception in ReadLogonData, reconnect the WCF interface ! The exception from server was: {1}", _ComputerName, e.Message);
                            ForceWcfReconnect();
                            throw;
                        }
                    }
                }
            }
            else
                BisBase.Core.WcfTracer.Instance.TraceWithComputer(_ComputerName, "ReadLogonData() not called because the channel is closing");
            return result;
        }
        #endregion
    }
    #endregion

    #region internal

    /// <summary>
    /// Stops the check connection timer of a <see cref="BisClientProxyClientManager" /> while it lives,
    /// and starts it again on Dispose, if it was running.
    /// </summary>
    internal class ConnectionTimerStopperStarter : IDisposable
    {
        /// <summary>
        /// Manager owning the timer
        /// </summary>
        private BisClientProxyClientManager _Manager;
        /// <summary>
        /// Indicates if the timer was running on creation
        /// </summary>
        private bool _TimerWasRunning;

        /// <summary>
        /// Constructor: stops the timer if it is running
        /// </summary>
        /// <param name="manager">manager owning the timer</param>
        public ConnectionTimerStopperStarter(BisClientProxyClientManager manager)
        {
            _Manager = manager;
            _TimerWasRunning = manager.StopCheckConnectionTimerIfRunning();
        }

        /// <summary>
        /// Starts the timer again, if it was running on creation
        /// </summary>
        public void Dispose()
        {
            if (_TimerWasRunning)
                _Manager.StartCheckConnectionTimer();
        }
    }
    #endregion

    #endregion
}
