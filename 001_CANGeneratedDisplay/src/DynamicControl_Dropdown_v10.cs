/*
 * Shows an enumerated device parameter as a drop-down list, filled from the '|'-separated
 * DropItems string, where an item's position is the value. SetupControl fills the list, sizes it
 * to the widest item and selects the item at Value. m_selectedIndex remembers the last accepted
 * selection, so a declined confirmation can put it back. CommitChanges serializes SelectedIndex
 * and writes it to the device. RereadControlParameters and ResetToFactoryDefault set both
 * SelectedIndex and m_selectedIndex from the new value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using CANOpenManager;
using CANOpenManager.Components;
using CommonToolLibrary.Loggers;

namespace CANGeneratedDisplay
{
    public partial class DynamicControl_Dropdown_v10 : UserControl, IDynamicControl
    {
        // Private Fields
        private IDynamicParameters m_dynamicControlParameters;
        /// <summary>
        /// Restore point for the selection; every code path that sets SelectedIndex updates it,
        /// except when a confirmation is declined.
        /// </summary>
        private int m_selectedIndex;

        // Events 
        public event EventHandler<RequestedActionEventArgs> ActionRequested;

        public DynamicControl_Dropdown_v10(IDynamicParameters parameters)
        {
            m_dynamicControlParameters = parameters;
            InitializeComponent();

            SetupControl();
        }

        #region IDynamicControl Implementation
        public ExitCodes Validate(out string result)
        {
            // The DropDownList style allows only listed items, and validation here always passes.
            result = string.Empty;
            return ExitCodes.Success;
        }

        public ExitCodes CommitChanges()
        {
            // Only commit the changes if the control is enabled.
            if (ControlComboBox.Enabled == true)
            {
                byte[] txdata;
                CANErrorCodes opErrorCode = new CANErrorCodes();
                // The position is written, not the item text: choosing the third item sends 2.
                SerializationHelper.Serialize(ControlComboBox.SelectedIndex, m_dynamicControlParameters.ValueDataType, out txdata);
                var opStatus = m_dynamicControlParameters.Client.ObjectWrite(m_dynamicControlParameters.SDOIndex, IDynamicParameters.VALUE_SUB_INDEX, txdata, out opErrorCode);
                if (opStatus != CANOpenStatus.CANOPEN_OK)
                {
                    // Client must be a CANConnection, because it is cast to read ClientID for the
                    // message.
                    var msg = string.Format("Unable to commit values\n\tControl Type: DropDown\n\tRemote Node: {0:X2}\n\tIndex: 0x{1:X2}\n\tSubIndex: 0x{2:X2}\n\tExitCode: ({3})",
                                                        ((CANConnection)m_dynamicControlParameters.Client).ConnectionOptions.ClientID,
                                                        m_dynamicControlParameters.SDOIndex,
                                                        "0x0D",
                                                        opStatus);
                    EventLogger.Add(msg, MsgType.Error, opStatus);
                    return ExitCodes.SDOParameterWriteError;
                }
                else
                {
                    return ExitCodes.Success;
                }
            }
            else
            {
                return ExitCodes.Success;
            }
        }

        public ExitCodes ResetToFactoryDefault()
        {
            m_dynamicControlParameters.Value = m_dynamicControlParameters.DefaultValue;
            // The default must be a valid position: ComboBox throws ArgumentOutOfRangeException
            // for anything below -1 or at or past Items.Count.
            ControlComboBox.SelectedIndex = Convert.ToInt32(m_dynamicControlParameters.Value);
            // Setting SelectedIndex in code does not raise SelectionChangeCommitted, so the
            // restore point is updated here by hand.
            m_selectedIndex = ControlComboBox.SelectedIndex;
            return ExitCodes.Success;
        }

        public ExitCodes RereadControlParameters()
        {
            object data;
            // If the read fails, the list turns orange but Success is still returned, and the
            // current selection stays.
            if(!m_dynamicControlParameters.ReadAttribute<object>(IDynamicParameters.VALUE_SUB_INDEX, m_dynamicControlParameters.ValueDataType, out data))
            {
                ControlComboBox.BackColor = System.Drawing.Color.Orange;
                return ExitCodes.Success;
            }

            m_dynamicControlParameters.Value = data;
            // The device value is used directly as a list position, and it must fall within the
            // item count.
            ControlComboBox.SelectedIndex = Convert.ToInt32(m_dynamicControlParameters.Value);
            m_selectedIndex = ControlComboBox.SelectedIndex;
            ControlComboBox.BackColor = System.Drawing.Color.Empty;
            return ExitCodes.Success;
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// SelectionChangeCommitted fires only on user changes, so the selections made in setup,
        /// reset and reread never prompt.
        /// </summary>
        private void ControlComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if (m_dynamicControlParameters.Options.HasFlag(BitmaskOptions.DisplayVerificationText))
            {
                if (System.Windows.Forms.MessageBox.Show(m_dynamicControlParameters.VerificationText, "Confirm", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    // Declining restores the last accepted item; because this is a code-driven
                    // change, the handler does not fire again.
                    ControlComboBox.SelectedIndex = m_selectedIndex;
                    return;
                }
            }

            // An accepted choice becomes the new restore point; it reaches the device only on
            // CommitChanges.
            m_selectedIndex = ControlComboBox.SelectedIndex;
        }


        private void SetupControl()
        {
            // Set Label
            ControlLabel.Text = m_dynamicControlParameters.Caption;

            // Set Items From Dropitems String
            ControlComboBox.Items.AddRange(m_dynamicControlParameters.DropItems.Split('|'));
            // Runs after AddRange because the width is measured from the items just added.
            ControlComboBox.Width = ComputeComboboxNeededWidth();
            // Value is taken as the position of an item, so a value of 2 selects the third entry
            // of DropItems.
            ControlComboBox.SelectedIndex = Convert.ToInt32(m_dynamicControlParameters.Value);
            m_selectedIndex = ControlComboBox.SelectedIndex;

            ControlComboBox.SelectionChangeCommitted += ControlComboBox_SelectionChangeCommitted;
            // Read-only parameters get a disabled list, which also makes CommitChanges skip the
            // write.
            ControlComboBox.Enabled = m_dynamicControlParameters.Access.HasFlag(Access.READ_WRITE);

            // Units Label
            UnitsLabel.Text = m_dynamicControlParameters.ValueUnits;

            // Set Tool Tip
            ControlToolTip.SetToolTip(ControlComboBox, m_dynamicControlParameters.Description);
        }

        /// <summary>
        /// Rounds the widest item's pixel width up to a multiple of 100 and adds the system scroll
        /// bar width: a widest item of 130 px gives 200 plus the scroll bar width, and an empty
        /// list gives only the scroll bar width.
        /// </summary>
        private int ComputeComboboxNeededWidth()
        {
            double maxWidth = 0;
            double itemWidth = 0;
            int space = 100;

            // Compute the largest width of items in our drop items
            foreach (var dropItem in ControlComboBox.Items)
            {
                // GetItemText returns the text the list displays, and it is measured in the combo
                // box's own font.
                itemWidth = TextRenderer.MeasureText(ControlComboBox.GetItemText(dropItem), ControlComboBox.Font).Width;

                if (itemWidth > maxWidth)
                {
                    maxWidth = itemWidth;
                }
            }
            return ((int)(Math.Ceiling(maxWidth / space) * space)) + SystemInformation.VerticalScrollBarWidth;
        }
        #endregion
    }
}
