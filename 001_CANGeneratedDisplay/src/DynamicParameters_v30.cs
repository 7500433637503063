using CANOpenManager.Components;
using CommonToolLibrary.Loggers;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CANGeneratedDisplay
{
    /// <summary>
    /// Class DynamicParameters_v30. This is the version 3.0 presentation of the Model (Interface Version).
    /// </summary>
    public class DynamicParameters_v30 : IDynamicParameters
    {
        /// <summary>
        /// Controls the lookup.
        /// </summary>
        private static Dictionary<ControlType, Type> m_controlsLookup = new Dictionary<ControlType, Type>()
        {
            { ControlType.CheckBox, typeof(DynamicControl_CheckBox_v10) },
            { ControlType.EditBox, typeof(DynamicControl_EditBox_v10) },
            { ControlType.PasswordBox, typeof(DynamicControl_PasswordBox_v10) },
            { ControlType.Dropdown, typeof(DynamicControl_Dropdown_v10) },
            { ControlType.Button, typeof(DynamicControl_Button_v30) },
            { ControlType.SubmitButton, typeof(DynamicControl_SubmitButton_v10) },
            { ControlType.FactoryDefaultButton, typeof(DynamicControl_ResetToDefaultButton_v10) },
            { ControlType.Frame, typeof(DynamicControl_Frame_v10) },
            { ControlType.PollEditBox, typeof(DynamicControl_PollEditBox_v30) },
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="DynamicParameters_v30" /> class.
        /// </summary>
        /// <param name="client">The interface manager client. Required by the control itself.</param>
        /// <param name="index">The object index.</param>
        public DynamicParameters_v30(SDOClient client, ushort index) :
            base(client, index)
        {

        }

        /// <summary>
        /// Creates a control EXACTLY defined by this parameters class. Any errors creating
        /// a valid object will be raised to the caller.
        /// </summary>
        /// <returns>A valid interface object.</returns>
        public override Control CreateControl()
        {
            // Assigned only on the successful creation path; every other path returns null.
            Control temporaryControl;

            // Unlisted control types are logged and yield null rather than throwing.
            if (m_controlsLookup.ContainsKey(ControlType))
            {
                try
                {
                    // Each mapped type is constructed with this parameters object as its only
                    // argument, so every listed control needs a constructor taking it.
                    temporaryControl = (Control)Activator.CreateInstance(m_controlsLookup[ControlType], this);
                }
                catch (Exception exc)
                {
                    // Construction failures are logged with the control type and exception, and
                    // the caller gets null instead of the exception.
                    EventLogger.Add(string.Format("Exception caught during creation of dynamic control visuals. Control Type = ({0}), Exception = ({1})", ControlType, exc), MsgType.Error, ExitCodes.ControlCreationException, nameof(CreateControl), @"C:\Work\devuser\BitBucket\cangenerateddisplays\CANGeneratedDisplayForm\GUI\Interfaces\v3.0\DynamicParameters_v30.cs");
                    return null;
                }
            }
            else
            {
                EventLogger.Add(string.Format("Unable to create control from provided type. Control Type = ({0}))", ControlType), MsgType.Error, ExitCodes.ControlCreationException, nameof(CreateControl), @"C:\Work\devuser\BitBucket\cangenerateddisplays\CANGeneratedDisplayForm\GUI\Interfaces\v3.0\DynamicParameters_v30.cs");
                return null;
            }

            // Callers must handle null, since both failure paths above return it.
            return temporaryControl;
        }
    }
}
