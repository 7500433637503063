/*
 * Converts between an object dictionary and an EDS-style INI configuration, reading from or
 * writing to a stream. Load finds named sections case-insensitively and fills in the file, device
 * and dummy-usage info. It then reads three category header sections, each listing object indexes
 * whose own sections become SDO elements holding one or more sub-elements. Save builds a new
 * configuration in the same section order, groups the elements by category, and writes each one
 * either as a single section or as a header followed by its subindex sections. Both directions
 * share the access lookup tables and the SerializationHelper defaults, so settings left out on
 * save come back as the same type defaults on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using CommonToolLibrary;
using CommonToolLibrary.ConfigurationLoaders.INI;
using System.Reflection;

namespace CANOpenManager.Components
{
    /// <summary>
    /// Implements IODCreator with a Load and Save pair that keeps no state between calls; the only
    /// fields are the two static access tables.
    /// </summary>
    internal class EDSObjectDictionary : IODCreator
    {
        
        /// <summary>
        /// Returns false only when a non-null stream cannot be read, and true otherwise. Sections
        /// missing from the input leave the matching parts of the dictionary as they were, because
        /// nothing here clears the dictionary before filling it.
        /// </summary>
        public bool Load(Stream file, ObjectDictionary objectDictionary)
        {
            Configuration configuration;
            // With no stream, a configuration embedded in the executing assembly under a fixed
            // resource name is loaded instead.
            if (file == null)
            {
                configuration = Configuration.LoadFromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("CANOpenManger.CANClasses.ObjectDictionary.ElementMapping.eds"));
            }
            else if (file.CanRead)
            {
                configuration = Configuration.LoadFromStream(file);
            }
            else
            {
                // An unreadable stream returns here, before the dictionary is touched.
                return false;
            }

            // Each info section is the first one whose name matches, ignoring case. FirstOrDefault
            // yields null when the section is absent, and each loader then returns without
            // changing anything.
            LoadFileInfo(objectDictionary, configuration.FirstOrDefault(section => section.Name.Equals("FileInfo", StringComparison.OrdinalIgnoreCase)));
            LoadDeviceInfo(objectDictionary, configuration.FirstOrDefault(section => section.Name.Equals("DeviceInfo", StringComparison.OrdinalIgnoreCase)));
            LoadDummyObjects(objectDictionary, configuration.FirstOrDefault(section => section.Name.Equals("DummyUsage", StringComparison.OrdinalIgnoreCase)));

            // The three category passes run in this order and all go through AddOrUpdate. An index
            // listed under more than one header is therefore read again by the later pass,
            // carrying that pass's category.
            LoadSDOElements(objectDictionary, configuration, "MandatoryObjects", Category.MANDATORY);
            LoadSDOElements(objectDictionary, configuration, "OptionalObjects", Category.OPTIONAL);
            LoadSDOElements(objectDictionary, configuration, "ManufacturerObjects", Category.MANUFACTURER);
            return true;
        }

        /// <summary>
        /// Builds a fresh configuration and writes every section to the stream, then always returns
        /// true. The stream is rewound so a caller can read the result from its start, which
        /// requires a seekable stream.
        /// </summary>
        public bool Save(Stream file, ObjectDictionary objectDictionary)
        {
            var configuration = new Configuration();

            SaveFileInfo(objectDictionary, configuration);
            SaveDeviceInfo(objectDictionary, configuration);
            SaveDummyObjects(objectDictionary, configuration);
            SaveSDOElements(objectDictionary, configuration);

            configuration.SaveToStream(file);
            file.Position = 0;
            return true;
        }

        #region KeyValueLookupTables

        /// <summary>
        /// Keys are upper case because Load upper-cases the AccessType text before the lookup, so
        /// "rw", "Rw" and "RW" all match. RWR and RWW both map to READ_WRITE, so a later save
        /// writes "rw" for both. Any other text makes the indexer throw KeyNotFoundException.
        /// </summary>
        private static Dictionary<string, Access> m_objectStringAccessLookup = new Dictionary<string, Access>() 
        {
            { "RO", Access.READ },
            { "WO", Access.WRITE },
            { "RW", Access.READ_WRITE },
            { "CONST", Access.CONST }, 
            { "RWR", Access.READ_WRITE }, 
            { "RWW", Access.READ_WRITE }, 
        };

        /// <summary>
        /// Reverse table used by Save, with lower-case text. Only four Access values have an entry,
        /// and saving a sub-element whose Access is not among them throws on lookup.
        /// </summary>
        private static Dictionary<Access, string> m_objectAccessStringLookup = new Dictionary<Access, string>() 
        {
            { Access.READ, "ro" },
            { Access.WRITE, "wo" },
            { Access.READ_WRITE, "rw" },
            { Access.CONST, "const" }, 
        };

        #endregion

        #region Load

        /// <summary>
        /// Loads the file info object
        /// </summary>
        /// <param name="objectDictionary">Root ObjectDictionary</param>
        /// <param name="root">File info root</param>
        private void LoadFileInfo(ObjectDictionary objectDictionary, Section root)
        {
            // The section is null when the input has no FileInfo section, and the existing file
            // info is then kept. Settings that are absent get "Unknown", 0 or "4.0".
            if (root != null)
            {
                ODFileInfo fileInfo = objectDictionary.FileInfo;
                fileInfo.FileName = GetSettingValue(root, "FileName", "Unknown");
                fileInfo.FileVersion = GetSettingValue(root, "FileVersion", (Byte)0);
                fileInfo.FileRevision = GetSettingValue(root, "FileRevision", (Byte)0);
                fileInfo.EdsVersion = GetSettingValue(root, "EdsVersion", "4.0");
                fileInfo.Description = GetSettingValue<string>(root, "Description");
                // The date and time are joined with a space and parsed with the invariant culture.
                // Save writes the date as MM/dd/yyyy and the time as HH:mm:ss. When both settings
                // are missing, the result is 01/01/0001 at 12:00:00.
                fileInfo.CreationTime = DateTime.Parse(GetSettingValue(root, "CreationDate", "01/01/0001") + " " + GetSettingValue(root, "CreationTime", "12:00:00"), CultureInfo.InvariantCulture);
                fileInfo.CreatedBy = GetSettingValue(root, "CreatedBy", "Unknown");
                // Uses the same date and time joining and fallback as the creation time above.
                fileInfo.LastModified = DateTime.Parse(GetSettingValue(root, "ModificationDate", "01/01/0001") + " " + GetSettingValue(root, "ModificationTime", "12:00:00"), CultureInfo.InvariantCulture);
                fileInfo.ModifiedBy = GetSettingValue(root, "ModifiedBy", "Unknown");
            }
        }

        /// <summary>
        /// Loads the device info object
        /// </summary>
        /// <param name="objectDictionary">Root ObjectDictionary</param>
        /// <param name="root">Device info root</param>
        private void LoadDeviceInfo(ObjectDictionary objectDictionary, Section root)
        {
            if (root != null)
            {
                ODDeviceInfo deviceInfo = objectDictionary.DeviceInfo;
                deviceInfo.VendorName = GetSettingValue(root, "VendorName", "Unknown");
                deviceInfo.VendorNumber = GetSettingValue(root, "VendorNumber", (UInt32)0);
                deviceInfo.ProductName = GetSettingValue(root, "ProductName", "Unknown");
                deviceInfo.ProductNumber = GetSettingValue(root, "ProductNumber", (UInt32)0);
                deviceInfo.RevisionNumber = GetSettingValue(root, "RevisionNumber", (UInt32)0);
                deviceInfo.OrderCode = GetSettingValue(root, "OrderCode", "Unknown");
                // Each BaudRate_N setting is read as an int and shifted into its own bit, from 10
                // at bit 0 up to 1000 at bit 7. For example, BaudRate_125=1 and BaudRate_500=1 set
                // bits 3 and 5, giving 0x28 (40).
                int baudRates = 0;
                baudRates |= (GetSettingValue(root, "BaudRate_10", 0) << 0);
                baudRates |= (GetSettingValue(root, "BaudRate_20", 0) << 1);
                baudRates |= (GetSettingValue(root, "BaudRate_50", 0) << 2);
                baudRates |= (GetSettingValue(root, "BaudRate_125", 0) << 3);
                baudRates |= (GetSettingValue(root, "BaudRate_250", 0) << 4);
                baudRates |= (GetSettingValue(root, "BaudRate_500", 0) << 5);
                baudRates |= (GetSettingValue(root, "BaudRate_800", 0) << 6);
                baudRates |= (GetSettingValue(root, "BaudRate_1000", 0) << 7);
                // The byte cast keeps only the low eight bits before the value is converted to the
                // enum.
                deviceInfo.BaudRates = (BaudRateAvailability)(byte)baudRates;
                deviceInfo.SimpleBootUpMaster = GetSettingValue(root, "SimpleBootUpMaster", false);
                deviceInfo.SimpleBootUpSlave = GetSettingValue(root, "SimpleBootUpSlave", false);
                deviceInfo.Granularity = GetSettingValue(root, "Granularity", (Byte)0);
                // Read as an int rather than a bool, and Save writes the number back unchanged.
                deviceInfo.DynamicChannelsSupported = GetSettingValue(root, "DynamicChannelsSupported", 0);
                deviceInfo.GroupMessaging = GetSettingValue(root, "GroupMessaging", false);
                deviceInfo.NumberOfRxPdo = GetSettingValue(root, "NrOfRXPDO", (UInt16)0);
                deviceInfo.NumberOfTxPdo = GetSettingValue(root, "NrOfTXPDO", (UInt16)0);
                deviceInfo.LssSupported = GetSettingValue(root, "LSS_Supported", false);
            }
        }

        /// <summary>
        /// Reads the seven dummy-usage flags, each false when its setting is absent; with no
        /// DummyUsage section nothing changes.
        /// </summary>
        private void LoadDummyObjects(ObjectDictionary objectDictionary, Section root)
        {
            if (root != null)
            {
                ODDummyUsage dummyUsage = objectDictionary.DummyUsage;
                dummyUsage.Dummy0001 = GetSettingValue(root, "Dummy0001", false);
                dummyUsage.Dummy0002 = GetSettingValue(root, "Dummy0002", false);
                dummyUsage.Dummy0003 = GetSettingValue(root, "Dummy0003", false);
                dummyUsage.Dummy0004 = GetSettingValue(root, "Dummy0004", false);
                dummyUsage.Dummy0005 = GetSettingValue(root, "Dummy0005", false);
                dummyUsage.Dummy0006 = GetSettingValue(root, "Dummy0006", false);
                dummyUsage.Dummy0007 = GetSettingValue(root, "Dummy0007", false);
            }
        }

        /// <summary>
        /// Loads SDO elements into the object dictionary
        /// </summary>
        /// <param name="objectDictionary">Object dictionary to load elements into</param>
        /// <param name="root">Configuration root object</param>
        /// <param name="headerSection">Name of the header section to read</param>
        /// <param name="category">Category of elements being loaded</param>
        private void LoadSDOElements(ObjectDictionary objectDictionary, Configuration root, string headerSection, Category category)
        {
            // With no configuration there is nothing to read for this category.
            if (root == null)
            {
                return;
            }

            Section headerSectionRoot = root.FirstOrDefault(section => section.Name.Equals(headerSection, StringComparison.OrdinalIgnoreCase));
            // A category whose header section is absent adds nothing.
            if (headerSectionRoot == null)
            {
                return;
            }

            // Settings are visited in file order. The SupportedObjects count is not used to bound
            // the loop; every other setting in the header is treated as one object entry, and its
            // name (1, 2, ...) is ignored.
            foreach (Setting setting in headerSectionRoot)
            {
                if (!setting.Name.Equals("SupportedObjects", StringComparison.OrdinalIgnoreCase))
                {
                    // The setting's value is the object index. Its section is named by that index
                    // as four upper-case hex digits, so index 0x1018 looks for section "1018", and
                    // the case-insensitive match also accepts "100a" for 0x100A.
                    ushort index = setting.GetValue<ushort>();
                    Section objectRoot = root.FirstOrDefault(section => section.Name.Equals(index.ToString("X4"), StringComparison.OrdinalIgnoreCase));
                    if (objectRoot == null)
                    {
                        // An index that is listed but has no section of its own is skipped rather
                        // than failing the load.
                        continue;
                    }

                    // Determine if this section should add a single index element, or a variable
                    // number of subindex elements by checking for the SubNumber element
                    if (objectRoot.FirstOrDefault(subSetting => subSetting.Name.Equals("SubNumber", StringComparison.OrdinalIgnoreCase)) == null)
                    {
                        ReadSingleIndexEntry(objectDictionary, objectRoot, index, 0, category);
                    }
                    else
                    {
                        ReadMultipleIndexEntry(objectDictionary, root, objectRoot, index, 0, category);
                    }
                }
            }
        }

        /// <summary>
        /// Reads and stores a single index object into the object dictionary
        /// </summary>
        /// <param name="objectDictionary">Object dictionary to store data in</param>
        /// <param name="section">Configuration element representing the SDO element</param>
        /// <param name="index">Index of element</param>
        /// <param name="subIndex">Subindex of element</param>
        /// <param name="category">Category of element being read</param>
        private void ReadSingleIndexEntry(ObjectDictionary objectDictionary, Section section, ushort index, byte subIndex, Category category)
        {
            // Builds an element with exactly one sub-element at the given subindex, forced to
            // ObjectCode.VAR. ObjectType and DataType default to 0 when absent and are narrowed to
            // byte and ushort.
            string name = GetSettingValue(section, "ParameterName", "Unknown");
            ObjectCode objectCode = (ObjectCode)(byte)GetSettingValue(section, "ObjectType", (UInt32)0);
            DataType dataType = (DataType)(ushort)GetSettingValue(section, "DataType", (UInt32)0);
            PDOMappingOption pdoMapping = (PDOMappingOption)(int)GetSettingValue(section, "PDOMapping", (UInt32)0);
            // AccessType defaults to "const", which maps to Access.CONST.
            string accessString = GetSettingValue(section, "AccessType", "const").ToUpperInvariant();
            Access access = m_objectStringAccessLookup[accessString];
            // A null or empty DefaultValue, LowLimit or HighLimit falls back to the data type's
            // own default, minimum or maximum from SerializationHelper; any other text is parsed
            // as that data type.
            string defaultValue = GetSettingValue<string>(section, "DefaultValue", null);
            string minimumValue = GetSettingValue<string>(section, "LowLimit", null);
            string maximumValue = GetSettingValue<string>(section, "HighLimit", null);

            // Create a generic element
            ISDOElement element = SDOElementFactory.Create(name, index, objectCode, dataType, category);
            // The sub-element is added between StartUpdate and EndUpdate, and the element goes
            // into the dictionary only after EndUpdate.
            element.StartUpdate();

            // Single index only contains a single SubIndex object
            SDOSubElement subElement = new SDOSubElement(name, subIndex, category, ObjectCode.VAR, dataType, access, pdoMapping,
                String.IsNullOrEmpty(defaultValue) ? SerializationHelper.GetDefaultValue(dataType) : SerializationHelper.Parse(defaultValue, dataType),
                String.IsNullOrEmpty(minimumValue) ? SerializationHelper.GetMinimumValue(dataType) : SerializationHelper.Parse(minimumValue, dataType),
                String.IsNullOrEmpty(maximumValue) ? SerializationHelper.GetMaximumValue(dataType) : SerializationHelper.Parse(maximumValue, dataType));
            element.Add(subElement);

            element.EndUpdate();
            objectDictionary.AddOrUpdate(element);
        }

        /// <summary>
        /// Reads and stores an entry that has a variable number of subindex objects into an object dictionary
        /// </summary>
        /// <param name="objectDictionary">Object dictionary to store data in</param>
        /// <param name="root">Root configuration object that contains entire file</param>
        /// <param name="section">Configuration element representing the SDO element</param>
        /// <param name="index">Index of element</param>
        /// <param name="subIndex">Subindex of element. Typically zero when reading an element with variable subindex objects</param>
        /// <param name="category">Category of element being read from configuration</param>
        private void ReadMultipleIndexEntry(ObjectDictionary objectDictionary, Configuration root, Section section, ushort index, byte subIndex, Category category)
        {
            // Read the header for the section, create the corresponding element
            int numSubIndices = GetSettingValue<int>(section, "SubNumber");
            // In the header, ParameterName is null when absent, DataType defaults to 0xFFFF and
            // ObjectType defaults to 0.
            string name = GetSettingValue<string>(section, "ParameterName");
            DataType dataType = (DataType)(ushort)GetSettingValue<uint>(section, "DataType", 0xFFFF);
            ObjectCode objectCode = (ObjectCode)(byte)GetSettingValue<uint>(section, "ObjectType", 0);
            ISDOElement element = SDOElementFactory.Create(name, index, objectCode, dataType, category);
            element.StartUpdate();

            // Now read the subindex objects
            int sectionIndex = root.Sections.IndexOf(section) + 1;
            for (int i = sectionIndex; i < (sectionIndex + numSubIndices); i++)
            {
                Section subIndexSection = root.Sections[i];
                // The subindex is the text after the seventh character, read as hex. For example,
                // "1018sub02" gives "02", which is 2. The first seven characters are not checked
                // against the parent index.
                subIndex = byte.Parse(subIndexSection.Name.Substring(7), NumberStyles.AllowHexSpecifier);

                // Each subindex section has its own ObjectType and DataType, both defaulting to 0
                // and independent of the header's DataType.
                name = GetSettingValue<string>(subIndexSection, "ParameterName", null);
                objectCode = (ObjectCode)(byte)GetSettingValue<uint>(subIndexSection, "ObjectType", 0);
                dataType = (DataType)(ushort)GetSettingValue<uint>(subIndexSection, "DataType", 0);
                PDOMappingOption pdoMapping = (PDOMappingOption)(int)GetSettingValue<uint>(subIndexSection, "PDOMapping", 0);
                // There is no fallback access text here, unlike in ReadSingleIndexEntry, so each
                // subindex section needs an AccessType setting.
                string accessString = GetSettingValue<string>(subIndexSection, "AccessType", null).ToUpperInvariant();
                Access access = m_objectStringAccessLookup[accessString];
                string defaultValue = GetSettingValue<string>(subIndexSection, "DefaultValue", null);
                string minimumValue = GetSettingValue<string>(subIndexSection, "LowLimit", null);
                string maximumValue = GetSettingValue<string>(subIndexSection, "HighLimit", null);

                // Uses the same fallback rules for default and limits as the single-entry path,
                // but keeps the subindex's own object code.
                SDOSubElement subElement = new SDOSubElement(name, subIndex, category, objectCode, dataType, access, pdoMapping,
                    String.IsNullOrEmpty(defaultValue) ? SerializationHelper.GetDefaultValue(dataType) : SerializationHelper.Parse(defaultValue, dataType),
                    String.IsNullOrEmpty(minimumValue) ? SerializationHelper.GetMinimumValue(dataType) : SerializationHelper.Parse(minimumValue, dataType),
                    String.IsNullOrEmpty(maximumValue) ? SerializationHelper.GetMaximumValue(dataType) : SerializationHelper.Parse(maximumValue, dataType));
                element.Add(subElement);
            }

            element.EndUpdate();
            objectDictionary.AddOrUpdate(element);
        }

        /// <summary>
        /// Returns defaultValue when the section is null or has no setting with this name, ignoring
        /// case. Otherwise the first match is converted by Setting.GetValue, so a present but
        /// unconvertible value is handled by that call and not replaced by the default.
        /// </summary>
        private T GetSettingValue<T>(Section section, string settingName, T defaultValue = default(T))
        {
            if (section == null)
            {
                return defaultValue;
            }

            Setting match = section.FirstOrDefault(setting => setting.Name.Equals(settingName, StringComparison.OrdinalIgnoreCase));
            if (match == null)
            {
                return defaultValue;
            }

            return match.GetValue<T>();
        }
        #endregion

        #region Save

        /// <summary>
        /// Writes every file-info setting unconditionally, null strings included. The date and time
        /// formats match what LoadFileInfo joins and parses back.
        /// </summary>
        private void SaveFileInfo(ObjectDictionary objectDictionary, Configuration root)
        {
            ODFileInfo fileInfo = objectDictionary.FileInfo;
            Section fileInfoSection = new Section("FileInfo");
            fileInfoSection.Add(new Setting("FileName", fileInfo.FileName));
            fileInfoSection.Add(new Setting("FileVersion", fileInfo.FileVersion));
            fileInfoSection.Add(new Setting("FileRevision", fileInfo.FileRevision));
            fileInfoSection.Add(new Setting("EdsVersion", fileInfo.EdsVersion));
            fileInfoSection.Add(new Setting("Description", fileInfo.Description));
            fileInfoSection.Add(new Setting("CreatedBy", fileInfo.CreatedBy));
            fileInfoSection.Add(new Setting("CreationDate", fileInfo.CreationTime.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)));
            fileInfoSection.Add(new Setting("CreationTime", fileInfo.CreationTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture)));
            fileInfoSection.Add(new Setting("ModifiedBy", fileInfo.ModifiedBy));
            fileInfoSection.Add(new Setting("ModificationDate", fileInfo.LastModified.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)));
            fileInfoSection.Add(new Setting("ModificationTime", fileInfo.LastModified.ToString("HH:mm:ss", CultureInfo.InvariantCulture)));
            root.Add(fileInfoSection);
        }

        /// <summary>
        /// Writes every device-info setting. Boolean flags become 0 or 1 through Convert.ToInt32,
        /// and the baud-rate flags become one setting per rate.
        /// </summary>
        private void SaveDeviceInfo(ObjectDictionary objectDictionary, Configuration root)
        {
            ODDeviceInfo deviceInfo = objectDictionary.DeviceInfo;
            Section deviceInfoSection = new Section("DeviceInfo");
            deviceInfoSection.Add(new Setting("VendorName", deviceInfo.VendorName));
            deviceInfoSection.Add(new Setting("VendorNumber", deviceInfo.VendorNumber));
            deviceInfoSection.Add(new Setting("ProductName", deviceInfo.ProductName));
            deviceInfoSection.Add(new Setting("ProductNumber", deviceInfo.ProductNumber));
            deviceInfoSection.Add(new Setting("RevisionNumber", deviceInfo.RevisionNumber));
            deviceInfoSection.Add(new Setting("OrderCode", deviceInfo.OrderCode));
            // Each rate is written as 1 when its flag is set and 0 when it is not. For example,
            // BaudRates containing BaudRate_125 gives BaudRate_125=1.
            deviceInfoSection.Add(new Setting("BaudRate_10", deviceInfo.BaudRates.HasFlag(BaudRateAvailability.BaudRate_10) ? 1 : 0));
            deviceInfoSection.Add(new Setting("BaudRate_20", deviceInfo.BaudRates.HasFlag(BaudRateAvailability.BaudRate_20) ? 1 : 0));
            deviceInfoSection.Add(new Setting("BaudRate_50", deviceInfo.BaudRates.HasFlag(BaudRateAvailability.BaudRate_50) ? 1 : 0));
            deviceInfoSection.Add(new Setting("BaudRate_125", deviceInfo.BaudRates.HasFlag(BaudRateAvailability.BaudRate_125) ? 1 : 0));
            deviceInfoSection.Add(new Setting("BaudRate_250", deviceInfo.BaudRates.HasFlag(BaudRateAvailability.BaudRate_250) ? 1 : 0));
            deviceInfoSection.Add(new Setting("BaudRate_500", deviceInfo.BaudRates.HasFlag(BaudRateAvailability.BaudRate_500) ? 1 : 0));
            deviceInfoSection.Add(new Setting("BaudRate_800", deviceInfo.BaudRates.HasFlag(BaudRateAvailability.BaudRate_800) ? 1 : 0));
            deviceInfoSection.Add(new Setting("BaudRate_1000", deviceInfo.BaudRates.HasFlag(BaudRateAvailability.BaudRate_1000) ? 1 : 0));
            deviceInfoSection.Add(new Setting("SimpleBootUpMaster", Convert.ToInt32(deviceInfo.SimpleBootUpMaster)));
            deviceInfoSection.Add(new Setting("SimpleBootUpSlave", Convert.ToInt32(deviceInfo.SimpleBootUpSlave)));
            deviceInfoSection.Add(new Setting("Granularity", deviceInfo.Granularity));
            deviceInfoSection.Add(new Setting("DynamicChannelsSupported", deviceInfo.DynamicChannelsSupported));
            deviceInfoSection.Add(new Setting("GroupMessaging", Convert.ToInt32(deviceInfo.GroupMessaging)));
            deviceInfoSection.Add(new Setting("NrOfRXPDO", deviceInfo.NumberOfRxPdo));
            deviceInfoSection.Add(new Setting("NrOfTXPDO", deviceInfo.NumberOfTxPdo));
            deviceInfoSection.Add(new Setting("LSS_Supported", Convert.ToInt32(deviceInfo.LssSupported)));
            root.Add(deviceInfoSection);
        }

        /// <summary>
        /// All seven dummy flags are always written, as 0 or 1.
        /// </summary>
        private void SaveDummyObjects(ObjectDictionary objectDictionary, Configuration root)
        {
            ODDummyUsage dummyUsage = objectDictionary.DummyUsage;
            Section dummyUsageSection = new Section("DummyUsage");
            dummyUsageSection.Add(new Setting("Dummy0001", Convert.ToInt32(dummyUsage.Dummy0001)));
            dummyUsageSection.Add(new Setting("Dummy0002", Convert.ToInt32(dummyUsage.Dummy0002)));
            dummyUsageSection.Add(new Setting("Dummy0003", Convert.ToInt32(dummyUsage.Dummy0003)));
            dummyUsageSection.Add(new Setting("Dummy0004", Convert.ToInt32(dummyUsage.Dummy0004)));
            dummyUsageSection.Add(new Setting("Dummy0005", Convert.ToInt32(dummyUsage.Dummy0005)));
            dummyUsageSection.Add(new Setting("Dummy0006", Convert.ToInt32(dummyUsage.Dummy0006)));
            dummyUsageSection.Add(new Setting("Dummy0007", Convert.ToInt32(dummyUsage.Dummy0007)));
            root.Add(dummyUsageSection);
        }

        /// <summary>
        /// Groups elements by category. Elements with any other Category value match no case and
        /// are not saved. Order within each group follows objectDictionary.Values.
        /// </summary>
        private void SaveSDOElements(ObjectDictionary objectDictionary, Configuration root)
        {
            // Split to three objects based on category
            List<ISDOElement> mandatory = new List<ISDOElement>();
            List<ISDOElement> optional = new List<ISDOElement>();
            List<ISDOElement> manufacturer = new List<ISDOElement>();

            foreach (ISDOElement element in objectDictionary.Values)
            {
                switch (element.Category)
                {
                    case Category.MANDATORY:
                        mandatory.Add(element);
                        break;

                    case Category.OPTIONAL:
                        optional.Add(element);
                        break;

                    case Category.MANUFACTURER:
                        manufacturer.Add(element);
                        break;
                }
            }

            // The header sections are written in the same order in which Load reads the
            // categories.
            SaveElementSection(root, mandatory, "MandatoryObjects");
            SaveElementSection(root, optional, "OptionalObjects");
            SaveElementSection(root, manufacturer, "ManufacturerObjects");
        }

        /// <summary>
        /// An empty list writes nothing, not even the header section.
        /// </summary>
        private void SaveElementSection(Configuration root, List<ISDOElement> objects, string sectionName)
        {
            int objectCounter = 0;

            if (objects.Count > 0)
            {
                Section section = new Section(sectionName);
                // The header is added before any object section, so it comes first in the output.
                root.Add(section);
                section.Add(new Setting("SupportedObjects", objects.Count));

                foreach (ISDOElement element in objects)
                {
                    objectCounter++;
                    // Entries are numbered from 1 and hold the index as "0x" plus four hex digits.
                    // For example, a third element at 0x1A00 gives 3=0x1A00.
                    section.Add(new Setting(objectCounter.ToString(), "0x" + (element.Index.ToString("X4"))));

                    switch (element.Count)
                    {
                        // An element with no sub-elements is still counted and listed in the
                        // header but gets no section, and Load skips a listed index that has no
                        // section.
                        case 0:
                            continue;

                        // A single sub-element is written without SubNumber, so Load reads it back
                        // through ReadSingleIndexEntry. The sub-element's own name and subindex
                        // are not written; Load restores it with the element's name, subindex 0
                        // and ObjectCode.VAR.
                        case 1:
                        {
                            // Create an entry as a single section
                            SDOSubElement subElement = element[0];
                            Section newSection = new Section(element.Index.ToString("X4"));
                            newSection.Add(new Setting("ParameterName", element.Name));
                            // ObjectType is written as two hex digits and DataType as four.
                            newSection.Add(new Setting("ObjectType", "0x" + ((byte)element.ObjectCode).ToString("X2")));
                            newSection.Add(new Setting("DataType", "0x" + ((ushort)subElement.DataType).ToString("X4")));
                            newSection.Add(new Setting("AccessType", m_objectAccessStringLookup[subElement.Access]));
                            SetSettingValue(newSection, "PDOMapping", (int)subElement.Mapping, 0);
                            SetSettingValue(newSection, "DefaultValue", subElement.DefaultValue, SerializationHelper.GetDefaultValue(subElement.DataType));
                            SetSettingValue(newSection, "LowLimit", subElement.LowLimit, SerializationHelper.GetMinimumValue(subElement.DataType));
                            SetSettingValue(newSection, "HighLimit", subElement.HighLimit, SerializationHelper.GetMaximumValue(subElement.DataType));
                            root.Add(newSection);
                        }
                        break;

                        default:
                        {
                            // Create the root level index
                            Section newSection = new Section(String.Format("{0:X4}", element.Index));
                            newSection.Add(new Setting("ParameterName", element.Name));
                            newSection.Add(new Setting("ObjectType", "0x" + ((byte)element.ObjectCode).ToString("X2")));
                            // DataType is left out when it is NULL, and Load then uses its 0xFFFF
                            // default.
                            if (element.DataType != DataType.NULL)
                            {
                                newSection.Add(new Setting("DataType", "0x" + ((ushort)element.DataType).ToString("X4")));
                            }
                            // SubNumber is element.Count in hex without padding, so 10
                            // sub-elements give "0xA".
                            newSection.Add(new Setting("SubNumber", "0x" + element.Count.ToString("X")));
                            // The header is added before its subindex sections so they directly
                            // follow it, which is the layout ReadMultipleIndexEntry reads by
                            // position.
                            root.Add(newSection);

                            // Loop through the subelements and create subindex sections
                            foreach (SDOSubElement subElement in element)
                            {
                                // Null entries in the element produce no section.
                                if (subElement != null)
                                {
                                    // The section name is the index as four hex digits plus "sub"
                                    // plus the subindex as two hex digits. For example, 0x1018
                                    // with subindex 2 gives "1018sub02", and Load reads the
                                    // subindex from position 7 of that name.
                                    newSection = new Section(String.Format("{0:X4}sub{1:X2}", element.Index, subElement.SubIndex));
                                    newSection.Add(new Setting("ParameterName", subElement.Name));
                                    newSection.Add(new Setting("ObjectType", "0x" + ((byte)subElement.ObjectCode).ToString("X2")));
                                    newSection.Add(new Setting("DataType", "0x" + ((ushort)subElement.DataType).ToString("X4")));
                                    newSection.Add(new Setting("AccessType", m_objectAccessStringLookup[subElement.Access]));
                                    SetSettingValue(newSection, "PDOMapping", (int)subElement.Mapping, 0);
                                    SetSettingValue(newSection, "DefaultValue", subElement.DefaultValue, SerializationHelper.GetDefaultValue(subElement.DataType));
                                    SetSettingValue(newSection, "LowLimit", subElement.LowLimit, SerializationHelper.GetMinimumValue(subElement.DataType));
                                    SetSettingValue(newSection, "HighLimit", subElement.HighLimit, SerializationHelper.GetMaximumValue(subElement.DataType));
                                    root.Add(newSection);
                                }
                            }
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Used for PDOMapping, DefaultValue, LowLimit and HighLimit; a null value is never
        /// written.
        /// </summary>
        private void SetSettingValue(Section section, string settingName, object value, object defaultValue)
        {
            // A value is written only when it differs from the type's own default, minimum or
            // maximum. Load restores omitted settings from those same defaults, so leaving them
            // out keeps a round trip stable. The comparison uses object.Equals, so the boxed types
            // must match for equal values to be treated as equal. A DOMAIN stream is written as
            // the hex that Load parses.
            if (value != null && !value.Equals(defaultValue))
            {
                section.Add(new Setting(settingName, value is MemoryStream stream ? stream.ToArray().ToHexString() : value));
            }
        }

        #endregion
    }
}
