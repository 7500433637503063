using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace CanOpenCSharp
{
    public partial class ObjectDictionaryViewerForm : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button RefreshButton;
        private System.Windows.Forms.Button SearchButton;
        private System.Windows.Forms.TextBox SearchBarTextBox;
        private ObjectDictionaryViewer ODViewer;
        private Button FormOkButton;
        private ToolTip SearchBarToolTip;

        public ObjectDictionaryViewerForm()
        {
            InitializeComponent();
            SearchBarTextBox.SetWatermark("Search...");
        }

        private void SearchBarTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if(e.KeyChar == '\r')
            {
                SearchButton_Click(sender, EventArgs.Empty);
            }
        }

        private void SearchButton_Click(object sender, EventArgs e)
        {
            if(!String.IsNullOrEmpty(SearchBarTextBox.Text))
            {
                // Get the current node
                TreeNode currNode = ODViewer.Viewer.SelectedNode;

                // Get the nodes which match the search text
                TreeNode[] nodes = ODViewer.Viewer.Nodes.Cast<TreeNode>().
                    Where(r => r.Text.ToLower().Contains(SearchBarTextBox.Text.ToLower())).ToArray();
                
                if (nodes.Length > 0)
                {
                    // Collapse all the nodes
                    ODViewer.Viewer.CollapseAll();

                    // If the current index is not null
                    if (currNode != null)
                    {
                        // Get the index of the node
                        int currIndex = currNode.Index;

                        // For each node which we could go to
                        foreach (var node in nodes)
                        {
                            // If we get to a node with a greater index in the array, go to it
                            if (node.Index > currIndex)
                            {
                                ODViewer.Viewer.SelectedNode = node;
                                ODViewer.Viewer.SelectedNode.Expand();
                                return;
                            }
                        }
                    }
                    ODViewer.Viewer.SelectedNode = nodes[0];
                    ODViewer.Viewer.SelectedNode.Expand();
                }
            }
        }

        private void RefreshButton_Click(object sender, EventArgs e)
        {
            // Disable drawing
            ODViewer.Viewer.BeginUpdate();

            // Clear the nodes
            ODViewer.Viewer.Nodes.Clear();

            // Load the database
            ODViewer.LoadDatabase();

            // Enable drawing
            ODViewer.Viewer.EndUpdate();
        }

        private void FormOkButton_Click(object sender, EventArgs e)
        {
            Close();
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

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.SearchBarTextBox = new System.Windows.Forms.TextBox();
            this.RefreshButton = new System.Windows.Forms.Button();
            this.SearchButton = new System.Windows.Forms.Button();
            this.ODViewer = new CanOpenCSharp.ObjectDictionaryViewer();
            this.FormOkButton = new System.Windows.Forms.Button();
            this.SearchBarToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.SuspendLayout();
            // 
            // SearchBarTextBox
            // 
            this.SearchBarTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SearchBarTextBox.Location = new System.Drawing.Point(2, 1);
            this.SearchBarTextBox.Margin = new System.Windows.Forms.Padding(1);
            this.SearchBarTextBox.Name = "SearchBarTextBox";
            this.SearchBarTextBox.Size = new System.Drawing.Size(637, 20);
            this.SearchBarTextBox.TabIndex = 1;
            this.SearchBarTextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.SearchBarTextBox_KeyPress);
            // 
            // RefreshButton
            // 
            this.RefreshButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.RefreshButton.BackgroundImage = global::CanOpenCSharp.Properties.Resources.refresh;
            this.RefreshButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.RefreshButton.Location = new System.Drawing.Point(663, 1);
            this.RefreshButton.Margin = new System.Windows.Forms.Padding(1);
            this.RefreshButton.Name = "RefreshButton";
            this.RefreshButton.Size = new System.Drawing.Size(20, 20);
            this.RefreshButton.TabIndex = 3;
            this.SearchBarToolTip.SetToolTip(this.RefreshButton, "Refresh");
            this.RefreshButton.UseVisualStyleBackColor = true;
            this.RefreshButton.Click += new System.EventHandler(this.RefreshButton_Click);
            // 
            // SearchButton
            // 
            this.SearchButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.SearchButton.BackgroundImage = global::CanOpenCSharp.Properties.Resources.magnifier;
            this.SearchButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.SearchButton.Location = new System.Drawing.Point(641, 1);
            this.SearchButton.Margin = new System.Windows.Forms.Padding(1);
            this.SearchButton.Name = "SearchButton";
            this.SearchButton.Size = new System.Drawing.Size(20, 20);
            this.SearchButton.TabIndex = 2;
            this.SearchBarToolTip.SetToolTip(this.SearchButton, "Search");
            this.SearchButton.UseVisualStyleBackColor = true;
            this.SearchButton.Click += new System.EventHandler(this.SearchButton_Click);
            // 
            // ODViewer
            // 
            this.ODViewer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ODViewer.Location = new System.Drawing.Point(2, 25);
            this.ODViewer.Margin = new System.Windows.Forms.Padding(1);
            this.ODViewer.Name = "ODViewer";
            this.ODViewer.Size = new System.Drawing.Size(681, 497);
            this.ODViewer.TabIndex = 8;
            this.ODViewer.TabStop = false;
            // 
            // FormOkButton
            // 
            this.FormOkButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.FormOkButton.Location = new System.Drawing.Point(608, 524);
            this.FormOkButton.Margin = new System.Windows.Forms.Padding(1);
            this.FormOkButton.Name = "FormOkButton";
            this.FormOkButton.Size = new System.Drawing.Size(75, 23);
            this.FormOkButton.TabIndex = 0;
            this.FormOkButton.Text = "OK";
            this.FormOkButton.UseVisualStyleBackColor = true;
            this.FormOkButton.Click += new System.EventHandler(this.FormOkButton_Click);
            // 
            // ObjectDictionaryViewerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(685, 550);
            this.Controls.Add(this.FormOkButton);
            this.Controls.Add(this.ODViewer);
            this.Controls.Add(this.RefreshButton);
            this.Controls.Add(this.SearchButton);
            this.Controls.Add(this.SearchBarTextBox);
            this.Name = "ObjectDictionaryViewerForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Object Database Viewer";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
