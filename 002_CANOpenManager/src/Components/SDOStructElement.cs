/*
 * Holds the sub-elements of a struct-like dictionary entry in a list whose positions equal their
 * sub-indices. The list can change only before the element is Initialized: entries are appended in
 * sub-index order, only the last one is removed, or all are cleared. After that, Add, Remove and
 * Clear return CANOPEN_ARG_ERROR. Each held sub-element has its property events routed to this
 * element's observers, and each change raises a collection notification.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;

namespace CANOpenManager.Components
{
    public sealed class SDOStructElement : ISDOElement
    {
        private List<SDOSubElement> m_subElements;

        public SDOStructElement(string name, ushort index, ObjectCode objectCode, DataType dataType, Category category) : base(name, index, objectCode, dataType, category)
        {
            m_subElements = new List<SDOSubElement>();
        }

        #region Abstract Methods

        public override SDOSubElement this[byte index]
        {
            get
            {
                // Lookup is by list position, so an index at or past Count throws
                // ArgumentOutOfRangeException instead of returning null.
                return m_subElements[index];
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
            return false;
        }

        public override CANOpenStatus Add(SDOSubElement item)
        {
            return this.TryAddWithNotification(item.SubIndex, item);
        }

        public override CANOpenStatus Clear()
        {
            return this.ClearWithNotifications();
        }

        public override bool ContainsKey(byte index)
        {
            // True for 0 through Count - 1, matching the positional indexer.
            return m_subElements.Count > index;
        }

        public override CANOpenStatus Remove(byte index)
        {
            return this.TryRemoveWithNotification(index);
        }

        public override IEnumerator GetEnumerator()
        {
            return m_subElements.GetEnumerator();
        }

        #endregion

        #region SDOSubElement Methods

        private CANOpenStatus TryAddWithNotification(byte key, SDOSubElement value)
        {
            // With two entries present, only SubIndex 2 can be added; SubIndex 3 or an existing
            // index returns CANOPEN_ARG_ERROR.
            if (!this.Initialized)
            {
                // Can only add items in order after each other
                if (key == m_subElements.Count)
                {
                    m_subElements.Add(value);

                    // These subscriptions forward the sub-element's changes to this element's
                    // observers; remove and clear detach them again.
                    value.PropertyChanged += this.NotifyObservers_PropertyChanged;
                    value.PropertyChanging += this.NotifyObservers_PropertyChanging;
                    this.NotifyObservers_CollectionChanged(NotifyCollectionChangedAction.Add, value);

                    return CANOpenStatus.CANOPEN_OK;
                }
            }

            return CANOpenStatus.CANOPEN_ARG_ERROR;
        }

        private CANOpenStatus TryRemoveWithNotification(byte key)
        {
            if (!this.Initialized)
            {
                // Make sure the key is a valid element pointing to our object
                if (key == m_subElements.Count - 1)
                {
                    SDOSubElement subElement = m_subElements[key];
                    // Only the last item can be removed, so remaining list positions keep
                    // matching their own SubIndex values.
                    m_subElements.RemoveAt(key);

                    // Decouple
                    subElement.PropertyChanged -= this.NotifyObservers_PropertyChanged;
                    subElement.PropertyChanging -= this.NotifyObservers_PropertyChanging;
                    this.NotifyObservers_CollectionChanged(NotifyCollectionChangedAction.Remove, subElement);

                    return CANOpenStatus.CANOPEN_OK;
                }
            }

            return CANOpenStatus.CANOPEN_ARG_ERROR;
        }

        private CANOpenStatus ClearWithNotifications()
        {
            if (!this.Initialized)
            {
                // Handlers are detached from each entry before the list is emptied. A single Reset
                // notification without an item takes the place of per-item Remove notifications.
                foreach (SDOSubElement subValue in m_subElements)
                {
                    subValue.PropertyChanged -= this.NotifyObservers_PropertyChanged;
                    subValue.PropertyChanging -= this.NotifyObservers_PropertyChanging;
                }
                m_subElements.Clear();

                this.NotifyObservers_CollectionChanged(NotifyCollectionChangedAction.Reset, null);

                return CANOpenStatus.CANOPEN_OK;
            }

            return CANOpenStatus.CANOPEN_ARG_ERROR;
        }

        #endregion
    }
}
