/*
 * Shows a fixed-size modal dialog whose two text boxes are read back through AdditionalEmail and
 * AdditionalInfo after it closes. The error log passed to the constructor is only kept, and is
 * shown when Details opens a second dialog on top of this one.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace CommonToolLibrary.GlobalExceptionHandler
{
    /// <summary>
    /// Asks the user for an e-mail address and a description of what happened before the error
    /// package is sent; Details shows the error log in an <see cref="ErrorReportForm"/>.
    /// </summary>
    class ExceptionFormAdv : Form
    {
        private readonly string m_errorLog;

        public ExceptionFormAdv( string errorLog )
        {
            InitializeComponent();
            m_errorLog = errorLog;
        }

        public string AdditionalEmail
        {
            get { return EmailTextBox.Text; }
        }

        public string AdditionalInfo
        {
            get { return InfoTextBox.Text; }
        }

        private void DetailsButton_Click(object sender, EventArgs e)
        {
            // The report dialog is owned by this form and disposed as soon as it closes.
            using (ErrorReportForm report = new ErrorReportForm(m_errorLog))
            {
                report.ShowDialog(this);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private IContainer components;
        private Label MessageLabel;
        private Label EmailLabel;
        private TextBox EmailTextBox;
        private Label InfoLabel;
        private TextBox InfoTextBox;
        private Button DetailsButton;
        /// <summary>
        /// Send closes the dialog with DialogResult.OK and "Don't add" with Cancel;
        /// InitializeComponent also maps Enter and Escape to these two buttons.
        /// </summary>
        private Button SendButton;
        private Button CancelButton1;

        private void InitializeComponent()
        {
            this.MessageLabel = new System.Windows.Forms.Label();
            this.EmailLabel = new System.Windows.Forms.Label();
            this.EmailTextBox = new System.Windows.Forms.TextBox();
            this.InfoLabel = new System.Windows.Forms.Label();
            this.InfoTextBox = new System.Windows.Forms.TextBox();
            this.DetailsButton = new System.Windows.Forms.Button();
            this.SendButton = new System.Windows.Forms.Button();
            this.CancelButton1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // MessageLabel
            // 
            this.MessageLabel.Location = new System.Drawing.Point(12, 9);
            this.MessageLabel.Name = "MessageLabel";
            this.MessageLabel.Size = new System.Drawing.Size(410, 30);
            this.MessageLabel.Text = "The application has encountered an error and must close. An error report will be sent.";
            // 
            // EmailLabel
            // 
            this.EmailLabel.Location = new System.Drawing.Point(12, 45);
            this.EmailLabel.Name = "EmailLabel";
            this.EmailLabel.Size = new System.Drawing.Size(410, 15);
            this.EmailLabel.Text = "Your e-mail address (optional):";
            // 
            // EmailTextBox
            // 
            this.EmailTextBox.Location = new System.Drawing.Point(12, 63);
            this.EmailTextBox.Name = "EmailTextBox";
            this.EmailTextBox.Size = new System.Drawing.Size(410, 20);
            this.EmailTextBox.TabIndex = 0;
            // 
            // InfoLabel
            // 
            this.InfoLabel.Location = new System.Drawing.Point(12, 92);
            this.InfoLabel.Name = "InfoLabel";
            this.InfoLabel.Size = new System.Drawing.Size(410, 15);
            this.InfoLabel.Text = "What were you doing when the error occurred?";
            // 
            // InfoTextBox
            // 
            this.InfoTextBox.Location = new System.Drawing.Point(12, 110);
            this.InfoTextBox.Multiline = true;
            this.InfoTextBox.Name = "InfoTextBox";
            this.InfoTextBox.Size = new System.Drawing.Size(410, 100);
            this.InfoTextBox.TabIndex = 1;
            // 
            // DetailsButton
            // 
            this.DetailsButton.Location = new System.Drawing.Point(12, 220);
            this.DetailsButton.Name = "DetailsButton";
            this.DetailsButton.Size = new System.Drawing.Size(90, 23);
            this.DetailsButton.TabIndex = 2;
            this.DetailsButton.Text = "Details...";
            this.DetailsButton.Click += new System.EventHandler(this.DetailsButton_Click);
            // 
            // SendButton
            // 
            this.SendButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.SendButton.Location = new System.Drawing.Point(256, 220);
            this.SendButton.Name = "SendButton";
            this.SendButton.Size = new System.Drawing.Size(80, 23);
            this.SendButton.TabIndex = 3;
            this.SendButton.Text = "Send";
            // 
            // CancelButton1
            // 
            this.CancelButton1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelButton1.Location = new System.Drawing.Point(342, 220);
            this.CancelButton1.Name = "CancelButton1";
            this.CancelButton1.Size = new System.Drawing.Size(80, 23);
            this.CancelButton1.TabIndex = 4;
            this.CancelButton1.Text = "Don't add";
            // 
            // ExceptionFormAdv
            // 
            this.AcceptButton = this.SendButton;
            this.CancelButton = this.CancelButton1;
            this.ClientSize = new System.Drawing.Size(434, 255);
            this.Controls.Add(this.MessageLabel);
            this.Controls.Add(this.EmailLabel);
            this.Controls.Add(this.EmailTextBox);
            this.Controls.Add(this.InfoLabel);
            this.Controls.Add(this.InfoTextBox);
            this.Controls.Add(this.DetailsButton);
            this.Controls.Add(this.SendButton);
            this.Controls.Add(this.CancelButton1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ExceptionFormAdv";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Application Error";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
