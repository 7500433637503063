/*
 * Runs the client side of CANopen SDO transfers, reading and writing object dictionary entries on
 * a chosen node by expedited, segmented or block transfer. Synchronous calls and a background
 * worker thread that drains a queue of asynchronous requests both run a transfer under one lock:
 * they fill shared fields (target COB-IDs, index, buffer, toggle, block counters), send the first
 * frame and block in Synchronize. Incoming frames reach CanFrameConsumer, which dispatches on the
 * current wait state to a handler that checks the reply, sends the next request, and either
 * advances the state or sets it to UNACTIVE with a result. A countdown event counts queued
 * asynchronous items, and synchronous calls wait for it to reach zero before starting. The worker
 * thread runs only between CanHardwareConnect and CanHardwareDisconnect.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using U8 = System.Byte;
using U16 = System.UInt16;
using U32 = System.UInt32;
using U64 = System.UInt64;
using S16 = System.Int16;
using S32 = System.Int32;
using S64 = System.Int64;

namespace CANOpenManager.Components {
    /// <summary>
    /// Buffers, frame fields and helpers such as m_txData, m_rxData, m_appBuffer, WriteToCanBus and
    /// GetRestAppBuffer are not declared here, so they come from the SDO base class.
    /// </summary>
    public sealed class SDOClient : SDO {
        /// <summary>
        /// Creates a client that does not ask servers for a CRC on block transfers.
        /// </summary>
        public SDOClient() : this(false) {
        }

        /// <summary>
        /// The CRC choice is fixed for the object's lifetime. It sets the CRC bit in block
        /// requests, and a CRC is only checked or sent when the server also reports CRC support.
        /// </summary>
        public SDOClient(bool requestCRC) {
            m_crcRequested = requestCRC;
        }

        #region Destructor
        /// <summary>
        /// Disconnects first so the worker thread has stopped and been joined before the events it
        /// waits on and signals are disposed.
        /// </summary>
        protected override void Dispose(bool disposing) {
            CanHardwareDisconnect();
            m_asyncTransferExitEvent.Dispose();
            m_asyncTransferCounterEvent.Dispose();

            m_transferNextStageOrErrored.Dispose();
            base.Dispose(disposing);
        }
        #endregion

        #region Properties
        protected override CANComponentPriority Priority {
            get {
                return CANComponentPriority.SDO;
            }
        }

        /// <summary>
        /// Used in two ways: as the millisecond limit a synchronous call waits for queued
        /// asynchronous items to finish, and as the largest gap allowed between received frames
        /// during a transfer in Synchronize.
        /// </summary>
        public U32 ResponseTimeout {
            get { return m_responseTimeout; }
            set { m_responseTimeout = value; }
        }

        /// <summary>
        /// Read-only view of the constructor's CRC choice.
        /// </summary>
        public bool RequestCRC {
            get { return m_crcRequested; }
        }
        #endregion

        #region NetworkControl
        /// <summary>
        /// Uses the CANopen default SDO identifiers: requests go out on 0x600 plus the node and
        /// replies come back on 0x580 plus the node. For node 5 this gives 0x605 and 0x585. The
        /// fields are shared by all transfers, so callers change them only while holding
        /// m_transferLock.
        /// </summary>
        private void SetConnectedServerID(byte nodeID) {
            m_cobIDtx = 0x600 + nodeID;
            m_cobIDrx = 0x580 + nodeID;
        }

        /// <summary>
        /// The COB-IDs point at the connection's default node before the base connects. The worker
        /// thread starts only when the connect succeeds.
        /// </summary>
        public override CANOpenStatus CanHardwareConnect(ConnectionOptions options) {
            SetConnectedServerID(options.ClientID);

            var ret = base.CanHardwareConnect(options);

            if (ret == CANOpenStatus.CANOPEN_OK) {
                // Without override this only changes a state that is not already UNACTIVE. On a
                // fresh object it is a no-op, and after a disconnect it returns the machine from
                // CANCELLED to UNACTIVE.
                SetState(SDOClientWaitStates.UNACTIVE);

                // The exit event is still set from any earlier disconnect. Clearing it first keeps
                // the new thread from leaving its loop at once.
                m_asyncTransferExitEvent.Reset();
                m_asyncThread = new Thread(ProcessAsyncRequests);
                m_asyncThread.Name = "SDO Client Async Thread";
                m_asyncThread.Priority = ThreadPriority.Normal;
                // A background thread does not keep the process alive on exit.
                m_asyncThread.IsBackground = true;
                m_asyncThread.Start();
            }

            return ret;
        }

        /// <summary>
        /// Tears down in order: cancel a running transfer, stop and join the worker, drop the
        /// pending queue, then disconnect the hardware.
        /// </summary>
        public override CANOpenStatus CanHardwareDisconnect() {
            // Because override is false, CANCELLED is only set while a transfer is in progress. An
            // idle machine stays UNACTIVE.
            SetState(SDOClientWaitStates.CANCELLED);

            // The worker checks this event once per loop, so Join can block until the item it is
            // running finishes or times out in Synchronize.
            m_asyncTransferExitEvent.Set();
            if (m_asyncThread != null) {
                m_asyncThread.Join();
                m_asyncThread = null;
            }

            // Reset(0) marks the queue as idle so later synchronous calls do not wait on items
            // that are about to be discarded.
            m_asyncTransferCounterEvent.Reset(0);
            // Items still queued are dropped with the old queue, and no AsyncTransferComplete
            // event is raised for them.
            m_asyncTransferQueue = new ConcurrentQueue<SDOAsyncTransferItem>();

            return base.CanHardwareDisconnect();
        }
        #endregion
            
        #region Async Read Public Object dictionary Methods
        /// <summary>
        /// Reads from the connection's default node; the result arrives later through
        /// AsyncTransferComplete.
        /// </summary>
        public Boolean ObjectReadAsync(U16 index, U8 subIndex, Object context) {
            return ObjectReadAsync(ConnectionOptions.ClientID, index, subIndex, context);
        }

        public Boolean ObjectReadAsync(U8 nodeID, U16 index, U8 subIndex, Object context) {
            // Node IDs of 128 or more are refused before anything is queued or counted.
            if (nodeID >= 128) {
                return false;
            }

            //Before queueing a value to be transfered, we need to set the counter event signal to false (so we can wait on it)
            if (!m_asyncTransferCounterEvent.TryAddCount()) {
                // TryAddCount fails when the count is zero (the event is set), so the count is
                // restarted at 1. That makes synchronous callers wait until the worker signals
                // this item.
                m_asyncTransferCounterEvent.Reset(1);
            }
            //Then queue the transfer
            m_asyncTransferQueue.Enqueue(new SDOAsyncTransferItem(SDOClientAsyncTransferOperation.Read, nodeID, index, subIndex, null, 0, 0, context));
            // True means the request was queued, not that it completed; status and data come back
            // in the completion event's item.
            return true;
        }
        #endregion

        #region Async Read Block Public Object dictionary Methods
        /// <summary>
        /// Queues a block upload from the connection's default node with the given block size and
        /// protocol switch threshold.
        /// </summary>
        public Boolean ObjectReadBlockAsync(U16 index, U8 subIndex, U8 blockSize, U8 pst, Object context) {
            return ObjectReadBlockAsync(ConnectionOptions.ClientID, index, subIndex, blockSize, pst, context);
        }

        /// <summary>
        /// Block-read overload that takes an explicit server node.
        /// </summary>
        public Boolean ObjectReadBlockAsync(U8 serverID, U16 index, U8 subIndex, U8 blockSize, U8 pst, Object context) {
            return InternalObjectReadBlockAsync(serverID, index, subIndex, blockSize, pst, context);
        }

        /// <summary>
        /// Follows the same count-then-enqueue pattern as ObjectReadAsync, tagging the item as
        /// ReadBlock and carrying blockSize and pst for the worker.
        /// </summary>
        private Boolean InternalObjectReadBlockAsync(U8 nodeID, U16 index, U8 subIndex, U8 blockSize, U8 pst, Object context) {
            if (nodeID >= 128) {
                return false;
            }

            //Before queueing a value to be transfered, we need to set the counter event signal to false (so we can wait on it)
            if (!m_asyncTransferCounterEvent.TryAddCount()) {
                m_asyncTransferCounterEvent.Reset(1);
            }
            //Then queue the transfer
            m_asyncTransferQueue.Enqueue(new SDOAsyncTransferItem(SDOClientAsyncTransferOperation.ReadBlock, nodeID, index, subIndex, null, blockSize, pst, context));
            return true;
        }
        #endregion

        #region Sync Read Public Object dictionary Methods
        /// <summary>
        /// The typed reads fetch raw bytes from the default node, then decode them with
        /// SerializationHelper.Deserialize for the matching CANopen data type. A decode failure
        /// replaces the OK status.
        /// </summary>
        public CANOpenStatus ObjectRead(U16 index, U8 subIndex, out Boolean data, out CANErrorCodes errorCode) {
            data = false;
            Byte[] tmp = new Byte[1];
            var result = ObjectRead(ConnectionOptions.ClientID, index, subIndex, out tmp, out errorCode);
            if (result == CANOpenStatus.CANOPEN_OK) {
                object unboxedData;
                result = SerializationHelper.Deserialize(tmp, DataType.BOOLEAN, out unboxedData);
                data = (Boolean)unboxedData;
            }
            return result;
        }

        /// <summary>
        /// The byte is reinterpreted, so 0xFF reads as -1.
        /// </summary>
        public CANOpenStatus ObjectRead(U16 index, U8 subIndex, out sbyte data, out CANErrorCodes errorCode) {
            data = 0;
            Byte[] tmp = new Byte[1];
            var result = ObjectRead(ConnectionOptions.ClientID, index, subIndex, out tmp, out errorCode);
            if (result == CANOpenStatus.CANOPEN_OK) {
                data = (sbyte)tmp[0];
            }
            return result;
        }

        /// <summary>
        /// Unsigned byte reads take the first received byte as-is, with no deserialization step.
        /// </summary>
        public CANOpenStatus ObjectRead(U16 index, U8 subIndex, out U8 data, out CANErrorCodes errorCode) {
            data = 0;
            Byte[] tmp = new Byte[1];
            var result = ObjectRead(ConnectionOptions.ClientID, index, subIndex, out tmp, out errorCode);
            if (result == CANOpenStatus.CANOPEN_OK) {
                data = tmp[0];
            }
            return result;
        }

        public CANOpenStatus ObjectRead(U16 index, U8 subIndex, out U16 data, out CANErrorCodes errorCode) {
            data = 0;
            Byte[] tmp = new Byte[2];
            var result = ObjectRead(ConnectionOptions.ClientID, index, subIndex, out tmp, out errorCode);
            if (result == CANOpenStatus.CANOPEN_OK) {
                object unboxedData;
                result = SerializationHelper.Deserialize(tmp, DataType.UNSIGNED16, out unboxedData);
                data = (U16)unboxedData;
            }
            return result;
        }

        public CANOpenStatus ObjectRead(U16 index, U8 subIndex, out S16 data, out CANErrorCodes errorCode) {
            data = 0;
            Byte[] tmp = new Byte[2];
            var result = ObjectRead(ConnectionOptions.ClientID, index, subIndex, out tmp, out errorCode);
            if (result == CANOpenStatus.CANOPEN_OK) {
                object unboxedData;
                result = SerializationHelper.Deserialize(tmp, DataType.INTEGER16, out unboxedData);
                data = (S16)unboxedData;
            }
            return result;
        }

        public CANOpenStatus ObjectRead(U16 index, U8 subIndex, out U32 data, out CANErrorCodes errorCode) {
            data = 0;
            Byte[] tmp = new Byte[4];
            var result = ObjectRead(ConnectionOptions.ClientID, index, subIndex, out tmp, out errorCode);
            if (result == CANOpenStatus.CANOPEN_OK) {
                object unboxedData;
                result = SerializationHelper.Deserialize(tmp, DataType.UNSIGNED32, out unboxedData);
                data = (U32)unboxedData;
            }
            return result;
        }

        public CANOpenStatus ObjectRead(U16 index, U8 subIndex, out S32 data, out CANErrorCodes errorCode) {
            data = 0;
            Byte[] tmp = new Byte[4];
            var result = ObjectRead(ConnectionOptions.ClientID, index, subIndex, out tmp, out errorCode);
            if (result == CANOpenStatus.CANOPEN_OK) {
                object unboxedData;
                result = SerializationHelper.Deserialize(tmp, DataType.INTEGER32, out unboxedData);
                data = (S32)unboxedData;
            }
            return result;
        }

        public CANOpenStatus ObjectRead(U16 index, U8 subIndex, out U64 data, out CANErrorCodes errorCode) {
            data = 0;
            Byte[] tmp = new Byte[8];
            var result = ObjectRead(ConnectionOptions.ClientID, index, subIndex, out tmp, out errorCode);
            if (result == CANOpenStatus.CANOPEN_OK) {
                object unboxedData;
                result = SerializationHelper.Deserialize(tmp, DataType.UNSIGNED64, out unboxedData);
                data = (U64)unboxedData;
            }
            return result;
        }

        public CANOpenStatus ObjectRead(U16 index, U8 subIndex, out S64 data, out CANErrorCodes errorCode) {
            data = 0;
            Byte[] tmp = new Byte[8];
            var result = ObjectRead(ConnectionOptions.ClientID, index, subIndex, out tmp, out errorCode);
            if (result == CANOpenStatus.CANOPEN_OK) {
                object unboxedData;
                result = SerializationHelper.Deserialize(tmp, DataType.INTEGER64, out unboxedData);
                data = (S64)unboxedData;
            }
            return result;
        }

        /// <summary>
        /// Returns the raw upload bytes exactly as received, with no length check against any data
        /// type.
        /// </summary>
        public CANOpenStatus ObjectRead(U16 index, U8 subIndex, out Byte[] data, out CANErrorCodes errorCode) {
            return ObjectRead(ConnectionOptions.ClientID, index, subIndex, out data, out errorCode);
        }
        #endregion

        #region Sync Read Public Object dictionary Methods
        /// <summary>
        /// The same typed decoding as above, but aimed at an explicit server node instead of
        /// ConnectionOptions.ClientID.
        /// </summary>
        public CANOpenStatus ObjectRead(U8 serverID, U16 index, U8 subIndex, out Boolean data, out CANErrorCodes errorCode) {
            data = false;
            Byte[] tmp = new Byte[1];
            var result = ObjectRead(serverID, index, subIndex, out tmp, out errorCode);
            if (result == CANOpenStatus.CANOPEN_OK) {
                object unboxedData;
                result = SerializationHelper.Deserialize(tmp, DataType.BOOLEAN, out unboxedData);
                data = (Boolean)unboxedData;
            }
            return result;
        }

        public CANOpenStatus ObjectRead(U8 serverID, U16 index, U8 subIndex, out U8 data, out CANErrorCodes errorCode) {
            data = 0;
            Byte[] tmp = new Byte[1];
            var result = ObjectRead(serverID, index, subIndex, out tmp, out errorCode);
            if (result == CANOpenStatus.CANOPEN_OK) {
                data = tmp[0];
            }
            return result;
        }

        public CANOpenStatus ObjectRead(U8 serverID, U16 index, U8 subIndex, out U16 data, out CANErrorCodes errorCode) {
            data = 0;
            Byte[] tmp = new Byte[2];
            var result = ObjectRead(serverID, index, subIndex, out tmp, out errorCode);
            if (result == CANOpenStatus.CANOPEN_OK) {
                object unboxedData;
                result = SerializationHelper.Deserialize(tmp, DataType.UNSIGNED16, out unboxedData);
                data = (U16)unboxedData;
            }
            return result;
        }

        public CANOpenStatus ObjectRead(U8 serverID, U16 index, U8 subIndex, out S16 data, out CANErrorCodes errorCode) {
            data = 0;
            Byte[] tmp = new Byte[2];
            var result = ObjectRead(serverID, index, subIndex, out tmp, out errorCode);
            if (result == CANOpenStatus.CANOPEN_OK) {
                object unboxedData;
                result = SerializationHelper.Deserialize(tmp, DataType.INTEGER16, out unboxedData);
                data = (S16)unboxedData;
            }
            return result;
        }

        public CANOpenStatus ObjectRead(U8 serverID, U16 index, U8 subIndex, out U32 data, out CANErrorCodes errorCode) {
            data = 0;
            Byte[] tmp = new Byte[4];
            var result = ObjectRead(serverID, index, subIndex, out tmp, out errorCode);
            if (result == CANOpenStatus.CANOPEN_OK) {
                object unboxedData;
                result = SerializationHelper.Deserialize(tmp, DataType.UNSIGNED32, out unboxedData);
                data = (U32)unboxedData;
            }
            return result;
        }

        public CANOpenStatus ObjectRead(U8 serverID, U16 index, U8 subIndex, out S32 data, out CANErrorCodes errorCode) {
            data = 0;
            Byte[] tmp = new Byte[4];
            var result = ObjectRead(serverID, index, subIndex, out tmp, out errorCode);
            if (result == CANOpenStatus.CANOPEN_OK) {
                object unboxedData;
                result = SerializationHelper.Deserialize(tmp, DataType.INTEGER32, out unboxedData);
                data = (S32)unboxedData;
            }
            return result;
        }

        public CANOpenStatus ObjectRead(U8 serverID, U16 index, U8 subIndex, out U64 data, out CANErrorCodes errorCode) {
            data = 0;
            Byte[] tmp = new Byte[8];
            var result = ObjectRead(serverID, index, subIndex, out tmp, out errorCode);
            if (result == CANOpenStatus.CANOPEN_OK) {
                object unboxedData;
                result = SerializationHelper.Deserialize(tmp, DataType.UNSIGNED64, out unboxedData);
                data = (U64)unboxedData;
            }
            return result;
        }

        public CANOpenStatus ObjectRead(U8 serverID, U16 index, U8 subIndex, out S64 data, out CANErrorCodes errorCode) {
            data = 0;
            Byte[] tmp = new Byte[8];
            var result = ObjectRead(serverID, index, subIndex, out tmp, out errorCode);
            if (result == CANOpenStatus.CANOPEN_OK) {
                object unboxedData;
                result = SerializationHelper.Deserialize(tmp, DataType.INTEGER64, out unboxedData);
                data = (S64)unboxedData;
            }
            return result;
        }

        /// <summary>
        /// Every synchronous raw read funnels through here. It waits for queued asynchronous work,
        /// then runs the upload under the transfer lock.
        /// </summary>
        public CANOpenStatus ObjectRead(U8 serverID, U16 index, U8 subIndex, out Byte[] data, out CANErrorCodes errorCode) {
            // Wait returns false if queued asynchronous items have not all finished within
            // ResponseTimeout milliseconds. The read is then refused with empty data and
            // CANOPEN_ASYNC_TRANSFER rather than running beside them.
            if (!m_asyncTransferCounterEvent.Wait((int)m_responseTimeout)) {
                data = new byte[0];
                errorCode = CANErrorCodes.NO_ERROR;
                CANStateRelay.Instance.AddMessage(this, $"SDO Synchronous read timed-out due to ongoing asynchronous operation. Index ({index:X04}), SubIndex ({subIndex:X02}).", MonitorMessageLevel.Error);
                return CANOpenStatus.CANOPEN_ASYNC_TRANSFER;
            }

            // The lock is held for the whole exchange, including Synchronize, because every step
            // writes shared fields.
            lock (m_transferLock) {
                return InternalObjectRead(serverID, index, subIndex, out data, out errorCode);
            }
        }

        /// <summary>
        /// Runs one upload, expedited or segmented, and returns the collected bytes. It must be
        /// called under m_transferLock with m_appBuffer empty, since received data is appended to
        /// it.
        /// </summary>
        private CANOpenStatus InternalObjectRead(U8 serverID, U16 index, U8 subIndex, out Byte[] data, out CANErrorCodes errorCode) {

            // Only the synchronous and queued paths check the node range before reaching here;
            // this line uses the value as given.
            SetConnectedServerID(serverID);

            // The expected index and subindex are kept so handlers can ignore replies for other
            // objects and fill in abort frames.
            m_appIndex = index;
            m_appSubIndex = subIndex;

            // Cleared so Synchronize treats any later non-zero value as a fresh remote abort.
            m_remoteNodeErrorCode = CANErrorCodes.NO_ERROR;

            // Byte 0 is 0x40, an initiate upload request. Bytes 1 to 3 hold the multiplexor, and
            // SetData(0, 4) zeros the last four data bytes.
            SetClientCommandSpecifierInitialUploadRequest();
            SetMultiplexor(index, subIndex);
            SetData(0, 4);

            // override is needed because the machine is UNACTIVE between transfers, and a plain
            // SetState would leave it there.
            SetState(SDOClientWaitStates.WAIT_INITIATE_UPLOAD_RESPONSE, true);

            var result = Synchronize();

            // The bytes are copied out before the buffer is emptied, so the next transfer starts
            // with a clean buffer.
            data = m_appBuffer.ToArray();

            m_appBuffer.SetLength(0);
            m_appBuffer.Seek(0, SeekOrigin.Begin);

            // Holds the server's abort reason when the transfer was aborted remotely, otherwise
            // NO_ERROR.
            errorCode = m_remoteNodeErrorCode;

            if (result != CANOpenStatus.CANOPEN_OK) {
                CANStateRelay.Instance.AddMessage(this, $"SDO Read error detected. Error ({result}), RemoteNodeReason ({errorCode}), Index ({index:X04}), SubIndex ({subIndex:X02}).", MonitorMessageLevel.Error);
            }

            return result;
        }
        #endregion

        #region Sync Read Blcok Public Object dictionary Methods
        /// <summary>
        /// Block read from the connection's default node.
        /// </summary>
        public CANOpenStatus ObjectReadBlock(U16 index, U8 subIndex, U8 blockSize, U8 pst, out Byte[] data, out CANErrorCodes errorCode) {
            return ObjectReadBlock(ConnectionOptions.ClientID, index, subIndex, blockSize, pst, out data, out errorCode);
        }

        /// <summary>
        /// Block uploads obey the same asynchronous-queue wait and lock as plain reads.
        /// </summary>
        public CANOpenStatus ObjectReadBlock(U8 serverID, U16 index, U8 subIndex, U8 blockSize, U8 pst, out Byte[] data, out CANErrorCodes errorCode) {
            if (!m_asyncTransferCounterEvent.Wait((int)m_responseTimeout)) {
                data = new byte[0];
                errorCode = CANErrorCodes.NO_ERROR;
                CANStateRelay.Instance.AddMessage(this, $"SDO Synchronous read timed-out due to ongoing asynchronous operation. Index ({index:X04}), SubIndex ({subIndex:X02}).", MonitorMessageLevel.Error);
                return CANOpenStatus.CANOPEN_ASYNC_TRANSFER;
            }

            lock (m_transferLock) {
                return InternalObjectReadBlock(serverID, index, subIndex, blockSize, pst, out data, out errorCode);
            }
        }

        /// <summary>
        /// Starts a block upload. The client asks for blockSize segments per block, and segment
        /// sequence numbers are checked against m_blockSegmentCount as frames arrive.
        /// </summary>
        private CANOpenStatus InternalObjectReadBlock(U8 serverID, U16 index, U8 subIndex, U8 blockSize, U8 pst, out Byte[] data, out CANErrorCodes errorCode) {

            SetConnectedServerID(serverID);

            m_appIndex = index;
            m_appSubIndex = subIndex;

            m_remoteNodeErrorCode = CANErrorCodes.NO_ERROR;

            // Byte 0 is 0xA0, or 0xA4 when a CRC is requested.
            SetClientCommandSpecifierInitialUploadBlockRequest(m_crcRequested);
            SetMultiplexor(index, subIndex);

            // The requested block size goes in byte 4 and the protocol switch threshold (pst) in
            // byte 5. For example, blockSize 127 with pst 0 gives 0x0000007F.
            var d = 0u;
            d |= ((uint)blockSize << 0);
            d |= ((uint)pst << 8);
            SetData(d, 4);
            // The requested block size is kept locally because HandleUploadBlockResponse compares
            // sequence numbers against it and repeats it in each acknowledgement.
            m_blockSize = blockSize;
            // Sequence numbers in a block start at 1, so the first expected segment is 1.
            m_blockSegmentCount = 1;

            SetState(SDOClientWaitStates.WAIT_INITIATE_UPLOAD_BLOCK_RESPONSE, true);

            var result = Synchronize();

            // Holds every byte received, already trimmed of the last segment's padding when the
            // end-block frame was processed.
            data = m_appBuffer.ToArray();

            m_appBuffer.SetLength(0);
            m_appBuffer.Seek(0, SeekOrigin.Begin);

            errorCode = m_remoteNodeErrorCode;

            if (result != CANOpenStatus.CANOPEN_OK) {
                CANStateRelay.Instance.AddMessage(this, $"SDO Read error detected. Error ({result}), RemoteNodeReason ({errorCode}), Index ({index:X04}), SubIndex ({subIndex:X02}).", MonitorMessageLevel.Error);
            }

            return result;
        }
        #endregion

        #region Async Write Public Object dictionary Methods
        /// <summary>
        /// The typed asynchronous writes serialize the value into a byte array of its natural size
        /// (1, 2, 4 or 8 bytes) and queue it for the default node.
        /// </summary>
        public Boolean ObjectWriteAsync(U16 index, U8 subIndex, bool value, Object context) {
            // Convert.ToByte turns true into 1 and false into 0, sent as a single byte.
            return InternalObjectWriteAsync(ConnectionOptions.ClientID, index, subIndex, new byte[] { Convert.ToByte(value) }, context);
        }

        public Boolean ObjectWriteAsync(U16 index, U8 subIndex, byte value, Object context) {
            return InternalObjectWriteAsync(ConnectionOptions.ClientID, index, subIndex, new byte[] { value }, context);
        }

        public Boolean ObjectWriteAsync(U16 index, U8 subIndex, sbyte value, Object context) {
            return InternalObjectWriteAsync(ConnectionOptions.ClientID, index, subIndex, new byte[] { (byte)value }, context);
        }

        public Boolean ObjectWriteAsync(U16 index, U8 subIndex, ushort value, Object context) {
            var tmp = new byte[2];
            SerializationHelper.SetUshortValue(value, tmp, 0);
            return InternalObjectWriteAsync(ConnectionOptions.ClientID, index, subIndex, tmp, context);
        }

        public Boolean ObjectWriteAsync(U16 index, U8 subIndex, short value, Object context) {
            var tmp = new byte[2];
            SerializationHelper.SetShortValue(value, tmp, 0);
            return InternalObjectWriteAsync(ConnectionOptions.ClientID, index, subIndex, tmp, context);
        }

        public Boolean ObjectWriteAsync(U16 index, U8 subIndex, U32 value, Object context) {
            var tmp = new byte[4];
            SerializationHelper.SetUintValue(value, tmp, 0);
            return InternalObjectWriteAsync(ConnectionOptions.ClientID, index, subIndex, tmp, context);
        }

        public Boolean ObjectWriteAsync(U16 index, U8 subIndex, S32 value, Object context) {
            var tmp = new byte[4];
            SerializationHelper.SetIntValue(value, tmp, 0);
            return InternalObjectWriteAsync(ConnectionOptions.ClientID, index, subIndex, tmp, context);
        }

        public Boolean ObjectWriteAsync(U16 index, U8 subIndex, U64 value, Object context) {
            var tmp = new byte[8];
            SerializationHelper.SetUlongValue(value, tmp, 0);
            return InternalObjectWriteAsync(ConnectionOptions.ClientID, index, subIndex, tmp, context);
        }

        public Boolean ObjectWriteAsync(U16 index, U8 subIndex, S64 value, Object context) {
            var tmp = new byte[8];
            SerializationHelper.SetLongValue(value, tmp, 0);
            return InternalObjectWriteAsync(ConnectionOptions.ClientID, index, subIndex, tmp, context);
        }

        public Boolean ObjectWriteAsync(U16 index, U8 subIndex, byte[] value, Object context) {
            return InternalObjectWriteAsync(ConnectionOptions.ClientID, index, subIndex, value, context);
        }

        /// <summary>
        /// The same serialization as the overloads above, aimed at an explicit node.
        /// </summary>
        public Boolean ObjectWriteAsync(U8 nodeID, U16 index, U8 subIndex, bool value, Object context) {
            return InternalObjectWriteAsync(nodeID, index, subIndex, new byte[] { Convert.ToByte(value) }, context);
        }

        public Boolean ObjectWriteAsync(U8 nodeID, U16 index, U8 subIndex, byte value, Object context) {
            return InternalObjectWriteAsync(nodeID, index, subIndex, new byte[] { value }, context);
        }

        public Boolean ObjectWriteAsync(U8 nodeID, U16 index, U8 subIndex, sbyte value, Object context) {
            return InternalObjectWriteAsync(nodeID, index, subIndex, new byte[] { (byte)value }, context);
        }

        public Boolean ObjectWriteAsync(U8 nodeID, U16 index, U8 subIndex, ushort value, Object context) {
            var tmp = new byte[2];
            SerializationHelper.SetUshortValue(value, tmp, 0);
            return InternalObjectWriteAsync(nodeID, index, subIndex, tmp, context);
        }

        public Boolean ObjectWriteAsync(U8 nodeID, U16 index, U8 subIndex, short value, Object context) {
            var tmp = new byte[2];
            SerializationHelper.SetShortValue(value, tmp, 0);
            return InternalObjectWriteAsync(nodeID, index, subIndex, tmp, context);
        }

        public Boolean ObjectWriteAsync(U8 nodeID, U16 index, U8 subIndex, U32 value, Object context) {
            var tmp = new byte[4];
            SerializationHelper.SetUintValue(value, tmp, 0);
            return InternalObjectWriteAsync(nodeID, index, subIndex, tmp, context);
        }

        public Boolean ObjectWriteAsync(U8 nodeID, U16 index, U8 subIndex, S32 value, Object context) {
            var tmp = new byte[4];
            SerializationHelper.SetIntValue(value, tmp, 0);
            return InternalObjectWriteAsync(nodeID, index, subIndex, tmp, context);
        }

        public Boolean ObjectWriteAsync(U8 nodeID, U16 index, U8 subIndex, U64 value, Object context) {
            var tmp = new byte[8];
            SerializationHelper.SetUlongValue(value, tmp, 0);
            return InternalObjectWriteAsync(nodeID, index, subIndex, tmp, context);
        }

        public Boolean ObjectWriteAsync(U8 nodeID, U16 index, U8 subIndex, S64 value, Object context) {
            var tmp = new byte[8];
            SerializationHelper.SetLongValue(value, tmp, 0);
            return InternalObjectWriteAsync(nodeID, index, subIndex, tmp, context);
        }

        public Boolean ObjectWriteAsync(U8 nodeID, U16 index, U8 subIndex, byte[] data, Object context) {
            return InternalObjectWriteAsync(nodeID, index, subIndex, data, context);
        }

        /// <summary>
        /// Counts and enqueues a Write item. Node IDs of 128 or more are refused with false.
        /// </summary>
        private Boolean InternalObjectWriteAsync(U8 nodeID, U16 index, U8 subIndex, byte[] data, Object context) {
            if (nodeID >= 128) {
                return false;
            }

            //Before queueing a value to be transfered, we need to set the counter event signal to false (so we can wait on it)
            if (!m_asyncTransferCounterEvent.TryAddCount()) {
                m_asyncTransferCounterEvent.Reset(1);
            }
            //Then queue the transfer
            m_asyncTransferQueue.Enqueue(new SDOAsyncTransferItem(SDOClientAsyncTransferOperation.Write, nodeID, index, subIndex, data, 0, 0, context));
            return true;
        }
        #endregion

        #region Async Write Block Public Object dictionary Methods
        public Boolean ObjectWriteBlockAsync(U16 index, U8 subIndex, byte[] data, Object context) {
            return ObjectWriteBlockAsync(ConnectionOptions.ClientID, index, subIndex, data, context);
        }

        public Boolean ObjectWriteBlockAsync(U8 serverID, U16 index, U8 subIndex, byte[] data, Object context) {
            return InternalObjectWriteBlockAsync(serverID, index, subIndex, data, context);
        }

        /// <summary>
        /// Counts and enqueues a WriteBlock item. The array is kept as passed, not copied here.
        /// </summary>
        private Boolean InternalObjectWriteBlockAsync(U8 nodeID, U16 index, U8 subIndex, byte[] data, Object context) {
            if (nodeID >= 128) {
                return false;
            }

            //Before queueing a value to be transfered, we need to set the counter event signal to false (so we can wait on it)
            if (!m_asyncTransferCounterEvent.TryAddCount()) {
                m_asyncTransferCounterEvent.Reset(1);
            }
            //Then queue the transfer
            m_asyncTransferQueue.Enqueue(new SDOAsyncTransferItem(SDOClientAsyncTransferOperation.WriteBlock, nodeID, index, subIndex, data, 0, 0, context));
            return true;
        }
        #endregion

        #region Sync Write Public Object dictionary Methods
        /// <summary>
        /// The typed synchronous writes serialize the value into bytes and pass them to the
        /// raw-array ObjectWrite for the default node.
        /// </summary>
        public CANOpenStatus ObjectWrite(U16 index, U8 subIndex, bool value, out CANErrorCodes errorCode) {
            return ObjectWrite(ConnectionOptions.ClientID, index, subIndex, new byte[] { Convert.ToByte(value) }, out errorCode);
        }

        public CANOpenStatus ObjectWrite(U16 index, U8 subIndex, byte value, out CANErrorCodes errorCode) {
            return ObjectWrite(ConnectionOptions.ClientID, index, subIndex, new byte[] { value }, out errorCode);
        }

        public CANOpenStatus ObjectWrite(U16 index, U8 subIndex, sbyte value, out CANErrorCodes errorCode) {
            return ObjectWrite(ConnectionOptions.ClientID, index, subIndex, new byte[] { (byte)value }, out errorCode);
        }

        public CANOpenStatus ObjectWrite(U16 index, U8 subIndex, ushort value, out CANErrorCodes errorCode) {
            var tmp = new byte[2];
            SerializationHelper.SetUshortValue(value, tmp, 0);
            return ObjectWrite(ConnectionOptions.ClientID, index, subIndex, tmp, out errorCode);
        }

        public CANOpenStatus ObjectWrite(U16 index, U8 subIndex, short value, out CANErrorCodes errorCode) {
            var tmp = new byte[2];
            SerializationHelper.SetShortValue(value, tmp, 0);
            return ObjectWrite(ConnectionOptions.ClientID, index, subIndex, tmp, out errorCode);
        }

        public CANOpenStatus ObjectWrite(U16 index, U8 subIndex, U32 value, out CANErrorCodes errorCode) {
            var tmp = new byte[4];
            SerializationHelper.SetUintValue(value, tmp, 0);
            return ObjectWrite(ConnectionOptions.ClientID, index, subIndex, tmp, out errorCode);
        }

        public CANOpenStatus ObjectWrite(U16 index, U8 subIndex, S32 value, out CANErrorCodes errorCode) {
            var tmp = new byte[4];
            SerializationHelper.SetIntValue(value, tmp, 0);
            return ObjectWrite(ConnectionOptions.ClientID, index, subIndex, tmp, out errorCode);
        }

        public CANOpenStatus ObjectWrite(U16 index, U8 subIndex, U64 value, out CANErrorCodes errorCode) {
            var tmp = new byte[8];
            SerializationHelper.SetUlongValue(value, tmp, 0);
            return ObjectWrite(ConnectionOptions.ClientID, index, subIndex, tmp, out errorCode);
        }

        public CANOpenStatus ObjectWrite(U16 index, U8 subIndex, S64 value, out CANErrorCodes errorCode) {
            var tmp = new byte[8];
            SerializationHelper.SetLongValue(value, tmp, 0);
            return ObjectWrite(ConnectionOptions.ClientID, index, subIndex, tmp, out errorCode);
        }

        public CANOpenStatus ObjectWrite(U16 index, U8 subIndex, byte[] data, out CANErrorCodes errorCode) {
            return ObjectWrite(ConnectionOptions.ClientID, index, subIndex, data, out errorCode);
        }

        /// <summary>
        /// Explicit-node typed writes, serialized the same way as the default-node overloads.
        /// </summary>
        public CANOpenStatus ObjectWrite(U8 serverID, U16 index, U8 subIndex, byte value, out CANErrorCodes errorCode) {
            return ObjectWrite(serverID, index, subIndex, new byte[] { value }, out errorCode);
        }

        public CANOpenStatus ObjectWrite(U8 serverID, U16 index, U8 subIndex, sbyte value, out CANErrorCodes errorCode) {
            return ObjectWrite(serverID, index, subIndex, new byte[] { (byte)value }, out errorCode);
        }

        public CANOpenStatus ObjectWrite(U8 serverID, U16 index, U8 subIndex, ushort value, out CANErrorCodes errorCode) {
            var tmp = new byte[2];
            SerializationHelper.SetUshortValue(value, tmp, 0);
            return ObjectWrite(serverID, index, subIndex, tmp, out errorCode);
        }

        public CANOpenStatus ObjectWrite(U8 serverID, U16 index, U8 subIndex, short value, out CANErrorCodes errorCode) {
            var tmp = new byte[2];
            SerializationHelper.SetShortValue(value, tmp, 0);
            return ObjectWrite(serverID, index, subIndex, tmp, out errorCode);
        }

        public CANOpenStatus ObjectWrite(U8 serverID, U16 index, U8 subIndex, U32 value, out CANErrorCodes errorCode) {
            var tmp = new byte[4];
            SerializationHelper.SetUintValue(value, tmp, 0);
            return ObjectWrite(serverID, index, subIndex, tmp, out errorCode);
        }

        public CANOpenStatus ObjectWrite(U8 serverID, U16 index, U8 subIndex, S32 value, out CANErrorCodes errorCode) {
            var tmp = new byte[4];
            SerializationHelper.SetIntValue(value, tmp, 0);
            return ObjectWrite(serverID, index, subIndex, tmp, out errorCode);
        }

        public CANOpenStatus ObjectWrite(U8 serverID, U16 index, U8 subIndex, U64 value, out CANErrorCodes errorCode) {
            var tmp = new byte[8];
            SerializationHelper.SetUlongValue(value, tmp, 0);
            return ObjectWrite(serverID, index, subIndex, tmp, out errorCode);
        }

        public CANOpenStatus ObjectWrite(U8 serverID, U16 index, U8 subIndex, S64 value, out CANErrorCodes errorCode) {
            var tmp = new byte[8];
            SerializationHelper.SetLongValue(value, tmp, 0);
            return ObjectWrite(serverID, index, subIndex, tmp, out errorCode);
        }

        /// <summary>
        /// Every synchronous write funnels through here. It waits for the asynchronous queue to
        /// drain, then writes under the transfer lock.
        /// </summary>
        public CANOpenStatus ObjectWrite(U8 serverID, U16 index, U8 subIndex, Byte[] data, out CANErrorCodes errorCode) {
            // On timeout nothing is sent. errorCode is NO_ERROR because no server was involved.
            if (!m_asyncTransferCounterEvent.Wait((int)m_responseTimeout)) {
                CANStateRelay.Instance.AddMessage(this, $"SDO Synchronous write timed-out due to ongoing asynchronous operation. Index ({index:X04}), SubIndex ({subIndex:X02}).", MonitorMessageLevel.Error);
                errorCode = CANErrorCodes.NO_ERROR;
                return CANOpenStatus.CANOPEN_ASYNC_TRANSFER;
            }

            lock (m_transferLock) {
                return InternalObjectWrite(serverID, index, subIndex, data, out errorCode);
            }
        }

        /// <summary>
        /// Chooses expedited download for payloads of up to 4 bytes and segmented download
        /// otherwise, then blocks in Synchronize until the handlers finish.
        /// </summary>
        private CANOpenStatus InternalObjectWrite(U8 serverID, U16 index, U8 subIndex, Byte[] data, out CANErrorCodes errorCode) {
            var ret = CANOpenStatus.CANOPEN_ERROR;

            // A null or empty payload becomes one zero byte. This keeps the valid-byte count
            // between 1 and 4, which SetClientCommandSpecifierInitialDownloadRequest requires.
            if(data == null || data.Length == 0) {
                data = new byte[1];
            }

            SetConnectedServerID(serverID);

            m_appIndex = index;
            m_appSubIndex = subIndex;

            // The payload is staged in the shared buffer and rewound so segment handlers read it
            // from the start. HandleInitialDownloadResponse later uses the buffer length to tell
            // expedited from segmented.
            m_appBuffer.Write(data, 0, data.Length);
            m_appBuffer.Seek(0, SeekOrigin.Begin);

            m_remoteNodeErrorCode = CANErrorCodes.NO_ERROR;

            // For 2 bytes the request is expedited with size included: 0x20 | (2 unused bytes <<
            // 2) | 0x02 | 0x01 = 0x2B, and the two bytes ride in the request itself.
            if (data.Length <= 4) {
                SetClientCommandSpecifierInitialDownloadRequest((byte)data.Length, true, true);
                SetMultiplexor(index, subIndex);
                // The payload is packed into an unsigned value so SetData can place exactly
                // data.Length bytes in the frame's data field.
                U32 dataToSet = (U32)SerializationHelper.ConvertByteArrayToUValue(data, 0, (byte)data.Length);
                SetData(dataToSet, (byte)data.Length);
                SetState(SDOClientWaitStates.WAIT_INITIATE_DOWNLOAD_RESPONSE, true);

                ret = Synchronize();
            } else {
                // For longer payloads the request is 0x21, size indicated but not expedited,
                // carrying the total length. For example a 10-byte payload announces 10, then
                // follows with segments of 7 and 3 bytes.
                SetClientCommandSpecifierInitialDownloadRequest(4, false, true);
                SetMultiplexor(index, subIndex);
                SetData((U32)data.Length, 4);
                SetState(SDOClientWaitStates.WAIT_INITIATE_DOWNLOAD_RESPONSE, true);

                ret = Synchronize();
            }

            // The shared buffer is emptied whether the transfer succeeded or not, so the next
            // transfer does not inherit leftover bytes.
            m_appBuffer.SetLength(0);
            m_appBuffer.Seek(0, SeekOrigin.Begin);

            errorCode = m_remoteNodeErrorCode;

            if (ret != CANOpenStatus.CANOPEN_OK) {
                CANStateRelay.Instance.AddMessage(this, $"SDO Write error detected. Error ({ret}), RemoteNodeReason ({errorCode}), Index ({index:X04}), SubIndex ({subIndex:X02}).", MonitorMessageLevel.Error);
            }
            return ret;
        }
        #endregion

        #region Sync Write Block Public Object dictionary Methods
        /// <summary>
        /// Block write to the connection's default node.
        /// </summary>
        public CANOpenStatus ObjectWriteBlock(U16 index, U8 subIndex, Byte[] data, out CANErrorCodes errorCode) {
            return ObjectWriteBlock(ConnectionOptions.ClientID, index, subIndex, data, out errorCode);
        }

        /// <summary>
        /// Block writes obey the same asynchronous-queue wait and lock as plain writes.
        /// </summary>
        public CANOpenStatus ObjectWriteBlock(U8 serverID, U16 index, U8 subIndex, Byte[] data, out CANErrorCodes errorCode) {
            if (!m_asyncTransferCounterEvent.Wait((int)m_responseTimeout)) {
                CANStateRelay.Instance.AddMessage(this, $"SDO Synchronous write timed-out due to ongoing asynchronous operation. Index ({index:X04}), SubIndex ({subIndex:X02}).", MonitorMessageLevel.Error);
                errorCode = CANErrorCodes.NO_ERROR;
                return CANOpenStatus.CANOPEN_ASYNC_TRANSFER;
            }

            lock (m_transferLock) {
                return InternalObjectWriteBlock(serverID, index, subIndex, data, out errorCode);
            }
        }

        /// <summary>
        /// Starts a block download of the whole array. The following segments are sent from inside
        /// the frame handlers, in blocks sized by the server.
        /// </summary>
        private CANOpenStatus InternalObjectWriteBlock(U8 serverID, U16 index, U8 subIndex, Byte[] data, out CANErrorCodes errorCode) {
            SetConnectedServerID(serverID);

            m_appIndex = index;
            m_appSubIndex = subIndex;

            m_appBuffer.Write(data, 0, data.Length);
            m_appBuffer.Seek(0, SeekOrigin.Begin);

            m_remoteNodeErrorCode = CANErrorCodes.NO_ERROR;
            errorCode = CANErrorCodes.NO_ERROR;

            // Byte 0 becomes 0xC2, or 0xC6 when a CRC is requested, with the size-indicated bit
            // always set.
            SetClientCommandSpecifierInitialBlockDownloadRequest(m_crcRequested, true);
            SetMultiplexor(index, subIndex);
            // The 4-byte size field carries the total payload length.
            SetData((U32)data.Length, 4);
            SetState(SDOClientWaitStates.WAIT_INITIATE_DOWNLOAD_BLOCK_RESPONSE, true);

            var result = Synchronize();

            m_appBuffer.SetLength(0);
            m_appBuffer.Seek(0, SeekOrigin.Begin);

            errorCode = m_remoteNodeErrorCode;

            // Points the COB-IDs back at the connection's default node after the block download
            // ends.
            SetConnectedServerID(ConnectionOptions.ClientID);

            return result;
        }
        #endregion

        #region AsyncThread Logic

        /// <summary>
        /// Set by CanHardwareConnect and cleared by CanHardwareDisconnect after Join.
        /// </summary>
        private Thread m_asyncThread = null;
        /// <summary>
        /// Pending asynchronous requests in arrival order. It is replaced, not cleared, on
        /// disconnect.
        /// </summary>
        private ConcurrentQueue<SDOAsyncTransferItem> m_asyncTransferQueue = new ConcurrentQueue<SDOAsyncTransferItem>();
        /// <summary>
        /// Set to make the worker loop exit; reset before each new worker starts.
        /// </summary>
        private ManualResetEvent m_asyncTransferExitEvent = new ManualResetEvent(false);
        /// <summary>
        /// Holds the number of queued or running asynchronous items. Zero means idle, and
        /// synchronous calls wait for it.
        /// </summary>
        private CountdownEvent m_asyncTransferCounterEvent = new CountdownEvent(0);
        // Held for the whole of each transfer, synchronous or queued, so that only one at a time
        // drives the shared state machine and buffer.
        private readonly Object m_transferLock = new Object();

        /// <summary>
        /// Raised on the worker thread, outside the transfer lock, once per item that was run. It
        /// carries the item with its status, error code and any data read.
        /// </summary>
        public event EventHandler<SDOClientAsyncTransferCompletedEventArgs> AsyncTransferComplete;

        /*
         * Async SDO requests are usually trigger, wait and return form a synchronous state machine, 
         * that as long as no one one else is communicating with the server we can simpley continue. 
         * But while waiting for a response but by triggering more asynchronous methods we have 
         * got into concurrency deadlock with our selfs.
         * 
         * Therefor all asynchronous observers are queued and process in order on this async thread.
         */
        private void ProcessAsyncRequests() {
            // The exit event is polled every millisecond. Items are taken one at a time in queue
            // order, so only one transfer ever drives the shared state machine from this thread,
            // and the lock keeps a synchronous transfer from running beside it.
            while (!m_asyncTransferExitEvent.WaitOne(1)) {
                SDOAsyncTransferItem item;
                // Only one item is taken per loop, and an empty queue just loops back to the 1 ms
                // exit check.
                if (m_asyncTransferQueue.TryDequeue(out item)) {
                    // The same lock as the synchronous paths, so a synchronous call that passed
                    // its counter wait cannot change shared state during this item.
                    lock (m_transferLock) {
                        switch (item.Operation) {
                            case SDOClientAsyncTransferOperation.Read: {
                                    // Each Internal method fills the item's status, data and error
                                    // code in place, so the event handler sees the results on the
                                    // same object.
                                    item.OperationStatus = InternalObjectRead(item.NodeID, item.Index, item.SubIndex, out item.Data, out item.ErrorCode);
                                    break;
                                }

                            case SDOClientAsyncTransferOperation.ReadBlock: {
                                    item.OperationStatus = InternalObjectReadBlock(item.NodeID, item.Index, item.SubIndex, item.BlockSize, item.PST, out item.Data, out item.ErrorCode);
                                    break;
                                }

                            case SDOClientAsyncTransferOperation.Write: {
                                    item.OperationStatus = InternalObjectWrite(item.NodeID, item.Index, item.SubIndex, item.Data, out item.ErrorCode);
                                    break;
                                }

                            case SDOClientAsyncTransferOperation.WriteBlock: {
                                    item.OperationStatus = InternalObjectWriteBlock(item.NodeID, item.Index, item.SubIndex, item.Data, out item.ErrorCode);
                                    break;
                                }
                        }
                    }

                    // The count is still raised while the handler runs. A synchronous transfer
                    // started from inside the handler therefore waits its full ResponseTimeout and
                    // returns CANOPEN_ASYNC_TRANSFER.
                    AsyncTransferComplete?.Invoke(this, new SDOClientAsyncTransferCompletedEventArgs(item));
                    // Signal is called once per dequeued item, matching the one count added when
                    // it was queued. When it reaches zero, waiting synchronous calls proceed.
                    m_asyncTransferCounterEvent.Signal();
                }
            }
        }
        #endregion

        #region CanFrameConsumer
        /// <summary>
        /// Called for received frames. It runs the handler for the current wait state, and that
        /// handler may itself send the next request. The status it returns goes back to the caller,
        /// while the waiting transfer is woken through m_transferNextStageOrErrored.
        /// </summary>
        protected override CANOpenStatus CanFrameConsumer(Int32 id, Byte[] data, UInt32 dlc, CANMessageType flags, UInt64 timestamp) {
            //first we extract the data from the message frame, so validate data size etc...

            var ret = GetFrameData(id, data, dlc);

            if (ret == CANOpenStatus.CANOPEN_OK) {
                // Every accepted frame restarts the response timer, so ResponseTimeout limits the
                // gap between frames rather than the length of the whole transfer.
                SetLatestEventTimestamp();

                //an abort transfer can be trigger at any point in the transfer, so it is checked at forehand so the client can abort
                //(but for the segments of an upload block, which start with a sequence number)
                if (m_state != SDOClientWaitStates.WAIT_UPLOAD_BLOCK_RESPONSE && GetClientServerCommandSpecifierAbortTransfer() == SDOAbortCommand.AbortTransfer) {
                    // The machine is only stopped here when HandleRemoteAbort reports a failure.
                    // Synchronize also ends the transfer by itself once m_remoteNodeErrorCode is
                    // no longer NO_ERROR.
                    if (HandleRemoteAbort() != CANOpenStatus.CANOPEN_OK) {
                        SetState(SDOClientWaitStates.UNACTIVE);
                        m_transferNextStageOrErrored.Set();
                        // The abort frame ends the transfer; it is no reply to a later one.
                        return CANOpenStatus.CANOPEN_REMOTE_NODE_ABORT;
                    }
                }

                //and we hanldle each possible state of the SDO client and server state machine
                switch (m_state) {
                    // States that expect a server reply map one-to-one to handlers. Each handler
                    // reads m_rxData as filled by GetFrameData above.
                    case SDOClientWaitStates.WAIT_INITIATE_UPLOAD_RESPONSE: {
                            ret = HandleInitialUploadResponse();
                            break;
                        }

                    case SDOClientWaitStates.WAIT_UPLOAD_SEGMENT_RESPONSE: {
                            ret = HandleSegmentUploadResponse();
                            break;
                        }

                    case SDOClientWaitStates.WAIT_INITIATE_DOWNLOAD_RESPONSE: {
                            ret = HandleInitialDownloadResponse();
                            break;
                        }

                    case SDOClientWaitStates.WAIT_DOWNLOAD_SEGMENT_RESPONSE: {
                            ret = HandleSegmentDownloadResponse();
                            break;
                        }

                    //for the block read cases
                    case SDOClientWaitStates.WAIT_INITIATE_UPLOAD_BLOCK_RESPONSE: {
                            ret = HandleInitialUploadBlockResponse();
                            break;
                        }

                    case SDOClientWaitStates.WAIT_UPLOAD_BLOCK_RESPONSE: {
                            ret = HandleUploadBlockResponse();
                            break;
                        }

                    case SDOClientWaitStates.WAIT_UPLOAD_END_BLOCK_RESPONSE: {
                            ret = HandleUploadEndBlockResponse();
                            break;
                        }

                    //for the block write cases
                    case SDOClientWaitStates.WAIT_INITIATE_DOWNLOAD_BLOCK_RESPONSE: {
                            ret = HandleInitialBlockDownloadResponse();
                            break;
                        }

                    //for the block write cases
                    case SDOClientWaitStates.SENDING_DOWNLOAD_BLOCK:
                    case SDOClientWaitStates.WAIT_DOWNLOAD_BLOCK_RESPONSE: {
                            ret = HandleDownloadBlockResponse();
                            break;
                        }

                    //for the block write cases
                    case SDOClientWaitStates.WAIT_DOWNLOAD_BLOCK_END: {
                            ret = HandleEndBlockDownloadResponse();
                            break;
                        }

                    // Frames arriving when no transfer is running, or after a cancel, are reported
                    // as not processed and change nothing.
                    case SDOClientWaitStates.CANCELLED:
                    case SDOClientWaitStates.UNACTIVE: {
                            ret = CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
                            break;
                        }

                    default: {
                            ret = CANOpenStatus.CANOPEN_INTERNAL_STATE_ERROR;
                            break;
                        }
                }
            }

            return ret;
        }

        #endregion

        #region State Machine
        /// <summary>
        /// Written by the frame handlers and by the transfer threads, and read by Synchronize while
        /// it polls; volatile makes each read see the latest write.
        /// </summary>
        private volatile SDOClientWaitStates m_state = SDOClientWaitStates.UNACTIVE;
        /// <summary>
        /// Auto-reset, so each Set wakes one wait in Synchronize. Synchronize also rechecks every
        /// 20 ms whether or not it was set.
        /// </summary>
        private AutoResetEvent m_transferNextStageOrErrored = new AutoResetEvent(false);
        /// <summary>
        /// Defaults to 100: milliseconds for the counter waits, and the units of the event
        /// timestamps in Synchronize.
        /// </summary>
        private U32 m_responseTimeout = 100;
        /// <summary>
        /// In an upload this is the block size the client requested. In a download it is the block
        /// size the server last granted.
        /// </summary>
        private byte m_blockSize;

        /// <summary>
        /// Sends the request already prepared in m_txData and waits until a handler sets UNACTIVE,
        /// the frame gap exceeds ResponseTimeout, or a remote abort is recorded. It returns
        /// m_transferResult as left by whichever ended the transfer.
        /// </summary>
        private CANOpenStatus Synchronize() {
            SetLatestEventTimestamp();

            // The first send's status is also the result a handler leaves in place when it
            // finishes without setting its own, as HandleUploadEndBlockResponse does on success.
            m_transferResult = WriteToCanBus();
            if (m_transferResult != CANOpenStatus.CANOPEN_OK) {
                SetState(SDOClientWaitStates.UNACTIVE);
                return m_transferResult;
            }

            // Handlers set UNACTIVE to finish, so the loop exits on the first check after that; a
            // handler may also have finished before the loop starts.
            while (m_state != SDOClientWaitStates.UNACTIVE) {
                m_transferNextStageOrErrored.WaitOne(20);

                // Example: with ResponseTimeout 100, if the last frame was stamped 1000 and the
                // clock now reads 1101, the transfer ends with CANOPEN_TIMEOUT.
                if ((GetLatestEventTimestamp() + m_responseTimeout) < GetCurrentTimeAsEventTimestamp()) {
                    SetState(SDOClientWaitStates.UNACTIVE);
                    m_transferResult = CANOpenStatus.CANOPEN_TIMEOUT;
                    break;
                }

                // A recorded server abort reason ends the transfer as CANOPEN_REMOTE_NODE_ABORT,
                // even if the state still shows an active stage.
                if (m_remoteNodeErrorCode != CANErrorCodes.NO_ERROR) {
                    SetState(SDOClientWaitStates.UNACTIVE);
                    m_transferResult = CANOpenStatus.CANOPEN_REMOTE_NODE_ABORT;
                    break;
                }

                // A handler that ends the transfer has already set its result.
                if (m_state == SDOClientWaitStates.UNACTIVE) {
                    break;
                }
            }

            return m_transferResult;
        }

        /// <summary>
        /// Plain calls cannot move an idle machine out of UNACTIVE, so a late frame handler cannot
        /// restart a finished transfer. Only the transfer starts pass override to begin a new one.
        /// </summary>
        private void SetState(SDOClientWaitStates state, bool @override = false) {
            //Even in async mode, when a hardware disconnect is triggered in the middle of the synchronous call it will seem as if that succeeeded
            if (m_state != SDOClientWaitStates.UNACTIVE || @override == true) {
                m_state = state;
            }
        }

        #endregion

        #region ClientCommandSpecifier
        /// <summary>
        /// 0x40 holds command specifier 2 in bits 5 to 7, the initiate upload request. The
        /// multiplexor is filled separately.
        /// </summary>
        private void SetClientCommandSpecifierInitialUploadRequest() {
            m_txData[0] = 0x40;
        }

        /// <summary>
        /// Bit 2 carries the CRC flag, so the byte is 0xA0 or 0xA4. The low bits stay 0, marking an
        /// initiate request.
        /// </summary>
        private void SetClientCommandSpecifierInitialUploadBlockRequest(bool crc) {
            U8 m = 0xA0;
            m |= (U8)(Convert.ToByte(crc) << 2);
            m_txData[0] = m;
        }

        /// <summary>
        /// 0xA3 tells the server to start sending the block segments after the initiate exchange.
        /// </summary>
        private void SetClientCommandSpecifierInitialUploadBlockResponse() {
            m_txData[0] = 0xA0 | 0x03;
        }

        /// <summary>
        /// Bit 4 carries the expected toggle, so requests alternate between 0x60 and 0x70.
        /// </summary>
        private void SetClientCommandSpecifierUploadSegmentRequest() {
            byte tmp = 0x60;
            tmp |= (byte)(Convert.ToByte(m_toggle) << 4);
            m_txData[0] = tmp;
        }

        /// <summary>
        /// Builds a block acknowledgement: 0xA0 with the subcommand in the low two bits (0xA2 for
        /// ss 2), then the last good sequence number and the block size for the next block. Values
        /// of ss above 3 are refused with CANOPEN_ARG_ERROR.
        /// </summary>
        private CANOpenStatus SetClientCommandSpecifierBlockUploadResponse(U8 ss, U8 ackSequence, U8 blockSize) {
            if (ss >= 0 && ss <= 3) {
                U8 cs = 0;
                cs |= 0xA0;
                cs |= ss;
                m_txData[0] = cs;

                SerializationHelper.SetByteValue(ackSequence, m_txData, 1);
                SerializationHelper.SetByteValue(blockSize, m_txData, 2);

                // Bytes 3 to 7 are cleared so bytes left from an earlier frame are not sent.
                return ClearTxCanDataField(3, 7);
            }
            return CANOpenStatus.CANOPEN_ARG_ERROR;
        }
        #endregion

        #region Server Command Specifier

        /// <summary>
        /// The server command specifier is the top three bits of byte 0. For example 0x43 &gt;&gt;
        /// 5 gives 2, an initiate upload response.
        /// </summary>
        private byte GetServerCommandSpecifier() {
            return (byte)((m_rxData[0] >> 5) & 0x7);
        }

        /// <summary>
        /// Accepts only command specifier 6. It reads the CRC support flag from bit 2, the size
        /// flag from bit 1 and the subcommand from bit 0.
        /// </summary>
        private CANOpenStatus GetServerCommandSpecifierInitialUploadBlockResponse(out Boolean crcRequested, out Boolean sizeIndicated, out U8 serverSubCommand) {
            crcRequested = false;
            sizeIndicated = false;
            serverSubCommand = 0;

            if (GetServerCommandSpecifier() == 6) {
                crcRequested = Convert.ToBoolean((m_rxData[0] >> 2) & 0x1);
                sizeIndicated = Convert.ToBoolean((m_rxData[0] >> 1) & 0x1);
                serverSubCommand = (byte)(m_rxData[0] & 0x1);
                return CANOpenStatus.CANOPEN_OK;
            } else {
                return CANOpenStatus.CANOPEN_UNEXPECTED_SCS;
            }
        }

        /// <summary>
        /// The end-block frame must have command specifier 6 with bit 0 set. Bits 2 to 4 give the
        /// number of unused bytes in the last segment, and bytes 1 and 2 hold the server's CRC.
        /// </summary>
        private CANOpenStatus GetServerCommandSpecifierEndBlockUploadRequest(out byte numberOfDataBytes, out ushort crc) {
            numberOfDataBytes = 0;
            crc = 0;

            U8 cs = m_rxData[0];
            byte scs = (byte)((cs >> 5) & 0x7);
            byte ccs = (byte)(cs & 0x1);

            if (scs == 6 && ccs == 1) {
                numberOfDataBytes = (byte)((cs >> 2) & 0x7);
                crc = SerializationHelper.GetUshortValue(m_rxData, 1);
                return CANOpenStatus.CANOPEN_OK;
            }
            return CANOpenStatus.CANOPEN_ERROR;
        }

        /// <summary>
        /// 0xA1 confirms the end of a block upload. The remaining bytes are cleared.
        /// </summary>
        private CANOpenStatus SetClientCommandSpecifierEndBlockUploadResponse() {
            U8 cs = 0;
            cs |= 0xA0;
            cs |= 0x01;
            SerializationHelper.SetByteValue(cs, m_txData, 0);

            return ClearTxCanDataField(1, 7);
        }

        /// <summary>
        /// Example 0x43: n = (0x43 &gt;&gt; 2) &amp; 3 = 0 unused bytes, expedited = 1 and size =
        /// 1, so all four data bytes are valid.
        /// </summary>
        private CANOpenStatus GetServerCommandSpecifierInitialUploadResponse(out U8 noOfDataBytes, out Boolean expedited, out Boolean sizeIncluded) {
            noOfDataBytes = 0;
            expedited = false;
            sizeIncluded = false;

            if (GetServerCommandSpecifier() == 2) {
                noOfDataBytes = (byte)((m_rxData[0] >> 2) & 0x3);
                expedited = Convert.ToBoolean((m_rxData[0] >> 1) & 0x1);
                sizeIncluded = Convert.ToBoolean((m_rxData[0] >> 0) & 0x1);
                return CANOpenStatus.CANOPEN_OK;
            } else {
                return CANOpenStatus.CANOPEN_UNEXPECTED_SCS;
            }
        }

        /// <summary>
        /// Example 0x0B: command specifier 0, toggle 0, n = (0x0B &gt;&gt; 1) &amp; 7 = 5 unused
        /// bytes, so 2 data bytes remain, and c = 1 marks the last segment.
        /// </summary>
        private CANOpenStatus GetServerCommandSpecifierUploadSegmentResponse(out Boolean toggle, out U8 noOfDataBytes, out Boolean endOfSegments) {
            toggle = false;
            noOfDataBytes = 0;
            endOfSegments = false;

            if (GetServerCommandSpecifier() == 0) {
                toggle = Convert.ToBoolean((m_rxData[0] >> 4) & 0x1);
                noOfDataBytes = (byte)((m_rxData[0] >> 1) & 0x7);
                endOfSegments = Convert.ToBoolean((m_rxData[0] >> 0) & 0x1);
                return CANOpenStatus.CANOPEN_OK;
            } else {
                return CANOpenStatus.CANOPEN_UNEXPECTED_SCS;
            }
        }

        #endregion

        #region Uploading


        /// <summary>
        /// Handles the first upload reply. Expedited data finishes the transfer at once; otherwise
        /// it sends the first segment request and moves to the segment stage.
        /// </summary>
        private CANOpenStatus HandleInitialUploadResponse() {
            byte noOfDataBytes = 0;
            bool dataSizeIncluded = false;
            bool expedited = false;

            CANOpenStatus ret = GetServerCommandSpecifierInitialUploadResponse(out noOfDataBytes, out expedited, out dataSizeIncluded);

            if (ret != CANOpenStatus.CANOPEN_OK) {
                // A reply with the wrong command specifier is aborted toward the server with
                // COMMAND_SPECIFIER_UNKNOWN. The waiter is woken with the failing status.
                SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
                WriteToCanBus();

                m_transferResult = ret;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return ret;
            }

            U16 packetIndex = 0;
            U8 packetSubIndex = 0;
            GetMultiplexor(out packetIndex, out packetSubIndex);

            // A reply for a different object is ignored without changing the state, so the
            // transfer keeps waiting for the matching one.
            if (m_appIndex != packetIndex || m_appSubIndex != packetSubIndex) {
                return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
            }

            U32 settedData = 0;
            U8 settedBytes = 0;
            // noOfDataBytes is the unused-byte count from the header. GetData uses it to decide
            // how many of the four data bytes it returns in settedBytes.
            ret = GetData(out settedData, out settedBytes, noOfDataBytes);
            if (ret != CANOpenStatus.CANOPEN_OK) {
                SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.GENERAL_ERROR);
                WriteToCanBus();

                m_transferResult = ret;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return ret;
            }

            // An expedited reply already holds the value, so its bytes are appended and the
            // transfer ends with CANOPEN_OK.
            if (expedited) {
                //when we get expedited transfer, we just use the data setted
                m_appBuffer.Write(SerializationHelper.ConvertValueToByteArray(settedData, settedBytes), 0, settedBytes);

                m_transferResult = CANOpenStatus.CANOPEN_OK;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return CANOpenStatus.CANOPEN_OK;
            }

            // A non-expedited reply, with or without its size, switches to segmented upload. The
            // first segment request always carries toggle 0.
            //we setup for the next request
            m_toggle = false;

            // The first segment request is 0x60, toggle 0. Clearing bytes 1 to 7 removes the
            // multiplexor left in the frame from the initiate request.
            SetClientCommandSpecifierUploadSegmentRequest();
            ClearTxCanDataField(1, 7);

            //we can proceed to the next state
            SetState(SDOClientWaitStates.WAIT_UPLOAD_SEGMENT_RESPONSE);
            // The state is switched and the waiter woken before the request goes out, so a fast
            // reply is routed to the segment handler.
            m_transferNextStageOrErrored.Set();
            return WriteToCanBus();
        }

        /// <summary>
        /// Handles one upload segment: checks the specifier and toggle, appends the data, then
        /// either finishes or requests the next segment with the toggle flipped.
        /// </summary>
        private CANOpenStatus HandleSegmentUploadResponse() {
            bool toggle = false;
            byte noOfDataBytes = 0;
            bool endOfSegments = false;

            CANOpenStatus ret = GetServerCommandSpecifierUploadSegmentResponse(out toggle, out noOfDataBytes, out endOfSegments);

            if (ret != CANOpenStatus.CANOPEN_OK) {
                SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
                WriteToCanBus();

                m_transferResult = ret;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return ret;
            }

            // The server must echo the toggle of the request. If the client sent toggle 1 and the
            // reply carries 0, the transfer is aborted with TOGGLE_BIT_NOT_ALTERED.
            if (toggle != m_toggle) {
                SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.TOGGLE_BIT_NOT_ALTERED);
                WriteToCanBus();

                m_transferResult = CANOpenStatus.CANOPEN_TOGGLE;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return CANOpenStatus.CANOPEN_TOGGLE;
            }

            byte[] dataRead = new byte[8];
            U8 bytesRead = 0;
            // The header's unused-byte count decides how many of the seven data bytes are kept;
            // for n = 5 only 2 are appended.
            ret = GetSegmentData(out dataRead, out bytesRead, noOfDataBytes);
            if (ret != CANOpenStatus.CANOPEN_OK) {
                SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.GENERAL_ERROR);
                WriteToCanBus();

                m_transferResult = ret;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return ret;
            }

            m_appBuffer.Write(dataRead, 0, bytesRead);

            // The last-segment flag ends the transfer successfully after its bytes are stored.
            if (endOfSegments) {
                m_transferResult = CANOpenStatus.CANOPEN_OK;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return CANOpenStatus.CANOPEN_OK;
            }

            // The toggle is flipped before building the request, so it alternates 0, 1, 0 from one
            // segment to the next.
            Toggle();
            SetClientCommandSpecifierUploadSegmentRequest();
            ClearTxCanDataField(1, 7);

            m_transferNextStageOrErrored.Set();
            return WriteToCanBus();
        }

        #region Block

        /// <summary>
        /// Handles the server's answer to the block upload request. It records whether the server
        /// supports CRC, then sends the start command that lets segments flow.
        /// </summary>
        private CANOpenStatus HandleInitialUploadBlockResponse() {
            Boolean sizeIndicated = false;
            byte serverSubCommand = 0;

            // The server's CRC flag goes into a shared field, which HandleUploadEndBlockResponse
            // reads together with the client's own request.
            CANOpenStatus ret = GetServerCommandSpecifierInitialUploadBlockResponse(out m_crcSupported, out sizeIndicated, out serverSubCommand);

            if (ret != CANOpenStatus.CANOPEN_OK) {
                SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
                WriteToCanBus();

                m_transferResult = ret;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return ret;
            }

            U16 packetIndex = 0;
            U8 packetSubIndex = 0;
            GetMultiplexor(out packetIndex, out packetSubIndex);

            if (m_appIndex != packetIndex || m_appSubIndex != packetSubIndex) {
                return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
            }

            // Sends 0xA3 with zeroed data bytes. The state moves to collecting segments, where the
            // abort check in CanFrameConsumer is skipped.
            SetClientCommandSpecifierInitialUploadBlockResponse();
            SetData(0, 4);

            SetState(SDOClientWaitStates.WAIT_UPLOAD_BLOCK_RESPONSE);
            m_transferNextStageOrErrored.Set();
            return WriteToCanBus();
        }

        /// <summary>
        /// Handles one segment of an upload block. Byte 0 holds the last-segment flag and sequence
        /// number, and the other seven bytes are data.
        /// </summary>
        private CANOpenStatus HandleUploadBlockResponse() {
            CANOpenStatus ret = CANOpenStatus.CANOPEN_ERROR;

            bool lastSegment = false;
            byte blockSegmentCounter = 0;

            GetBlockSegmentHeader(out lastSegment, out blockSegmentCounter);

            // A segment out of order triggers an acknowledgement of the last good one so the
            // server can resend. Expecting 4 but receiving 5 sends an ack of 3 with the same block
            // size, and the expected number stays 4.
            if (m_blockSegmentCount != blockSegmentCounter) {
                //fail state lets attempt to recover
                if (m_blockSegmentCount > 0) {
                    SetClientCommandSpecifierBlockUploadResponse(2, (byte)(m_blockSegmentCount - 1), m_blockSize);
                    return WriteToCanBus();
                } else {
                    SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.INVALID_BLOCK_SIZE);
                    WriteToCanBus();

                    m_transferResult = CANOpenStatus.CANOPEN_ERROR;
                    SetState(SDOClientWaitStates.UNACTIVE);
                    return CANOpenStatus.CANOPEN_ERROR;
                }
            }

            byte[] dataRead = new byte[7];
            U8 bytesRead = 0;
            // All seven bytes are kept. Padding in the final segment is trimmed later, using the
            // count in the end-block frame.
            GetSegmentData(out dataRead, out bytesRead, 0);

            m_appBuffer.Write(dataRead, 0, bytesRead);

            // A block ends at the last segment or when the sequence number reaches the requested
            // size. With block size 4 the acknowledgement goes out after segment 4, carrying 4.
            if (lastSegment || blockSegmentCounter >= m_blockSize) {
                ret = SetClientCommandSpecifierBlockUploadResponse(2, blockSegmentCounter, m_blockSize);
                if (ret == CANOpenStatus.CANOPEN_OK) {
                    //setup for receiving the next block segment
                    if (lastSegment) {
                        SetState(SDOClientWaitStates.WAIT_UPLOAD_END_BLOCK_RESPONSE);
                    } else {
                        // The next block's sequence numbers start again at 1, and the state stays
                        // on collecting segments.
                        m_blockSegmentCount = 1;
                    }

                    return WriteToCanBus();
                }
            } else {
                // No acknowledgement is sent mid-block; the method only advances the expected
                // sequence number.
                m_blockSegmentCount++;
            }

            return ret;
        }

        /// <summary>
        /// Handles the server's end-block frame: trims padding, checks the CRC when both sides
        /// agreed to one, then confirms the end and sets UNACTIVE without a signal, so Synchronize
        /// notices on its next 20 ms poll.
        /// </summary>
        private CANOpenStatus HandleUploadEndBlockResponse() {
            CANOpenStatus ret = CANOpenStatus.CANOPEN_ERROR;

            byte numberOfDataBytes = 0;
            ushort crc = 0;
            // numberOfDataBytes counts the unused bytes of the last segment, which are cut from
            // the buffer. If the last segment held 4 real bytes, n is 3 and the buffer shrinks by
            // 3.
            ret = GetServerCommandSpecifierEndBlockUploadRequest(out numberOfDataBytes, out crc);
            if (ret != CANOpenStatus.CANOPEN_OK) {
                SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
                WriteToCanBus();

                m_transferResult = ret;
                SetState(SDOClientWaitStates.UNACTIVE);
                return ret;
            }

            //remove the number of redundant bytes
            m_appBuffer.SetLength(m_appBuffer.Length - numberOfDataBytes);

            // The CRC is checked only when this client asked for one and the server reported
            // support; otherwise the received crc value is ignored.
            if (m_crcRequested && m_crcSupported) {
                ushort calculatedCRC = CalculateCRC(0, m_appBuffer);

                if (crc != calculatedCRC) {
                    SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.CRC_ERROR);
                    WriteToCanBus();

                    m_transferResult = CANOpenStatus.CANOPEN_ERROR;
                    SetState(SDOClientWaitStates.UNACTIVE);
                    return CANOpenStatus.CANOPEN_ERROR;
                }
            }

            SetClientCommandSpecifierEndBlockUploadResponse();

            // On success no result is written here, so Synchronize returns the OK set when the
            // first request was sent.
            SetState(SDOClientWaitStates.UNACTIVE);
            return WriteToCanBus();
        }
        #endregion
        #endregion


        #region Downloding

        #region ClientCommandSpecifier
        /// <summary>
        /// Packs an initiate download byte: 0x20 | (4 - valid) &lt;&lt; 2 | expedited &lt;&lt; 1 |
        /// sizeIncluded. valid must be 1 to 4; for 4 valid bytes with expedited off and size on it
        /// gives 0x21.
        /// </summary>
        private CANOpenStatus SetClientCommandSpecifierInitialDownloadRequest(byte valid, bool expedited, bool sizeIncluded) {
            byte invalid = (byte)(4 - valid);

            if (invalid >= 0 && invalid <= 3) {
                U8 tmp = 0x20;
                tmp |= (byte)(invalid << 2);
                tmp |= (byte)(Convert.ToByte(expedited) << 1);
                tmp |= Convert.ToByte(sizeIncluded);
                m_txData[0] = tmp;
                return CANOpenStatus.CANOPEN_OK;
            }
            return CANOpenStatus.CANOPEN_ARG_ERROR;
        }

        /// <summary>
        /// Packs a download segment byte: toggle in bit 4, unused bytes (7 - valid) in bits 1 to 3,
        /// last flag in bit 0. Example: 3 valid bytes, toggle 1, last gives 0x10 | 0x08 | 0x01 =
        /// 0x19.
        /// </summary>
        private CANOpenStatus SetClientCommandSpecifierDownloadSegmentRequest(byte valid, bool endOfSegments) {
            byte invalid = (byte)(7 - valid);

            if (invalid >= 0 && invalid <= 7) {
                byte tmp = 0;
                tmp |= (byte)(Convert.ToByte(m_toggle) << 4);
                tmp |= (byte)(invalid << 1);
                tmp |= Convert.ToByte(endOfSegments);
                m_txData[0] = tmp;
                return CANOpenStatus.CANOPEN_OK;
            }
            return CANOpenStatus.CANOPEN_ARG_ERROR;
        }

        #region Block

        /// <summary>
        /// Block download initiate byte: 0xC0 with CRC in bit 2 and size-indicated in bit 1. Bit 0
        /// stays 0 for the initiate subcommand.
        /// </summary>
        private void SetClientCommandSpecifierInitialBlockDownloadRequest(bool crcSupport, bool sizeIncluded) {
            byte command = 0xC0;
            command |= (byte)(Convert.ToByte(crcSupport) << 2);
            command |= (byte)(Convert.ToByte(sizeIncluded) << 1);
            command |= 0x00;
            m_txData[0] = command;
        }

        /// <summary>
        /// End-block download byte: 0xC0 | n &lt;&lt; 2 | 0x01 followed by the CRC in bytes 1 and
        /// 2. With n = 4 byte 0 is 0xD1, and n must be 0 to 7.
        /// </summary>
        private CANOpenStatus SetClientCommandSpecifierEndBlockDownloadRequest(byte n, ushort crc) {
            if (n >= 0 && n <= 7) {
                byte cs = 0;

                cs = 0xC0;
                cs |= (byte)(n << 2);
                cs |= 0x01;

                m_txData[0] = cs;

                SerializationHelper.SetUshortValue(crc, m_txData, 1);

                return ClearTxCanDataField(3, 7);
            }
            return CANOpenStatus.CANOPEN_ERROR;
        }
        #endregion
        #endregion

        #region Server Command Specifier

        /// <summary>
        /// Command specifier 3 is the only acceptable answer to an initiate download.
        /// </summary>
        private CANOpenStatus GetServerCommandSpecifierInitialDownloadResponse() {
            if (GetServerCommandSpecifier() == 3) {
                return CANOpenStatus.CANOPEN_OK;
            } else {
                return CANOpenStatus.CANOPEN_UNEXPECTED_SCS;
            }
        }

        /// <summary>
        /// Command specifier 1 marks a segment download reply, and the server's toggle is read from
        /// bit 4.
        /// </summary>
        private CANOpenStatus GetServerCommandSpecifierDownloadSegmentResponse(out Boolean toggle) {
            toggle = false;
            if (GetServerCommandSpecifier() == 1) {
                toggle = Convert.ToBoolean((m_rxData[0] >> 4) & 0x1);
                return CANOpenStatus.CANOPEN_OK;
            } else {
                return CANOpenStatus.CANOPEN_UNEXPECTED_SCS;
            }
        }

        #region Block
        /// <summary>
        /// Accepts command specifier 5 only when bit 1 is clear (an initiate answer), and returns
        /// the server's CRC support from bit 2.
        /// </summary>
        private CANOpenStatus GetServerCommandSpecifierInitialBlockDownloadResponse(out Boolean sc) {
            sc = false;

            if (GetServerCommandSpecifier() == 5) {
                U8 cs = m_rxData[0];
                if ((cs & 0x2) == 0) {
                    sc = Convert.ToBoolean((cs >> 2) & 0x1);
                    return CANOpenStatus.CANOPEN_OK;
                }
            }
            return CANOpenStatus.CANOPEN_UNEXPECTED_SCS;
        }

        /// <summary>
        /// Reads an acknowledgement with command specifier 5: the subcommand from the low two bits,
        /// then the server's last good sequence number and its next block size.
        /// </summary>
        private CANOpenStatus GetServerCommandSpecifierBlockDownloadResponse(out byte ss, out byte ackSequence, out byte blockSize) {
            byte scs = 0;
            ss = 0;
            ackSequence = 0;
            blockSize = 0;

            U8 cs = m_rxData[0];
            scs = (byte)((cs >> 5) & 0x7);
            ss = (byte)((cs >> 0) & 0x3);

            if (scs == 5) {
                ackSequence = SerializationHelper.GetByteValue(m_rxData, 1);
                blockSize = SerializationHelper.GetByteValue(m_rxData, 2);
                return CANOpenStatus.CANOPEN_OK;
            }
            return CANOpenStatus.CANOPEN_ERROR;
        }

        /// <summary>
        /// Accepts only command specifier 5 with subcommand 1, the end-block confirmation.
        /// </summary>
        private CANOpenStatus GetServerCommandSpecifierEndBlockDownloadResponse() {
            U8 cs = m_rxData[0];
            byte scs = (byte)((cs >> 5) & 0x7);
            byte ss = (byte)((cs >> 0) & 0x3);

            if (scs == 5 && ss == 1) {
                return CANOpenStatus.CANOPEN_OK;
            }
            return CANOpenStatus.CANOPEN_ERROR;
        }
        #endregion
        #endregion

        /// <summary>
        /// Handles the reply to an initiate download. An expedited write finishes here; a segmented
        /// one sends its first segment of up to 7 bytes with toggle 0.
        /// </summary>
        private CANOpenStatus HandleInitialDownloadResponse() {
            CANOpenStatus ret = GetServerCommandSpecifierInitialDownloadResponse();

            if (ret != CANOpenStatus.CANOPEN_OK) {
                SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
                WriteToCanBus();

                m_transferResult = ret;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return ret;
            }

            U16 packetIndex = 0;
            U8 packetSubIndex = 0;
            GetMultiplexor(out packetIndex, out packetSubIndex);

            if (m_appIndex != packetIndex || m_appSubIndex != packetSubIndex) {
                return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
            }

            // The buffer holds 4 bytes or fewer only after an expedited request, whose data
            // already went out, so the reply completes the write.
            if (m_appBuffer.Length <= 4) {
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferResult = CANOpenStatus.CANOPEN_OK;
                m_transferNextStageOrErrored.Set();
                return CANOpenStatus.CANOPEN_OK;
            }

            // Takes at most 7 bytes. For a 10-byte payload the first segment carries 7, leaving 3.
            byte bytes = (byte)Math.Min(GetRestAppBuffer(), 7u);
            m_toggle = false; // first segment must be of toggle value 0, hence reset the toggle value
            ret = SetSegmentData(bytes);
            if (ret != CANOpenStatus.CANOPEN_OK) {
                SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.GENERAL_ERROR);
                WriteToCanBus();

                m_transferResult = ret;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return ret;
            }

            // If the first segment already used up the data (5 to 7 bytes in total), it is marked
            // last. Either way the next step is the segment reply.
            if (GetRestAppBuffer() <= 0) {
                SetClientCommandSpecifierDownloadSegmentRequest(bytes, true);
                SetState(SDOClientWaitStates.WAIT_DOWNLOAD_SEGMENT_RESPONSE);
                m_transferNextStageOrErrored.Set();
                return WriteToCanBus();
            } else {
                SetClientCommandSpecifierDownloadSegmentRequest(bytes, false);
                SetState(SDOClientWaitStates.WAIT_DOWNLOAD_SEGMENT_RESPONSE);
                m_transferNextStageOrErrored.Set();

                return WriteToCanBus();
            }

        }

        /// <summary>
        /// Handles each segment reply: checks the specifier and toggle, then ends once the buffer
        /// is used up, or sends the next segment with the toggle flipped.
        /// </summary>
        private CANOpenStatus HandleSegmentDownloadResponse() {
            CANOpenStatus ret = CANOpenStatus.CANOPEN_ERROR;

            bool toggle = false;
            ret = GetServerCommandSpecifierDownloadSegmentResponse(out toggle);

            if (ret != CANOpenStatus.CANOPEN_OK) {
                SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
                WriteToCanBus();

                m_transferResult = ret;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return ret;
            }

            if (toggle != m_toggle) {
                SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.TOGGLE_BIT_NOT_ALTERED);
                WriteToCanBus();

                m_transferResult = CANOpenStatus.CANOPEN_TOGGLE;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return CANOpenStatus.CANOPEN_TOGGLE;
            }

            // Continuing the 10-byte example: after the first reply 3 bytes remain and go out as
            // the last segment, and after the next reply none remain, so the write ends with OK.
            uint bytesLeft = GetRestAppBuffer();

            if (bytesLeft <= 0) {
                m_transferResult = CANOpenStatus.CANOPEN_OK;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return CANOpenStatus.CANOPEN_OK;
            } else if (bytesLeft > 7) {
                // Full segments of 7 bytes are never marked last, even when exactly 7 remain
                // beyond this one.
                Toggle();

                SetClientCommandSpecifierDownloadSegmentRequest(7, false);
                SetSegmentData(7);
                m_transferNextStageOrErrored.Set();
                return WriteToCanBus();
            } else {
                // Whatever remains, 1 to 7 bytes, goes out as the last segment with the valid
                // count encoded in the header.
                Toggle();

                byte lastbytes = (byte)bytesLeft;
                SetClientCommandSpecifierDownloadSegmentRequest(lastbytes, true);
                SetSegmentData(lastbytes);
                m_transferNextStageOrErrored.Set();
                return WriteToCanBus();
            }
        }

        #region Block

        /// <summary>
        /// Handles the server's answer to a block download request. It records CRC support, reads
        /// the server's block size and sends the first block.
        /// </summary>
        private CANOpenStatus HandleInitialBlockDownloadResponse() {

            CANOpenStatus ret = GetServerCommandSpecifierInitialBlockDownloadResponse(out m_crcSupported);

            if (ret != CANOpenStatus.CANOPEN_OK) {
                SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
                WriteToCanBus();

                m_transferResult = ret;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return ret;
            }

            U16 packetIndex = 0;
            U8 packetSubIndex = 0;
            GetMultiplexor(out packetIndex, out packetSubIndex);

            if (m_appIndex != packetIndex || m_appSubIndex != packetSubIndex) {
                return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
            }

            U32 settedData = 0;
            byte settedBytes = 0;
            // The server grants its block size in the data field. For example 0x0000007F allows up
            // to 127 segments per block.
            ret = GetData(out settedData, out settedBytes, 0);
            if (ret != CANOpenStatus.CANOPEN_OK) {
                SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.GENERAL_ERROR);
                WriteToCanBus();

                m_transferResult = ret;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return ret;
            }

            m_blockSegmentCount = 1;
            // Only the low byte is kept, as block sizes fit in one byte.
            m_blockSize = (byte)(settedData & 0xFF);

            return SendDownloadBlock();
        }

        /// <summary>
        /// Sends the segments of one block, up to the server's block size or the end of the data,
        /// then waits for the server's acknowledgement.
        /// </summary>
        private CANOpenStatus SendDownloadBlock() {
            // The sending state routes an early acknowledgement to HandleDownloadBlockResponse
            // while segments are still going out.
            SetState(SDOClientWaitStates.SENDING_DOWNLOAD_BLOCK);
            CANOpenStatus ret = CANOpenStatus.CANOPEN_OK;
            // The loop relies on SetBlockSegmentData moving the buffer position and
            // m_blockSegmentCount forward. It stops at a failure, past the block size, or when the
            // data runs out.
            while (ret == CANOpenStatus.CANOPEN_OK && m_blockSegmentCount <= m_blockSize && GetRestAppBuffer() > 0) {
                ret = SetBlockSegmentData();
                if (ret == CANOpenStatus.CANOPEN_OK) {
                    ret = WriteToCanBus();
                }
            }
            if (ret != CANOpenStatus.CANOPEN_OK) {
                SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.GENERAL_ERROR);
                WriteToCanBus();

                m_transferResult = ret;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return ret;
            }

            // After a complete block the client waits for the server's acknowledgement of the last
            // good sequence number.
            SetState(SDOClientWaitStates.WAIT_DOWNLOAD_BLOCK_RESPONSE);
            m_transferNextStageOrErrored.Set();
            return ret;
        }

        /// <summary>
        /// Handles a block acknowledgement. Depending on the acknowledged sequence number it
        /// resends lost segments, starts the next block, or sends the end-block request with the
        /// trailing padding count and CRC.
        /// </summary>
        private CANOpenStatus HandleDownloadBlockResponse() {
            byte ss = 0;
            byte ackSequence = 0;
            byte blockSize = 0;
            CANOpenStatus ret = GetServerCommandSpecifierBlockDownloadResponse(out ss, out ackSequence, out blockSize);
            if (ret != CANOpenStatus.CANOPEN_OK || ss != 2) {
                SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
                WriteToCanBus();

                m_transferResult = ret;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return ret;
            }

            // The server may change the block size in each acknowledgement; the new value limits
            // the next block sent.
            m_blockSize = blockSize;

            //if a part of the transmission was lost on the way, we need to retransmit from 
            if (ackSequence < m_blockSegmentCount - 1) {
                // After segments 1 to 5 are sent, m_blockSegmentCount is 6. An ack of 3 gives (6 -
                // 1) - 3 = 2 segments to resend.
                U32 backTransmitSegments = (m_blockSegmentCount - 1u) - ackSequence;

                if (GetRestAppBuffer() != 0) {
                    //we move back pointer if we have not tranish all data
                    m_appBuffer.Position -= backTransmitSegments * 7;
                } else {
                    //if we transferd all data already, then we should just move back to the last part that was lost
                    //, but the last segment holds only the rest of the data when the length is no multiple of 7
                    if (m_appBuffer.Length % 7 != 0) {
                        // If a 31-byte payload is fully sent and 2 segments are lost, the last
                        // holds 31 % 7 = 3 bytes. The position moves back (2 - 1) * 7 + 3 = 10, to
                        // the start of segment 4.
                        m_appBuffer.Position -= (backTransmitSegments - 1) * 7 + m_appBuffer.Length % 7;
                    } else {
                        m_appBuffer.Position -= backTransmitSegments * 7;
                    }
                }

                // With 2 segments to resend from count 6, the count becomes 4, so segments 4 and 5
                // go out again under their original numbers. Otherwise nothing is resent and
                // control falls through to the final signal.
                if (m_blockSegmentCount >= backTransmitSegments) {
                    m_blockSegmentCount -= (byte)backTransmitSegments;
                    return SendDownloadBlock();
                }
            } else if (ackSequence == m_blockSegmentCount - 1 && ss == 2) {
                //we are at the end
                if (GetRestAppBuffer() == 0) {
                    // n counts the unused bytes of the final segment. If it held 3 valid bytes, n
                    // is 4.
                    byte n = (byte)(7 - m_validBytesInLastSegmentInLastBlock);
                    ushort crc = 0;
                    if (m_crcRequested && m_crcSupported) {
                        crc = CalculateCRC(0, m_appBuffer);
                    }
                    ret = SetClientCommandSpecifierEndBlockDownloadRequest(n, crc);
                    if (ret == CANOpenStatus.CANOPEN_OK) {
                        SetState(SDOClientWaitStates.WAIT_DOWNLOAD_BLOCK_END);
                        m_transferNextStageOrErrored.Set();
                        return WriteToCanBus();
                    }
                } else {
                    // Everything sent so far was acknowledged but data remains, so a new block
                    // starts at sequence 1 using the block size just granted.
                    m_blockSegmentCount = 1;
                    return SendDownloadBlock();
                }
            } else {
                // An acknowledgement above the last sequence sent matches no case, so the transfer
                // is aborted and ends with CANOPEN_INTERNAL_STATE_ERROR.
                SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
                WriteToCanBus();

                m_transferResult = CANOpenStatus.CANOPEN_INTERNAL_STATE_ERROR;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
                return CANOpenStatus.CANOPEN_INTERNAL_STATE_ERROR;
            }
            // Reached after a send that did not end the transfer, so Synchronize wakes and
            // rechecks the state.
            m_transferNextStageOrErrored.Set();
            return ret;
        }

        /// <summary>
        /// A correct end-block confirmation finishes the download with OK. Any other frame is
        /// reported back as an error without changing the state, so the transfer waits on until a
        /// valid confirmation or the timeout.
        /// </summary>
        private CANOpenStatus HandleEndBlockDownloadResponse() {
            CANOpenStatus ret = GetServerCommandSpecifierEndBlockDownloadResponse();
            if (ret == CANOpenStatus.CANOPEN_OK) {
                m_transferResult = CANOpenStatus.CANOPEN_OK;
                SetState(SDOClientWaitStates.UNACTIVE);
                m_transferNextStageOrErrored.Set();
            }
            return ret;
        }

        #endregion
        #endregion
    }
}
