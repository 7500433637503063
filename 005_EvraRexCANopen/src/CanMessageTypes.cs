namespace EvraRex.CANopen {
  /// <summary>
  /// This class defines the two flags in CanMessages: CAN_MSG_EXT_FLAG, CAN_MSG_RTR_FLAG.
  /// The flags may be combined using bitwise operators (such as CAN_MSG_EXT_FLAG | CAN_MSG_RTR_FLAG).
  /// </summary>
  public class CanMessageTypes
  {
    /// <summary>
    /// Bit values, so a flags word may carry both; the combination of the two gives 3.
    /// </summary>
    public static uint CAN_MSG_RTR_FLAG = 1;
    public static uint CAN_MSG_EXT_FLAG = 2;
  }
}
