/*
 * Extends PropertyChangingEventArgs with the index, subindex, data type, old value and new value
 * of an SDO value about to change, plus a Cancel flag that a handler may set.
 */
using System.ComponentModel;

namespace CANOpenManager
{
    /// <summary>
    /// Structure used for INotifyPropertyChanging events.
    /// </summary>
    public class SDODataObjectChangingEventArgs : PropertyChangingEventArgs
    {
        public SDODataObjectChangingEventArgs(string propertyName, ushort index, byte subIndex, DataType dataType, object originalValue, object newValue)
            : base(propertyName)
        {
            Index = index;
            SubIndex = subIndex;
            DataType = dataType;
            OriginalValue = originalValue;
            NewValue = newValue;
        }

        public ushort Index { get; internal set; }

        public byte SubIndex { get; internal set; }

        public DataType DataType { get; internal set; }

        public object OriginalValue { get; internal set; }

        /// <summary>
        /// These setters are internal, so outside the assembly a handler can only read these
        /// values; Cancel is the one property it can write.
        /// </summary>
        public object NewValue { get; internal set; }

        /// <summary>
        /// Handler class can set to true to cancel operation
        /// </summary>
        public bool Cancel { get; set; }
    }
}
