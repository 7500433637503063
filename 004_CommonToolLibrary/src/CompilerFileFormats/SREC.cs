using CommonToolLibrary.Loggers;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace CommonToolLibrary.CompilerFileFormats
{
    /// <summary>
    /// Provides the necessary elements to read and write Motorola S Record formatted files
    /// </summary>
    /// <remarks>
    /// Flashware Use-Only Configuration:
    ///  1) Supports S<all> -> S9
    ///  2) S5/6 Count vs Actual counts are validate during reading, but are not calculated during write operations
    ///  3) any standalone record count checks need to be redesigned to function with the S5/6 functions.
    /// </remarks>
    public sealed class SREC : ICodex
    {
        #region Member Variables

        /// <summary>
        /// Holds records in file order; Load replaces this collection and Save writes it out in
        /// order, so the order is the order of lines in the output file.
        /// </summary>
        private Collection<SRECRecord> m_fileRecords = new Collection<SRECRecord>();

        #endregion Member Variables

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SREC"/> class.
        /// </summary>
        public SREC()
        {
            EventLogger.Add(() => $"Creating new {nameof(SREC)}()");
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets the S Record contents of the file, coverted to values.
        /// </summary>
        public Collection<SRECRecord> Records
        {
            get { return m_fileRecords; }
            set { m_fileRecords = value; }
        }

        #endregion Properties

        #region ICodex Overrides

        /// <summary>
        /// Loads the specified SREC file.
        /// </summary>
        /// <param name="fileName">The name of the SREC file to load.</param>
        /// <returns>The instance of the CommonErrorCodes that describes the result of the operation.</returns>
        public override CommonErrorCodes Load(string fileName)
        {
            // Every path below returns CommonErrorCodes rather than throwing for a missing file, a
            // bad checksum or a malformed line.
            EventLogger.Add(() => $"Entering {nameof(SREC)}:{nameof(Load)}({fileName})");

            // A missing file returns FileNotFound.
            if (File.Exists(fileName))
            {
                // A fresh collection is assigned rather than cleared, so a collection obtained
                // earlier from Records keeps its old contents.
                m_fileRecords = new Collection<SRECRecord>();

                String strLine = String.Empty;
                byte byteCount = 0;
                byte checkSum = 0;
                int addressLength = 0;
                // The byte count field covers address, data and checksum, so one is subtracted for
                // the checksum byte. Example: S1 count 0x13 (19) minus 2 address bytes minus 1
                // gives 16 data bytes, read as 32 hex characters.
                int checksumLength = 1;

                // A blank, short or non-hex line makes an index, Substring or Parse throw, and the
                // load fails with FileInvalidFormat like any other malformed line.
                try
                {
                    foreach (string line in File.ReadAllLines(fileName))
                    {
                        // Only text before the first space is parsed.
                        strLine = line.Split(' ')[0]; // Clean off any trailing information (invalid SREC files)

                        // The single digit after 'S' is the record type, so only types 0 to 15 can be
                        // read here.
                        byte type = byte.Parse(strLine[1].ToString(), System.Globalization.NumberStyles.HexNumber);
                        SRECRecord record = new SRECRecord();
                        record.Type = type;

                        byteCount = byte.Parse(strLine.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);    // Get the byte count of the record.
                        // The checksum is always taken from the last two characters, so anything
                        // trailing without a space breaks it.
                        checkSum = byte.Parse(strLine.Substring(strLine.Length - 2, 2), System.Globalization.NumberStyles.HexNumber);

                        // Branches ending in continue skip the checksum check entirely; only S1, S2
                        // and S3 records reach it after the switch.
                        switch (type)
                        {
                            case 0:
                                EventLogger.Add("Record type of 0 found; Unsupported per Flashware use.", MsgType.Warning);
                                continue;

                            case 1:
                                addressLength = 2;
                                record.Address = UInt32.Parse(strLine.Substring(4, 4), System.Globalization.NumberStyles.HexNumber);          // Get block starting position
                                // For an S1 line, data starts at character 8: 'S', type, two count
                                // digits, then four address digits.
                                int size1 = byteCount - addressLength - checksumLength;                                       // Total size in bytes - address length - checksum
                                record.Data = ConvertHexStringToByteArray(strLine.Substring(8, size1 * 2));                                        // Convert hex to bytes.
                                m_fileRecords.Add(record);
                                break;

                            case 2:
                                addressLength = 3;
                                record.Address = UInt32.Parse(strLine.Substring(4, 6), System.Globalization.NumberStyles.HexNumber);          // Get block starting position
                                int size2 = byteCount - addressLength - checksumLength;                                       // Total size in bytes - address length - checksum
                                record.Data = ConvertHexStringToByteArray(strLine.Substring(10, size2 * 2));                                        // Convert hex to bytes.
                                m_fileRecords.Add(record);
                                break;

                            case 3:
                                addressLength = 4;
                                record.Address = UInt32.Parse(strLine.Substring(4, 8), System.Globalization.NumberStyles.HexNumber);          // Get block starting position
                                int size3 = byteCount - addressLength - checksumLength;                                       // Total size in bytes - address length - checksum
                                record.Data = ConvertHexStringToByteArray(strLine.Substring(12, size3 * 2));                                        // Convert hex to bytes.
                                m_fileRecords.Add(record);
                                break;

                            case 4:
                                EventLogger.Add("Record type of 4 found; invalid for SREC file format", MsgType.Warning);
                                continue;

                            case 5:
                                // The count is compared with data records kept so far, which excludes
                                // skipped S0 records; a mismatch only warns and loading goes on.
                                if (Int32.Parse(strLine.Substring(4, 4), System.Globalization.NumberStyles.HexNumber) != m_fileRecords.Count)
                                    EventLogger.Add("S5 record found with mismatched count; file corruption possible", MsgType.Warning);

                                continue;

                            case 6:
                                if (Int32.Parse(strLine.Substring(4, 6), System.Globalization.NumberStyles.HexNumber) != m_fileRecords.Count)
                                    EventLogger.Add("S6 record found with mismatched count; file corruption possible", MsgType.Warning);
                                continue;

                            // Termination records end the load at once and return Success without a
                            // checksum check; lines after them are never read.
                            case 7:
                                addressLength = 4;
                                record.Address = UInt32.Parse(strLine.Substring(4, 8), System.Globalization.NumberStyles.HexNumber);          // Get block starting position
                                int size7 = byteCount - addressLength - checksumLength;                                       // Total size in bytes - address length - checksum
                                record.Data = ConvertHexStringToByteArray(strLine.Substring(12, size7 * 2));                                        // Convert hex to bytes.
                                m_fileRecords.Add(record);

                                EventLogger.Add(() => $"Exiting {nameof(SREC)}:{nameof(Load)}({fileName})");
                                return CommonErrorCodes.Success;

                            case 8:
                                addressLength = 3;
                                record.Address = UInt32.Parse(strLine.Substring(4, 6), System.Globalization.NumberStyles.HexNumber);          // Get block starting position
                                int size8 = byteCount - addressLength - checksumLength;                                       // Total size in bytes - address length - checksum
                                record.Data = ConvertHexStringToByteArray(strLine.Substring(10, size8 * 2));                                        // Convert hex to bytes.
                                m_fileRecords.Add(record);

                                EventLogger.Add(() => $"Exiting {nameof(SREC)}:{nameof(Load)}({fileName})");
                                return CommonErrorCodes.Success;

                            case 9:
                                addressLength = 2;
                                record.Address = UInt32.Parse(strLine.Substring(4, 4), System.Globalization.NumberStyles.HexNumber);          // Get block starting position
                                int size9 = byteCount - addressLength - checksumLength;                                       // Total size in bytes - address length - checksum
                                record.Data = ConvertHexStringToByteArray(strLine.Substring(8, size9 * 2));                                         // Convert hex to bytes.
                                m_fileRecords.Add(record);

                                EventLogger.Add(() => $"Exiting {nameof(SREC)}:{nameof(Load)}({fileName})");
                                return CommonErrorCodes.Success;

                            default:
                                EventLogger.Add($"Unknown record type found in {nameof(SREC)}/{nameof(Load)}(). ID = {type}", MsgType.Warning);
                                continue;
                        }

                        if (!record.VerifyCheckSum(checkSum))
                        {
                            EventLogger.Add($"File Format Error: S Record checksum error. Line: {line}", MsgType.Error);
                            EventLogger.Add(() => $"Exiting {nameof(SREC)}:{nameof(Load)}({fileName})");
                            return CommonErrorCodes.FileInvalidFormat;
                        }
                    }
                }
                catch (Exception e) when (e is FormatException || e is ArgumentOutOfRangeException || e is IndexOutOfRangeException || e is OverflowException)
                {
                    EventLogger.Add($"File Format Error: S Record line malformed. {e.Message}", MsgType.Error);
                    EventLogger.Add(() => $"Exiting {nameof(SREC)}:{nameof(Load)}({fileName})");
                    return CommonErrorCodes.FileInvalidFormat;
                }
            }
            else
            {
                EventLogger.Add($"File Format Error: S Record file not found at location: {fileName}", MsgType.Error);
                EventLogger.Add(() => $"Exiting {nameof(SREC)}:{nameof(Load)}({fileName})");
                return CommonErrorCodes.FileNotFound;
            }

            // Reached when the file ends without an S7, S8 or S9 record, even if every data
            // record was valid.
            EventLogger.Add("File Format Error: S Record file corrupt or unreadable.", MsgType.Warning);

            EventLogger.Add(() => $"Exiting {nameof(SREC)}:{nameof(Load)}({fileName})");
            return CommonErrorCodes.FileInvalidFormat;
        }

        /// <summary>
        /// Saves the SREC file to the provided name.
        /// </summary>
        /// <param name="fileName">The name of the file to save it as.</param>
        /// <remarks>
        /// No count verifications are done at this time per flashware standards.
        /// </remarks>
        /// <returns>The instance of the CommonErrorCodes that describes the result of the operation.</returns>
        public override CommonErrorCodes Save(string fileName)
        {
            EventLogger.Add(() => $"Entering {nameof(SREC)}:{nameof(Save)}({fileName})");
            // StreamWriter overwrites any existing file at this path.
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                foreach (SRECRecord record in m_fileRecords)
                {
                    // Type is written as a decimal number, so it yields the right single digit
                    // only for types 0 to 9.
                    writer.Write("S" + record.Type);

                    switch (record.Type)
                    {
                        case 0:
                            // The count is in bytes: address, data and checksum. Example: 4 data
                            // bytes gives 2 + 4 + 1 = 7, written as 07.
                            writer.Write($"{2 + record.Data.Length + 1:X2}");                                                       // Total Length in bytes: Address 2, Data, checksum 1
                            writer.Write($"{0:X4}");
                            Array.ForEach(record.Data, delegate (byte element) { writer.Write($"{element:X2}"); });
                            break;

                        case 1:
                            writer.Write($"{2 + record.Data.Length + 1:X2}");                                                       // Total Length in bytes: Address 2, Data, checksum 1
                            writer.Write($"{record.Address:X4}");
                            Array.ForEach(record.Data, delegate (byte element) { writer.Write($"{element:X2}"); });
                            break;

                        case 2:
                            writer.Write($"{3 + record.Data.Length + 1:X2}");                                                       // Total Length in bytes: Address 3, Data, checksum 1
                            writer.Write($"{record.Address:X6}");
                            Array.ForEach(record.Data, delegate (byte element) { writer.Write($"{element:X2}"); });
                            break;

                        case 3:
                            writer.Write($"{4 + record.Data.Length + 1:X2}");
                            writer.Write($"{record.Address:X8}");                                                                   // Total Length in bytes: Address 4, Data, checksum 1
                            Array.ForEach(record.Data, delegate (byte element) { writer.Write($"{element:X2}"); });
                            break;

                        case 4:
                            EventLogger.Add("Record type of 4 found; invalid for SREC file format", MsgType.Error);
                            throw new FormatException("Record type of 4 found; invalid for SREC file format");

                        case 5:
                            // S5 and S6 write no address field, only the record's Data bytes.
                            writer.Write($"{record.Data.Length * 2 + 1:X2}");                                                       // Total Length, Hex as 2, Data Length as 2(always 0), checksum length
                            Array.ForEach(record.Data, delegate (byte element) { writer.Write($"{element:X2}"); });                 // (always 0)
                            break;

                        case 6:
                            writer.Write($"{record.Data.Length * 2 + 1:X2}");                                                       // Total Length, Hex as 2, Data Length as 2(always 0), checksum length
                            Array.ForEach(record.Data, delegate (byte element) { writer.Write($"{element:X2}"); });                 // (always 0)
                            break;

                        case 7:
                            writer.Write($"{4 + record.Data.Length + 1:X2}");                                                       // Total Length in bytes: Address 4, Data, checksum 1
                            // Termination records write the address only; any Data is counted in
                            // the length but never written.
                            writer.Write($"{record.Address:X8}");
                            break;

                        case 8:
                            writer.Write($"{3 + record.Data.Length + 1:X2}");                                                       // Total Length in bytes: Address 3, Data, checksum 1
                            writer.Write($"{record.Address:X6}");
                            break;

                        case 9:
                            writer.Write($"{2 + record.Data.Length + 1:X2}");                                                       // Total Length in bytes: Address 2, Data, checksum 1
                            writer.Write($"{record.Address:X4}");
                            break;

                        // Unknown types get only the 'S' prefix, type and checksum, which produces
                        // a line Load cannot read back.
                        default:
                            EventLogger.Add($"Unknown record type found in {nameof(SREC)}/{nameof(Save)}(). ID = {record.Type}", MsgType.Warning);
                            break;
                    }

                    // The checksum is recalculated from the record, so it ignores the length value
                    // written above.
                    writer.Write($"{record.CalculateCheckSum():X2}");
                    writer.WriteLine();
                }
            }
            EventLogger.Add(() => $"Exiting {nameof(SREC)}:{nameof(Save)}({fileName})");
            return CommonErrorCodes.Success;
        }

        /// <summary>
        /// Converts the SREC File data into a Data Record partitioning format.
        /// </summary>
        /// <returns>The resultant collection of data records.</returns>
        public override Collection<DataRecord> ToRecords()
        {
            EventLogger.Add(() => $"Entering {nameof(SREC)}:{nameof(ToRecords)}()");

            Collection<DataRecord> RecordCollection = new Collection<DataRecord>();

            byte parallelIndex = 0;
            UInt16 addressOffset = 0;

            foreach (SRECRecord s in m_fileRecords)
            {
                // Only S1, S2 and S3 data records become DataRecords; header, count and
                // termination records are dropped.
                if (s.Type > 0 && s.Type < 4)
                {
                    // Address bits 16 to 23 select the parallel index and the low 16 bits become
                    // the offset; bits 24 to 31 of an S3 address are discarded. Example:
                    // 0x0012ABCD gives index 0x12 and offset 0xABCD.
                    parallelIndex = (byte)(s.Address >> 16);
                    addressOffset = (UInt16)(s.Address);
                    RecordCollection.Add(new DataRecord(parallelIndex, addressOffset, s.Data));
                }
            }

            EventLogger.Add(() => $"Exiting {nameof(SREC)}:{nameof(ToRecords)}()");
            return RecordCollection;
        }

        #endregion ICodex Overrides
    }
}
