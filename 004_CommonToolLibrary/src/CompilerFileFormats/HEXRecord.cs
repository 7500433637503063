using CommonToolLibrary.Loggers;
using System;

namespace CommonToolLibrary.CompilerFileFormats
{
    /// <summary>
    /// Structure holding a single record read from or writen to the HEX file.
    /// </summary>
    public sealed class HEXRecord
    {
        private byte m_type;

        private byte m_length;

        private UInt32 m_address;

        private byte m_checksum;

        private byte[] m_data = new byte[0];

        public HEXRecord()
        {
            EventLogger.Add(() => "Creating new HEXRecord()", MsgType.detail);
        }

        /// <summary>
        /// No field is validated here. The log line calls string.Join on data, so null data fails
        /// there.
        /// </summary>
        public HEXRecord(byte type, byte length, UInt32 address, byte[] data, byte checksum)
        {
            EventLogger.Add(() => string.Format("Creating new HEXRecord(Type:{0}, Length:0x{1:X4}, Address:{2:X4}, Data:{3}, Checksum:{4})",
                                    type, length, address, string.Join<byte>(",", data), checksum), MsgType.detail);
            m_type = type;
            m_length = length;
            m_address = address;
            m_data = data;
            m_checksum = checksum;
        }

        /// <summary>
        /// Type property.
        /// </summary>
        public byte Type
        {
            get
            {
                return m_type;
            }
            set
            {
                m_type = value;
            }
        }

        /// <summary>
        /// Length property.
        /// </summary>
        public byte Length
        {
            get
            {
                return m_length;
            }
            set
            {
                m_length = value;
            }
        }

        /// <summary>
        /// Address property.
        /// </summary>
        public UInt32 Address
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
        /// Data property.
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

        /// <summary>
        /// Checksum property.
        /// </summary>
        public byte Checksum
        {
            get
            {
                return m_checksum;
            }
            set
            {
                m_checksum = value;
            }
        }

        /// <summary>
        /// Helper method used to verify the checksum associated with a HEX record. The
        /// calculation treats the incoming values as 8 bit integers.
        /// </summary>
        public bool VerifyCheckSum()
        {
            EventLogger.Add(() => string.Format("Entering HEXRecord:CalculateCheckSum()"), MsgType.detail);
            // The sum of all bytes, type, length, both address bytes and the checksum must be 0
            // modulo 256. For example, :0100000001FE gives 1+0+0+1+0xFE = 0x100.
            int dataValue = 0;
            Array.ForEach<byte>(Data, (element) => dataValue += element);
            // Address >> 8 is only the high address byte while Address fits in 16 bits, which
            // holds when this runs from Load before rebasing.
            int result = (int)((Type + Length + (Address >> 8) + (Address & 0xFF) + dataValue + Checksum) & 0xFF);
            EventLogger.Add(() => string.Format("Exiting HEXRecord:CalculateCheckSum()"), MsgType.detail);
            return result == 0;
        }
    }
}
