/*
 * Holds one record of a binary data file: a page byte, a 16-bit address and a data block.
 * BinaryData.Load fills one record per file entry through the parameterless constructor and the
 * setters. Save writes each record back with Data.Length as its length byte, and ToRecords copies
 * each record into a DataRecord.
 */
using System.Linq;

namespace CommonToolLibrary.CompilerFileFormats
{
    public sealed class BinaryDataRecord
    {
        #region Private Data Members
        private byte m_page;
        private ushort m_address;
        /// <summary>
        /// Starts as an empty array, so a record whose Data is never set saves as a zero length
        /// byte with no payload.
        /// </summary>
        private byte[] m_data = new byte[0];
        #endregion

        #region Constructor(s)
        public BinaryDataRecord()
        {
            Loggers.EventLogger.Add(() => "Creating new BinaryDataRecord()");
        }

        public BinaryDataRecord(byte length, byte page, ushort address, byte[] data)
        {
            // The text, with the address as four hex digits, is built inside the lambda, so it is
            // formed when the logger calls it, not here.
            Loggers.EventLogger.Add(() =>
                string.Format("Creating new BinaryDataRecord(Page:{0}, Address:0x{1:X4}, Data:{2})",
                    page,
                    address,
                    string.Join(",", data)));
            m_page = page;
            m_address = address;
            m_data = data;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets and Sets the Page value
        /// </summary>
        public byte Page
        {
            get
            {
                return m_page;
            }
            set
            {
                m_page = value;
            }
        }
        /// <summary>
        /// Gets and Sets the Address value
        /// </summary>
        public ushort Address
        {
            get
            {
                return m_address;
            }
            set
            {
                m_address = value;
            }
        }
        /// <summary>
        /// Gets and Sets the Data value
        /// </summary>
        public byte[] Data
        {
            get
            {
                return m_data;
            }
            // Keeps the caller's array itself rather than a copy, so later changes to that array
            // show up in this record.
            set
            {
                m_data = value;
            }
        }
        #endregion
    }
}
