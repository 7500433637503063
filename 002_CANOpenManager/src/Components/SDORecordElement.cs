using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace CANOpenManager.Components
{
    /// <summary>
    /// Sub-index 0 always exists and holds the count of the other entries. Records at 0x16xx are
    /// RPDO mappings and records at 0x1Axx are TPDO mappings, and additions to them are checked
    /// against the dictionary.
    /// </summary>
    public sealed class SDORecordElement : ISDOElement
    {
        private SortedDictionary<byte, SDOSubElement> m_subElements;
        private PDOMappingOption m_pdoMappingRecordType;

        /// <summary>
        /// Upper limit on the summed mapped lengths. These lengths look like bits, so 64 fills one
        /// 8-byte frame.
        /// </summary>
        private const ulong MAX_MAPPING_SIZE = 64UL;

        public SDORecordElement(string name, ushort index, ObjectCode objectCode, DataType dataType, Category category) : base(name, index, objectCode, dataType, category)
        {
            m_subElements = new SortedDictionary<byte, SDOSubElement>();
            m_subElements.Add(0, new SDOSubElement("Highest index supported", 0, Category.MANDATORY, ObjectCode.VAR, DataType.UNSIGNED8, Access.READ_WRITE, PDOMappingOption.NONE));
            m_subElements[0].PropertyChanged += this.NotifyObservers_PropertyChanged;
            m_subElements[0].PropertyChanging += this.NotifyObservers_PropertyChanging;

            // Only the high byte decides the PDO kind. For example, 0x1601 masks to 0x1600, which
            // is RPDO. Any other index keeps the default, so its mapping checks are skipped.
            if ((index & 0xFF00) == 0x1600)
            {
                m_pdoMappingRecordType = PDOMappingOption.RPDO;
            }
            else if ((index & 0xFF00) == 0x1A00)
            {
                m_pdoMappingRecordType = PDOMappingOption.TPDO;
            }
        }

        #region Overrides

        public override SDOSubElement this[byte index]
        {
            get
            {
                if (m_subElements.ContainsKey(index))
                {
                    return m_subElements[index];
                }

                return null;
            }
        }

        public override int Count
        {
            get
            {
                return m_subElements.Count;
            }
        }

        public override bool CanUpdate(byte subIndex)
        {
            return true;
        }

        public override CANOpenStatus Add(SDOSubElement item)
        {
            return this.AddWithNotification(item);
        }

        public override CANOpenStatus Clear()
        {
            return this.ClearWithNotifications();
        }

        public override bool ContainsKey(byte index)
        {
            return m_subElements.ContainsKey(index);
        }

        public override CANOpenStatus Remove(byte index)
        {
            if (m_subElements.ContainsKey(index))
            {
                return this.RemoveWithNotification(m_subElements[index]);
            }

            return CANOpenStatus.CANOPEN_ARG_ERROR;
        }

        public override IEnumerator GetEnumerator()
        {
            return m_subElements.Values.GetEnumerator();
        }

        #endregion

        #region SDOSubElement Methods

        private CANOpenStatus AddWithNotification(SDOSubElement value)
        {
            // Checks run only once the element is initialized, so entries loaded while the
            // dictionary is being built go in unchecked.
            if (this.Initialized && m_pdoMappingRecordType != PDOMappingOption.NONE)
            {
                // Get mapping entry to lookup object mapped in PDO
                PDOMappingStruct headerEntry = value.Data is PDOMappingStruct entry ? entry : (PDOMappingStruct)Convert.ToUInt32(value.Data);

                // Make sure mapping index and subindex are registered in dictionary
                SDOSubElement mappedSubElement = this.Parent.RetrieveEntry(headerEntry.Index, headerEntry.SubIndex);
                // The mapped object must already exist in the parent dictionary.
                if (mappedSubElement == null)
                {
                    return CANOpenStatus.CANOPEN_OBJECT_MISSMATCH;
                }

                // Make sure mapped sub element has valid mapping type
                if (mappedSubElement.Mapping != m_pdoMappingRecordType && mappedSubElement.Mapping != PDOMappingOption.OPTIONAL && mappedSubElement.Mapping != PDOMappingOption.DEFAULT)
                {
                    return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
                }

                // Make sure we have not overflowed allowable mapping length
                ulong total = headerEntry.Length;
                // Sums the lengths of entries 1..Count-1. It assumes those sub-indexes are
                // contiguous, because a gap makes this[i] return null. When a sub-index is being
                // replaced, its old length is still counted.
                for (byte i = 1; i < this.Count; ++i)
                {
                    total += (this[i].Data is PDOMappingStruct mapped ? mapped : (PDOMappingStruct)Convert.ToUInt32(this[i].Data)).Length;
                }

                if (total > MAX_MAPPING_SIZE)
                {
                    return CANOpenStatus.CANOPEN_APP_BUF_OUT_OF_RANGE;
                }
            }

            // Update the dictionary to contain our new entry
            NotifyCollectionChangedAction action = NotifyCollectionChangedAction.Add;
            // Replacing an entry first unhooks the old one, so stale sub-elements no longer raise
            // events through this record.
            if (m_subElements.ContainsKey(value.SubIndex))
            {
                m_subElements[value.SubIndex].PropertyChanged -= this.NotifyObservers_PropertyChanged;
                m_subElements[value.SubIndex].PropertyChanging -= this.NotifyObservers_PropertyChanging;
                action = NotifyCollectionChangedAction.Replace;
            }
            m_subElements[value.SubIndex] = value;
            value.PropertyChanged += this.NotifyObservers_PropertyChanged;
            value.PropertyChanging += this.NotifyObservers_PropertyChanging;

            // Update the number of entries
            m_subElements[0].Data = (byte)(m_subElements.Count - 1);

            // Notify anyone paying attention that we have updated
            this.NotifyObservers_CollectionChanged(action, value);

            return CANOpenStatus.CANOPEN_OK;
        }

        /// <summary>
        /// Returns CANOPEN_ARG_ERROR when the sub-index is absent. Sub-index 0 is never removed and
        /// also returns CANOPEN_ARG_ERROR.
        /// </summary>
        private CANOpenStatus RemoveWithNotification(SDOSubElement value)
        {
            // Remove entry from dictionary
            if (value.SubIndex != 0 && m_subElements.ContainsKey(value.SubIndex))
            {
                m_subElements[value.SubIndex].PropertyChanged -= this.NotifyObservers_PropertyChanged;
                m_subElements[value.SubIndex].PropertyChanging -= this.NotifyObservers_PropertyChanging;

                m_subElements.Remove(value.SubIndex);

                // Update the number of entries
                m_subElements[0].Data = (byte)(m_subElements.Count - 1);

                this.NotifyObservers_CollectionChanged(NotifyCollectionChangedAction.Remove, value);

                return CANOpenStatus.CANOPEN_OK;
            }

            return CANOpenStatus.CANOPEN_ARG_ERROR;
        }

        private CANOpenStatus ClearWithNotifications()
        {
            // The keys are copied first because removing entries while enumerating the dictionary
            // itself would throw.
            byte[] keys = new byte[m_subElements.Count];
            m_subElements.Keys.CopyTo(keys, 0);

            for (int i = 0; i < keys.Length; ++i)
            {
                // Sub-index 0 is kept so the count entry survives. After the clear it reads 0.
                if (keys[i] != 0)
                {
                    m_subElements[keys[i]].PropertyChanged -= this.NotifyObservers_PropertyChanged;
                    m_subElements[keys[i]].PropertyChanging -= this.NotifyObservers_PropertyChanging;
                    m_subElements.Remove(keys[i]);
                }
            }

            // Update the number of entries
            m_subElements[0].Data = (byte)(m_subElements.Count - 1);

            this.NotifyObservers_CollectionChanged(NotifyCollectionChangedAction.Reset, null);

            return CANOpenStatus.CANOPEN_OK;
        }

        #endregion

        #region Event Handling

        /// <summary>
        /// A write to sub-index 0 can only clear the record. Writing 0 removes every mapping, and
        /// any nonzero value is cancelled.
        /// </summary>
        protected override void NotifyObservers_PropertyChanging(object sender, SDODataObjectChangingEventArgs e)
        {
            base.NotifyObservers_PropertyChanging(sender, e);

            // See if this is our concern now
            if (e.SubIndex == 0)
            {
                byte value = (byte)(e.NewValue);

                // Only support clearing - thanks to wonderful coding patters involving this type of element
                // Arguably, we could test against the previous value to see how the number of entries is changing and either
                // add a blank entry or remove one.  Because of the circumstances I don't see that being a problem for now though.
                if (value == 0)
                {
                    this.ClearWithNotifications();
                }
                else
                {
                    // Cancel the operation if not
                    e.Cancel = true;
                }
            }
        }
        #endregion
    }
}
