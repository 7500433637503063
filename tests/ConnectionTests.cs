/*
 * Tests the CAN connection layer of the CANOpenManager library in three ways: two CANMonitor
 * components sharing one channel, refused connects for a bad channel or an unknown adapter, and a
 * CanOpenManager connected with ConnectionState.All that then makes SDO, NMT, PDO, heartbeat, EMCY
 * and SYNC calls. Frames puts a component's receive event into a blocking queue. Each test can
 * then send on the bus and wait for the frame it expects, matched by function code plus node id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CANOpenManager;
using CANOpenManager.Components;
using Xunit;

namespace Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// Every connection made here runs at 250 kbit/s with the fixed numbers 5 to 9. Only the
        /// channel and the adapter vary, so the refusal theory can pass a bad channel or adapter
        /// while the other arguments stay valid.
        /// </summary>
        private static ConnectionOptions Options(byte channel = 0, CANAdapter device = CANAdapter.PCAN) =>
            new ConnectionOptions(channel, BitRate.Rate_250KB, 5, 6, 7, 8, 9, device, new ObjectDictionary());

        /// <summary>Collects the frames a monitor sees, and waits for one that matches.</summary>
        private sealed class Frames
        {
            /// <summary>
            /// The receive event fills this queue on whatever thread raises it, and Next drains it
            /// on the test thread, so the queue must be a thread-safe blocking collection.
            /// </summary>
            private readonly BlockingCollection<RawCanMessageEventArgs> m_frames = new BlockingCollection<RawCanMessageEventArgs>();
            public Frames(CANMonitor monitor) { monitor.CANMessageReceived += (s, e) => m_frames.Add(e); }
            public Frames(CanOpenManager manager) { manager.RawCanMessageReceived += (s, e) => m_frames.Add(e); }
            public RawCanMessageEventArgs Next(int cobId)
            {
                // Each TryTake waits up to 2 s from the previous frame, so steady unrelated
                // traffic can stretch the total wait past 2 s. Frames that do not match are
                // discarded and cannot be found by a later Next, so calls must follow the order in
                // which frames go out.
                while (m_frames.TryTake(out var e, 2000))
                    if ((int)e.FunctionCode + e.NodeID == cobId) return e;
                // Thrown only when no frame at all arrives within 2 s.
                throw new TimeoutException($"no frame on 0x{cobId:X3}");
            }
        }

        [Fact]
        public void ComponentsShareAChannelUntilTheLastOneDisconnects()
        {
            using (var monitor = new CANMonitor())
            using (var sender = new CANMonitor())
            {
                var frames = new Frames(monitor);
                Assert.Equal(CANOpenStatus.CANOPEN_OK, monitor.CanHardwareConnect(Options()));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, sender.CanHardwareConnect(Options()));
                // A second connect on a component that is already connected is refused with
                // HW_CONNECTED; the port is not opened again.
                Assert.Equal(CANOpenStatus.CANOPEN_ERROR_HW_CONNECTED, sender.CanHardwareConnect(Options()));

                // The first user leaving keeps the port open for the other.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, sender.CanHardwareDisconnect());
                // A second disconnect reports NOT_CONNECTED and leaves the shared port alone,
                // because the monitor still holds it.
                Assert.Equal(CANOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED, sender.CanHardwareDisconnect());
                // The monitor's own write is expected back through its receive event, which shows
                // the port stayed open after the sender left.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, monitor.CanWrite(0x123, new byte[] { 1, 2 }, CANMessageType.Standard));
                Assert.Equal(new byte[] { 1, 2 }, frames.Next(0x123).Data);

                // The last user closes it, and a later connect opens it again.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, monitor.CanHardwareDisconnect());
                // Reconnecting after the last user closed the port must open it afresh; the write
                // and read that follow check that the reopened port carries frames.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, monitor.CanHardwareConnect(Options()));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, monitor.CanWrite(0x124, new byte[] { 3 }, CANMessageType.Standard));
                Assert.Equal(new byte[] { 3 }, frames.Next(0x124).Data);
            }
        }

        [Theory]
        [InlineData(4, CANAdapter.PCAN)]          // channel out of range
        [InlineData(0, (CANAdapter)99)]           // unknown adapter
        public void UnknownAdaptersAndChannelsAreRefused(byte channel, CANAdapter device)
        {
            using (var monitor = new CANMonitor())
            {
                Assert.Equal(CANOpenStatus.CANOPEN_ERROR_CAN_LAYER, monitor.CanHardwareConnect(Options(channel, device)));
                // After a refused connect, CanWrite reports the CAN layer error, not
                // HW_NOT_CONNECTED.
                Assert.Equal(CANOpenStatus.CANOPEN_ERROR_CAN_LAYER, monitor.CanWrite(0x100, new byte[1], CANMessageType.Standard));
            }
        }

        [Fact]
        public void TheManagerConnectsByFlagsAndWrapsItsComponents()
        {
            // Backing store for the SDO server, keyed by index and sub-index. Reading a pair that
            // was never written would throw KeyNotFoundException in the read handler, so the SDO
            // write below must come before the read.
            var store = new Dictionary<(ushort, byte), byte[]>();
            using (var manager = new CanOpenManager())
            using (var device = new SDOServer())
            {
                // Grants read-write access to every object, so the manager's SDO requests reach
                // the read and write handlers.
                device.AttributeRequested += (s, e) => { e.Flags = Access.READ_WRITE; e.ErrorCode = CANErrorCodes.NO_ERROR; };
                device.ReadRequested += (s, e) => { e.Data = store[(e.Index, e.SubIndex)]; e.ErrorCode = CANErrorCodes.NO_ERROR; };
                device.WriteRequested += (s, e) => { store[(e.Index, e.SubIndex)] = e.Data; e.ErrorCode = CANErrorCodes.NO_ERROR; };
                // This overload takes two node numbers instead of five. Both are 5, the node the
                // manager's SDO client addresses.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, device.CanHardwareConnect(new ConnectionOptions(0, BitRate.Rate_250KB, 5, 5, CANAdapter.PCAN, new ObjectDictionary())));

                // Before Connect the manager refuses NMT commands with HW_NOT_CONNECTED. The same
                // check runs on a fresh manager at the end.
                Assert.Equal(CANOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED, manager.CommandNodeState(NMTCommandedState.Operational));
                var frames = new Frames(manager);
                // Counts two SYNC frames. The IsSet check stops Signal being called after the
                // count reaches zero, where CountdownEvent throws InvalidOperationException.
                var syncs = new CountdownEvent(2);
                var emcys = new BlockingCollection<EmcyMessageEventArgs>();
                manager.SyncMessageReceived += (s, e) => { if (!syncs.IsSet) syncs.Signal(); };
                manager.EmcyMessageReceived += (s, e) => emcys.Add(e);
                // The handlers are attached before Connect, so no frame, SYNC or emergency raised
                // after connecting is missed.
                Assert.True(manager.Connect(ConnectionState.All, Options()));

                // SDO client: the device above serves node 5, the client id of the options.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, manager.WriteSDOData(0x2000, 1, new byte[] { 4, 3, 2, 1, 0 }, out CANErrorCodes err));
                // Reading back returns the five bytes the server's write handler stored.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, manager.ReadSDOData(0x2000, 1, out byte[] data, out err));
                Assert.Equal(new byte[] { 4, 3, 2, 1, 0 }, data);

                Assert.Equal(CANOpenStatus.CANOPEN_OK, manager.CommandNodeState(NMTCommandedState.Operational));
                // In CANopen an NMT frame goes on COB-ID 0 with the command byte first and the
                // node second. 0x01 is start-remote-node, and node 0 addresses every node.
                Assert.Equal(new byte[] { 0x01, 0x00 }, frames.Next(0x000).Data);

                Assert.Equal(CANOpenStatus.CANOPEN_OK, manager.WritePDOData(FunctionCode.PDO1_Tx, new byte[] { 9, 8 }));
                // 0x187 is the transmit PDO 1 base, 0x180, plus node 7, one of the numbers passed
                // in Options.
                Assert.Equal(new byte[] { 9, 8 }, frames.Next(0x187).Data);

                Assert.Equal(CANOpenStatus.CANOPEN_OK, manager.SetNodeState(NMTNodeState.PreOperational));
                // A heartbeat goes on 0x700 plus the node id, here 8. Its single byte 0x7F is the
                // CANopen code for PreOperational.
                Assert.Equal(new byte[] { 0x7F }, frames.Next(0x708).Data);

                Assert.Equal(CANOpenStatus.CANOPEN_OK, manager.SendEMCYMessage(EMCYErrorCodes.GenericError, EMCYErrorRegistry.Generic, new byte[] { 1, 2, 3, 4, 5 }));
                // The manager is expected to raise its own EMCY event for the emergency it sent;
                // the test waits up to 2 s for it.
                Assert.True(emcys.TryTake(out var emcy, 2000));
                Assert.Equal(EMCYErrorCodes.GenericError, emcy.ErrorCode);

                // The wait passes once two SYNC frames have been seen. The producer is then turned
                // off so it stops sending before the manager is disposed.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, manager.SetSyncProducer(5, true));
                Assert.True(syncs.Wait(2000));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, manager.SetSyncProducer(5, false));
            }
            using (var manager = new CanOpenManager())
            {
                // A new manager starts disconnected even though an earlier one connected on the
                // same channel.
                Assert.Equal(CANOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED, manager.CommandNodeState(NMTCommandedState.Operational));
            }
        }
    }
}
