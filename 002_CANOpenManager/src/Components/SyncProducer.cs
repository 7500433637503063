/*
 * Sends frames with identifier 0x80 on a period driven by the shared high-resolution timer,
 * optionally carrying a one-byte counter. It consumes no received frames: its priority is None and
 * CanFrameConsumer reports every frame as not processed. PeriodicTransmission registers or stops
 * this instance's timer entry, TimeSpan changes its period, and disconnecting or disposing stops
 * transmission and turns the counter off.
 */
using System;
using System.Runtime.InteropServices;
using CommonToolLibrary;
using CommonToolLibrary.HighResolutionTimer;

namespace CANOpenManager.Components
{
    public sealed class SyncProducer : CANConnection
    {
        public SyncProducer() { }

        protected override void Dispose(bool disposing)
        {
            CanHardwareDisconnect();
            base.Dispose(disposing);
        }

        #region CANConnection implementation
        protected override CANComponentPriority Priority { get { return CANComponentPriority.None; } } // Make no CAN callbacks whatsover!

        private HighResolutionTimer m_timer = HighResolutionTimer.Instance;
        private bool m_enabled;
        /// <summary>
        /// Changing the option resets the counter byte to 0, so the next counted frame carries 1.
        /// </summary>
        public bool OptionalCounter { get { return m_optionalCounter; } set { if (m_optionalCounter != value) { m_optionalCounter = value; m_syncMessage[0] = 0x00; } } }
        public bool PeriodicTransmission
        {
            get { return m_enabled; }
            set
            {
                if (value && !m_enabled)
                {
                    // Registers SyncTransmit under this instance's token with the current period;
                    // setting true while already enabled does nothing.
                    m_timer.Add(m_uniqueTimerToken, m_timeSpan, TimingPolicy.Auto, this, SyncTransmit);
                    m_enabled = true;
                }
                if (!value && m_enabled)
                {
                    m_timer.Stop(m_uniqueTimerToken);
                    m_enabled = false;
                }
            }
        }
        public uint TimeSpan
        {
            get { return m_timeSpan; }
            set
            {
                if (m_timeSpan != value)
                {
                    // The timer is updated on every change, whether or not transmission is
                    // enabled.
                    m_timer.Update(m_uniqueTimerToken, value);
                    m_timeSpan = value;
                }
            }
        }

        public override CANOpenStatus CanHardwareConnect(ConnectionOptions options)
        {
            return base.CanHardwareConnect(options);
        }
        public override CANOpenStatus CanHardwareDisconnect()
        {
            // Stops the timer and resets the counter before the base disconnects.
            PeriodicTransmission = false;
            OptionalCounter = false;
            return base.CanHardwareDisconnect();
        }

        protected override CANOpenStatus CanFrameConsumer(int id, byte[] data, uint dlc, CANMessageType flags, ulong timestamp)
        {
            return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
        }
        #endregion
        private void SyncTransmit(object sender, TickEventArgs e)
        {
            // The counter wraps as a byte and skips 0: 255 goes to 0 and then to 1, so counted
            // frames carry 1 to 255; without the counter the frame is sent with a length argument
            // of 0.
            if (m_optionalCounter)
            {
                do
                {
                    m_syncMessage[0]++;
                }
                while (m_syncMessage[0] == 0x00);
                Write(0x80, m_syncMessage, 1, CANMessageType.Standard);
            }
            else
                Write(0x80, m_syncMessage, 0, CANMessageType.Standard);
        }

        private volatile byte[] m_syncMessage = new byte[8] { 0, 0, 0, 0, 0, 0, 0, 0 };
        private uint m_timeSpan = 1000;
        /// <summary>
        /// A GUID keeps this instance's entry distinct from other users of the shared timer
        /// instance.
        /// </summary>
        private string m_uniqueTimerToken = string.Format("SyncProducer-{0}", Guid.NewGuid());
        private volatile bool m_optionalCounter = false;
    }
}
