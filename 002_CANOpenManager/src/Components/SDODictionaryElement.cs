using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace CANOpenManager.Components
{
    /// <summary>
    /// Represents an ISDO used as a dictionary for sub elements.
    /// </summary>
    public sealed class SDODictionaryElement : ISDOElement
    {
        #region OBJECT_DICT_VALUES
        /// <summary>
        /// Sub elements list of this ISDO element.
        /// </summary>
        private SortedDictionary<byte, SDOSubElement> m_subElements;
        #endregion
        #region OBJECT_DICT_FUNCTIONS
        /// <summary>
        /// Gets the <see cref="SDOSubElement"/> at the specified index.
        /// </summary>
        public override SDOSubElement this[byte index]
        {
            // Returns null for a missing sub-index instead of throwing, unlike the array element.
            get
            {
                if (m_subElements.ContainsKey(index))
                {
                    return m_subElements[index];
                }

                return null;
            }
        }
        /// <summary>
        /// Gets the number of elements contained in the <see cref="SDODictionaryElement"/>.
        /// </summary>
        public override int Count
        {
            get
            {
                return m_subElements.Count;
            }
        }
        /// <summary>
        /// Determines whether the sub index can be updated.
        /// </summary>
        public override bool CanUpdate(byte subIndex)
        {
            // Always false; sub-indexes change only through Add, Remove and Clear while not
            // Initialized.
            return false;
        }
        /// <summary>
        /// Adds an item to the <see cref="ISDOElement"/>.
        /// </summary>
        public override CANOpenStatus Add(SDOSubElement item)
        {
            // Succeeds only while Initialized is false, that is before the first EndUpdate or
            // after StartUpdate. Otherwise CANOPEN_ARG_ERROR is returned.
            return AddWithNotification(item);
        }
        /// <summary>
        /// Removes all items from the <see cref="ISDOElement"/>.
        /// </summary>
        public override CANOpenStatus Clear()
        {
            return ClearWithNotifications();
        }

        /// <summary>
        /// Determines whether the <see cref="ISDOElement"/> contains an element with the specified index.
        /// </summary>
        public override bool ContainsKey(byte index)
        {
            return m_subElements.ContainsKey(index);
        }
        /// <summary>
        /// Removes the item with the specified index from the <see cref="ISDOElement"/>.
        /// </summary>
        public override CANOpenStatus Remove(byte index)
        {
            // CANOPEN_ARG_ERROR is returned when the sub-index is absent or the element is
            // Initialized.
            if (m_subElements.ContainsKey(index))
            {
                return RemoveWithNotification(m_subElements[index]);
            }
            return CANOpenStatus.CANOPEN_ARG_ERROR;
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An enumerator that can be used to iterate through the collection.</returns>
        public override IEnumerator GetEnumerator()
        {
            // Yields sub-elements in ascending sub-index order, so saved XML lists them sorted.
            return m_subElements.Values.GetEnumerator();
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="SDODictionaryElement"/> class.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="index">Index.</param>
        /// <param name="objectCode">Object code.</param>
        /// <param name="dataType">Data type.</param>
        /// <param name="category">Category.</param>
        public SDODictionaryElement(string name, ushort index, ObjectCode objectCode, DataType dataType, Category category) : base(name, index, objectCode, dataType, category)
        {
            // Sub-indexes are kept sorted and need not be contiguous, unlike the array element.
            m_subElements = new SortedDictionary<byte, SDOSubElement>();
        }

        /// <summary>
        /// Adds an object to the ISDO element.
        /// </summary>
        /// <param name="value">Value.</param>
        private CANOpenStatus AddWithNotification(SDOSubElement value)
        {
            if (!Initialized)
            {
                NotifyCollectionChangedAction action = NotifyCollectionChangedAction.Add;
                // If have a sub element with same sub index then should remove the old one.
                if (m_subElements.ContainsKey(value.SubIndex))
                {
                    // An existing sub-element with the same sub-index is replaced. Its handlers
                    // are detached first so it no longer reports through this element.
                    m_subElements[value.SubIndex].PropertyChanged -= NotifyObservers_PropertyChanged;
                    m_subElements[value.SubIndex].PropertyChanging -= NotifyObservers_PropertyChanging;

                    action = NotifyCollectionChangedAction.Replace;
                }

                m_subElements[value.SubIndex] = value;
                value.PropertyChanged += NotifyObservers_PropertyChanged;
                value.PropertyChanging += NotifyObservers_PropertyChanging;
                NotifyObservers_CollectionChanged(action, value);
                return CANOpenStatus.CANOPEN_OK;
            }

            return CANOpenStatus.CANOPEN_ARG_ERROR;
        }

        /// <summary>
        /// Removes an subIndex from the array.
        /// </summary>
        /// <param name="value">Sub element to remove.</param>
        private CANOpenStatus RemoveWithNotification(SDOSubElement value)
        {
            if (!Initialized && m_subElements.ContainsKey(value.SubIndex))
            {
                m_subElements[value.SubIndex].PropertyChanged -= NotifyObservers_PropertyChanged;
                m_subElements[value.SubIndex].PropertyChanging -= NotifyObservers_PropertyChanging;

                m_subElements.Remove(value.SubIndex);
                NotifyObservers_CollectionChanged(NotifyCollectionChangedAction.Remove, value);

                return CANOpenStatus.CANOPEN_OK;
            }

            return CANOpenStatus.CANOPEN_ARG_ERROR;
        }

        /// <summary>
        /// Clear all sub elements.
        /// </summary>
        private CANOpenStatus ClearWithNotifications()
        {
            // Same Initialized rule as Add. Every handler is detached before emptying, so removed
            // sub-elements stop reporting here.
            if (!Initialized)
            {
                foreach (SDOSubElement value in m_subElements.Values)
                {
                    value.PropertyChanged -= NotifyObservers_PropertyChanged;
                    value.PropertyChanging -= NotifyObservers_PropertyChanging;
                }

                m_subElements.Clear();
                NotifyObservers_CollectionChanged(NotifyCollectionChangedAction.Reset, null);
                return CANOpenStatus.CANOPEN_OK;
            }

            return CANOpenStatus.CANOPEN_ARG_ERROR;
        }
    }
}
