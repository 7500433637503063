/*
 * Checks the CANopen service components end to end: SYNC and TIME producers against their
 * receivers, the EMCY client against the server, and the raw-frame CANMonitor. Each test wires its
 * components to one channel with Connect and Channel2, imported from PdoTests. It collects events
 * into a BlockingCollection from the handlers and takes them one by one with Next. Raw frames
 * written through CANMonitor.CanWrite let a test feed frames the components themselves do not
 * produce, such as a short EMCY.
 */
using System;
using System.Collections.Concurrent;
using CANOpenManager;
using CANOpenManager.Components;
using Xunit;
using static Tests.PdoTests;

namespace Tests
{
    public class ServicesTests
    {
        [Fact]
        public void SyncIsProducedPeriodicallyWithTheOptionalCounter()
        {
            using (var producer = new SyncProducer())
            using (var receiver = new SyncReceiver())
            {
                Connect(Channel2(), producer, receiver);
                var got = new BlockingCollection<SyncMessageEventArgs>();
                receiver.MessageReceived += (s, e) => got.Add(e);

                // TimeSpan sets the production period, and turning PeriodicTransmission on starts
                // it.
                producer.TimeSpan = 10;
                producer.PeriodicTransmission = true;
                // Without the optional counter, a SYNC arrives with eight zero data bytes.
                Assert.Equal(new byte[8], Next(got).Data);
                producer.OptionalCounter = true;
                byte counter;
                // Messages already on their way when the counter was switched on still carry 0, so
                // they are skipped until the first counted one arrives.
                while ((counter = Next(got).Data[0]) == 0) { }
                // The counter starts at 1 and rises by one each period.
                Assert.Equal(1, counter);
                Assert.Equal(2, Next(got).Data[0]);
                producer.PeriodicTransmission = false;
            }
        }

        [Fact]
        public void TimeOfDayIsProducedAndReceived()
        {
            using (var producer = new TimeProducer())
            using (var receiver = new TimeReceiver())
            {
                Connect(Channel2(), producer, receiver);
                var got = new BlockingCollection<TimeMessageEventArgs>();
                receiver.MessageReceived += (s, e) => got.Add(e);

                producer.TimeSpan = 10;
                producer.PeriodicTransmission = true;
                // The received time of day must lie within two seconds of the local clock,
                // allowing for the period and delivery.
                Assert.InRange((Next(got).TimeOfDay - DateTime.Now).TotalSeconds, -2, 2);
            }
        }

        [Fact]
        public void EmergenciesAreSentAndReceivedShortOnesToo()
        {
            using (var client = new EmcyClient())
            using (var server = new EmcyServer())
            using (var monitor = new CANMonitor())
            {
                Connect(Channel2(), client, server, monitor);
                var got = new BlockingCollection<EmcyMessageEventArgs>();
                server.MessageReceived += (s, e) => got.Add(e);

                // The manufacturer-specific field holds at most five bytes: eight data bytes, less
                // two for the error code and one for the register. Six bytes are therefore refused
                // with CANOPEN_APP_BUF_OUT_OF_RANGE.
                Assert.Equal(CANOpenStatus.CANOPEN_APP_BUF_OUT_OF_RANGE, client.SendEmcyMessage(EMCYErrorCodes.GenericError, EMCYErrorRegistry.Generic, new byte[6]));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, client.SendEmcyMessage(EMCYErrorCodes.Temperature_Generic, EMCYErrorRegistry.Temperature, new byte[] { 1, 2 }));
                var e1 = Next(got);
                // The server reports the client's node ID as 7.
                Assert.Equal((7, EMCYErrorCodes.Temperature_Generic, EMCYErrorRegistry.Temperature), (e1.NodeID, e1.ErrorCode, e1.ErrorRegister));
                // The two given bytes are padded with zeros to five.
                Assert.Equal(new byte[] { 1, 2, 0, 0, 0 }, e1.ManufacturerSpecificErrorField);

                // COB-ID 0x83 is the EMCY of node 3 (0x80 + 3). Bytes 0x00 0x10 give error code
                // 0x1000 little-endian, and 0x01 is the register. The frame is only three bytes
                // long.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, monitor.CanWrite(0x83, new byte[] { 0x00, 0x10, 0x01 }, CANMessageType.Standard));
                var e2 = Next(got);
                Assert.Equal((3, EMCYErrorCodes.GenericError, EMCYErrorRegistry.Generic), (e2.NodeID, e2.ErrorCode, e2.ErrorRegister));
                // The manufacturer bytes missing from the short frame come out as five zeros.
                Assert.Equal(new byte[5], e2.ManufacturerSpecificErrorField);
            }
        }

        [Fact]
        public void TheMonitorSeesRawFramesAndStackMessagesUntilDisposed()
        {
            var frames = new BlockingCollection<RawCanMessageEventArgs>();
            var infos = new BlockingCollection<string>();
            using (var monitor = new CANMonitor())
            {
                monitor.CANMessageReceived += (s, e) => frames.Add(e);
                monitor.InfoMessageReceived += (s, e) => infos.Add(e.Message);
                Connect(Channel2(), monitor);
                // The monitor reports its connection as an info message, which must arrive before
                // frames are checked.
                Assert.Contains("Successfully connected CANMonitor", Next(infos));

                // A classic CAN frame carries at most eight data bytes, so nine are refused.
                Assert.Equal(CANOpenStatus.CANOPEN_APP_BUF_OUT_OF_RANGE, monitor.CanWrite(0x123, new byte[9], CANMessageType.Standard));
                Assert.Equal(CANOpenStatus.CANOPEN_OK, monitor.CanWrite(0x18A, new byte[] { 1, 2, 3 }, CANMessageType.Standard));
                var frame = Next(frames);
                // COB-ID 0x18A splits into function code PDO1_Tx (0x180) and node 0x0A.
                Assert.Equal((0x0A, FunctionCode.PDO1_Tx, CANMessageType.Standard), (frame.NodeID, frame.FunctionCode, frame.Flags));
                Assert.Equal(new byte[] { 1, 2, 3 }, frame.Data);
            }
            // Drops info messages still queued, so only those raised after disposal count.
            while (infos.TryTake(out _)) { }
            using (var receiver = new SyncReceiver())
                Connect(Channel2(), receiver);
            // The disposed monitor's handler no longer receives info messages when another
            // component connects.
            Assert.Empty(infos);
        }
    }
}
