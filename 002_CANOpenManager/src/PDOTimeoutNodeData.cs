/*
 * Holds the bookkeeping for one watched PDO: the node and function code it belongs to, its cycle
 * time and the System.Threading.Timer tied to it. The class starts no timer and checks nothing
 * itself; callers read and change the two flags and the timer reference through the settable
 * properties.
 */
using System.Threading;

using CommonToolLibrary;

using CANOpenManager.Components;

namespace CANOpenManager
{
    internal class PDOTimeoutNodeData
    {
        public PDOTimeoutNodeData(byte nodeID, FunctionCode code, uint cycleTime, Timer timer)
        {
            m_nodeID = nodeID;
            m_functionCode = code;
            m_cycleTime = cycleTime;
            m_timer = timer;
        }

        #region Public Properties

        /// <summary>
        /// Starts true from its field initializer and changes only when a caller assigns it.
        /// </summary>
        public bool FirstReceive
        {
            get { return m_firstReceive; }
            set { m_firstReceive = value; }
        }

        /// <summary>
        /// Also starts true, so a newly built entry counts as active without a separate call.
        /// </summary>
        public bool Active
        {
            get { return m_active; }
            set { m_active = value; }
        }

        public byte NodeID
        {
            get { return m_nodeID; }
            set { m_nodeID = value; }
        }

        public FunctionCode FunctionCode
        {
            get { return m_functionCode; }
            set { m_functionCode = value; }
        }

        public uint CycleTime
        {
            get { return m_cycleTime; }
            set { m_cycleTime = value; }
        }

        /// <summary>
        /// Settable like every other property, so the entry holds whichever Timer reference was
        /// assigned last, not necessarily the one passed to the constructor.
        /// </summary>
        public Timer TimerObject
        {
            get { return m_timer; }
            set { m_timer = value; }
        }

        #endregion
        #region Private Fields

        private bool m_firstReceive = true;
        private bool m_active = true;
        private byte m_nodeID;
        private FunctionCode m_functionCode;
        private uint m_cycleTime;
        private Timer m_timer;
        #endregion
    }
}
