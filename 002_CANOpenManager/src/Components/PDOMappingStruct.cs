using System;
using System.Linq;

namespace CANOpenManager.Components
{
    /// <summary>
    /// Represents the content of a <see cref="SDOSubElement"/> mapping.
    /// </summary>
    public struct PDOMappingStruct : IEquatable<PDOMappingStruct>
    {
        #region MAPPING_VALUES
        /// <summary>
        /// Mapped SDO index.
        /// </summary>
        private UInt16 m_index;
        /// <summary>
        /// Mapped SDO sub index.
        /// </summary>
        private Byte m_subIndex;
        /// <summary>
        /// Length in bits of mapped SDO.
        /// </summary>
        private Byte m_length;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="PDOMappingStruct"/> struct.
        /// </summary>
        public PDOMappingStruct(UInt16 index, Byte subIndex, Byte length)
        {
            m_index = index;
            m_subIndex = subIndex;
            m_length = length;
        }

        #region MAPPING_PROPERTIES
        /// <summary>
        /// Gets or sets the length in bits of mapped SDO.
        /// </summary>
        public Byte Length
        {
            get
            {
                return m_length;
            }
            set
            {
                m_length = value;
            }
        }
        /// <summary>
        /// Gets or sets the SDO index.
        /// </summary>
        public UInt16 Index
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
        /// Gets or sets the SDO sub index.
        /// </summary>
        public Byte SubIndex
        {
            get
            {
                return m_subIndex;
            }
            set
            {
                m_subIndex = value;
            }
        }
        #endregion
        
        public static implicit operator UInt32(PDOMappingStruct item)
        {
            // Packs bits 0-7 as the length, 8-15 as the sub-index and 16-31 as the index. Index
            // 0x6000, sub-index 0x01 and length 8 give 0x60000108.
            return item.Length | (UInt32)(item.SubIndex << 8) | (UInt32)(item.Index << 16);
        }

        /// <summary>
        /// Reverse of the packing above; every UInt32 maps to exactly one struct.
        /// </summary>
        public static implicit operator PDOMappingStruct(UInt32 item)
        {
            return new PDOMappingStruct
            {
                Length = (Byte)item,
                SubIndex = (Byte)(item >> 8),
                Index = (UInt16)(item >> 16),
            };
        }

        public static bool operator ==(PDOMappingStruct item1, PDOMappingStruct item2)
        {
            return item1.Equals(item2);
        }

        public override Int32 GetHashCode()
        {
            // Same packing as the UInt32 conversion, so no two distinct mappings share a hash. An
            // index of 0x8000 or more gives a negative hash.
            return (Int32)(Length | (SubIndex << 8) | (Index << 16));
        }

        public static bool operator !=(PDOMappingStruct item1, PDOMappingStruct item2)
        {
            return !item1.Equals(item2);
        }

        public override bool Equals(object obj)
        {
            if (obj is PDOMappingStruct)
            {
                return this.Equals((PDOMappingStruct)obj);
            }
            // A boxed UInt32 is compared by its packed value. Boxed values of other types, such as
            // int, give false.
            if (obj is UInt32)
            {
                return this.Equals((PDOMappingStruct)(UInt32)obj);
            }

            return false;
        }

        public bool Equals(PDOMappingStruct other)
        {
            // Compares packed values, which makes equality exact even though it goes through
            // GetHashCode.
            return GetHashCode().Equals(other.GetHashCode());
        }
    }
}
