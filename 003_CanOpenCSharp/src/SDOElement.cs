/*
 * Holds an object-dictionary entry's name, object code and category plus its sub-entries keyed by
 * sub-index. Deserialize and Serialize pick the sub-entry by sub-index and forward to its
 * DataObject conversion, so writes through Deserialize raise that sub-entry's change event.
 */
namespace CanOpenCSharp
{
    public class SDOElement
    {
        ObservableDictionary<byte, SDOSubElement> m_subElements = new ObservableDictionary<byte, SDOSubElement>();

        public SDOElement(string name, ObjectCode objectCode, Category category)
        {
            this.Name = name;
            this.ObjectCode = objectCode;
            this.Category = category;
        }

        public SDOSubElement this[byte index]
        {
            get
            {
                return m_subElements[index];
            }
            set
            {
                m_subElements[index] = value;
            }
        }

        public string Name { get; private set; }
        public ObjectCode ObjectCode { get; private set; }
        public Category Category { get; private set; }
        /// <summary>
        /// The setter swaps the whole collection, so references to the previous dictionary keep its
        /// contents but no longer track this element.
        /// </summary>
        public ObservableDictionary<byte, SDOSubElement> SubElements
        {
            get
            {
                return m_subElements;
            }
            set
            {
                m_subElements = value;
            }
        }

        public void Deserialize(byte subIndex, byte[] data)
        {
            m_subElements[subIndex].Deserialize(data);
        }

        public byte[] Serialize(byte subIndex)
        {
            return m_subElements[subIndex].Serialize();
        }
    }
}
