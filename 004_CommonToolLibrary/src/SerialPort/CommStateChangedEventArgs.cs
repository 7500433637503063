/*
 * Event arguments that carry one CommEventMask value, set by the constructor and exposed read-only
 * through EventValues.
 */
using System;

namespace CommonToolLibrary.SerialPort
{
    public class CommStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Assigned only in the constructor; no setter exists.
        /// </summary>
        private NativeMethodsInterface.CommEventMask m_subscribedEventValues;

        public CommStateChangedEventArgs(NativeMethodsInterface.CommEventMask eventValues)
        {
            m_subscribedEventValues = eventValues;
        }

        public NativeMethodsInterface.CommEventMask EventValues
        {
            get
            {
                return m_subscribedEventValues;
            }
        }
    }
}
