/*
 * Tests the NMT side of CANOpenManager (node commands, heartbeat production and monitoring, node
 * guarding) with a master, a slave and a monitor connected to one virtual channel. Bus subscribes
 * to the events of all three before connecting them, and turns each raw frame the monitor sees
 * into a Frame stamped with milliseconds from its own stopwatch. Those frames, the master's state
 * events and the slave's command events go into blocking queues that the tests drain with
 * deadlines. Timings are checked with ranges wide enough to tolerate scheduling jitter, and
 * leftover traffic is flushed with Drain or explicit loops before a step that asserts silence.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CANOpenManager;
using CANOpenManager.Components;
using Xunit;

namespace Tests
{
    /// <summary>
    /// NMT master and slave of 002 on one virtual CAN channel, with a CANMonitor to see the raw
    /// frames. Channel 3 at 5 kbit/s keeps these frames apart from the other tests' traffic.
    /// </summary>
    public class NmtTests
    {
        private const byte SlaveId = 0x0A;

        /// <summary>
        /// Only nmtId varies between components: the master and the monitor pass 0 and the slave
        /// passes SlaveId, so all share channel 3 at the same bit rate.
        /// </summary>
        private static ConnectionOptions Options(byte nmtId) =>
            new ConnectionOptions(3, BitRate.Rate_5KB, 0, 0, 0, nmtId, CANAdapter.PCAN, new ObjectDictionary());

        /// <summary>One raw frame as the monitor saw it.</summary>
        private sealed class Frame
        {
            /// <summary>
            /// Rebuilt by OR-ing the node id into the function code, e.g. 0x700 | 0x0A gives 0x70A
            /// for this slave's error-control frames.
            /// </summary>
            public int CobId;
            public byte[] Data;
            public bool Rtr;
            /// <summary>
            /// Milliseconds on the Bus stopwatch when the frame was queued.
            /// </summary>
            public long At;
        }

        /// <summary>A master, a slave with id SlaveId and a monitor, all connected to one channel.</summary>
        private sealed class Bus : IDisposable
        {
            public readonly NMTMaster Master = new NMTMaster();
            public readonly NMTSlave Slave = new NMTSlave();
            public readonly CANMonitor Monitor = new CANMonitor();
            /// <summary>
            /// Filled from the monitor's event thread and taken by the test thread;
            /// BlockingCollection lets the test wait with a timeout.
            /// </summary>
            public readonly BlockingCollection<Frame> Frames = new BlockingCollection<Frame>();
            public readonly BlockingCollection<NMTOperationStateChangedMessageEventArgs> States = new BlockingCollection<NMTOperationStateChangedMessageEventArgs>();
            public readonly BlockingCollection<NMTLocalStateChangeMessageEventArgs> Commands = new BlockingCollection<NMTLocalStateChangeMessageEventArgs>();
            private readonly Stopwatch m_clock = Stopwatch.StartNew();

            public Bus()
            {
                // Assumes the FunctionCode value already holds the COB-ID base, so OR-ing in
                // NodeID gives the full identifier that tests compare with 0x700 + SlaveId or 0.
                Monitor.CANMessageReceived += (s, e) => Frames.Add(new Frame
                {
                    CobId = (int)e.FunctionCode | e.NodeID,
                    Data = e.Data,
                    Rtr = (e.Flags & CANMessageType.RTR) != 0,
                    At = m_clock.ElapsedMilliseconds,
                });
                Master.StateReceived += (s, e) => States.Add(e);
                Slave.MessageReceived += (s, e) => Commands.Add(e);
                // Handlers are attached before any component connects, so frames or events
                // produced during connection are not missed.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, Monitor.CanHardwareConnect(Options(0)));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, Master.CanHardwareConnect(Options(0)));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, Slave.CanHardwareConnect(Options(SlaveId)));
            }

            /// <summary>The next frame that matches, skipping others; null if none comes in time.</summary>
            public Frame NextFrame(Func<Frame, bool> match, int timeoutMs = 2000)
            {
                // The deadline is fixed once, so skipped frames do not extend the wait: with 2000
                // ms and 1500 ms already spent on non-matching frames, the next TryTake waits only
                // 500 ms.
                var until = m_clock.ElapsedMilliseconds + timeoutMs;
                while (true)
                {
                    var left = until - m_clock.ElapsedMilliseconds;
                    // Non-matching frames taken before the match are lost to later calls, so tests
                    // flush or filter with this in mind.
                    if (left <= 0 || !Frames.TryTake(out Frame f, (int)left)) return null;
                    if (match(f)) return f;
                }
            }

            /// <summary>All frames that match during the given time.</summary>
            public List<Frame> FramesDuring(int ms, Func<Frame, bool> match)
            {
                var list = new List<Frame>();
                // Always runs for the whole window, since a TryTake timeout ends exactly at the
                // deadline; frames that do not match are consumed and dropped.
                var until = m_clock.ElapsedMilliseconds + ms;
                while (true)
                {
                    var left = until - m_clock.ElapsedMilliseconds;
                    if (left <= 0 || !Frames.TryTake(out Frame f, (int)left)) return list;
                    if (match(f)) list.Add(f);
                }
            }

            /// <summary>
            /// A timeout of 0 checks without waiting, which tests use to assert that no event is
            /// already queued.
            /// </summary>
            public NMTOperationStateChangedMessageEventArgs NextState(int timeoutMs = 2000) =>
                States.TryTake(out var e, timeoutMs) ? e : null;

            /// <summary>
            /// Empties all three queues without waiting, so anything still in flight after the call
            /// can arrive later.
            /// </summary>
            public void Drain()
            {
                while (Frames.TryTake(out _)) { }
                while (States.TryTake(out _)) { }
                while (Commands.TryTake(out _)) { }
            }

            public void Dispose()
            {
                // The slave is disposed first and the monitor last, so the monitor is still
                // connected while the other two shut down.
                Slave.Dispose();
                Master.Dispose();
                Monitor.Dispose();
            }
        }

        /// <summary>
        /// Heartbeats and guard replies share COB-ID 0x70A; excluding RTR frames drops the guard
        /// requests sent on that same id.
        /// </summary>
        private static bool Heartbeat(Frame f) => f.CobId == 0x700 + SlaveId && !f.Rtr;

        [Fact]
        public void MasterSendsNodeCommandsOnCobIdZero()
        {
            using (var bus = new Bus())
            {
                // With no node given, the command goes to node 0, which addresses all nodes; byte
                // 0 is the command and byte 1 the node.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.SetNodeState(NMTCommandedState.Operational));
                var f = bus.NextFrame(x => x.CobId == 0);
                Assert.NotNull(f);
                Assert.False(f.Rtr);
                Assert.Equal(new byte[] { 0x01, 0x00 }, f.Data);

                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.SetNodeState(NMTCommandedState.Stopped, SlaveId));
                f = bus.NextFrame(x => x.CobId == 0);
                Assert.Equal(new byte[] { 0x02, SlaveId }, f.Data);

                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.SetNodeState(NMTCommandedState.ResetCommunication, 0));
                f = bus.NextFrame(x => x.CobId == 0);
                Assert.Equal(new byte[] { 0x82, 0x00 }, f.Data);

                // 0x80 is out of the node-id range, so the call fails and, as the 200 ms wait
                // checks, nothing reaches the bus.
                Assert.Equal(CANOpenStatus.CANOPEN_ARG_ERROR, bus.Master.SetNodeState(NMTCommandedState.Reset, 0x80));
                Assert.Null(bus.NextFrame(x => x.CobId == 0, 200));
            }
        }

        [Fact]
        public void HeartbeatMonitoringReportsInitializationChangeTimeoutAndRecovery()
        {
            using (var bus = new Bus())
            {
                bus.Slave.NodeState = NMTNodeState.PreOperational;
                // The commanded state becomes the expected state that later heartbeats are
                // compared with.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.SetNodeState(NMTCommandedState.PreOperational, SlaveId));
                // 400 ms is the heartbeat timeout; node 0 is rejected because it is not a single
                // node.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.HeartbeatMonitorStart(SlaveId, 400));
                Assert.Equal(CANOpenStatus.CANOPEN_ARG_ERROR, bus.Master.HeartbeatMonitorStart(0, 400));

                // First heartbeat: Initialization, with the state it carried.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Slave.PeriodicHeartbeatMessages(true, 50));
                // The first heartbeat seen is reported as Initialization, carrying both the state
                // sent and the expected state.
                var e = bus.NextState();
                Assert.NotNull(e);
                Assert.Equal(NMTNodeStateChangeReason.Initialization, e.ChangeReason);
                Assert.Equal(SlaveId, e.NodeID);
                Assert.Equal(NMTNodeState.PreOperational, e.CurrentState);
                Assert.Equal(NMTNodeState.PreOperational, e.ExpectedState);

                // Heartbeats in the expected state raise nothing.
                Assert.Null(bus.NextState(300));
                // The master keeps the last state it saw, readable without waiting for an event.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.ReadNodeOperationalState(SlaveId, out NMTNodeState seen));
                Assert.Equal(NMTNodeState.PreOperational, seen);

                // A state other than the expected one: StateChange.
                bus.Slave.NodeState = NMTNodeState.Stopped;
                e = bus.NextState();
                Assert.NotNull(e);
                Assert.Equal(NMTNodeStateChangeReason.StateChange, e.ChangeReason);
                Assert.Equal(NMTNodeState.Stopped, e.CurrentState);
                Assert.Equal(NMTNodeState.PreOperational, e.ExpectedState);

                // Commanding that state makes it the expected one; the events stop.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.SetNodeState(NMTCommandedState.Stopped, SlaveId));
                // The pause lets the command take effect and any StateChange events raised before
                // it arrive, so they are flushed and the 300 ms check sees only new events.
                Thread.Sleep(100);
                while (bus.States.TryTake(out _)) { }
                Assert.Null(bus.NextState(300));

                // Heartbeats stop: Timeout, with the state now unknown.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Slave.PeriodicHeartbeatMessages(false, 0));
                // Timed from the stop; with a 400 ms timeout the event must land between 250 and
                // 1500 ms.
                var stoppedAt = Stopwatch.StartNew();
                e = bus.NextState();
                Assert.NotNull(e);
                Assert.Equal(NMTNodeStateChangeReason.Timeout, e.ChangeReason);
                // After a timeout the state is unknown, so both the event and the stored state
                // read Undefined.
                Assert.Equal(NMTNodeState.Undefined, e.CurrentState);
                Assert.InRange(stoppedAt.ElapsedMilliseconds, 250, 1500);
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.ReadNodeOperationalState(SlaveId, out seen));
                Assert.Equal(NMTNodeState.Undefined, seen);

                // They come back: TimeoutRecovery, then quiet again.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Slave.PeriodicHeartbeatMessages(true, 50));
                // Timeout events already queued before the heartbeats resumed may come first, so
                // the loop below skips them until the recovery appears.
                e = bus.NextState();
                Assert.NotNull(e);
                while (e.ChangeReason == NMTNodeStateChangeReason.Timeout) e = bus.NextState();
                Assert.Equal(NMTNodeStateChangeReason.TimeoutRecovery, e.ChangeReason);
                // Recovery carries the state in the heartbeat, Stopped since the earlier step,
                // with no StateChange because that is now the expected state.
                Assert.Equal(NMTNodeState.Stopped, e.CurrentState);
                Assert.Null(bus.NextState(300));

                // Monitoring stopped: silence raises nothing.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.HeartbeatMonitorStop(SlaveId));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Slave.PeriodicHeartbeatMessages(false, 0));
                // 800 ms is twice the 400 ms timeout, long enough for a Timeout to be raised if
                // monitoring were still running.
                Assert.Null(bus.NextState(800));
            }
        }

        [Fact]
        public void ANodeSilentFromTheStartIsReportedOnceWhenItAppears()
        {
            using (var bus = new Bus())
            {
                bus.Slave.NodeState = NMTNodeState.PreOperational;
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.SetNodeState(NMTCommandedState.PreOperational, SlaveId));
                // No heartbeat has been sent yet, so after 150 ms the master reports the node as
                // timed out.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.HeartbeatMonitorStart(SlaveId, 150));
                var e = bus.NextState();
                Assert.NotNull(e);
                Assert.Equal(NMTNodeStateChangeReason.Timeout, e.ChangeReason);

                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Slave.PeriodicHeartbeatMessages(true, 30));
                // Timeouts can repeat while the node is silent; they are skipped until the first
                // heartbeat, which must be reported as Initialization rather than TimeoutRecovery.
                do { e = bus.NextState(); } while (e != null && e.ChangeReason == NMTNodeStateChangeReason.Timeout);
                Assert.NotNull(e);
                Assert.Equal(NMTNodeStateChangeReason.Initialization, e.ChangeReason);
                // The node has been reported; its later heartbeats are not a second recovery.
                Assert.Null(bus.NextState(400));
            }
        }

        [Fact]
        public void SlaveSendsSingleAndPeriodicHeartbeats()
        {
            using (var bus = new Bus())
            {
                bus.Slave.NodeState = NMTNodeState.Operational;
                Assert.Equal(NMTNodeState.Operational, bus.Slave.NodeState);
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Slave.SendInstanceHeartbeatMessage());
                var f = bus.NextFrame(Heartbeat);
                Assert.NotNull(f);
                // The Operational state goes out as the single byte 0x05.
                Assert.Equal(new byte[] { 0x05 }, f.Data);

                bus.Slave.NodeState = NMTNodeState.PreOperational;
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Slave.PeriodicHeartbeatMessages(true, 50));
                // Starting the periodic heartbeat while it already runs is refused with an
                // internal-state error.
                Assert.Equal(CANOpenStatus.CANOPEN_INTERNAL_STATE_ERROR, bus.Slave.PeriodicHeartbeatMessages(true, 50));
                var beats = bus.FramesDuring(1000, Heartbeat);
                // A 50 ms period over 1000 ms gives about 20 beats; 12 to 25 allows for timer
                // jitter.
                Assert.InRange(beats.Count, 12, 25);
                Assert.All(beats, b => Assert.Equal(new byte[] { 0x7F }, b.Data));

                // The periodic heartbeat carries the state current at each beat.
                bus.Slave.NodeState = NMTNodeState.Stopped;
                // Each beat reads NodeState again, so within 500 ms a beat carrying 0x04 for
                // Stopped must appear.
                Assert.NotNull(bus.NextFrame(b => Heartbeat(b) && b.Data[0] == 0x04, 500));

                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Slave.PeriodicHeartbeatMessages(false, 0));
                // Beats already sent before the stop took effect are waited out and discarded, so
                // the 300 ms window sees only what comes after.
                Thread.Sleep(100);
                bus.Drain();
                Assert.Empty(bus.FramesDuring(300, Heartbeat));

                // It can be started again after a stop.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Slave.PeriodicHeartbeatMessages(true, 50));
                Assert.NotNull(bus.NextFrame(Heartbeat, 500));

                // A disconnect ends the periodic heartbeat.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Slave.CanHardwareDisconnect());
                Thread.Sleep(100);
                bus.Drain();
                Assert.Empty(bus.FramesDuring(300, Heartbeat));
            }
        }

        [Fact]
        public void SlaveReportsNmtCommandsForItselfAndForAll()
        {
            using (var bus = new Bus())
            {
                bus.Slave.NodeState = NMTNodeState.PreOperational;

                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.SetNodeState(NMTCommandedState.Operational, SlaveId));
                // The command addressed to this slave raises MessageReceived with the commanded
                // state.
                Assert.True(bus.Commands.TryTake(out var c, 2000));
                Assert.Equal(NMTCommandedState.Operational, c.State);
                // The slave reports the command; applying it (NodeState) is left to its owner.
                Assert.Equal(NMTNodeState.PreOperational, bus.Slave.NodeState);

                // A command for node 0x0B is addressed elsewhere and must not be reported within
                // 300 ms.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.SetNodeState(NMTCommandedState.Stopped, (byte)(SlaveId + 1)));
                Assert.False(bus.Commands.TryTake(out c, 300));

                // A command for all nodes is reported once; the second TryTake checks there is no
                // duplicate.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.SetNodeState(NMTCommandedState.ResetCommunication));
                Assert.True(bus.Commands.TryTake(out c, 2000));
                Assert.Equal(NMTCommandedState.ResetCommunication, c.State);
                Assert.False(bus.Commands.TryTake(out c, 300));
            }
        }

        private static byte GuardReply(Bus bus)
        {
            // The monitor sends the guard request itself: a remote frame on 0x70A with no data,
            // which the slave answers with one state byte.
            Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Monitor.CanWrite(0x700 + SlaveId, new byte[0], CANMessageType.RTR));
            var f = bus.NextFrame(Heartbeat);
            Assert.NotNull(f);
            Assert.Single(f.Data);
            return f.Data[0];
        }

        [Fact]
        public void SlaveAnswersGuardingWithItsStateAndAToggleBit()
        {
            using (var bus = new Bus())
            {
                bus.Slave.NodeState = NMTNodeState.Operational;
                // Replies alternate bit 7 as a toggle: 0x05 then 0x85 for Operational, and the
                // toggle keeps running across the change to PreOperational, giving 0x7F then 0xFF.
                Assert.Equal(0x05, GuardReply(bus));
                Assert.Equal(0x85, GuardReply(bus));
                bus.Slave.NodeState = NMTNodeState.PreOperational;
                Assert.Equal(0x7F, GuardReply(bus));
                Assert.Equal(0xFF, GuardReply(bus));

                // An RTR for another node is not answered.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Monitor.CanWrite(0x700 + SlaveId + 1, new byte[0], CANMessageType.RTR));
                // The request on 0x70B is for another node; no reply within 300 ms also means the
                // toggle did not advance.
                Assert.Null(bus.NextFrame(Heartbeat, 300));

                // CiA 301: the toggle bit starts again at 0 after a reset communication.
                Assert.Equal(0x7F, GuardReply(bus));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.SetNodeState(NMTCommandedState.ResetCommunication, SlaveId));
                // Waiting for the command frame ensures the reset is on the bus before the next
                // guard request.
                Assert.NotNull(bus.NextFrame(f => f.CobId == 0));
                Assert.Equal(0x7F, GuardReply(bus));
                Assert.Equal(0xFF, GuardReply(bus));
            }
        }

        [Fact]
        public void MasterGuardsANodeWithRemoteRequestsOnItsErrorControlId()
        {
            using (var bus = new Bus())
            {
                bus.Slave.NodeState = NMTNodeState.Operational;
                // Node 0 is refused; the node is then guarded with a 50 ms guard time and a life
                // time factor of 3.
                Assert.Equal(CANOpenStatus.CANOPEN_ARG_ERROR, bus.Master.NodeGuardingStart(0, 50, 3));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.NodeGuardingStart(SlaveId, 50, 3));

                // The request is a remote frame on 0x700 + node, and the slave answers it.
                var rtr = bus.NextFrame(f => f.Rtr);
                Assert.NotNull(rtr);
                Assert.Equal(0x700 + SlaveId, rtr.CobId);
                var reply = bus.NextFrame(Heartbeat);
                Assert.NotNull(reply);
                // Bit 7 is the toggle, which may be either value here, so only the state bits are
                // compared.
                Assert.Equal(0x05, reply.Data[0] & 0x7F);

                // The guarded node answers, so it never times out; the master knows its state.
                var frames = bus.FramesDuring(1000, f => f.CobId == 0x700 + SlaveId);
                // At 50 ms intervals about 20 requests fit in one second; the range allows for
                // jitter.
                Assert.InRange(frames.Count(f => f.Rtr), 10, 25);
                Assert.Null(bus.NextState(0));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.ReadNodeOperationalState(SlaveId, out NMTNodeState seen));
                Assert.Equal(NMTNodeState.Operational, seen);
                // Guarding sends only remote requests, so the slave must have reported no NMT
                // command.
                Assert.Empty(bus.Commands);

                // A node that stops answering times out after the life time factor of cycles.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Slave.CanHardwareDisconnect());
                var silent = Stopwatch.StartNew();
                var e = bus.NextState();
                Assert.NotNull(e);
                Assert.Equal(NMTNodeStateChangeReason.Timeout, e.ChangeReason);
                Assert.Equal(SlaveId, e.NodeID);
                Assert.InRange(silent.ElapsedMilliseconds, 100, 1000);

                // Guarding stopped: no more requests.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, bus.Master.NodeGuardingStop(SlaveId));
                // Requests already in flight are waited out and drained, so the 300 ms window must
                // hold no remote frames.
                Thread.Sleep(100);
                bus.Drain();
                Assert.Empty(bus.FramesDuring(300, f => f.Rtr));
            }
        }

        [Fact]
        public void MasterCanBeDisposedTwice()
        {
            var master = new NMTMaster();
            Assert.Equal(CANOpenStatus.CANOPEN_OK, master.CanHardwareConnect(Options(0)));
            master.Dispose();
            // A second Dispose must not throw.
            master.Dispose();
        }
    }
}
