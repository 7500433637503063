/*
 * Loads Intel HEX text into a list of HEXRecord objects, writes that list back out as HEX text,
 * and turns its data records into DataRecord entries. Load reads each line by fixed character
 * offsets and keeps the latest type 2 and type 4 bases. It checks each record's checksum and
 * stores data record addresses with both bases added. Save walks the list in order, rebuilds the
 * same bases from the stored type 2 and type 4 records, and subtracts them again. Records is the
 * shared state: Load replaces it, and Save and ToRecords only read it, so they need Load or a set
 * of Records first.
 */
using CommonToolLibrary.Loggers;
using System;
using System.Collections.ObjectModel;
using System.IO;

namespace CommonToolLibrary.CompilerFileFormats
{
    /// <summary>
    /// This class is used to Load and save Intel HEX files. See documentation for more information
    /// on the HEX File Format.
    /// </summary>
    public sealed class HEX : ICodex
    {
        /// <summary>
        /// Parsed records in file order; Load swaps in a new collection on each call.
        /// </summary>
        private Collection<HEXRecord> m_fileRecords = new Collection<HEXRecord>();

        public HEX()
        {
            EventLogger.Add(() => "Creating new HEX()", MsgType.detail);
        }

        /// <summary>
        /// Hands out the collection itself, so changes a caller makes to it are seen by Save and
        /// ToRecords.
        /// </summary>
        public Collection<HEXRecord> Records
        {
            get
            {
                return m_fileRecords;
            }

            set
            {
                m_fileRecords = value;
            }
        }

