using System;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics.Contracts;
using CANOpenManager;
using CommonToolLibrary.Loggers;

namespace CANGeneratedDisplay
{
    /// <summary>
    /// This is a CAN Open Automated Interface control that reads a parameter value
    /// from a device and refreshes the textbox to display the current value.
    /// </summary>
    public class DynamicControl_PollEditBox_v30 : UserControl, IDynamicControl
    {
        /// <summary>
        /// Event called when the control has to request an action from the general display.
        /// </summary>
        public event EventHandler<RequestedActionEventArgs> ActionRequested;

        /// <summary>
        /// The CAN Open interface parameters.
        /// </summary>
        IDynamicParameters m_dynamicControlParameters;

        /// <summary>
        /// Any drop down -provided string values.
        /// </summary>
        string[] m_stringValues = new string[0];

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// The caption label.
        /// </summary>
        private Label ControlLabel;

        /// <summary>
        /// The read-only value textbox.
        /// </summary>
        private TextBox ControlTextBox;

        /// <summary>
        /// The layout panel holding the child controls.
        /// </summary>
        private TableLayoutPanel ControlTableLayoutPanel;

        /// <summary>
        /// The tool tip showing the description.
        /// </summary>
        private ToolTip ControlToolTip;

        /// <summary>
        /// The units label.
        /// </summary>
        private Label UnitsLabel;

        /// <summary>
        /// Initializes a new instance of the <see cref="DynamicControl_PollEditBox_v30" /> class.
        /// </summary>
        /// <param name="parameters">The parameters object defining this classes behavior.</param>
        public DynamicControl_PollEditBox_v30(IDynamicParameters parameters)
        {
            // Parameters must be set before SetUpControl, which formats the initial value from
            // them.
            m_dynamicControlParameters = parameters;
            InitializeComponent();
            SetUpControl();
        }

        /// <summary>
        /// Validates this instance.
        /// </summary>
        /// <param name="result">Result string.</param>
        /// <returns>Exit code value.</returns>
        public ExitCodes Validate(out string result)
        {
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
            // We read the specific value from the SDO
            if (!m_dynamicControlParameters.ReadAttribute<object>(IDynamicParameters.VALUE_SUB_INDEX, m_dynamicControlParameters.ValueDataType, out object tempValue))
            {
                // A failed read marks the box orange but still returns Success and leaves the
                // previous text showing.
                ControlTextBox.BackColor = Color.Orange;
                return ExitCodes.Success;
            }

            // Put this into our work value
            m_dynamicControlParameters.Value = tempValue;

            // Shared by the string and default branches for the lookup index.
            decimal decimalValue = 0;

            // Now put it into the text field.
            switch (m_dynamicControlParameters.ValueDataType)
            {
                // Boolean values are shown as their text form, e.g. True or False.
                case DataType.BOOLEAN:
                    // This is displayed as a textbox as there's no way to anticipate anything really here.
                    ControlTextBox.Text = ((bool)m_dynamicControlParameters.Value).ToString();
                    ControlTextBox.BackColor = Color.Empty;
                    break;

                case DataType.VISIBLE_STRING:
                    // This bit is a little trickier. We will have a drop down items field, but in this case,
                    // the value needs to be used as an index into this array, where the items are delimited
                    // by a | character.
                    // Get the string values first
                    if (m_stringValues.Length == 0)
                    {
                        // With no lookup list, the raw string is shown as read.
                        ControlTextBox.Text = m_dynamicControlParameters.Value.ToString();
                        ControlTextBox.BackColor = Color.Empty;
                        break;
                    }

                    // In the string case the value must parse as a number to serve as a lookup
                    // index.
                    if (!decimal.TryParse(m_dynamicControlParameters.Value.ToString(), out decimalValue))
                    {
                        ControlTextBox.BackColor = Color.Orange;
                        return ExitCodes.ParameterValueInvalid;
                    }

                    // Indexes at or beyond the list length are rejected; e.g. with 3 items, value
                    // 3 is invalid while 0 to 2 are shown.
                    if (decimalValue < 0 || decimalValue >= m_stringValues.Length)
                    {
                        ControlTextBox.BackColor = Color.Orange;
                        return ExitCodes.ParameterValueInvalid;
                    }

                    // Set the display value on the textbox.
                    ControlTextBox.Text = m_stringValues[(int)decimalValue];
                    ControlTextBox.BackColor = Color.Empty;
                    break;

                // Numeric types show either a scaled value or lookup text, depending on whether a
                // lookup list was loaded at setup.
                default:
                    // Check for a dropdown.
                    if (m_stringValues.Length == 0)
                    {
                        // Get this as decimal
                        decimalValue = (decimal)Convert.ChangeType(m_dynamicControlParameters.Value, typeof(decimal));

                        // Get the scalar ready
                        decimal scalarMultiplier = (decimal)Math.Pow(10, (double)m_dynamicControlParameters.Scalar);

                        // Put this into the textbox, using the specified precision and units.
                        ControlTextBox.Text = (decimalValue * scalarMultiplier).ToString(string.Format("F{0}", m_dynamicControlParameters.Precision));
                        // Scaling multiplies by 10 to the power Scalar; e.g. raw 1234 with Scalar
                        // -2 and Precision 1 displays 12.3.
                        ControlTextBox.BackColor = Color.Empty;
                    }
                    else
                    {
                        // The lookup list comes from setup; this path only indexes it with the
                        // freshly read value.
                        decimalValue = (decimal)Convert.ChangeType(m_dynamicControlParameters.Value, typeof(decimal));
                        if (decimalValue < 0 || decimalValue >= m_stringValues.Length)
                        {
                            ControlTextBox.BackColor = Color.Orange;
                            return ExitCodes.ParameterValueInvalid;
                        }
                        // Clearing the back colour undoes the orange mark from any earlier failed
                        // read.
                        ControlTextBox.Text = m_stringValues[(int)decimalValue];
                        ControlTextBox.BackColor = Color.Empty;
                    }
                    break;
            }

            // Reaching here means the text box holds the new value with normal colouring.
            return ExitCodes.Success;

        }


