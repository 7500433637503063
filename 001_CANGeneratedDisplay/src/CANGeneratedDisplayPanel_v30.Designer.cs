namespace CANGeneratedDisplay
{
    partial class CANGeneratedDisplayPanel_v30
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ControlToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.RefreshButton = new System.Windows.Forms.Button();
            this.PasswordsResetButton = new System.Windows.Forms.Button();
            this.ControlsTableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.ButtonsTableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.DisplayMainTableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.DisplayMainTableLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // RefreshButton
            // 
            this.RefreshButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.RefreshButton.Location = new System.Drawing.Point(605, 98);
            this.RefreshButton.Margin = new System.Windows.Forms.Padding(5);
            this.RefreshButton.Name = "RefreshButton";
            this.RefreshButton.Size = new System.Drawing.Size(440, 83);
            this.RefreshButton.TabIndex = 2;
            this.RefreshButton.Text = "Reread Parameters";
            this.ControlToolTip.SetToolTip(this.RefreshButton, "Destroy and create fresh controls from device configuration");
            this.RefreshButton.UseVisualStyleBackColor = true;
            this.RefreshButton.Click += new System.EventHandler(this.RefreshButton_Click);
            // 
            // PasswordsResetButton
            // 
            this.PasswordsResetButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.PasswordsResetButton.Location = new System.Drawing.Point(605, 5);
            this.PasswordsResetButton.Margin = new System.Windows.Forms.Padding(5);
            this.PasswordsResetButton.Name = "PasswordsResetButton";
            this.PasswordsResetButton.Size = new System.Drawing.Size(440, 83);
            this.PasswordsResetButton.TabIndex = 5;
            this.PasswordsResetButton.Text = "Reset Passwords to Factory Defaults";
            this.ControlToolTip.SetToolTip(this.PasswordsResetButton, "Command device to reset all internal passwords");
            this.PasswordsResetButton.UseVisualStyleBackColor = true;
            this.PasswordsResetButton.Click += new System.EventHandler(this.PasswordsResetButton_Click);
            // 
            // ControlsTableLayoutPanel
            // 
            this.ControlsTableLayoutPanel.AutoScroll = true;
            this.ControlsTableLayoutPanel.BackColor = System.Drawing.Color.White;
            this.ControlsTableLayoutPanel.ColumnCount = 1;
            this.ControlsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.ControlsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.ControlsTableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ControlsTableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.ControlsTableLayoutPanel.Margin = new System.Windows.Forms.Padding(0);
            this.ControlsTableLayoutPanel.Name = "ControlsTableLayoutPanel";
            this.ControlsTableLayoutPanel.Padding = new System.Windows.Forms.Padding(0, 0, 20, 0);
            this.ControlsTableLayoutPanel.RowCount = 1;
            this.DisplayMainTableLayoutPanel.SetRowSpan(this.ControlsTableLayoutPanel, 3);
            this.ControlsTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.ControlsTableLayoutPanel.Size = new System.Drawing.Size(600, 769);
            this.ControlsTableLayoutPanel.TabIndex = 3;
            // 
            // ButtonsTableLayoutPanel
            // 
            this.ButtonsTableLayoutPanel.AutoScroll = true;
            this.ButtonsTableLayoutPanel.ColumnCount = 1;
            this.ButtonsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.ButtonsTableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ButtonsTableLayoutPanel.Location = new System.Drawing.Point(600, 191);
            this.ButtonsTableLayoutPanel.Margin = new System.Windows.Forms.Padding(0, 5, 0, 5);
            this.ButtonsTableLayoutPanel.Name = "ButtonsTableLayoutPanel";
            this.ButtonsTableLayoutPanel.Padding = new System.Windows.Forms.Padding(5);
            this.ButtonsTableLayoutPanel.RowCount = 1;
            this.ButtonsTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.ButtonsTableLayoutPanel.Size = new System.Drawing.Size(450, 573);
            this.ButtonsTableLayoutPanel.TabIndex = 4;
            // 
            // DisplayMainTableLayoutPanel
            // 
            this.DisplayMainTableLayoutPanel.ColumnCount = 2;
            this.DisplayMainTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.DisplayMainTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.DisplayMainTableLayoutPanel.Controls.Add(this.PasswordsResetButton, 1, 0);
            this.DisplayMainTableLayoutPanel.Controls.Add(this.ControlsTableLayoutPanel, 0, 0);
            this.DisplayMainTableLayoutPanel.Controls.Add(this.RefreshButton, 1, 1);
            this.DisplayMainTableLayoutPanel.Controls.Add(this.ButtonsTableLayoutPanel, 1, 2);
            this.DisplayMainTableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DisplayMainTableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.DisplayMainTableLayoutPanel.Name = "DisplayMainTableLayoutPanel";
            this.DisplayMainTableLayoutPanel.RowCount = 3;
            this.DisplayMainTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.DisplayMainTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.DisplayMainTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.DisplayMainTableLayoutPanel.Size = new System.Drawing.Size(1050, 769);
            this.DisplayMainTableLayoutPanel.TabIndex = 6;
            // 
            // CANGeneratedDisplayPanel_v30
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnablePreventFocusChange;
            this.Controls.Add(this.DisplayMainTableLayoutPanel);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "CANGeneratedDisplayPanel_v30";
            this.Size = new System.Drawing.Size(1050, 769);
            this.DisplayMainTableLayoutPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Button RefreshButton;
        private System.Windows.Forms.ToolTip ControlToolTip;
        private System.Windows.Forms.TableLayoutPanel ControlsTableLayoutPanel;
        private System.Windows.Forms.TableLayoutPanel ButtonsTableLayoutPanel;
        private System.Windows.Forms.Button PasswordsResetButton;
        private System.Windows.Forms.TableLayoutPanel DisplayMainTableLayoutPanel;
    }
}
