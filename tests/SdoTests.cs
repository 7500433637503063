/*
 * Tests the SDO client and server over CAN channels. Most tests pair a real SDOServer with an
 * SDOClient through a shared helper, whose dictionary serves as the object store behind the
 * server's events. The other tests put a CANMonitor in place of one end. That monitor hand-builds
 * or inspects raw frames to force segmented, block and abort corner cases. Those raw-frame tests
 * send server replies on COB-ID 0x580 plus the node and client requests on 0x600 plus the node,
 * and each test uses its own node number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CANOpenManager;
using CANOpenManager.Components;
using Xunit;

namespace Tests
{
    public class SdoTests
    {
        /// <summary>
        /// Builds the bytes 1, 2, …, count, so Bytes(3) is {1, 2, 3}; the counts used here stay
        /// well below the 255 where the byte cast would wrap.
        /// </summary>
        private static byte[] Bytes(int count) => Enumerable.Range(1, count).Select(i => (byte)i).ToArray();

        /// <summary>An SDO server answering from its request events, and a client, on one channel.</summary>
        private static void WithServerAndClient(Dictionary<(ushort, byte), byte[]> store, Action<SDOClient> test, bool crc = false, Action onRead = null)
        {
            // Server and client get the same options, so both work with the same node; the
            // explicit 5 that ObjectRead receives further down matches it.
            var opts = new ConnectionOptions(0, BitRate.Rate_250KB, 5, 5, CANAdapter.PCAN, new ObjectDictionary());
            using (var server = new SDOServer(crc))
            using (var client = new SDOClient(crc))
            {
                // Every object reports read-write access with no error, so access checks never
                // stop a transfer in these tests.
                server.AttributeRequested += (s, e) => { e.Flags = Access.READ_WRITE; e.ErrorCode = CANErrorCodes.NO_ERROR; };
                server.ReadRequested += (s, e) =>
                {
                    // The hook runs on every read request before the lookup, while the client's
                    // transfer is still open.
                    onRead?.Invoke();
                    // A missing key answers OBJECT_DOES_NOT_EXIST, which the client sees as an
                    // abort from the server (see AnAbortFromTheServerComesBackAsItsErrorCode).
                    if (store.TryGetValue((e.Index, e.SubIndex), out var d)) { e.Data = d; e.ErrorCode = CANErrorCodes.NO_ERROR; }
                    else e.ErrorCode = CANErrorCodes.OBJECT_DOES_NOT_EXIST;
                };
                // Writes replace whatever array the key held, so the assertions can inspect
                // exactly what arrived.
                server.WriteRequested += (s, e) => { store[(e.Index, e.SubIndex)] = e.Data; e.ErrorCode = CANErrorCodes.NO_ERROR; };
                // The server's handlers are wired and the server connected before the client, so
                // the first request already finds an answering server.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, server.CanHardwareConnect(opts));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.CanHardwareConnect(opts));
                test(client);
            }
        }

        [Fact]
        public void ExpeditedAndSegmentedTransfers()
        {
            var store = new Dictionary<(ushort, byte), byte[]>();
            WithServerAndClient(store, client =>
            {
                // A uint is 4 bytes and fits an expedited frame; it lands in little-endian order,
                // hence 78 56 34 12.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectWrite(0x2000, 1, 0x12345678u, out CANErrorCodes err));
                Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, store[(0x2000, 1)]);
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectRead(0x2000, 1, out uint value, out err));
                Assert.Equal(0x12345678u, value);

                // A ushort gives a 2-byte value, EF BE, with no padding kept in the store.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectWrite(0x2000, 2, (ushort)0xBEEF, out err));
                Assert.Equal(new byte[] { 0xEF, 0xBE }, store[(0x2000, 2)]);

                // Twenty bytes exceed the 4 an expedited frame holds, so they go as segments of 7,
                // 7 and 6 bytes.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectWrite(0x2001, 0, Bytes(20), out err));
                Assert.Equal(Bytes(20), store[(0x2001, 0)]);
                // This overload names node 5 explicitly and reads the segmented value back.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectRead(5, 0x2001, 0, out byte[] data, out err));
                Assert.Equal(Bytes(20), data);

                // An empty value can't go expedited; it is read as a segmented upload of no bytes.
                store[(0x2001, 1)] = new byte[0];
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectRead(0x2001, 1, out data, out err));
                Assert.Empty(data);
            });
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BlockTransfers(bool crc)
        {
            var store = new Dictionary<(ushort, byte), byte[]>();
            WithServerAndClient(store, client =>
            {
                // Eighty bytes make 11 full 7-byte segments plus one of 3, so the last segment
                // carries padding that must be trimmed on both sides.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectWriteBlock(0x2002, 0, Bytes(80), out CANErrorCodes err));
                Assert.Equal(Bytes(80), store[(0x2002, 0)]);
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectReadBlock(0x2002, 0, 4, 0, out byte[] data, out err));
                Assert.Equal(Bytes(80), data);
            }, crc);
        }

        [Fact]
        public void AsynchronousTransfersReportTheirCompletion()
        {
            var store = new Dictionary<(ushort, byte), byte[]> { { (0x2003, 0), Bytes(9) } };
            WithServerAndClient(store, client =>
            {
                var done = new List<SDOClientAsyncTransferCompletedEventArgs>();
                var allDone = new CountdownEvent(2);
                client.AsyncTransferComplete += (s, e) => { done.Add(e); allDone.Signal(); };
                Assert.True(client.ObjectWriteAsync(0x2004, 0, (byte)7, "write"));
                Assert.True(client.ObjectReadAsync(0x2003, 0, "read"));
                Assert.True(allDone.Wait(5000));
                Assert.Equal(new byte[] { 7 }, store[(0x2004, 0)]);
                // Index 1 is the read, because completions are expected in the order the transfers
                // were queued.
                Assert.Equal(Bytes(9), done[1].Data);
            });
        }

        [Fact]
        public void AnAbortFromTheServerComesBackAsItsErrorCode()
        {
            WithServerAndClient(new Dictionary<(ushort, byte), byte[]>(), client =>
            {
                // The server's error code travels in the abort frame and comes back through err,
                // while the status only says the remote node aborted.
                Assert.Equal(CANOpenStatus.CANOPEN_REMOTE_NODE_ABORT, client.ObjectRead(0x3000, 0, out byte[] data, out CANErrorCodes err));
                Assert.Equal(CANErrorCodes.OBJECT_DOES_NOT_EXIST, err);
            });
        }
        [Fact]
        public void AnUploadWithoutSizeIndicationIsReadInSegments()
        {
            // A server that answers the initiate upload without a size, then sends one last segment.
            var opts = new ConnectionOptions(0, BitRate.Rate_250KB, 6, 6, CANAdapter.PCAN, new ObjectDictionary());
            // The CANMonitor plays a hand-written server on node 6 that answers from raw frames.
            using (var server = new CANMonitor())
            using (var client = new SDOClient())
            {
                server.CANMessageReceived += (s, e) =>
                {
                    if (e.FunctionCode != FunctionCode.SDO_Rx || e.NodeID != 6) return;
                    // 0x40 is an initiate upload request; the reply echoes index and subindex with
                    // the expedited and size bits clear, so the client must fall back to segments
                    // without knowing the length.
                    if (e.Data[0] == 0x40)
                        server.CanWrite(0x586, new byte[] { 0x40, e.Data[1], e.Data[2], e.Data[3], 0, 0, 0, 0 }, CANMessageType.Standard);
                    else if ((e.Data[0] & 0xE0) == 0x60)
                        server.CanWrite(0x586, new byte[] { (byte)((e.Data[0] & 0x10) | (5 << 1) | 1), 0xAB, 0xCD, 0, 0, 0, 0, 0 }, CANMessageType.Standard);
                };
                Assert.Equal(CANOpenStatus.CANOPEN_OK, server.CanHardwareConnect(opts));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.CanHardwareConnect(opts));

                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectRead(0x2100, 0, out byte[] data, out CANErrorCodes err));
                Assert.Equal(new byte[] { 0xAB, 0xCD }, data);
            }
        }
        [Fact]
        public void ABlockUploadWithAWrongCrcIsAnError()
        {
            // A server that sends 4 bytes in one block, then an end frame with a CRC that does not match them.
            var opts = new ConnectionOptions(0, BitRate.Rate_250KB, 8, 8, CANAdapter.PCAN, new ObjectDictionary());
            var aborts = new System.Collections.Concurrent.BlockingCollection<byte[]>();
            using (var server = new CANMonitor())
            using (var client = new SDOClient(true))
            {
                server.CANMessageReceived += (s, e) =>
                {
                    if (e.FunctionCode != FunctionCode.SDO_Rx || e.NodeID != 8) return;
                    // 0xA4 asks for a block upload with CRC; 0xC6 answers with CRC support and
                    // size indicated, and bytes 4 to 7 give the size, 4. 0xA3 starts the upload,
                    // and 0x81 is sequence 1 marked last, carrying 1 2 3 4. 0xA2 acknowledges the
                    // block, and the end frame C1 | 3<<2 says 3 unused bytes and carries CRC
                    // 0x1234.
                    byte[] reply = e.Data[0] == 0xA4 ? new byte[] { 0xC6, e.Data[1], e.Data[2], e.Data[3], 4, 0, 0, 0 }
                        : e.Data[0] == 0xA3 ? new byte[] { 0x81, 1, 2, 3, 4, 0, 0, 0 }
                        : e.Data[0] == 0xA2 ? new byte[] { 0xC1 | (3 << 2), 0x34, 0x12, 0, 0, 0, 0, 0 } : null;
                    if (reply != null) server.CanWrite(0x588, reply, CANMessageType.Standard);
                    else if (e.Data[0] == 0x80) aborts.Add(e.Data);
                };
                Assert.Equal(CANOpenStatus.CANOPEN_OK, server.CanHardwareConnect(opts));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.CanHardwareConnect(opts));

                Assert.Equal(CANOpenStatus.CANOPEN_ERROR, client.ObjectReadBlock(0x2000, 0, 4, 0, out byte[] data, out CANErrorCodes err));
                Assert.True(aborts.TryTake(out byte[] abort, 2000));
                // The abort code sits in bytes 4 to 7 of the frame.
                Assert.Equal((uint)CANErrorCodes.CRC_ERROR, BitConverter.ToUInt32(abort, 4));
            }
        }
        [Theory]
        [InlineData(21)] // the last segment is full
        [InlineData(17)] // the last segment holds 3 bytes
        public void ABlockUploadResendsTheSegmentsTheClientDidNotAcknowledge(int length)
        {
            // A client that acknowledges only the first of the three segments of the block.
            var opts = new ConnectionOptions(0, BitRate.Rate_250KB, 10, 10, CANAdapter.PCAN, new ObjectDictionary());
            var frames = new System.Collections.Concurrent.BlockingCollection<byte[]>();
            // A real server on node 10, with a CANMonitor acting as the client so it can withhold
            // acknowledgements.
            using (var server = new SDOServer())
            using (var client = new CANMonitor())
            {
                server.AttributeRequested += (s, e) => { e.Flags = Access.READ_WRITE; e.ErrorCode = CANErrorCodes.NO_ERROR; };
                server.ReadRequested += (s, e) => { e.Data = Bytes(length); e.ErrorCode = CANErrorCodes.NO_ERROR; };
                client.CANMessageReceived += (s, e) => { if (e.FunctionCode == FunctionCode.SDO_Tx && e.NodeID == 10) frames.Add(e.Data); };
                Assert.Equal(CANOpenStatus.CANOPEN_OK, server.CanHardwareConnect(opts));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.CanHardwareConnect(opts));
                // Each frame from the server must arrive within 2 s or the test fails.
                byte[] Next() { Assert.True(frames.TryTake(out byte[] f, 2000)); return f; }
                // Pads every request to the 8 bytes of a CAN frame and sends it to the server on
                // 0x600 + 10.
                void Send(params byte[] d) => client.CanWrite(0x60A, d.Concat(new byte[8 - d.Length]).ToArray(), CANMessageType.Standard);

                // Block upload initiate without CRC for index 0x2000 subindex 0, with block size
                // 127 and protocol-switch threshold 0, so all three segments fit one block.
                Send(0xA0, 0x00, 0x20, 0x00, 127, 0);
                // The server must answer with a block upload response, top three bits 110.
                Assert.Equal(0xC0, Next()[0] & 0xE0);
                Send(0xA3);
                var data = new List<byte>();
                // Both lengths take three segments (7+7+7 or 7+7+3), and each frame's first byte
                // is the sequence byte, not data.
                for (int i = 0; i < 3; i++) data.AddRange(Next().Skip(1));
                // Only the first segment's 7 bytes are kept, since only sequence 1 is acknowledged
                // next.
                data.RemoveRange(7, data.Count - 7);
                // Acknowledging sequence 1 obliges the server to resend everything after the first
                // segment.
                Send(0xA2, 1, 127);
                byte[] frame;
                // Resent frames are read until one has the last-segment bit 0x80.
                do { frame = Next(); data.AddRange(frame.Skip(1)); } while ((frame[0] & 0x80) == 0);
                // Now the last sequence number received is acknowledged, which ends the block.
                Send(0xA2, (byte)(frame[0] & 0x7F), 127);
                // The end frame's bits 2 to 4 give the unused bytes in the last segment: 0 for 21
                // bytes, 4 for 17.
                int padding = (Next()[0] >> 2) & 7;
                Send(0xA1);

                Assert.Equal(Bytes(length), data.Take(data.Count - padding));
            }
        }
        [Theory]
        [InlineData(21)] // the last segment is full
        [InlineData(17)] // the last segment holds 3 bytes
        public void ABlockDownloadResendsTheSegmentsTheServerDidNotAcknowledge(int length)
        {
            // A server that acknowledges only the first of the three segments of the block.
            var opts = new ConnectionOptions(0, BitRate.Rate_250KB, 11, 11, CANAdapter.PCAN, new ObjectDictionary());
            var data = new List<byte>();
            bool resent = false;
            using (var server = new CANMonitor())
            using (var client = new SDOClient())
            {
                // The hand-written server on node 11 replies on 0x580 + 11, padding each frame to
                // 8 bytes.
                void Send(params byte[] d) => server.CanWrite(0x58B, d.Concat(new byte[8 - d.Length]).ToArray(), CANMessageType.Standard);
                server.CANMessageReceived += (s, e) =>
                {
                    if (e.FunctionCode != FunctionCode.SDO_Rx || e.NodeID != 11) return;
                    byte[] f = e.Data;
                    // Mask E1 matches an initiate block download request whatever its size and CRC
                    // bits, and the reply grants a block size of 127.
                    if ((f[0] & 0xE1) == 0xC0) Send(0xA0, f[1], f[2], f[3], 127);
                    else if ((f[0] & 0xE3) == 0xC1) { data.RemoveRange(data.Count - ((f[0] >> 2) & 7), (f[0] >> 2) & 7); Send(0xA1); }
                    else
                    {
                        data.AddRange(f.Skip(1));
                        // Frames without the last-segment bit only add data; the server
                        // acknowledges a block only at its last frame.
                        if ((f[0] & 0x80) == 0) return;
                        // The first time the block ends, only segment 1 is kept and acknowledged,
                        // so the client must resend the rest. The second time, the last sequence
                        // number is acknowledged.
                        if (!resent) { resent = true; data.RemoveRange(7, data.Count - 7); Send(0xA2, 1, 127); }
                        else Send(0xA2, (byte)(f[0] & 0x7F), 127);
                    }
                };
                Assert.Equal(CANOpenStatus.CANOPEN_OK, server.CanHardwareConnect(opts));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.CanHardwareConnect(opts));

                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectWriteBlock(0x2000, 0, Bytes(length), out CANErrorCodes err));
                Assert.Equal(Bytes(length), data);
            }
        }
        [Fact]
        public void ASynchronousTransferIsNotDisturbedByAnAsynchronousOneQueuedDuringIt()
        {
            var store = new Dictionary<(ushort, byte), byte[]> { { (0x2005, 0), Bytes(20) }, { (0x2006, 0), Bytes(30) } };
            SDOClient sdo = null;
            bool queued = false;
            // The server's handler queues the asynchronous read once the synchronous one is under way,
            // and gives the queue's thread time to start it before answering.
            WithServerAndClient(store, client =>
            {
                // TrySetResult tolerates the event being raised again.
                var done = new System.Threading.Tasks.TaskCompletionSource<SDOClientAsyncTransferCompletedEventArgs>();
                client.AsyncTransferComplete += (s, e) => done.TrySetResult(e);
                sdo = client;
                // Twenty bytes make this a segmented read, so it stays open across several frames
                // while the asynchronous read is queued.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.ObjectRead(0x2005, 0, out byte[] data, out CANErrorCodes err));
                Assert.Equal(Bytes(20), data);
                Assert.True(done.Task.Wait(5000));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, done.Task.Result.OperationStatus);
                Assert.Equal(Bytes(30), done.Task.Result.Data);
            }, onRead: () => { if (!queued) { queued = sdo.ObjectReadAsync(0x2006, 0, null); Thread.Sleep(50); } });
        }
        [Fact]
        public void TheServerAbortsATransferThatStalls()
        {
            // A client that starts a segmented download and then says nothing more.
            var opts = new ConnectionOptions(0, BitRate.Rate_250KB, 7, 7, CANAdapter.PCAN, new ObjectDictionary());
            var aborts = new System.Collections.Concurrent.BlockingCollection<byte[]>();
            // A 50 ms response timeout makes the stall detectable within the test's 2 s wait.
            using (var server = new SDOServer { ResponseTimeout = 50 })
            using (var client = new CANMonitor())
            {
                server.AttributeRequested += (s, e) => { e.Flags = Access.READ_WRITE; e.ErrorCode = CANErrorCodes.NO_ERROR; };
                client.CANMessageReceived += (s, e) => { if (e.FunctionCode == FunctionCode.SDO_Tx && e.NodeID == 7 && e.Data[0] == 0x80) aborts.Add(e.Data); };
                Assert.Equal(CANOpenStatus.CANOPEN_OK, server.CanHardwareConnect(opts));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.CanHardwareConnect(opts));
                // 0x21 starts a segmented download with size indicated (20 bytes) to index 0x2000
                // subindex 1, and no segment ever follows.
                client.CanWrite(0x607, new byte[] { 0x21, 0x00, 0x20, 0x01, 20, 0, 0, 0 }, CANMessageType.Standard);

                Assert.True(aborts.TryTake(out byte[] abort, 2000));
                Assert.Equal((uint)CANErrorCodes.SDO_PROTOCOL_TIMED_OUT, BitConverter.ToUInt32(abort, 4));
            }
        }
    }
}
