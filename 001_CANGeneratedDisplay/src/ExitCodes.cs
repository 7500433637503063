using System;

namespace CANGeneratedDisplay
{
    /// <summary>
    /// The program's exit codes; the form sets Environment.ExitCode to them.
    /// </summary>
    public enum ExitCodes
    {
        Success = 0,
        ApplicationArgumentsError = 1,
        ConnectionError = 2,
        SDOIndexReadError = 3,
        SDOParameterReadError = 4,
        SDOParameterWriteError = 5,
        VersionConflict = 6,
        ParameterTypeConflict = 7,
        ParameterValueTypeConflict = 8,
        ParameterValueInvalid = 9,
        ControlCreationException = 10,
        NMTConnectionLost = 11,
    }

    /// <summary>
    /// The kind of control a widget object describes (its attribute sub-index 0x01).
    /// </summary>
    public enum ControlType : byte
    {
        CheckBox = 1,
        EditBox = 2,
        PasswordBox = 3,
        Dropdown = 4,
        Button = 5,
        SubmitButton = 6,
        FactoryDefaultButton = 7,
        Frame = 8,
        PollEditBox = 9,
    }

    /// <summary>
    /// Behaviour options of a widget object (its attribute sub-index 0x05).
    /// </summary>
    [Flags]
    public enum BitmaskOptions : byte
    {
        None = 0,
        DisplayVerificationText = 0x01,
        DeviceReread = 0x02,
        ParameterReread = 0x04,
    }

    /// <summary>
    /// What a control or dialog asks the form or its panel to do.
    /// </summary>
    public enum RequestedAction
    {
        ExitApplication,
        StartCommunication,
        StopCommunication,
        CommitChanges,
        RecreateControls,
        RereadControlParameters,
        ResetToFactoryDefault,
        Validate,
    }
}
