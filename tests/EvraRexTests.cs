/*
 * Drives the CANopen wrapper objects on one virtual channel while a CANMonitor on the same channel
 * turns each received frame into a "COB-ID flags data" string, so each call can be matched to the
 * frame it sent. The adapter is chosen globally with CANopenLibraryConfiguration.SetAdapter, and
 * each wrapper must call canHardwareConnect before it sends anything. The tests check frame
 * contents, connection-state and adapter or bitrate errors, and refused arguments, where
 * Bus.QuietFor shows that nothing was sent.
 */
using System;
using System.Collections.Concurrent;
using CANOpenManager;
using CANOpenManager.Components;
using EvraRex.CANopen;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 005's wrappers over the native library's stand-in, on the virtual CAN bus (channel 2 at
    /// 50 kbit/s), watched by 002's CAN monitor.
    /// </summary>
    public class EvraRexTests
    {
        /// <summary>
        /// These must match the monitor's own connection (channel 2, Rate_50KB) so the wrappers and
        /// the monitor share one bus.
        /// </summary>
        const int Channel = 2, Bitrate = 50000;
        const CanOpenStatus OK = CanOpenStatus.CANOPEN_OK;

        sealed class Bus : IDisposable
        {
            readonly CANMonitor m_monitor = new CANMonitor();
            /// <summary>
            /// Hands frames from the monitor's event callback to the test thread, which blocks on
            /// it in Next and QuietFor.
            /// </summary>
            readonly BlockingCollection<string> m_frames = new BlockingCollection<string>();

            public Bus()
            {
                // The COB-ID is the function code plus the node id as three hex digits, so a sum
                // of 0x706 prints as 706; BitConverter.ToString of an empty payload gives "",
                // which leaves a trailing space.
                m_monitor.CANMessageReceived += (s, e) =>
                    m_frames.Add($"{(int)e.FunctionCode + e.NodeID:X3} {e.Flags} {BitConverter.ToString(e.Data)}");
                Assert.Equal(CANOpenStatus.CANOPEN_OK, m_monitor.CanHardwareConnect(
                    new ConnectionOptions(Channel, BitRate.Rate_50KB, 1, 1, CANAdapter.PCAN, new ObjectDictionary())));
            }

            /// <summary>The next frame as "COB-ID flags data".</summary>
            public string Next()
            {
                // Waits up to 2 s and fails the test instead of returning a missing frame.
                Assert.True(m_frames.TryTake(out var frame, 2000), "no frame");
                return frame;
            }

            /// <summary>
            /// True when nothing arrives within ms; any frame that does arrive is taken off the
            /// queue and lost.
            /// </summary>
            public bool QuietFor(int ms) => !m_frames.TryTake(out _, ms);

            public void Dispose() => m_monitor.Dispose();
        }

        [Fact]
        public void TransmitCallsPutTheirFramesOnTheBus()
        {
            // Set the adapter before connecting; with no adapter set, connect returns
            // CANOPEN_ERROR_HW_UNDEFINED.
            CANopenLibraryConfiguration.SetAdapter(CanAdapter.canAdapter_PCAN);
            using (var bus = new Bus())
            using (var master = new NMT_Master_NET())
            using (var slave = new NMT_Slave_NET())
            using (var tpdo = new TransmitPDO_NET())
            using (var rpdo = new ReceivePDO_NET())
            using (var lss = new LSS_Master_NET())
            using (var sync = new SyncProducer_NET())
            {
                Assert.Equal(OK, master.canHardwareConnect(Channel, Bitrate));
                Assert.Equal(OK, slave.canHardwareConnect(Channel, Bitrate));
                Assert.Equal(OK, tpdo.canHardwareConnect(Channel, Bitrate));
                Assert.Equal(OK, rpdo.canHardwareConnect(Channel, Bitrate));
                Assert.Equal(OK, lss.canHardwareConnect(Channel, Bitrate));
                Assert.Equal(OK, sync.canHardwareConnect(Channel, Bitrate));

                Assert.Equal(OK, master.nodeStart(5));
                // NMT start (command 01) for node 5 goes out on COB-ID 000.
                Assert.Equal("000 Standard 01-05", bus.Next());
                Assert.Equal(OK, master.nodeResetCommunication(0));
                // Reset communication (82) with node 0 addresses all nodes.
                Assert.Equal("000 Standard 82-00", bus.Next());
                Assert.Equal(OK, slave.nodeSetId(6));
                Assert.Equal(OK, slave.nodeSetState(5));
                // Once its id is 6, the slave reports state 5 in a one-byte frame on 706.
                Assert.Equal("706 Standard 05", bus.Next());
                Assert.Equal(OK, tpdo.transmit());
                // A transmit with nothing mapped sends an empty frame on 180.
                Assert.Equal("180 Standard ", bus.Next());
                Assert.Equal(OK, rpdo.requestPDO(0x285, 2));
                // A remote request for 2 bytes shows as an RTR frame with two zero bytes.
                Assert.Equal("285 RTR 00-00", bus.Next());
                Assert.Equal(OK, lss.switchModeSelectiveVendorId(0x12345678));
                // Command 40 is followed by vendor id 0x12345678 least significant byte first,
                // padded to eight bytes.
                Assert.Equal("7E5 Standard 40-78-56-34-12-00-00-00", bus.Next());
                Assert.Equal(OK, lss.activateBitTimingParameters(1000));
                // 1000 is 0x03E8, sent as E8 03 after command 15.
                Assert.Equal("7E5 Standard 15-E8-03-00-00-00-00-00", bus.Next());

                Assert.Equal(OK, sync.setSyncCOBID(0x81));
                Assert.Equal(OK, sync.setTransmissionPeriodTime(10));
                Assert.Equal(OK, sync.startPeriodicTransmission(true));
                Assert.Equal("081 Standard ", bus.Next());
                // Two SYNC frames in a row show the 10 ms period repeating.
                Assert.Equal("081 Standard ", bus.Next());
                Assert.Equal(OK, sync.startPeriodicTransmission(false));
                // Drains frames already in flight after stopping: up to five 50 ms windows, ending
                // at the first quiet one.
                for (int i = 0; i < 5 && !bus.QuietFor(50); i++) { }
                // Then 100 ms of silence shows that transmission has stopped.
                Assert.True(bus.QuietFor(100));
            }
        }

        [Fact]
        public void ConnectionsNeedAnAdapterASupportedBitrateAndOnePortEach()
        {
            using (var monitor = new CanMonitor_NET())
            using (var master = new NMT_Master_NET())
            {
                // Adapter value 0 counts as no adapter.
                CANopenLibraryConfiguration.SetAdapter((CanAdapter)0);
                Assert.Equal(CanOpenStatus.CANOPEN_ERROR_HW_UNDEFINED, monitor.canHardwareConnect(Channel, Bitrate));
                CANopenLibraryConfiguration.SetAdapter(CanAdapter.canAdapter_KVASER);
                // With an adapter set, 33333 bit/s is refused as an unsupported rate.
                Assert.Equal(CanOpenStatus.CANOPEN_UNSUPPORTED_BITRATE, monitor.canHardwareConnect(Channel, 33333));

                Assert.Equal(CanOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED, master.nodeStart(5));
                Assert.Equal(OK, master.canHardwareConnect(Channel, Bitrate));
                // A second connect on the same object is refused, so each object holds one port.
                Assert.Equal(CanOpenStatus.CANOPEN_ERROR_HW_CONNECTED, master.canHardwareConnect(Channel, Bitrate));
                Assert.Equal(OK, master.canHardwareDisconnect());
                Assert.Equal(CanOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED, master.canHardwareDisconnect());
                Assert.Equal(CanOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED, master.nodeStart(5));
            }
        }

        [Fact]
        public void OutOfRangeNodesStatesAndLengthsAreRefused()
        {
            CANopenLibraryConfiguration.SetAdapter(CanAdapter.canAdapter_PCAN);
            using (var bus = new Bus())
            using (var master = new NMT_Master_NET())
            using (var slave = new NMT_Slave_NET())
            using (var tpdo = new TransmitPDO_NET())
            using (var rpdo = new ReceivePDO_NET())
            using (var server = new ServerSDO_NET())
            {
                Assert.Equal(OK, master.canHardwareConnect(Channel, Bitrate));
                Assert.Equal(OK, slave.canHardwareConnect(Channel, Bitrate));
                Assert.Equal(OK, tpdo.canHardwareConnect(Channel, Bitrate));
                Assert.Equal(OK, rpdo.canHardwareConnect(Channel, Bitrate));

                // 128 is outside the accepted node ids, and 0 is also refused by nodeSetId.
                Assert.Equal(CanOpenStatus.CANOPEN_NODE_ID_OUT_OF_RANGE, master.nodeStop(128));
                Assert.Equal(CanOpenStatus.CANOPEN_NODE_ID_OUT_OF_RANGE, server.nodeSetId(0));
                // Setting a state before any id is set fails on the node id, not on the state.
                Assert.Equal(CanOpenStatus.CANOPEN_NODE_ID_OUT_OF_RANGE, slave.nodeSetState(5));
                Assert.Equal(OK, slave.nodeSetId(6));
                // State 6 is refused where state 5 was accepted.
                Assert.Equal(CanOpenStatus.CANOPEN_ARG_ERROR, slave.nodeSetState(6));
                // Nine bytes exceed the eight-byte CAN payload.
                Assert.Equal(CanOpenStatus.CANOPEN_ARG_ERROR, rpdo.requestPDO(0x285, 9));
                // a PDO has no period until one is set
                Assert.Equal(CanOpenStatus.CANOPEN_ARG_ERROR, tpdo.periodicTransmission(true));
                // None of the refused calls may put a frame on the bus.
                Assert.True(bus.QuietFor(100));
            }
        }
    }
}
