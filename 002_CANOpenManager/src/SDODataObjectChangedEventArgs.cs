/*
 * Carries the details of a change to one object dictionary entry: its index and subindex, its data
 * type, and the value before and after the change. Extending PropertyChangedEventArgs lets
 * handlers written for ordinary property notifications still read the property name passed to the
 * base constructor.
 */
using System;
using System.ComponentModel;

namespace CANOpenManager
{
    public class SDODataObjectChangedEventArgs : PropertyChangedEventArgs
    {
        public SDODataObjectChangedEventArgs(string propertyName, ushort index, byte subIndex, DataType dataType, object originalValue, object newValue) : base(propertyName)
        {
            Index = index;
            SubIndex = subIndex;
            DataType = dataType;
            OriginalValue = originalValue;
            NewValue = newValue;
        }

        #region Public Properties

        public UInt16 Index
        {
            get;
            // Setters are internal, so only code in this assembly can change the values after
            // construction.
            internal set;
        }

        public Byte SubIndex
        {
            get;
            internal set;
        }

        public DataType DataType
        {
            get;
            internal set;
        }

        public object OriginalValue
        {
            get;
            internal set;
        }

        public object NewValue
        {
            get;
            internal set;
        }
        #endregion
    }
}
