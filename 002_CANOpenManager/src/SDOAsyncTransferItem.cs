using System;

using CommonToolLibrary;

using CANOpenManager.Components;

namespace CANOpenManager
{
    /// <summary>
    /// A structure that defines the context of an asynchronous io message.
    /// </summary>
    internal struct SDOAsyncTransferItem
    {
        /// <summary>
        /// Creates a new SDO Asynchronous Transfer Item.
        /// </summary>
        /// <param name="operation">The type of message to be sent.</param>
        /// <param name="nodeID">The CANOpen Node ID this message is being sent to.</param>
        /// <param name="index">The CANOpen Dictionary Index for this message's transfer.</param>
        /// <param name="subIndex">The CANOpen Dictionary SubIndex value for this messager's transfer.</param>
        /// <param name="data">The Data for this message.</param>
        /// <param name="blockSize">The block size for this message.</param>
        /// <param name="context">Context within the application that sent this message.</param>
        public SDOAsyncTransferItem(SDOClientAsyncTransferOperation operation, byte nodeID, ushort index, byte subIndex, byte[] data, byte blockSize, byte pst, object context)
        {
            // A struct, so a copy of the item is independent; only the Data array and the Context
            // object are shared between copies.
            Operation = operation;
            NodeID = nodeID;
            Index = index;
            SubIndex = subIndex;
            Data = data;
            BlockSize = blockSize;
            PST = pst;
            Context = context;
            // A new item always starts with an OK status and no error code, until the transfer
            // reports otherwise.
            OperationStatus = CANOpenStatus.CANOPEN_OK;
            ErrorCode = CANErrorCodes.NO_ERROR;
        }

        public SDOClientAsyncTransferOperation Operation;
        public byte NodeID;
        public UInt16 Index;
        public Byte SubIndex;
        public Byte[] Data;
        public Byte BlockSize;
        public Byte PST;
        public CANOpenStatus OperationStatus;
        public CANErrorCodes ErrorCode;
        public object Context;
    }
}
