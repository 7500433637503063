/*
 * Checks that the compiler-output readers can load Intel HEX, Motorola S-record and a
 * length-prefixed binary format, and write them back unchanged. Each test writes an input file
 * into a temporary directory of its own, opens it with ICodex.CreateInterface and compares the
 * records from ToRecords with the expected page, address and data. It then saves the records to a
 * second file and compares the result with the input. A final theory feeds malformed, truncated or
 * missing files and expects one specific error code for each.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CommonToolLibrary;
using CommonToolLibrary.CompilerFileFormats;
using Xunit;

namespace Tests
{
    public class CompilerFileFormatsTests : IDisposable
    {
        /// <summary>
        /// This is the four data bytes carried by every single-record text test, so one assertion
        /// helper serves both the HEX and the S-record rows.
        /// </summary>
        private static readonly byte[] Payload = { 0xDE, 0xAD, 0xBE, 0xEF };
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own directory and
        /// parallel runs never share files.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "codex_" + Guid.NewGuid().ToString("N"));

        public CompilerFileFormatsTests() { Directory.CreateDirectory(m_dir); }

        /// <summary>
        /// The delete is recursive, so it also removes the files each test wrote.
        /// </summary>
        public void Dispose() { Directory.Delete(m_dir, true); }

        private string PathOf(string name) { return Path.Combine(m_dir, name); }

        private static void AssertSingleRecord(ICodex codex, byte page, ushort address, byte[] data)
        {
            // Assert.Single fails on zero records as well as on two or more, so a reader that
            // splits or duplicates the payload is caught here.
            DataRecord record = Assert.Single(codex.ToRecords());
            Assert.Equal(page, record.Page);
            Assert.Equal(address, record.Address);
            Assert.Equal(data, record.Data);
        }

        // Intel HEX: the extended linear (04) and extended segment (02) records rebase the
        // data record; saving must write the original 16-bit offset back.
        [Theory]
        [InlineData(":020000040001F9", ":04200000DEADBEEFA4", 1, 0x2000)]   // 0x00010000 + 0x2000
        [InlineData(":020000021200EA", ":04010000DEADBEEFC3", 1, 0x2100)]   // 0x1200 * 16 + 0x0100
        public void Hex_LoadThenSave_RebasesAndRoundTrips(string baseLine, string dataLine, byte page, int address)
        {
            // The end-of-file record is needed because a data record after it, or a missing
            // terminator, is rejected in the theory further down.
            string[] lines = { baseLine, dataLine, ":00000001FF" };
            string source = PathOf("in.hex");
            File.WriteAllLines(source, lines);

            Assert.Equal(CommonErrorCodes.Success, ICodex.CreateInterface(source, out ICodex codex));
            // The .bin row in the rejection theory refuses valid S-record content, so the file
            // extension takes part in choosing the reader.
            Assert.IsType<HEX>(codex);
            AssertSingleRecord(codex, page, (ushort)address, Payload);

            string target = PathOf("out.hex");
            Assert.Equal(CommonErrorCodes.Success, codex.Save(target));
            // The base record must come back unchanged too, so Save has to rebuild it from the
            // page and the full address.
            Assert.Equal(lines, File.ReadAllLines(target));
        }

        // Motorola S-records, one row per address width (S19, S28, S37). The S0 header is not
        // kept by Load, so the program puts one back before saving.
        [Theory]
        [InlineData("in.s19", "S1071000DEADBEEFB0", "S9031000EC", 0, 0x1000)]
        [InlineData("in.s28", "S208012000DEADBEEF9E", "S804012000DA", 1, 0x2000)]
        [InlineData("in.s37", "S30900024000DEADBEEF7C", "S70500024000B8", 2, 0x4000)]
        public void Srec_LoadThenSave_RoundTrips(string name, string dataLine, string endLine, byte page, int address)
        {
            const string header = "S00600004844521B";   // S0 "HDR"
            string source = PathOf(name);
            // The S5 count record is read but does not appear in the expected output at the end of
            // this test.
            File.WriteAllLines(source, new[] { header, dataLine, "S5030001FB", endLine });

            Assert.Equal(CommonErrorCodes.Success, ICodex.CreateInterface(source, out ICodex codex));
            Assert.IsType<SREC>(codex);
            // The page column shows how each address is split: everything above the low 16 bits
            // becomes the page.
            AssertSingleRecord(codex, page, (ushort)address, Payload);

            ((SREC)codex).Records.Insert(0, new SRECRecord(0, 0, Encoding.ASCII.GetBytes("HDR")));
            string target = PathOf("out" + Path.GetExtension(name));
            Assert.Equal(CommonErrorCodes.Success, codex.Save(target));
            Assert.Equal(new[] { header, dataLine, endLine }, File.ReadAllLines(target));
        }

        // Binary: length, page, little-endian address, then data, record after record.
        [Fact]
        public void Binary_LoadThenSave_RoundTrips()
        {
            // The first seven bytes form the first record: length 3, page 1, address bytes 00 80
            // (0x8000), then AA BB CC. The next six bytes are length 2, page 0, address 0x1234,
            // then 01 02.
            byte[] bytes = { 0x03, 0x01, 0x00, 0x80, 0xAA, 0xBB, 0xCC, 0x02, 0x00, 0x34, 0x12, 0x01, 0x02 };
            string source = PathOf("in.trk");
            File.WriteAllBytes(source, bytes);

            Assert.Equal(CommonErrorCodes.Success, ICodex.CreateInterface(source, out ICodex codex));
            var records = codex.ToRecords();
            Assert.Equal(new[] { "1:8000:AA-BB-CC", "0:1234:01-02" },
                records.Select(r => string.Format("{0}:{1:X4}:{2}", r.Page, r.Address, BitConverter.ToString(r.Data))));

            // A save that fails keeps the records for the next try.
            Assert.Equal(CommonErrorCodes.InternalError, codex.Save(PathOf(Path.Combine("missing", "out.trk"))));
            string target = PathOf("out.trk");
            Assert.Equal(CommonErrorCodes.Success, codex.Save(target));
            Assert.Equal(bytes, File.ReadAllBytes(target));
        }

        // Each row reaches a different rejection branch; a null content means no file is written.
        [Theory]
        [InlineData("image.bin", "S9030000FC", CommonErrorCodes.FileTypeUnsupported)]
        [InlineData("missing.hex", null, CommonErrorCodes.FileNotFound)]
        [InlineData("missing.s19", null, CommonErrorCodes.FileNotFound)]
        [InlineData("missing.trk", null, CommonErrorCodes.FileNotFound)]
        [InlineData("badsum.hex", ":04200000DEADBEEFA5\n:00000001FF", CommonErrorCodes.FileInvalidFormat)]
        [InlineData("afterend.hex", ":00000001FF\n:04200000DEADBEEFA4", CommonErrorCodes.FileInvalidFormat)]
        [InlineData("badsum.s19", "S1071000DEADBEEFB1\nS9031000EC", CommonErrorCodes.FileInvalidFormat)]
        [InlineData("blank.hex", ":04200000DEADBEEFA4\n\n:00000001FF", CommonErrorCodes.FileInvalidFormat)]
        [InlineData("blank.s19", "S1071000DEADBEEFB0\n\nS9031000EC", CommonErrorCodes.FileInvalidFormat)]
        [InlineData("noend.s19", "S1071000DEADBEEFB0", CommonErrorCodes.FileInvalidFormat)]
        [InlineData("short.trk", "\u0003\u0001", CommonErrorCodes.InternalError)]
        public void CreateInterface_RejectsBadInput(string name, string content, CommonErrorCodes expected)
        {
            string path = PathOf(name);
            if (content != null)
            {
                File.WriteAllText(path, content);
            }
            // The codex out value is left unchecked, because only the returned code marks the
            // rejection.
            Assert.Equal(expected, ICodex.CreateInterface(path, out ICodex codex));
        }
    }
}
