using System.Security;

///
/// Definitions of can adapters to use
///
namespace EvraRex.CANopen
{
    /// <summary>
    /// Numbering starts at 1 and continues in order; inserting or reordering members changes the
    /// native adapter selected.
    /// </summary>
    public enum CanAdapter
    {
        /// EMS Dr. Thiele
        canAdapter_EMS = 1,
        /// IXXAT
        canAdapter_IXXAT,
        /// KVASER
        canAdapter_KVASER,
        /// CAN232
        canAdapter_CAN232,
        /// CANUSB
        canAdapter_CANUSB,
        /// CASTOR
        canAdapter_CASTOR,
        /// PCAN
        canAdapter_PCAN,
        /// TinyCAN
        canAdapter_TINYCAN,
        /// Zanthic
        canAdapter_ZANTHIC
    };
}
