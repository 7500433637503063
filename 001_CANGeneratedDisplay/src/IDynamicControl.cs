using System;

namespace CANGeneratedDisplay
{
    /// <summary>
    /// A control built from a widget object of the device.
    /// </summary>
    public interface IDynamicControl
    {
        event EventHandler<RequestedActionEventArgs> ActionRequested;

        ExitCodes Validate(out string result);

        ExitCodes CommitChanges();

        ExitCodes ResetToFactoryDefault();

        ExitCodes RereadControlParameters();
    }

    /// <summary>
    /// The panel that builds and hosts the controls of one layout version.
    /// </summary>
    public interface IDynamicPanel
    {
        ExitCodes Validate(out string result);

        ExitCodes CommitChanges();

        ExitCodes ResetToFactoryDefault();

        ExitCodes RereadControlParameters();

        ExitCodes RecreateControls();

        void StartPolling();

        void StopPolling();
    }
}
