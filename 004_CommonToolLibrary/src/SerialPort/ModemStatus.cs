using CommonToolLibrary.NativeMethodsInterface;

namespace CommonToolLibrary.SerialPort
{
    /// <summary>
    /// Hold the return values from a WIN32 API function.
    /// </summary>
    public struct ModemStatus
    {
        /// <summary>
        /// Holds the modem status flags.
        /// </summary>
        private readonly NativeMethodsInterface.ModemStatus m_status;

        /// <summary>
        /// Initializes a new instance of the <see cref="ModemStatus"/> struct.
        /// </summary>
        /// <param name="status">The stat.</param>
        public ModemStatus(NativeMethodsInterface.ModemStatus status)
        {
            // A default-constructed value holds no flags, so all properties read false.
            m_status = status;
        }

        /// <summary>
        /// Gets a value indicating whether member CTS is on.
        /// </summary>
        /// <value>
        ///   <c>true</c> if CTS is on; otherwise, <c>false</c>.
        /// </value>
        public bool Cts
        {
            get
            {
                // Each property tests a single bit and ignores the rest. Example: with CTS and DSR
                // set, Cts and Dsr are true, while Rlsd and Ring are false.
                return (m_status & NativeMethodsInterface.ModemStatus.MS_CTS_ON) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether member DSR is on.
        /// </summary>
        /// <value>
        ///   <c>true</c> if DSR is on; otherwise, <c>false</c>.
        /// </value>
        public bool Dsr
        {
            get
            {
                return (m_status & NativeMethodsInterface.ModemStatus.MS_DSR_ON) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether member RLSD is on.
        /// </summary>
        /// <value>
        ///   <c>true</c> if RLSD is on; otherwise, <c>false</c>.
        /// </value>
        public bool Rlsd
        {
            get
            {
                return (m_status & NativeMethodsInterface.ModemStatus.MS_RLSD_ON) != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether member RING is on.
        /// </summary>
        /// <value>
        ///   <c>true</c> if RING is on; otherwise, <c>false</c>.
        /// </value>
        public bool Ring
        {
            get
            {
                return (m_status & NativeMethodsInterface.ModemStatus.MS_RING_ON) != 0;
            }
        }
    }
}
