/*
 * Carries the value a DataObject held before an assignment, the value assigned and the DataType in
 * force. The Data setter builds it just before replacing the stored value, and all three are fixed
 * at construction.
 */
using System;

namespace CanOpenCSharp
{
    public class DataObjectChangedEventArgs : EventArgs
    {
        private object m_originalValue;
        private object m_newValue;
        private DataType m_valueType;

        public DataObjectChangedEventArgs(object originalValue, object newValue, DataType valueType)
        {
            m_originalValue = originalValue;
            m_newValue = newValue;
            m_valueType = valueType;
        }

        public object OriginalValue
        {
            get { return m_originalValue; }
        }

        public object NewValue
        {
            get { return m_newValue; }
        }

        public DataType ValueType
        {
            get { return m_valueType; }
        }
    }
}
