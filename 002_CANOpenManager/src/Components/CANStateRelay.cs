#region Import declarations
using System;
#endregion

namespace CANOpenManager.Components
{
    /// <summary>
    /// Hardware-level singleton class for emitting CANOpen messages to any component that implements
    /// <see cref="EventHandler{MonitorMessageEventArgs}"/> message.
    /// </summary>
    internal sealed class CANStateRelay
    {
        #region Events
        /// <summary>
        /// Event to be invoke when carrying a raw CANOpen message.
        /// <seealso cref="EventHandler{MonitorMessageEventArgs}"/>
        /// </summary>
        public event EventHandler<MonitorMessageEventArgs> MessageReceived;
        #endregion

        #region Constructors
        /// <summary>
        /// The private constructor allows only the Instance singleton.
        /// </summary>
        private CANStateRelay()
        { }

        /// <summary>
        /// An empty static constructor keeps the type from being marked beforefieldinit.
        /// </summary>
        static CANStateRelay()
        { }
        #endregion

        #region Singleton
        private static CANStateRelay m_instance = null;

        /// <summary>
        /// Returns instance of singleton class
        /// </summary>
        public static CANStateRelay Instance {
            get {
                if(m_instance == null)
                {
                    m_instance = new CANStateRelay();
                }
                return m_instance;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Method defined to post message to event MessageReceived.  Posts string and emits under <see cref="MonitorMessageLevel.Normal"/>.
        /// </summary>
        /// <param name="sender">Object the message originated from</param>
        /// <param name="message">CANOpen message to post to event MessageReceived</param>
        public void AddMessage(object sender, string message)
        {
            // Every emitted message ends with a newline, so subscribers can append messages
            // straight into a text log. message must not be null.
            if(!message.EndsWith(Environment.NewLine))
            {
                message += Environment.NewLine;
            }

            // Subscribers run synchronously on the caller's thread, which can be the CAN reader
            // thread. Windows Forms handlers must marshal to the UI thread.
            MessageReceived?.Invoke(sender, new MonitorMessageEventArgs(message));
        }

        /// <summary>
        /// Method defined to post message to event MessageReceived.  Posts string and emits under <see cref="MonitorMessageLevel"/> provided in argument "level".
        /// </summary>
        /// <param name="sender">Object the message originated from</param>
        /// <param name="message">CANOpen message to post to event MessageReceived</param>
        /// <param name="level">Level the message should be emitted as.  Ranges from <see cref="MonitorMessageLevel.Normal"/> to <see cref="MonitorMessageLevel.Error"/></param>
        public void AddMessage(object sender, string message, MonitorMessageLevel level)
        {
            // The same newline rule applies as in the overload above.
            if (!message.EndsWith(Environment.NewLine))
            {
                message += Environment.NewLine;
            }

            MessageReceived?.Invoke(sender, new MonitorMessageEventArgs(message, level));
        }
        #endregion
    }
}
