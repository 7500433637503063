/*
 * Flags enumeration marking which CAN bit rates are available, one bit per rate, so any
 * combination fits in one byte and combines with bitwise OR.
 */
using CANOpenManager;
using System;

namespace CANOpenManager.Components
{
    [Flags]
    public enum BaudRateAvailability : byte
    {
        None            = 0,
        BaudRate_10     = 1,
        BaudRate_20     = 1 << 1,
        BaudRate_50     = 1 << 2,
        BaudRate_125    = 1 << 3,
        BaudRate_250    = 1 << 4,
        BaudRate_500    = 1 << 5,
        BaudRate_800    = 1 << 6,
        BaudRate_1000   = 1 << 7,
        /// <summary>
        /// All sets all eight bits, giving 0xFF.
        /// </summary>
        All             = BaudRate_10 | BaudRate_20 | BaudRate_50 | BaudRate_125 | BaudRate_250 | BaudRate_500 | BaudRate_800 | BaudRate_1000
    }
}
