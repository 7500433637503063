using CommonToolLibrary.Loggers;
using System;
using System.Linq;

namespace CommonToolLibrary.CompilerFileFormats
{
    /// <summary>
    /// Contains the SREC File Record Data
    /// </summary>
    public sealed class SRECRecord
    {
        #region Member Variables

        private byte m_type;
        private UInt32 m_address;
        /// <summary>
        /// Starts as an empty array so checksum and save work on a record whose data was never set.
        /// </summary>
        private byte[] m_data = new byte[0];

        #endregion Member Variables

        #region Constructors

        /// <summary>
        /// Internal so only this assembly builds records field by field while loading.
        /// </summary>
        internal SRECRecord()
        {
            EventLogger.Add(() => $"Creating new {nameof(SRECRecord)}()");
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SRECRecord"/> class.
        /// </summary>
        /// <param name="type">Type of SREC Record.</param>
        /// <param name="address">Address of SREC Record.</param>
        /// <param name="data">Data within the SREC Record.</param>
        public SRECRecord(byte type, UInt32 address, byte[] data)
        {
            // String.Join over data throws if data is null.
            EventLogger.Add(() => $"Creating new {nameof(SRECRecord)}(Type:{type}, Address:{address:X4}, Data:{String.Join(",", data)})");

            m_type = type;
            m_address = address;
            m_data = data;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets the type of SREC Record.
        /// </summary>
        public byte Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        /// <summary>
        /// Gets or sets the address of SREC Record.
        /// </summary>
        public UInt32 Address
        {
            get { return m_address; }
            set { m_address = value; }
        }

        /// <summary>
        /// Gets or sets the data within the SREC Record.
        /// </summary>
        public byte[] Data
        {
            get { return m_data; }
            set { m_data = value; }
        }

        #endregion Properties

        #region Functions

        /// <summary>
        /// Verifies the check sum.
        /// </summary>
        /// <param name="providedChecksum">The provided checksum.</param>
        /// <returns>
        ///   <c>true</c> if the checksums match; otherwise <c>false</c>.
        /// </returns>
        public bool VerifyCheckSum(byte providedChecksum)
        {
            EventLogger.Add(() => $"Entering {nameof(SRECRecord)}:{nameof(VerifyCheckSum)}()");

            bool result = (CalculateCheckSum() == providedChecksum);

            EventLogger.Add(() => $"Exiting {nameof(SRECRecord)}:{nameof(VerifyCheckSum)}()");
            return result;
        }

        /// <summary>
        /// Calculates the check sum.
        /// </summary>
        public byte CalculateCheckSum()
        {
            EventLogger.Add(() => $"Entering {nameof(SRECRecord)}:{nameof(CalculateCheckSum)}()");

            // Sums all four bytes of the 32-bit address regardless of record type, which matches
            // the file only because unused high bytes are zero.
            int addressSum = BitConverter.GetBytes(m_address).Sum(x => x);
            int dataSum = m_data.Sum(x => x);

            // The count byte covers the address field (2, 3 or 4 bytes by type), the data and the checksum.
            int count = ((m_type == 2 || m_type == 8) ? 3 : (m_type == 3 || m_type == 7) ? 4 : 2) + m_data.Length + 1;
            // byte casting of a large number (generally) will pull off the negative overflow bits.
            byte checksum = (byte)~((count + addressSum + dataSum) & 0xFF);

            EventLogger.Add(() => $"Exiting {nameof(SRECRecord)}:{nameof(CalculateCheckSum)}()");
            return checksum;
        }

        #endregion Functions
    }
}
