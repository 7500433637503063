/*
 * Consumes TIME frames on COB-ID 0x100, decodes them as TIME_OF_DAY, and raises MessageReceived
 * with the decoded DateTime and the bus time stamp.
 */
namespace CANOpenManager.Components {
    using System;

    public sealed class TimeReceiver: CANConnection {
        public event EventHandler<TimeMessageEventArgs> MessageReceived;

        public TimeReceiver() : base() {}

        protected override CANComponentPriority Priority {
            get { return CANComponentPriority.TIME_Service; }
        }

        public override CANOpenStatus CanHardwareConnect(ConnectionOptions options) {
            return base.CanHardwareConnect(options);
        }

        public override CANOpenStatus CanHardwareDisconnect() {
            return base.CanHardwareDisconnect();
        }

        protected override CANOpenStatus CanFrameConsumer(Int32 id, Byte[] data, UInt32 dlc, CANMessageType flags, UInt64 timestamp) {
            if(id == 0x100) {
                Object timeOfDay;

                CANOpenStatus status = SerializationHelper.Deserialize(data, DataType.TIME_OF_DAY, out timeOfDay);
                // A frame that fails to decode raises no event, and the helper's status is
                // returned instead of CANOPEN_OK.
                if(status == CANOpenStatus.CANOPEN_OK) {
                    this.MessageReceived?.Invoke(this, new TimeMessageEventArgs((DateTime)timeOfDay, timestamp));
                    return CANOpenStatus.CANOPEN_OK;
                }
                return status;
            } else {
                return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
            }
        }
    }
}
