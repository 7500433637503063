/*
 * Tests PDO transmission and reception of CANOpenManager on channel 2 with node 7, including
 * periodic sending, mapping to and from an object dictionary, remote requests and receive
 * guarding. Each test connects a PDOTransmitter and a PDOReceiver, sometimes with an NMTSlave, and
 * collects receiver events into blocking queues that Next takes with a timeout. MappedDictionary
 * builds a small dictionary whose mapping record points at two objects, so tests can check how
 * payload bytes are packed from or unpacked into them. The helpers are internal so other test
 * classes can reuse them.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using CANOpenManager;
using CANOpenManager.Components;
using Xunit;

namespace Tests
{
    public class PdoTests
    {
        /// <summary>Channel 2 only; PDO, NMT and EMCY node 7.</summary>
        internal static ConnectionOptions Channel2(ObjectDictionary od = null) =>
            new ConnectionOptions(2, BitRate.Rate_250KB, 5, 5, 7, 7, 7, CANAdapter.PCAN, od ?? new ObjectDictionary());

        /// <summary>
        /// Fails the test with "nothing arrived" on timeout instead of returning a default value.
        /// </summary>
        internal static T Next<T>(BlockingCollection<T> inbox, int timeout = 2000)
        {
            Assert.True(inbox.TryTake(out T item, timeout), "nothing arrived");
            return item;
        }

        /// <summary>
        /// Every component gets the same options, so all of them share the channel and node 7.
        /// </summary>
        internal static void Connect(ConnectionOptions opts, params CANConnection[] components)
        {
            foreach (var c in components)
                Assert.Equal(CANOpenStatus.CANOPEN_OK, c.CanHardwareConnect(opts));
        }

        /// <summary>An OD whose mapping record maps a UNSIGNED16 at objectIndex and a UNSIGNED8 at objectIndex+1.</summary>
        private static ObjectDictionary MappedDictionary(ushort mappingIndex, ushort objectIndex, ushort first, byte second)
        {
            // Each object is a VAR whose value lives in sub-index 0 and can be read and written.
            var od = new ObjectDictionary();
            foreach (var (index, type, value) in new (ushort, DataType, object)[] { (objectIndex, DataType.UNSIGNED16, first), ((ushort)(objectIndex + 1), DataType.UNSIGNED8, second) })
            {
                var element = new SDODictionaryElement("Value", index, ObjectCode.VAR, type, Category.OPTIONAL);
                element.Add(new SDOSubElement("Value", 0, Category.OPTIONAL, ObjectCode.VAR, type, Access.READ_WRITE, PDOMappingOption.OPTIONAL, value));
                od.Add(element);
            }
            var mapping = new SDORecordElement("Mapping", mappingIndex, ObjectCode.RECORD, DataType.UNSIGNED32, Category.OPTIONAL);
            // Each mapping entry packs the object index into the top 16 bits and the bit length
            // into the low byte, leaving sub-index 0 between them: 0x2000 gives 0x20000010 and
            // 0x2001 gives 0x20010008.
            mapping.Add(new SDOSubElement("1", 1, Category.OPTIONAL, ObjectCode.VAR, DataType.UNSIGNED32, Access.READ_WRITE, PDOMappingOption.NONE, (uint)(objectIndex << 16 | 16)));
            mapping.Add(new SDOSubElement("2", 2, Category.OPTIONAL, ObjectCode.VAR, DataType.UNSIGNED32, Access.READ_WRITE, PDOMappingOption.NONE, (uint)((objectIndex + 1) << 16 | 8)));
            od.Add(mapping);
            return od;
        }

        [Fact]
        public void ASinglePdoReachesTheReceiverOfItsNodeOnly()
        {
            using (var tx = new PDOTransmitter())
            using (var rx = new PDOReceiver())
            {
                Connect(Channel2(), tx, rx);
                var got = new BlockingCollection<PDOMessageEventArgs>();
                rx.MessageReceived += (s, e) => got.Add(e);

                // The PDO addressed to node 8 is sent first; since the first message the receiver
                // gets is node 7's, the node-8 one was not delivered to it.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, tx.TransmitPdo(8, FunctionCode.PDO2_Rx, new byte[] { 9 }));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, tx.TransmitPdo(FunctionCode.PDO2_Rx, new byte[] { 1, 2, 3 }));
                var e1 = Next(got);
                Assert.Equal((7, FunctionCode.PDO2_Rx), (e1.NodeID, e1.FunctionCode));
                // Payloads shorter than eight bytes arrive padded with zeros.
                Assert.Equal(new byte[] { 1, 2, 3, 0, 0, 0, 0, 0 }, e1.Data);
            }
        }

        [Fact]
        public void PdosAreRefusedForBadArgumentsAndHeldBackUnlessOperational()
        {
            using (var slave = new NMTSlave())
            using (var tx = new PDOTransmitter())
            using (var rx = new PDOReceiver())
            {
                Connect(Channel2(), slave, tx, rx);
                var got = new BlockingCollection<PDOMessageEventArgs>();
                rx.MessageReceived += (s, e) => got.Add(e);

                // Node 128 is out of range, SDO_Tx is not a PDO function code, and payloads must
                // hold 1 to 8 bytes.
                Assert.Equal(CANOpenStatus.CANOPEN_ARG_ERROR, tx.TransmitPdo(128, FunctionCode.PDO1_Tx, new byte[] { 1 }));
                Assert.Equal(CANOpenStatus.CANOPEN_ARG_ERROR, tx.TransmitPdo(FunctionCode.SDO_Tx, new byte[] { 1 }));
                Assert.Equal(CANOpenStatus.CANOPEN_ARG_ERROR, tx.TransmitPdo(FunctionCode.PDO1_Tx, new byte[0]));
                Assert.Equal(CANOpenStatus.CANOPEN_ARG_ERROR, tx.TransmitPdo(FunctionCode.PDO1_Tx, new byte[9]));
                slave.NodeState = NMTNodeState.PreOperational;
                // With the slave on the same node not Operational, the transmitter withholds the
                // PDO and reports it as not processed.
                Assert.Equal(CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED, tx.TransmitPdo(FunctionCode.PDO1_Tx, new byte[] { 1 }));
                slave.NodeState = NMTNodeState.Operational;
                Assert.Equal(CANOpenStatus.CANOPEN_OK, tx.TransmitPdo(FunctionCode.PDO1_Tx, new byte[] { 2 }));
                Assert.Equal(2, Next(got).Data[0]);
            }
        }

        [Fact]
        public void APeriodicPdoSendsTheStoredPayloadUntilDisabled()
        {
            // Static mapping makes the periodic message send the payload stored below instead of
            // one built from the dictionary.
            var od = new ObjectDictionary { PDOMappingMethod = PDOMappingMethod.Static };
            using (var tx = new PDOTransmitter())
            using (var rx = new PDOReceiver())
            {
                Connect(Channel2(od), tx, rx);
                var got = new BlockingCollection<PDOMessageEventArgs>();
                rx.MessageReceived += (s, e) => got.Add(e);

                Assert.True(tx.SetPeriodicPDOMessages(FunctionCode.PDO1_Tx, new byte[] { 0xAA, 0xBB }));
                // A 10 ms period should yield three messages well within Next's two-second wait.
                Assert.True(tx.ModifyPeriodicMessage(FunctionCode.PDO1_Tx, 10, true));
                for (int i = 0; i < 3; i++)
                    Assert.Equal(new byte[] { 0xAA, 0xBB, 0, 0, 0, 0, 0, 0 }, Next(got).Data);

                Assert.True(tx.ModifyPeriodicMessage(FunctionCode.PDO1_Tx, 10, false));
                // Messages queued before the disable took effect are waited out and discarded,
                // then none may arrive within 60 ms.
                Thread.Sleep(30);
                while (got.TryTake(out _)) { }
                Assert.False(got.TryTake(out _, 60));
            }
        }

        [Fact]
        public void APeriodicPdoIsGeneratedFromTheTransmitMappingAfterItsEvent()
        {
            var od = MappedDictionary(0x1A00, 0x2000, 0x1234, 0x56);
            using (var tx = new PDOTransmitter())
            using (var rx = new PDOReceiver())
            {
                Connect(Channel2(od), tx, rx);
                var got = new BlockingCollection<PDOMessageEventArgs>();
                rx.MessageReceived += (s, e) => got.Add(e);
                // The handler rewrites the second mapped object before each generation, so the
                // payload shows whether the event runs before it is built.
                tx.PeriodicPDOGenerationExecuting += (s, e) => od.RetrieveEntry(0x2001, 0).Data = (byte)0x99;

                Assert.True(tx.ModifyPeriodicMessage(FunctionCode.PDO1_Tx, 10, true));
                var e1 = Next(got);
                Assert.Equal(FunctionCode.PDO1_Tx, e1.FunctionCode);
                // 0x1234 is packed little-endian as 0x34, 0x12, and the third byte is 0x99 from
                // the event rather than the initial 0x56.
                Assert.Equal(new byte[] { 0x34, 0x12, 0x99, 0, 0, 0, 0, 0 }, e1.Data);
            }
        }

        [Fact]
        public void AReceivedPdoUpdatesTheObjectsOfTheReceiveMapping()
        {
            var od = MappedDictionary(0x1600, 0x2100, 0, 0);
            using (var tx = new PDOTransmitter())
            using (var rx = new PDOReceiver())
            {
                // Only the receiver has the mapping; the transmitter uses an empty dictionary and
                // sends raw bytes.
                Connect(Channel2(), tx);
                Connect(Channel2(od), rx);
                var got = new BlockingCollection<PDOMessageEventArgs>();
                rx.MessageReceived += (s, e) => got.Add(e);

                Assert.Equal(CANOpenStatus.CANOPEN_OK, tx.TransmitPdo(FunctionCode.PDO1_Rx, new byte[] { 0x34, 0x12, 0x56 }));
                // The test expects the mapped objects to be written by the time the message event
                // has been raised.
                Next(got);
                Assert.Equal((ushort)0x1234, od.RetrieveEntry(0x2100, 0).Data);
                Assert.Equal((byte)0x56, od.RetrieveEntry(0x2101, 0).Data);
            }
        }

        [Fact]
        public void ARemoteRequestIsReportedAndCanBeAnswered()
        {
            using (var tx = new PDOTransmitter())
            using (var rx = new PDOReceiver())
            {
                Connect(Channel2(), tx, rx);
                var requests = new BlockingCollection<PDORTRRequestedEventArgs>();
                var got = new BlockingCollection<PDOMessageEventArgs>();
                // The handler answers each request at once through the transmitter with two bytes,
                // which then reach MessageReceived.
                rx.RTRReceived += (s, e) => { requests.Add(e); tx.TransmitPdo(e.NodeID, e.FunctionCode, new byte[] { 5, 6 }); };
                rx.MessageReceived += (s, e) => got.Add(e);

                Assert.Equal(CANOpenStatus.CANOPEN_OK, rx.RequestPDO(7, FunctionCode.PDO3_Tx, 2));
                var request = Next(requests);
                // The request reports the node, function code and requested length of 2 that
                // RequestPDO asked for.
                Assert.Equal((7, FunctionCode.PDO3_Tx, 2u), (request.NodeID, request.FunctionCode, request.RequestedLength));
                Assert.Equal(new byte[] { 5, 6, 0, 0, 0, 0, 0, 0 }, Next(got).Data);
            }
        }

        [Fact]
        public void AGuardedPdoReportsFirstReceiveOneTimeoutAndRecovery()
        {
            using (var tx = new PDOTransmitter())
            using (var rx = new PDOReceiver())
            {
                Connect(Channel2(), tx, rx);
                var changes = new BlockingCollection<PDOGuardingStateChangedEventArgs>();
                rx.MonitoredPDOStateChanged += (s, e) => changes.Add(e);

                // Guarding with 100 ms: the first PDO is reported as FirstReceive, silence
                // afterwards as a single Timeout.
                Assert.True(rx.AddGuarding(FunctionCode.PDO4_Tx, 100));
                tx.TransmitPdo(FunctionCode.PDO4_Tx, new byte[] { 1 });
                var first = Next(changes);
                Assert.Equal((7, FunctionCode.PDO4_Tx, PDOGuardStateChangeReason.FirstReceive), (first.NodeID, first.FunctionCode, first.Reason));
                Assert.Equal(PDOGuardStateChangeReason.Timeout, Next(changes).Reason);
                // No second Timeout may follow while the PDO stays silent.
                Assert.False(changes.TryTake(out _, 150));
                tx.TransmitPdo(FunctionCode.PDO4_Tx, new byte[] { 1 });
                Assert.Equal(PDOGuardStateChangeReason.Recovered, Next(changes).Reason);

                // After guarding is removed, silence raises no further events.
                Assert.True(rx.RemoveGuarding(FunctionCode.PDO4_Tx));
                Assert.False(changes.TryTake(out _, 150));
            }
        }
    }
}
