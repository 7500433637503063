/*
 * Runs the object dictionary singleton and its WinForms viewer against small override files
 * written to the temp folder. Override wraps SDO and PDO fragments in one map document, and Entry
 * makes a VAR element with one UNSIGNED16 sub-entry that defaults to 1500. The tests share
 * ObjectDictionary.Instance, so whatever one loads stays for the next. xUnit runs the tests of one
 * class one at a time, so they never load over each other mid-test.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CanOpenCSharp;
using Xunit;

namespace Tests
{
    /// <summary>003's object dictionary, loaded from its embedded map and override files, and its viewer.</summary>
    public class CanOpenCSharpTests
    {
        /// <summary>Writes an override file with these SDO entries, standard and manufacturer-specific, and PDOs.</summary>
        static string Override(string name, string standard = "", string manufacturer = "", string pdo = "")
        {
            // The same name always gives the same path, so a second call overwrites the file; the
            // viewer test relies on this to change what Reset reads.
            var path = Path.Combine(Path.GetTempPath(), name + ".xml");
            File.WriteAllText(path, "<File><Mapping><SDO_Mapping><Standard>" + standard + "</Standard><Manufacturer_Specific>"
                + manufacturer + "</Manufacturer_Specific></SDO_Mapping><PDO_Mapping><Manufacturer_Specific>" + pdo
                + "</Manufacturer_Specific></PDO_Mapping></Mapping></File>");
            return path;
        }

        static string Entry(string index, string name) =>
            $"<Element index=\"{index}\" name=\"{name}\" object_code=\"VAR\" category=\"OPTIONAL\"><SubElement index=\"0x00\" "
            + $"description=\"{name}\" category=\"OPTIONAL\" data_type=\"UNSIGNED16\" access=\"READ_WRITE\" pdo_mapping=\"OPTIONAL\" default_value=\"1500\" /></Element>";

        static TreeNode[] Found(TreeView tree, string start) => tree.Nodes.Cast<TreeNode>().Where(n => n.Text.StartsWith(start)).ToArray();

        [Fact]
        public void AnOpenRangeContainsItsLikeButNotItsClosure()
        {
            var open = new Range<int>(0, 10, Boundary.EXCLUSION);
            Assert.True(open.ContainsRange(new Range<int>(0, 10, Boundary.EXCLUSION)));
            Assert.False(open.ContainsRange(new Range<int>(0, 10)));
        }

        [Fact]
        public void NegativeOddSizedIntegersAreSignExtended()
        {
            // Trace: FE FF FF read little-endian is 0xFFFFFE. Its top bit of 24 is set, so it
            // extends to 0xFFFFFFFE, which is -2; without extension it would be 16777214. The
            // 40-bit case works the same way into a long.
            Assert.Equal(-2, SerializationHelper.Deserialize(new byte[] { 0xFE, 0xFF, 0xFF }, DataType.INTEGER24));
            Assert.Equal(-2L, SerializationHelper.Deserialize(new byte[] { 0xFE, 0xFF, 0xFF, 0xFF, 0xFF }, DataType.INTEGER40));
        }

        [Fact]
        public void ViewerShowsTheDictionarySearchesRefreshesAndCloses()
        {
            var file = Override("viewer", manufacturer: Entry("0x2000", "Pump speed") + Entry("0x2001", "Pump pressure"));
            ObjectDictionary.Instance.LoadMap(file);
            using (var form = new ObjectDictionaryViewerForm())
            {
                form.Show();
                // The string indexer finds only direct children by Name and returns null for any
                // other name, so these controls must sit on the form itself.
                var tree = ((ObjectDictionaryViewer)form.Controls["ODViewer"]).Viewer;
                var search = (Button)form.Controls["SearchButton"];
                // 0x1018 comes from the embedded map, not from the override, so loading a file
                // adds to what is built in.
                Assert.Single(Found(tree, "[0x1018] - Identity object, object code=RECORD"));
                Assert.Equal("[0x4] - Serial number, data type=UNSIGNED32, access=READ, value=", Found(tree, "[0x1018]")[0].Nodes[4].Text);

                // each search goes on to the next entry that matches
                form.Controls["SearchBarTextBox"].Text = "PUMP";
                // PUMP finds entries named Pump, so the search ignores case. Each click selects
                // the next match and expands it.
                search.PerformClick();
                var first = tree.SelectedNode;
                Assert.True(first.IsExpanded);
                search.PerformClick();
                Assert.Equal(new[] { "[0x2000] - Pump speed", "[0x2001] - Pump pressure" },
                    new[] { first, tree.SelectedNode }.Select(n => n.Text.Substring(0, n.Text.IndexOf(','))).OrderBy(t => t));
                Assert.Equal("[0x0] - Pump speed, data type=UNSIGNED16, access=READ_WRITE, value=1500", Found(tree, "[0x2000]")[0].Nodes[0].Text);

                // Refresh shows the dictionary as it is now, each entry once
                Override("viewer", manufacturer: Entry("0x2002", "Valve"));
                // The file on disk now holds only 0x2002, and Reset reads it again. The refreshed
                // tree must show the new entry exactly once and have one node per SDO entry.
                ObjectDictionary.Instance.Reset();
                ((Button)form.Controls["RefreshButton"]).PerformClick();
                Assert.Single(Found(tree, "[0x2002] - Valve"));
                Assert.Equal(ObjectDictionary.Instance.SDO.Count, tree.Nodes.Count);

                ((Button)form.Controls["FormOkButton"]).PerformClick();
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void OverridesApplyInOrderAndResetReadsTheFilesAgain()
        {
            var a = Override("a", standard: Entry("0x1017", "Heartbeat A"), manufacturer: Entry("0x2000", "A"),
                pdo: "<Element name=\"Status\" functionCode=\"PDO1_Tx\"><SubElement mask=\"6\" name=\"Speed\" data_type=\"UNSIGNED16\" default_value=\"1500\" /></Element>");
            var b = Override("b", manufacturer: Entry("0x2000", "B"));
            var od = ObjectDictionary.Instance;

            // missing.xml does not exist and is passed over without an exception. Files apply in
            // order, so b's 0x2000 wins, while 0x1017 still comes from a.
            od.LoadMap(a, Path.Combine(Path.GetTempPath(), "missing.xml"), b);
            Assert.Equal("Heartbeat A", od.SDO[0x1017].Name);
            Assert.Equal("B", od.SDO[0x2000].Name);
            // 1500 is 0x05DC, so DC 05 little-endian. Mask 6 is binary 110, which names byte
            // positions 1 and 2, where the eight-byte frame carries it.
            Assert.Equal(new byte[] { 0, 0xDC, 0x05, 0, 0, 0, 0, 0 }, od.PDO[FunctionCode.PDO1_Tx].Serialize());

            File.Delete(b);
            // Reset reads the same file list again; with b deleted, 0x2000 falls back to a.
            od.Reset();
            Assert.Equal("A", od.SDO[0x2000].Name);

            od.Clear();
            Assert.False(od.SDO.ContainsKey(0x2000));
            Assert.Equal("Producer heartbeat time", od.SDO[0x1017].Name);
            // After Clear only the embedded map is left, and its 0x1018 sub-entry 0 holds 4, the
            // highest sub-index of the identity record.
            Assert.Equal((byte)4, od.SDO[0x1018][0].Data);
        }
    }
}
