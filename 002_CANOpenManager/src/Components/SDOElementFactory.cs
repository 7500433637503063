/*
 * Creates SDO dictionary elements by looking up the element class for an object code and
 * constructing it by reflection.
 */
using System;
using System.Collections.Generic;

namespace CANOpenManager.Components
{
    public static class SDOElementFactory
    {
        /// <summary>
        /// DEFSTRUCT and DEFTYPE share SDOStructElement; DOMAIN, NULL and VAR share
        /// SDODictionaryElement.
        /// </summary>
        private static Dictionary<ObjectCode, Type> m_elementLookup = new Dictionary<ObjectCode, Type>()
        {
            { ObjectCode.ARRAY,    typeof(SDOArrayElement) },
            { ObjectCode.DEFSTRUCT, typeof(SDOStructElement) },
            { ObjectCode.DEFTYPE,  typeof(SDOStructElement) },
            { ObjectCode.DOMAIN,   typeof(SDODictionaryElement) },
            { ObjectCode.NULL,     typeof(SDODictionaryElement) },
            { ObjectCode.RECORD,   typeof(SDORecordElement) },
            { ObjectCode.VAR,      typeof(SDODictionaryElement) },
        };

        /// <summary>
        /// Object codes missing from the table return null. Each mapped type needs a constructor
        /// taking name, index, objectCode, dataType and category in that order, or CreateInstance
        /// throws.
        /// </summary>
        public static ISDOElement Create(string name, ushort index, ObjectCode objectCode, DataType dataType, Category category)
        {
            if (m_elementLookup.ContainsKey(objectCode))
            {
                return (ISDOElement)Activator.CreateInstance(m_elementLookup[objectCode], new object[] { name, index, objectCode, dataType, category });
            }

            return null;
        }
    }
}
