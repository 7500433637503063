using CommonToolLibrary.Loggers;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;

namespace CommonToolLibrary.CompilerFileFormats
{
    /// <summary>
    /// The Codex class defines the object that represents the [Intel/Motorola] file. It is used
    /// to read/parse data in the file from microcontroller or write data out to the file.
    /// </summary>
    public abstract class ICodex
    {
        #region Mandatory interface Methods

        /// <summary>
        /// This mandatory method is used to load specific file formats
        /// </summary>
        public abstract CommonErrorCodes Load(String fileName);

        /// <summary>
        /// This method is used to save specific file formats.
        /// </summary>
        public abstract CommonErrorCodes Save(String fileName);

        /// <summary>
        /// This method is designed to convert from the file format to binary data catalog. We
        /// are still evaluating the specific format for Binary data (i.e. which files formats
        /// will have segmented versions and what that format will be.
        /// </summary>
        public abstract Collection<DataRecord> ToRecords();

        #endregion Mandatory interface Methods

        #region Non-Mandatory Static Methods

        /// <summary>
        /// This helper method returns an interface matching the selected file extension.
        /// </summary>
        /// <param name="formatType">enum specifying supported data formats</param>
        /// <param name="codex">Instance of an object implementing the ICodex interface</param>
        public static CommonErrorCodes CreateInterface(CodexExtension formatType, out ICodex codex)
        {
            EventLogger.Add(() => string.Format("Entering ICodex:CreateInterface({0})", formatType), MsgType.detail);
            // Null is returned on every path that does not reach Success.
            codex = null;

            switch (formatType)
            {
                case CodexExtension.S19:
                case CodexExtension.S28:
                case CodexExtension.S37:
                    codex = new SREC();
                    break;

                case CodexExtension.HEX:
                case CodexExtension.I8HEX:
                case CodexExtension.I16HEX:
                case CodexExtension.I32HEX:
                // All of these extensions share the one HEX parser. The HEX class does not
                // distinguish the I8, I16 and I32 variants.
                case CodexExtension.H86:
                case CodexExtension.EPF:
                    codex = new HEX();
                    break;

                case CodexExtension.TRK:
                    codex = new BinaryData();
                    break;

                default:
                    EventLogger.Add("Unknown file extension provided" + formatType, MsgType.error);
                    EventLogger.Add(() => string.Format("Exiting ICodex:CreateInterface({0})", formatType), MsgType.detail);
                    return CommonErrorCodes.FileTypeUnsupported;
            }
            EventLogger.Add(() => string.Format("Exiting ICodex:CreateInterface({0})", formatType), MsgType.detail);
            return CommonErrorCodes.Success;
        }

        /// <summary>
        /// This helper method parses a file name provided and returns an interface matching the indicated
        /// file extension.
        /// </summary>
        public static CommonErrorCodes CreateInterface(string fileName, out ICodex codex)
        {
            EventLogger.Add(() => string.Format("Entering ICodex:CreateInterface({0})", fileName), MsgType.detail);
            codex = null;
            CodexExtension fileType;
            // Path.GetExtension keeps the leading dot. Removing it and upper-casing lets
            // "file.hex" match HEX. An empty extension fails to parse. Enum.TryParse also accepts
            // numeric strings, so an extension such as ".1" can match by value.
            if (Enum.TryParse<CodexExtension>(Path.GetExtension(fileName).Replace(".", string.Empty).ToUpper(), out fileType))
            {
                // This overload also loads the file, so the codex may be non-null even when the
                // result is a load error.
                CommonErrorCodes result = CreateInterface(fileType, out codex);
                if (result == CommonErrorCodes.Success)
                {
                    result = codex.Load(fileName);
                }
                EventLogger.Add(() => string.Format("Exiting ICodex:CreateInterface({0})", fileName), MsgType.detail);
                return result;
            }
            else
            {
                EventLogger.Add("Attempted to load file with unknown file extension" + fileName, MsgType.error);
                EventLogger.Add(() => string.Format("Exiting ICodex:CreateInterface({0})", fileName), MsgType.detail);
                return CommonErrorCodes.FileTypeUnsupported;
            }
        }

        #endregion Non-Mandatory Static Methods

        #region Helper Methods to support child classes

        /// <summary>
        /// Converts a hex string into a byte array. Hex string length must be a multiple of two
        /// </summary>
        /// <param name="hexString">string representing a series of hex numbers.</param>
        protected byte[] ConvertHexStringToByteArray(string hexString)
        {
            EventLogger.Add(() => "Entering ICodex:ConvertHexStringToByteArray(" + hexString + ")", MsgType.detail);
            // An odd-length string yields an empty array rather than an exception. A caller cannot
            // tell this apart from a zero-length field.
            if ((hexString.Length % 2) != 0)
            {
                EventLogger.Add("Provided hex String has invalid number of characters to decode.", MsgType.error);
                EventLogger.Add(() => "Exiting ICodex:ConvertHexStringToByteArray(" + hexString + ")", MsgType.detail);
                return new byte[0];
            }

            byte[] ret = new byte[hexString.Length / 2];

            for (int index = 0; index < ret.Length; index++)
            {
                var tmp = hexString.Substring(index * 2, 2);
                // byte.Parse throws on any non-hex character. The invariant culture keeps the
                // parsing independent of the machine's locale.
                ret[index] = byte.Parse(tmp, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            EventLogger.Add(() => "Exiting ICodex:ConvertHexStringToByteArray(" + hexString + ")", MsgType.detail);
            return ret;
        }

        #endregion Helper Methods to support child classes
    }
}
