using System;

namespace CommonToolLibrary
{
    /// <summary>
    /// Results returned by the library's file, codec and network operations.
    /// </summary>
    public enum CommonErrorCodes
    {
        Success = 0,
        InternalError,
        OperationFailed,
        FileNotFound,
        PathNotFound,
        FileTypeUnsupported,
        FileInvalidFormat,
        FileCorrupt,
        Process_ArgumentNullOrMissing,
        Process_ArgumentFormatInvalid,
        Process_ArgumentInvalid,
        Process_ResourceNotFound,
        Comm_ConnectionAttemptFailed,
        Comm_CommandNotRecognized,
        Comm_HostUnreachable,
        Comm_PortUnauthorizedAccess,
    }

    /// <summary>
    /// Win32 system error codes, as returned by GetLastError.
    /// </summary>
    public enum SystemErrorCodes : ushort
    {
        SUCCESS = 0,
        ERROR_FILE_NOT_FOUND = 2,
        ERROR_ACCESS_DENIED = 5,
        ERROR_INVALID_HANDLE = 6,
        ERROR_INVALID_PARAMETER = 87,
    }

    /// <summary>
    /// The 11-bit facility field of an HRESULT.
    /// </summary>
    public enum MicrosoftFacilityCode
    {
        FACILITY_NULL = 0,
        FACILITY_RPC = 1,
        FACILITY_DISPATCH = 2,
        FACILITY_STORAGE = 3,
        FACILITY_ITF = 4,
        FACILITY_WIN32 = 7,
        FACILITY_WINDOWS = 8,
    }

    /// <summary>
    /// Byte order of multi-byte values.
    /// </summary>
    public enum Endianness
    {
        Little,
        Big,
    }

    /// <summary>
    /// File extensions understood by ICodex; the names are upper case because the extension is
    /// compared after ToUpper().
    /// </summary>
    public enum CodexExtension
    {
        S19,
        S28,
        S37,
        HEX,
        I8HEX,
        I16HEX,
        I32HEX,
        H86,
        EPF,
        TRK,
    }

    /// <summary>
    /// Symmetric algorithms, named &lt;Algorithm&gt;_&lt;KeySize&gt;_&lt;CipherMode&gt;[_&lt;BlockSize&gt;].
    /// </summary>
    public enum SymmetricCryptoAlgorithm
    {
        AES_128_CBC,
        AES_192_CBC,
        AES_256_CBC,
        Rijndael_256_CBC_128,
        Rijndael_256_CBC_256,
        RC2_128_CBC,
        DES_64_CBC,
        TripleDES_192_CBC,
    }

    /// <summary>
    /// Salt lengths in bytes; 8 is the smallest the crypto helpers accept.
    /// </summary>
    public enum AutoSaltSizes
    {
        Salt64 = 8,
        Salt128 = 16,
        Salt256 = 32,
        Salt512 = 64,
    }

    /// <summary>
    /// Recipient field of a mail address.
    /// </summary>
    public enum RecipientType
    {
        Main = 0,
        CC,
        BCC,
    }

    /// <summary>
    /// The user interface the global exception handler asks the user through.
    /// </summary>
    public enum DisplayType
    {
        WinForms,
        WPF,
    }

    /// <summary>
    /// The parts the global exception handler puts into its error package.
    /// </summary>
    [Flags]
    public enum IncludeOutputTypes
    {
        None = 0,
        SnapShot = 1,
        DeveloperTraceLogs = 2,
        CustomerFeedback = 4,
        All = SnapShot | DeveloperTraceLogs | CustomerFeedback,
    }
}
