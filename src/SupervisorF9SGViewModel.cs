/*
 * Keeps a supervisor session with a statistics gateway alive and exposes its state to WPF
 * bindings. The sign-in command calls the gateway, and its Registered callback stores the session
 * id, requests the version and starts a polling loop. In that loop each EventReceived callback
 * issues the next GetEventsAsync for as long as the view model is signed in. A failed sign-in, or
 * event text reporting an unknown session or an exception, starts a one-shot 15-second timer whose
 * handler builds a fresh gateway on the same base URI, signs in synchronously and reactivates each
 * stored subscription, rearming itself on failure. Subscriptions are kept one per statistic type
 * in a dictionary shared by the lazy properties and the reconnect handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Five9CommonLib;
using log4net;
using System.Threading;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using System.Timers;


namespace BribeRia.Supervisor.Model.F9SG
{
    public class SupervisorF9SGViewModel : BindableObject
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SupervisorF9SGViewModel));
        /// <summary>
        /// Raised by Close with null event args; when nothing is subscribed Close does nothing.
        /// </summary>
        public event EventHandler RequestClose;

        /// <summary>
        /// Replaced by a new instance on every reconnect; each new instance needs
        /// registerEventHandlers so its callbacks reach this view model.
        /// </summary>
        private Five9ServicesGateway _f9sg;
        /// <summary>
        /// Holds at most one subscription per statistic type. The reconnect handler walks this map
        /// to reactivate subscriptions, so an entry removed from it is not restored after a
        /// reconnect.
        /// </summary>
        private Dictionary<Five9ServicesGateway.StatisticType, SubscriptionF9SGViewModel>
            _subscriptions = new Dictionary<Five9ServicesGateway.StatisticType, SubscriptionF9SGViewModel>();

        public Five9ServicesGateway ServiceGateway { get { return _f9sg; } }

        /// <summary>
        /// Also gates the polling loop: while false, _f9sg_EventReceived requests no further
        /// events.
        /// </summary>
        private bool _isRegistered;
        private string _domain;
        private string _username;
        /// <summary>
        /// Kept in memory so the reconnect handler can sign in again without user input.
        /// </summary>
        private string _password;
        private string _sessionId;
        private string _version;

        //Statstics Types with server-side subscription support
        private SubscriptionF9SGViewModel _ACDStatus;
        /// <summary>
        /// Lazily filled caches of dictionary entries, each set on the first read of its property.
        /// </summary>
        private SubscriptionF9SGViewModel _agentState;
        private SubscriptionF9SGViewModel _agentStatistics;
        private SubscriptionF9SGViewModel _campaignState;
        private SubscriptionF9SGViewModel _autodialCampaignStatistics;
        private SubscriptionF9SGViewModel _inboundCampaignStatistics;
        private SubscriptionF9SGViewModel _outboundCampaignStatistics;
        private SubscriptionF9SGViewModel _outboundCampaignManager;
        private System.Windows.Input.ICommand _versionCommand;
        private System.Windows.Input.ICommand _registerCommand;
        private System.Windows.Input.ICommand _unregisterCommand;
        /// <summary>
        /// 15 000 ms. With AutoReset turned off in the constructor, each Start yields a single
        /// Elapsed, so further retries happen only when a failure path calls Start again.
        /// </summary>
        private System.Timers.Timer _reconnectTimer = new System.Timers.Timer(15 * 1000);

        public delegate void Five9SupervisorEventHandler();
        /// <summary>
        /// Matches the gateway event signature, so a handler can re-post itself through
        /// Dispatcher.BeginInvoke with the same sender and args.
        /// </summary>
        public delegate void UIThreadDelegate(object sender, Five9ServicesGateway.Five9WSEventArgs e);

        /// <summary>
        /// Creates the gateway and hooks its events; no sign-in happens until RegisterCommand runs.
        /// </summary>
        public SupervisorF9SGViewModel(Uri uri)
        {
            _f9sg = new Five9ServicesGateway(uri);
            registerEventHandlers();

            _reconnectTimer.Elapsed += new ElapsedEventHandler(_reconnectTimer_Elapsed);
            _reconnectTimer.AutoReset = false;
        }

        /// <summary>
        /// Attaches the four gateway callbacks; must run once for each new gateway instance, or
        /// that instance's results are lost.
        /// </summary>
        private void registerEventHandlers()
        {
            _f9sg.Registered += new EventHandler<Five9ServicesGateway.Five9WSEventArgs>(_f9sg_Registered);
            _f9sg.Unregistered += new EventHandler<Five9ServicesGateway.Five9WSEventArgs>(_f9sg_Unregistered);
            _f9sg.VersionReceived += new EventHandler<Five9ServicesGateway.Five9WSEventArgs>(_f9sg_VersionReceived);
            _f9sg.EventReceived += new EventHandler<Five9ServicesGateway.Five9WSEventArgs>(_f9sg_EventReceived);
        }

        /// <summary>
        /// Removing with freshly built delegates works because delegates compare equal by target
        /// and method. Detaching stops the discarded gateway from calling back into this object.
        /// </summary>
        private void unregisterEventHandlers()
        {
            _f9sg.Registered -= new EventHandler<Five9ServicesGateway.Five9WSEventArgs>(_f9sg_Registered);
            _f9sg.Unregistered -= new EventHandler<Five9ServicesGateway.Five9WSEventArgs>(_f9sg_Unregistered);
            _f9sg.VersionReceived -= new EventHandler<Five9ServicesGateway.Five9WSEventArgs>(_f9sg_VersionReceived);
            _f9sg.EventReceived -= new EventHandler<Five9ServicesGateway.Five9WSEventArgs>(_f9sg_EventReceived);
        }

        /******************************************************/
        /*                  Public properties                 */
        /******************************************************/
        public bool IsRegistered
        {
            get { return _isRegistered; }
            // Only this class and derived classes set it; each set raises PropertyChanged for
            // bindings.
            protected set
            { _isRegistered = value; OnPropertyChanged(() => IsRegistered); }
        }
        public string Domain
        {
            get { return _domain; }
            set { _domain = value; OnPropertyChanged(() => Domain); }
        }
        public string Username
        {
            get { return _username; }
            set { _username = value; OnPropertyChanged(() => Username); }
        }
        public string Password
        {
            get { return _password; }
            set { _password = value; OnPropertyChanged(() => Password); }
        }
        public string SessionId
        {
            get { return _sessionId; }
            set { _sessionId = value; OnPropertyChanged(() => SessionId); }
        }
        public string Version
        {
            get { return _version; }
            set { _version = value; OnPropertyChanged(() => Version); }
        }
        public SubscriptionF9SGViewModel ACDStatus
        {
            get
            {
                if (_ACDStatus == null)
                {
                   // Reuses any entry already in the map for the type, for example one made
                   // earlier by CreateSubscription with column names; otherwise it creates one
                   // with null column names.
                   _ACDStatus = GetSubscription(Five9ServicesGateway.StatisticType.ACD_STATUS, true);
                }
                return _ACDStatus;
            }
        }
        public SubscriptionF9SGViewModel AgentState
        {
            get
            {
                if (_agentState == null)
                {
                    _agentState = GetSubscription(Five9ServicesGateway.StatisticType.AGENT_STATE, true);
                }
                return _agentState;
            }
        }
        public SubscriptionF9SGViewModel AgentStatistics
        {
            get
            {
                if (_agentStatistics == null)
                {
                    _agentStatistics = GetSubscription(Five9ServicesGateway.StatisticType.AGENT_STATISTICS, true);
                }
                return _agentStatistics;
            }
        }
        public SubscriptionF9SGViewModel CampaignState
        {
            get
            {
                if (_campaignState == null)
                {
                    _campaignState = GetSubscription(Five9ServicesGateway.StatisticType.CAMPAIGN_STATE, true);
                }
                return _campaignState;
            }
        }
        public SubscriptionF9SGViewModel AutodialCampaignStatistics
        {
            get
            {
                if (_autodialCampaignStatistics == null)
                {
                    _autodialCampaignStatistics = GetSubscription(Five9ServicesGateway.StatisticType.AUTODIAL_CAMPAIGN_STATISTICS, true);
                }
                return _autodialCampaignStatistics;
            }
        }
        public SubscriptionF9SGViewModel InboundCampaignStatistics
        {
            get
            {
                if (_inboundCampaignStatistics == null)
                {
                    _inboundCampaignStatistics = GetSubscription(Five9ServicesGateway.StatisticType.INBOUND_CAMPAIGN_STATISTICS, true);
                }
                return _inboundCampaignStatistics;
            }
        }
        public SubscriptionF9SGViewModel OutboundCampaignStatistics
        {
            get
            {
                if (_outboundCampaignStatistics == null)
                {
                    _outboundCampaignStatistics = GetSubscription(Five9ServicesGateway.StatisticType.OUTBOUND_CAMPAIGN_STATISTICS, true);
                }
                return _outboundCampaignStatistics;
            }
        }
        public SubscriptionF9SGViewModel OutboundCampaignManager
        {
            get
            {
                if (_outboundCampaignManager == null)
                {
                    _outboundCampaignManager = GetSubscription(Five9ServicesGateway.StatisticType.OUTBOUND_CAMPAIGN_MANAGER, true);
                }
                return _outboundCampaignManager;
            }
        }

        /******************************************************/
        /*                  Five9ServicesGateway Commands     */
        /******************************************************/
        /****** Command: Version *****/
        public System.Windows.Input.ICommand VersionCommand
        {
            get
            {
                if (_versionCommand == null)
                {
                    // RelayCommand forwards the command parameter to Executed; CanExecute ignores
                    // it.
                    _versionCommand = new RelayCommand(
                    param => this.VersionCommand_Executed(param),
                    param => this.VersionCommand_CanExecute()
                    );
                }
                return _versionCommand;
            }
        }

        private bool VersionCommand_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// A parameter of true picks the asynchronous call, whose result arrives through
        /// _f9sg_VersionReceived. Any other value, including null or a non-bool, calls
        /// synchronously and sets Version directly.
        /// </summary>
        private void VersionCommand_Executed(object state)
        {
            log.Info("Version - Executed: " + state);
            bool executeAsynchronously = false;
            if (state is Boolean)
            {
                executeAsynchronously = (bool)state;
            }
            if (executeAsynchronously)
            {
                _f9sg.VersionAsync();
            }
            else
            {
                Version = _f9sg.Version();
            }
        }

        private void _f9sg_VersionReceived(object sender, Five9ServicesGateway.Five9WSEventArgs e)
        {
            // When called off the UI thread, the handler re-posts itself to the dispatcher with
            // the same args and returns; the second pass finds CheckAccess true and sets the bound
            // property.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(
                                                    new UIThreadDelegate(_f9sg_VersionReceived),
                                                    new object[] { sender, e });
                return;
            }
            // Casts Data to string; a non-string value would throw InvalidCastException.
            Version = (string)e.Data;
        }

        /****** Command: Register *****/
        public System.Windows.Input.ICommand RegisterCommand
        {
            get
            {
                if (_registerCommand == null)
                {
                    _registerCommand = new RelayCommand(
                    param => this.RegisterCommand_Executed(param),
                    param => this.RegisterCommand_CanExecute()
                    );
                }
                return _registerCommand;
            }
        }

        private bool RegisterCommand_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Sends the current Domain, Username and Password. Both paths report the outcome through
        /// _f9sg_Registered; the string returned by the synchronous call is not used here.
        /// </summary>
        private void RegisterCommand_Executed(object state)
        {
            log.Info("Register - Executed: " + state);
            bool executeAsynchronously = false;
            if (state is Boolean)
            {
                executeAsynchronously = (bool) state;
            }
            if (executeAsynchronously)
            {
                _f9sg.RegisterAsync(_domain, _username, _password);
            }
            else
            {
                _f9sg.Register(_domain, _username, _password);
            }
        }

        private void _f9sg_Registered(object sender, Five9ServicesGateway.Five9WSEventArgs e)
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke( 
                        new UIThreadDelegate(_f9sg_Registered), 
                        new object[] { sender, e });
                return;
            }
            // e.Data must be JSON text, because Parse throws on anything else.
            JObject response = JObject.Parse((string)e.Data);

            // A non-empty Exception token means sign-in failed: the session is cleared and one
            // reconnect attempt is scheduled 15 seconds later.
            string exmsg = (string)response.SelectToken("Exception");
            if (!string.IsNullOrEmpty(exmsg))
            {
                SessionId = null;
                IsRegistered = false;
                _reconnectTimer.Start(); 
                return;
            }

            // If the token is absent, SessionId becomes null while IsRegistered is still set to
            // true.
            SessionId = (string) response.SelectToken("SessionId");
            IsRegistered = true;
            // Asyncrhounous calls will spawn new threads
            VersionCommand.Execute(true);
            // Starts the polling loop that _f9sg_EventReceived keeps going.
            _f9sg.GetEventsAsync();
        }

        /****** Command: Unregister *****/
        public System.Windows.Input.ICommand UnregisterCommand
        {
            get
            {
                if (_unregisterCommand == null)
                {
                    _unregisterCommand = new RelayCommand(
                    param => this.UnregisterCommand_Executed(param),
                    param => this.UnregisterCommand_CanExecute()
                    );
                }
                return _unregisterCommand;
            }
        }

        private bool UnregisterCommand_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Uses the same convention as the other commands: true means asynchronous, anything else
        /// means synchronous.
        /// </summary>
        private void UnregisterCommand_Executed(object state)
        {
            log.Info("Unregister - Executed: " + state);
            bool executeAsynchronously = false;
            if (state is Boolean)
            {
                executeAsynchronously = (bool)state;
            }
            if (executeAsynchronously)
            {
                _f9sg.UnregisterAsync();
            }
            else
            {
                _f9sg.Unregister();
            }
        }

        private void _f9sg_Unregistered(object sender, Five9ServicesGateway.Five9WSEventArgs e)
        {
            // Application.Current can be null, for example during shutdown; the state is then
            // cleared on the calling thread.
            if (Application.Current != null)
            {
                if (!Application.Current.Dispatcher.CheckAccess())
                {
                    Application.Current.Dispatcher.BeginInvoke(
                            new UIThreadDelegate(_f9sg_Unregistered),
                            new object[] { sender, e });
                    return;
                }
            }
            // Clearing IsRegistered also stops the polling loop at its next EventReceived.
            SessionId = null;
            IsRegistered = false;

        }

        public void Close()
        {
            if (RequestClose != null)
                RequestClose(this, null);
        }

        /****** Event Handler (GetEvents()) *****/
        private void _f9sg_EventReceived(object sender, Five9ServicesGateway.Five9WSEventArgs e)
        {
            // One round of the polling loop: inspect the reply, then request the next batch of
            // events, or stop.
            if (_isRegistered)
            {
                string data = (string)e.Data;
                if (data != null)
                {
                    // This is a plain substring test. For example, a reply starting with
                    // "Exception: " matches, ends this round without a new poll and leaves
                    // recovery to the reconnect timer.
                    if (data.Contains("Unknown Session") || data.Contains("Exception:"))
                    {
                        log.Info("Exception or Unknown Session reported from server, reinitializing...");
                        _reconnectTimer.Start();
                        return;
                    }
                }
                if (data != null)
                {
                    // When the server reports nothing queued, waits 3 s before the next poll,
                    // blocking the callback's thread.
                    if(data.Contains("Queue Empty"))
                    {
                        Thread.Sleep(3000);
                    }
                }

                // Also reached when Data is null, so polling continues in that case.
                _f9sg.GetEventsAsync();                    
            }
        }

        /****** Re-connect Logic *****/
        void _reconnectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread, because System.Timers.Timer raises Elapsed there when
            // no synchronizing object is set.
            try
            {
                log.Info("Reconnecting to Five9 Services Gateway...");

                // Captured before the old gateway is dropped, so the new one targets the same
                // address.
                Uri uri = _f9sg.BaseUri;
                if (_isRegistered)
                {
                    // Flags are cleared before the call, so a concurrent EventReceived stops
                    // polling. If Unregister throws, the old gateway and its handlers stay in
                    // place, and the catch block schedules another attempt.
                    IsRegistered = false;
                    SessionId = null;
                    _f9sg.Unregister();
                }
                unregisterEventHandlers();
                _f9sg = null;

                _f9sg = new Five9ServicesGateway(uri);
                registerEventHandlers();

                // Synchronous sign-in. Any "Exception" substring in the returned text counts as
                // failure; the new gateway then stays attached, and the next attempt replaces it.
                string result = _f9sg.Register(_domain, _username, _password);
                if (result.Contains("Exception"))
                {
                    throw new Exception(result);
                }
   
                // Reactivates each stored subscription against the new gateway, whether it was
                // created by a property getter or by CreateSubscription. The lock keeps the UI
                // thread from adding or removing one during the enumeration.
                lock (_subscriptions)
                {
                    foreach (var sub in _subscriptions.Values)
                    {
                        sub.activate(_f9sg);
                    }
                }

                log.Info("Reconnected successfully to Five9 Services Gateway...");
            }
            catch (Exception eg)
            {
                // Any exception from unregistering, signing in or reactivating ends up here.
                // Restarting the one-shot timer schedules another try in 15 s, so retries go on
                // until one attempt succeeds.
                log.Info("Reconnect failed [" + eg.Message + "], will try again shortly...");
                _reconnectTimer.Start();
            }

        }

        /******************************************************/
        /*                  Subscriptions                     */
        /******************************************************/
        public SubscriptionF9SGViewModel CreateSubscription(Five9ServicesGateway.StatisticType statType, string columnNames)
        {

            log.Info("+++CreateSubscription() for " + statType.ToString());
            SubscriptionF9SGViewModel rv = null;

            // For a type already in the map, returns that entry unchanged and ignores columnNames.
            // A new entry is built with the current gateway and stored.
            lock (_subscriptions)
            {
                if (!_subscriptions.ContainsKey(statType))
                {
                    rv = new SubscriptionF9SGViewModel(_f9sg, statType, columnNames);

                    _subscriptions.Add(statType, rv);
                }
                else
                {
                    rv = _subscriptions[statType];
                }
            }

            log.Info("---CreateSubscription() for " + statType.ToString());
            
            return rv;
        }

        public SubscriptionF9SGViewModel GetSubscription(Five9ServicesGateway.StatisticType statType, bool create)
        {
            // With create false, returns null for a type not in the map; with create true, it
            // behaves like CreateSubscription with null column names.
            SubscriptionF9SGViewModel rv = null;

            if (_subscriptions.ContainsKey(statType))
            {
                rv = _subscriptions[statType];
            }
            else if (create)
            {
                rv = CreateSubscription(statType, null);
            }
            return rv;
        }
       
        public void RemoveSubscription(Five9ServicesGateway.StatisticType statType)
        {
            // Dictionary.Remove on an absent key returns false without throwing. A removed type is
            // no longer reactivated on reconnect.
            lock (_subscriptions)
            {
                _subscriptions.Remove(statType);
            }
        }

    }
}
