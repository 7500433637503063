/*
 * Builds and sends CANopen emergency frames; it takes no incoming frames and only adds a send path
 * to the shared connection base. One overload takes the node number from ConnectionOptions.EmcyID
 * and the other takes it as an argument. Both end in a single 8-byte Write on COB-ID 0x80 plus
 * that number.
 */
namespace CANOpenManager.Components {
    using System;

    public sealed class EmcyClient: CANConnection {
        public EmcyClient() : base() {}

        protected override CANComponentPriority Priority {
            get { return CANComponentPriority.None; }
        }

        public override CANOpenStatus CanHardwareConnect(ConnectionOptions options) {
            return base.CanHardwareConnect(options);
        }

        public override CANOpenStatus CanHardwareDisconnect() {
            return base.CanHardwareDisconnect();
        }

        protected override CANOpenStatus CanFrameConsumer(Int32 id, Byte[] data, UInt32 dlc, CANMessageType flags, UInt64 timestamp) {
            return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
        }

        public CANOpenStatus SendEmcyMessage(EMCYErrorCodes emcy_error_code, EMCYErrorRegistry error_register, Byte[] manufSpecificErrorField) {
            return this.SendEmcyMessage(this.ConnectionOptions.EmcyID, emcy_error_code, error_register, manufSpecificErrorField);
        }

        public CANOpenStatus SendEmcyMessage(Byte nodeId, EMCYErrorCodes emcy_error_code, EMCYErrorRegistry error_register, Byte[] manufSpecificErrorField) {
            // The manufacturer field fills bytes 3 to 7, so at most 5 bytes fit; a longer field is
            // reported to the state relay and nothing is sent.
            if(manufSpecificErrorField.Length > 5) {
                CANStateRelay.Instance.AddMessage(this, "Failed to send Emcy message due to Error Field length being greater than 5.", MonitorMessageLevel.Warning);
                return CANOpenStatus.CANOPEN_APP_BUF_OUT_OF_RANGE;
            }
            // Bytes not written below stay zero, e.g. a 2-byte manufacturer field leaves bytes 5
            // to 7 as 0.
            Byte[] Data = new Byte[8];

            // Frame layout: error code in bytes 0 and 1, error register in byte 2, manufacturer
            // field from byte 3.
            SerializationHelper.SetUshortValue((UInt16)emcy_error_code, Data, 0);
            Data[2] = (Byte)error_register;
            Array.ConstrainedCopy(manufSpecificErrorField, 0, Data, 3, manufSpecificErrorField.Length);
            return this.Write(0x80 + nodeId, Data, 8, CANMessageType.Standard);
        }
    }
}