        public override CommonErrorCodes Load(string fileName)
        {
            EventLogger.Add(() => string.Format("Entering HEX:Load({0})", fileName), MsgType.detail);
            //
            // Validate the file exists
            //
            if (File.Exists(fileName))
            {
                bool hasEndOfFileRecord = false;
                // Byte base from the latest type 2 record, its 16-bit value times 16; for example
                // 0x1000 gives 0x10000. It stays in force until the next type 2 record, even after
                // a type 4 record.
                UInt32 extendedSegmentAddress = 0;
                // Base from the latest type 4 record, its 16-bit value shifted left 16; for
                // example 0x0800 gives 0x08000000.
                UInt32 extendedLinearAddress = 0;
                // Replaced before parsing, so a load that fails midway leaves only the records
                // accepted before the bad line.
                m_fileRecords = new Collection<HEXRecord>();
                //
                // Read the entire file
                //
                // A blank, short or non-hex line makes Substring or Parse throw, and the load
                // fails with FileInvalidFormat like any other malformed line.
                try
                {
                    // Any line after the type 1 record, including a blank one, fails the whole
                    // load.
                    foreach (string line in File.ReadAllLines(fileName))
                    {
                        //
                        // There can be no more data after the FEOF record
                        //
                        if (hasEndOfFileRecord)
                        {
                            EventLogger.Add("File Format Error: HEX EOF reached while more data available.", MsgType.error);
                            EventLogger.Add(() => string.Format("Exiting HEX:Load({0})", fileName), MsgType.detail);
                            return CommonErrorCodes.FileInvalidFormat;
                        }
                        // Every line must start with a colon and carry the type at character offsets 7
                        // and 8.
                        HEXRecord parsedRecord = new HEXRecord();
                        //
                        // Get the record type
                        //
                        parsedRecord.Type = byte.Parse(line.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);
                        // Fields sit at fixed offsets: length in characters 1-2, address in 3-6,
                        // type in 7-8, data from 9, and the checksum after the data. For example,
                        // a length of 0x10 means 32 data characters at 9-40, with the checksum at
                        // 41-42.
                        switch (parsedRecord.Type)
                        {
                            case 0:
                                //
                                // Record data elements
                                //
                                parsedRecord.Length = byte.Parse(line.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
                                parsedRecord.Address = ushort.Parse(line.Substring(3, 4), System.Globalization.NumberStyles.HexNumber);
                                parsedRecord.Data = ConvertHexStringToByteArray(line.Substring(9, (parsedRecord.Length * 2)));
                                break;

                            case 1:
                                //
                                // Record data elements
                                //
                                parsedRecord.Length = byte.Parse(line.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
                                parsedRecord.Address = ushort.Parse(line.Substring(3, 4), System.Globalization.NumberStyles.HexNumber);

                                // Only flags the end; the next loop pass rejects any further line
                                // before it is parsed.
                                hasEndOfFileRecord = true;
                                parsedRecord.Data = new byte[0];
                                break;

                            case 2:
                                //
                                // Record data elements
                                //
                                parsedRecord.Length = byte.Parse(line.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
                                parsedRecord.Address = ushort.Parse(line.Substring(3, 4), System.Globalization.NumberStyles.HexNumber);

                                // The whole data field is parsed as one ushort, so more than 2
                                // data bytes overflows and ends in FileInvalidFormat. The bytes
                                // are also kept in Data so that Save can rebuild this base.
                                extendedSegmentAddress = (UInt32)(ushort.Parse(line.Substring(9, (parsedRecord.Length * 2)), System.Globalization.NumberStyles.HexNumber) * 16);
                                parsedRecord.Data = ConvertHexStringToByteArray(line.Substring(9, (parsedRecord.Length * 2)));
                                break;

                            case 3:
                                //
                                // File record format not supported at present.
                                //
                                EventLogger.Add(string.Format("File Format Error: Record type 3 not supported. Record ignored. Line: {0}", line), MsgType.warning);
                                // Skipped records never reach the checksum check or the
                                // collection, so Save does not write them back.
                                continue;

                            case 4:
                                //
                                // Record data elements
                                //
                                parsedRecord.Length = byte.Parse(line.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
                                parsedRecord.Address = ushort.Parse(line.Substring(3, 4), System.Globalization.NumberStyles.HexNumber);

                                // Parsed before the checksum check, so a type 4 record that later
                                // fails its checksum has still set the base, but the load then
                                // stops.
                                extendedLinearAddress = (UInt32)ushort.Parse(line.Substring(9, (parsedRecord.Length * 2)), System.Globalization.NumberStyles.HexNumber) << 16;
                                parsedRecord.Data = ConvertHexStringToByteArray(line.Substring(9, (parsedRecord.Length * 2)));
                                break;

                            case 5:
                                //
                                // File record format not supported at present.
                                //
                                EventLogger.Add(string.Format("File Format Error: Record type 5 not supported. Record ignored. Line: {0}", line), MsgType.warning);
                                continue;

                            default:
                                // Unknown types are dropped the same way as types 3 and 5, with a
                                // warning only.
                                EventLogger.Add(string.Format("File Format Error: HEX record type not recognized. Line: {0}", line), MsgType.warning);
                                continue;
                        }
                        //
                        // Determine the Spot checksum
                        //
                        parsedRecord.Checksum = byte.Parse(line.Substring(9 + (parsedRecord.Length * 2), 2), System.Globalization.NumberStyles.HexNumber);
                        //
                        // Calculate the checksum
                        //
                        if (!parsedRecord.VerifyCheckSum())
                        {
                            EventLogger.Add(string.Format("File Format Error: HEX checksum error. Line: {0}", line), MsgType.critical);
                            EventLogger.Add(() => string.Format("Exiting HEX:Load({0})", fileName), MsgType.detail);
                            return CommonErrorCodes.FileInvalidFormat;
                        }
                        // Rebasing has to come after VerifyCheckSum, which sums Address >> 8 and
                        // Address & 0xFF. With the base bits added, that sum would change. For
                        // example, 0x0100 under a type 4 value of 0x0800 is stored as 0x08000100.
                        if (parsedRecord.Type == 0)
                        {
                            parsedRecord.Address += extendedLinearAddress + extendedSegmentAddress;
                        }
                        // Only records whose checksum sums to zero reach the collection.
                        m_fileRecords.Add(parsedRecord);
                    }
                }
                catch (Exception e) when (e is FormatException || e is ArgumentOutOfRangeException || e is OverflowException)
                {
                    EventLogger.Add(string.Format("File Format Error: HEX line malformed. {0}", e.Message), MsgType.error);
                    EventLogger.Add(() => string.Format("Exiting HEX:Load({0})", fileName), MsgType.detail);
                    return CommonErrorCodes.FileInvalidFormat;
                }
                // Returns Success even if no type 1 record was found.
                return CommonErrorCodes.Success;
            }
            EventLogger.Add(string.Format("File Format Error: HEX file not found at location: {0}", fileName), MsgType.error);
            EventLogger.Add(() => string.Format("Exiting HEX:Load({0})", fileName), MsgType.detail);
            return CommonErrorCodes.FileNotFound;
        }

        public override CommonErrorCodes Save(string fileName)
        {
            EventLogger.Add(() => string.Format("Entering HEX:Save({0})", fileName), MsgType.detail);
            // The file is created or overwritten. Each record is written with its stored Length,
            // Address, Data and Checksum; only data record addresses are rebased back below.
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                // Rebuilt while writing, so each type 2 or type 4 record must come before the data
                // records it covers, as it does after Load.
                UInt32 extendedSegmentAddress = 0;
                UInt32 extendedLinearAddress = 0;
                foreach (HEXRecord record in m_fileRecords)
                {
                    // Rebuilds the big-endian 16-bit value that Load parsed from the first two
                    // data bytes. Type 2 and type 4 records need at least two data bytes here.
                    if (record.Type == 2)
                        extendedSegmentAddress = (UInt32)((record.Data[0] << 8 | record.Data[1]) * 16);
                    if (record.Type == 4)
                        extendedLinearAddress = (UInt32)(record.Data[0] << 8 | record.Data[1]) << 16;
                    writer.Write(":");
                    writer.Write(string.Format("{0:X2}", record.Length));
                    // Load added the type 2 and type 4 bases to data record addresses; taking them
                    // off again writes the 16-bit offset the checksum was made for.
                    writer.Write(string.Format("{0:X4}", record.Type == 0 ? record.Address - extendedLinearAddress - extendedSegmentAddress : record.Address));
                    writer.Write(string.Format("{0:X2}", record.Type));

                    // Each data byte is written as two uppercase hex digits. The stored Checksum
                    // is written unchanged, not recomputed, so a caller who edits Address or Data
                    // must also update Checksum.
                    Array.ForEach<byte>(record.Data, element => writer.Write(string.Format("{0:X2}", element)));
                    //
                    // Write the checksum
                    //
                    writer.Write(string.Format("{0:X2}", record.Checksum));

                    //
                    // End the record
                    //
                    writer.WriteLine();
                }
            }
            // Returns Success once all records are written; StreamWriter failures are not caught
            // here and reach the caller.
            EventLogger.Add(() => string.Format("Exiting HEX:Save({0})", fileName), MsgType.detail);
            return CommonErrorCodes.Success;
        }

        public override Collection<DataRecord> ToRecords()
        {
            EventLogger.Add(() => string.Format("Entering HEX:ToRecords()"), MsgType.detail);
            // Only type 0 records are turned into entries; the address record types only shift
            // addresses and are already folded in.
            Collection<DataRecord> records = new Collection<DataRecord>();
            byte upperByte = 0;
            UInt16 lowerBytes = 0;
            foreach (HEXRecord record in m_fileRecords)
            {
                //
                // Only data records are interesting
                //
                if (record.Type == 0)
                {
                    // Splits the rebased address into bits 16-23 and bits 0-15. The cast drops any
                    // bits above 23. For example, segment base 0x10000 plus offset 0x0100 gives
                    // 0x10100, so the upper byte is 0x01 and the lower part is 0x0100.
                    upperByte = (byte)(record.Address >> 16);
                    lowerBytes = (UInt16)record.Address;
                    records.Add(new DataRecord(upperByte, lowerBytes, record.Data));
                }
            }
            EventLogger.Add(() => string.Format("Exiting HEX:ToRecords()"), MsgType.detail);
            return records;
        }
    }
}
