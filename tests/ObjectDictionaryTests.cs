/*
 * Checks the CANopen object dictionary from three directions: as the data behind an SDO server, as
 * a file that survives saving and reloading, and as the set of rules that sub-entries must obey.
 * Most tests load the embedded EDS text through Load. Describe reduces a dictionary to comparable
 * lines. It uses Props for the header objects, which reads public properties by reflection, and
 * Value for entry values, which serializes them to dash-separated hex. Two dictionaries are
 * therefore equal when their line lists match. Refused checks an SDO abort together with its error
 * code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CANOpenManager;
using CANOpenManager.Components;
using Xunit;

namespace Tests
{
    public class ObjectDictionaryTests
    {
        /// <summary>
        /// Numbers appear both in hex and in decimal. For example, 1018sub1 holds 43981, which is
        /// the same value as the VendorNumber 0x0000ABCD. The access types ro, const and wo, and
        /// the LowLimit 10 and HighLimit 1000 on 2000, drive the refusal checks in the SDO test.
        /// </summary>
        private const string Eds = @"; numbers in hex and in decimal
[FileInfo]
FileName=sample.eds
FileVersion=1
FileRevision=2
EdsVersion=4.0
Description=Sample device
CreationTime=09:30AM
CreationDate=01-31-2024
CreatedBy=Tests
[DeviceInfo]
VendorName=Tests
VendorNumber=0x0000ABCD
ProductName=Sample
ProductNumber=17
RevisionNumber=0x00010002
OrderCode=S-1
BaudRate_125=1
BaudRate_500=1
SimpleBootUpSlave=1
Granularity=8
NrOfTXPDO=1
[DummyUsage]
Dummy0005=1
[MandatoryObjects]
SupportedObjects=2
1=0x1000
2=0x1018
[1000]
ParameterName=Device type
ObjectType=0x7
DataType=0x0007
AccessType=ro
DefaultValue=0x00020192
PDOMapping=0
[1018]
ParameterName=Identity object
ObjectType=0x9
DataType=0x0023
SubNumber=2
[1018sub0]
ParameterName=Highest sub-index supported
ObjectType=0x7
DataType=0x0005
AccessType=ro
DefaultValue=1
[1018sub1]
ParameterName=Vendor-ID
ObjectType=7
DataType=7
AccessType=ro
DefaultValue=43981
[OptionalObjects]
SupportedObjects=3
1=0x1008
2=0x1017
3=0x1A00
[1008]
ParameterName=Manufacturer device name
ObjectType=0x7
DataType=0x0009
AccessType=const
DefaultValue=Sample device
[1017]
ParameterName=Producer heartbeat time
ObjectType=0x7
DataType=0x0006
AccessType=rw
DefaultValue=0
[1A00]
ParameterName=TPDO1 mapping parameter
ObjectType=0x9
DataType=0x0021
SubNumber=0x2
[1A00sub0]
ParameterName=Number of mapped objects
ObjectType=0x7
DataType=0x0005
AccessType=rw
DefaultValue=1
[1A00sub1]
ParameterName=Mapped object 1
ObjectType=0x7
DataType=0x0007
AccessType=rw
DefaultValue=0x20000010
[ManufacturerObjects]
SupportedObjects=3
1=0x2000
2=0x2001
3=0x2002
[2000]
ParameterName=Set point
ObjectType=0x7
DataType=0x0006
AccessType=rw
PDOMapping=1
DefaultValue=100
LowLimit=10
HighLimit=1000
[2001]
ParameterName=Gain
ObjectType=0x7
DataType=0x0008
AccessType=wo
PDOMapping=1
DefaultValue=1.5
[2002]
ParameterName=Offset
ObjectType=0x7
DataType=0x0003
AccessType=rw
PDOMapping=1
DefaultValue=-5
";

        private static ObjectDictionary Load(ODFileType type, string text)
        {
            var od = new ObjectDictionary();
            // A null text passes a null stream, and Load must still succeed. The test for the
            // standard communication objects relies on this.
            Assert.True(od.Load(type, text == null ? null : new MemoryStream(Encoding.UTF8.GetBytes(text))));
            return od;
        }

        private static string Value(object value, DataType type)
        {
            // Serializing by the entry's DataType turns values of any CLR type into bytes, so
            // values, defaults and limits compare as strings.
            SerializationHelper.Serialize(value, type, out byte[] bytes);
            return BitConverter.ToString(bytes);
        }

        /// <summary>
        /// Values are formatted with the invariant culture. Names in skip are left out: FileInfo's
        /// LastModified and ModifiedBy are excluded, so they cannot fail round-trip comparisons.
        /// </summary>
        private static string Props(object o, params string[] skip) => string.Join(",", o.GetType().GetProperties()
            .Where(p => !skip.Contains(p.Name)).Select(p => p.Name + "=" + Convert.ToString(p.GetValue(o), CultureInfo.InvariantCulture)));

        /// <summary>Everything an object dictionary holds, one line per entry and sub-entry.</summary>
        private static List<string> Describe(ObjectDictionary od)
        {
            // File info comes first so that callers can drop it with Skip(1).
            var lines = new List<string> { Props(od.FileInfo, "LastModified", "ModifiedBy"), Props(od.DeviceInfo), Props(od.DummyUsage) };
            // Entries in the HIDDEN category are left out of every comparison.
            foreach (ISDOElement e in od.Values.Where(e => e.Category != Category.HIDDEN))
            {
                lines.Add($"{e.Index:X4} {e.Name} {e.ObjectCode} {e.DataType} {e.Category}");
                foreach (SDOSubElement s in e)
                    lines.Add($"{e.Index:X4}sub{s.SubIndex} {s.Name} {s.DataType} {s.Access} {s.Mapping} {Value(s.Data, s.DataType)} {Value(s.DefaultValue, s.DataType)} {Value(s.LowLimit, s.DataType)} {Value(s.HighLimit, s.DataType)}");
            }
            return lines;
        }

        private static void Refused(CANOpenStatus status, CANErrorCodes err, CANErrorCodes? expected = null)
        {
            Assert.Equal(CANOpenStatus.CANOPEN_REMOTE_NODE_ABORT, status);
            // Without an expected code, err is compared with itself, so only the abort status is
            // checked.
            Assert.Equal(expected ?? err, err);
        }

        [Fact]
        public void AnSdoServerAnswersFromALoadedDictionary()
        {
            var od = Load(ODFileType.EDS, Eds);
            var lists = new ISDOElement[] { new SDOArrayElement("Error field", 0x1003, ObjectCode.ARRAY, DataType.UNSIGNED32, Category.OPTIONAL),
                                            new SDORecordElement("Limits", 0x2003, ObjectCode.RECORD, DataType.UNSIGNED32, Category.OPTIONAL) };
            foreach (ISDOElement list in lists)
            {
                // Only sub-indices 1 and 2 are added. The later check that sub-index 0 reads 2
                // shows that it tracks the entry count by itself.
                for (byte sub = 1; sub <= 2; sub++)
                    list.Add(new SDOSubElement("Entry", sub, Category.OPTIONAL, ObjectCode.VAR, DataType.UNSIGNED32, Access.READ_WRITE, PDOMappingOption.NONE));
                Assert.True(od.Add(list));
            }
            // Server and client share the same options, which carry od, so the server answers from
            // this very dictionary.
            var opts = new ConnectionOptions(3, BitRate.Rate_250KB, 9, 9, CANAdapter.PCAN, od);
            using (var server = new SDOServer())
            using (var client = new SDOClient())
            {
                Assert.Equal(CANOpenStatus.CANOPEN_OK, server.CanHardwareConnect(opts));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.CanHardwareConnect(opts));

                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectRead(0x1000, 0, out uint deviceType, out CANErrorCodes err));
                Assert.Equal(0x00020192u, deviceType);
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectRead(0x1018, 1, out uint vendor, out err));
                Assert.Equal(0xABCDu, vendor);
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectRead(0x1008, 0, out byte[] name, out err));
                Assert.Equal("Sample device", Encoding.ASCII.GetString(name));

                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectWrite(0x1017, 0, (ushort)500, out err));
                // The written value appears straight in od, so the server writes into the shared
                // instance rather than a copy.
                Assert.Equal((ushort)500, od.RetrieveEntry(0x1017, 0).Data);
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectWrite(0x2002, 0, (short)-7, out err));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectRead(0x2002, 0, out short offset, out err));
                Assert.Equal(-7, offset);

                Refused(client.ObjectWrite(0x1000, 0, 1u, out err), err, CANErrorCodes.ATTEMPT_TO_WRITE_A_READ_ONLY_OBJ);
                // The block transfer is refused just like the expedited write, and the stored
                // value stays unchanged.
                Refused(client.ObjectWriteBlock(0x1000, 0, new byte[] { 1, 0, 0, 0 }, out err), err, CANErrorCodes.ATTEMPT_TO_WRITE_A_READ_ONLY_OBJ);
                Assert.Equal(0x00020192u, od.RetrieveEntry(0x1000, 0).Data);
                Refused(client.ObjectWrite(0x1008, 0, 1u, out err), err, CANErrorCodes.ATTEMPT_TO_WRITE_A_READ_ONLY_OBJ);
                Refused(client.ObjectRead(0x2001, 0, out uint gain, out err), err, CANErrorCodes.ATTEMPT_TO_READ_A_WRITE_ONLY_OBJ);
                Refused(client.ObjectReadBlock(0x2001, 0, 4, 0, out byte[] gainBytes, out err), err, CANErrorCodes.ATTEMPT_TO_READ_A_WRITE_ONLY_OBJ);
                // 1001 and 9 lie just outside the range 10 to 1000 from the file. After both
                // refusals the entry still holds its default of 100.
                Refused(client.ObjectWrite(0x2000, 0, (ushort)1001, out err), err, CANErrorCodes.VALUE_OF_PARAMETER_WRITTEN_TOO_HIGH);
                Refused(client.ObjectWrite(0x2000, 0, (ushort)9, out err), err, CANErrorCodes.VALUE_OF_PARAMETER_WRITTEN_TOO_LOW);
                Assert.Equal((ushort)100, od.RetrieveEntry(0x2000, 0).Data);
                Refused(client.ObjectRead(0x3000, 0, out byte[] missing, out err), err, CANErrorCodes.OBJECT_DOES_NOT_EXIST);
                // 0x1018 only has sub-indices 0 and 1 in this file.
                Refused(client.ObjectWrite(0x1018, 5, 1u, out err), err, CANErrorCodes.SUBINDEX_DOES_NOT_EXIST);

                // Sub-index 0 of an array or a record takes only 0, which clears the entries.
                foreach (ISDOElement list in lists)
                {
                    Refused(client.ObjectWrite(list.Index, 0, (byte)5, out err), err, CANErrorCodes.DATA_CANNOT_BE_STORED_BECAUSE_OF_LOCAL_CONTROL);
                    Assert.Equal((byte)2, list[0].Data);
                    Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectWrite(list.Index, 0, (byte)0, out err));
                    // After the clear, only sub-index 0 remains.
                    Assert.Equal(1, list.Count);
                }
            }
        }

        [Theory]
        [InlineData(ODFileType.EDS)]
        [InlineData(ODFileType.XML)]
        public void ADictionaryComesBackFromItsSavedFile(ODFileType type)
        {
            var od = Load(ODFileType.EDS, Eds);
            var file = new MemoryStream();
            // Each saved format must hold everything Describe reports, so that the copy compares
            // equal line by line.
            Assert.True(od.Save(type, file));
            var copy = new ObjectDictionary();
            Assert.True(copy.Load(type, file));

            Assert.Equal(Describe(od), Describe(copy));
            // The separate CreationTime and CreationDate fields combine into one DateTime.
            Assert.Equal(new DateTime(2024, 1, 31, 9, 30, 0), copy.FileInfo.CreationTime);
            Assert.Equal(0xABCDu, copy.DeviceInfo.VendorNumber);
            // Each BaudRate_ key set to 1 becomes a flag in BaudRates.
            Assert.Equal(BaudRateAvailability.BaudRate_125 | BaudRateAvailability.BaudRate_500, copy.DeviceInfo.BaudRates);
            Assert.True(copy.DummyUsage.Dummy0005);
            // The file lists 0x1018 before 0x1008, but the indices come back in ascending order.
            Assert.Equal(new ushort[] { 0x1000, 0x1008, 0x1017, 0x1018, 0x1A00, 0x2000, 0x2001, 0x2002 }, copy.Values.Where(e => e.Category != Category.HIDDEN).Select(e => e.Index));
            Assert.Equal(1.5f, copy.RetrieveEntry(0x2001, 0).DefaultValue);
            // Default values are parsed by DataType: "1.5" becomes a float and "-5" becomes a
            // short.
            Assert.Equal((short)-5, copy.RetrieveEntry(0x2002, 0).DefaultValue);
            Assert.Equal((byte)1, copy.RetrieveEntry(0x1A00, 0).Data);
        }

        [Fact]
        public void AnObjectWithoutSubEntriesDoesNotStopItsSavedFileLoading()
        {
            var od = Load(ODFileType.EDS, Eds);
            // The file lists it in OptionalObjects but writes no section for it.
            Assert.True(od.Add(new SDOStructElement("Empty", 0x2100, ObjectCode.RECORD, DataType.NULL, Category.OPTIONAL)));
            var file = new MemoryStream();
            Assert.True(od.Save(ODFileType.EDS, file));
            var copy = new ObjectDictionary();
            Assert.True(copy.Load(ODFileType.EDS, file));
            // The empty record is missing from the reloaded copy, but every other line still
            // matches.
            Assert.Equal(Describe(od).Where(line => !line.StartsWith("2100")), Describe(copy));
        }

        [Theory]
        [InlineData(ODFileType.EDS)]
        [InlineData(ODFileType.XML)]
        public void DomainValuesComeBackFromTheirSavedFile(ODFileType type)
        {
            var od = new ObjectDictionary(); // its 0x5004 sub 8 and sub 0x0D are DOMAIN
            // Layout3.eds is read from the test output directory.
            Assert.True(od.Load(ODFileType.EDS, File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Layout3.eds"))));
            var file = new MemoryStream();
            Assert.True(od.Save(type, file));
            var copy = new ObjectDictionary();
            Assert.True(copy.Load(type, file));
            Assert.Equal(Describe(od), Describe(copy));
            // The DOMAIN default keeps its exact bytes through the save in either format.
            Assert.Equal("41-41-2D-30-30-30-30", Value(copy.RetrieveEntry(0x5004, 8).DefaultValue, DataType.DOMAIN));
        }

        [Fact]
        public void WithoutAFileTheStandardCommunicationObjectsLoad()
        {
            var od = Load(ODFileType.EDS, null);
            // EDS and XML produce the same defaults apart from the file info line.
            Assert.Equal(Describe(od).Skip(1), Describe(Load(ODFileType.XML, null)).Skip(1)); // all but the file info
            Assert.Equal("1000sub0 UNSIGNED32 READ,1001sub0 UNSIGNED8 READ,1017sub0 UNSIGNED16 READ_WRITE,1018sub0 UNSIGNED8 CONST,"
                + "1018sub1 UNSIGNED32 READ,1018sub2 UNSIGNED32 READ,1018sub3 UNSIGNED32 READ,1018sub4 UNSIGNED32 READ",
                string.Join(",", od.Values.Where(e => e.Category != Category.HIDDEN)
                    .SelectMany(e => e.Cast<SDOSubElement>().Select(s => $"{e.Index:X4}sub{s.SubIndex} {s.DataType} {s.Access}"))));
            // Sub-index 0 of 0x1018 holds 4, the highest of its four sub-entries.
            Assert.Equal((byte)4, od.RetrieveEntry(0x1018, 0).Data);
        }

        [Fact]
        public void AMappingRecordTakesEntriesAsNumbersOrAsMappings()
        {
            ISDOElement map = Load(ODFileType.EDS, Eds)[0x1A00]; // sub 1 maps 0x2000 (16 bits) as UNSIGNED32
            // Each entry carries its mapping as the last argument, either as a struct or as a raw
            // number.
            SDOSubElement Entry(byte sub, DataType type, object mapping) => new SDOSubElement("Mapped", sub, Category.OPTIONAL, ObjectCode.VAR, type, Access.READ_WRITE, PDOMappingOption.NONE, mapping);

            Assert.Equal(CANOpenStatus.CANOPEN_OK, map.Add(Entry(2, DataType.PDO_MAPPING, new PDOMappingStruct(0x2002, 0, 16))));
            // In the CANopen mapping layout the low byte is the bit length, so 0x40 asks for 64
            // bits and 0x20 asks for 32. The 64-bit mapping is refused and leaves sub-index 3 free
            // for the next call.
            Assert.Equal(CANOpenStatus.CANOPEN_APP_BUF_OUT_OF_RANGE, map.Add(Entry(3, DataType.UNSIGNED32, 0x20010040u)));
            Assert.Equal(CANOpenStatus.CANOPEN_OK, map.Add(Entry(3, DataType.UNSIGNED32, 0x20010020u)));
            // Sub-index 0 counts 3: the original entry plus the two accepted adds. The refused add
            // is not counted.
            Assert.Equal((byte)3, map[0].Data);
        }
    }
}
