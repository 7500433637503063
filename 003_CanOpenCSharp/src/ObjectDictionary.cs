using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.XPath;

namespace CanOpenCSharp
{
    /// <summary>
    /// Holds one shared catalogue of SDO entries keyed by 16-bit index and PDO entries keyed by
    /// function code. Later loads replace entries with the same key rather than merging them.
    /// </summary>
    public class ObjectDictionary
    {
        #region Variables
        /// <summary>
        /// An instance of the original object dictionary included in the solution.
        /// </summary>
        private static ObjectDictionary m_instance = null;

        /// <summary>
        /// A flag indicator that returns whether this instance has already been loaded with the XML database.
        /// </summary>
        private bool m_isLoaded = false;

        /// <summary>
        /// Returns the singleton object instance with a lazy creation if it has not already been instantiated.
        /// </summary>
        public static ObjectDictionary Instance
        {
            get
            {
                // The null check and creation are not locked, so two threads reaching this at once
                // can each build a separate instance.
                if (m_instance == null)
                {
                    m_instance = new ObjectDictionary();
                }
                return m_instance;
            }
        }

        /// <summary>
        /// A list of xml files that override the original database.
        /// </summary>
        private string[] m_override = new string[] { };

        /// <summary>
        /// A dictionary of Service-Data-Object elements.
        /// </summary>
        private ObservableDictionary<int, SDOElement> m_sdoMap = new ObservableDictionary<int, SDOElement>();

        /// <summary>
        /// A dictionary of Process-Data-Object elements.
        /// </summary>
        private ObservableDictionary<FunctionCode, PDOElement> m_pdoMap = new ObservableDictionary<FunctionCode, PDOElement>();

        #endregion

        #region Accessors

        /// <summary>
        /// Returns the dictionary of Service-Data-Object elements.
        /// </summary>
        public ObservableDictionary<int, SDOElement> SDO
        {
            get { return m_sdoMap; }
        }

        /// <summary>
        /// Returns the dictionary of Process-Data-Object elements.
        /// </summary>
        public ObservableDictionary<FunctionCode, PDOElement> PDO
        {
            get { return m_pdoMap; }
        }

