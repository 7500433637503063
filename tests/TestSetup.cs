using Xunit;

// Tests share the console, the logger's per-assembly options and, later, the virtual CAN bus.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
