namespace CommonToolLibrary.WinSystem
{
    /// <summary>
    /// Converts an int or uint to its corresponding HRESULT info via bit-wise operations provided by Miscrosoft.
    /// </summary>
    public sealed class HResult
    {
        /// <summary>
        /// Creates an HResult class to allow use of hreuslt properties.
        /// </summary>
        public HResult(int hresult)
        {
            // Bits are read from the signed value. The fields below mask each shift so that sign
            // extension never leaks into them.
            m_hresult = hresult;
        }

        #region Public Properties

        /// <summary>
        /// Primary bit. 0 indicates there is no error, 1 indicates there is an error
        /// </summary>
        public int S => m_hresult >> 31 & 1;

        /// <summary>
        /// Reserved bit. 
        /// </summary>
        public int R => m_hresult >> 30 & 1;

        /// <summary>
        /// Reserved bit that must be set to 0
        /// </summary>
        public int C => m_hresult >> 29 & 1;

        /// <summary>
        /// Reserved bit that must be set to 0.
        /// </summary>
        public int N => m_hresult >> 28 & 1;

        /// <summary>
        /// Reserved bit that must be set to 1
        /// </summary>
        public int X => m_hresult >> 27 & 1;

        /// <summary>
        /// Returns the Facility Code. This value does not need to be sent to Microsoft.
        /// </summary>
        public MicrosoftFacilityCode FacilityCode => (MicrosoftFacilityCode)((m_hresult >> 16) & 0b111_1111_1111);

        /// <summary>
        /// Error Code (System Error Code or Microsoft Code)
        /// </summary>
        public SystemErrorCodes ErrorCode => (SystemErrorCodes)(ushort)(m_hresult & 0b1111_1111_1111_1111);
        #endregion

        #region Private
        private int m_hresult;
        #endregion
    }
}
