using CANOpenManager.Components;
using System.Windows.Forms;

namespace CANGeneratedDisplay
{
    /// <summary>
    /// The panel of layout version 1.0: the version 3.0 panel with the version 1.0 controls, no
    /// store command and no polling.
    /// </summary>
    public class CANGeneratedDisplayPanel_v10 : CANGeneratedDisplayPanel_v30
    {
        public CANGeneratedDisplayPanel_v10(SDOClient client) : this(client, false)
        {
        }

        protected CANGeneratedDisplayPanel_v10(SDOClient client, bool sendStoreCommand) : base(client, sendStoreCommand, 0)
        {
        }

        protected override IDynamicParameters CreateParameters(SDOClient client, ushort index)
        {
            return new DynamicParameters_v10(client, index);
        }
    }

    /// <summary>
    /// The panel of layout version 2.0: version 1.0 with the store command of the usability flag.
    /// </summary>
    public class CANGeneratedDisplayPanel_v20 : CANGeneratedDisplayPanel_v10
    {
        public CANGeneratedDisplayPanel_v20(SDOClient client, bool sendStoreCommand) : base(client, sendStoreCommand)
        {
        }
    }

    /// <summary>
    /// The attributes of a version 1.0 and 2.0 widget: the version 1.0 button, and no poll edit
    /// box.
    /// </summary>
    public class DynamicParameters_v10 : DynamicParameters_v30
    {
        public DynamicParameters_v10(SDOClient client, ushort index) : base(client, index)
        {
        }

        public override Control CreateControl()
        {
            switch (ControlType)
            {
                case ControlType.Button:
                    return new DynamicControl_Button_v10(this);
                case ControlType.PollEditBox:
                    return null;
                default:
                    return base.CreateControl();
            }
        }
    }
}
