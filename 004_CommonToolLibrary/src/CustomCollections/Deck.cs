using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CommonToolLibrary.CustomCollections
{
    /// <summary>
    /// queue with a predetermined maximum number of items; the oldest item is dropped when full
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public sealed class Deck<T> : IEnumerable<T>, ICollection
    {
        #region Private Data Members
        private readonly Queue<T> m_queue;
        private readonly int m_capacity;
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the max capacity of the deck.
        /// </summary>
        public int Capacity { get { return m_capacity; } }

        /// <summary>
        /// Gets the number of items in the deck.
        /// </summary>
        public int Count { get { return m_queue.Count; } }
        #endregion

        #region Constructor(s)
        public Deck(int capacity)
            : this(Enumerable.Empty<T>(), capacity)
        { }

        /// <summary>
        /// Only the first capacity items of initialCollection are kept. For example, five items
        /// with capacity 3 keep the first three, whereas Enqueue drops the oldest instead.
        /// </summary>
        public Deck(IEnumerable<T> initialCollection, int capacity)
        {
            // argument checking
            if (initialCollection == null) throw new ArgumentNullException(nameof(initialCollection));
            // A capacity of zero or less is rejected, so the deck always holds at least one slot.
            if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity), "Initial size must be greater than 0");

            // setup the deck
            m_queue = new Queue<T>(initialCollection.Take(capacity));
            m_capacity = capacity;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Adds an item to the top of the deck.
        /// </summary>
        /// <param name="item">item to be placed in the deck</param>
        public void Enqueue(T item)
        {
            // The item is added first and the queue is trimmed afterwards, so Count never exceeds
            // Capacity once this returns.
            m_queue.Enqueue(item);
            // With capacity 3 holding A,B,C, enqueuing D gives B,C,D, and A is lost.
            if (m_queue.Count > m_capacity)
            {
                m_queue.Dequeue();       
            }
        }

        /// <summary>
        /// Returns the value at the bottom of the deck without removing it.
        /// </summary>
        /// <returns>value at the bottom</returns>
        public T Peek()
        {
            // Throws InvalidOperationException when the deck is empty.
            return m_queue.Peek();
        }

        /// <summary>
        /// Removes and returns the item at the bottom of the deck
        /// </summary>
        /// <returns>value at the bottom</returns>
        public T Dequeue()
        {
            // Throws InvalidOperationException when the deck is empty.
            return m_queue.Dequeue();
        }

        /// <summary>
        /// Removes all items from the deck
        /// </summary>
        public void Clear()
        {
            m_queue.Clear();
        }

        /// <summary>
        /// Returns if the specified value exists in the deck 
        /// </summary>
        /// <param name="item">value to search for</param>
        /// <returns>true if found</returns>
        public bool Contains(T item)
        {
            // Uses the default equality comparer for T.
            return m_queue.Contains(item);
        }

        /// <summary>
        /// Copies all items into the target array
        /// </summary>
        /// <param name="array">target array</param>
        /// <param name="index">element index </param>
        public void CopyTo(T[] array, int index)
        {
            m_queue.CopyTo(array, index);
        }

        /// <summary>
        /// Converts the deck contents to an array
        /// </summary>
        /// <returns></returns>
        public T[] ToArray()
        {
            return m_queue.ToArray();
        }
        #endregion

        #region Public Overrides
        /// <summary>
        /// Gets the hashcode of this deck.
        /// </summary>
        /// <returns>deck's hashcode</returns>
        public override int GetHashCode()
        {
            // The hash follows the inner queue instance, which keeps it consistent with Equals.
            return m_queue.GetHashCode();
        }

        /// <summary>
        /// Determines if the specified object matches this deck
        /// </summary>
        /// <param name="obj">object to check</param>
        /// <returns>true if equals</returns>
        public override bool Equals(object obj)
        {
            if (obj is Deck<T>)
            {
                Deck<T> deck = obj as Deck<T>;
                // Queue<T> does not override Equals, so this is true only when both decks share
                // the same inner queue, which means the same deck.
                return m_queue.Equals(deck.m_queue);
            }

            return false;
        }

        public bool Equals(Deck<T> deck)
        {
            // A null deck gives false rather than throwing.
            return deck != null && m_queue.Equals(deck.m_queue);
        }

        /// <summary>
        /// Returns a string representation of the deck contents
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            return string.Join(", ", m_queue);
        }
        #endregion

        #region IEnumerator Overrides
        /// <summary>
        /// Gets the enumerator for this queue
        /// </summary>
        /// <returns>enumerator</returns>
        public IEnumerator<T> GetEnumerator()
        {
            return m_queue.GetEnumerator();
        }

        /// <summary>
        /// Gets the enumerator for this queue
        /// </summary>
        /// <returns>enumerator</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region ICollection Overrides
        /// <summary>
        /// Locking on SyncRoot locks the inner queue's root, so callers can synchronise with other
        /// users of that root.
        /// </summary>
        object ICollection.SyncRoot => ((ICollection)m_queue).SyncRoot;

        /// <summary>
        /// Gets if access to this collection is synchronized
        /// </summary>
        bool ICollection.IsSynchronized => ((ICollection)m_queue).IsSynchronized;

        /// <summary>
        /// Copies contents of this deck into the target array
        /// </summary>
        /// <param name="array">target array</param>
        /// <param name="index">element index</param>
        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)m_queue).CopyTo(array, index);
        }
        #endregion
    }
}
