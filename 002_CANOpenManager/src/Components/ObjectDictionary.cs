/*
 * Holds a device's object dictionary as entries sorted by 16-bit index, each an ISDOElement with
 * sub-entries, and converts between those entries and PDO payloads. Every added entry gets this
 * dictionary as Parent, and its three change events are forwarded to this class's events with the
 * entry as sender; Remove and Dispose detach them again. Load and Save hand the stream and this
 * instance to a creator chosen by file format, and entry events are muted while a creator loads.
 * GeneratePDO and UpdateMapping read a mapping entry chosen by function code and pack or unpack
 * the mapped values in sub-index order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;

namespace CANOpenManager.Components
{
    public sealed class ObjectDictionary : IEnumerable, IDisposable
    {
        /// <summary>
        /// Raised with the changed entry as sender, not this dictionary, when any contained entry
        /// reports a collection change; silent while Load runs.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event EventHandler<SDODataObjectChangingEventArgs> PropertyChanging;
        public event EventHandler<SDODataObjectChangedEventArgs> PropertyChanged;

        private bool m_isLoaded;
        private bool m_suspendEvents;
        private PDOMappingMethod m_pdoCreationMethod;
        private ODFileInfo m_fileInfo;
        private ODDeviceInfo m_deviceInfo;
        private ODDummyUsage m_dummyInfo;
        /// <summary>
        /// Entries are keyed by their own Index and kept sorted, so enumeration, Keys and Values
        /// run in ascending index order.
        /// </summary>
        private SortedDictionary<ushort, ISDOElement> m_elements;
        /// <summary>
        /// Only these two file types can be loaded or saved; Load and Save return false for any
        /// other ODFileType.
        /// </summary>
        private Dictionary<ODFileType, IODCreator> m_objDictCreatorMap = new Dictionary<ODFileType, IODCreator>()
        {
            { ODFileType.XML, new XMLObjectDictionary() },
            { ODFileType.EDS, new EDSObjectDictionary() }
        };
        /// <summary>
        /// Maps each of the eight PDO function codes to the index of the entry whose sub-entries
        /// describe that PDO's layout; GeneratePDO and UpdateMapping report not implemented for any
        /// code absent here.
        /// </summary>
        private Dictionary<FunctionCode, ushort> m_objDictMappingLookup = new Dictionary<FunctionCode, ushort>()
        {
            { FunctionCode.PDO1_Rx, 0x1600 },
            { FunctionCode.PDO2_Rx, 0x1601 },
            { FunctionCode.PDO3_Rx, 0x1602 },
            { FunctionCode.PDO4_Rx, 0x1603 },
            { FunctionCode.PDO1_Tx, 0x1A00 },
            { FunctionCode.PDO2_Tx, 0x1A01 },
            { FunctionCode.PDO3_Tx, 0x1A02 },
            { FunctionCode.PDO4_Tx, 0x1A03 }
        };
        /// <summary>
        /// Each type here becomes a hidden struct entry whose index equals the type's numeric
        /// value; the constructor adds them.
        /// </summary>
        private List<DataType> m_dummyTypes = new List<DataType>()
        {
            DataType.BOOLEAN,
            DataType.INTEGER8,
            DataType.INTEGER16,
            DataType.INTEGER32,
            DataType.UNSIGNED8,
            DataType.UNSIGNED16,
            DataType.UNSIGNED32,
            DataType.UNSIGNED24,
            DataType.UNSIGNED48,
            DataType.UNSIGNED56,
            DataType.INTEGER24,
            DataType.INTEGER40,
            DataType.INTEGER56
        };

        /// <summary>
        /// Starts with the dummy entries already present, so a new dictionary is not empty even
        /// though IsLoaded is still false.
        /// </summary>
        public ObjectDictionary()
        {
            m_fileInfo = new ODFileInfo();
            m_deviceInfo = new ODDeviceInfo();
            m_dummyInfo = new ODDummyUsage();
            m_elements = new SortedDictionary<ushort, ISDOElement>();

            SetupDefaultDummyImplementation();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Detaches the forwarding handlers and disposes every entry before clearing; the flag
        /// makes a second call do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!m_disposedValue)
            {
                if (disposing)
                {
                    foreach (ISDOElement element in Values)
                    {
                        element.PropertyChanged -= Value_PropertyChanged;
                        element.CollectionChanged -= Value_CollectionChanged;
                        element.PropertyChanging -= Value_PropertyChanging;
                        element.Dispose();
                    }
                    m_elements.Clear();
                }

                m_disposedValue = true;
            }
        }

        public ODFileInfo FileInfo { get { return m_fileInfo; } }
        public ODDeviceInfo DeviceInfo { get { return m_deviceInfo; } }
        public ODDummyUsage DummyUsage { get { return m_dummyInfo; } }
        public bool IsLoaded { get { return m_isLoaded; } }
        public PDOMappingMethod PDOMappingMethod
        {
            get { return m_pdoCreationMethod; }
            set { m_pdoCreationMethod = value; }
        }

        /// <summary>
        /// Each dummy entry holds one constant sub-entry of the given type at sub-index 0; Add
        /// skips a type whose index is already taken, so an existing entry is never replaced.
        /// </summary>
        private void SetupDefaultDummyImplementation()
        {
            ISDOElement child;
            foreach (var type in m_dummyTypes)
            {
                child = new SDOStructElement(string.Format("Dummy {0}", type), (ushort)type, ObjectCode.DEFSTRUCT, type, Category.HIDDEN);
                child.Add(new SDOSubElement("Dummy", 0, Category.HIDDEN, ObjectCode.VAR, type, Access.CONST, PDOMappingOption.OPTIONAL));
                Add(child);
            }
        }

        /// <summary>
        /// Empties all entries, including the dummy ones the constructor added, and does not
        /// recreate them; the info objects are replaced with fresh instances.
        /// </summary>
        public void Clear()
        {
            m_deviceInfo = new ODDeviceInfo();
            m_fileInfo = new ODFileInfo();
            m_dummyInfo = new ODDummyUsage();
            m_elements.Clear();
            m_isLoaded = false;
        }
        /// <summary>
        /// Checks the index first so the element indexer, which throws on an unknown key, is only
        /// reached for an existing entry.
        /// </summary>
        public bool ContainsKey(ushort index, byte subIndex)
        {
            if (ContainsKey(index) && m_elements[index].ContainsKey(subIndex))
                return true;
            return false;
        }
        /// <summary>
        /// Returns null instead of throwing when either the index or the sub-index is absent.
        /// </summary>
        public SDOSubElement RetrieveEntry(ushort index, byte subIndex)
        {
            if (ContainsKey(index, subIndex))
                return m_elements[index][subIndex];
            return null;
        }
        /// <summary>
        /// Static mapping allows changes only in the pre-operational state and Dynamic in any
        /// state; both also need the entry to exist and accept the sub-index. UserDefined and any
        /// other value never allow an update.
        /// </summary>
        public bool CanUpdate(NMTNodeState state, ushort index, byte subIndex)
        {
            switch (m_pdoCreationMethod)
            {
                case PDOMappingMethod.Static:
                    return (state == NMTNodeState.PreOperational) && m_elements.ContainsKey(index) && m_elements[index].CanUpdate(subIndex);
                case PDOMappingMethod.Dynamic:
                    return (m_elements.ContainsKey(index) && m_elements[index].CanUpdate(subIndex));
                case PDOMappingMethod.UserDefined:
                default:
                    return false;
            }
        }
        /// <summary>
        /// Sub-index 0 of the mapping entry gives the count, and each sub-index from 1 to count
        /// holds a 32-bit value converted into the mapped index, sub-index and bit length.
        /// </summary>
        public CANOpenStatus GeneratePDO(FunctionCode code, out byte[] pdo)
        {
            ushort index;
            if (m_objDictMappingLookup.TryGetValue(code, out index))
            {
                if (ContainsKey(index))
                {
                    // Values are packed from bit 0 upward in mapping order: with lengths 8 then
                    // 16, the first lands at shift 0, the second at shift 8, and 24 bits are used.
                    ulong data = 0;
                    int shift = 0;
                    SDOSubElement element;
                    ISDOElement mapping = this[index];
                    byte count = (byte)mapping[0].Data;
                    PDOMappingStruct instance;
                    for (byte idx = 1; idx <= count; idx++)
                    {
                        instance = (PDOMappingStruct)Convert.ToUInt32(mapping[idx].Data);
                        element = RetrieveEntry(instance.Index, instance.SubIndex);
                        // A mapping that points at an absent entry aborts the whole PDO and
                        // returns an empty array.
                        if (element == null)
                        {
                            pdo = new byte[] { };
                            return CANOpenStatus.CANOPEN_OBJECT_MISSMATCH;
                        }
                        data |= SerializationHelper.BitPack(element.DataType, element.Data, shift);
                        shift += instance.Length;
                    }
                    // Always eight bytes in host byte order, whatever the mapped length; a count
                    // of 0 gives eight zero bytes.
                    pdo = BitConverter.GetBytes(data);
                    return CANOpenStatus.CANOPEN_OK;
                }
                pdo = new byte[] { };
                return CANOpenStatus.CANOPEN_OBJECT_MISSMATCH;
            }
            pdo = new byte[] { };
            return CANOpenStatus.CANOPEN_ERROR_NOT_IMPLEMENTED;
        }
        /// <summary>
        /// Reverse of GeneratePDO: walks the same mapping entries and writes successive slices of
        /// the payload into the mapped entries.
        /// </summary>
        public CANOpenStatus UpdateMapping(FunctionCode code, byte[] pdo)
        {
            ushort index;
            if (m_objDictMappingLookup.TryGetValue(code, out index))
            {
                if (ContainsKey(index))
                {
                    // Short payloads are padded with zero bytes so the 64-bit read cannot run past
                    // the end; the resize replaces only the local reference, not the caller's
                    // array, and bytes beyond the eighth are ignored.
                    if (pdo.Length < 8)
                        Array.Resize(ref pdo, 8);
                    ulong bits = BitConverter.ToUInt64(pdo, 0);
                    ISDOElement mapping = this[index];
                    byte count = (byte)mapping[0].Data;
                    PDOMappingStruct instance;
                    for (byte idx = 1; idx <= count; idx++)
                    {
                        instance = (PDOMappingStruct)Convert.ToUInt32(mapping[idx].Data);
                        SDOSubElement target = RetrieveEntry(instance.Index, instance.SubIndex);
                        // Targets earlier in the mapping have already been written when a later
                        // one is missing, so this result can follow a partial update.
                        if (target == null)
                            return CANOpenStatus.CANOPEN_OBJECT_MISSMATCH;
                        // Each target receives all remaining bits starting at its own field, then
                        // the shift drops its length: with lengths 8 and 16, the second target
                        // sees the original bits from bit 8 upward.
                        target.Deserialize(BitConverter.GetBytes(bits));
                        bits >>= instance.Length;
                    }
                    return CANOpenStatus.CANOPEN_OK;
                }
                return CANOpenStatus.CANOPEN_OBJECT_MISSMATCH;
            }
            return CANOpenStatus.CANOPEN_ERROR_NOT_IMPLEMENTED;
        }

        /// <summary>
        /// Only a supported file type changes IsLoaded; the creator receives this instance and its
        /// result becomes IsLoaded.
        /// </summary>
        public bool Load(ODFileType fileType, Stream file)
        {
            if (m_objDictCreatorMap.ContainsKey(fileType))
            {
                // Events are suppressed only while the creator loads. If Load throws, the flag
                // is still cleared so later element events are raised.
                m_suspendEvents = true; // *** Prevents crazy amounts of events popping if loading changes existing defaults manifolds!
                try
                {
                    m_isLoaded = m_objDictCreatorMap[fileType].Load(file, this);
                }
                finally
                {
                    m_suspendEvents = false;
                }
                return m_isLoaded;
            }
            return false;
        }
        /// <summary>
        /// Delegates to the creator for the file type; nothing is written for an unsupported type.
        /// </summary>
        public bool Save(ODFileType fileType, Stream file)
        {
            if (m_objDictCreatorMap.ContainsKey(fileType))
                return m_objDictCreatorMap[fileType].Save(file, this);
            return false;
        }

        #region IEnumerable Stuff
        private void NotifyObserversOfChange(NotifyCollectionChangedAction actionType, object item)
        {
            if (CollectionChanged != null)
                CollectionChanged(this, new NotifyCollectionChangedEventArgs(actionType, item));
        }
        /// <summary>
        /// Yields KeyValuePair items of index and entry in ascending index order, not bare entries.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_elements.GetEnumerator();
        }
        /// <summary>
        /// Leaves an existing entry at the same index in place and returns false; on success the
        /// entry's Parent and handlers are set so its changes reach this dictionary.
        /// </summary>
        public bool Add(ISDOElement key)
        {
            if (!m_elements.ContainsKey(key.Index))
            {
                m_elements.Add(key.Index, key);
                key.Parent = this;
                key.PropertyChanged += Value_PropertyChanged;
                key.PropertyChanging += Value_PropertyChanging;
                key.CollectionChanged += Value_CollectionChanged;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Replaces any entry at the same index after detaching it through Remove, then attaches
        /// the new one; the old entry is not disposed and the result is always true.
        /// </summary>
        public bool AddOrUpdate(ISDOElement key)
        {
            Remove(key.Index);
            m_elements.Add(key.Index, key);
            key.Parent = this;
            key.PropertyChanged += Value_PropertyChanged;
            key.PropertyChanging += Value_PropertyChanging;
            key.CollectionChanged += Value_CollectionChanged;
            return true;
        }
        /// <summary>
        /// Handlers and Parent are cleared before the entry is dropped, so it no longer reports
        /// through this instance.
        /// </summary>
        public bool Remove(ushort key)
        {
            if (m_elements.ContainsKey(key))
            {
                m_elements[key].Parent = null;
                m_elements[key].PropertyChanged -= Value_PropertyChanged;
                m_elements[key].CollectionChanged -= Value_CollectionChanged;
                m_elements[key].PropertyChanging -= Value_PropertyChanging;
                return m_elements.Remove(key);
            }

            return false;
        }
        public bool ContainsKey(ushort key)
        {
            return m_elements.ContainsKey(key);
        }
        public IEnumerator GetEnumerator()
        {
            return m_elements.GetEnumerator();
        }

        public ICollection<ushort> Keys
        {
            get { return m_elements.Keys; }
        }
        public ICollection<ISDOElement> Values
        {
            get { return m_elements.Values; }
        }
        /// <summary>
        /// Throws KeyNotFoundException for an unknown index; ContainsKey or RetrieveEntry avoid
        /// that.
        /// </summary>
        public ISDOElement this[ushort key]
        {
            get { return m_elements[key]; }
        }

        /// <summary>
        /// The three forwarders pass the original sender and arguments through unchanged and stay
        /// silent while m_suspendEvents is set during Load.
        /// </summary>
        private void Value_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!m_suspendEvents && CollectionChanged != null)
                CollectionChanged(sender, e);
        }
        private void Value_PropertyChanging(object sender, SDODataObjectChangingEventArgs e)
        {
            if (!m_suspendEvents && PropertyChanging != null)
                PropertyChanging(sender, e);
        }
        private void Value_PropertyChanged(object sender, SDODataObjectChangedEventArgs e)
        {
            if (!m_suspendEvents && PropertyChanged != null)
                PropertyChanged(sender, e);
        }
        #endregion

        /// <summary>
        /// Set once by Dispose(bool) so repeated disposal does not touch the entries again.
        /// </summary>
        private bool m_disposedValue = false;
    }
}
