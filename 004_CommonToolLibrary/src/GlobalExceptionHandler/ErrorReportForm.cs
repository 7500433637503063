/*
 * Shows an error log string in a read-only, non-wrapping rich text box that fills a resizable tool
 * window centred on its parent.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CommonToolLibrary.GlobalExceptionHandler
{
    class ErrorReportForm : Form
    {
        public ErrorReportForm( string errorLog )
        {
            InitializeComponent();

            // The box exists only after InitializeComponent, so the text must be set after that
            // call.
            ReportRichTextBox.Text = errorLog;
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
        private RichTextBox ReportRichTextBox;

        private void InitializeComponent()
        {
            this.ReportRichTextBox = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // ReportRichTextBox
            // 
            this.ReportRichTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ReportRichTextBox.Location = new System.Drawing.Point(0, 0);
            this.ReportRichTextBox.Name = "ReportRichTextBox";
            this.ReportRichTextBox.ReadOnly = true;
            this.ReportRichTextBox.Size = new System.Drawing.Size(584, 361);
            this.ReportRichTextBox.TabIndex = 0;
            this.ReportRichTextBox.Text = "";
            this.ReportRichTextBox.WordWrap = false;
            // 
            // ErrorReportForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(584, 361);
            this.Controls.Add(this.ReportRichTextBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Name = "ErrorReportForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Report Details";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
