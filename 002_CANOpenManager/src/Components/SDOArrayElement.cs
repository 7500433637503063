using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace CANOpenManager.Components
{
    /// <summary>
    /// Represents an SDO element that can contains multiples sub indexes.
    /// </summary>
    /// <remarks>Data from this object are not nullable.</remarks>
    public sealed class SDOArrayElement : ISDOElement
    {
        #region OBJECT_ARRAY_VALUES
        /// <summary>
        /// Must have a sub index 0.
        /// </summary>
        private List<SDOSubElement> m_subElements;
        #endregion
        #region OBJECT_ARRAY_FUNCTIONS
        /// <summary>
        /// Gets the <see cref="SDOSubElement"/> at the specified index.
        /// </summary>
        public override SDOSubElement this[byte index]
        {
            // The list position is used as the sub-index, which holds while sub-indexes run from 0
            // to Count-1. An index at or beyond Count throws ArgumentOutOfRangeException.
            get
            {
                return m_subElements[(int)index];
            }
        }
        /// <summary>
        /// Gets the number of elements contained in the <see cref="SDOArrayElement"/>.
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
            // Only the next free sub-index qualifies. With sub-indexes 0 to 3 present, Count is 4
            // and only 4 returns true.
            return subIndex == m_subElements.Count;
        }
        /// <summary>
        /// Adds an item to the <see cref="ISDOElement"/>.
        /// </summary>
        public override CANOpenStatus Add(SDOSubElement item)
        {
            // Accepted only when item.SubIndex equals Count. Otherwise CANOPEN_ARG_ERROR is
            // returned and nothing is added.
            return TryAddWithNotification(item.SubIndex, item);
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
            // True for 0 to Count-1, relying on sub-indexes being contiguous from 0.
            return (m_subElements.Count > index);
        }
        /// <summary>
        /// Removes the item with the specified index from the <see cref="ISDOElement"/>.
        /// </summary>
        public override CANOpenStatus Remove(byte index)
        {
            return TryRemoveWithNotification(index);
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An enumerator that can be used to iterate through the collection.</returns>
        public override IEnumerator GetEnumerator()
        {
            return m_subElements.GetEnumerator();
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="SDOArrayElement"/> class.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="index">Index.</param>
        /// <param name="objectCode">Object code.</param>
        /// <param name="dataType">Data type.</param>
        /// <param name="category">Category.</param>
        public SDOArrayElement(string name, ushort index, ObjectCode objectCode, DataType dataType, Category category) : base(name, index, objectCode, dataType, category)
        {
            // Sub-index 0 always exists and holds the highest sub-index as UNSIGNED8. Remove and
            // Clear never take it out, and its events are hooked so that a write to it is checked.
            m_subElements = new List<SDOSubElement>();
            // Add highest sub index supported.
            m_subElements.Add(new SDOSubElement("Highest index supported", 0, Category.MANDATORY, CANOpenManager.ObjectCode.VAR, DataType.UNSIGNED8, Access.READ_WRITE, PDOMappingOption.NONE));
            m_subElements[0].PropertyChanged += NotifyObservers_PropertyChanged;
            m_subElements[0].PropertyChanging += NotifyObservers_PropertyChanging;
        }

        /// <summary>
        /// Observers are notified before sub-index 0 is updated, so they still see the old count.
        /// Adding sub-index 3 makes Count 4 and sets sub-index 0 to 3. Since key is a byte, the
        /// highest sub-index added is 255, which fits the byte cast.
        /// </summary>
        private CANOpenStatus TryAddWithNotification(byte key, SDOSubElement value)
        {
            // Sanity check.
            if (key == m_subElements.Count)
            {
                // Add item.
                m_subElements.Add(value);
                // Attach changed event.
                value.PropertyChanged += NotifyObservers_PropertyChanged;
                value.PropertyChanging += NotifyObservers_PropertyChanging;
                // Notify observers.
                NotifyObservers_CollectionChanged(NotifyCollectionChangedAction.Add, value);
                // Update sub index 0.
                m_subElements[0].Data = (byte)(m_subElements.Count - 1);

                return CANOpenStatus.CANOPEN_OK;
            }

            return CANOpenStatus.CANOPEN_ARG_ERROR;
        }

        /// <summary>
        /// Sub-index 0 cannot be removed, since key must be the highest sub-index, Count-1, and at least 1. Unlike adding, sub-index
        /// 0 is updated before observers are notified, so they see the new count.
        /// </summary>
        private CANOpenStatus TryRemoveWithNotification(byte key)
        {
            if (key > 0 && key == m_subElements.Count - 1)
            {
                SDOSubElement value = m_subElements[key];
                // Remove item.
                m_subElements.RemoveAt(key);
                // Detach changes events.
                value.PropertyChanged -= NotifyObservers_PropertyChanged;
                value.PropertyChanging -= NotifyObservers_PropertyChanging;
                // Update sub index 0.
                m_subElements[0].Data = (byte)(m_subElements.Count - 1);
                // Notify observers.
                NotifyObservers_CollectionChanged(NotifyCollectionChangedAction.Remove, value);

                return CANOpenStatus.CANOPEN_OK;
            }

            return CANOpenStatus.CANOPEN_ARG_ERROR;
        }

        /// <summary>
        /// Keeps sub-index 0 and sets it to 0. With only sub-index 0 present the range removed is
        /// empty, yet a Reset is still raised while Initialized.
        /// </summary>
        private CANOpenStatus ClearWithNotifications()
        {
            for (int i = 1; i < m_subElements.Count; i++)
            {
                // Detach changed events.
                m_subElements[i].PropertyChanged -= NotifyObservers_PropertyChanged;
                m_subElements[i].PropertyChanging -= NotifyObservers_PropertyChanging;
            }
            // Remove all elements except the sub index 0.
            m_subElements.RemoveRange(1, m_subElements.Count - 1);
            // Update sub index 0.
            m_subElements[0].Data = (byte)(m_subElements.Count - 1);
            // Notify observers.
            NotifyObservers_CollectionChanged(NotifyCollectionChangedAction.Reset, null);

            return CANOpenStatus.CANOPEN_OK;
        }

        /// <summary>
        /// The base runs first, so observers hear of the change before it is acted on. A write of 0
        /// to sub-index 0 clears every other sub-element, and any other value is cancelled.
        /// e.NewValue must hold a boxed byte, because unboxing another type to byte throws
        /// InvalidCastException.
        /// </summary>
        protected override void NotifyObservers_PropertyChanging(object sender, SDODataObjectChangingEventArgs e)
        {
            base.NotifyObservers_PropertyChanging(sender, e);
            // Check if was modifying sub index 0x00.
            if (e.SubIndex == 0)
            {
                // If 0, remove all sub elements.
                byte Value = (byte)e.NewValue;
                if (Value == 0)
                {
                    ClearWithNotifications();
                }
                // If value was different then cancel.
                else
                {
                    e.Cancel = true;
                }
            }
        }
    }
}
