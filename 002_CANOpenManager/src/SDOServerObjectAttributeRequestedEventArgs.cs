/*
 * Carries an index and subindex to a handler, which answers by setting Flags and ErrorCode on the
 * same instance.
 */
using System;

namespace CANOpenManager
{
    public class SDOServerObjectAttributeRequestedEventArgs : EventArgs
    {
        private ushort m_index;
        private byte m_subIndex;
        /// <summary>
        /// Holds the Access enum's zero value until a handler sets it.
        /// </summary>
        private Access m_flags;
        /// <summary>
        /// Starts as NO_DATA_AVAILABLE, so a handler that never sets ErrorCode leaves that value in
        /// place.
        /// </summary>
        private CANErrorCodes m_errorCode = CANErrorCodes.NO_DATA_AVAILABLE;

        internal SDOServerObjectAttributeRequestedEventArgs(ushort index, byte subIndex)
        {
            m_index = index;
            m_subIndex = subIndex;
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
        /// Read,Write flags of the requested data
        /// </summary>
        public Access Flags
        {
            get { return m_flags; }
            set { m_flags = value; }
        }

        public CANErrorCodes ErrorCode
        {
            get { return m_errorCode; }
            set { m_errorCode = value; }
        }
    }
}
