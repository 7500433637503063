using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace CANOpenManager.Components
{
    /// <summary>
    /// Represents an abstract SDO element.
    /// </summary>
    /// <remarks>This interface exposes all default properties and methods, as well as
    /// events used to observe its transactions.</remarks>
    public abstract class ISDOElement : IEnumerable, IDisposable
    {
        #region ISDO_ELEMENT_VALUES
        /// <summary>
        /// Parent object dictionary.
        /// </summary>
        private ObjectDictionary m_parent;
        /// <summary>
        /// The name of this ISDO element.
        /// </summary>
        private string m_name;
        /// <summary>
        /// The index of this ISDO element.
        /// </summary>
        private ushort m_index;
        /// <summary>
        /// Classification of SDO element.
        /// </summary>
        private ObjectCode m_objectCode;
        /// <summary>
        /// Base type of SDO element.
        /// </summary>
        private DataType m_dataType;
        /// <summary>
        /// Specifies if the object entry is optional or mandatory or conditional in case the object is present.
        /// </summary>
        private Category m_category;
        /// <summary>
        /// Specifies if the object indexes are initialized.
        /// </summary>
        private bool m_indexesInitialized;

        /// <summary>
        /// If dispose have sucessful finished.
        /// </summary>
        private bool m_disposedValue;
        #endregion
        #region ISDO_ELEMENT_FUNCTIONS
        /// <summary>
        /// Gets the number of elements contained in the <see cref="ISDOElement"/>.
        /// </summary>
        public abstract int Count { get; }
        /// <summary>
        /// Gets the <see cref="SDOSubElement"/> at the specified index.
        /// </summary>
        public abstract SDOSubElement this[byte index] { get; }
        /// <summary>
        /// Determines whether the sub index can be updated.
        /// </summary>
        public abstract bool CanUpdate(byte subIndex);
        /// <summary>
        /// Adds an item to the <see cref="ISDOElement"/>.
        /// </summary>
        public abstract CANOpenStatus Add(SDOSubElement item);
        /// <summary>
        /// Removes all items from the <see cref="ISDOElement"/>.
        /// </summary>
        public abstract CANOpenStatus Clear();

        /// <summary>
        /// Determines whether the <see cref="ISDOElement"/> contains an element with the specified index.
        /// </summary>
        public abstract bool ContainsKey(byte index);
        /// <summary>
        /// Removes the item with the specified index from the <see cref="ISDOElement"/>.
        /// </summary>
        public abstract CANOpenStatus Remove(byte index);
        
        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An enumerator that can be used to iterate through the collection.</returns>
        public abstract IEnumerator GetEnumerator();

        #endregion
        #region ISDO_ELEMENT_EVENTS
        /// <summary>
        /// Occurs when the <see cref="ISDOElement"/> has been changed.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        /// <summary>
        /// Occurs before a property value changes.
        /// </summary>
        public event EventHandler<SDODataObjectChangingEventArgs> PropertyChanging;
        /// <summary>
        /// Occurs after a property value changes.
        /// </summary>
        public event EventHandler<SDODataObjectChangedEventArgs> PropertyChanged;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ISDOElement"/> class.
        /// </summary>
        internal ISDOElement(string name, ushort index, ObjectCode objectCode, DataType dataType, Category category)
        {
            // A null name is stored as an empty string, so Name is not null after construction.
            // The setter stores whatever it is given, null included.
            m_name = name ?? string.Empty;
            m_index = index;
            m_objectCode = objectCode;
            m_dataType = dataType;
            m_category = category;
        }

        #region IDispose
        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) below.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs once. Handlers are detached from each sub-element before it is disposed. Detaching
        /// a handler that was never attached, such as on sub-index 0 of an array element, does
        /// nothing. Clear comes only after the loop, because changing the collection during
        /// enumeration would invalidate the enumerator.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposedValue)
            {
                if (disposing)
                {
                    foreach (SDOSubElement item in this)
                    {
                        item.PropertyChanging -= NotifyObservers_PropertyChanging;
                        item.PropertyChanged -= NotifyObservers_PropertyChanged;
                        item.Dispose();
                    }

                    Clear();
                }

                // Set even when disposing is false, so any later call does nothing.
                m_disposedValue = true;
            }
        }
        #endregion

        #region ISDO_ELEMENT_PROPERTIES
        /// <summary>
        /// Parent object dictionary.
        /// </summary>
        [DisplayName("Parent")]
        [Description("Parent Object Dictionary of this element")]
        public ObjectDictionary Parent
        {
            get
            {
                return m_parent;
            }
            set
            {
                m_parent = value;
            }
        }
        /// <summary>
        /// The name of this ISDO element.
        /// </summary>
        [DisplayName("Name")]
        [Description("Name of SDO element")]
        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }
        /// <summary>
        /// The index of this ISDO element.
        /// </summary>
        [DisplayName("Index")]
        [Description("Index of SDO element")]
        public ushort Index
        {
            get
            {
                return m_index;
            }
            set
            {
                m_index = value;
            }
        }
        /// <summary>
        /// Classification of SDO element.
        /// </summary>
        [DisplayName("Object Code")]
        [Description("Variable classification")]
        public virtual ObjectCode ObjectCode
        {
            get
            {
                return m_objectCode;
            }
            set
            {
                m_objectCode = value;
            }
        }
        /// <summary>
        /// Base type of SDO element.
        /// </summary>
        [DisplayName("Data Type")]
        [Description("Data type classification")]
        public virtual DataType DataType
        {
            // NULL means the entry has no data type of its own, and the XML leaves the attribute
            // out.
            get
            {
                return m_dataType;
            }
            set
            {
                m_dataType = value;
            }
        }
        /// <summary>
        /// Specifies if the object entry is optional or mandatory or conditional in case the object is present.
        /// </summary>
        [DisplayName("Category")]
        [Description("Specifies if the object entry is optional or mandatory or conditional in case the object is present")]
        public Category Category
        {
            // Entries of category HIDDEN are left out when saved to XML.
            get
            {
                return m_category;
            }
            set
            {
                m_category = value;
            }
        }

        /// <summary>
        /// Specifies if the object indexes are initialized.
        /// </summary>
        [DisplayName("Initialized")]
        [Description("Specifies if the object indexes are initialized")]
        public bool Initialized
        {
            // False from construction until the first EndUpdate, so a new element raises no
            // notifications until then.
            get
            {
                return m_indexesInitialized;
            }
        }
        #endregion

        /// <summary>
        /// Informs that the object editor will initialize all indexes.
        /// </summary>
        public void StartUpdate()
        {
            // A single flag, not a counter: one EndUpdate ends any number of StartUpdate calls.
            // While it is false no events are raised, and dictionary-type elements accept adds,
            // removes and clears.
            m_indexesInitialized = false;
        }
        /// <summary>
        /// Informs that the object editor will finished initialization of all indexes.
        /// </summary>
        public void EndUpdate()
        {
            // Changes made while the flag was false are not announced afterwards.
            m_indexesInitialized = true;
        }

        #region ISDO_ELEMENT_CHANGE_NOTIFICATIONS
        /// <summary>
        /// Notify all observers of the collection of a changed property value.
        /// </summary>
        protected virtual void NotifyObservers_CollectionChanged(NotifyCollectionChangedAction actionType, object item)
        {
            // Check if the indexes are initialized.
            if (m_indexesInitialized && CollectionChanged != null)
            {
                // Notify observers.
                CollectionChanged(this, new NotifyCollectionChangedEventArgs(actionType, item));
            }
        }
        /// <summary>
        /// Notify all Observers of an upcoming sdo data object change(s).
        /// </summary>
        /// <param name="sender">Element where the property has changed.</param>
        /// <param name="e">Event data.</param>
        protected virtual void NotifyObservers_PropertyChanging(object sender, SDODataObjectChangingEventArgs e)
        {
            // Check if the indexes are initialized.
            if (m_indexesInitialized)
            {
                // Set index.
                e.Index = Index;
                // Notify observers.
                if (PropertyChanging != null)
                {
                    // sender stays the sub-element that raised the event. e.Index is set to this
                    // element's index first, so observers can tell which entry the change belongs
                    // to. Handlers may set e.Cancel, as the array element does.
                    PropertyChanging(sender, e);
                }
            }
        }
        /// <summary>
        /// Notify all observers of a changed property value.
        /// </summary>
        /// <param name="sender">Element where the property has changed.</param>
        /// <param name="e">Event data.</param>
        protected virtual void NotifyObservers_PropertyChanged(object sender, SDODataObjectChangedEventArgs e)
        {
            // Check if the indexes are initialized.
            if (m_indexesInitialized)
            {
                // Set index.
                e.Index = Index;
                // Notify observers.
                if (PropertyChanged != null)
                {
                    // As above: e.Index is overwritten with this element's index, and sender is
                    // the sub-element.
                    PropertyChanged(sender, e);
                }
            }
        }
        #endregion
    }
}