        /// <summary>
        /// Indicates whether this instance of an Object Dictionary is already loaded.
        /// </summary>
        public bool IsLoaded
        {
            get { return m_isLoaded; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of an Object Dictionary.
        /// </summary>
        private ObjectDictionary()
        {            
            
        }

        #endregion

        #region Operations

        /// <summary>
        /// Clears the internal dictionaries from all SDO and PDO.
        /// </summary>
        public void Clear()
        {
            // Fresh maps are created rather than cleared, so any caller still holding the old SDO
            // or PDO map keeps the stale contents and gets no change notifications.
            m_sdoMap = new ObservableDictionary<int, SDOElement>();
            m_pdoMap = new ObservableDictionary<FunctionCode, PDOElement>();
            // Passing null records no override files, so a later Reset also loads only the
            // built-in catalogue.
            LoadMap(null);
        }

        /// <summary>
        /// Clears the internal dictionaries from all SDO and PDO and reverts to its original Object Dictionary.
        /// </summary>
        public void Reset()
        {
            m_sdoMap = new ObservableDictionary<int, SDOElement>();
            m_pdoMap = new ObservableDictionary<FunctionCode, PDOElement>();
            // Reuses the files from the last LoadMap, which are read again from disk; files that
            // have since been deleted are skipped.
            LoadMap(m_override);
        }

        /// <summary>
        /// Takes in a variable amount of xml files that will overwrite the original database file.
        /// </summary>
        /// <param name="overrideFiles">The list of filenames to overwrite the original database.</param>
        public void LoadMap(params string[] overrideFiles)
        {
            // Set the override files for later reset operations if needed.
            m_override = overrideFiles;

            // The resource name must match the embedded file's namespace and folder path exactly;
            // otherwise the stream is null and loading fails before anything is read.
            XElement xmlFile = XElement.Load(Assembly.GetExecutingAssembly().GetManifestResourceStream("CanOpenCSharp.ObjectDictionary.ElementMapping.xml"));
            // The built-in file contributes only its standard section; manufacturer-specific SDOs
            // and PDOs come solely from override files.
            LoadSDOElements(xmlFile.XPathSelectElement("Mapping/SDO_Mapping/Standard"));

            // Overwrite the database file parameters with the ones provided by override files if any
            if (overrideFiles != null)
            {
                // Files are applied in the order given, so a later file wins when two files define
                // the same index or function code.
                foreach (string file in m_override)
                {
                    // Do not bother loading the Elements if the file does not exist or is not valid.
                    if (!String.IsNullOrWhiteSpace(file) && File.Exists(file))
                    {
                        // Load the current file
                        xmlFile = XElement.Load(file);

                        // Load the XML elements and subelements from the base XML file provided
                        LoadSDOElements(xmlFile.XPathSelectElement("Mapping/SDO_Mapping/Standard"));
                        // The manufacturer section is loaded after the standard one, so it wins if
                        // both sections define the same index.
                        LoadSDOElements(xmlFile.XPathSelectElement("Mapping/SDO_Mapping/Manufacturer_Specific"));
                        // Each section is optional; a missing node yields null and LoadPDOElements
                        // skips it.
                        LoadPDOElements(xmlFile.XPathSelectElement("Mapping/PDO_Mapping/Manufacturer_Specific"));
                    }
                }
            }

            // Flag the instance of the object dictionary as an already loaded object
            m_isLoaded = true;
        }

        /// <summary>
        /// Loads the SDO element and its sub elements from the root node of the xml file.
        /// </summary>
        /// <param name="root">The xml node holding the SDO elements.</param>
        private void LoadSDOElements(XElement root)
        {
            // A null root means the section is absent from the file, and the current map is left
            // unchanged.
            if (root != null)
            {
                string name = String.Empty;
                ushort index = 0;
                ObjectCode objectCode = ObjectCode.VAR;
                Category category = Category.OPTIONAL;

                // Load all the service data object elements
                foreach (XElement sdoElement in root.Elements())
                {
                    // Get the useful attributes from the SDO
                    name = sdoElement.Attribute("name").Value;
                    // Indexes are read as hexadecimal without a prefix, so "1018" gives 0x1018
                    // (4120); values above FFFF throw an OverflowException.
                    index = Convert.ToUInt16(sdoElement.Attribute("index").Value, 16);
                    // Enum.Parse is case-sensitive here and throws on unknown names, which aborts
                    // the rest of the load.
                    objectCode = (ObjectCode)Enum.Parse(typeof(ObjectCode), sdoElement.Attribute("object_code").Value);
                    category = (Category)Enum.Parse(typeof(Category), sdoElement.Attribute("category").Value);

                    // Create the new SDO
                    SDOElement newSDO = new SDOElement(name, objectCode, category);

                    // Add or update existing value to the SDO dictionary
                    if (m_sdoMap.ContainsKey(index))
                        m_sdoMap[index] = newSDO;
                    else
                        m_sdoMap.Add(index, newSDO);

                    // Load all the inner service data object sub elements
                    LoadSDOSubElements(newSDO, sdoElement);
                }
            }
        }

        /// <summary>
        /// Loads the SDOSubElement by initializing each parameter inside its respective node element element.
        /// </summary>
        /// <param name="parent">The parent Service Data Object Element.</param>
        /// <param name="node">The xml node to initialze the service data sub element.</param>
        private void LoadSDOSubElements(SDOElement parent, XElement node)
        {
            // Sub-indexes are parsed as 16-bit but stored as a byte key, so "100" (0x100) is
            // truncated to 0x00 and overwrites sub-index 0.
            ushort subIndex = 0;
            string SDOSubelementName = String.Empty;
            Category SDOSubelementCategory = Category.OPTIONAL;
            DataType SDOSubElementDataType = DataType.BOOLEAN;
            Access SDOSubElementAccess = Access.CONST;
            PDOMapping SDOSubElementPDOMapping = PDOMapping.DEFAULT;
            object SDOSubElementDefaultValue = null;
            
            // Load all the service data object sub elements and add them to their parent
            // Use the default value if not null or the data type converter's default value
            foreach (XElement sdoSubElement in node.Elements())
            {
                // Get the useful information from the xml element attributes
                subIndex = Convert.ToUInt16(sdoSubElement.Attribute("index").Value, 16);
                SDOSubelementName = sdoSubElement.Attribute("description").Value;
                SDOSubelementCategory = (Category)Enum.Parse(typeof(Category), sdoSubElement.Attribute("category").Value);
                SDOSubElementDataType = (DataType)Enum.Parse(typeof(DataType), sdoSubElement.Attribute("data_type").Value);
                SDOSubElementAccess = (Access)Enum.Parse(typeof(Access), sdoSubElement.Attribute("access").Value);
                SDOSubElementPDOMapping = (PDOMapping)Enum.Parse(typeof(PDOMapping), sdoSubElement.Attribute("pdo_mapping").Value);
                // Without a default_value attribute the stored default is null; the parsed data
                // type decides how the text is converted.
                SDOSubElementDefaultValue = sdoSubElement.Attribute("default_value") != null ? SerializationHelper.Convert(sdoSubElement.Attribute("default_value").Value, SDOSubElementDataType) : null;

                // Create the new SDO sub element
                SDOSubElement newSDOSubElement = new SDOSubElement(SDOSubelementName, SDOSubelementCategory, SDOSubElementDataType, SDOSubElementAccess, SDOSubElementPDOMapping, SDOSubElementDefaultValue);

                // Add or update the existing value of the SDO sub element
                if (parent.SubElements.ContainsKey((byte)subIndex))
                    parent.SubElements[(byte)subIndex] = newSDOSubElement;
                else
                    parent.SubElements.Add((byte)subIndex, newSDOSubElement);
            }
        }

        /// <summary>
        /// Initializes a PDO element and all its subelements from an xml node root element.
        /// </summary>
        /// <param name="root">The xml node holding the PDO elements.</param>
        private void LoadPDOElements(XElement root)
        {
            if (root != null)
            {
                string name = string.Empty;
                FunctionCode functionCode;

                // Load all the process data object elements
                foreach (XElement pdoElement in root.Elements())
                {
                    // Get the useful information from the xml elements
                    name = pdoElement.Attribute("name").Value;
                    // Function codes are matched by enum name; EMCY and SYNC share the value 0x1,
                    // so either name gives the same key and one replaces the other.
                    functionCode = (FunctionCode)Enum.Parse(typeof(FunctionCode), pdoElement.Attribute("functionCode").Value);

                    // Create a PDO Element from the xml data
                    PDOElement newPDO = new PDOElement(functionCode, name);

                    // Add or update the existing PDO element
                    if (m_pdoMap.ContainsKey(functionCode))
                        m_pdoMap[functionCode] = newPDO;
                    else
                        m_pdoMap.Add(functionCode, newPDO);

                    // Load all the inner process data object sub elements
                    LoadPDOSubElements(newPDO, pdoElement);
                }
            }
        }

        /// <summary>
        /// Initializes a PDO Sub Element with its useful parameter by obtaining them from the xml node.
        /// </summary>
        /// <param name="parent">The parent PDO element.</param>
        /// <param name="node">The xml element containing the PDO Sub Element.</param>
        private void LoadPDOSubElements(PDOElement parent, XElement node)
        {
            // Unlike indexes, masks are parsed as decimal, so "10" means 10, and values above 255
            // throw.
            byte mask = 0;
            String name = string.Empty;
            DataType dataType = DataType.BOOLEAN;
            object defaultValue = new Object();

            // Load all the PDO sub elements and add them to their parent
            // Use the default value if not null or the data type converter's default value
            foreach (XElement pdoSubElement in node.Elements())
            {
                // Get the useful information from the xml elements
                mask = Convert.ToByte(pdoSubElement.Attribute("mask").Value);
                name = pdoSubElement.Attribute("name").Value;
                dataType = (DataType)Enum.Parse(typeof(DataType), pdoSubElement.Attribute("data_type").Value);
                defaultValue = pdoSubElement.Attribute("default_value") != null ? SerializationHelper.Convert(pdoSubElement.Attribute("default_value").Value, dataType) : null;

                // Create a new PDO sub element based on the xml parameters
                PDOSubElement newPDOSubElement = new PDOSubElement(name, dataType, defaultValue);

                // Add or update the PDO Sub element to the map
                if (parent.SubElements.ContainsKey(mask))
                    parent.SubElements[mask] = newPDOSubElement;
                else
                    parent.SubElements.Add(mask, newPDOSubElement);
            }
        }

        #endregion
    }
}
