using System;

namespace CANOpenManager
{
    public class SDOServerReadRequestedEventArgs : EventArgs
    {
        private ushort m_objectIndex;
        private byte m_subIndex;
        private byte[] m_data;
        private int m_maxBufferSize;
        /// <summary>
        /// Starts out as NO_DATA_AVAILABLE; the handler must set it to another value along with
        /// Data when it has data to return.
        /// </summary>
        private CANErrorCodes m_errorCode = CANErrorCodes.NO_DATA_AVAILABLE;

        /// <summary>
        /// The maximum buffer size is set by the raiser, and the handler's Data must not be longer
        /// than it.
        /// </summary>
        internal SDOServerReadRequestedEventArgs(ushort index, byte subIndex, int maxBufferSize)
        {
            m_objectIndex = index;
            m_subIndex = subIndex;
            m_maxBufferSize = maxBufferSize;
        }

        public ushort Index
        {
            get { return m_objectIndex; }
        }

        public byte SubIndex
        {
            get { return m_subIndex; }
        }

        /// <summary>
        /// The maximum number of bytes that can be buffered for delivery, if more are returned then an error will occur
        /// </summary>
        public int MaxBufferSize
        {
            get { return m_maxBufferSize; }
        }

        /// <summary>
        /// Data to be sent. An error will occur if the buffer exceeds MaxBufferSize
        /// </summary>
        public byte[] Data
        {
            get { return m_data; }
            set { m_data = value; }
        }

        public CANErrorCodes ErrorCode
        {
            get { return m_errorCode; }
            set { m_errorCode = value; }
        }
    }
}
