using System;
using System.Runtime.CompilerServices;


///
/// Definitions of callback delegates
///
namespace EvraRex.CANopen
{
    /// \brief Signature of receive callback.
    ///
    /// \code
    ///   CanOpenStatus rec_message(void *obj, uint32_t id, uint8_t* data, uint8_t dlc, uint32_t flags);
    /// \endcode
    public delegate CanOpenStatus CanReceiveDelegate(Object obj, UInt32 id, Byte[] data, Byte dlc, UInt32 flags);

    /// \brief Signature of an emergency (EMCY) callback function.
    /// An EMCY error have record of error codes
    /// The CANopen datalink layer will provide all details about the error codes as low
    /// level as possible, the CANopen layer(s) mainly making sure this message gets passed
    /// to the application layer.
    ///
    /// \param obj  Pointer to instance of the class called back, the one registering the
    /// callback (with e.g. registerEMCYCallback) provides this pointer.
    /// \param nodeId Node ID which has sent out this emergency.
    /// \param emcyErrorCode Error code, has to do with an MSB (Most Significant Byte) and LSB (Least Significant Byte).
    /// Error code is the combination of these two byte pairs. Combined they describe the error.
    /// \param errorRegister The error register is optional, might be 0 or not 0, and might be a 7bit field
    /// if you want just to check if some error is present. It might also be identical to the error register
    /// which the node is supposed to update in an EDS or DCF file.
    /// \param manufacturerSpecificErrorField Bytes to describe the error, string descriptions, additional error codes,
    /// internal states, device manufacturer or otherwise.
    /// \return Status. If things went well, \ref CanOpenStatus "CANOPEN_OK" is what one should hope for.
    public delegate CanOpenStatus EmcyServerDelegate(Object obj, Byte nodeId, UInt16 emcyErrorCode, Byte errorRegister, Byte[] manufacturerSpecificErrorField);

    /// \brief PDO receive callback function
    ///
    /// \code
    /// CanOpenStatus receive_pdo(void *obj, uint32_t id, uint8_t* data, uint8_t len);
    /// \endcode
    public delegate CanOpenStatus ReceivePdoDelegate(Object obj, UInt32 id, Byte[] data, Byte len);


    ///\brief Callback for returning Asynchronous SDO read results
    ///This callback is executed by CanOpen::task.
    ///\param node_id Remote node ID
    ///\param object_index Object identifier
    ///\param sub_index Object sub identifier
    ///\param data Pointer to data buffer
    ///\param valid Bytes to valid from pointer to data buffer
    ///\param status Result of the SDO read operation. On success \ref CanOpenStatus "CANOPEN_OK"
    ///\param canopenErrorCode SDO Abort Code if applicable otherwise zero.
    public delegate void CliReadResultDelegate(Object obj, CanOpenStatus status, Byte node_id, UInt16 object_index, Byte sub_index, Byte[] data, UInt32 valid, UInt32 canopenErrorCode);

    ///\brief Callback for returning Asynchronous SDO write results
    ///\param node_id Remote node ID
    ///\param object_index Object identifier
	///\param sub_index Object sub identifier
	///\param status Result of the SDO write operation. On success \ref CanOpenStatus "CANOPEN_OK"
	///\param canopenErrorCode SDO Abort Code if applicable otherwise zero.
    public delegate void CliWriteResultDelegate(Object obj, CanOpenStatus status, Byte node_id, UInt16 object_index, Byte sub_index, UInt32 canopenErrorCode);

    /// \brief SDO service server get attribute function
    ///
    /// \code
    /// CanOpenStatus get_attribute(void *obj, uint8_t node_id, uint16_t object_index, uint8_t sub_index, uint16_t &flags);
    /// \endcode
    public delegate CanOpenStatus SrvGetAttrDelegate(Object obj, UInt16 object_index, Byte sub_index, out UInt16 flags);

    /// \brief SDO service server read function
    ///
    /// \code
    ///  CanOpenStatus read(void *obj, uint8_t node_id, uint16_t object_index, uint8_t sub_index, uint8_t* data, uint32_t &valid, uint32_t &canopenErrorCode);
    /// \endcode
    public delegate CanOpenStatus SrvReadDelegate(Object obj, UInt16 object_index, Byte sub_index, Byte[] data, out UInt32 valid, out UInt32 canopenErrorCode);

    /// \brief SDO service server write function
    ///
    /// \code
    /// CanOpenStatus write(void *obj, uint8_t node_id, uint16_t object_index, uint8_t sub_index, uint8_t* data, uint32_t valid, uint32_t &canopenErrorCode);
    /// \endcode
    public delegate CanOpenStatus SrvWriteDelegate(Object obj, UInt16 object_index, Byte sub_index, Byte[] data, UInt32 valid, out UInt32 canopenErrorCode);

    /// \brief Signature of an SYNC callback function
    ///
    /// \code
    /// CanOpenStatus receive_sync(void *obj);
    /// \endcode
    public delegate CanOpenStatus SyncServerDelegate(Object obj);

/// \brief Node operational state callback function.
/// \note When the node state changes, this function will be called. The user will then act upon the new state.
/// \addtogroup NMT NMT master
/// \{
/// \anchor NodeOperationalCallback
///    Use NMT_Master_NET::registerNodeStateCallback() to register your state callback function.
/// \param obj Object to be returned in the callback, may be a class or a structure or NULL
/// \param node_id Node id in which a state is reported
/// \param state Node operational state
/// __Node operational states__
/// *  NMT_Master::STOPPED													= 0
/// *  NMT_Master::OPERATIONAL											= 1
/// *  NMT_Master::PRE_OPERATIONAL										= 2
/// *  NMT_Master::RESET_NODE											= 3
/// *  NMT_Master::RESET_COMMUNICATION									= 4
/// *  NMT_Master::NODE_GUARD_OR_LIFE_GUARD_ERROR						= 5
/// *  NMT_Master::INITIALIZING										= 6
/// *  NMT_Master::CLOSED_OR_UNKNOWN									= 7
/// *  NMT_Master::HEARTBEAT_CONSUMER_TIME_OUT							= 8
/// *  NMT_Master::HEARTBEAT_STATE_DEVIATION							= 9
/// \return Status code. If things went well, \ref CanOpenStatus "CANOPEN_OK" is what one should hope for.
/// \}
    unsafe public delegate CanOpenStatus NMTOperationalStateDelegate(Object obj, Byte node_id, Byte state);

    /// \brief Local node state callback function.
    /// \note When the local node state changes, this function will be called. The user will then act upon the new state.
    /// \addtogroup NMT
    /// \{
    /// \anchor LocalOperationalCallback
    ///    Use NMT_Slave_NET::registerLocalNodeStateChangeCallback() to register your state callback function.
    /// \param obj Object to be returned in the callback, may be a class or a structure or NULL
    /// \param state Local node operational state
    /// \return Status code. If things went well, \ref CanOpenStatus "CANOPEN_OK" is what one should hope for.
    /// \}
    unsafe public delegate CanOpenStatus NMTLocalNodeOperationalStateDelegate(Object obj, Byte state);
}
