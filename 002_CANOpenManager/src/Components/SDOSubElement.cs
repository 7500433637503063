/*
 * Holds one sub-index of an object dictionary entry: its fixed description, limits and current
 * value. The value is written either directly through Data, which only takes the lock and raises
 * nothing, or through Deserialize. Deserialize decodes bus bytes with SerializationHelper, checks
 * them against LowLimit and HighLimit, lets PropertyChanging handlers refuse the write, and raises
 * PropertyChanged after it. Serialize turns the current Data back into bytes for the same
 * DataType.
 */
namespace CANOpenManager.Components {
    using System;
    using System.ComponentModel;
    using System.Xml.Serialization;

    public sealed class SDOSubElement : IDisposable {
        public event EventHandler<SDODataObjectChangedEventArgs> PropertyChanged;
        public event EventHandler<SDODataObjectChangingEventArgs> PropertyChanging;

        public SDOSubElement(String name, Byte subIndex, Category category, ObjectCode objectType, DataType dataType, Access access, PDOMappingOption pdoMapping) : this(name, subIndex, category, objectType, dataType, access, pdoMapping, null, null, null) { }

        public SDOSubElement(String name, Byte subIndex, Category category, ObjectCode objectType, DataType dataType, Access access, PDOMappingOption pdoMapping, Object defaultValue) : this(name, subIndex, category, objectType, dataType, access, pdoMapping, defaultValue, null, null) { }

        /// <summary>
        /// Guards each read and write of m_data made through the Data property.
        /// </summary>
        private readonly object m_lock = new object();
        private Object m_data;
        /// <summary>
        /// Missing default, low or high values are filled from SerializationHelper for the data
        /// type, and a null name becomes empty; Data starts equal to DefaultValue.
        /// </summary>
        public SDOSubElement(String name, Byte subIndex, Category category, ObjectCode objectType, DataType dataType, Access access, PDOMappingOption pdoMapping, Object defaultValue, Object lowLimit, Object highLimit) {
            this.Name = (name ?? String.Empty);
            this.SubIndex = subIndex;
            this.Category = category;
            this.ObjectCode = objectType;
            this.DataType = dataType;
            this.Access = access;
            this.Mapping = pdoMapping;
            this.Data = defaultValue ?? SerializationHelper.GetDefaultValue(dataType);
            this.DefaultValue = defaultValue ?? SerializationHelper.GetDefaultValue(dataType);
            this.LowLimit = lowLimit ?? SerializationHelper.GetMinimumValue(dataType);
            this.HighLimit = highLimit ?? SerializationHelper.GetMaximumValue(dataType);
        }

        /// <summary>Resources used internally</summary>
        private Boolean m_disposedValue;

        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// m_disposedValue makes repeat calls do nothing; the current data object is disposed only
        /// when it implements IDisposable.
        /// </summary>
        private void Dispose(Boolean disposing) {
            if(!this.m_disposedValue) {
                if(disposing) {
                    if(this.m_data is IDisposable) {
                        ((IDisposable)this.m_data).Dispose();
                    }
                }

                this.m_disposedValue = true;
            }
        }

        #region "Public Members"
        [DisplayName("Name"), Description("Descriptive name (field only used for arrays, records and structures)")]
        public String Name {
            get;
            private set;
        }

        [DisplayName("Sub-Index"), Description("Sub-Index of element")]
        public Byte SubIndex {
            get;
            private set;
        }

        [DisplayName("Object Code"), Description("Variable classification")]
        public ObjectCode ObjectCode {
            get;
            private set;
        }

        [DisplayName("Data Type"), Description("Type of Data object")]
        public DataType DataType {
            get;
            private set;
        }

        [DisplayName("Category"), Description("Specifies if the object entry is optional or mandatory or conditional in case the object is present ")]
        public Category Category {
            get;
            private set;
        }

        [DisplayName("Access"), Description("Read only, read/write, write only, or Const")]
        public Access Access {
            get;
            private set;
        }

        [DisplayName("Mapping"), Description("If this object shall be mapped to a PDO")]
        public PDOMappingOption Mapping {
            get;
            private set;
        }

        /// <summary>
        /// Setting Data skips the range check and raises neither PropertyChanging nor
        /// PropertyChanged.
        /// </summary>
        [DisplayName("Data"), Description("Generic object containing data")]
        public Object Data {
            get {
                lock (m_lock) {
                    return m_data;
                }
            }
            set {
                lock (m_lock) {
                    m_data = value;
                }
            }
        }

        [DisplayName("Default Value"), Description("Starting value provided")]
        public Object DefaultValue {
            get;
            private set;
        }

        [DisplayName("Low Limit"), Description("Lower limit of range for DataType entry")]
        public Object LowLimit {
            get;
            private set;
        }

        [DisplayName("High Limit"), Description("Upper limit of range for DataType entry")]
        public Object HighLimit {
            get;
            private set;
        }

        /// <summary>
        /// Sets raw data into data object, type not verified outside of serialization methods.
        /// </summary>
        /// <param name="data"></param>
        public CANErrorCodes Deserialize(Byte[] data) {
            // Captured before decoding so that both events can report the previous value.
            Object old = this.m_data;
            Object value;

            // Bytes that fail to decode return DATA_CAN_NOT_BE_STORED without touching Data.
            if(SerializationHelper.Deserialize(data, this.DataType, out value) == CANOpenStatus.CANOPEN_OK) {
                IComparable v = (value as IComparable);
                IComparable hl = (this.HighLimit as IComparable);
                IComparable ll = (this.LowLimit as IComparable);

                // The range check runs only when the value and both limits are IComparable;
                // otherwise any decoded value is stored. E.g. with LowLimit 10 and HighLimit 100,
                // a decoded 150 returns VALUE_OF_PARAMETER_WRITTEN_TOO_HIGH, and Data keeps its
                // old value.
                if(v != null && hl != null && ll != null) {
                    if(v.CompareTo(hl) > 0) {
                        return CANErrorCodes.VALUE_OF_PARAMETER_WRITTEN_TOO_HIGH;
                    }

                    if(v.CompareTo(ll) < 0) {
                        return CANErrorCodes.VALUE_OF_PARAMETER_WRITTEN_TOO_LOW;
                    }
                }

                SDODataObjectChangingEventArgs e = new SDODataObjectChangingEventArgs("data", 0, this.SubIndex, this.DataType, old, value);
                // Handlers run on the caller's thread and may set Cancel to refuse the new value.
                this.PropertyChanging?.Invoke(this, e);

                if(e.Cancel) {
                    return CANErrorCodes.DATA_CANNOT_BE_STORED_BECAUSE_OF_LOCAL_CONTROL;
                }

                // Stored only after the range check and all PropertyChanging handlers have passed.
                this.Data = value;

                SDODataObjectChangedEventArgs ex = new SDODataObjectChangedEventArgs("data", 0, this.SubIndex, this.DataType, old, value);
                // Raised after the store, with the same old and new values as the changing event.
                this.PropertyChanged?.Invoke(this, ex);
                return CANErrorCodes.NO_ERROR;
            }

            return CANErrorCodes.DATA_CAN_NOT_BE_STORED;
        }

        /// <summary>
        /// Serializes data into raw byte data. Size of data returned is the minimal size required to hold data defined by the native type.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public CANOpenStatus Serialize(out Byte[] data) {
            // Returns the helper's status and serializes whatever Data currently holds, including
            // a value set directly through Data.
            return SerializationHelper.Serialize(this.Data, this.DataType, out data);
        }
        #endregion
    }
}
