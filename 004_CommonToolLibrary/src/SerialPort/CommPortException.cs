/*
 * Serial port exception, built from a message or by wrapping another exception.
 */
using System;

namespace CommonToolLibrary.SerialPort
{
    public class CommPortException : ApplicationException
    {
        public CommPortException(string desc)
            : base(desc)
        {
        }

        /// <summary>
        /// The wrapping form always uses the fixed "Receive Thread Exception" message.
        /// </summary>
        public CommPortException(Exception e)
            : base("Receive Thread Exception", e)
        {
        }
    }
}
