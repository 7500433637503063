using System;

namespace CANOpenManager
{
    /// <summary>
    /// Argument information used when a SDO Write request is asynchronously handled
    /// </summary>
    public class SDOServerWriteRequestedEventArgs : EventArgs
    {
        private ushort m_index;
        private byte m_subIndex;
        private byte[] m_data;
        /// <summary>
        /// Starts out as NO_DATA_AVAILABLE until the handler sets the result of the write.
        /// </summary>
        private CANErrorCodes m_errorCode = CANErrorCodes.NO_DATA_AVAILABLE;

        /// <summary>
        /// Data is the received payload; it is read-only here, so the handler only reports a result
        /// through ErrorCode.
        /// </summary>
        internal SDOServerWriteRequestedEventArgs(ushort index, byte subIndex, byte[] data)
        {
            m_index = index;
            m_subIndex = subIndex;
            m_data = data;
        }

        public ushort Index
        {
            get { return m_index; }
        }

        public byte SubIndex
        {
            get { return m_subIndex; }
        }

        /// <summary>
        /// Data to be written to the object
        /// </summary>
        public byte[] Data
        {
            get { return m_data; }
        }
        
        public CANErrorCodes ErrorCode
        {
            get { return m_errorCode; }
            set { m_errorCode = value; }
        }
    }
}
