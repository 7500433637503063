using System;
using System.Text;
using System.Windows.Forms;
using CANOpenManager;
using CANOpenManager.Components;
using CommonToolLibrary.Loggers;

namespace CANGeneratedDisplay
{
    /// <summary>
    /// The attributes of one widget object (0x5002 on) read from the device, and the control they
    /// describe. Each attribute is a sub-index of the object; see the README.
    /// </summary>
    public abstract class IDynamicParameters
    {
        public const byte CONTROL_TYPE_SUB_INDEX = 0x01;
        public const byte CAPTION_SUB_INDEX = 0x02;
        public const byte DESCRIPTION_SUB_INDEX = 0x03;
        public const byte ACCESS_SUB_INDEX = 0x04;
        public const byte OPTIONS_SUB_INDEX = 0x05;
        public const byte VERIFICATION_TEXT_SUB_INDEX = 0x06;
        public const byte DATA_TYPE_SUB_INDEX = 0x07;
        public const byte DEFAULT_VALUE_SUB_INDEX = 0x08;
        public const byte MIN_VALUE_SUB_INDEX = 0x09;
        public const byte MAX_VALUE_SUB_INDEX = 0x0A;
        public const byte SCALAR_SUB_INDEX = 0x0B;
        public const byte PRECISION_SUB_INDEX = 0x0C;
        public const byte VALUE_SUB_INDEX = 0x0D;
        public const byte UNITS_SUB_INDEX = 0x0E;
        public const byte DROP_ITEMS_SUB_INDEX = 0x0F;
        public const byte MASK_TEXT_SUB_INDEX = 0x10;
        public const byte PASS_KEY_SUB_INDEX = 0x11;

        protected IDynamicParameters(SDOClient client, ushort index)
        {
            Client = client;
            SDOIndex = index;
        }

        public SDOClient Client { get; }
        public ushort SDOIndex { get; }

        public ControlType ControlType { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public Access Access { get; set; }
        public BitmaskOptions Options { get; set; }
        public string VerificationText { get; set; }
        public DataType ValueDataType { get; set; }
        public dynamic DefaultValue { get; set; }
        public dynamic MinValue { get; set; }
        public dynamic MaxValue { get; set; }
        public sbyte Scalar { get; set; }
        public byte Precision { get; set; }
        public dynamic Value { get; set; }
        public string ValueUnits { get; set; }
        public string DropItems { get; set; }
        public string MaskText { get; set; }
        public uint PassKey { get; set; }

        /// <summary>
        /// Builds the control these attributes describe; null when it can't be built.
        /// </summary>
        public abstract Control CreateControl();

        /// <summary>
        /// Reads every attribute of the object from the device.
        /// </summary>
        public ExitCodes DownLoadAttributes()
        {
            if (!(ReadAttribute(CONTROL_TYPE_SUB_INDEX, DataType.UNSIGNED8, out byte controlType)
                && ReadAttribute(CAPTION_SUB_INDEX, DataType.VISIBLE_STRING, out string caption)
                && ReadAttribute(DESCRIPTION_SUB_INDEX, DataType.VISIBLE_STRING, out string description)
                && ReadAttribute(ACCESS_SUB_INDEX, DataType.UNSIGNED8, out byte access)
                && ReadAttribute(OPTIONS_SUB_INDEX, DataType.UNSIGNED8, out byte options)
                && ReadAttribute(VERIFICATION_TEXT_SUB_INDEX, DataType.VISIBLE_STRING, out string verificationText)
                && ReadAttribute(DATA_TYPE_SUB_INDEX, DataType.UNSIGNED16, out ushort dataType)
                && ReadAttribute(DEFAULT_VALUE_SUB_INDEX, (DataType)dataType, out object defaultValue)
                && ReadAttribute(MIN_VALUE_SUB_INDEX, (DataType)dataType, out object minValue)
                && ReadAttribute(MAX_VALUE_SUB_INDEX, (DataType)dataType, out object maxValue)
                && ReadAttribute(SCALAR_SUB_INDEX, DataType.INTEGER8, out sbyte scalar)
                && ReadAttribute(PRECISION_SUB_INDEX, DataType.UNSIGNED8, out byte precision)
                && ReadAttribute(VALUE_SUB_INDEX, (DataType)dataType, out object value)
                && ReadAttribute(UNITS_SUB_INDEX, DataType.VISIBLE_STRING, out string units)
                && ReadAttribute(DROP_ITEMS_SUB_INDEX, DataType.VISIBLE_STRING, out string dropItems)
                && ReadAttribute(MASK_TEXT_SUB_INDEX, DataType.VISIBLE_STRING, out string maskText)
                && ReadAttribute(PASS_KEY_SUB_INDEX, DataType.UNSIGNED32, out uint passKey)))
            {
                return ExitCodes.SDOParameterReadError;
            }

            ControlType = (ControlType)controlType;
            Caption = caption;
            Description = description;
            Access = (Access)access;
            Options = (BitmaskOptions)options;
            VerificationText = verificationText;
            ValueDataType = (DataType)dataType;
            DefaultValue = defaultValue;
            MinValue = minValue;
            MaxValue = maxValue;
            Scalar = scalar;
            Precision = precision;
            Value = value;
            ValueUnits = units;
            DropItems = dropItems;
            MaskText = maskText;
            PassKey = passKey;
            return ExitCodes.Success;
        }

        /// <summary>
        /// Reads one sub-index of the object and converts it from dataType. DOMAIN values are
        /// read as text.
        /// </summary>
        public bool ReadAttribute<T>(byte subIndex, DataType dataType, out T value)
        {
            value = default(T);
            CANOpenStatus status = Client.ObjectRead(SDOIndex, subIndex, out byte[] data, out CANErrorCodes errorCode);
            if (status != CANOpenStatus.CANOPEN_OK)
            {
                EventLogger.Add(string.Format("Unable to read attribute: \n\tIndex 0x{0:X4} \n\tSub Index 0x{1:X2} \n\tExit Code: ({2}) ({3})", SDOIndex, subIndex, status, errorCode), MsgType.Error, ExitCodes.SDOParameterReadError);
                return false;
            }

            object result;
            if (dataType == DataType.DOMAIN)
            {
                result = Encoding.ASCII.GetString(data).TrimEnd('\0');
            }
            else if (SerializationHelper.Deserialize(data, dataType, out result) != CANOpenStatus.CANOPEN_OK)
            {
                return false;
            }

            try
            {
                value = result is T typed ? typed : (T)Convert.ChangeType(result, typeof(T));
            }
            catch (Exception error) when (error is InvalidCastException || error is FormatException || error is OverflowException)
            {
                EventLogger.Add(string.Format("Attribute 0x{0:X4}:0x{1:X2} is not a {2}: {3}", SDOIndex, subIndex, typeof(T).Name, error.Message), MsgType.Error, ExitCodes.ParameterTypeConflict);
                return false;
            }
            return true;
        }
    }
}
