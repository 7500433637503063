/*
 * Consumes SYNC frames on COB-ID 0x80 and raises MessageReceived with a copy of the payload, the
 * flags and the bus time stamp. The frame is claimed even when no handler is attached.
 */
namespace CANOpenManager.Components {
    using System;

    public sealed class SyncReceiver: CANConnection {
        public event EventHandler<SyncMessageEventArgs> MessageReceived;

        public SyncReceiver() : base() {}

        protected override CANComponentPriority Priority {
            get { return CANComponentPriority.SYNC_Service; }
        }

        public override CANOpenStatus CanHardwareConnect(ConnectionOptions options) {
            return base.CanHardwareConnect(options);
        }

        public override CANOpenStatus CanHardwareDisconnect() {
            return base.CanHardwareDisconnect();
        }

        protected override CANOpenStatus CanFrameConsumer(Int32 id, Byte[] data, UInt32 dlc, CANMessageType flags, UInt64 timestamp) {
            if(id == 128) {
                if(this.MessageReceived != null) {
                    Byte[] Data = new Byte[8];
                    // Copies the smallest of the DLC, the received array length and 8. A 1-byte
                    // SYNC therefore fills Data[0] and leaves the other 7 bytes zero.
                    Int32 length = (Int32)Math.Min(dlc, (UInt32)Math.Min(data.Length, Data.Length));
                    Array.ConstrainedCopy(data, 0, Data, 0, length);

                    this.MessageReceived(this, new SyncMessageEventArgs(Data, flags, timestamp));
                }
                return CANOpenStatus.CANOPEN_OK;
            } else {
                return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
            }
        }
    }
}
