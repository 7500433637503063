/*
 * Groups PDO sub-elements keyed by a byte whose set bits mark which payload bytes each one
 * occupies. Deserialize gives each sub-element the bytes at its key's set-bit positions, and
 * Serialize copies each one's bytes into an 8-byte array starting at its key's lowest set bit.
 */
using System.Collections.Generic;
using System.Linq;

namespace CanOpenCSharp
{
    public class PDOElement
    {
        ObservableDictionary<byte, PDOSubElement> m_subElements = new ObservableDictionary<byte, PDOSubElement>();

        public PDOElement(FunctionCode functionCode, string name)
        {
            this.FunctionCode = functionCode;
            this.Name = name;
        }

        public PDOSubElement this[byte index]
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

        public FunctionCode FunctionCode { get; private set; }
        public string Name { get; private set; }
        public ObservableDictionary<byte, PDOSubElement> SubElements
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

        public virtual void Deserialize(byte[] data)
        {
            foreach (var element in m_subElements)
            {
                List<byte> deserializationBytes = new List<byte>();
                int index = 0;
                // i steps 1, 2, 4 … 128 while index counts 0 … 7, so key 0x0C collects data[2] and
                // data[3].
                for (int i = 1; i < 255; i *= 2)
                {
                    if ((element.Key & i) != 0)
                    {
                        deserializationBytes.Add(data[index]);
                    }
                    index++;
                }

                element.Value.Deserialize(deserializationBytes.ToArray());
            }
        }

        public virtual byte[] Serialize()
        {
            // Bytes that no sub-element covers stay zero, and ConstrainedCopy throws if a
            // sub-element's bytes run past the eighth byte.
            byte[] serializedData = new byte[8];
            foreach (var element in m_subElements)
            {
                byte[] elementBytes = element.Value.Serialize();
                // key & -key isolates the lowest set bit, and the log ratio turns it into its bit
                // position: key 0x0C gives 4, so the offset is 2.
                int power = (int)(System.Math.Log10(element.Key & -(element.Key)) / System.Math.Log10(2));
                System.Array.ConstrainedCopy(elementBytes, 0, serializedData, power, elementBytes.Length);
            }
            return serializedData;
        }
    }
}
