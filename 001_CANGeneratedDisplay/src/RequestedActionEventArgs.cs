/*
 * Carries a requested action and optional parameters with an event, plus a writable Result for
 * returning a value. Action and parameters are fixed at construction; Result starts null.
 */
using System;

namespace CANGeneratedDisplay
{
    public class RequestedActionEventArgs : EventArgs
    {
        private RequestedAction m_action;
        private Object m_parameters;
        private Object m_result;

        /// <summary>
        /// Parameters defaults to null, so an action with no arguments needs only the action.
        /// </summary>
        public RequestedActionEventArgs(RequestedAction action, Object parameters = null)
        {
            m_action = action;
            m_parameters = parameters;
        }

        public RequestedAction Action
        {
            get
            {
                return m_action;
            }
        }

        public Object Parameters
        {
            get
            {
                return m_parameters;
            }
        }

        /// <summary>
        /// The only member that can change after construction, and it stays null until something
        /// assigns it.
        /// </summary>
        public Object Result
        {
            get
            {
                return m_result;
            }
            set
            {
                m_result = value;
            }
        }
    }
}
