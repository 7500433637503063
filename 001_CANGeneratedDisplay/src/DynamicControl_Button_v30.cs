using CommonToolLibrary.Loggers;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CANGeneratedDisplay
{
    /// <summary>
    /// This is a CAN Open Automated Interface control.
    /// </summary>
    public class DynamicControl_Button_v30 : UserControl, IDynamicControl
    {
        /// <summary>
        /// Event called when the control has to request an action from the general display.
        /// </summary>
        public event EventHandler<RequestedActionEventArgs> ActionRequested;

        /// <summary>
        /// Long call delay in ms.
        /// </summary>
        const int LONG_LIVED_ACTION_DELAY = 1000;

        /// <summary>
        /// The CAN Open interface parameters.
        /// </summary>
        IDynamicParameters m_dynamicControlParameters;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// The button raising the action.
        /// </summary>
        private Button ControlButton;

        /// <summary>
        /// The tool tip showing the description.
        /// </summary>
        private ToolTip ControlToolTip;

        /// <summary>
        /// Initializes a new instance of the <see cref="DynamicControl_Button_v30" /> class.
        /// </summary>
        /// <param name="parameters">The parameters object defining this classes behavior.</param>
        public DynamicControl_Button_v30(IDynamicParameters parameters)
        {
            // Parameters are stored before SetupControl runs, since setup reads caption, access
            // and description from them.
            m_dynamicControlParameters = parameters;
            InitializeComponent();
            SetupControl();
        }

        /// <summary>
        /// Validates this instance.
        /// </summary>
        /// <param name="result">Result string.</param>
        /// <returns>Exit code value.</returns>
        public ExitCodes Validate(out string result)
        {
            // A trigger button holds no pending value, so validation always succeeds with an empty
            // message.
            result = string.Empty;
            return ExitCodes.Success;
        }

        /// <summary>
        /// Commits any changes.
        /// </summary>
        /// <returns>On Exit code defining the result.</returns>
        public ExitCodes CommitChanges()
        {
            return ExitCodes.Success;
        }

        /// <summary>
        /// Resets to factory default.
        /// </summary>
        /// <returns>On Exit code defining the result.</returns>
        public ExitCodes ResetToFactoryDefault()
        {
            return ExitCodes.Success;
        }


        /// <summary>
        /// Rereads Controls the parameters.
        /// </summary>
        /// <returns>On Exit code defining the result.</returns>
        public ExitCodes RereadControlParameters()
        {
            return ExitCodes.Success;
        }

        /// <summary>
        /// Handles the Click event of the ControlButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        async void ControlButton_Click(object sender, EventArgs e)
        {
            // The confirmation prompt appears only when the option flag is set; any answer other
            // than Yes abandons the click before anything is written.
            if (m_dynamicControlParameters.Options.HasFlag(BitmaskOptions.DisplayVerificationText))
            {
                if (MessageBox.Show(m_dynamicControlParameters.VerificationText, "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }
            }

            // Filled by the write call with the remote node's link-layer code; it is only reported
            // when the write fails.
            CANOpenManager.CANErrorCodes abortCode = CANOpenManager.CANErrorCodes.NO_ERROR;  // This is used for link-layer responses only

            byte[] bytes;
            // The trigger value 1 is serialized using the parameter's own data type, so the byte
            // count matches what the object expects.
            CANOpenManager.SerializationHelper.Serialize(1, m_dynamicControlParameters.ValueDataType, out bytes);

            // Sub-index 13 holds the value for this object; the same sub-index is used in the
            // error text and when polling.
            CANOpenManager.CANOpenStatus writeResult = m_dynamicControlParameters.Client.ObjectWrite(m_dynamicControlParameters.SDOIndex, IDynamicParameters.VALUE_SUB_INDEX, bytes, out abortCode);
            if (writeResult != CANOpenManager.CANOpenStatus.CANOPEN_OK)
            {
                // Index and sub-index appear in hex, padded to four and two digits, e.g. index
                // 4096 shows as 0x1000 and sub-index 13 as 0x0D.
                string message = string.Format("Unable to submit requested data due to communications error \n\tIndex 0x{0:X4} \n\tSub Index 0x{1:X2} \n\tOperation Result :{2}\n\tRemote Node Result :{3}.",
                    m_dynamicControlParameters.SDOIndex, IDynamicParameters.VALUE_SUB_INDEX, writeResult, abortCode);
                EventLogger.Add(message, MsgType.Error, writeResult, nameof(ControlButton_Click), @"C:\Work\devuser\BitBucket\cangenerateddisplays\CANGeneratedDisplayForm\GUI\Interfaces\v3.0\Controls\DynamicControl_Button_v30.cs");
                GeneratedDisplayForm.ShowDialog(message, "Data submittal failed");
                // A failed write stops here, so neither a rebuild nor a re-read is requested.
                return;
            }

            await PollActionCompletion();

            // DeviceReread takes precedence; when both flags are set only the control rebuild is
            // requested, never the parameter re-read.
            if (m_dynamicControlParameters.Options.HasFlag(BitmaskOptions.DeviceReread))
            {
                ActionRequested?.Invoke(this, new RequestedActionEventArgs(RequestedAction.RecreateControls, null));
            }
            else if (m_dynamicControlParameters.Options.HasFlag(BitmaskOptions.ParameterReread))
            {
                ActionRequested?.Invoke(this, new RequestedActionEventArgs(RequestedAction.RereadControlParameters, null));
            }
        }

        /// <summary>
        /// Sets up the control.
        /// </summary>
        private void SetupControl()
        {
            // Start with the button
            ControlButton.Text = m_dynamicControlParameters.Caption;

            //Policy is to enable any control configured as write-able, even if this value is not normally writable
            ControlButton.Enabled = m_dynamicControlParameters.Access.HasFlag(CANOpenManager.Access.READ_WRITE);

            // The description is attached to the button as hover text.
            ControlToolTip.SetToolTip(ControlButton, m_dynamicControlParameters.Description);
        }

        /// <summary>
        /// Polls for action completion by reading the index until the value is 3.
        /// </summary>
        /// <returns>A task for delay returning.</returns>
        async Task PollActionCompletion()
        {
            // Starting at 0 guarantees at least one read pass before the loop can exit.
            decimal value = 0;

            // Exits only once the read value equals exactly 3; other values keep polling with no
            // upper limit on attempts.
            while (value != 3)
            {
                CANOpenManager.CANOpenStatus readResult = CANOpenManager.CANOpenStatus.CANOPEN_ERROR;
                CANOpenManager.CANErrorCodes abortCode = CANOpenManager.CANErrorCodes.NO_ERROR;

                byte[] bytes = new byte[8];

                while (readResult != CANOpenManager.CANOpenStatus.CANOPEN_OK)
                {
                    // Each read attempt is preceded by a one-second delay, so the first read
                    // happens a full second after the call.
                    await Task.Delay(LONG_LIVED_ACTION_DELAY);

                    // Failed reads retry indefinitely on the same sub-index 13 until a read
                    // succeeds.
                    readResult = m_dynamicControlParameters.Client.ObjectRead(
                        m_dynamicControlParameters.SDOIndex, IDynamicParameters.VALUE_SUB_INDEX, out bytes, out abortCode);
                }

                object readValue;
                CANOpenManager.SerializationHelper.Deserialize(bytes, m_dynamicControlParameters.ValueDataType, out readValue);
                // Converted to decimal so the comparison with 3 works for any numeric data type.
                value = Convert.ToDecimal(readValue);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ControlButton = new Button();
            this.ControlToolTip = new ToolTip(this.components);
            this.SuspendLayout();
            // 
            // ControlButton
            // 
            this.ControlButton.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.ControlButton.Location = new Point(0, 0);
            this.ControlButton.Margin = new Padding(0);
            this.ControlButton.Name = "ControlButton";
            this.ControlButton.Size = new Size(375, 92);
            this.ControlButton.TabIndex = 0;
            this.ControlButton.Text = "Name Attr";
            this.ControlButton.UseVisualStyleBackColor = true;
            this.ControlButton.Click += new EventHandler(this.ControlButton_Click);
            // 
            // DynamicControl_Button_v30
            // 
            this.AutoScaleDimensions = new SizeF(9F, 20F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.ControlButton);
            this.Margin = new Padding(5);
            this.Name = "DynamicControl_Button_v30";
            this.Size = new Size(375, 92);
            this.ResumeLayout(false);
        }
    }
}
