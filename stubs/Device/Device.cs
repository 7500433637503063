// Stand-in for the CANopen device that CANGeneratedDisplay talks to: a console program built on
// 002's SDOServer and NMTSlave. It loads an EDS file and serves it as one node on a channel of the
// virtual CAN bus, follows the NMT commands sent to it, and sends its heartbeat at the 0x1017
// period until it is stopped.
using System;
using System.IO;
using System.Threading;
using CANOpenManager;
using CANOpenManager.Components;
using CommonToolLibrary.CommandLineParser;

namespace Device
{
    [ApplicationDescription(Title = "Device", Description = "Serves an EDS file as a CANopen node on the virtual CAN bus.")]
    public class DeviceArguments : ArgumentDefinitionBase
    {
        public DeviceArguments()
        {
            Bitrate = BitRate.Rate_250KB;
            CANAdapter = CANAdapter.PCAN;
        }

        [Argument(ShortName = "e", LongName = "eds", Description = "EDS file to serve", Required = true)]
        public string Eds { get; set; }

        [Argument(ShortName = "n", LongName = "node", Description = "Node ID", Required = true)]
        public byte Node { get; set; }

        [Argument(ShortName = "c", LongName = "channel", Description = "CAN channel", Required = true)]
        public byte Channel { get; set; }

        [Argument(ShortName = "b", LongName = "bitrate", Description = "Bitrate", Required = false)]
        public BitRate Bitrate { get; set; }

        [Argument(ShortName = "d", LongName = "device", Description = "CAN adapter", Required = false)]
        public CANAdapter CANAdapter { get; set; }
    }

    /// <summary>
    /// One simulated node: its object dictionary, SDO server and NMT slave.
    /// </summary>
    public sealed class SimulatedDevice : IDisposable
    {
        private const ushort WIDGETS_INDEX = 0x5001;
        private const byte PASSWORD_RESET_SUB_INDEX = 0x03;
        private const byte CONTROL_TYPE_SUB_INDEX = 0x01;
        private const byte DEFAULT_VALUE_SUB_INDEX = 0x08;
        private const byte VALUE_SUB_INDEX = 0x0D;
        private const byte PASSWORD_BOX = 3;
        private const byte BUTTON = 5;
        private const byte ACTION_DONE = 3;
        private const int ACTION_TIME = 500;

        private readonly string m_edsFile;
        private readonly ConnectionOptions m_options;
        private ObjectDictionary m_objectDictionary;
        private SDOServer m_sdoServer;
        private NMTSlave m_nmtSlave;
        private Timer m_actionTimer;

        public SimulatedDevice(string edsFile, byte node, byte channel, BitRate bitrate, CANAdapter adapter = CANAdapter.PCAN)
        {
            m_edsFile = edsFile;
            m_objectDictionary = LoadDictionary(edsFile);
            m_options = new ConnectionOptions(channel, bitrate, node, node, node, node, node, adapter, m_objectDictionary);
        }

        public ObjectDictionary ObjectDictionary => m_objectDictionary;

        public NMTNodeState State => m_nmtSlave?.NodeState ?? NMTNodeState.Undefined;

        /// <summary>
        /// The last NMT command addressed to this node.
        /// </summary>
        public NMTCommandedState? LastCommand { get; private set; }

        /// <summary>
        /// Joins the bus: sends the boot-up message, enters PreOperational and starts the
        /// heartbeat.
        /// </summary>
        public CANOpenStatus Start()
        {
            m_sdoServer = new SDOServer();
            m_nmtSlave = new NMTSlave();
            m_sdoServer.WriteRequested += SdoServer_WriteRequested;
            m_nmtSlave.MessageReceived += NmtSlave_MessageReceived;
            CANOpenStatus status = m_sdoServer.CanHardwareConnect(m_options);
            if (status == CANOpenStatus.CANOPEN_OK)
            {
                status = m_nmtSlave.CanHardwareConnect(m_options);
            }
            if (status != CANOpenStatus.CANOPEN_OK)
            {
                Stop();
                return status;
            }
            Boot();
            return status;
        }

