/*
 * Shows a boolean device parameter as a check box, with a caption label and a units label.
 * SetUpControl loads the initial state from the parameter's Value, which may be a BOOLEAN, a
 * VISIBLE_STRING parsed as a boolean, or any other type passed through Convert.ToBoolean. Because
 * the designer turns AutoCheck off, a user click changes only the local state, through the click
 * handler and an optional confirmation. Nothing reaches the device until CommitChanges serializes
 * Checked and writes it at the value sub-index. RereadControlParameters pulls the value back from
 * the device and paints the box orange when the read or the parse fails; ResetToFactoryDefault
 * changes only Value and the box.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using CANOpenManager;
using CANOpenManager.Components;
using CommonToolLibrary.Loggers;

namespace CANGeneratedDisplay
{
    public partial class DynamicControl_CheckBox_v10 : UserControl, IDynamicControl
    {
        // private fields
        private IDynamicParameters m_dynamicControlParameters;

        public event EventHandler<RequestedActionEventArgs> ActionRequested;

        public DynamicControl_CheckBox_v10(IDynamicParameters parameters)
        {
            // Assigned first because SetUpControl reads Value, the data type, the access flags and
            // the texts from it.
            m_dynamicControlParameters = parameters;

            InitializeComponent();

            // Initialize the control
            SetUpControl();

        }

        #region IDynamicControl Implementation
        /// <summary>
        /// A boolean has no range to check, so validation always passes.
        /// </summary>
        public ExitCodes Validate(out string result)
        {
            result = string.Empty;
            return ExitCodes.Success;
        }

        public ExitCodes CommitChanges()
        {
            //Submit data to device.  Parameter type should be BOOLEAN
            //write the data to the device
            if (ControlCheckBox.Enabled == false)
            {
                return ExitCodes.Success;
            }

            byte[] txdata;
            CANErrorCodes opErrorCode = new CANErrorCodes();
            // Checked is encoded in the parameter's declared ValueDataType before it is written.
            SerializationHelper.Serialize(ControlCheckBox.Checked, m_dynamicControlParameters.ValueDataType, out txdata);
            var opStatus = m_dynamicControlParameters.Client.ObjectWrite(m_dynamicControlParameters.SDOIndex, IDynamicParameters.VALUE_SUB_INDEX, txdata, out opErrorCode);
            // On failure the error is logged and SDOParameterWriteError is returned to the caller;
            // no dialog is shown here.
            if (opStatus != CANOpenStatus.CANOPEN_OK)
            {
                // Client must be a CANConnection, because it is cast to reach
                // ConnectionOptions.ClientID; with {0:X2}, node 5 prints as "05".
                var msg = string.Format("Unable to commit values\n\tControl Type: Checkbox\n\tRemote Node: {0:X2}\n\tIndex: 0x{1:X2}\n\tSubIndex: 0x{2:X2}\n\tExitCode: ({3})",
                                                    ((CANConnection)m_dynamicControlParameters.Client).ConnectionOptions.ClientID,
                                                    m_dynamicControlParameters.SDOIndex,
                                                    IDynamicParameters.VALUE_SUB_INDEX,
                                                    opStatus);
                EventLogger.Add(msg, MsgType.Error, opStatus);
                return ExitCodes.SDOParameterWriteError;
            }
            else
            {
                return ExitCodes.Success;
            }
        }

        public ExitCodes ResetToFactoryDefault()
        {
            // This updates only Value and the displayed state; the device keeps its value until
            // CommitChanges writes it.
            m_dynamicControlParameters.Value = m_dynamicControlParameters.DefaultValue;

            switch (m_dynamicControlParameters.ValueDataType)
            {
                case DataType.BOOLEAN:
                    // Shouldn't need to deserialize value in this case typecast should work
                    // since the return type of the dy_value is object
                    ControlCheckBox.Checked = Convert.ToBoolean(m_dynamicControlParameters.Value);
                    break;
                // A string default is parsed as BOOLEAN, and text that does not parse leaves the
                // box unchecked instead of failing.
                case DataType.VISIBLE_STRING:
                    object parsedData;
                    ControlCheckBox.Checked = SerializationHelper.TryParse((string)m_dynamicControlParameters.Value, DataType.BOOLEAN, out parsedData) ? (bool)parsedData : false;
                    break;
                // Other types go through Convert.ToBoolean, so a numeric 0 gives false and any
                // nonzero value gives true.
                default:
                    ControlCheckBox.Checked = Convert.ToBoolean(m_dynamicControlParameters.Value);
                    break;
            }

            return ExitCodes.Success;
        }

        public ExitCodes RereadControlParameters()
        {
            object data;
            // If the read fails, the box turns orange to flag it, yet Success is still returned
            // and Checked keeps its previous state.
            if (!m_dynamicControlParameters.ReadAttribute(IDynamicParameters.VALUE_SUB_INDEX, m_dynamicControlParameters.ValueDataType, out data))
            {
                ControlCheckBox.BackColor = System.Drawing.Color.Orange;
                return ExitCodes.Success;
            }

            // Value takes the raw device data before the switch, so it holds what was read even
            // when the string parse below fails.
            m_dynamicControlParameters.Value = data;

            switch (m_dynamicControlParameters.ValueDataType)
            {
                case DataType.BOOLEAN:
                    ControlCheckBox.Checked = Convert.ToBoolean(m_dynamicControlParameters.Value);
                    // Color.Empty restores the default background and clears any orange left from
                    // an earlier failed read.
                    ControlCheckBox.BackColor = System.Drawing.Color.Empty;
                    break;
                case DataType.VISIBLE_STRING:
                    object parsedData = null;
                    // A string that does not parse as a boolean turns the box orange and returns
                    // ParameterValueInvalid, leaving Checked unchanged.
                    if (!SerializationHelper.TryParse((string)m_dynamicControlParameters.Value, DataType.BOOLEAN, out parsedData))
                    {
                        ControlCheckBox.BackColor = System.Drawing.Color.Orange;
                        return ExitCodes.ParameterValueInvalid;
                    }

                    ControlCheckBox.Checked = (bool)parsedData;
                    ControlCheckBox.BackColor = System.Drawing.Color.Empty;
                    break;
                default:
                    ControlCheckBox.Checked = Convert.ToBoolean(m_dynamicControlParameters.Value);
                    ControlCheckBox.BackColor = System.Drawing.Color.Empty;
                    break;
            }
            return ExitCodes.Success;
        }

        #endregion

        #region Member's Methods
        /// <summary>
        /// AutoCheck is off, so the box never toggles by itself; this handler is the only path from
        /// a user click to a new Checked state.
        /// </summary>
        private void ControlCheckBox_Click(object sender, EventArgs e)
        {
            if (m_dynamicControlParameters.Options.HasFlag(BitmaskOptions.DisplayVerificationText))
            {
                if (System.Windows.Forms.MessageBox.Show(m_dynamicControlParameters.VerificationText, "Confirm", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }

            // The toggle is applied only after confirmation, and it stays local until
            // CommitChanges sends it.
            ControlCheckBox.Checked = !ControlCheckBox.Checked;
        }

        /// <summary>
        /// Uses the same three-way conversion as ResetToFactoryDefault to turn the stored Value
        /// into the initial check state.
        /// </summary>
        private void SetUpControl()
        {
            //Set the control caption
            ControlLabel.Text = m_dynamicControlParameters.Caption;

            // The data type decides how Value becomes a bool: BOOLEAN and other types use
            // Convert.ToBoolean, and strings are parsed.
            switch (m_dynamicControlParameters.ValueDataType)
            {
                case DataType.BOOLEAN:
                    // Shouldn't need to deserialize value in this case typecast should work
                    // since the return type of the dy_value is object
                    ControlCheckBox.Checked = Convert.ToBoolean(m_dynamicControlParameters.Value);
                    break;
                case DataType.VISIBLE_STRING:
                    object parsedData;
                    ControlCheckBox.Checked = SerializationHelper.TryParse((string)m_dynamicControlParameters.Value, DataType.BOOLEAN, out parsedData) ? (bool)parsedData : false;
                    break;
                default:
                    ControlCheckBox.Checked = Convert.ToBoolean(m_dynamicControlParameters.Value);
                    break;
            }

            UnitLabel.Text = m_dynamicControlParameters.ValueUnits;

            //Add click handler
            ControlCheckBox.Click += ControlCheckBox_Click;

            // Flip the enabled flag if read-only
            ControlCheckBox.Enabled = m_dynamicControlParameters.Access.HasFlag(Access.READ_WRITE);

            // Set the tool tip on the control.
            ControlToolTip.SetToolTip(ControlCheckBox, m_dynamicControlParameters.Description);
        }
        #endregion

    }
}
