namespace CANGeneratedDisplay
{
    partial class DynamicControl_Dropdown_v10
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
            this.ControlComboBox = new System.Windows.Forms.ComboBox();
            this.ControlLabel = new System.Windows.Forms.Label();
            this.ControlTableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.UnitsLabel = new System.Windows.Forms.Label();
            this.ControlToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.ControlTableLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // ControlComboBox
            // 
            this.ControlComboBox.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.ControlComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ControlComboBox.FormattingEnabled = true;
            this.ControlComboBox.Location = new System.Drawing.Point(60, 0);
            this.ControlComboBox.Margin = new System.Windows.Forms.Padding(0);
            this.ControlComboBox.Name = "ControlComboBox";
            this.ControlComboBox.Size = new System.Drawing.Size(295, 21);
            this.ControlComboBox.TabIndex = 0;
            // 
            // ControlLabel
            // 
            this.ControlLabel.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.ControlLabel.AutoSize = true;
            this.ControlLabel.Location = new System.Drawing.Point(3, 4);
            this.ControlLabel.Name = "ControlLabel";
            this.ControlLabel.Size = new System.Drawing.Size(54, 13);
            this.ControlLabel.TabIndex = 1;
            this.ControlLabel.Text = "Name Attr";
            // 
            // ControlTableLayoutPanel
            // 
            this.ControlTableLayoutPanel.ColumnCount = 3;
            this.ControlTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.ControlTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.ControlTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 45F));
            this.ControlTableLayoutPanel.Controls.Add(this.ControlComboBox, 1, 0);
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
            this.UnitsLabel.Font = new System.Drawing.Font("Lucida Console", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.UnitsLabel.Location = new System.Drawing.Point(397, 5);
            this.UnitsLabel.Name = "UnitsLabel";
            this.UnitsLabel.Size = new System.Drawing.Size(0, 12);
            this.UnitsLabel.TabIndex = 2;
            // 
            // DynamicControl_Dropdown_v10
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ControlTableLayoutPanel);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "DynamicControl_Dropdown_v10";
            this.Size = new System.Drawing.Size(400, 22);
            this.ControlTableLayoutPanel.ResumeLayout(false);
            this.ControlTableLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.ComboBox ControlComboBox;
        private System.Windows.Forms.Label ControlLabel;
        private System.Windows.Forms.TableLayoutPanel ControlTableLayoutPanel;
        private System.Windows.Forms.ToolTip ControlToolTip;
        private System.Windows.Forms.Label UnitsLabel;
    }
}