        /// <summary>
        /// Leaves the bus; the heartbeat stops.
        /// </summary>
        public void Stop()
        {
            m_nmtSlave?.Dispose();
            m_sdoServer?.Dispose();
            m_nmtSlave = null;
            m_sdoServer = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private static ObjectDictionary LoadDictionary(string edsFile)
        {
            ObjectDictionary objectDictionary = new ObjectDictionary();
            using (FileStream stream = File.OpenRead(edsFile))
            {
                if (!objectDictionary.Load(ODFileType.EDS, stream))
                {
                    throw new InvalidDataException(string.Format("Unable to load {0}", edsFile));
                }
            }
            return objectDictionary;
        }

        private void Boot()
        {
            m_nmtSlave.PeriodicHeartbeatMessages(false, 0);
            m_nmtSlave.NodeState = NMTNodeState.BootUp;
            m_nmtSlave.SendInstanceHeartbeatMessage();
            m_nmtSlave.NodeState = NMTNodeState.PreOperational;
            m_objectDictionary.RetrieveEntry(0x1017, 0).Serialize(out byte[] period);
            uint interval = 0;
            for (int i = period.Length - 1; i >= 0; i--)
            {
                interval = (interval << 8) | period[i];
            }
            if (interval > 0)
            {
                m_nmtSlave.PeriodicHeartbeatMessages(true, interval);
            }
        }

        private void NmtSlave_MessageReceived(object sender, NMTLocalStateChangeMessageEventArgs e)
        {
            LastCommand = e.State;
            switch (e.State)
            {
                case NMTCommandedState.Operational:
                    m_nmtSlave.NodeState = NMTNodeState.Operational;
                    break;
                case NMTCommandedState.Stopped:
                    m_nmtSlave.NodeState = NMTNodeState.Stopped;
                    break;
                case NMTCommandedState.PreOperational:
                    m_nmtSlave.NodeState = NMTNodeState.PreOperational;
                    break;
                case NMTCommandedState.Reset:
                    // A node reset restores the values of the EDS file.
                    using (FileStream stream = File.OpenRead(m_edsFile))
                    {
                        m_objectDictionary.Clear();
                        m_objectDictionary.Load(ODFileType.EDS, stream);
                    }
                    Boot();
                    break;
                case NMTCommandedState.ResetCommunication:
                    Boot();
                    break;
            }
        }

        /// <summary>
        /// Writing true to 0x5001:03 resets every password box to its default value. Writing a
        /// button's value starts its action, which runs for ACTION_TIME ms and then leaves the
        /// value at ACTION_DONE. Every write then goes on to the dictionary.
        /// </summary>
        private void SdoServer_WriteRequested(object sender, SDOServerWriteRequestedEventArgs e)
        {
            if (e.Index > WIDGETS_INDEX && e.SubIndex == VALUE_SUB_INDEX
                && m_objectDictionary.RetrieveEntry(e.Index, CONTROL_TYPE_SUB_INDEX)?.Serialize(out byte[] control) == CANOpenStatus.CANOPEN_OK && control[0] == BUTTON)
            {
                byte[] done = new byte[e.Data.Length];
                done[0] = ACTION_DONE;
                SDOSubElement value = m_objectDictionary.RetrieveEntry(e.Index, VALUE_SUB_INDEX);
                m_actionTimer = new Timer(state => value.Deserialize(done), null, ACTION_TIME, Timeout.Infinite);
                return;
            }
            if (e.Index != WIDGETS_INDEX || e.SubIndex != PASSWORD_RESET_SUB_INDEX || e.Data.Length == 0 || e.Data[0] == 0)
            {
                return;
            }
            foreach (ushort index in m_objectDictionary.Keys)
            {
                if (index > WIDGETS_INDEX && m_objectDictionary.ContainsKey(index, VALUE_SUB_INDEX)
                    && m_objectDictionary.RetrieveEntry(index, CONTROL_TYPE_SUB_INDEX)?.Serialize(out byte[] type) == CANOpenStatus.CANOPEN_OK && type[0] == PASSWORD_BOX
                    && m_objectDictionary.RetrieveEntry(index, DEFAULT_VALUE_SUB_INDEX).Serialize(out byte[] value) == CANOpenStatus.CANOPEN_OK)
                {
                    m_objectDictionary.RetrieveEntry(index, VALUE_SUB_INDEX).Deserialize(value);
                }
            }
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            DeviceArguments arguments = CommandLineManager.GetCommandLineArguments<DeviceArguments>(args, Console.Out);
            if (!arguments.IsValid)
            {
                return 1;
            }
            using (SimulatedDevice device = new SimulatedDevice(arguments.Eds, arguments.Node, arguments.Channel, arguments.Bitrate, arguments.CANAdapter))
            {
                CANOpenStatus status = device.Start();
                if (status != CANOpenStatus.CANOPEN_OK)
                {
                    Console.Error.WriteLine("Unable to join channel {0}: {1}", arguments.Channel, status);
                    return 2;
                }
                Console.WriteLine("Node {0} serving {1} on channel {2} at {3}. Ctrl+C stops it.", arguments.Node, arguments.Eds, arguments.Channel, arguments.Bitrate);
                ManualResetEvent stopped = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
                stopped.WaitOne();
            }
            return 0;
        }
    }
}
