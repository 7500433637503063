namespace CanOpenCSharp
{
   partial class ObjectDictionaryViewer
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
      /// Required method for Designer support.
      /// </summary>
      private void InitializeComponent()
      {
         this.ObjectDictionaryTreeView = new System.Windows.Forms.TreeView();
         this.SuspendLayout();
         // 
         // ObjectDictionaryTreeView
         // 
         this.ObjectDictionaryTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
         this.ObjectDictionaryTreeView.HideSelection = false;
         this.ObjectDictionaryTreeView.Location = new System.Drawing.Point(0, 0);
         this.ObjectDictionaryTreeView.Name = "ObjectDictionaryTreeView";
         this.ObjectDictionaryTreeView.Size = new System.Drawing.Size(679, 630);
         this.ObjectDictionaryTreeView.TabIndex = 0;
         // 
         // ObjectDictionaryViewer
         // 
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.Controls.Add(this.ObjectDictionaryTreeView);
         this.Name = "ObjectDictionaryViewer";
         this.Size = new System.Drawing.Size(679, 630);
         this.ResumeLayout(false);
      }

      #endregion

      private System.Windows.Forms.TreeView ObjectDictionaryTreeView;
   }
}
