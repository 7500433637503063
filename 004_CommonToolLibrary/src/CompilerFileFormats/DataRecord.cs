/*
 * Holds a page, a 16-bit address and a data block apart from any file layout. BinaryData.ToRecords
 * builds one per BinaryDataRecord through the three-argument constructor and passes the same Data
 * array on.
 */
using System.Linq;

namespace CommonToolLibrary.CompilerFileFormats
{
    public sealed class DataRecord
    {
        #region Private Data Members
        private byte m_page;
        private ushort m_address;
        /// <summary>
        /// Defaults to an empty array, so Data is non-null for a record made with the parameterless
        /// constructor.
        /// </summary>
        private byte[] m_data = new byte[0];
        #endregion

        #region Constructor(s)
        public DataRecord()
        {
            Loggers.EventLogger.Add(() => "Creating new DataRecord()");
        }

        public DataRecord(byte page, ushort address, byte[] data)
        {
            // The log shows the page as two hex digits and pads the address to eight, so address
            // 0x1234 prints as 0x00001234.
            Loggers.EventLogger.Add(() =>
                string.Format("Creating new DataRecord(Page:{0:X2}, Address:0x{1:X8}, Data:{2})",
                    page,
                    address,
                    string.Join(",", data)));
            m_page = page;
            m_address = address;
            // Stores the passed array by reference, so this record and its source BinaryDataRecord
            // share one buffer.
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
            set
            {
                m_data = value;
            }
        }
        #endregion
    }
}
