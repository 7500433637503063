namespace CommonToolLibrary.SerialPort
{
    /// <summary>
    /// The queue state of a port: status flags, bytes waiting in and out, and the driver's queue
    /// sizes.
    /// </summary>
    public struct QueueStatus
    {
        public QueueStatus(uint flags, uint inQueue, uint outQueue, uint inQueueSize, uint outQueueSize)
        {
            Flags = flags;
            InQueue = inQueue;
            OutQueue = outQueue;
            InQueueSize = inQueueSize;
            OutQueueSize = outQueueSize;
        }

        public uint Flags { get; }
        public uint InQueue { get; }
        public uint OutQueue { get; }
        public uint InQueueSize { get; }
        public uint OutQueueSize { get; }
    }
}
