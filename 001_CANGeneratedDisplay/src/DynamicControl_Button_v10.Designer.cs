namespace CANGeneratedDisplay
{
    partial class DynamicControl_Button_v10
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
            this.ControlButton = new System.Windows.Forms.Button();
            this.ControlToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.SuspendLayout();
            // 
            // ControlButton
            // 
            this.ControlButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
                | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.ControlButton.Location = new System.Drawing.Point(0, 0);
            this.ControlButton.Margin = new System.Windows.Forms.Padding(0);
            this.ControlButton.Name = "ControlButton";
            this.ControlButton.Size = new System.Drawing.Size(375, 92);
            this.ControlButton.TabIndex = 0;
            this.ControlButton.Text = "Name Attr";
            this.ControlButton.UseVisualStyleBackColor = true;
            this.ControlButton.Click += new System.EventHandler(this.ControlButton_Click);
            // 
            // DynamicControl_Button_v10
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ControlButton);
            this.Margin = new System.Windows.Forms.Padding(5);
            this.Name = "DynamicControl_Button_v10";
            this.Size = new System.Drawing.Size(375, 92);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Button ControlButton;
        private System.Windows.Forms.ToolTip ControlToolTip;
    }
}
