namespace CANGeneratedDisplay
{
    partial class DynamicControl_CheckBox_v10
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
            this.ControlCheckBox = new System.Windows.Forms.CheckBox();
            this.ControlToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.ControlTableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.ControlLabel = new System.Windows.Forms.Label();
            this.UnitLabel = new System.Windows.Forms.Label();
            this.ControlTableLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // ControlCheckBox
            // 
            this.ControlCheckBox.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.ControlCheckBox.AutoCheck = false;
            this.ControlCheckBox.AutoSize = true;
            this.ControlCheckBox.Location = new System.Drawing.Point(3, 4);
            this.ControlCheckBox.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
            this.ControlCheckBox.Name = "ControlCheckBox";
            this.ControlCheckBox.Size = new System.Drawing.Size(15, 14);
            this.ControlCheckBox.TabIndex = 0;
            this.ControlCheckBox.UseVisualStyleBackColor = true;
            // 
            // ControlTableLayoutPanel
            // 
            this.ControlTableLayoutPanel.ColumnCount = 3;
            this.ControlTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.ControlTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.ControlTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.ControlTableLayoutPanel.Controls.Add(this.ControlCheckBox, 0, 0);
            this.ControlTableLayoutPanel.Controls.Add(this.ControlLabel, 1, 0);
            this.ControlTableLayoutPanel.Controls.Add(this.UnitLabel, 2, 0);
            this.ControlTableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ControlTableLayoutPanel.GrowStyle = System.Windows.Forms.TableLayoutPanelGrowStyle.AddColumns;
            this.ControlTableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.ControlTableLayoutPanel.Name = "ControlTableLayoutPanel";
            this.ControlTableLayoutPanel.RowCount = 1;
            this.ControlTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.ControlTableLayoutPanel.Size = new System.Drawing.Size(400, 22);
            this.ControlTableLayoutPanel.TabIndex = 1;
            // 
            // ControlLabel
            // 
            this.ControlLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.ControlLabel.AutoSize = true;
            this.ControlLabel.Location = new System.Drawing.Point(24, 4);
            this.ControlLabel.Name = "ControlLabel";
            this.ControlLabel.Size = new System.Drawing.Size(54, 13);
            this.ControlLabel.TabIndex = 1;
            this.ControlLabel.Text = "Name Attr";
            // 
            // UnitLabel
            // 
            this.UnitLabel.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.UnitLabel.AutoSize = true;
            this.UnitLabel.Font = new System.Drawing.Font("Lucida Console", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.UnitLabel.Location = new System.Drawing.Point(397, 5);
            this.UnitLabel.Name = "UnitLabel";
            this.UnitLabel.Size = new System.Drawing.Size(0, 12);
            this.UnitLabel.TabIndex = 2;
            // 
            // DynamicControl_CheckBox_v10
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ControlTableLayoutPanel);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "DynamicControl_CheckBox_v10";
            this.Size = new System.Drawing.Size(400, 22);
            this.ControlTableLayoutPanel.ResumeLayout(false);
            this.ControlTableLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.CheckBox ControlCheckBox;
        private System.Windows.Forms.ToolTip ControlToolTip;
        private System.Windows.Forms.TableLayoutPanel ControlTableLayoutPanel;
        private System.Windows.Forms.Label ControlLabel;
        private System.Windows.Forms.Label UnitLabel;
    }
}
