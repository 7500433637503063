namespace CANGeneratedDisplay
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows.Forms;
    using CANOpenManager;
    using CANOpenManager.Components;
    using CommonToolLibrary.CommandLineParser;
    using CommonToolLibrary.Loggers;

    /// <summary>
    /// The main form for the generated display program.
    /// </summary>
    public class GeneratedDisplayForm : Form
    {
        /// <summary>
        /// Default polling rate for analog type inputs.
        /// </summary>
        private const uint POLLBOX_DEFAULT_HZ = 5;

        /// <summary>
        /// The number of consecutive messages that are allowed to be missed on a heartbeat.
        /// </summary>
        private const uint NMT_MISSED_MSG_ALLOWED = 5;

        /// <summary>
        /// The default heart beat timeout set when monitoring is started.
        /// </summary>
        private const uint NMT_INIT_HEARTBEAT_TIMEOUT = 10 * 1000;

        /// <summary>
        /// The expected verification string that is returned by the UI determination index when 
        /// read from connected device.
        /// </summary>
        private const string CONFIRM_KEY = "VELTETRA";

        /// <summary>
        /// The core workings of CANOpen.Net.
        /// </summary>
        private ObjectDictionary m_objectDictionary;

        /// <summary>
        /// Manages and controls NMT status for connected client.
        /// </summary>
        private NMTMaster m_nmtMaster;

        /// <summary>
        /// Manages and controls SDO read and writes for connected client.
        /// </summary>
        private SDOClient m_sdoClient;

        /// <summary>
        /// Defines the current heartbeat rate set on the remote node.
        /// </summary>
        private ushort m_heartbeatRate = 300;

        /// <summary>
        /// Flag used to track contact with target device so, reads only happen when device
        /// is available.
        /// </summary>
        private bool m_awaitingTimeoutRecovery = false;

        /// <summary>
        /// Used to track whether the specific items of this application are using "Modal" windows.
        /// </summary>
        private static Stack<Form> m_formStack = new Stack<Form>();

        /// <summary>
        /// Contains the command line strings, processed into a structured object.
        /// </summary>
        private GeneratedDisplayCommandLineArguments m_commandLineOptions;

        /// <summary>
        /// The command line arguments provided when this program was launched.
        /// </summary>
        private string[] m_args;

        /// <summary>
        /// The connection options used to open CAN channel to the client.
        /// </summary>
        private ConnectionOptions m_connectionOptions;

        /// <summary>
        /// The main form for this program.
        /// </summary>
        private static Form m_standardWindow;

        /// <summary>
        /// The panel built for the device's layout version; actions and polling are forwarded to it.
        /// </summary>
        private IDynamicPanel m_controlContainer;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components;

        /// <summary>
        /// The panel hosting the generated controls.
        /// </summary>
        private Panel MainPanel;


        /// <summary>
        /// Initializes a new instance of the <see cref="GeneratedDisplayForm"/> class.
        /// </summary>
        /// <param name="args">Command line arguments.</param>
        public GeneratedDisplayForm(string[] args)
        {
            this.InitializeComponent();
            m_args                                  = args;
            m_objectDictionary                      = new ObjectDictionary();
            m_nmtMaster                             = new NMTMaster();
            m_sdoClient                             = new SDOClient();
            
        }

        #region Properties

        /// <summary>
        /// Gets the modal form stack associated with this program.
        /// </summary>
        public static Stack<Form> TopForm
        {
            // The stack is static and shared by all forms of the program. CleanDialogs and
            // ShowDialog rely on it.
            get { return m_formStack; }
        }

        #endregion //Properties


        #region Event Handlers

        /// <summary>
        /// Performs steps required to load the device profile and sets up
        /// the device connection.
        /// </summary>
        /// <param name="sender">The source of this event.</param>
        /// <param name="e">The arguments related to this event.</param>
        private void GeneratedDisplayForm_Load(object sender, EventArgs e)
        {
            // The main form goes in first so it stays at the bottom of the stack. The progress
            // dialog pushed after it becomes the owner for later message boxes and is the first
            // form CleanDialogs closes.
            TopForm.Push(this);
            m_standardWindow                        = this;
            LoadControlsProgressDialog progress     = new LoadControlsProgressDialog("Establishing connection with device...", false, 0);
            progress.Show(TopForm.Peek());
            progress.Refresh();
            TopForm.Push(progress);
            
            // Needs to be done up here, device connection sets it in 
            // the provide connection options.
            ParseCommandLineArguments(m_args);
            if (!m_commandLineOptions.IsValid)
            {
                return;
            }
            // The remote node value is used both as the client ID and for the other node fields.
            // Later code reads ClientID from these options.
            m_connectionOptions                     = new ConnectionOptions (m_commandLineOptions.Channel,
                                                                            m_commandLineOptions.Bitrate, 
                                                                            m_commandLineOptions.RemoteNode, 0xF7,
                                                                            m_commandLineOptions.RemoteNode, 0xF7,
                                                                            m_commandLineOptions.RemoteNode,
                                                                            m_commandLineOptions.CANAdapter,
                                                                            m_objectDictionary);

            ConnectToDevice(m_connectionOptions);
        }

        /// <summary>
        /// Performs cleanup of resources once the form is closing.
        /// </summary>
        /// <param name="sender">The source of this event.</param>
        /// <param name="e">The arguments related to this event.</param>
        private void GeneratedDisplayForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Monitoring is stopped first so that no timeout event is raised while the form is
            // tearing down.
            StopHeartbeatMonitoring();

            // If the display was closed due to an application arguments error
            // or a connection error, or some other reason where we did not get far
            // enough in the program to have an m_connectionOptions object
            // then we can not try to reset the remote node.
            if ((ExitCodes)Environment.ExitCode != ExitCodes.ApplicationArgumentsError &&
                (ExitCodes)Environment.ExitCode != ExitCodes.ConnectionError)
            {
                // Attempts to reset remote node.
                if(m_nmtMaster.SetNodeState(NMTCommandedState.Reset, m_connectionOptions.ClientID) != CANOpenStatus.CANOPEN_OK)
                {
                    CleanDialogs();
                    EventLogger.Add("Unable to reset remote node, please power-cycle device.", MsgType.Error, (ExitCodes)Environment.ExitCode);
                    ShowDialog("Unable to reset remote node, please power-cycle device.", "Communication Error");
                }
            }

            // Both hardware links are closed only after the reset attempt, so the reset command
            // can still be sent.
            m_nmtMaster.CanHardwareDisconnect();
            m_sdoClient.CanHardwareDisconnect();
        }

        /// <summary>
        /// Performs response to changes in the NMT State of remote node.
        /// </summary>
        /// <param name="sender">Source of event</param>
        /// <param name="e">NMT Operational state changed event arguments.</param>
        private void nmtMaster_StateReceived(object sender, NMTOperationStateChangedMessageEventArgs e)
        {
            // The NMT master may raise this event off the UI thread. BeginInvoke moves the work to
            // the UI thread without blocking the sender while dialogs are shown.
            this.BeginInvoke((MethodInvoker)(() =>
            {
                switch (e.ChangeReason)
                {
                    case NMTNodeStateChangeReason.Initialization :
                        m_awaitingTimeoutRecovery   = false;
                        EventLogger.Add("Received initial NMT heartbeat message.", MsgType.Debug);
                        if(e.CurrentState == NMTNodeState.PreOperational)
                        {
                            CleanDialogs();
                            // Monitoring and polling are stopped before the controls are rebuilt,
                            // so no poll or heartbeat restart runs against controls that are being
                            // replaced. Both are restarted only after the new container exists.
                            StopHeartbeatMonitoring();
                            StopControlPolling();
                            CreateControlsForDisplay();
                            StartHeartbeatMonitoring();
                            StartControlPolling();
                        }
                        break;
                    case NMTNodeStateChangeReason.TimeoutRecovery:
                        if (e.CurrentState == NMTNodeState.PreOperational)
                        {
                            m_awaitingTimeoutRecovery = false;
                            EventLogger.Add("NMT has recovered from Timeout State.", MsgType.Debug);
                            CleanDialogs();
                            // This is the same stop, rebuild, restart order as for the initial
                            // heartbeat. The rebuild rereads the whole layout, because the device
                            // may have changed while it was unreachable.
                            StopHeartbeatMonitoring();
                            StopControlPolling();
                            CreateControlsForDisplay();
                            StartHeartbeatMonitoring();
                            StartControlPolling();
                        }
                        break;
                    case NMTNodeStateChangeReason.StateChange:
                        if (e.CurrentState == NMTNodeState.PreOperational)
                        {
                            EventLogger.Add(string.Format("Connected device entered {0} state.", e.CurrentState), MsgType.Debug);
                            CleanDialogs();
                            StopHeartbeatMonitoring();
                            StopControlPolling();
                            // A PreOperational report that comes outside a heartbeat also triggers
                            // a full rebuild. This keeps the controls in step with the node's
                            // state.
                            CreateControlsForDisplay();
                            StartHeartbeatMonitoring();
                            StartControlPolling();
                        }
                        else
                        {
                            EventLogger.Add(string.Format("Connected device entered {0} state.", e.CurrentState), MsgType.Error);
                            // Any state other than PreOperational stops all traffic before asking
                            // the user. This way no reads reach a node in an unexpected state
                            // while the dialog is open.
                            CleanDialogs();
                            StopHeartbeatMonitoring();
                            StopControlPolling();

                            if (ShowDialog(string.Format("Connected device entered {0} state. Would you like to reenter PreOperational? Declining will close application.", e.CurrentState), "Communication Error",
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                            {
                                // On Yes, only communication is restarted and the existing
                                // controls are kept.
                                m_nmtMaster.SetNodeState(NMTCommandedState.PreOperational, m_connectionOptions.ClientID);
                                StartHeartbeatMonitoring();
                                StartControlPolling();
                            }
                            else
                            {
                                // Declining ends the program with the lost-connection code, and
                                // the closing handler then tries to reset the node.
                                Environment.ExitCode = (int)ExitCodes.NMTConnectionLost;
                                this.Close();
                            }
                        }
                        break;
                    case NMTNodeStateChangeReason.Timeout:
                        // Repeated Timeout events arrive while the device stays silent. This flag
                        // makes sure only one waiting dialog is pushed. It is cleared again by
                        // Initialization or TimeoutRecovery.
                        if (!m_awaitingTimeoutRecovery)
                        {
                            m_awaitingTimeoutRecovery       = true;
                            EventLogger.Add("Unable to confirm NMT Heartbeat status.", MsgType.Error);
                            CleanDialogs();
                            // Only polling is stopped here. Heartbeat monitoring keeps running so
                            // the recovery event can still arrive.
                            StopControlPolling();
                            ActionCompletionProgressDialog progress = new ActionCompletionProgressDialog("Device disconnection detected. Awaiting NMT heartbeat.");
                            progress.ActionRequested            += TemplateControl_ActionRequested;
                            // The dialog is pushed onto the form stack so that CleanDialogs closes
                            // it once the heartbeat recovers. Its ActionRequested lets the user
                            // exit while waiting.
                            TopForm.Push(progress);
                            progress.Show();                        
                        }
                        break;
                }
            }));
        }

        /// <summary>
        /// Performs actions requested by the user control as a result of user interaction
        /// and or data flow within the shown panel.
        /// </summary>
        /// <param name="sender">The source of this event.</param>
        /// <param name="e">The arguments related to this event.</param>
        private void TemplateControl_ActionRequested(object sender, RequestedActionEventArgs e)
        {
            switch (e.Action)
            {
                case RequestedAction.ExitApplication:
                    StopHeartbeatMonitoring();
                    StopControlPolling();
                    // e.Parameters must hold a boxed ExitCodes value; any other type fails the
                    // unboxing cast.
                    Environment.ExitCode            = (int)(ExitCodes)e.Parameters;
                    Close();
                    break;
                case RequestedAction.StartCommunication:
                    StartHeartbeatMonitoring();
                    StartControlPolling();
                    break;
                case RequestedAction.StopCommunication:
                    StopHeartbeatMonitoring();
                    StopControlPolling();
                    break;
                case RequestedAction.CommitChanges:
                    // Each container operation below runs with monitoring and polling paused, so
                    // its SDO traffic is not interleaved with poll reads. The operation's result
                    // is returned to the requester through e.Result.
                    StopHeartbeatMonitoring();
                    StopControlPolling();
                    e.Result                        = m_controlContainer.CommitChanges();
                    StartHeartbeatMonitoring();
                    StartControlPolling();
                    break;
                case RequestedAction.RecreateControls:
                    StopHeartbeatMonitoring();
                    StopControlPolling();
                    e.Result                        = m_controlContainer.RecreateControls();
                    StartHeartbeatMonitoring();
                    StartControlPolling();
                    break;
                case RequestedAction.RereadControlParameters :
                    StopHeartbeatMonitoring();
                    StopControlPolling();
                    e.Result                        = m_controlContainer.RereadControlParameters();
                    StartHeartbeatMonitoring();
                    StartControlPolling();
                    break;
                case RequestedAction.ResetToFactoryDefault:
                    StopHeartbeatMonitoring();
                    StopControlPolling();
                    e.Result                        = m_controlContainer.ResetToFactoryDefault();
                    StartHeartbeatMonitoring();
                    StartControlPolling();
                    break;
                case RequestedAction.Validate:
                    string result;
                    // Validation only checks local control state, so communication is not paused
                    // for it.
                    m_controlContainer.Validate(out result);
                    e.Result                        = result;
                    break;
            }
        }

        #endregion //Event Handlers



        #region Methods

        /// <summary>
        /// Reads in the command line, processes it into a structured object that contains
        /// the input, checks validity, and places contents into the appropriate labels.
        /// </summary>
        private void ParseCommandLineArguments(string[] args)
        {
            m_commandLineOptions    = CommandLineManager.GetCommandLineArguments<GeneratedDisplayCommandLineArguments>(args, Console.Out);
            if (m_commandLineOptions.IsValid)
            {
                // On valid arguments, the window title comes from the command line.
                Text            = m_commandLineOptions.DisplayName;
            }
            else
            {
                CleanDialogs();
                EventLogger.Add(string.Format("Passed arguments are not valid or within set ranges. Args = {0}", string.Join(",", args)), MsgType.Error, ExitCodes.ApplicationArgumentsError);
                ShowDialog("Passed arguments are not valid or within set ranges.", "Invalid Command Line Arguments");
                // Exit code 1 is set before Close so the closing handler can see that the
                // arguments were invalid.
                Environment.ExitCode = (int)ExitCodes.ApplicationArgumentsError;
                Close();
            }
        }

        /// <summary>
        /// Connects to a device sets up connections for SDO Client and NMT Master.
        /// </summary>
        public void ConnectToDevice(ConnectionOptions connectionOptions)
        {
            if (m_nmtMaster.CanHardwareConnect(connectionOptions) != CANOpenStatus.CANOPEN_OK)
            {
                CleanDialogs();
                EventLogger.Add(string.Format("Unable to connect to device using: \n\tChannel: {0}\n\tBitrate: {1}\n\tRemote ID: 0x{2:X2}",
                                              connectionOptions.Channel, connectionOptions.Bitrate, connectionOptions.ClientID), MsgType.Error, ExitCodes.ConnectionError );
                ShowDialog(string.Format("Unable to connect to device using: \n\tChannel: {0}\n\tBitrate: {1}\n\tRemote ID: 0x{2:X2}", 
                                          connectionOptions.Channel, connectionOptions.Bitrate, connectionOptions.ClientID), "Connection Error");
                // Exit code 2 marks a connection failure. The closing handler then skips the node
                // reset.
                Environment.ExitCode = (int)ExitCodes.ConnectionError;
                Close();
            }
            else if (m_sdoClient.CanHardwareConnect(connectionOptions) != CANOpenStatus.CANOPEN_OK)
            {
                CleanDialogs();
                EventLogger.Add(string.Format("Unable to connect to device using: \n\tChannel: {0}\n\tBitrate: {1}\n\tRemote ID: 0x{2:X2}",
                                              connectionOptions.Channel, connectionOptions.Bitrate, connectionOptions.ClientID), MsgType.Error, ExitCodes.ConnectionError);
                ShowDialog(string.Format("Unable to connect to device using: \n\tChannel: {0}\n\tBitrate: {1}\n\tRemote ID: 0x{2:X2}",
                                              connectionOptions.Channel, connectionOptions.Bitrate, connectionOptions.ClientID), "Connection Error");
                Environment.ExitCode = (int)ExitCodes.ConnectionError;
                Close();
            }
            else
            {
                // The node is put into PreOperational before any SDO reads. The state handler
                // builds the controls only when it sees the node in PreOperational.
                m_nmtMaster.SetNodeState(NMTCommandedState.PreOperational, m_connectionOptions.ClientID);

                ushort newRate              = 0;
                CANErrorCodes errorCode     = default(CANErrorCodes);
                // Index 0x1017 is the CANopen producer heartbeat time. If the read fails,
                // m_heartbeatRate keeps its default of 300, so the rate-based timeout is still
                // well defined.
                if(m_sdoClient.ObjectRead(0x1017, 0x00, out newRate, out errorCode) == CANOpenStatus.CANOPEN_OK)
                {
                    m_heartbeatRate         = newRate;
                }

                // Setup a initial heartbeat monitor for greater than 10 seconds, this allows for rates of 1 Hz to be sensed.
                m_nmtMaster.StateReceived  += nmtMaster_StateReceived;
                // This long first window is used only until the first heartbeat arrives. The state
                // handler then restarts monitoring with the shorter rate-based window.
                m_nmtMaster.HeartbeatMonitorStart(m_sdoClient.ConnectionOptions.ClientID, NMT_INIT_HEARTBEAT_TIMEOUT);
            }
        }

        /// <summary>
        /// Enabled monitoring of remote node NMT.
        /// </summary>
        public void StartHeartbeatMonitoring()
        {
            EventLogger.Add("NMT Heartbeat monitoring started.", MsgType.Debug);
            // The watchdog window is the device's heartbeat period times the number of misses
            // allowed. With the default 300 that is 300 × 5 = 1500, passed in the same unit as the
            // initial 10 × 1000 window. The ushort × uint product cannot overflow: 65535 × 5 =
            // 327675.
            m_nmtMaster.HeartbeatMonitorStart(m_sdoClient.ConnectionOptions.ClientID, m_heartbeatRate * NMT_MISSED_MSG_ALLOWED);
        }

        /// <summary>
        /// Disables monitoring of remote node NMT.
        /// </summary>
        public void StopHeartbeatMonitoring()
        {
            EventLogger.Add("NMT Heartbeat monitoring stopped.", MsgType.Debug);
            m_nmtMaster.HeartbeatMonitorStop(m_sdoClient.ConnectionOptions.ClientID);
        }

        /// <summary>
        /// Enables polling of Control Containers results. For Active, Value, and NotValue modes.
        /// </summary>
        public void StartControlPolling()
        {
            EventLogger.Add("Control Polling started.", MsgType.Debug);
            // The container stays null until the first layout has been built, so polling calls
            // before then do nothing.
            m_controlContainer?.StartPolling();
        }

        /// <summary>
        /// Disables polling of Control Containers results. For Active, Value, and NotValue modes.
        /// </summary>
        public void StopControlPolling()
        {
            EventLogger.Add("Control Polling stopped.", MsgType.Debug);
            m_controlContainer?.StopPolling();
        }

        /// <summary>
        /// Reads the system definition from connected devices profile.
        /// </summary>
        private void CreateControlsForDisplay()
        {
            byte[] value                    = null;
            CANErrorCodes errorCode         = default(CANErrorCodes);
            // Read back configuration string.
            CANOpenStatus result            = m_sdoClient.ObjectRead(0x5000, 0x00, out value, out errorCode);
            if ( result!= CANOpenStatus.CANOPEN_OK)
            {
                EventLogger.Add(string.Format("Unable to read: \n\tIndex 0x5000 \n\tSub Index 0x0 \n\tNode ID 0x{0:X2} \n\tExit Code: ({1})", m_connectionOptions.ClientID, result), MsgType.Error, ExitCodes.SDOIndexReadError);
                ShowDialog(string.Format("Unable to read: \n\tIndex 0x5000 \n\tSub Index 0x0 \n\tNode ID 0x{0:X2} \n\tExit Code: ({1})", m_connectionOptions.ClientID, result), "SDO Read failure");
                Environment.ExitCode        = (int)ExitCodes.SDOIndexReadError;
                Close();
            }
            else
            {
                // Confirms value is of type $str and equals: 'VELTETRA'
                object configKey        = null;
                result                  = SerializationHelper.Deserialize(value, DataType.VISIBLE_STRING, out configKey);
                if (result != CANOpenStatus.CANOPEN_OK)
                {
                    EventLogger.Add(string.Format("Connection verification failed: \n\tIndex 0x5000 \n\tSub Index 0x0 \n\tNode ID 0x{0:X2} \n\tValue type not visible string data type.", m_connectionOptions.ClientID), MsgType.Error, ExitCodes.ParameterTypeConflict);
                    ShowDialog(string.Format("Connection verification failed: \n\tIndex 0x5000 \n\tSub Index 0x0 \n\tNode ID 0x{0:X2} \n\tValue type not visible string data type.", m_connectionOptions.ClientID), "SDO Read failure");
                    Environment.ExitCode    = (int)ExitCodes.ParameterTypeConflict;
                    Close();
                }
                else if (((string)configKey).ToUpperInvariant().Trim() != CONFIRM_KEY)
                {
                    EventLogger.Add(string.Format("Veltetra specific verification string not found: \n\tIndex 0x5000 \n\tSub Index 0x0 \n\tNode ID 0x{0:X2}.", m_connectionOptions.ClientID), MsgType.Error, ExitCodes.ParameterValueTypeConflict);
                    ShowDialog(string.Format("Veltetra specific verification string not found: \n\tIndex 0x5000 \n\tSub Index 0x0 \n\tNode ID 0x{0:X2}.", m_connectionOptions.ClientID), "SDO Read failure");
                    Environment.ExitCode    = (int)ExitCodes.ParameterValueTypeConflict;
                    Close();
                }
                else
                {
                    // NumWidgets & VersionNumber
                    uint numberWidgets      = 0;
                    // Sub-index 1 holds the widget count. It sizes the progress dialog and is
                    // passed to the panel builder.
                    result                  = m_sdoClient.ObjectRead(0x5001, 0x01, out numberWidgets, out errorCode);
                    if (result != CANOpenStatus.CANOPEN_OK)
                    {
                        EventLogger.Add(string.Format("Unable to read: \n\tIndex 0x5001 \n\tSub Index 0x1 \n\tNode ID 0x{0:X2} \n\tExit Code: ({1})", m_connectionOptions.ClientID, result), MsgType.Error, ExitCodes.SDOIndexReadError);
                        ShowDialog(string.Format("Unable to read: \n\tIndex 0x5001 \n\tSub Index 0x1 \n\tNode ID 0x{0:X2} \n\tExit Code: ({1})", m_connectionOptions.ClientID, result), "SDO Read failure");
                        Environment.ExitCode    = (int)ExitCodes.SDOIndexReadError;
                        Close();
                    }
                    else
                    {
                        uint versionNumber  = 0;
                        // Sub-index 2 holds the layout specification version, which selects the
                        // panel class below.
                        result              = m_sdoClient.ObjectRead(0x5001, 0x02, out versionNumber, out errorCode);
                        if(result != CANOpenStatus.CANOPEN_OK)
                        {
                            EventLogger.Add(string.Format("Unable to read: \n\tIndex 0x5001 \n\tSub Index 0x2 \n\tNode ID 0x{0:X2} \n\tExit Code: ({1})", m_connectionOptions.ClientID, result), MsgType.Error, ExitCodes.SDOIndexReadError);
                            ShowDialog(string.Format("Unable to read: \n\tIndex 0x5001 \n\tSub Index 0x2 \n\tNode ID 0x{0:X2} \n\tExit Code: ({1})", m_connectionOptions.ClientID, result), "SDO Read failure");
                            Environment.ExitCode    = (int)ExitCodes.SDOIndexReadError;
                            Close();
                        }
                        else
                        {
                            // The count becomes the number of progress steps, for example 12
                            // widgets gives 12 steps. The dialog is pushed so that CleanDialogs
                            // closes it once the controls are built.
                            LoadControlsProgressDialog progress     = new LoadControlsProgressDialog("Connecting to SDO server and reading data...", true, (int)numberWidgets);
                            progress.Show(TopForm.Peek());
                            progress.Refresh();
                            TopForm.Push(progress);

                            // The old container is removed before a new one is built, so the panel
                            // never hosts two layouts.
                            MainPanel.Controls.Clear();
                            switch (versionNumber)
                            {
                                // V1.X
                                case 0x01:
                                    CANGeneratedDisplayPanel_v10 panelV10           = new CANGeneratedDisplayPanel_v10(m_sdoClient);
                                    panelV10.ActionRequested                       += TemplateControl_ActionRequested;
                                    // Any result other than Success ends the program, using the
                                    // builder's own code as the exit code.
                                    ExitCodes v10Create                             = panelV10.CreateListingOfControls(numberWidgets, progress);
                                    switch(v10Create)
                                    {
                                        case ExitCodes.Success:
                                            m_controlContainer                      = panelV10;
                                            CleanDialogs();
                                            break;
                                        default:
                                            Environment.ExitCode                    = (int)v10Create;
                                            Close();
                                            return;
                                    }
                                    break;
                                // V2.X
                                case 0x02:
                                    bool usabilityFeatures                          = false;
                                    // Versions 2 and 3 also need the usability flag at sub-index
                                    // 4. Failing to read it is fatal.
                                    result                                          = m_sdoClient.ObjectRead(0x5001, 0x04, out usabilityFeatures, out errorCode);
                                    if (result != CANOpenStatus.CANOPEN_OK)
                                    {
                                        CleanDialogs();
                                        EventLogger.Add(string.Format("Unable to read: \n\tIndex 0x5001 \n\tSub Index 0x4 \n\tNode ID 0x{0:X2} \n\tExit Code: ({1})", m_connectionOptions.ClientID, result), MsgType.Error, ExitCodes.SDOIndexReadError);
                                        ShowDialog(string.Format("Unable to read: \n\tIndex 0x5001 \n\tSub Index 0x4 \n\tNode ID 0x{0:X2} \n\tExit Code: ({1})", m_connectionOptions.ClientID, result), "SDO Read failure");
                                        Environment.ExitCode    = (int)ExitCodes.SDOIndexReadError;
                                        Close();
                                        return;
                                    }
                                    else
                                    {
                                        CANGeneratedDisplayPanel_v20 panelV20           = new CANGeneratedDisplayPanel_v20(m_sdoClient, usabilityFeatures);
                                        panelV20.ActionRequested                       += TemplateControl_ActionRequested;
                                        ExitCodes v20Create                             = panelV20.CreateListingOfControls(numberWidgets, progress);
                                        switch (v20Create)
                                        {
                                            case ExitCodes.Success:
                                                m_controlContainer                      = panelV20;
                                                CleanDialogs();
                                                break;
                                            default:
                                                Environment.ExitCode                    = (int)v20Create;
                                                Close();
                                                return;
                                        }
                                    }
                                    break;
                                // V3.X
                                case 0x03:
                                    // Usability
                                    bool v3Usability                                = false;
                                    result                                          = m_sdoClient.ObjectRead(0x5001, 0x04, out v3Usability, out errorCode);
                                    if (result != CANOpenStatus.CANOPEN_OK)
                                    {
                                        CleanDialogs();
                                        EventLogger.Add(string.Format("Unable to read: \n\tIndex 0x5001 \n\tSub Index 0x4 \n\tNode ID 0x{0:X2} \n\tExit Code: ({1})", m_connectionOptions.ClientID, result), MsgType.Error, ExitCodes.SDOIndexReadError);
                                        ShowDialog(string.Format("Unable to read: \n\tIndex 0x5001 \n\tSub Index 0x4 \n\tNode ID 0x{0:X2} \n\tExit Code: ({1})", m_connectionOptions.ClientID, result), "SDO Read failure");
                                        Environment.ExitCode    = (int)ExitCodes.SDOIndexReadError;
                                        Close();
                                        return;
                                    }
                                    else
                                    {
                                        uint v3PollRate                                 = POLLBOX_DEFAULT_HZ;
                                        uint pollRate                                   = 0;
                                        // The poll rate at sub-index 5 is optional. If the read
                                        // fails, POLLBOX_DEFAULT_HZ (5) is used instead.
                                        result                                          = m_sdoClient.ObjectRead(0x5001, 0x05, out pollRate, out errorCode);
                                        if (result == CANOpenStatus.CANOPEN_OK)
                                        {
                                            v3PollRate                                  = pollRate;
                                        }

                                        CANGeneratedDisplayPanel_v30 panelV30           = new CANGeneratedDisplayPanel_v30(m_sdoClient, v3Usability, v3PollRate);
                                        panelV30.ActionRequested                       += TemplateControl_ActionRequested;
                                        ExitCodes v30Create                             = panelV30.CreateListingOfControls(numberWidgets, progress);
                                        switch (v30Create)
                                        {
                                            case ExitCodes.Success:
                                                m_controlContainer                      = panelV30;
                                                CleanDialogs();
                                                break;
                                            default:
                                                Environment.ExitCode    = (int)v30Create;
                                                Close();
                                                return;
                                        }
                                    }
                                    break;
                                // Versions other than 1, 2 and 3 end the program with exit code 6.
                                default:
                                    CleanDialogs();
                                    EventLogger.Add(string.Format("Specification version of {0} is unsupported.", versionNumber), MsgType.Error, ExitCodes.VersionConflict);
                                    ShowDialog(string.Format("Specification version of {0} is unsupported.", versionNumber), "Unrecognized specification version");
                                    Environment.ExitCode = (int)ExitCodes.VersionConflict;
                                    Close();
                                    return;
                            }

                            // Every container is assumed to be a UserControl. It is docked to fill
                            // the panel.
                            MainPanel.Controls.Add((UserControl)m_controlContainer);
                            ((UserControl)m_controlContainer).Dock      = DockStyle.Fill;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Displays a simple ok modal dialog box with the given text and warning icon.
        /// </summary>
        /// <param name="message">The content</param>
        /// <param name="caption">The title</param>
        public static void ShowDialog(string message, string caption)
        {
            ShowDialog(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Displays a simple ok modal dialog box with the given text and warning icon.
        /// </summary>
        /// <param name="message">The content</param>
        /// <param name="caption">The title</param>
        /// <param name="buttons">Which buttons should be created.</param>
        /// <param name="icon">which icon should be shown.</param>
        /// <returns>
        /// Which button was pressed by the user.
        /// </returns>
        public static DialogResult ShowDialog(string message, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // Invoke runs the box on the main form's thread and blocks the caller until the user
            // answers. Owning it by the top of the stack keeps it above any open progress dialog.
            // m_standardWindow must already be set, which happens at the start of Load.
            return (DialogResult)m_standardWindow.Invoke((Func<DialogResult>)(() => { return MessageBox.Show(TopForm.Peek(), message, caption, buttons, icon); }));
        }

        /// <summary>
        /// Used to clean up modal dialogs that are used by this application.
        /// </summary>
        public static void CleanDialogs()
        {
            // Each call closes at most one form, the most recently pushed one. Callers that push
            // several dialogs need one call per dialog.
            m_standardWindow.Invoke((MethodInvoker)(() =>
            {
                // The last form, is always the main window. So, we do not want to pop that.
                if (TopForm.Count > 1)
                {
                    // The stack must never lose its bottom entry, the main form pushed first in
                    // Load. ShowDialog uses the top of the stack as the owner of every message
                    // box.
                    TopForm.Pop().Close();
                }
            }));
        }

        #endregion //Methods


        /// <summary>
        /// Disposes of the unmanaged resources used by this form.
        /// </summary>
        /// <param name="disposing">Whether managed items still need disposing.</param>
        protected override void Dispose(bool disposing)
        {
            // The CAN objects are disposed only together with the designer components.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
                m_objectDictionary.Dispose();
                m_sdoClient.Dispose();
                m_nmtMaster.Dispose();
            }

            base.Dispose(disposing);
        }


        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.MainPanel                  = new Panel();
            this.SuspendLayout();
            //
            // MainPanel
            //
            this.MainPanel.Dock             = DockStyle.Fill;
            this.MainPanel.Location         = new System.Drawing.Point(0, 0);
            this.MainPanel.Margin           = new Padding(4, 5, 4, 5);
            this.MainPanel.Name             = "MainPanel";
            this.MainPanel.Size             = new System.Drawing.Size(1058, 777);
            this.MainPanel.TabIndex         = 3;
            //
            // GeneratedDisplayForm
            //
            this.AutoScaleDimensions        = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode              = AutoScaleMode.Font;
            this.ClientSize                 = new System.Drawing.Size(1058, 777);            
            this.Controls.Add(this.MainPanel);
            this.FormBorderStyle            = FormBorderStyle.FixedDialog;
            this.Margin                     = new Padding(4, 5, 4, 5);
            this.MaximizeBox                = false;
            this.MinimizeBox                = false;
            this.Name                       = "GeneratedDisplayForm";
            this.StartPosition              = FormStartPosition.CenterScreen;
            this.Text                       = "GeneratedDisplayForm";
            this.FormClosing               += GeneratedDisplayForm_FormClosing;
            this.Load                      += GeneratedDisplayForm_Load;

            this.ResumeLayout(false);
        }
    }
}
