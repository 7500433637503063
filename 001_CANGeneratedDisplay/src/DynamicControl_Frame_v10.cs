/*
 * Groups other dynamic controls under a captioned group box that stacks them top-down and
 * stretches each child to the panel width. Its IDynamicControl methods do nothing and return
 * Success, so the frame carries no value of its own. Children arrive through FrameControlAdd,
 * which grows the frame by each child's height.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace CANGeneratedDisplay
{
    public class DynamicControl_Frame_v10 : UserControl, IDynamicControl
    {
        private IDynamicParameters m_dynamicControlParameters;

        private IContainer components;
        private GroupBox ControlGroupBox;
        private FlowLayoutPanel ControlFlowLayoutPanel;
        private ToolTip ControlToolTip;

        public event EventHandler<RequestedActionEventArgs> ActionRequested;

        public DynamicControl_Frame_v10(IDynamicParameters parameters)
        {
            m_dynamicControlParameters = parameters;

            InitializeComponent();
            this.SetupControl();
        }

        public ExitCodes Validate(out string result)
        {
            result = string.Empty;
            return ExitCodes.Success;
        }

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

        /// <summary>
        /// FrameControlAdd sets each child's width only once, so every resize copies the panel
        /// width to all children again.
        /// </summary>
        private void ControlFlowLayoutPanel_Resize(
            object sender, 
            EventArgs e)
        {
            var flowLayoutPanel = sender as FlowLayoutPanel;

            foreach (var control in flowLayoutPanel.Controls)
            {
                //AutoSize isn't compatible with top-down, so we manually resize the bind the width of the control
                (control as Control).Width = flowLayoutPanel.Width;
            }
        }

        #region "Interface Methods"
        private void SetupControl()
        {
            ControlGroupBox.Text = m_dynamicControlParameters.Caption;
            // Disabling the group box also disables every child in it, whatever that child's own
            // access.
            ControlGroupBox.Enabled = (m_dynamicControlParameters.Access & CANOpenManager.Access.WRITE) != 0;
            this.ControlToolTip.SetToolTip(ControlGroupBox, m_dynamicControlParameters.Description);
        }

        // Handling the add control not the remove
        public void FrameControlAdd(Control control)
        {
            // All four button types start disabled regardless of their own settings.
            if (control is DynamicControl_Button_v10 || control is DynamicControl_Button_v30 || control is DynamicControl_ResetToDefaultButton_v10 || control is DynamicControl_SubmitButton_v10)
            {
                // Make sure the control is disabled. The submit button will change its state after all controls in the display are set.
                control.Enabled = false;
            }
            
            this.ControlFlowLayoutPanel.Controls.Add(control);
            control.Width = this.ControlFlowLayoutPanel.Width;

            // Margins are not counted. From the designer height of 28, adding children 22 and 30
            // pixels high makes the frame 80.
            this.Height += control.Height;
        }
        #endregion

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
        /// WrapContents is off, so children stay in one column instead of wrapping into new ones.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ControlGroupBox = new System.Windows.Forms.GroupBox();
            this.ControlFlowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.ControlToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.ControlGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // ControlGroupBox
            // 
            this.ControlGroupBox.Controls.Add(this.ControlFlowLayoutPanel);
            this.ControlGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ControlGroupBox.Location = new System.Drawing.Point(0, 0);
            this.ControlGroupBox.Name = "ControlGroupBox";
            this.ControlGroupBox.Size = new System.Drawing.Size(400, 28);
            this.ControlGroupBox.TabIndex = 0;
            this.ControlGroupBox.TabStop = false;
            this.ControlGroupBox.Text = "NameAttr";
            // 
            // ControlFlowLayoutPanel
            // 
            this.ControlFlowLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ControlFlowLayoutPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.ControlFlowLayoutPanel.Location = new System.Drawing.Point(3, 16);
            this.ControlFlowLayoutPanel.Margin = new System.Windows.Forms.Padding(0);
            this.ControlFlowLayoutPanel.Name = "ControlFlowLayoutPanel";
            this.ControlFlowLayoutPanel.Size = new System.Drawing.Size(394, 9);
            this.ControlFlowLayoutPanel.TabIndex = 0;
            this.ControlFlowLayoutPanel.WrapContents = false;
            this.ControlFlowLayoutPanel.Resize += new System.EventHandler(this.ControlFlowLayoutPanel_Resize);
            // 
            // DynamicControl_Frame_v10
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ControlGroupBox);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "DynamicControl_Frame_v10";
            this.Size = new System.Drawing.Size(400, 28);
            this.ControlGroupBox.ResumeLayout(false);           
            this.ResumeLayout(false);
        }
        #endregion
    }
}
