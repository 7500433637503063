/*
 * Reads and writes an object dictionary as an XML tree of File, then Mapping, then FileInfo,
 * DeviceInfo, DummyUsage and SDO_Mapping. Load fills the dictionary's file info, device info,
 * dummy usage and SDO entries from that tree. It reads either a caller's stream or, when the
 * stream is null, an embedded mapping resource. Save builds the same tree from the dictionary and
 * writes it to the stream. On the save side, attribute names, hex index formats, the time pattern
 * and omitted defaults mirror what the load side expects, so a saved file loads back. Each SDO
 * entry is created through SDOElementFactory, added to the dictionary, then filled with
 * sub-elements between StartUpdate and EndUpdate.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Xml;
using System.Globalization;
using CommonToolLibrary;

namespace CANOpenManager
{
    namespace Components
    {
        /// <summary>
        /// Implements IODCreator and holds no fields, so one instance can serve any number of Load
        /// and Save calls.
        /// </summary>
        internal class XMLObjectDictionary : IODCreator
        {
            /// <summary>
            /// Returns false only for a non-null stream that cannot be read. Malformed XML or bad
            /// attribute text surfaces as an exception from XmlDocument or the parse calls instead.
            /// A null stream loads the embedded resource and reads only its Standard section, while
            /// a caller's stream also gets its Manufacturer_Specific section. A section whose node
            /// is absent is skipped, so the dictionary keeps whatever it already held there.
            /// </summary>
            public bool Load(Stream file, ObjectDictionary objectDictionary)
            {
                XmlDocument doc = new XmlDocument();
                XmlNode root;
                if (file == null)
                {
                    // Load local file.
                    doc.Load(Assembly.GetExecutingAssembly().GetManifestResourceStream("CANOpenManger.CANClasses.ObjectDictionary.ElementMapping.xml"));
                    // Set root node.
                    root = doc.DocumentElement;
                    // Load file info.
                    LoadFileInfo(objectDictionary, root.SelectSingleNode("Mapping/FileInfo"));
                    // Load device info.
                    LoadDeviceInfo(objectDictionary, root.SelectSingleNode("Mapping/DeviceInfo"));
                    // Load dummy objects.
                    LoadDummyObjects(objectDictionary, root.SelectSingleNode("Mapping/DummyUsage"));
                    // Load and fill dictionary.
                    LoadSDOElements(objectDictionary, root.SelectSingleNode("Mapping/SDO_Mapping/Standard"));
                    // Return sucessfull.
                    return true;
                } // If stream is not readable, abort loading and return false.
                else if (file.CanRead)
                {
                    // Associate the readable data.
                    doc.Load(file);
                    // Set root node.
                    root = doc.DocumentElement;
                    // Load file info.
                    LoadFileInfo(objectDictionary, root.SelectSingleNode("Mapping/FileInfo"));
                    // Load device info.
                    LoadDeviceInfo(objectDictionary, root.SelectSingleNode("Mapping/DeviceInfo"));
                    // Load dummy objects.
                    LoadDummyObjects(objectDictionary, root.SelectSingleNode("Mapping/DummyUsage"));
                    // Load and fill dictionary.
                    LoadSDOElements(objectDictionary, root.SelectSingleNode("Mapping/SDO_Mapping/Standard"));
                    // Load and fill dictionary.
                    LoadSDOElements(objectDictionary, root.SelectSingleNode("Mapping/SDO_Mapping/Manufacturer_Specific"));
                    // Return sucessfull.
                    return true;
                }
                else
                {
                    // Return failure to load.
                    return false;
                }
            }

            /// <summary>
            /// Only a Standard node is written. Every entry whose category is not HIDDEN goes there
            /// whatever its index, and no Manufacturer_Specific node is produced. Write errors
            /// throw; otherwise true is returned.
            /// </summary>
            public bool Save(Stream file, ObjectDictionary objectDictionary)
            {
                // Create XML document.
                XmlDocument doc = new XmlDocument();
                // Add XML declaration.
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                // The document is still empty here, so root is null. InsertBefore with a null
                // reference node appends, which makes the declaration the first child. The File
                // element appended later follows it.
                XmlElement root = doc.DocumentElement;
                doc.InsertBefore(xmldecl, root);

                // Create all necessary nodes.
                XmlElement file_node = doc.CreateElement("File");
                // These are the same node names that Load selects by path. Only a Standard section
                // is created under SDO_Mapping.
                XmlElement mapping = doc.CreateElement("Mapping");
                XmlElement file_info = doc.CreateElement("FileInfo");
                XmlElement device_info = doc.CreateElement("DeviceInfo");
                XmlElement dummy_usage = doc.CreateElement("DummyUsage");
                XmlElement sdo_mapping = doc.CreateElement("SDO_Mapping");
                XmlElement standard = doc.CreateElement("Standard");

                // Save data to file.
                SaveFileInfo(objectDictionary, file_info);
                SaveDeviceInfo(objectDictionary, device_info);
                SaveDummyObjects(objectDictionary, dummy_usage);
                // SaveSDOElements takes the document as well as the parent node, because it
                // creates one new element per entry and per sub-element.
                SaveSDOElements(objectDictionary, doc, standard);

                #region ADD NODES
                
                // The nodes were filled before being linked into the tree. The order of the
                // AppendChild calls under Mapping fixes the order of sections in the output.
                doc.AppendChild(file_node);
                file_node.AppendChild(mapping);
                mapping.AppendChild(file_info);
                mapping.AppendChild(device_info);
                mapping.AppendChild(dummy_usage);
                mapping.AppendChild(sdo_mapping);
                sdo_mapping.AppendChild(standard);

                #endregion

                // Save and return (stream always readable).
                doc.Save(file);
                // Rewinds the stream so the caller can read the written XML from the start. This
                // needs a seekable stream; on a stream without seeking, setting Position throws
                // NotSupportedException.
                file.Position = 0;
                return true;
            }

            /// <summary>
            /// Every attribute read here must be present, because the Attributes indexer returns
            /// null for a missing name and reading Value then throws. FileVersion and FileRevision
            /// are parsed as bytes, so text outside 0 to 255 throws OverflowException and
            /// non-numeric text throws FormatException.
            /// </summary>
            private void LoadFileInfo(ObjectDictionary objectDictionary, XmlNode root)
            {
                if (root != null)
                {
                    ODFileInfo fileInfo = objectDictionary.FileInfo;
                    fileInfo.FileName = root.Attributes["FileName"].Value;
                    fileInfo.FileVersion = byte.Parse(root.Attributes["FileVersion"].Value);
                    fileInfo.FileRevision = byte.Parse(root.Attributes["FileRevision"].Value);
                    fileInfo.EdsVersion = root.Attributes["EDSVersion"].Value;
                    fileInfo.Description = root.Attributes["Description"].Value;
                    // Parsed with the invariant culture, falling back to the current culture.
                    // Save writes both times with the pattern MM/dd/yyyy HH:mm:ss: month, day,
                    // year, then 24-hour time.
                    fileInfo.CreationTime = ParseFileTime(root.Attributes["CreationTime"].Value);
                    fileInfo.CreatedBy = root.Attributes["CreatedBy"].Value;
                    fileInfo.LastModified = ParseFileTime(root.Attributes["ModificationTime"].Value);
                    fileInfo.ModifiedBy = root.Attributes["ModifiedBy"].Value;
                }
            }

            /// <summary>
            /// First tries the exact invariant pattern that SaveFileInfo writes, so the slash and
            /// field order do not depend on the machine's culture. Any other text goes to
            /// DateTime.Parse with the current culture. That throws FormatException if it cannot
            /// read the text either, and the whole load stops.
            /// </summary>
            private static DateTime ParseFileTime(string value)
            {
                DateTime result;
                if (DateTime.TryParseExact(value, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                {
                    return result;
                }
                return DateTime.Parse(value);
            }

            /// <summary>
            /// Mirrors SaveDeviceInfo attribute for attribute. BaudRates is stored as the enum's
            /// numeric value. Enum.Parse accepts that digit string as well as member names, and a
            /// number that matches no single named member still yields that value. bool.Parse
            /// accepts the True and False text that bool.ToString writes, in any letter case.
            /// </summary>
            private void LoadDeviceInfo(ObjectDictionary objectDictionary, XmlNode root)
            {
                if (root != null)
                {
                    ODDeviceInfo deviceInfo = objectDictionary.DeviceInfo;
                    deviceInfo.VendorName = root.Attributes["VendorName"].Value;
                    deviceInfo.VendorNumber = uint.Parse(root.Attributes["VendorNumber"].Value);
                    deviceInfo.ProductName = root.Attributes["ProductName"].Value;
                    deviceInfo.ProductNumber = uint.Parse(root.Attributes["ProductNumber"].Value);
                    deviceInfo.RevisionNumber = uint.Parse(root.Attributes["RevisionNumber"].Value);
                    deviceInfo.OrderCode = root.Attributes["OrderCode"].Value;
                    deviceInfo.BaudRates = (BaudRateAvailability)Enum.Parse(typeof(BaudRateAvailability), root.Attributes["BaudRates"].Value);
                    deviceInfo.SimpleBootUpMaster = bool.Parse(root.Attributes["SimpleBootUpMaster"].Value);
                    deviceInfo.SimpleBootUpSlave = bool.Parse(root.Attributes["SimpleBootUpSlave"].Value);
                    deviceInfo.Granularity = byte.Parse(root.Attributes["Granularity"].Value);
                    deviceInfo.DynamicChannelsSupported = int.Parse(root.Attributes["DynamicChannelsSupported"].Value);
                    deviceInfo.GroupMessaging = bool.Parse(root.Attributes["GroupMessaging"].Value);
                    deviceInfo.NumberOfRxPdo = ushort.Parse(root.Attributes["NumberOfRxPDO"].Value);
                    deviceInfo.NumberOfTxPdo = ushort.Parse(root.Attributes["NumberOfTxPDO"].Value);
                    deviceInfo.LssSupported = bool.Parse(root.Attributes["LSS_Supported"].Value);
                }
            }

            /// <summary>
            /// Each of the seven flags is required and parsed with bool.Parse. Any text other than
            /// true or false throws FormatException.
            /// </summary>
            private void LoadDummyObjects(ObjectDictionary objectDictionary, XmlNode root)
            {
                if (root != null)
                {
                    ODDummyUsage dummyInfo = objectDictionary.DummyUsage;
                    dummyInfo.Dummy0001 = bool.Parse(root.Attributes["Dummy0001"].Value);
                    dummyInfo.Dummy0002 = bool.Parse(root.Attributes["Dummy0002"].Value);
                    dummyInfo.Dummy0003 = bool.Parse(root.Attributes["Dummy0003"].Value);
                    dummyInfo.Dummy0004 = bool.Parse(root.Attributes["Dummy0004"].Value);
                    dummyInfo.Dummy0005 = bool.Parse(root.Attributes["Dummy0005"].Value);
                    dummyInfo.Dummy0006 = bool.Parse(root.Attributes["Dummy0006"].Value);
                    dummyInfo.Dummy0007 = bool.Parse(root.Attributes["Dummy0007"].Value);
                }
            }

            /// <summary>
            /// The locals are overwritten before each use, so their starting values never reach the
            /// factory. Each entry is added to the dictionary before its sub-elements are loaded,
            /// with StartUpdate called first. While Initialized is false, ISDOElement raises no
            /// collection or property change events, and SDODictionaryElement accepts Add only in
            /// that state. After EndUpdate it refuses further Add, Remove and Clear, so all
            /// sub-elements must be added inside that window.
            /// </summary>
            private void LoadSDOElements(ObjectDictionary objectDictionary, XmlNode root)
            {
                if (root != null)
                {
                    string sdo_name = string.Empty;
                    ushort sdo_index = 0;
                    ObjectCode sdo_object_code = ObjectCode.VAR;
                    DataType sdo_data_type = DataType.UNSIGNED32;
                    Category sdo_category = Category.OPTIONAL;

                    // Fill object dictionary.
                    foreach (XmlNode sdo in root.ChildNodes)
                    {
                        // Skips non-element children such as comments and whitespace nodes, which
                        // would have no attributes to read.
                        if (sdo.NodeType == XmlNodeType.Element)
                        {
                            sdo_name = sdo.Attributes["name"].Value;
                            // Convert.ToUInt16 with base 16 accepts an optional 0x prefix, so the
                            // 0x1018 that Save writes becomes 4120. A value above 0xFFFF throws
                            // OverflowException.
                            sdo_index = Convert.ToUInt16(sdo.Attributes["index"].Value, 16);
                            sdo_object_code = (ObjectCode)Enum.Parse(typeof(ObjectCode), sdo.Attributes["object_code"].Value);
                            // An absent data_type means DataType.NULL. This is the counterpart of
                            // Save, which omits the attribute for entries whose data type is NULL.
                            sdo_data_type = (sdo.Attributes["data_type"] == null ? DataType.NULL : (DataType)Enum.Parse(typeof(DataType), sdo.Attributes["data_type"].Value));
                            sdo_category = (Category)Enum.Parse(typeof(Category), sdo.Attributes["category"].Value);
                            // Create SDO and add to dictionary.
                            ISDOElement newObject = SDOElementFactory.Create(sdo_name, sdo_index, sdo_object_code, sdo_data_type, sdo_category);
                            // Disable observer notifications.
                            newObject.StartUpdate();
                            // Add to dictionary.
                            objectDictionary.AddOrUpdate(newObject);
                            // Load sub elements.
                            LoadSDOSubElements(newObject, sdo);
                            // Re-enable observers after filling of sub elements.
                            newObject.EndUpdate();
                        }
                    }
                }
            }

            /// <summary>
            /// Adds sub-elements to parent in document order. When parent is an SDOArrayElement,
            /// Add accepts only a sub-element whose SubIndex equals the current count. Sub-index 0
            /// already exists from its constructor, so entries must run 0x01, 0x02 and so on in
            /// order; any other index makes Add return CANOPEN_ARG_ERROR and the sub-element is not
            /// stored. An SDODictionaryElement instead replaces an existing sub-index.
            /// </summary>
            private void LoadSDOSubElements(ISDOElement parent, XmlNode node)
            {
                byte sub_index = 0;
                string sub_name = string.Empty;
                Category sub_category = Category.OPTIONAL;
                ObjectCode sub_object_code = ObjectCode.VAR;
                DataType sub_data_type = DataType.BOOLEAN;
                Access sub_access = Access.CONST;
                PDOMappingOption sub_pdo_mapping = PDOMappingOption.DEFAULT;
                object sub_default_value = null;
                object sub_low_limit = null;
                object sub_high_limit = null;

                // Fill sub elements from node.
                foreach (XmlNode subNode in node.ChildNodes)
                {
                    if (subNode.NodeType == XmlNodeType.Element)
                    {
                        // Parsed as hexadecimal, so 0x0A becomes 10. Values above 0xFF throw
                        // OverflowException.
                        sub_index = Convert.ToByte(subNode.Attributes["index"].Value, 16);
                        sub_name = subNode.Attributes["description"].Value;
                        sub_category = (Category)Enum.Parse(typeof(Category), subNode.Attributes["category"].Value);
                        sub_object_code = (ObjectCode)Enum.Parse(typeof(ObjectCode), subNode.Attributes["object_code"].Value);
                        // Unlike at entry level, data_type is required here, because it decides
                        // how the default and limit attributes below are parsed.
                        sub_data_type = (DataType)Enum.Parse(typeof(DataType), subNode.Attributes["data_type"].Value);
                        sub_access = (Access)Enum.Parse(typeof(Access), subNode.Attributes["access"].Value);
                        sub_pdo_mapping = (PDOMappingOption)Enum.Parse(typeof(PDOMappingOption), subNode.Attributes["pdo_mapping"].Value);
                        // An absent default_value, min_value or max_value falls back to the data
                        // type's default, minimum or maximum from SerializationHelper. Save omits
                        // these attributes when they equal those values, so a round trip restores
                        // them.
                        sub_default_value = (subNode.Attributes["default_value"] != null ? SerializationHelper.Parse(subNode.Attributes["default_value"].Value, sub_data_type) : SerializationHelper.GetDefaultValue(sub_data_type));
                        sub_low_limit = (subNode.Attributes["min_value"] != null ? SerializationHelper.Parse(subNode.Attributes["min_value"].Value, sub_data_type) : SerializationHelper.GetMinimumValue(sub_data_type));
                        sub_high_limit = (subNode.Attributes["max_value"] != null ? SerializationHelper.Parse(subNode.Attributes["max_value"].Value, sub_data_type) : SerializationHelper.GetMaximumValue(sub_data_type));

                        // Add sub element to parent element.
                        SDOSubElement sub_element = new SDOSubElement(sub_name, sub_index, sub_category, sub_object_code, sub_data_type, sub_access, sub_pdo_mapping, sub_default_value, sub_low_limit, sub_high_limit);
                        // Add new element.
                        parent.Add(sub_element);
                    }
                }
            }

            #region SAVE_STUFF

            /// <summary>
            /// CreationTime keeps the stored value. ModificationTime and ModifiedBy, however, come
            /// from the current local time and the current user name, not from the dictionary's
            /// LastModified and ModifiedBy. After a load, those two fields therefore reflect the
            /// last save.
            /// </summary>
            private void SaveFileInfo(ObjectDictionary objectDictionary, XmlElement root)
            {
                ODFileInfo fileInfo = objectDictionary.FileInfo;
                root.SetAttribute("FileName", fileInfo.FileName);
                root.SetAttribute("FileVersion", fileInfo.FileVersion.ToString());
                root.SetAttribute("FileRevision", fileInfo.FileRevision.ToString());
                root.SetAttribute("EDSVersion", fileInfo.EdsVersion);
                root.SetAttribute("Description", fileInfo.Description);
                // Written with the invariant culture, so the slash stays a slash.
                root.SetAttribute("CreationTime", fileInfo.CreationTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
                root.SetAttribute("CreatedBy", fileInfo.CreatedBy);
                root.SetAttribute("ModificationTime", DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
                root.SetAttribute("ModifiedBy", Environment.UserName);
            }

            private void SaveDeviceInfo(ObjectDictionary objectDictionary, XmlElement root)
            {
                ODDeviceInfo deviceInfo = objectDictionary.DeviceInfo;
                root.SetAttribute("VendorName", deviceInfo.VendorName);
                root.SetAttribute("VendorNumber", deviceInfo.VendorNumber.ToString());
                root.SetAttribute("ProductName", deviceInfo.ProductName);
                root.SetAttribute("ProductNumber", deviceInfo.ProductNumber.ToString());
                root.SetAttribute("RevisionNumber", deviceInfo.RevisionNumber.ToString());
                root.SetAttribute("OrderCode", deviceInfo.OrderCode);
                // Cast to byte before ToString, so the attribute holds a number that
                // LoadDeviceInfo parses back through Enum.Parse.
                root.SetAttribute("BaudRates", ((byte)deviceInfo.BaudRates).ToString());
                root.SetAttribute("SimpleBootUpMaster", deviceInfo.SimpleBootUpMaster.ToString());
                root.SetAttribute("SimpleBootUpSlave", deviceInfo.SimpleBootUpSlave.ToString());
                root.SetAttribute("Granularity", deviceInfo.Granularity.ToString());
                root.SetAttribute("DynamicChannelsSupported", deviceInfo.DynamicChannelsSupported.ToString());
                root.SetAttribute("GroupMessaging", deviceInfo.GroupMessaging.ToString());
                root.SetAttribute("NumberOfRxPDO", deviceInfo.NumberOfRxPdo.ToString());
                root.SetAttribute("NumberOfTxPDO", deviceInfo.NumberOfTxPdo.ToString());
                root.SetAttribute("LSS_Supported", deviceInfo.LssSupported.ToString());
            }

            /// <summary>
            /// Writes the seven flags as True or False, the form that bool.Parse reads back in
            /// LoadDummyObjects.
            /// </summary>
            private void SaveDummyObjects(ObjectDictionary objectDictionary, XmlElement root)
            {
                ODDummyUsage dummyInfo = objectDictionary.DummyUsage;
                root.SetAttribute("Dummy0001", dummyInfo.Dummy0001.ToString());
                root.SetAttribute("Dummy0002", dummyInfo.Dummy0002.ToString());
                root.SetAttribute("Dummy0003", dummyInfo.Dummy0003.ToString());
                root.SetAttribute("Dummy0004", dummyInfo.Dummy0004.ToString());
                root.SetAttribute("Dummy0005", dummyInfo.Dummy0005.ToString());
                root.SetAttribute("Dummy0006", dummyInfo.Dummy0006.ToString());
                root.SetAttribute("Dummy0007", dummyInfo.Dummy0007.ToString());
            }

            /// <summary>
            /// Entries are written in the order objectDictionary.Values yields them. Entries of
            /// category HIDDEN are left out along with all their sub-elements, as are null
            /// sub-elements and sub-elements of category HIDDEN. The index is written as 0x plus
            /// four hex digits, so 4120 becomes 0x1018, which Load parses back with base 16.
            /// </summary>
            private void SaveSDOElements(ObjectDictionary objectDictionary, XmlDocument doc, XmlNode root)
            {
                XmlElement sdo_element, sdo_sub_element;

                foreach (ISDOElement item in objectDictionary.Values)
                {
                    if (item.Category != Category.HIDDEN)
                    {
                        // Create node.
                        sdo_element = doc.CreateElement("Element");
                        // Set element attributes.
                        sdo_element.SetAttribute("index", "0x" + item.Index.ToString("X4"));
                        // The name is written unchanged. XmlDocument escapes characters such as
                        // quotes and ampersands in attribute values when saving, and unescapes
                        // them on load.
                        sdo_element.SetAttribute("name", item.Name);
                        // Set DataType attribute only if SDO use it.
                        if (item.DataType != DataType.NULL)
                        {
                            sdo_element.SetAttribute("data_type", item.DataType.ToString());
                        }
                        sdo_element.SetAttribute("object_code", item.ObjectCode.ToString());
                        sdo_element.SetAttribute("category", item.Category.ToString());
                        // Enumerating an ISDOElement yields its sub-elements. An array element
                        // yields sub-index 0 first and then the rest in list order; a dictionary
                        // element yields them in ascending sub-index order. This gives the saved
                        // order, which matters for array elements on reload.
                        foreach (SDOSubElement sub_item in item)
                        {
                            if (sub_item != null && sub_item.Category != Category.HIDDEN)
                            {
                                // Create sub node.
                                sdo_sub_element = doc.CreateElement("SubElement");
                                // Set sub element attribute if not HIDDEN category.
                                sdo_sub_element.SetAttribute("index", "0x" + sub_item.SubIndex.ToString("X2"));
                                // The sub-element's Name goes into the description attribute,
                                // which is what LoadSDOSubElements reads as the name. The
                                // sub-index above is written as 0x plus two hex digits, so 10
                                // becomes 0x0A.
                                sdo_sub_element.SetAttribute("description", sub_item.Name);
                                sdo_sub_element.SetAttribute("category", sub_item.Category.ToString());
                                sdo_sub_element.SetAttribute("object_code", sub_item.ObjectCode.ToString());
                                sdo_sub_element.SetAttribute("data_type", sub_item.DataType.ToString());
                                sdo_sub_element.SetAttribute("access", sub_item.Access.ToString());
                                sdo_sub_element.SetAttribute("pdo_mapping", sub_item.Mapping.ToString());
                                // Save default, min and max values if specified (not null and not equal to base type default value).
                                if (sub_item.DefaultValue != null && !sub_item.DefaultValue.Equals(SerializationHelper.GetDefaultValue(sub_item.DataType)))
                                {
                                    // Values are written with ToString, a DOMAIN stream as hex, and
                                    // read back by SerializationHelper.Parse using the sub-element's
                                    // data type. Equals on boxed values also compares their types, so
                                    // a value boxed as a different type than the helper returns is
                                    // always written.
                                    sdo_sub_element.SetAttribute("default_value", sub_item.DefaultValue is MemoryStream stream ? stream.ToArray().ToHexString() : sub_item.DefaultValue.ToString());
                                }
                                // Limits follow the same rule as the default value: each is
                                // written only when it differs from the data type's minimum or
                                // maximum. They use plain ToString, with no special case for
                                // streams.
                                if (sub_item.LowLimit != null && !sub_item.LowLimit.Equals(SerializationHelper.GetMinimumValue(sub_item.DataType)))
                                {
                                    sdo_sub_element.SetAttribute("min_value", sub_item.LowLimit.ToString());
                                }
                                if (sub_item.HighLimit != null && !sub_item.HighLimit.Equals(SerializationHelper.GetMaximumValue(sub_item.DataType)))
                                {
                                    sdo_sub_element.SetAttribute("max_value", sub_item.HighLimit.ToString());
                                }
                                // Add sub element.
                                sdo_element.AppendChild(sdo_sub_element);
                            }
                        }
                        // Add node to tree.
                        root.AppendChild(sdo_element);
                    }
                }
            }
            #endregion
        }
    }
}
