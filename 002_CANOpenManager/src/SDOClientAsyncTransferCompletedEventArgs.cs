using System;

namespace CANOpenManager
{
    /// <summary>
    /// Event data for a finished asynchronous SDO client transfer, built from the transfer item.
    /// </summary>
    public class SDOClientAsyncTransferCompletedEventArgs : EventArgs
    {
        private SDOClientAsyncTransferOperation m_operation;
        private byte m_nodeID;
        private ushort m_index;
        private byte m_subIndex;
        private byte[] m_data;
        private CANOpenStatus m_operationStatus;
        private CANErrorCodes m_errorCode;
        private object m_context;

        /// <summary>
        /// Every field is copied from the transfer item when the event is built, so later changes
        /// to the item's scalar fields are not seen here. The Data array is shared by reference,
        /// not duplicated.
        /// </summary>
        internal SDOClientAsyncTransferCompletedEventArgs(SDOAsyncTransferItem transferResults)
        {
            m_operation = transferResults.Operation;
            m_nodeID = transferResults.NodeID;
            m_index = transferResults.Index;
            m_subIndex = transferResults.SubIndex;
            m_data = transferResults.Data;
            m_operationStatus = transferResults.OperationStatus;
            m_errorCode = transferResults.ErrorCode;
            // Context is handed back unchanged, so the caller can match this completion to its own
            // request.
            m_context = transferResults.Context;
        }

        public SDOClientAsyncTransferOperation Operation
        {
            get { return m_operation; }
        }

        public byte NodeID
        {
            get { return m_nodeID; }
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
        /// For download operations the data that is was downloaded.  For upload operations the data that was uploaded
        /// </summary>
        public byte[] Data
        {
            get { return m_data; }
        }

        /// <summary>
        /// Operation result status
        /// </summary>
        public CANOpenStatus OperationStatus
        {
            get { return m_operationStatus; }
        }

        /// <summary>
        /// Error code for the operation failure (if failed)
        /// </summary>
        public CANErrorCodes ErrorCode
        {
            get { return m_errorCode; }
        }

        /// <summary>
        /// Optional context value specified when the operation was requested
        /// </summary>
        public object Context
        {
            get { return m_context; }
        }
    }
}
