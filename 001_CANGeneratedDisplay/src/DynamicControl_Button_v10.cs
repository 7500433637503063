/*
 * Sends a one-shot command to a device object when the user presses a button. The constructor
 * stores the parameters, builds the designer layout, then SetupControl applies the caption, the
 * enabled state from the access flags, and the tooltip. A click optionally asks for confirmation,
 * then serializes the constant 1 in the parameter's data type and writes it to the parameter's SDO
 * index at the value sub-index. The IDynamicControl members only report success, because the write
 * happens at click time. After a successful write, option flags decide whether ActionRequested
 * asks the host to recreate controls or to reread parameters.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using CANOpenManager;
using CommonToolLibrary.Loggers;

namespace CANGeneratedDisplay
{
    public partial class DynamicControl_Button_v10 : UserControl, IDynamicControl
    {
        // private fields
        private IDynamicParameters m_dynamicControlParameters;

        /// <summary>
        /// Raised only after a successful write, and only when DeviceReread or ParameterReread is
        /// set.
        /// </summary>
        public event EventHandler<RequestedActionEventArgs> ActionRequested;

        public DynamicControl_Button_v10(IDynamicParameters parameters)
        {
            // Stored before InitializeComponent and SetupControl because SetupControl reads the
            // caption, access and description from it.
            m_dynamicControlParameters = parameters;

            InitializeComponent();

            // Initialize the control
            SetupControl();
        }

        #region IDynamicControl Implemntation
        /// <summary>
        /// The button holds no edited value, so validation always passes with an empty message.
        /// </summary>
        public ExitCodes Validate(out string result)
        {
            result = string.Empty;
            return ExitCodes.Success;
        }

        /// <summary>
        /// Nothing is pending here, since the click handler has already written to the device.
        /// </summary>
        public ExitCodes CommitChanges()
        {
            return ExitCodes.Success;
        }

        public ExitCodes ResetToFactoryDefault()
        {
            return ExitCodes.Success;
        }

        public ExitCodes RereadControlParameters()
        {
            return ExitCodes.Success;
        }
        #endregion

        private void ControlButton_Click(object sender, EventArgs e)
        {
            // Any answer other than Yes drops the click before anything is serialized or sent.
            if (m_dynamicControlParameters.Options.HasFlag(BitmaskOptions.DisplayVerificationText))
            {
                if (System.Windows.Forms.MessageBox.Show(m_dynamicControlParameters.VerificationText, "Confirm", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }

            // Using subindex 0x0D for execute command.
            byte[] data;
            // The constant 1 acts as the execute value and is encoded in whatever data type the
            // parameter declares, so the payload size follows that type.
            var result = SerializationHelper.Serialize(1, m_dynamicControlParameters.ValueDataType, out data);
            // Either a non-OK status or a null buffer stops here, so ObjectWrite is never reached
            // without data.
            if (result != CANOpenStatus.CANOPEN_OK || data == null)
            {
                // The index prints as four hex digits and the sub-index as two, so index 0x2000
                // appears as "0x2000".
                var serializeInfo = string.Format("Unable to prepare execute command data \n\tIndex 0x{0:X4} \n\tSub Index 0x{1:X2} \n\tResult :{2}.", m_dynamicControlParameters.SDOIndex, IDynamicParameters.VALUE_SUB_INDEX, result);
                EventLogger.Add(serializeInfo, MsgType.Error);
                GeneratedDisplayForm.ShowDialog(serializeInfo, "Data submittal failed");
                return;
            }

            CANErrorCodes abortCode = new CANErrorCodes();
            var opStatus = m_dynamicControlParameters.Client.ObjectWrite(m_dynamicControlParameters.SDOIndex, IDynamicParameters.VALUE_SUB_INDEX, data, out abortCode);
            // A failed write is logged with its status and shown to the user, and no
            // ActionRequested event follows.
            if (opStatus != CANOpenStatus.CANOPEN_OK)
            {
                var info = string.Format("Unable to submit requested data due to communications error \n\tIndex 0x{0:X4} \n\tSub Index 0x{1:X2} \n\tResult :{2}.", m_dynamicControlParameters.SDOIndex, IDynamicParameters.VALUE_SUB_INDEX, opStatus);
                EventLogger.Add(info, MsgType.Error, opStatus);
                GeneratedDisplayForm.ShowDialog(info, "Data submittal failed");
            }
            else
            {
                // The button exists as the result of a \Now prefix, therefore the SDO was an execute command
                if (m_dynamicControlParameters.Options.HasFlag(BitmaskOptions.DeviceReread))
                {
                    // DeviceReread is checked first, so when both flags are set only
                    // RecreateControls is requested; with no subscribers the null-conditional call
                    // does nothing.
                    ActionRequested?.Invoke(this, new RequestedActionEventArgs(RequestedAction.RecreateControls));
                }
                else if (m_dynamicControlParameters.Options.HasFlag(BitmaskOptions.ParameterReread))
                {
                    ActionRequested?.Invoke(this, new RequestedActionEventArgs(RequestedAction.RereadControlParameters));
                }
            }
        }

        /// <summary>
        /// The button is enabled only when Access contains the READ_WRITE bits, so read-only
        /// parameters show a disabled button.
        /// </summary>
        private void SetupControl()
        {
            // Set the control's button text
            ControlButton.Text = m_dynamicControlParameters.Caption;

            // Enable/Disable control
            ControlButton.Enabled = m_dynamicControlParameters.Access.HasFlag(Access.READ_WRITE);

            // Set tooltip
            ControlToolTip.SetToolTip(ControlButton, m_dynamicControlParameters.Description);
        }
    }
}
