using System;
using System.Collections.ObjectModel;
using System.IO;

namespace CommonToolLibrary.CompilerFileFormats
{
    /// <summary>
    /// A file is a sequence of records, each made of a length byte, a page byte, a little-endian
    /// 16-bit address, then length data bytes. For example, 03 01 00 80 AA BB CC gives page 1,
    /// address 0x8000 and data AA BB CC.
    /// </summary>
    public sealed class BinaryData : ICodex
    {
        #region Private Data Members
        /// <summary>
        /// Load appends to this collection, so loading twice keeps the records from both files.
        /// </summary>
        private Collection<BinaryDataRecord> m_fileRecords = new Collection<BinaryDataRecord>();
        #endregion

        #region Constructor(s)
        public BinaryData()
        {
            Loggers.EventLogger.Add(() => "Creating new BinaryData()");
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Collection of binary records
        /// </summary>
        public Collection<BinaryDataRecord> Records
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
        #endregion

        #region ICodex Overrides
        /// <summary>
        /// Loads a Binary (BIN) Data File
        /// </summary>
        /// <param name="fileName">Name of the stream file to load</param>
        /// <returns>CommonErrorCodes</returns>
        public override CommonErrorCodes Load(string fileName)
        {
            //    Report Entering Load BIN Data File
            Loggers.EventLogger.Add(() => string.Format("Entering BinaryData:Load({0})", fileName));

            //    If the file doesn't exist
            if (!File.Exists(fileName))
            {
                //    Report File Not Found
                Loggers.EventLogger.Add(string.Format("Binary file not found at {0}", fileName), Loggers.MsgType.Warn);

                //    Return File Not Found
                return CommonErrorCodes.FileNotFound;
            }

            // A file that ends inside a record header throws EndOfStreamException, and the catch
            // then clears every record, including ones held before this load. A short data field
            // is returned shorter without throwing.
            try
            {
                // A single length byte limits each record to 255 data bytes.
                byte length = 0;
                //    Open the BIN Data File for reading in binary mode
                using (BinaryReader file = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    //    While the BIN Data File has not reached the end
                    while (file.BaseStream.Position != file.BaseStream.Length)
                    {
                        //    Create a New Binary Data Record
                        BinaryDataRecord record = new BinaryDataRecord();

                        //    Get the Data Length
                        length = file.ReadByte();

                        //    Get the Page 
                        record.Page = file.ReadByte();

                        //    Get the Address
                        record.Address = file.ReadUInt16();

                        //    Get the Data
                        record.Data = file.ReadBytes(length);

                        //    Add It To the Data Record Collection
                        m_fileRecords.Add(record);
                    }
                }
            }
            catch (Exception e)
            {
                //    Log the Exception
                Loggers.EventLogger.Add(string.Format("Exception caught: {0}", e), Loggers.MsgType.Error);

                //    Clear the BIN Data File Records
                m_fileRecords.Clear();

                //    Report Leaving Load BIN Data File
                Loggers.EventLogger.Add(() => string.Format("Exiting BinaryData:Load({0})", fileName));

                //    Return Internal Error
                return CommonErrorCodes.InternalError;
            }

            //    Report Leaving Load BIN Data File
            Loggers.EventLogger.Add(() => string.Format("Exiting BinaryData:Load({0})", fileName));

            //    Return Success
            return CommonErrorCodes.Success;
        }

        /// <summary>
        /// Saves a Binary Data File
        /// </summary>
        /// <param name="fileName">Name of the file to be saved</param>
        /// <returns>CommonErrorCodes</returns>
        public override CommonErrorCodes Save(string fileName)
        {
            //    Report Entering Save Binary File
            Loggers.EventLogger.Add(() => string.Format("Entering BinaryData:Save({0})", fileName));

            // Each record's Data must be non-null and at most 255 bytes long for the written
            // length byte to match it. On any failure the partly written file is deleted and the
            // records are kept, so the save can be tried again.
            try
            {
                //    Open the Binary (BIN) File for writing in binary mode.
                using (BinaryWriter file = new BinaryWriter(File.Open(fileName, FileMode.Create)))
                {
                    //    For Each Data Record
                    foreach (BinaryDataRecord record in m_fileRecords)
                    {
                        //    Write Data Length
                        file.Write((byte)record.Data.Length);

                        //    Write Data Page
                        file.Write(record.Page);

                        //    Write Data Address
                        file.Write(record.Address);

                        //    Write Data
                        file.Write(record.Data);
                    }
                }
            }
            catch (Exception e)
            {
                //    Log the exception
                Loggers.EventLogger.Add(string.Format("Exception caught: {0}", e), Loggers.MsgType.Error);

                //    Delete the file because it is corrupted
                try
                {
                    File.Delete(fileName);
                }
                catch (Exception deleteException)
                {
                    Loggers.EventLogger.Add(string.Format("Exception caught: {0}", deleteException), Loggers.MsgType.Error);
                }

                //    Return Internal Error
                return CommonErrorCodes.InternalError;
            }

            //    Report Leaving Save Binary File
            Loggers.EventLogger.Add(() => string.Format("Exiting BinaryData:Save({0})", fileName));

            //    Return Success
            return CommonErrorCodes.Success;
        }

        /// <summary>
        /// Returns a collection of data records 
        /// </summary>
        /// <returns>Collection of DataRecord</returns>
        public override Collection<DataRecord> ToRecords()
        {
            // Report Entering To Data Records
            Loggers.EventLogger.Add(() => "Entering BinaryData:ToRecords()");

            // Create The Data Record To Return
            Collection<DataRecord> records = new Collection<DataRecord>();

            // For Each Block In The File Create A Data Record
            foreach (BinaryDataRecord block in m_fileRecords)
            {
                // The new DataRecord shares the same Data array, so changes through either record
                // are seen by both.
                records.Add(new DataRecord(block.Page, block.Address, block.Data));
            }

            // Report Leaving To Data Records
            Loggers.EventLogger.Add(() => "Exiting BinaryData:ToRecords()");

            // Return The Data Records Created From The Binary File
            return records;
        }
        #endregion
    }
}
