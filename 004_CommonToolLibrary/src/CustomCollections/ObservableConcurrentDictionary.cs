/*
 * Wraps a ConcurrentDictionary and raises collection and property change events when Add, Remove,
 * Clear or the indexer setter change it. The mutating calls change the inner dictionary first and
 * then call NotifyObserversOfChange, which runs handlers through the synchronization context
 * captured at construction. Reads, counts and enumeration go straight to the inner dictionary and
 * raise nothing. The change and its notice are separate steps, so a handler may see a dictionary
 * that other threads have already changed again.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;

namespace CommonToolLibrary.CustomCollections
{
    /// <summary>
    /// Thread-safe observable dictionary
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    /// <typeparam name="TValue"></typeparam>
    [DebuggerDisplay("Count={Count}")]
    public class ObservableConcurrentDictionary<TKey, TValue> :
        INotifyCollectionChanged,
        INotifyPropertyChanged,
        ICollection<KeyValuePair<TKey,TValue>>,
        IEnumerable<KeyValuePair<TKey,TValue>>,
        IEnumerable,
        IDictionary<TKey,TValue>
    {
        // Data members
        private readonly SynchronizationContext m_context;
        /// <summary>
        /// Holds all entries; the class adds no lock of its own, so concurrent calls rely on this
        /// dictionary's own synchronization.
        /// </summary>
        private readonly ConcurrentDictionary<TKey, TValue> m_dictionary;

        // Events
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        // Constructors
        public ObservableConcurrentDictionary()
        {
            // Returns the creating thread's current context, or a new default one when there is
            // none, in which case Send runs handlers on whichever thread made the change; create
            // the dictionary on the thread that should receive events.
            m_context = AsyncOperationManager.SynchronizationContext;
            m_dictionary = new ConcurrentDictionary<TKey, TValue>();
        }

        // Private helper function
        private void NotifyObserversOfChange(NotifyCollectionChangedAction actionType, Object changedItem, Object oldItem = null)
        {
            // Copy volatile CollectionChanged field to a local field
            NotifyCollectionChangedEventHandler collectionHandler = CollectionChanged;
            // Copy volatile PropertyChanged field to a local field
            PropertyChangedEventHandler propertyHandler = PropertyChanged;

            // If there are handlers registered
            if ((collectionHandler != null || propertyHandler != null))
            {
                // Get the GUI thread to execute the registered methods in their thread
                switch (actionType)
                {
                    default:
                        // Do Nothing
                        break;

                    case NotifyCollectionChangedAction.Add:
                        // Send is synchronous, so the mutating call does not return until the
                        // handlers have run on the captured context's thread.
                        m_context.Send(s =>
                        {
                            collectionHandler?.Invoke(this, new NotifyCollectionChangedEventArgs(actionType, changedItem));
                            // Count, Keys and Values all change on an add, so listeners bound to
                            // any of them are told to re-read.
                            propertyHandler?.Invoke(this, new PropertyChangedEventArgs("Count"));
                            propertyHandler?.Invoke(this, new PropertyChangedEventArgs(nameof(Keys)));
                            propertyHandler?.Invoke(this, new PropertyChangedEventArgs(nameof(Values)));
                        }, null);
                        break;

                    case NotifyCollectionChangedAction.Move:
                        m_context.Send(s =>
                        {
                            collectionHandler?.Invoke(this, new NotifyCollectionChangedEventArgs(actionType, changedItem));
                        }, null);
                        break;

                    case NotifyCollectionChangedAction.Remove:
                        m_context.Send(s =>
                        {
                            collectionHandler?.Invoke(this, new NotifyCollectionChangedEventArgs(actionType, changedItem));
                            propertyHandler?.Invoke(this, new PropertyChangedEventArgs("Count"));
                            propertyHandler?.Invoke(this, new PropertyChangedEventArgs(nameof(Keys)));
                            propertyHandler?.Invoke(this, new PropertyChangedEventArgs(nameof(Values)));
                        }, null);
                        break;

                    case NotifyCollectionChangedAction.Replace:
                        m_context.Send(s =>
                        {
                            // A replace reports both the new and the old value; Count and Keys
                            // stay the same, so only Values is raised.
                            collectionHandler?.Invoke(this, new NotifyCollectionChangedEventArgs(actionType, changedItem, oldItem));
                            propertyHandler?.Invoke(this, new PropertyChangedEventArgs(nameof(Values)));
                        }, null);
                        break;

                    case NotifyCollectionChangedAction.Reset:
                        m_context.Send(s =>
                        {
                            // Reset goes out with a null item, as its event arguments require, so
                            // listeners must re-read everything.
                            collectionHandler?.Invoke(this, new NotifyCollectionChangedEventArgs(actionType, changedItem));
                            propertyHandler?.Invoke(this, new PropertyChangedEventArgs("Count"));
                            propertyHandler?.Invoke(this, new PropertyChangedEventArgs(nameof(Keys)));
                            propertyHandler?.Invoke(this, new PropertyChangedEventArgs(nameof(Values)));
                        }, null);
                        break;
                }
            }
        }

        private bool TryAddWithNotification(TKey key, TValue value)
        {
            // TryAdd leaves an existing key untouched and returns false, and then no event is
            // raised; the event carries only the value, not the key.
            if (m_dictionary.TryAdd(key, value))
            {
                NotifyObserversOfChange(NotifyCollectionChangedAction.Add, value);
                return true;
            }

            return false;
        }

        private bool TryRemoveWithNotification(TKey key, out TValue value)
        {
            // The event carries the removed value; a missing key returns false with value at its
            // default and raises nothing.
            if (m_dictionary.TryRemove(key, out value))
            {
                NotifyObserversOfChange(NotifyCollectionChangedAction.Remove, value);
                return true;
            }

            return false;
        }

        private void UpdateWithNotification(TKey key, TValue value)
        {
            TValue oldValue;
            bool isReplace = false;

            // The old value is taken out first so it can be reported; for an absent key oldValue
            // stays default. Example: d["a"] = 2 over 1 removes 1, adds 2 and raises Replace with
            // new 2, old 1; an absent key raises Add.
            if (m_dictionary.TryRemove(key, out oldValue))
            {
                // update
                isReplace = true;
            }

            if (m_dictionary.TryAdd(key, value))
            {
                NotifyCollectionChangedAction action = isReplace ? NotifyCollectionChangedAction.Replace : NotifyCollectionChangedAction.Add;
                NotifyObserversOfChange(action, value, oldValue);
            }
        }

        #region IEnumerable<KeyValuePair<TKey, TValue>> Overrides
        /// <summary>
        /// Adds the given value for the specified key to this collection
        /// </summary>
        /// <param name="item"></param>
        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
        {
            TryAddWithNotification(item.Key, item.Value);
        }

        /// <summary>
        /// Clears the items from this collection
        /// </summary>
        void ICollection<KeyValuePair<TKey, TValue>>.Clear()
        {
            m_dictionary.Clear();
            // Reset is raised after the entries are gone, whether or not any existed.
            NotifyObserversOfChange(NotifyCollectionChangedAction.Reset, null);
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
        {
            // Matches only when both the key and the stored value equal the pair's.
            return ((ICollection<KeyValuePair<TKey, TValue>>)m_dictionary).Contains(item);
        }

        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<TKey, TValue>>)m_dictionary).CopyTo(array, arrayIndex);
        }

        public int Count => m_dictionary.Count;

        bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly => ((ICollection<KeyValuePair<TKey, TValue>>)m_dictionary).IsReadOnly;

        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
        {
            TValue val;
            // Removes by key alone; the pair's value is not compared.
            return TryRemoveWithNotification(item.Key, out val);
        }

        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator()
        {
            // The enumerator reads the live dictionary, so entries other threads change during a
            // loop may or may not appear.
            return m_dictionary.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_dictionary.GetEnumerator();
        }
        #endregion

        #region IDictionary<TKey, TValue> Overrides
        /// <summary>
        /// An existing key keeps its old value; the call neither throws nor reports whether the add
        /// happened.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            TryAddWithNotification(key, value);
        }

        public bool Remove(TKey key)
        {
            TValue removedValue;
            return TryRemoveWithNotification(key, out removedValue);
        }

        public void Clear()
        {
            m_dictionary.Clear();
            NotifyObserversOfChange(NotifyCollectionChangedAction.Reset, null);
        }

        public bool ContainsKey(TKey key)
        {
            return m_dictionary.ContainsKey(key);
        }

        public TValue this[TKey key]
        {
            // A missing key throws KeyNotFoundException from the inner dictionary.
            get { return m_dictionary[key]; }
            set { UpdateWithNotification(key, value); }
        }

        /// <summary>
        /// Each read returns a snapshot of the keys at that moment, which later changes do not
        /// update.
        /// </summary>
        public ICollection<TKey> Keys => m_dictionary.Keys;

        public ICollection<TValue> Values => m_dictionary.Values;

        public bool TryGetValue(TKey key, out TValue value)
        {
            return m_dictionary.TryGetValue(key, out value);
        }

        /// <summary>
        /// A foreach over a variable of this class type binds here and yields items as object; use
        /// IEnumerable&lt;KeyValuePair&lt;TKey, TValue&gt;&gt; for typed pairs.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return m_dictionary.GetEnumerator();
        }
        #endregion
    }
}
