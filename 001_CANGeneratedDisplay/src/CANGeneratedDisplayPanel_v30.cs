/*
 * Builds a panel of device-configured controls by reading consecutive object dictionary indices
 * from 0x5002 over an SDO client. Each control is sorted into a scrolling controls column, a
 * buttons column or a parent frame, and its action requests are passed upward through this panel's
 * ActionRequested event. Validate, CommitChanges, ResetToFactoryDefault and
 * RereadControlParameters each fan out over the shared m_controlsList. A one-shot timer, raised on
 * the UI thread, rereads one queued poll control per tick and re-queues it, so the queue rotates.
 * CreateListingOfControls must run before commit or polling have anything to act on, and
 * RecreateControls reuses the control count stored by its last call.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CommonToolLibrary.Loggers;
using CANOpenManager.Components;
using System.Threading;

namespace CANGeneratedDisplay
{
    /// <summary>
    /// Encapsulates the necessary display elements to show the various configuration parameters defined in the devices Generated Display Configuration
    /// data structure. This implementation for Version 3.0
    /// </summary>
    public partial class CANGeneratedDisplayPanel_v30 : UserControl, IDynamicPanel, IDynamicControl
    {
        /// <summary>
        /// Milliseconds to block after a confirmed password reset write before the controls are
        /// reread.
        /// </summary>
        private const int OPERATION_DELAY = 50;
        /// <summary>
        /// Floor, in milliseconds, for the per-control polling interval computed by
        /// DetermineBestFitRefreshRate.
        /// </summary>
        private const int MIN_REFRESH_MS_CYCLE = 16;
        /// <summary>
        /// Retry budget for CommitChanges, shared by all controls rather than given to each one.
        /// </summary>
        private const int SUBMIT_RETRY_COUNT = 1;

        /// <summary>
        /// Every authorized control, including those placed inside frames; the target of every
        /// fan-out method in this panel.
        /// </summary>
        private List<IDynamicControl> m_controlsList = new List<IDynamicControl>();
        /// <summary>
        /// Holds only PollEditBox controls, top-level or inside frames; the timer handler rotates
        /// it one control per tick.
        /// </summary>
        private Queue<IDynamicControl> m_pollingQueue = new Queue<IDynamicControl>();
        private System.Timers.Timer m_pollingTimer = new System.Timers.Timer();
        /// <summary>
        /// Desired complete refresh cycles per second across all polled controls; the constructor
        /// overwrites the default of 1.
        /// </summary>
        private uint m_desiredRefreshRate = 1;
        private SDOClient m_sdoClient;
        /// <summary>
        /// Count of indices read by the last CreateListingOfControls, reused by RecreateControls
        /// for the rebuild and its progress range.
        /// </summary>
        private uint m_numberOfControls;
        /// <summary>
        /// When true, CommitChanges finishes by asking the device to store its values in
        /// non-volatile memory.
        /// </summary>
        private bool m_sendStoreCommand = false;

        /// <summary>
        /// Raised for this panel's own requests, and re-raised for requests from hooked child
        /// controls.
        /// </summary>
        public event EventHandler<RequestedActionEventArgs> ActionRequested;

        #region Constructors
        /// <summary>
        /// Create new instance specifying a default SDO client connection, with access to all child controls
        /// </summary>
        /// <param name="client">Reference to an existing SDO connection.</param>
        public CANGeneratedDisplayPanel_v30(SDOClient client, bool sendStoreCommand, uint refreshRate)
        {
            // Must run first, because it creates ControlsTableLayoutPanel, which is styled on the
            // following lines.
            InitializeComponent();
            m_sdoClient = client;
            m_sendStoreCommand = sendStoreCommand;
            m_desiredRefreshRate = refreshRate;
            ControlsTableLayoutPanel.BorderStyle = BorderStyle.Fixed3D;

            // Uses 1000 ms until CreateListingOfControls fits the interval to the polled count.
            // With AutoReset off, each start gives one tick, and only the handler restarts it.
            m_pollingTimer.Interval = 1000;
            m_pollingTimer.AutoReset = false;
            // Raises Elapsed through this control's thread, so the handler can reread controls and
            // change the queue without locking.
            m_pollingTimer.SynchronizingObject = this;
            m_pollingTimer.Elapsed += new System.Timers.ElapsedEventHandler(pollingTimer_Elapsed);
        }
        #endregion

        #region Interface Methods
        /// <summary>
        /// Validates all controls on current panel
        /// </summary>
        /// <param name="result">Empty string (no additional information) or text message that describes results of the validation check</param>
        public ExitCodes Validate(out string result)
        {
            ExitCodes ret = ExitCodes.Success;
            // Each child's Validate call overwrites result. When everything passes, it keeps the
            // last child's text, or stays empty if there are no controls.
            result = String.Empty;
            int offset = 0;
            System.Text.StringBuilder stringData = new System.Text.StringBuilder();

            //Prepare 'result' string...
            stringData.AppendLine("The following issues were found. All issues must be corrected before submitting is allowed!");
            stringData.AppendLine();

            //Validate all controls...
            foreach (IDynamicControl control in m_controlsList)
            {
                // Entries are numbered from 1 by the pre-increment. For example, two failing
                // controls give "1: ..." and "2: ..." under the header.
                if (control.Validate(out result) != ExitCodes.Success)
                {
                    stringData.AppendFormat("{0}: {1}", ++offset, result).AppendLine();
                    ret = ExitCodes.ParameterValueInvalid;
                }
            }

            // The collected report replaces result only when at least one control failed.
            if (ret != ExitCodes.Success)
            {
                result = stringData.ToString();
            }

            return ret;
        }

        /// <summary>
        /// Writes the new value(s) to the device and confirms acceptance. Will perform multiple retries
        /// if write operation fails.
        /// </summary>
        public ExitCodes CommitChanges()
        {
            CANOpenManager.CANErrorCodes errCode = default(CANOpenManager.CANErrorCodes);
            int maxRetry = SUBMIT_RETRY_COUNT;

            //Setting/Writing all new values to the device's memory... (Also is checking against maxretry)
            for (int i = 0; i < m_controlsList.Count; i++)
            {
                //Did the commit succeed?
                if (m_controlsList[i].CommitChanges() != ExitCodes.Success)
                {
                    //No, will try again...(if 'try again count' enabled)
                    i--;
                    // The i-- makes the next pass retry the same control. With SUBMIT_RETRY_COUNT
                    // 1, the first failure anywhere tests 1 <= 0 and continues with 0 left, and
                    // the second failure anywhere tests 0 <= 0 and ends the commit.
                    Thread.Sleep(1);

                    if (maxRetry-- <= 0)
                    {
                        // When retries are used up, the method logs, shows a dialog, asks the host
                        // to exit and returns without the store step. Values already written to
                        // earlier controls stay written.
                        EventLogger.Add("Unable to write values to device, retries exceeded. Exiting application.", MsgType.Error, ExitCodes.SDOParameterWriteError);
                        GeneratedDisplayForm.ShowDialog("Unable to write values to device, retries exceeded. Exiting application.", "Communication Error");
                        ActionRequested?.Invoke(this, new RequestedActionEventArgs(RequestedAction.ExitApplication, ExitCodes.SDOParameterWriteError));
                        return ExitCodes.SDOParameterWriteError;
                    }
                }
            }

            // The store step is reached only after every control's write succeeded.
            if (m_sendStoreCommand)
            {
                //All new values successfully written, now commit into Non-Volatile memory...
                byte[] dataArray = System.Text.Encoding.ASCII.GetBytes("save");
                // Writes the ASCII bytes of "save" to index 0x1010 subindex 1, the CANopen
                // store-parameters object. A status other than CANOPEN_OK counts as refusal.
                if (m_sdoClient.ObjectWrite(0x1010, 0x01, dataArray, out errCode) != CANOpenManager.CANOpenStatus.CANOPEN_OK)
                {
                    EventLogger.Add("'Save' command not accepted by device.", MsgType.Error, ExitCodes.SDOParameterWriteError);
                    GeneratedDisplayForm.ShowDialog("Save Command not accepted, please power-cycle device.", "Communication Error");

                    //Force shutdown...we cannot continue
                    ActionRequested?.Invoke(this, new RequestedActionEventArgs(RequestedAction.ExitApplication, ExitCodes.SDOParameterWriteError));
                    return ExitCodes.SDOParameterWriteError;
                }
            }

            // Clears the dialog stack before the final success message is shown.
            GeneratedDisplayForm.CleanDialogs();
            GeneratedDisplayForm.ShowDialog("All values saved successfully!", "Operation Status", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

            return ExitCodes.Success;
        }

        /// <summary>
        /// Recalls the factory default configuration for all managed child controls.
        /// </summary>
        public ExitCodes ResetToFactoryDefault()
        {
            // Each child's return value is ignored, so this always reports Success.
            foreach (IDynamicControl control in m_controlsList)
            {
                control.ResetToFactoryDefault();
            }
            return ExitCodes.Success;
        }

        /// <summary>
        /// Reloads user configurable information for all managed child controls.
        /// </summary>
        public ExitCodes RereadControlParameters()
        {
            // Declining the confirmation changes nothing, and Success is still returned.
            if (GeneratedDisplayForm.ShowDialog("All unsubmitted information will be lost and control states will be reset to saved values. Proceed?", "Confirm", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) == DialogResult.OK)
            {
                foreach (IDynamicControl control in m_controlsList)
                {
                    control.RereadControlParameters();
                }
            }
            return ExitCodes.Success;
        }

        /// <summary>
        /// Destroy and recreate all child controls
        /// </summary>
        /// <returns>Status of request to re-create all child controls</returns>
        public ExitCodes RecreateControls()
        {
            // On OK, the progress dialog is shown over the form at the top of
            // GeneratedDisplayForm.TopForm, then pushed onto that stack while the rebuild runs.
            if (GeneratedDisplayForm.ShowDialog("All unsubmitted information will be lost and control states will be reset to saved values. Proceed?", "Confirm", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) == DialogResult.OK)
            {
                // The progress range is the count from the last build. Frame children count toward
                // it because they use indices from the same range.
                LoadControlsProgressDialog progressDialog = new LoadControlsProgressDialog("Connecting to SDO server and reading data...", true, (int)m_numberOfControls);
                progressDialog.Show(GeneratedDisplayForm.TopForm.Peek());
                progressDialog.Refresh();
                GeneratedDisplayForm.TopForm.Push(progressDialog);

                // The build's exit code is not passed on: its failures are reported through its
                // own log entries and dialogs, and this method still returns Success.
                CreateListingOfControls(m_numberOfControls, progressDialog);
                GeneratedDisplayForm.CleanDialogs();
            }

            return ExitCodes.Success;
        }

        /// <summary>
        /// Request a cyclic refresh
        /// </summary>
        public void StartPolling()
        {
            // With an empty queue, one tick fires, does nothing and does not restart the timer.
            m_pollingTimer.Start();
        }

        /// <summary>
        /// Stop cyclic refresh
        /// </summary>
        public void StopPolling()
        {
            m_pollingTimer.Stop();
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Event handler for refresh button
        /// </summary>
        private void RefreshButton_Click(object sender, EventArgs e)
        {
            // No rebuild happens here. The panel only raises RecreateControls for whatever
            // subscriber handles it.
            ActionRequested?.Invoke(this, new RequestedActionEventArgs(RequestedAction.RecreateControls, null));
        }

        /// <summary>
        /// Event Handler for passwords reset button
        /// </summary>
        private void PasswordsResetButton_Click(object sender, EventArgs e)
        {
            // Communication stop is requested before the confirmation. StartCommunication is
            // requested at the end whether the user confirmed, the write failed or the user
            // cancelled.
            ActionRequested?.Invoke(this, new RequestedActionEventArgs(RequestedAction.StopCommunication, null));
            CANOpenManager.CANErrorCodes errorCode = default(CANOpenManager.CANErrorCodes);
            if (GeneratedDisplayForm.ShowDialog("All unsubmitted information will be lost and control states will be reset to saved values. Proceed?", "Confirm", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) == DialogResult.OK)
            {
                // Writes boolean true to index 0x5001 subindex 3. On CANOPEN_OK, it blocks the UI
                // thread for OPERATION_DELAY (50 ms), then rereads every control so the display
                // matches the device.
                CANOpenManager.CANOpenStatus canStatus = m_sdoClient.ObjectWrite(0x5001, 0x03, true, out errorCode);
                if (canStatus == CANOpenManager.CANOpenStatus.CANOPEN_OK)
                {
                    System.Threading.Thread.Sleep(OPERATION_DELAY);
                    foreach (IDynamicControl control in m_controlsList)
                    {
                        control.RereadControlParameters();
                    }
                }
                else
                {
                    EventLogger.Add(string.Format("Unable to confirm Password Reset action. Communications error = ({0})", canStatus), MsgType.Error, ExitCodes.SDOParameterWriteError);
                    GeneratedDisplayForm.ShowDialog(string.Format("Unable to confirm Password Reset action. Communications error = ({0})", canStatus), "Communication Error Detected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            ActionRequested?.Invoke(this, new RequestedActionEventArgs(RequestedAction.StartCommunication, null));
        }

        /// <summary>
        /// Bubbles events from child controls
        /// </summary>
        private void ChildControl_ActionRequested(object sender, RequestedActionEventArgs e)
        {
            // The original sender is passed through, so subscribers see the child control, not
            // this panel, as the source.
            ActionRequested?.Invoke(sender, e);
        }

        /// <summary>
        /// Handles refresh cycle
        /// </summary>
        private void pollingTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Dequeue-then-enqueue rotates the queue. With A, B, C queued, ticks reread A, B, C,
            // A, and so on. The restart comes after the reread, so each interval is counted from
            // the end of the previous reread.
            if (m_pollingQueue.Count > 0)
            {
                var control = m_pollingQueue.Dequeue();
                control.RereadControlParameters();
                m_pollingQueue.Enqueue(control);
                m_pollingTimer.Start();
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Recreate listing of all configured controls
        /// </summary>
        public ExitCodes CreateListingOfControls(uint numberOfControls, LoadControlsProgressDialog progressDialog)
        {
            Control control;
            int currentProgress = 0;
            AnchorStyles anchorStyle = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Stored so that a later RecreateControls can rebuild with the same count.
            m_numberOfControls = numberOfControls;
            List<Control> controlList = new List<Control>();
            List<Control> buttonControlList = new List<Control>();

            //Save some time by disabling the panels rendering
            ControlsTableLayoutPanel.SuspendLayout();
            // Both columns are emptied and their row definitions dropped before any device reads,
            // so an early return leaves them empty.
            ControlsTableLayoutPanel.Controls.Clear();
            ControlsTableLayoutPanel.RowStyles.Clear();
            ControlsTableLayoutPanel.RowCount = 0;
            ButtonsTableLayoutPanel.SuspendLayout();
            ButtonsTableLayoutPanel.Controls.Clear();
            ButtonsTableLayoutPanel.RowStyles.Clear();
            ButtonsTableLayoutPanel.RowCount = 0;

            //Clear list of old controls
            m_controlsList.Clear();
            // Cleared together with the columns. On an early return, these keep the controls
            // created before the failing index, while the columns show none of them.
            m_pollingQueue.Clear();

            //Download the extended attribute array...
            for (ushort i = 0x5002; i < 0x5002 + numberOfControls; i++)
            {
                // The index runs from 0x5002 for numberOfControls indices. For example, 4 visits
                // 0x5002 to 0x5005, and frame children use up indices from this same range.
                IDynamicParameters parameters = CreateParameters(m_sdoClient, i);
                // A failed download at any index stops the whole build. Both layouts are resumed
                // before returning so the panels are not left suspended.
                if (parameters.DownLoadAttributes() != ExitCodes.Success)
                {
                    GeneratedDisplayForm.CleanDialogs();
                    EventLogger.Add(string.Format("Unable to read and/or parse all necessary attributes from Index 0x{0:X4}. Unable to continue.", i), MsgType.Error, ExitCodes.SDOParameterReadError);
                    GeneratedDisplayForm.ShowDialog(string.Format("Unable to read and/or parse all necessary attributes from Index 0x{0:X4}. Unable to continue.", i), "Invalid Operation");
                    ControlsTableLayoutPanel.ResumeLayout();
                    ButtonsTableLayoutPanel.ResumeLayout();
                    return ExitCodes.SDOParameterReadError;
                }

                // A null control means the parameter type produced no control, and this is also
                // treated as fatal for the build.
                control = parameters.CreateControl();
                if (control == null)
                {
                    GeneratedDisplayForm.CleanDialogs();
                    EventLogger.Add(string.Format("Unknown Parameter type from Index 0x{0:X4} resulted in corrupted control design. Unable to continue.", i), MsgType.Error, ExitCodes.ParameterTypeConflict);
                    GeneratedDisplayForm.ShowDialog(string.Format("Unknown Parameter type from Index 0x{0:X4} resulted in corrupted control design. Unable to continue.", i), "Invalid Operation");
                    ControlsTableLayoutPanel.ResumeLayout();
                    ButtonsTableLayoutPanel.ResumeLayout();
                    return ExitCodes.ParameterTypeConflict;
                }

                //we will not create the control if user has no authority...
                if (parameters.PassKey != uint.MaxValue)
                {
                    // Only controls whose PassKey is not uint.MaxValue are listed and get their
                    // ActionRequested hooked.
                    m_controlsList.Add(control as IDynamicControl);

                    //Here we will hook to all controls (even those inside frames) for an action event
                    (control as IDynamicControl).ActionRequested += ChildControl_ActionRequested;

                    // PollEditBox goes to the polling queue and the controls column. The three
                    // button types go to the buttons column. A frame consumes the indices after
                    // it. Any other type goes to the controls column.
                    switch (parameters.ControlType)
                    {
                        case ControlType.PollEditBox:
                            //controls to be polled must only be ediboxes (or derived from)
                            m_pollingQueue.Enqueue(control as IDynamicControl);
                            controlList.Add(control);
                            control.Anchor = anchorStyle;
                            break;

                        case ControlType.Button:
                        case ControlType.SubmitButton:
                        case ControlType.FactoryDefaultButton:
                            buttonControlList.Add(control);
                            control.Anchor = anchorStyle;
                            break;

                        case ControlType.Frame:
                            DynamicControl_Frame_v10 frameControl = control as DynamicControl_Frame_v10;
                            // A frame's children occupy the parameters.Value indices right after
                            // it. For example, a frame at 0x5004 with Value 3 reads 0x5005 to
                            // 0x5007, and the outer loop resumes at 0x5008.
                            ushort bank = (ushort)(i + 1);
                            for (ushort j = bank; j < bank + parameters.Value; j++)
                            {
                                IDynamicParameters bankParameters = CreateParameters(m_sdoClient, j);
                                if (bankParameters.DownLoadAttributes() != ExitCodes.Success)
                                {
                                    GeneratedDisplayForm.CleanDialogs();
                                    EventLogger.Add(string.Format("Unable to read and/or parse all necessary attributes from Index 0x{0:X4}. Unable to continue.", j), MsgType.Error, ExitCodes.SDOParameterReadError);
                                    GeneratedDisplayForm.ShowDialog(string.Format("Unable to read and/or parse all necessary attributes from Index 0x{0:X4}. Unable to continue.", j), "Invalid Operation");
                                    ControlsTableLayoutPanel.ResumeLayout();
                                    ButtonsTableLayoutPanel.ResumeLayout();
                                    return ExitCodes.SDOParameterReadError;
                                }

                                Control bankControl = bankParameters.CreateControl();
                                if (bankControl == null)
                                {
                                    GeneratedDisplayForm.CleanDialogs();
                                    EventLogger.Add(string.Format("Unknown Parameter type from Index 0x{0:X4} resulted in corrupted control design. Unable to continue.", j), MsgType.Error, ExitCodes.ParameterTypeConflict);
                                    GeneratedDisplayForm.ShowDialog(string.Format("Unknown Parameter type from Index 0x{0:X4} resulted in corrupted control design. Unable to continue.", j), "Invalid Operation");
                                    ControlsTableLayoutPanel.ResumeLayout();
                                    ButtonsTableLayoutPanel.ResumeLayout();
                                    return ExitCodes.ParameterTypeConflict;
                                }

                                //we will not create the control if user has no authority...
                                if (bankParameters.PassKey != uint.MaxValue)
                                {
                                    // Authorized children are placed inside the frame, not in
                                    // either column. They still join m_controlsList, so validate,
                                    // commit and reread reach them.
                                    m_controlsList.Add(bankControl as IDynamicControl);

                                    frameControl.FrameControlAdd(bankControl);

                                    switch (bankParameters.ControlType)
                                    {
                                        case ControlType.PollEditBox:
                                            //controls to be polled must only be ediboxes (or derived from)
                                            m_pollingQueue.Enqueue(bankControl as IDynamicControl);
                                            break;

                                        default:
                                            break;
                                    }
                                }
                                // Advances the outer index past each child, whether or not the
                                // child was authorized, and advances progress once per child.
                                i++;
                                progressDialog.UpdateProgress(++currentProgress);
                            }
                            controlList.Add(control);
                            control.Anchor = anchorStyle;
                            break;

                        default:
                            controlList.Add(control);
                            control.Anchor = anchorStyle;
                            break;
                    }
                }
                else if (parameters.ControlType == ControlType.Frame)
                {
                    // A hidden frame hides its children too, so their indices are skipped.
                    i = (ushort)(i + parameters.Value);
                }
                // Progress advances once per top-level index, on top of the per-child steps inside
                // a frame.
                progressDialog.UpdateProgress(++currentProgress);
            }

            // Each column is filled in one AddRange after the loop, with layout still suspended;
            // list order sets row order.
            ButtonsTableLayoutPanel.Controls.AddRange(buttonControlList.ToArray());
            ControlsTableLayoutPanel.Controls.AddRange(controlList.ToArray());
            ControlsTableLayoutPanel.ResumeLayout();
            ButtonsTableLayoutPanel.ResumeLayout();
            // The interval is fitted to every polled control, including those inside frames.
            m_pollingTimer.Interval = DetermineBestFitRefreshRate((uint)m_pollingQueue.Count, m_desiredRefreshRate);

            return ExitCodes.Success;
        }

        /// <summary>
        /// The attributes of the widget object at index, in this layout version.
        /// </summary>
        protected virtual IDynamicParameters CreateParameters(SDOClient client, ushort index)
        {
            // Virtual so that a derived panel can supply a different parameter reader; this one
            // reads each index through DynamicParameters_v30.
            return new DynamicParameters_v30(client, index);
        }

        /// <summary>
        /// Determines the polling interval (in ms) per control so that all polled controls are refreshed
        /// at the desired rate, lowering the rate until the interval reaches the minimum cycle time.
        /// </summary>
        /// <param name="numberOfControls">Number of controls to be polled</param>
        /// <param name="desiredRefreshRate">Desired number of complete refresh cycles per second</param>
        private uint DetermineBestFitRefreshRate(uint numberOfControls, uint desiredRefreshRate)
        {
            // If there are zero polled controls or the desired rate is zero, the method returns
            // 1000 ms and the loop is skipped.
            uint interval = 1;

            //Catch invalids...
            if (numberOfControls == 0 || desiredRefreshRate == 0)
                return 1000;

            // Integer division lowers the rate until each control gets at least 16 ms. For
            // example, 5 controls at rate 10 give 100/5 = 20 ms. 10 controls at rate 10 give 10,
            // then 11, 12, 14 and finally 16 ms at rate 6.
            do
            {
                interval = (1000 / desiredRefreshRate) / numberOfControls;
                desiredRefreshRate--;
            }
            while (interval < MIN_REFRESH_MS_CYCLE && desiredRefreshRate > 0);

            // If the rate reaches zero while the interval is still too short, the floor applies.
            // For example, 100 controls at rate 1 compute 10 ms and return 16.
            return interval < MIN_REFRESH_MS_CYCLE ? MIN_REFRESH_MS_CYCLE : interval;
        }
        #endregion
    }
}
