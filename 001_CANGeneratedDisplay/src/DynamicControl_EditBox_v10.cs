/*
 * Builds one labelled edit row for a single CANopen object value. A DOMAIN value gets a plain or
 * masked text box; any other type gets a numeric spinner that shows the device value times 10 to
 * the power Scalar. The constructor runs the designer layout, then SetUpControl swaps the
 * placeholder text box for the chosen editor in m_editBoxControl, which every other method casts
 * back using the same DOMAIN and mask tests. m_value keeps the last accepted value so a declined
 * confirmation can restore it. CommitChanges writes the editor value to sub-index 13 of SDOIndex,
 * and RereadControlParameters reads that same sub-index to refresh the editor.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using CommonToolLibrary.Loggers;

namespace CANGeneratedDisplay
{
    public class DynamicControl_EditBox_v10 : UserControl, IDynamicControl
    {
        /// <summary>
        /// Every read and write of the value uses this sub-index of the object at SDOIndex.
        /// </summary>
        private const byte ValueSubIndex = 13;

        private IDynamicParameters m_dynamicControlParameters;
        private Control m_editBoxControl;
        /// <summary>
        /// Last accepted editor value: a string for DOMAIN, otherwise the scaled decimal shown in
        /// the spinner. EditBoxControl_LostFocus puts it back when the user answers anything but
        /// Yes.
        /// </summary>
        private object m_value;

        private IContainer components;
        private Label ControlLabel;
        private TextBox ControlTextBox;
        private TableLayoutPanel ControlTableLayoutPanel;
        private ToolTip ControlToolTip;
        private Label UnitsLabel;

        public event EventHandler<RequestedActionEventArgs> ActionRequested;

        public DynamicControl_EditBox_v10(IDynamicParameters parameters)
        {
            m_dynamicControlParameters = parameters;

            this.InitializeComponent();
            this.SetUpControl();
        }

        /// <summary>
        /// Uses InternalValidate and prefixes its message with the caption and the kind of editor:
        /// Text for a plain box, Format for a masked box, Numeric for the spinner. On success
        /// result stays empty.
        /// </summary>
        public ExitCodes Validate(out string result)
        {
            if (!InternalValidate(out result)) { 
                if (m_dynamicControlParameters.ValueDataType == CANOpenManager.DataType.DOMAIN)
                {
                    result = string.IsNullOrWhiteSpace(m_dynamicControlParameters.MaskText) 
                        ? $"'{m_dynamicControlParameters.Caption}' Editbox: \\Text {result}" 
                        : $"'{m_dynamicControlParameters.Caption}' Editbox: \\Format {result}";
                }
                else
                {
                    result = $"'{m_dynamicControlParameters.Caption}' Editbox: \\Numeric {result}";
                }

                return ExitCodes.ParameterValueInvalid;
            }
            
            return ExitCodes.Success;
        }

        public ExitCodes CommitChanges()
        {
            // error is filled by ObjectWrite but only status decides success.
            CANOpenManager.CANErrorCodes error = default(CANOpenManager.CANErrorCodes);
            byte[] payload; 

            //only update if we were not set to read only
            if (m_editBoxControl.Enabled)
            {
                // The editor is disabled when Access lacks WRITE, so a read-only value is never
                // written and the method still returns Success.
                if (m_dynamicControlParameters.ValueDataType == CANOpenManager.DataType.DOMAIN)
                {
                    CANOpenManager.SerializationHelper.Serialize(
                        (m_editBoxControl as TextBoxBase).Text,
                        CANOpenManager.DataType.DOMAIN,
                        out payload);

                    var status = m_dynamicControlParameters.Client.ObjectWrite(
                        m_dynamicControlParameters.SDOIndex, 
                        ValueSubIndex,
                        payload,
                        out error);

                    if (status != CANOpenManager.CANOpenStatus.CANOPEN_OK)
                    {
                        // The log entry reads ClientID by casting Client to CANConnection.
                        EventLogger.Add(
                            string.Format(
                                "Unable to commit values\n\tControl Type: EditBox(string)\n\tRemote Node: {0:X2}\n\tIndex: 0x{1:X2}\n\tSubIndex: 0x{2:X2}\n\tExitCode: ({3})",
                                ((CANOpenManager.Components.CANConnection)m_dynamicControlParameters.Client).ConnectionOptions.ClientID,
                                m_dynamicControlParameters.SDOIndex,
                                ValueSubIndex,
                                status),
                            MsgType.Error,
                            status);
                        return ExitCodes.SDOParameterWriteError;
                    }
                }
                else
                {
                    // Undoes the display scaling before serializing. With Scalar -2, a shown 12.34
                    // is divided by 0.01 and 1234 is sent.
                    CANOpenManager.SerializationHelper.Serialize(
                        (m_editBoxControl as NumericUpDown).Value / (decimal)Math.Pow(10, m_dynamicControlParameters.Scalar), 
                        m_dynamicControlParameters.ValueDataType, 
                        out payload);

                    var status = m_dynamicControlParameters.Client.ObjectWrite(
                        m_dynamicControlParameters.SDOIndex, 
                        ValueSubIndex, 
                        payload, 
                        out error);

                    if (status != CANOpenManager.CANOpenStatus.CANOPEN_OK)
                    {
                        EventLogger.Add(
                            string.Format(
                                "Unable to commit values\n\tControl Type: EditBox(Numeric)\n\tRemote Node: {0:X2}\n\tIndex: 0x{1:X2}\n\tSubIndex: 0x{2:X2}\n\tExitCode: ({3})",
                                ((CANOpenManager.Components.CANConnection)m_dynamicControlParameters.Client).ConnectionOptions.ClientID,
                                m_dynamicControlParameters.SDOIndex,
                                ValueSubIndex,
                                status),
                            MsgType.Error,
                            status);
                        return ExitCodes.SDOParameterWriteError;
                    }
                }
            }

            return ExitCodes.Success;
        }

        /// <summary>
        /// Changes only the parameter model and the editor. The device keeps its value until
        /// CommitChanges writes it.
        /// </summary>
        public ExitCodes ResetToFactoryDefault()
        {
            m_dynamicControlParameters.Value = m_dynamicControlParameters.DefaultValue;

            if (m_dynamicControlParameters.ValueDataType == CANOpenManager.DataType.DOMAIN)
            {
                (m_editBoxControl as TextBoxBase).Text = (string)m_dynamicControlParameters.DefaultValue;
                m_value = m_dynamicControlParameters.DefaultValue;
            }
            else
            {
                var control = m_editBoxControl as NumericUpDown;
                // Convert.ChangeType accepts whatever numeric type DefaultValue is stored as
                // before scaling it for display.
                decimal deviceValue = (decimal)Convert.ChangeType(m_dynamicControlParameters.DefaultValue, typeof(decimal));

                control.Value = deviceValue * (decimal)Math.Pow(10, m_dynamicControlParameters.Scalar);
                m_value = control.Value;
            }

            return ExitCodes.Success;
        }

        /// <summary>
        /// A successful read updates Value, the editor and m_value and clears any highlight. A
        /// failed read only turns the editor orange, and the method returns Success either way.
        /// </summary>
        public ExitCodes RereadControlParameters()
        {
            if (m_dynamicControlParameters.ReadAttribute<object>(
                ValueSubIndex, 
                m_dynamicControlParameters.ValueDataType, 
                out object result))
            {
                m_dynamicControlParameters.Value = result;

                if (m_dynamicControlParameters.ValueDataType == CANOpenManager.DataType.DOMAIN)
                {
                    (m_editBoxControl as TextBoxBase).Text = (string)m_dynamicControlParameters.Value;
                    m_value = m_dynamicControlParameters.Value;
                    m_editBoxControl.BackColor = Color.Empty;
                }
                else
                {
                    var control = m_editBoxControl as NumericUpDown;
                    decimal deviceValue = (decimal)Convert.ChangeType(m_dynamicControlParameters.Value, typeof(decimal));

                    control.Value = deviceValue * (decimal)Math.Pow(10, m_dynamicControlParameters.Scalar);
                    m_value = control.Value;
                    m_editBoxControl.BackColor = Color.Empty;
                }
            }
            else
            {
                m_editBoxControl.BackColor = Color.Orange;
            }

            return ExitCodes.Success;
        }

        /// <summary>
        /// Only shows the message. e.Cancel is not set, so the invalid value remains in the editor
        /// and Validate reports it again later.
        /// </summary>
        private void EditBoxControl_Validating(object sender, CancelEventArgs e)
        {
            if (!InternalValidate(out var errorMessage))
            {
                // Show error message dialog.
                MessageBox.Show(errorMessage, "Invalid input", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// When DisplayVerificationText is set, leaving the editor asks for confirmation. Any
        /// answer but Yes restores m_value; Yes makes the edited value the new m_value. Without the
        /// flag every edit is accepted.
        /// </summary>
        private void EditBoxControl_LostFocus(object sender, EventArgs e)
        {
            if (m_dynamicControlParameters.ValueDataType == CANOpenManager.DataType.DOMAIN)
            {
                var control = m_editBoxControl as TextBoxBase;

                if (m_dynamicControlParameters.Options.HasFlag(BitmaskOptions.DisplayVerificationText)
                    && MessageBox.Show(m_dynamicControlParameters.VerificationText, "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    control.Text = (string)m_value;
                    return;
                }
                else
                {
                    m_value = control.Text;
                }
            }
            else
            {
                var control = m_editBoxControl as NumericUpDown;
                if (m_dynamicControlParameters.Options.HasFlag(BitmaskOptions.DisplayVerificationText)
                    && MessageBox.Show(m_dynamicControlParameters.VerificationText, "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    // m_value is a decimal in this branch because every numeric path stores the
                    // spinner's Value.
                    control.Value = (decimal)m_value;
                    return;
                }
                else
                {
                    m_value = control.Value;
                }
            }
        }

        /// <summary>
        /// A DOMAIN value without a mask always passes, since only MaxLength limits it. Numeric
        /// bounds are scaled like the display: MinValue 0, MaxValue 500 and Scalar -1 allow 0 to
        /// 50.
        /// </summary>
        private bool InternalValidate(out string result)
        {
            result = string.Empty;

            if (m_dynamicControlParameters.ValueDataType == CANOpenManager.DataType.DOMAIN)
            {
                if (!string.IsNullOrWhiteSpace(m_dynamicControlParameters.MaskText))
                {
                    // Masked text is judged by MaskedTextBoxEx.Validate, which also supplies the
                    // message.
                    return (m_editBoxControl as MaskedTextBoxEx).Validate(out result);
                }
            }
            else
            {
                NumericUpDown control = m_editBoxControl as NumericUpDown;
                // The casts require MinValue and MaxValue to be boxed decimals; any other boxed
                // type fails the unboxing.
                decimal minValue = (decimal)m_dynamicControlParameters.MinValue * (decimal)Math.Pow(10, m_dynamicControlParameters.Scalar);
                decimal maxValue = (decimal)m_dynamicControlParameters.MaxValue * (decimal)Math.Pow(10, m_dynamicControlParameters.Scalar);

                if (control.Value > maxValue || control.Value < minValue)
                {
                    result = $"Please select a value between {minValue} and {maxValue}.";
                    return false;
                }
            }

            return true;
        }

        private void SetUpControl()
        {
            // General setup
            ControlLabel.Text = m_dynamicControlParameters.Caption;
            ControlTableLayoutPanel.SuspendLayout();
            // Frees column 1 of the layout so the editor created below takes the placeholder's
            // cell.
            ControlTableLayoutPanel.Controls.Remove(ControlTextBox);

            if (m_dynamicControlParameters.ValueDataType == CANOpenManager.DataType.DOMAIN)
            {
                if (string.IsNullOrWhiteSpace(m_dynamicControlParameters.MaskText))
                {
                    // Use generic text box
                    var textBox = new TextBox();
                    m_editBoxControl = textBox;

                    ControlTableLayoutPanel.Controls.Add(textBox, 1, 0);

                    textBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                    textBox.Margin = new Padding(0);
                    textBox.Text = m_dynamicControlParameters.Value.ToString();
                    // Precision serves as the text length limit, and 0 means 255 characters.
                    textBox.MaxLength = (int)(m_dynamicControlParameters.Precision == 0 ? byte.MaxValue : m_dynamicControlParameters.Precision);

                    m_value = textBox.Text;
                }
                else
                {
                    // Setup a masked text box for the text value
                    MaskedTextBoxEx maskedTextBoxEx = new MaskedTextBoxEx();
                    m_editBoxControl = maskedTextBoxEx;

                    ControlTableLayoutPanel.Controls.Add(maskedTextBoxEx, 1, 0);

                    maskedTextBoxEx.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                    maskedTextBoxEx.Margin = new Padding(0);
                    maskedTextBoxEx.Mask = m_dynamicControlParameters.MaskText;
                    maskedTextBoxEx.BeepOnError = true;
                    maskedTextBoxEx.InsertKeyMode = InsertKeyMode.Overwrite;
                    maskedTextBoxEx.ResetOnPrompt = false;
                    maskedTextBoxEx.ResetOnSpace = false;
                    maskedTextBoxEx.Text = m_dynamicControlParameters.Value.ToString();

                    // Stores the parameter's text rather than the mask-formatted box text.
                    m_value = m_dynamicControlParameters.Value.ToString();
                }
            }
            else
            {
                // Setup numeric edit box
                var numericUpDown = new NumericUpDown();
                m_editBoxControl = numericUpDown;
                decimal value = (decimal)Convert.ChangeType(m_dynamicControlParameters.Value, typeof(decimal));

                ControlTableLayoutPanel.Controls.Add(numericUpDown, 1, 0);

                // Setup the UI
                numericUpDown.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                numericUpDown.Margin = new Padding(0);
                // The spinner range is opened to the full decimal range so any scaled device value
                // can be shown. Limits are enforced only by InternalValidate.
                numericUpDown.Maximum = decimal.MaxValue;
                numericUpDown.Minimum = decimal.MinValue;
                // For numbers Precision means decimal places, not length.
                numericUpDown.DecimalPlaces = (int)m_dynamicControlParameters.Precision;
                numericUpDown.Value = value * (decimal)Math.Pow(10, m_dynamicControlParameters.Scalar);
                numericUpDown.CausesValidation = true;
                m_value = numericUpDown.Value;
            }
                       
            UnitsLabel.Text = m_dynamicControlParameters.ValueUnits;
            ControlToolTip.SetToolTip(m_editBoxControl, m_dynamicControlParameters.Description);

            // Both handlers are attached to whichever editor was created, so they test the DOMAIN
            // type again before casting it.
            m_editBoxControl.Validating += new System.ComponentModel.CancelEventHandler(EditBoxControl_Validating);
            m_editBoxControl.LostFocus += new System.EventHandler(EditBoxControl_LostFocus);

            // CommitChanges reads this flag to decide whether to write.
            m_editBoxControl.Enabled = (m_dynamicControlParameters.Access & CANOpenManager.Access.WRITE) != 0;

            ControlTableLayoutPanel.ResumeLayout();
        }

        #region "Designer Generated"
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out three columns: a caption sized to its content, the editor filling the remaining
        /// width, and a 45-pixel units column. EnablePreventFocusChange holds focus only when a
        /// Validating handler cancels.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ControlLabel = new System.Windows.Forms.Label();
            this.ControlTextBox = new System.Windows.Forms.TextBox();
            this.ControlTableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.UnitsLabel = new System.Windows.Forms.Label();
            this.ControlToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.ControlTableLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // ControlLabel
            // 
            this.ControlLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.ControlLabel.AutoSize = true;
            this.ControlLabel.Location = new System.Drawing.Point(3, 4);
            this.ControlLabel.Name = "ControlLabel";
            this.ControlLabel.Size = new System.Drawing.Size(54, 13);
            this.ControlLabel.TabIndex = 0;
            this.ControlLabel.Text = "Name Attr";
            this.ControlLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ControlTextBox
            // 
            this.ControlTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.ControlTextBox.Location = new System.Drawing.Point(60, 1);
            this.ControlTextBox.Margin = new System.Windows.Forms.Padding(0);
            this.ControlTextBox.Name = "ControlTextBox";
            this.ControlTextBox.Size = new System.Drawing.Size(295, 20);
            this.ControlTextBox.TabIndex = 1;
            // 
            // ControlTableLayoutPanel
            // 
            this.ControlTableLayoutPanel.ColumnCount = 3;
            this.ControlTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.ControlTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.ControlTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 45F));
            this.ControlTableLayoutPanel.Controls.Add(this.ControlTextBox, 1, 0);
            this.ControlTableLayoutPanel.Controls.Add(this.ControlLabel, 0, 0);
            this.ControlTableLayoutPanel.Controls.Add(this.UnitsLabel, 2, 0);
            this.ControlTableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ControlTableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.ControlTableLayoutPanel.Margin = new System.Windows.Forms.Padding(0);
            this.ControlTableLayoutPanel.Name = "ControlTableLayoutPanel";
            this.ControlTableLayoutPanel.RowCount = 1;
            this.ControlTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.ControlTableLayoutPanel.Size = new System.Drawing.Size(400, 22);
            this.ControlTableLayoutPanel.TabIndex = 2;
            // 
            // UnitsLabel
            // 
            this.UnitsLabel.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.UnitsLabel.AutoSize = true;
            this.UnitsLabel.Font = new System.Drawing.Font("Lucida Console", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.UnitsLabel.Location = new System.Drawing.Point(397, 5);
            this.UnitsLabel.Name = "UnitsLabel";
            this.UnitsLabel.Size = new System.Drawing.Size(0, 12);
            this.UnitsLabel.TabIndex = 2;
            // 
            // DynamicControl_EditBox_v10
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnablePreventFocusChange;
            this.Controls.Add(this.ControlTableLayoutPanel);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "DynamicControl_EditBox_v10";
            this.Size = new System.Drawing.Size(400, 22);
            this.ControlTableLayoutPanel.ResumeLayout(false);
            this.ControlTableLayoutPanel.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
