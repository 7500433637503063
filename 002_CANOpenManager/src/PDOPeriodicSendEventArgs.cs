using System;

namespace CANOpenManager
{
    /// <summary>
    /// Represents all arguments sent over the OnPDOPeriodicSend interface
    /// </summary>
    public class PDOPeriodicSendEventArgs : EventArgs
    {
        /// <summary>
        /// No timestamp is kept here; the only timing value is the elapsed span of the periodic
        /// send.
        /// </summary>
        private byte m_nodeID;
        private FunctionCode m_functionCode;
        private TimeSpan m_elapsed;

        /// <summary>
        /// Constructs an instance of PDOPeriodicSendEventArgs
        /// </summary>
        /// <param name="nodeID">Unique identifier for the targeted node</param>
        /// <param name="code">PDO function code that originated from the node</param>
        /// <param name="elapsed">Time elapsed for the periodic send</param>
        internal PDOPeriodicSendEventArgs(byte nodeID, FunctionCode code, TimeSpan elapsed)
        {
            m_nodeID = nodeID;
            m_functionCode = code;
            m_elapsed = elapsed;
        }

        /// <summary>
        /// Unique identifier for the node
        /// </summary>
        public byte NodeID
        {
            get { return m_nodeID; }
        }

        /// <summary>
        /// PDO function code that originated from the node
        /// </summary>
        public FunctionCode FunctionCode
        {
            get { return m_functionCode; }
        }

        /// <summary>
        /// The property name is spelled Elasped; renaming it would break callers that already use
        /// it.
        /// </summary>
        public TimeSpan Elasped
        {
            get { return m_elapsed; }
        }
    }
}
