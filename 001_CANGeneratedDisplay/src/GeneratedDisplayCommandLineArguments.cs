using System;
using CommonToolLibrary.CommandLineParser;
using CANOpenManager;

namespace CANGeneratedDisplay
{
    #region GeneratedDisplayCommandLineArguments

    /// <summary>
    /// The parser reads this attribute and its Title and Description to describe the tool.
    /// </summary>
    [ApplicationDescriptionAttribute(Title = "CAN Generated Display", Description = "Dynamically generates control interface based on attributes found in servers object dictionary.")]
    public class GeneratedDisplayCommandLineArguments : ArgumentDefinitionBase
    {
        /// <summary>
        /// CANAdapter is the only optional argument, so it is given a value here before parsing;
        /// Kvaser is used whenever --device is left out.
        /// </summary>
        public GeneratedDisplayCommandLineArguments()
        {
            // The type name is written out in full because the property has the same name as its
            // enum type, which would make a bare CANAdapter ambiguous.
            CANAdapter = CANOpenManager.CANAdapter.Kvaser;
        }

        #region Properties


        /// <summary>
        /// Display name of application form
        /// </summary>
        [ArgumentAttribute(
           ShortName = "n",
           LongName = "name",
           Description = "Display name of application form",
           Required = true)]
        public String DisplayName { get; set; }

        /// <summary>
        /// USB port to connect to (device ID). Zero being first device plugged in
        /// </summary>
        [ArgumentAttribute(
           ShortName = "c",
           LongName = "channel",
           Description = "USB port to connect to (device ID). Zero being first device plugged in",
           Required = true)]
        public Byte Channel { get; set; }

        /// <summary>
        /// Send/Receive rate of connection. Must match with connected devices
        /// </summary>
        [ArgumentAttribute(
           ShortName = "b",
           LongName = "bitrate",
           Description = "Send/Receive rate of connection. Must match with connected devices",
           Required = true)]
        public BitRate Bitrate { get; set; }

        /// <summary>
        /// ID of remote node
        /// </summary>
        [ArgumentAttribute(
           ShortName = "r",
           LongName = "remoteNode",
           Description = "ID of remote node",
           Required = true)]
        public Byte RemoteNode { get; set; }

        /// <summary>
        /// CAN device used to communicate with remote node
        /// </summary>
        [ArgumentAttribute(
           ShortName = "d",
           LongName = "device",
           Description = "CAN device used to communicate with remote node",
           Required = false)]
        public CANAdapter CANAdapter { get; set; }
        #endregion
    }

    #endregion
}
