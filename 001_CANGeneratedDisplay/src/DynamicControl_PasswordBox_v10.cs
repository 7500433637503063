/*
 * Edits one object dictionary value through a masked text box and writes it back to the device.
 * The constructor stores the parameters, builds the designer controls, then SetUpControl fills in
 * the label, length limit, text and tooltip, attaches the Validating and LostFocus handlers and
 * enables editing by access rights. Validate and the Validating handler share
 * ValidateTextBoxValue, which range-checks numeric text against limits scaled by 10^Scalar.
 * CommitChanges undoes that scaling before writing to VALUE_SUB_INDEX. ResetToFactoryDefault and
 * RereadControlParameters detach the Validating handler while they replace the text and attach it
 * again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CANOpenManager;
using CANOpenManager.Components;
using CommonToolLibrary;
using System.ComponentModel;
using CommonToolLibrary.Loggers;
using System.Linq.Expressions;


namespace CANGeneratedDisplay
{
    public partial class DynamicControl_PasswordBox_v10 : UserControl, IDynamicControl
    {
		#region Fields

		/// <summary>
		/// Caption for the ConfirmPasswordDialog; SetUpControl derives it from the caption, so it
		/// is set before the Validating handler is attached.
		/// </summary>
		private string m_confirmPasswordDialogLabelText = string.Empty;

        /// <summary>
        /// Source of caption, data type, scaling, limits, access, options and the client used for
        /// writes; every method reads it.
        /// </summary>
        private IDynamicParameters m_dynamicControlParameters;

        public event EventHandler<RequestedActionEventArgs> ActionRequested;

        #endregion Fields
		//--------------------------------------------------------------------------------

		#region Interface Methods

		/// <summary>
		/// Represents a control that changes its content dynamically based on the SDO information provided during call to 'SetUpControl'.
		/// </summary>
		/// <param name="parameters">A container for the required parameters the common dynamic control requires in order to properly interpret and display SDO data</param>
		public DynamicControl_PasswordBox_v10(IDynamicParameters parameters)
        {
            // Must be stored before SetUpControl runs, and InitializeComponent must come first
            // because SetUpControl sets properties on the designer-created controls.
            m_dynamicControlParameters = parameters;

            InitializeComponent();
            SetUpControl();
        }
        //-----------------------


        /// <summary>
        /// This method will perform data validation on the user specified values. 
        /// </summary>
        public ExitCodes Validate(out string result)
        {
            // Same check the Validating handler uses; on failure the caption is prefixed, e.g.
            // caption "PIN" gives "'PIN' PasswordBox: \Format " followed by the check's message.
            if (ValidateTextBoxValue(ControlTextBox, out result))
                return ExitCodes.Success;
            result = string.Format("'{0}' PasswordBox: \\Format {1}", m_dynamicControlParameters.Caption, result);
            return ExitCodes.ParameterValueInvalid;
        }
        //-----------------------

        /// <summary>
		/// This method will attempt to write the value(s) specified by the user to the specified node's object dictionary.
		/// </summary>
		/// <returns>
		/// <para>Success - if the commit is a success</para>
        /// <para>SDOWriteError - if unabled to commit values</para>
		/// </returns>
		public ExitCodes CommitChanges()
        {
            // Receives the abort code from ObjectWrite; the logged message reports statusCode
            // instead.
            CANErrorCodes abortReason = default(CANErrorCodes);
            // A disabled box (no READ_WRITE access) writes nothing and falls through to Success.
            if (ControlTextBox.Enabled)
            {
                var dataType = m_dynamicControlParameters.ValueDataType;

                // Strings are serialized from the text unchanged, with no scaling.
                if (dataType == DataType.VISIBLE_STRING)
                {
                    byte[] bytes;
                    SerializationHelper.Serialize(ControlTextBox.Text, DataType.VISIBLE_STRING, out bytes);
                    var statusCode = m_dynamicControlParameters.Client.ObjectWrite(m_dynamicControlParameters.SDOIndex, IDynamicParameters.VALUE_SUB_INDEX, bytes, out abortReason);
                    if (statusCode != CANOpenStatus.CANOPEN_OK)
                    {
                        EventLogger.Add(string.Format("Unable to commit values\n\tControl Type: PasswordBox(String)\n\tRemote Node: {0:X2}\n\tIndex: 0x{1:X2}\n\tSubIndex: 0x{2:X2}\n\tExitCode: ({3})", ((CANConnection)m_dynamicControlParameters.Client).ConnectionOptions.ClientID, m_dynamicControlParameters.SDOIndex, IDynamicParameters.VALUE_SUB_INDEX, statusCode), MsgType.Error, statusCode);
                        return ExitCodes.SDOParameterWriteError;
                    }
                }
                else//numeric
                {
                    object valueObj;
                    var cType = SerializationHelper.GetValueType(m_dynamicControlParameters.ValueDataType);
                    // Text is parsed for the data type, converted to double, divided by 10^Scalar
                    // and converted to the target CLR type, e.g. Scalar 2 and text "1200" give 12.
                    // Blank text writes a default instance of the type instead, e.g. 0 for numeric
                    // types.
                    if (!String.IsNullOrWhiteSpace(ControlTextBox.Text))
                        valueObj = Convert.ChangeType(((double)Convert.ChangeType(SerializationHelper.Parse(ControlTextBox.Text, m_dynamicControlParameters.ValueDataType), typeof(double)) / (Math.Pow(10, m_dynamicControlParameters.Scalar))), cType);
                    else
                        valueObj = Activator.CreateInstance(cType);

                    byte[] bytes;
                    SerializationHelper.Serialize(valueObj, m_dynamicControlParameters.ValueDataType, out bytes);
                    var statusCode = m_dynamicControlParameters.Client.ObjectWrite(m_dynamicControlParameters.SDOIndex, IDynamicParameters.VALUE_SUB_INDEX, bytes, out abortReason);
                    if (statusCode != CANOpenStatus.CANOPEN_OK)
                    {
                        EventLogger.Add(string.Format("Unable to commit values\n\tControl Type: PasswordBox(Numeric)\n\tRemote Node: {0:X2}\n\tIndex: 0x{1:X2}\n\tSubIndex: 0x{2:X2}\n\tExitCode: ({3})",
                                    ((CANConnection)m_dynamicControlParameters.Client).ConnectionOptions.ClientID, m_dynamicControlParameters.SDOIndex, "0x0D", statusCode), MsgType.Error, statusCode);
                        return ExitCodes.SDOParameterWriteError;
                    }

                }
            }

            // Reached both after a successful write and when the box is disabled.
            return ExitCodes.Success;
        }
        //-----------------------
        
        /// <summary>
		/// This method will replace all SDO values to their (sub)index defined default value. 
		/// </summary>
		/// <returns>
		/// Success - To note the operation has executed successfully
		/// </returns>
		public ExitCodes ResetToFactoryDefault()
        {
            // Only the control and the stored Value change here; the device keeps its value until
            // CommitChanges writes it.
            ControlTextBox.Validating -= ControlTextBox_Validating;

            // DefaultValue must not be null, because the next line calls ToString on it.
            m_dynamicControlParameters.Value = m_dynamicControlParameters.DefaultValue;
            ControlTextBox.Text = m_dynamicControlParameters.Value.ToString();

            ControlTextBox.Validating += ControlTextBox_Validating;
            return ExitCodes.Success;
        }
        //-----------------------



        /// <summary>
        /// This method will reread the parameters from the Objection Dictionary. The param->Valude is updated, not the device.
        /// </summary>
        public ExitCodes RereadControlParameters()
        {
            ControlTextBox.Validating -= ControlTextBox_Validating;

            string readText;
            // On a failed read the text and Value stay as they were, the box turns orange as a
            // visible marker, and the method still returns Success.
            if (!m_dynamicControlParameters.ReadAttribute(IDynamicParameters.VALUE_SUB_INDEX, m_dynamicControlParameters.ValueDataType, out readText))
            {
                ControlTextBox.BackColor = Color.Orange;
            }
            else
            {
                m_dynamicControlParameters.Value = readText;
                ControlTextBox.Text = readText;
                // Color.Empty restores the default background after an earlier failed read.
                ControlTextBox.BackColor = Color.Empty;
            }

            ControlTextBox.Validating += ControlTextBox_Validating;
            return ExitCodes.Success;
        }
        //----------------------- 


        #endregion Interface Methods
        //--------------------------------------------------------------------------------

        #region Private Helper Methods

        private void ControlTextBox_Validating(object sender, CancelEventArgs e)
        {
            // Valid text opens the confirmation dialog with the typed text; cancelling it restores
            // the stored Value. Focus may leave in both cases.
            if (ValidateTextBoxValue(sender as TextBox, out string result))
            {
                ConfirmPasswordDialog cpd = new ConfirmPasswordDialog(m_confirmPasswordDialogLabelText, ControlTextBox.Text);
                if (cpd.ShowDialog() == DialogResult.Cancel)
                    ControlTextBox.Text = m_dynamicControlParameters.Value.ToString();
                e.Cancel = false;
            }
            else
            {
                // Invalid text shows the reason, and e.Cancel keeps focus in the box until the
                // text passes.
                MessageBox.Show(result, "Invalid data provided", MessageBoxButtons.OK, MessageBoxIcon.Error);
                e.Cancel = true;
            }
        }
        //-----------------------

        private void ControlTextBox_LostFocus(object sender, EventArgs e)
        {
            // Subscribed on the UserControl itself in SetUpControl. It only asks when the
            // DisplayVerificationText option is set; answering No restores the stored Value.
            if (m_dynamicControlParameters.Options.HasFlag(BitmaskOptions.DisplayVerificationText))
                if (MessageBox.Show(m_dynamicControlParameters.VerificationText, "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    ControlTextBox.Text = m_dynamicControlParameters.Value.ToString();
        }
        //-----------------------

        /// <summary>
		/// This method will configure the common dynamic control based on which extended properties that were provided 
		/// </summary>
		private void SetUpControl()
        {
            // Caption "Pin" gives label "Pin" and confirm text "Reenter Pin"; "Pin|Confirm Pin"
            // gives "Pin" and "Confirm Pin"; three or more parts fall back to both defaults.
            var captionSubStrings = m_dynamicControlParameters.Caption.Split('|');

            switch (captionSubStrings.Length)
            {
                case 1:
                    ControlLabel.Text = (string.IsNullOrWhiteSpace(captionSubStrings[0])) ? "Enter Password" : captionSubStrings[0];
                    m_confirmPasswordDialogLabelText = (string.IsNullOrWhiteSpace(captionSubStrings[0])) ? "Reenter Password" : "Reenter " + captionSubStrings[0];
                    break;
                case 2:
                    ControlLabel.Text = (string.IsNullOrWhiteSpace(captionSubStrings[0])) ? "Enter Password" : captionSubStrings[0];
                    m_confirmPasswordDialogLabelText = (string.IsNullOrWhiteSpace(captionSubStrings[1])) ? "Reenter " + captionSubStrings[0] : captionSubStrings[1];
                    break;
                default:
                    ControlLabel.Text = "Enter Password";
                    m_confirmPasswordDialogLabelText = "Reenter Password";
                    break;
            }
            
            // Precision 0 means no limit from the parameters and uses 255; otherwise Precision is
            // the character limit, e.g. 8 gives 8.
            ControlTextBox.MaxLength = (int)((m_dynamicControlParameters.Precision == 0) ? 255 : m_dynamicControlParameters.Precision);

            // Initial text is set before the handlers below are attached.
            ControlTextBox.Text = m_dynamicControlParameters.Value.ToString();
            UnitsLabel.Text = m_dynamicControlParameters.ValueUnits;
            ControlToolTip.SetToolTip(ControlTextBox, m_dynamicControlParameters.Description);


            ControlTextBox.Validating += ControlTextBox_Validating;
            // This attaches to the UserControl's LostFocus, not to the text box's.
            LostFocus += ControlTextBox_LostFocus;

            // Only READ_WRITE access enables editing, and CommitChanges writes only while the
            // box is enabled.
            ControlTextBox.Enabled = m_dynamicControlParameters.Access.HasFlag(Access.READ_WRITE);
        }
        //-----------------------

        /// <summary>
        /// This method will evaluate the user provided text for validity. 
        /// </summary>
        /// <param name="control">The control to evaluate.</param>
        /// <param name="result">A string with the result of the execution.</param>
        /// <returns>
        /// <para>true - The value is valid</para>
        /// <para>false - The value is invalid</para>
        /// </returns>
        bool ValidateTextBoxValue(TextBox control, out string result)
        {
            // VISIBLE_STRING values skip every check below and are accepted with an empty result.
            result = string.Empty;

            var dataType = m_dynamicControlParameters.ValueDataType;


            // 2) Validate if the value is within the allowable bounds of the provided data type
            if (dataType != DataType.VISIBLE_STRING)
            {
                if (string.IsNullOrWhiteSpace(control.Text))
                {
                    result = "Password may not be blank or only contain whitespaces!";
                    return false;
                }

                // Limits are scaled up to match the unscaled text the user types, e.g. MinValue 0,
                // MaxValue 50 and Scalar 2 give 0 to 5000, so "1234" passes and CommitChanges
                // later writes 12.34 before the type conversion.
                decimal minValue = (decimal)m_dynamicControlParameters.MinValue * (decimal)Math.Pow(10, m_dynamicControlParameters.Scalar);
                decimal maxValue = (decimal)m_dynamicControlParameters.MaxValue * (decimal)Math.Pow(10, m_dynamicControlParameters.Scalar);

                try
                {
                    // Parse and conversion failures raise exceptions, which the catch below turns
                    // into a format message.
                    decimal enteredVal = (decimal)Convert.ChangeType(SerializationHelper.Parse(control.Text, m_dynamicControlParameters.ValueDataType), typeof(decimal));

                    if ((enteredVal > maxValue) || (enteredVal < minValue))
                    {
                        result = string.Format("Please select a value between {0} and {1}", minValue, maxValue);
                        return false;
                    }
                }
                catch
                {
                    result = "String invalid format, please try again!";
                    return false;
                }
            }

            return true;
        }
        //-----------------------

		#endregion Private Helper Methods
	}
}
