/*
 * Holds one named, typed value under a lock and raises DataObjectChanged when an assignment
 * changes it; byte input to Deserialize goes through the same setter and the same change check.
 */
using System;

namespace CanOpenCSharp
{
    public class DataObject
    {
        public event EventHandler<DataObjectChangedEventArgs> DataObjectChanged;

        private readonly object m_lock = new object();
        private string m_name = String.Empty;
        private DataType m_dataType = DataType.BOOLEAN;
        private object m_data;

        public string Name
        {
            get { return m_name; }
            protected set { m_name = value; }
        }

        public DataType DataType
        {
            get { return m_dataType; }
            protected set { m_dataType = value; }
        }

        public object Data
        {
            get
            {
                lock (m_lock)
                {
                    return m_data;
                }
            }
            set
            {
                lock (m_lock)
                {
                    // Static object.Equals compares boxed values by type and value: int 5
                    // replacing int 5 raises nothing, but long 5 replacing int 5 does.
                    if (!Equals(value, m_data))
                    {
                        // Handlers run while the lock is held and before m_data changes, so
                        // reading Data from a handler still returns the old value.
                        DataObjectChanged?.Invoke(this, new DataObjectChangedEventArgs(m_data, value, m_dataType));
                        m_data = value;
                    }
                }
            }
        }

        public virtual void Deserialize(byte[] data)
        {
            Data = SerializationHelper.Deserialize(data, m_dataType);
        }

        public virtual byte[] Serialize()
        {
            return SerializationHelper.Serialize(Data, m_dataType);
        }
    }
}