        /// <summary>
        /// Internals the validates the change. This checks form entry and changes the field backgrounds as necessary, and
        /// also informs of global validation issues.
        /// Control "marked" as required and numeric. So this should never be blank!
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns>True if it's OK, false if it's not.</returns>
        bool InternalValidate(out string result)
        {
            // The result string tells us what the issue is, if we need to remember it.
            result = string.Empty;

            // Anything left we are good and everything is OK.
            return true;
        }

        /// <summary>
        /// Sets up the control. This is ust for setting up the initial value. The re-get's should be
        /// taken from a CAN call for each re-poll.
        /// </summary>
        private void SetUpControl()
        {
            // Top level
            ControlLabel.Text = m_dynamicControlParameters.Caption;

            // Suspend all layout until we have finished creating our overall control.
            this.ControlTableLayoutPanel.SuspendLayout();

            // We need to set this up according to the different values that we do and do not have.
            switch (m_dynamicControlParameters.ValueDataType)
            {
                // The initial display comes from the parameter's preset value, not from a device
                // read.
                case DataType.BOOLEAN:
                    // Set this up to display the string version of the value at this point,
                    // or the initial value that's provided.
                    ControlTextBox.Text = ((bool)m_dynamicControlParameters.Value).ToString();
                    break;

                // For strings, a non-empty DropItems turns the value into an index into the
                // |-separated list.
                case DataType.VISIBLE_STRING:

                    // Check the drop down for items. They are delimited by a |
                    if (string.IsNullOrEmpty(m_dynamicControlParameters.DropItems))
                    {
                        // No lookup list means m_stringValues stays empty, which later re-reads
                        // rely on to show raw text.
                        ControlTextBox.Text = m_dynamicControlParameters.Value.ToString();
                    }
                    else
                    {
                        // Get the string values first
                        m_stringValues = m_dynamicControlParameters.DropItems.Split(new[] { '|' });

                        // Convert our value into a decimal
                        decimal decimalValue = decimal.Parse(m_dynamicControlParameters.Value.ToString());

                        // Set the display value on the textbox.
                        ControlTextBox.Text = m_stringValues[(int)decimalValue];
                    }
                    // Items are split on |, e.g. Off|On|Auto gives indexes 0 to 2.
                    break;

                // The lookup list is loaded here once; re-reads reuse it and never split DropItems
                // again.
                default:
                    // Now check if we have a string dropdown, or a scalar value.
                    if (string.IsNullOrEmpty(m_dynamicControlParameters.DropItems))
                    {
                        // Get this as decimal
                        decimal decimalValue = (decimal)Convert.ChangeType(m_dynamicControlParameters.Value, typeof(decimal));
                        // The dron down is NULL, then we need to calculate and display the scalar value.

                        // Get the scalar ready
                        decimal scalarMultiplier = (decimal)Math.Pow(10, (double)m_dynamicControlParameters.Scalar);

                        // Put this into the textbox, using the specified precision and units.
                        ControlTextBox.Text = (decimalValue * scalarMultiplier).ToString(string.Format("F{0}", m_dynamicControlParameters.Precision));
                    }
                    else
                    {
                        // Get the string values first
                        m_stringValues = m_dynamicControlParameters.DropItems.Split(new[] { '|' });

                        // Drop Down has values. So just display the relevant value.
                        // This conversion may throw and exception which ill be caught...
                        decimal decimalValue = (decimal)Convert.ChangeType(m_dynamicControlParameters.Value, typeof(decimal));

                        // Set the display value on the textbox.
                        ControlTextBox.Text = m_stringValues[(int)decimalValue];
                    }
                    // Scaled display uses 10 to the power Scalar and Precision decimals, the same
                    // formula applied on re-read.
                    break;
            }

            // Finally set up the units. Fill in from the dynamicControl attribute
            UnitsLabel.Text = m_dynamicControlParameters.ValueUnits; // DCF3

            // Description is attached to the value box as hover text; units appear in the
            // fixed-width right column.
            ControlToolTip.SetToolTip(ControlTextBox, m_dynamicControlParameters.Description);

            // Finally.
            ControlTableLayoutPanel.ResumeLayout();

        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Components owns the tool tip, so disposing it releases that as well.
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
            this.ControlLabel = new Label();
            this.ControlTextBox = new TextBox();
            this.ControlTableLayoutPanel = new TableLayoutPanel();
            this.UnitsLabel = new Label();
            this.ControlToolTip = new ToolTip(this.components);
            this.ControlTableLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // ControlLabel
            // 
            this.ControlLabel.Anchor = AnchorStyles.Left;
            this.ControlLabel.AutoSize = true;
            this.ControlLabel.Location = new Point(3, 4);
            this.ControlLabel.Name = "ControlLabel";
            this.ControlLabel.Size = new Size(54, 13);
            this.ControlLabel.TabIndex = 0;
            this.ControlLabel.Text = "Name Attr";
            this.ControlLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // ControlTextBox
            // 
            this.ControlTextBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.ControlTextBox.Location = new Point(60, 1);
            this.ControlTextBox.Margin = new Padding(0);
            this.ControlTextBox.Name = "ControlTextBox";
            this.ControlTextBox.ReadOnly = true;
            this.ControlTextBox.Size = new Size(295, 20);
            this.ControlTextBox.TabIndex = 1;
            // 
            // ControlTableLayoutPanel
            // 
            this.ControlTableLayoutPanel.ColumnCount = 3;
            this.ControlTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.ControlTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.ControlTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 45F));
            this.ControlTableLayoutPanel.Controls.Add(this.ControlTextBox, 1, 0);
            this.ControlTableLayoutPanel.Controls.Add(this.ControlLabel, 0, 0);
            this.ControlTableLayoutPanel.Controls.Add(this.UnitsLabel, 2, 0);
            this.ControlTableLayoutPanel.Dock = DockStyle.Fill;
            this.ControlTableLayoutPanel.Location = new Point(0, 0);
            this.ControlTableLayoutPanel.Margin = new Padding(0);
            this.ControlTableLayoutPanel.Name = "ControlTableLayoutPanel";
            this.ControlTableLayoutPanel.RowCount = 1;
            this.ControlTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.ControlTableLayoutPanel.Size = new Size(400, 22);
            this.ControlTableLayoutPanel.TabIndex = 2;
            // 
            // UnitsLabel
            // 
            this.UnitsLabel.Anchor = AnchorStyles.Right;
            this.UnitsLabel.AutoSize = true;
            this.UnitsLabel.Font = new Font("Lucida Console", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.UnitsLabel.Location = new Point(397, 5);
            this.UnitsLabel.Name = "UnitsLabel";
            this.UnitsLabel.Size = new Size(0, 12);
            this.UnitsLabel.TabIndex = 2;
            // 
            // DynamicControl_PollEditBox_v30
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoValidate = AutoValidate.EnablePreventFocusChange;
            this.Controls.Add(this.ControlTableLayoutPanel);
            this.Margin = new Padding(0);
            this.Name = "DynamicControl_PollEditBox_v30";
            this.Size = new Size(400, 22);
            this.ControlTableLayoutPanel.ResumeLayout(false);
            this.ControlTableLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
