/*
 * Receives emergency frames from any node, decodes them and republishes them as MessageReceived
 * events. CanFrameConsumer claims every frame in the emergency range whether or not a handler is
 * attached, so later components never see those frames. Decoding and the relay log entry happen
 * only when a handler exists.
 */
namespace CANOpenManager.Components {
    using System;

    public sealed class EmcyServer: CANConnection {
        public event EventHandler<EmcyMessageEventArgs> MessageReceived;

        public EmcyServer() : base() {}

        protected override CANComponentPriority Priority {
            get { return CANComponentPriority.EMCY_Service; }
        }

        public override CANOpenStatus CanHardwareConnect(ConnectionOptions options) {
            return base.CanHardwareConnect(options);
        }

        public override CANOpenStatus CanHardwareDisconnect() {
            return base.CanHardwareDisconnect();
        }

        protected override CANOpenStatus CanFrameConsumer(Int32 id, Byte[] data, UInt32 dlc, CANMessageType flags, UInt64 timestamp) {
            // Accepts COB-IDs 0x81 to 0xFF and leaves 0x80 itself to SyncReceiver, which consumes
            // that ID.
            if(id > 0x80 && id < 0x100) {
                if(this.MessageReceived != null) {
                    Byte[] ErrorFields = new Byte[5];
                    // The node is the low 7 bits, e.g. 0x85 gives node 5.
                    Byte NodeID = (Byte)(id & 0x7F);
                    EMCYErrorCodes EMCYErrorCode = (EMCYErrorCodes)SerializationHelper.GetUshortValue(data, 0);
                    EMCYErrorRegistry ErrorRegister = (EMCYErrorRegistry)data[2];

                    // Copies at most 5 bytes of the manufacturer field; with a DLC of 6 only bytes
                    // 3 to 5 arrive, and ErrorFields ends with two zero bytes.
                    Array.ConstrainedCopy(data, 3, ErrorFields, 0, Math.Min(5, (Int32)dlc - 3));

                    CANStateRelay.Instance.AddMessage(this, String.Format("Emergency message received. EmcyCode: {0}, Error Register: {1}, Field: {2}.", EMCYErrorCode, ErrorRegister.ToString(), BitConverter.ToString(ErrorFields)));

                    this.MessageReceived(this, new EmcyMessageEventArgs(NodeID, EMCYErrorCode, ErrorRegister, ErrorFields, timestamp));
                }

                return CANOpenStatus.CANOPEN_OK;
            } else {
                return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
            }
        }
    }
}
