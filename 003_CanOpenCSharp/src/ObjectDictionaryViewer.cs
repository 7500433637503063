/*
 * Fills a tree with the shared object dictionary when the control is built. Each SDO index becomes
 * a top-level node, and each of its sub-elements becomes a child node showing data type, access
 * and value.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace CanOpenCSharp
{
   public partial class ObjectDictionaryViewer : UserControl
   {
      #region Varibales
      /// <summary>
      /// The dictionary starts empty until LoadMap runs, so the tree shows only what was loaded
      /// beforehand.
      /// </summary>
      private ObjectDictionary m_objectDictionary = ObjectDictionary.Instance;
      #endregion
      public ObjectDictionaryViewer()
      {
         InitializeComponent();
         LoadDatabase();
      }

      #region Accessors
      public TreeView Viewer
      {
         get { return this.ObjectDictionaryTreeView; }
      }
      #endregion
      #region Operations
      /// <summary>
      /// Existing nodes are kept, so each call appends a full set.
      /// </summary>
      public void LoadDatabase()
      {
         foreach(var dbElement in m_objectDictionary.SDO)
         {
            var parent = dbElement.Value;
            // Indexes print as uppercase hex without padding, so key 4096 shows as "[0x1000]".
            var parentTreenode = new TreeNode(String.Format("[0x{0}] - {1}, object code={2}, category={3}", dbElement.Key.ToString("X"), parent.Name, parent.ObjectCode, parent.Category));
            ObjectDictionaryTreeView.Nodes.Add(parentTreenode);
            foreach(var dbSubElement in dbElement.Value.SubElements)
            {
               var child = dbSubElement.Value;
               var childTreenode = new TreeNode(String.Format("[0x{0}] - {1}, data type={2}, access={3}, value={4}", dbSubElement.Key.ToString("X"), child.Name, child.DataType, child.Access, child.Data));
               parentTreenode.Nodes.Add(childTreenode);
            }
         }
      }
      #endregion
   }
}
