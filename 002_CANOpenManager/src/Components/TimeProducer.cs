/*
 * Sends the local time of day as a TIME frame on COB-ID 0x100 from the shared high-resolution
 * timer while PeriodicTransmission is on. TimeSpan sets the timer interval and can change while
 * running. Disconnecting or disposing turns transmission off, and incoming frames are never
 * consumed.
 */
namespace CANOpenManager.Components {
    using System;
    using System.Linq;
    using CommonToolLibrary.HighResolutionTimer;

    public sealed class TimeProducer: CANConnection {
        private Boolean m_enabled;
        private HighResolutionTimer m_timer = HighResolutionTimer.Instance;
        /// <summary>
        /// A fresh GUID keeps this instance's entry apart from others in the shared timer.
        /// </summary>
        private String m_uniqueTimerToken = String.Format("TimeProducer-{0}", Guid.NewGuid());
        /// <summary>
        /// The interval handed to the timer, in the timer's units; it is 1000 until changed.
        /// </summary>
        private UInt32 m_timeSpan = 1000;

        public TimeProducer() : base() {}

        protected override void Dispose(Boolean disposing) {
            this.CanHardwareDisconnect();
            base.Dispose(disposing);
        }

        protected override CANComponentPriority Priority {
            get { return CANComponentPriority.None; }
        }

        public Boolean PeriodicTransmission {
            get {
                return m_enabled;
            }
            set {
                // Acts only on a change of state, so setting true twice adds one timer entry, and
                // setting false twice calls Stop once.
                if(value == true && m_enabled == false) {
                    m_timer.Add(this.m_uniqueTimerToken, m_timeSpan, default(TimingPolicy), this, TransmitTime);
                    m_enabled = true;
                }

                if(value == false && m_enabled == true) {
                    m_timer.Stop(this.m_uniqueTimerToken);
                    m_enabled = false;
                }
            }
        }

        public UInt32 TimeSpan {
            get {
                return m_timeSpan;
            }
            set {
                // While running, the new interval goes straight to the timer; otherwise it is kept
                // for the next enable.
                if(m_enabled) {
                    m_timer.Update(m_uniqueTimerToken, value);
                }

                m_timeSpan = value;
            }
        }

        public override CANOpenStatus CanHardwareConnect(ConnectionOptions options) {
            return base.CanHardwareConnect(options);
        }

        public override CANOpenStatus CanHardwareDisconnect() {
            this.PeriodicTransmission = false;
            return base.CanHardwareDisconnect();
        }

        protected override CANOpenStatus CanFrameConsumer(Int32 id, Byte[] data, UInt32 dlc, CANMessageType flags, UInt64 timestamp) {
            return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
        }

        /// <summary>
        /// Called from high-resolution timer thread, must be light weight
        /// </summary>
        /// <param name="sender">HighResolutionTimer</param>
        /// <param name="e">Event args</param>
        private void TransmitTime(Object sender, TickEventArgs e) {
            Byte[] data;

            // TIME_OF_DAY is the 6-byte CANopen time format, hence the length of 6 below; the time
            // is read from DateTime.Now at each tick.
            SerializationHelper.Serialize(DateTime.Now, DataType.TIME_OF_DAY, out data);
            this.Write(0x100, data, 6, CANMessageType.Standard);
        }
    }
}
