/*
 * Runs the server side of CANopen SDO transfers: it decodes client frames, serves object reads and
 * writes, and answers on the bus. CanFrameConsumer is the entry point for each received frame, and
 * it dispatches on m_state to one handler per protocol phase. Each handler decodes the command
 * byte in m_rxData, resolves the object's access, reads or writes the value, builds the reply in
 * m_txData and sends it with WriteToCanBus. Values are read or written through the ReadRequested,
 * AttributeRequested and WriteRequested events first and the connection's object dictionary
 * second. Between frames, the handlers share m_state, m_appBuffer, m_toggle, m_blockSegmentCount
 * and the current index and sub-index. CanHardwareConnect must run first, because it sets the
 * COB-IDs and forces the state out of CANCELLED; after that, every state change re-arms a shared
 * timer entry whose tick aborts the stalled transfer.
 */
using System;
using System.IO;
using System.Linq;
using CommonToolLibrary;
using CommonToolLibrary.HighResolutionTimer;

namespace CANOpenManager.Components
{
  /// <summary>
  /// One instance serves one node ID, and it handles only one transfer at a time, because all
  /// transfer progress is kept in instance fields.
  /// </summary>
  public sealed class SDOServer : SDO
  {
    /* -------------------------------------------------------------------------------------------------------------------*/
    #region Attributes
    /* -------------------------------------------------------------------------------------------------------------------*/
    private byte                     m_maxServerBlockSegments      = 5;
    /// <summary>
    /// Interval handed to the timer entry each time SetState moves to a waiting state other than
    /// WAIT_ANY_CMD. A new value only takes effect at the next state change.
    /// </summary>
    private uint                     m_responseTimeout             = 100;
    /// <summary>
    /// Volatile because NodeResponseTimeout, the timer callback, also writes the state that
    /// CanFrameConsumer reads.
    /// </summary>
    private volatile SDOServerSdoState m_state;
    /// <summary>
    /// Number of segments the client accepts per upload block. The initial block upload request
    /// sets it, and each block acknowledgement from the client can replace it.
    /// </summary>
    private byte                     m_blockSize;
    /// <summary>
    /// The timer is a shared instance, so this server's entry is kept apart from other entries only
    /// by m_uniqueTimerToken.
    /// </summary>
    private HighResolutionTimer      m_timer                       = HighResolutionTimer.Instance;
    /// <summary>
    /// A new GUID per instance keeps several servers from updating or stopping each other's timer
    /// entry.
    /// </summary>
    private String                   m_uniqueTimerToken            = string.Format("SDOServer-{0}", Guid.NewGuid());

    /// <summary>
    /// When a ReadRequested handler returns NO_ERROR, its data is used; on any other code the
    /// object dictionary is tried next.
    /// </summary>
    public event EventHandler<SDOServerReadRequestedEventArgs>        ReadRequested;
    /// <summary>
    /// When a WriteRequested handler returns NO_ERROR, the write is done; on any other code the
    /// object dictionary is tried next.
    /// </summary>
    public event EventHandler<SDOServerWriteRequestedEventArgs>       WriteRequested;
    /// <summary>
    /// Queried before every transfer to obtain the object's access flags; the object dictionary is
    /// the fallback here as well.
    /// </summary>
    public event EventHandler<SDOServerObjectAttributeRequestedEventArgs> AttributeRequested;
    #endregion

    /* -------------------------------------------------------------------------------------------------------------------*/
    #region Construction
    /* -------------------------------------------------------------------------------------------------------------------*/
    public SDOServer() : this(false)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="crcSupported">Decides whether the SDO server will enable the CRC functionality for block transfers.</param>
    public SDOServer( bool crcSupported )
    {
      // Decides both the CRC bit this server advertises in block responses and whether block CRCs
      // are checked or computed at all.
      m_crcSupported = crcSupported;
      // The entry starts with interval 0, the same value SetState uses for the idle states, and
      // every tick goes to NodeResponseTimeout.
      m_timer.Add(m_uniqueTimerToken, 0, TimingPolicy.AUTO_RESET, null, NodeResponseTimeout);
    }
    #endregion

    /* -------------------------------------------------------------------------------------------------------------------*/
    #region Overrides
    /* -------------------------------------------------------------------------------------------------------------------*/
    protected override void Dispose(bool disposing)
    {
      // The timer entry is stopped first so that no timeout abort is sent while the connection is
      // being torn down.
      m_timer.Stop(m_uniqueTimerToken);
      // Disconnecting also moves the state to CANCELLED, so the state machine refuses frames
      // before the base class releases the hardware.
      CanHardwareDisconnect();
      base.Dispose(disposing);
    }

    protected override CANComponentPriority Priority
    {
      get { return CANComponentPriority.SDO; }
    }
    #endregion
    
    /* -------------------------------------------------------------------------------------------------------------------*/
    #region Properties
    /* -------------------------------------------------------------------------------------------------------------------*/
    public uint ResponseTimeout
    {
      get { return m_responseTimeout; }
      set { m_responseTimeout = value; }
    }

    public bool CRCSupported
    {
      get { return m_crcSupported; }
    }
    #endregion

    /* -------------------------------------------------------------------------------------------------------------------*/
    #region Methods
    /* -------------------------------------------------------------------------------------------------------------------*/  
    public override CANOpenStatus CanHardwareConnect(ConnectionOptions options)
    {
      // The base class opens the hardware; the SDO-specific setup below runs only if that
      // succeeded.
      CANOpenStatus status = base.CanHardwareConnect(options);

      if(status == CANOpenStatus.CANOPEN_OK)
      {
        // Requests arrive on 0x600 plus the node ID, and responses go out on 0x580 plus it. For
        // example, ServerID 5 gives rx 0x605 and tx 0x585.
        m_cobIDrx = 0x600 + options.ServerID;
        m_cobIDtx = 0x580 + options.ServerID;

        // Override is true so that a server left CANCELLED by an earlier disconnect becomes usable
        // again.
        SetState(SDOServerSdoState.WAIT_ANY_CMD, true);
      }

      return status;
    }

    public override CANOpenStatus CanHardwareDisconnect()
    {
      // Without override this only sets CANCELLED. From then on every frame falls into the default
      // branch of CanFrameConsumer until a reconnect.
      SetState(SDOServerSdoState.CANCELLED, false);
      return base.CanHardwareDisconnect();
    }

    protected override CANOpenStatus CanFrameConsumer(int id, byte[] data, uint dlc, CANMessageType flags, ulong timestamp)
    {
      // The frame is handled only when this base helper accepts it; any other status is returned
      // unchanged.
      CANOpenStatus status = GetFrameData(id, data, dlc);
      if (status == CANOpenStatus.CANOPEN_OK)
      {
        // The timestamp is recorded for every accepted frame, before any state check.
        SetLatestEventTimestamp();

        // The abort check is made before dispatching on state, except inside a download block,
        // whose segments start with a sequence number instead of a command specifier. If the
        // remote side aborted and HandleRemoteAbort reports it, the current transfer is dropped
        // and the frame is consumed.
        if (m_state != SDOServerSdoState.WAIT_DOWNLOAD_BLOCK && GetClientServerCommandSpecifierAbortTransfer() == SDOAbortCommand.AbortTransfer)
        {
          // When HandleRemoteAbort returns OK, the frame is not consumed here and still reaches
          // the state dispatch below.
          if (HandleRemoteAbort() != CANOpenStatus.CANOPEN_OK)
          {
            SetState(SDOServerSdoState.WAIT_ANY_CMD, false);
            return CANOpenStatus.CANOPEN_OK;
          }
        }

        // Each state accepts exactly one kind of next frame, so a frame that does not fit the
        // current state is decoded by the wrong handler and normally ends in an abort.
        switch (m_state)
        {
          case SDOServerSdoState.WAIT_ANY_CMD:
            status = HandleClientRequest();
            break;
          case SDOServerSdoState.WAIT_DOWNLOAD_SEGMENT_REQUEST:
            status = HandleDownloadSegmentRequest();
            break;
          case SDOServerSdoState.WAIT_UPLOAD_SEGMENT_REQUEST:
            status = HandleUploadSegmentRequest();
            break;
          case SDOServerSdoState.WAIT_DOWNLOAD_BLOCK:
            status = HandleDownloadBlockSegmentRequest();
            break;
          case SDOServerSdoState.WAIT_END_BLOCK_DOWNLOAD:
            status = HandleEndBlockDownloadRequest();
            break;
          case SDOServerSdoState.WAIT_UPLOAD_BLOCK_RESPONSE:
            status = HandleUploadBlockSegmentResponse();
            break;
          case SDOServerSdoState.WAIT_END_BLOCK_UPLOAD_RESPONSE:
            status = HandleEndBlockUploadResponse();
            break;
          // While CANCELLED, frames are rejected without sending anything on the bus.
          case SDOServerSdoState.CANCELLED:
          default: status = CANOpenStatus.CANOPEN_INTERNAL_STATE_ERROR;break;
        }
      }

      return status;
    }

    private CANOpenStatus GetClientCommand(out byte cmd)
    {
      // The command specifier is the top three bits of byte 0. For example, 0x40 gives 2 (upload)
      // and 0x23 gives 1 (download).
      cmd = (byte)((m_rxData[0] >> 5) & 0x07);

      return CANOpenStatus.CANOPEN_OK;
    }

    /// <summary>
    /// Initiate download layout: bits 3-2 hold n, bit 1 the expedited flag e, and bit 0 the size
    /// flag s. For example, 0x2F gives n=3, e=1, s=1, meaning one data byte. The caller passes n to
    /// GetData unchanged.
    /// </summary>
    private CANOpenStatus GetClientCommandSpecifierInitialDownloadRequest(out byte numberOfDataBytes, out bool expedited, out bool sizeIncluded)
    {
      numberOfDataBytes = 0;
      expedited = false;
      sizeIncluded = false;
      byte data = m_rxData[0];

      if (((data >> 5) & 0x07) == 0x01)
      {
        numberOfDataBytes = (byte)((data >> 2) & 0x03);
        expedited = Convert.ToBoolean((data >> 1) & 0x01);
        sizeIncluded = Convert.ToBoolean(data & 0x01);

        return CANOpenStatus.CANOPEN_OK;
      }

      return CANOpenStatus.CANOPEN_UNEXPECTED_CCS;
    }

    /// <summary>
    /// Download segment layout: bit 4 is the toggle, bits 3-1 give the count of unused bytes, and
    /// bit 0 flags the last segment. For example, 0x0B gives toggle 0, 5 unused bytes (so 2 data
    /// bytes) and last=true.
    /// </summary>
    private CANOpenStatus GetClientCommandSpecifierDownloadSegmentRequest(out bool toggle, out byte numberOfDataBytes, out bool endOfSegments)
    {
      toggle = false;
      numberOfDataBytes = 0;
      endOfSegments = false;
      byte data = m_rxData[0];

      if (((data >> 5) & 0x07) == 0x00)
      {
        toggle = Convert.ToBoolean((data >> 4) & 0x01);
        numberOfDataBytes = (byte)((data >> 1) & 0x07);
        endOfSegments = Convert.ToBoolean(data & 0x01);

        return CANOpenStatus.CANOPEN_OK;
      }

      return CANOpenStatus.CANOPEN_UNEXPECTED_CCS;
    }

    /// <summary>
    /// An upload initiation has no further fields in byte 0; only the specifier value 2 is checked.
    /// </summary>
    private CANOpenStatus GetClientCommandSpecifierInitialUploadRequest()
    {
      if (((m_rxData[0] >> 5) & 0x07) == 0x02)
      {
        return CANOpenStatus.CANOPEN_OK;
      }

      return CANOpenStatus.CANOPEN_UNEXPECTED_CCS;
    }

    /// <summary>
    /// Only the toggle in bit 4 is taken from an upload segment request with specifier 3.
    /// </summary>
    private CANOpenStatus GetClientCommandSpecifierUploadSegmentRequest(out bool toggle)
    {
      toggle = false;
      byte data = m_rxData[0];

      if (((data >> 5) & 0x07) == 0x03)
      {
        toggle = Convert.ToBoolean(((data >> 4) & 0x01));

        return CANOpenStatus.CANOPEN_OK;
      }

      return CANOpenStatus.CANOPEN_UNEXPECTED_CCS;
    }

    /// <summary>
    /// Block download layout: bit 2 is the CRC request, bit 1 the size indication, and bit 0 the
    /// client sub-command, where 0 means initiate.
    /// </summary>
    private CANOpenStatus GetClientCommandSpecifierBlockDownload(out bool crcRequested, out bool sizeIndicated, out byte subCommand)
    {
      crcRequested = false;
      sizeIndicated = false;
      subCommand = 0;
      byte data = m_rxData[0];

      if (((data >> 5) & 0x07) == 0x06)
      {
        subCommand = (byte)((data & 0x01));
        sizeIndicated = Convert.ToBoolean(((data >> 1) & 0x01));
        crcRequested = Convert.ToBoolean(((data >> 2) & 0x01));

        return CANOpenStatus.CANOPEN_OK;
      }

      return CANOpenStatus.CANOPEN_UNEXPECTED_CCS;
    }

    /// <summary>
    /// Block upload initiation: bit 2 asks for CRC and bit 0 is the sub-command. Byte 4 holds the
    /// client's block size and byte 5 the protocol switch threshold.
    /// </summary>
    private CANOpenStatus GetClientCommandSpecifierBlockUpload(out bool crcRequested, out byte cs, out byte pst, out byte blockSize)
    {
      crcRequested = false;
      cs = 0;
      pst = 0;
      blockSize = 0;
      byte data = m_rxData[0];

      if (((data >> 5) & 0x07) == 0x05)
      {
        crcRequested = Convert.ToBoolean(((data >> 2) & 0x01));
        cs = (byte)((data & 0x01));
        blockSize = SerializationHelper.GetByteValue(m_rxData, 4);
        pst = SerializationHelper.GetByteValue(m_rxData, 5);

        return CANOpenStatus.CANOPEN_OK;
      }

      return CANOpenStatus.CANOPEN_UNEXPECTED_CCS;
    }

    /// <summary>
    /// An end-of-block-download frame needs specifier 6 with sub-command 1. Bits 4-2 give the
    /// unused bytes in the last segment, and bytes 1-2 the CRC. A mismatch returns CANOPEN_ERROR,
    /// not UNEXPECTED_CCS.
    /// </summary>
    private CANOpenStatus GetClientCommandSpecifierEndBlockDownloadRequest(out byte numberOfDataBytes, out ushort crc)
    {
      numberOfDataBytes = 0;
      crc = 0;
      byte data = m_rxData[0];
      byte cmd = (byte)((data >> 5) & 0x07);
      byte cs = (byte) (data & 0x01);

      if (cmd == 0x06 && cs == 0x01)
      {
        numberOfDataBytes = (byte)((data >> 2) & 0x7);
        crc               = SerializationHelper.GetUshortValue(m_rxData, 1);
        return CANOpenStatus.CANOPEN_OK;
      }

      return CANOpenStatus.CANOPEN_ERROR;
    }

    /// <summary>
    /// Client reply during block upload: bits 1-0 carry the sub-command (2 acknowledges a block, 3
    /// starts the upload), byte 1 the last sequence number received, and byte 2 the next block
    /// size.
    /// </summary>
    private CANOpenStatus GetServerCommandSpecifierBlockUploadResponse(out byte subCommand, out byte ackSequence, out byte blockSize)
    {
      blockSize = subCommand = ackSequence = 0;

      byte data = m_rxData[0];

      if (((data >> 5) & 0x07) == 0x05)
      {
        subCommand  = (byte)(data & 0x03);
        ackSequence = SerializationHelper.GetByteValue(m_rxData, 1);
        blockSize = SerializationHelper.GetByteValue(m_rxData, 2);

        return CANOpenStatus.CANOPEN_OK;
      }
      return CANOpenStatus.CANOPEN_ERROR;
    }

    /// <summary>
    /// The only reply accepted after the end-of-upload frame is specifier 5 with sub-command 1.
    /// </summary>
    private CANOpenStatus GetServerCommandSpecifierEndBlockUploadResponse()
    {
      byte data = m_rxData[0];
      byte cmd = (byte)((data >> 5) & 0x07);
      byte operation = (byte)(data & 0x03);

      if (cmd == 0x05 && operation == 0x01)
      {
        return CANOpenStatus.CANOPEN_OK;
      }
      return CANOpenStatus.CANOPEN_ERROR;
    }

    private void SetServerCommandSpecifierInitialDownloadResponse()
    {
      // 0x60 is server specifier 3, the initiate download confirmation, with every flag bit clear.
      m_txData[0] = 0x60;
    }

    /// <summary>
    /// Server specifier 1 echoing the client's toggle, giving 0x20 for toggle 0 and 0x30 for toggle
    /// 1.
    /// </summary>
    private void SetServerCommandSpecifierDownloadSegmentResponse(bool toggle)
    {
      byte response = 0;
      response |= 0x20;
      response |= ((byte)(Convert.ToByte(toggle) << 4));

      m_txData[0] = response;
    }

    /// <summary>
    /// Specifier 5 (0xA0) with the CRC bit in bit 2 and sub-command 0, giving 0xA0 or 0xA4.
    /// </summary>
    private void SetServerCommandSpecifierInitialBlockDownloadResponse(bool crcSupported)
    {
      byte response = 0;
      response |= 0xA0;
      response |= (byte)(Convert.ToByte(crcSupported) << 2);
      response |= 0x00;

      m_txData[0] = response;
    }

    /// <summary>
    /// Specifier 6 (0xC0) with the CRC bit in bit 2, and bit 1 set so the reply always carries a
    /// size, giving 0xC2 or 0xC6.
    /// </summary>
    private void SetServerCommandSpecifierInitialBlockUploadResponse(bool crcSupported)
    {
      byte response = 0;
      response |= 0xC0;
      response |= (byte)(Convert.ToByte(crcSupported) << 2);
      response |= 0x02;

      m_txData[0] = response;
    }

    private CANOpenStatus SetServerCommandSpecifierInitialUploadResponse(byte valid, bool expedited, bool sizeIncluded)
    {
      // Converts valid bytes into unused bytes. Valid 1..4 gives 3..0; valid 0 gives 4 and is
      // rejected; valid above 4 wraps the byte to a large value and is also rejected.
      byte tmp = (byte)(4 - valid);
      if (tmp < 4)
      {
        // Example: valid 2, expedited, size included gives 0x40 | 0x08 | 0x02 | 0x01 = 0x4B. For
        // the segmented case the caller passes valid 4, which gives 0x41.
        byte response = 0;
        response |= 0x40;
        response |= (byte)(tmp << 2);
        response |= (byte)(Convert.ToByte(expedited) << 1);

        response |= (Convert.ToByte(sizeIncluded));

        m_txData[0] = response;

        return CANOpenStatus.CANOPEN_OK;
      }
      return CANOpenStatus.CANOPEN_ERROR;
    }

    private CANOpenStatus SetServerCommandSpecifierUploadSegmentResponse(bool toggle, byte valid, bool endOfSegments)
    {
      // Unused bytes in a 7-byte segment. A valid value above 7 wraps the byte to 249 or more and
      // returns CANOPEN_ARG_ERROR.
      byte tmp = (byte)(7 - valid);

      if (tmp <= 7)
      {
        // Example: toggle 1, 3 valid bytes, last segment gives 0x10 | (4 << 1) | 0x01 = 0x19.
        byte response = 0;
        response |= 0x00;
        response |= (byte)(Convert.ToByte(toggle) << 4);
        response |= (byte)(tmp << 1);
        response |= (Convert.ToByte(endOfSegments));

        m_txData[0] = response;
        return CANOpenStatus.CANOPEN_OK;
      }
      return CANOpenStatus.CANOPEN_ARG_ERROR;
    }

    private CANOpenStatus SetServerCommandSpecifierBlockDownloadResponse(byte ss, byte ackSequence, byte blockSize)
    {
      // Only a two-bit sub-command fits; the handlers here always pass 2, the block
      // acknowledgement.
      if (ss <= 0x03)
      {
        byte response = 0x00;
        response |= 0xA0;
        response |= ss;

        m_txData[0] = response;
        SerializationHelper.SetByteValue(ackSequence, m_txData, 1);
        SerializationHelper.SetByteValue(blockSize, m_txData, 2);

        // Bytes 3-7 are zeroed so data left over from an earlier frame does not go out.
        return ClearTxCanDataField(3, 7);
      }
      return CANOpenStatus.CANOPEN_ARG_ERROR;
    }

    private CANOpenStatus SetServerCommandSpecifierEndBlockDownloadResponse()
    {
      // 0xA1 confirms the end of a block download, and the remaining bytes are zeroed.
      SerializationHelper.SetByteValue((byte)((0x00 | 0xA0) | 0x01), m_txData, 0);

      return ClearTxCanDataField(1, 7);
    }

    /// <summary>
    /// Used by this server to close a block upload: 0xC0 | n&lt;&lt;2 | 1, followed by the CRC in
    /// bytes 1-2. For example, n=4 gives 0xD4.
    /// </summary>
    private CANOpenStatus SetClientCommandSpecifierEndBlockUploadRequest(byte n, ushort crc)
    {
      if (n >= 0 && n <= 7)
      {
        byte response = 0x00;
        response = 0xC0;
        response |= (byte)(n << 2);
        response |= 0x01;
        
        m_txData[0] = response;

        SerializationHelper.SetUshortValue(crc, m_txData, 1);

        return ClearTxCanDataField(3, 7);
      }

      return CANOpenStatus.CANOPEN_ERROR;
    }

    /* -------------------------------------------------------------------------------------------------------------------*/
    #region Client Request Methods
    /* -------------------------------------------------------------------------------------------------------------------*/
    private CANOpenStatus HandleClientRequest()
    {
      byte cmd;
      CANOpenStatus status = GetClientCommand(out cmd);
      if (status == CANOpenStatus.CANOPEN_OK)
      {
        // Each new transfer starts with an empty buffer at position 0, so data from an earlier
        // transfer cannot mix into this one.
        m_appBuffer.SetLength(0);
        m_appBuffer.Seek(0, SeekOrigin.Begin);

        // Specifiers 1, 2, 6 and 5 start a download, upload, block download and block upload. Any
        // other value returns an error without sending an abort.
        switch(cmd)
        {
          case 0x01:
            status = HandleInitialDownloadRequest();
            break;
          case 0x02:
            status = HandleInitialUploadRequest();
            break;
          case 0x06:
            status = HandleInitialBlockDownloadRequest();
            break;
          case 0x05:
            status = HandleInitialBlockUploadRequest();
            break;
          default: status = CANOpenStatus.CANOPEN_CMD_SPEC_UNKNOWN_OR_INVALLD;
            break;
        }
      }

      return status;
    }

    /// <summary>
    /// Checks, in order, the command byte, the object's access, and the data, then either completes
    /// an expedited write or prepares for segments. Each failure sends an abort and returns to
    /// WAIT_ANY_CMD.
    /// </summary>
    private CANOpenStatus HandleInitialDownloadRequest()
    {
      CANOpenStatus status = CANOpenStatus.CANOPEN_ERROR;
      CANErrorCodes errorCode = CANErrorCodes.GENERAL_ERROR;
      byte  numDataBytesInSegment;
      bool  expedited;
      bool  sizeIncluded;

      status = GetClientCommandSpecifierInitialDownloadRequest(out numDataBytesInSegment, out expedited, out sizeIncluded);
      if (status != CANOpenStatus.CANOPEN_OK)
      {
        // The index and sub-index are not read yet at this point, so the abort carries the values
        // left from the previous transfer.
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return status;
      }

      // Stored in fields because the later segment handlers and HandleObjectWrite use them without
      // being passed them.
      GetMultiplexor(out m_appIndex, out m_appSubIndex);

      Access flags;
      status = HandleObjectAttribute(m_appIndex, m_appSubIndex, out flags, out errorCode);
      if (status != CANOpenStatus.CANOPEN_OK)
      {
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, errorCode);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return status;
      }

      if (!flags.HasFlag(Access.WRITE))
      {
        // A read-only object gets the specific read-only code; an object with neither flag gets
        // the generic access code.
        errorCode = flags.HasFlag(Access.READ) ? CANErrorCodes.ATTEMPT_TO_WRITE_A_READ_ONLY_OBJ : CANErrorCodes.UNSUPPORTED_ACCESS_TO_AN_OBJECT;
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, errorCode);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return CANOpenStatus.CANOPEN_OBJECT_MISSMATCH;
      }

      uint data;
      byte validBytes;

      // For expedited frames n tells GetData how many of bytes 4-7 hold data; otherwise these
      // bytes carry the size.
      status = GetData(out data, out validBytes, numDataBytesInSegment);
      if (status != CANOpenStatus.CANOPEN_OK)
      {
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.GENERAL_ERROR);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return CANOpenStatus.CANOPEN_ERROR;
      }

      if (expedited)
      {
        // The write receives exactly validBytes bytes, so a 1-byte expedited value becomes a
        // 1-element array.
        byte[] buffer_data = new byte[validBytes];

        SerializationHelper.ConvertValueToByteArray(data, buffer_data, 0, validBytes);
        status = HandleObjectWrite(buffer_data, out errorCode);
        {
          if (status != CANOpenStatus.CANOPEN_OK)
          {
            SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, errorCode);
            WriteToCanBus();
            SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

            return status;
          }

          // The confirmation repeats the index and sub-index and zeroes the four data bytes; the
          // expedited transfer is finished at this point.
          SetServerCommandSpecifierInitialDownloadResponse();
          SetMultiplexor(m_appIndex, m_appSubIndex);
          SetData(0, 4);
          SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

          return WriteToCanBus();
        }
      }

      // A transfer that is neither expedited nor size-indicated is refused with a command
      // specifier abort.
      if (!sizeIncluded)
      {
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return CANOpenStatus.CANOPEN_CMD_SPEC_UNKNOWN_OR_INVALLD;
      }

      SetServerCommandSpecifierInitialDownloadResponse();
      SetMultiplexor(m_appIndex, m_appSubIndex);
      SetData(0, 4);
      // The value is not written yet; the bytes build up in m_appBuffer until the final segment
      // arrives.
      SetState(SDOServerSdoState.WAIT_DOWNLOAD_SEGMENT_REQUEST, false);

      // The first segment must carry toggle 0, and after each segment the expected value flips.
      m_toggle = false;

      return WriteToCanBus();
    }

    /// <summary>
    /// Accepts one download segment: checks its toggle, appends its bytes, writes the whole object
    /// on the last segment, and confirms with the same toggle.
    /// </summary>
    private CANOpenStatus HandleDownloadSegmentRequest()
    {
      CANOpenStatus status = CANOpenStatus.CANOPEN_ERROR;
      bool toggle;
      byte numberOfBytesNotInUse;
      bool endOfSegment;

      status = GetClientCommandSpecifierDownloadSegmentRequest(out toggle, out numberOfBytesNotInUse, out endOfSegment);
      if (status != CANOpenStatus.CANOPEN_OK)
      {
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return status;
      }

      // A repeated or skipped segment shows up as an unflipped toggle, and the transfer is
      // aborted.
      if (toggle != m_toggle)
      {
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.TOGGLE_BIT_NOT_ALTERED);
        status = WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return CANOpenStatus.CANOPEN_TOGGLE;
      }

      byte validBytes = 0;
      byte[] data = new byte[7];

      // The unused-byte count from the header limits how many of the 7 payload bytes count as
      // data.
      status = GetSegmentData(out data, out validBytes, numberOfBytesNotInUse);

      if (status != CANOpenStatus.CANOPEN_OK)
      {
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.GENERAL_ERROR);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return CANOpenStatus.CANOPEN_ERROR;
      }

      m_appBuffer.Write(data, 0, validBytes);

      // Only the last segment triggers the write, and it gets every byte gathered since the
      // initiate request.
      if (endOfSegment)
      {
        CANErrorCodes errorCode;
        status = HandleObjectWrite(m_appBuffer.ToArray(), out errorCode);
        {
          if(status != CANOpenStatus.CANOPEN_OK)
          {
            SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, errorCode);
            WriteToCanBus();
            SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

            return status;
          }
        }
      }

      // The confirmation repeats the toggle just received, not the one expected next.
      SetServerCommandSpecifierDownloadSegmentResponse(toggle);
      ClearTxCanDataField(1, 7);

      if (!endOfSegment)
      {
        // Flipped only while segments remain, so the next request must carry the opposite bit.
        Toggle();
        SetState(SDOServerSdoState.WAIT_DOWNLOAD_SEGMENT_REQUEST, false);
      }
      else
      {
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);
      }

      return WriteToCanBus();
    }

    /// <summary>
    /// m_blockSegmentCount is the sequence number expected next; it starts at 1 for every block.
    /// </summary>
    private CANOpenStatus HandleDownloadBlockSegmentRequest()
    {
      CANOpenStatus status = CANOpenStatus.CANOPEN_ERROR;
      bool c = false;
      byte seqno = 0;

      GetBlockSegmentHeader(out c, out seqno);

      // An out-of-order segment inside a block is answered with an acknowledgement of the last
      // in-order segment so the client resends from there. For example, expecting 4 but getting 6
      // acknowledges 3. The expected count and the state stay as they are.
      if (m_blockSegmentCount != seqno)
      {
        if (m_blockSegmentCount > 0)
        {
          SetServerCommandSpecifierBlockDownloadResponse(0x02, (byte)(m_blockSegmentCount - 1), m_maxServerBlockSegments);
          return WriteToCanBus();
        }

        // Only reached when the expected count is 0; no segment can be acknowledged then, so the
        // transfer is aborted.
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.INVALID_BLOCK_SIZE);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return CANOpenStatus.CANOPEN_ERROR;
      }

      byte[] data = new byte[7];
      byte validBytes = 0;

      // Every segment is stored as 7 full bytes; the padding of the final one is removed later
      // from the end-block frame's n.
      GetSegmentData(out data, out validBytes, 0);

      m_appBuffer.Write(data, 0, validBytes);

      // A block ends on the last-segment flag or on reaching the server's block size of 5
      // segments. Either way the block is acknowledged with its sequence number, and the size of
      // the next block is offered.
      if (c || seqno >= m_maxServerBlockSegments)
      {
        status = SetServerCommandSpecifierBlockDownloadResponse(0x02, seqno, m_maxServerBlockSegments);
        if (status == CANOpenStatus.CANOPEN_OK)
        {
          if (c)
          {
            SetState(SDOServerSdoState.WAIT_END_BLOCK_DOWNLOAD, false);
          }
          else
          {
            // A full block that is not the last one restarts sequence numbering at 1 for the next
            // block.
            m_blockSegmentCount = 1;
            SetState(SDOServerSdoState.WAIT_DOWNLOAD_BLOCK, false);
          }

          return WriteToCanBus();
        }
      }
      else
      {
        // Segments inside a block are not confirmed; the count moves on and SetState re-arms the
        // timeout.
        ++m_blockSegmentCount;
        SetState(SDOServerSdoState.WAIT_DOWNLOAD_BLOCK, false);
      }

      return status;
    }

    /// <summary>
    /// Finishes a block download: drops the padding, checks the CRC when both sides agreed to it,
    /// writes the object, and confirms with 0xA1.
    /// </summary>
    private CANOpenStatus HandleEndBlockDownloadRequest()
    {
      CANOpenStatus status = CANOpenStatus.CANOPEN_ERROR;
      byte n = 0;
      ushort crc = 0;
      status = GetClientCommandSpecifierEndBlockDownloadRequest(out n, out crc);
      if (status != CANOpenStatus.CANOPEN_OK)
      {
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return status;
      }

      // n can never exceed the buffer in a valid transfer; if it does, the transfer is aborted
      // with a general error instead of shortening past zero.
      if (n > m_appBuffer.Length)
      {
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.GENERAL_ERROR);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return CANOpenStatus.CANOPEN_ERROR;
      }

      // Example: 10 bytes sent as two segments leave 14 in the buffer, and n=4 cuts it back to 10.
      m_appBuffer.SetLength(m_appBuffer.Length - n);

      // The CRC is checked only when the client asked for it at initiation and this server was
      // built with CRC support.
      if (m_crcRequested && m_crcSupported)
      {
        if (SDO.CalculateCRC(0, m_appBuffer) != crc)
        {
          SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.CRC_ERROR);
          WriteToCanBus();
          SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

          return CANOpenStatus.CANOPEN_ERROR;
        }
      }

      CANErrorCodes errorCode;
      status = HandleObjectWrite(m_appBuffer.ToArray(), out errorCode);
      {
        if(status != CANOpenStatus.CANOPEN_OK)
        {
          SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, errorCode);
          WriteToCanBus();
          SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

          return status;
        }
      }

      SetServerCommandSpecifierEndBlockDownloadResponse();
      SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

      return WriteToCanBus();
    }

    /// <summary>
    /// Starts a block download. m_crcRequested is stored here because HandleEndBlockDownloadRequest
    /// needs it at the end.
    /// </summary>
    private CANOpenStatus HandleInitialBlockDownloadRequest()
    {
      CANOpenStatus status = CANOpenStatus.CANOPEN_ERROR;
      bool sizeIndicated = false;
      byte subCommand = 0;
      status = GetClientCommandSpecifierBlockDownload(out m_crcRequested, out sizeIndicated, out subCommand);
      if (status != CANOpenStatus.CANOPEN_OK)
      {
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return status;
      }

      // Sub-command 0 is the only initiation accepted; anything else is aborted below.
      if (subCommand == 0x00)
      {
        GetMultiplexor(out m_appIndex, out m_appSubIndex);

        // As in a normal download, the write is checked against the access flags first.
        Access flags;
        CANErrorCodes errorCode;
        status = HandleObjectAttribute(m_appIndex, m_appSubIndex, out flags, out errorCode);
        if (status != CANOpenStatus.CANOPEN_OK)
        {
          SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, errorCode);
          WriteToCanBus();
          SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

          return status;
        }

        if (!flags.HasFlag(Access.WRITE))
        {
          errorCode = flags.HasFlag(Access.READ) ? CANErrorCodes.ATTEMPT_TO_WRITE_A_READ_ONLY_OBJ : CANErrorCodes.UNSUPPORTED_ACCESS_TO_AN_OBJECT;
          SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, errorCode);
          WriteToCanBus();
          SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

          return CANOpenStatus.CANOPEN_OBJECT_MISSMATCH;
        }

        uint data;
        byte validBytes;
        // Bytes 4-7 are read with no unused bytes; only the success of this read affects the
        // outcome.
        status = GetData(out data, out validBytes, 0);
        if(status != CANOpenStatus.CANOPEN_OK)
        {
          SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.GENERAL_ERROR);
          WriteToCanBus();
          SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

          return CANOpenStatus.CANOPEN_ERROR;
        }

        SetServerCommandSpecifierInitialBlockDownloadResponse(m_crcSupported);
        SetMultiplexor(m_appIndex, m_appSubIndex);
        // The server's block size goes into byte 4, and bytes 5-7 are cleared next.
        SetData(m_maxServerBlockSegments, 1);
        ClearTxCanDataField(5, 7);
        SetState(SDOServerSdoState.WAIT_DOWNLOAD_BLOCK, false);

        // The first segment of the first block must carry sequence number 1.
        m_blockSegmentCount = 1;

        return WriteToCanBus();
      }

      SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
      WriteToCanBus();
      SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

      return status;
    }

    /// <summary>
    /// Starts a block upload. The client's CRC request and block size are stored in fields, which
    /// the later block handling uses.
    /// </summary>
    private CANOpenStatus HandleInitialBlockUploadRequest()
    {
      CANOpenStatus status = CANOpenStatus.CANOPEN_ERROR;
      byte subCommand, pst;
      status = GetClientCommandSpecifierBlockUpload(out m_crcRequested, out subCommand, out pst, out m_blockSize);
      if (status != CANOpenStatus.CANOPEN_OK)
      {
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return status;
      }

      if (subCommand == 0x00)
      {
        GetMultiplexor(out m_appIndex, out m_appSubIndex);

        // As in a normal upload, the read is checked against the access flags first.
        Access flags;
        CANErrorCodes errorCode;
        status = HandleObjectAttribute(m_appIndex, m_appSubIndex, out flags, out errorCode);
        if (status != CANOpenStatus.CANOPEN_OK)
        {
          SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, errorCode);
          WriteToCanBus();
          SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

          return status;
        }

        if (!flags.HasFlag(Access.READ))
        {
          errorCode = flags.HasFlag(Access.WRITE) ? CANErrorCodes.ATTEMPT_TO_READ_A_WRITE_ONLY_OBJ : CANErrorCodes.UNSUPPORTED_ACCESS_TO_AN_OBJECT;
          SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, errorCode);
          WriteToCanBus();
          SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

          return CANOpenStatus.CANOPEN_OBJECT_MISSMATCH;
        }

        byte[] data;
        status = HandleObjectRead(m_appIndex, m_appSubIndex, out data, out errorCode);
        if (status != CANOpenStatus.CANOPEN_OK)
        {
          SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, errorCode);
          WriteToCanBus();
          SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

          return status;
        }

        // The whole object is placed in the buffer and rewound, so segments are read from its
        // start.
        m_appBuffer.Write(data, 0, data.Length);
        m_appBuffer.Seek(0, SeekOrigin.Begin);

        // The protocol switch threshold: data not longer than pst goes through the plain upload
        // reply instead. For example, pst 4 with 2 bytes of data gives an expedited reply, while
        // pst 0 uses block mode for any data that is not empty.
        if (pst < data.Length)
        {
          SetServerCommandSpecifierInitialBlockUploadResponse(m_crcSupported);
          SetMultiplexor(m_appIndex, m_appSubIndex);
          // Block uploads always report the size, in bytes 4-7. The segments are sent only after
          // the client starts the upload with sub-command 3.
          SetData((uint)m_appBuffer.Length, 4);
          SetState(SDOServerSdoState.WAIT_UPLOAD_BLOCK_RESPONSE, false);

          m_blockSegmentCount = 1;

          return WriteToCanBus();
        }
        else
        {
          return this.HandleUploadResponseMessage(ref data);
        }
      }

      SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
      WriteToCanBus();
      SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

      return status;
    }

    /// <summary>
    /// Handles the client's frame during a block upload. Sub-command 3 starts the first block,
    /// sub-command 2 acknowledges a block and may rewind, and either one leads to sending the next
    /// block.
    /// </summary>
    private CANOpenStatus HandleUploadBlockSegmentResponse()
    {
      CANOpenStatus status = CANOpenStatus.CANOPEN_ERROR;
      byte cs;
      byte ackseq;
      byte blockSize;
      status = GetServerCommandSpecifierBlockUploadResponse(out cs, out ackseq, out blockSize);
      if (status != CANOpenStatus.CANOPEN_OK)
      {
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return status;
      }

      switch (cs)
      {
        case 0x02:
          // The client may change the block size with every acknowledgement.
          m_blockSize = blockSize;
          long restAppBuffer = this.GetRestAppBuffer();
          // The client acknowledged fewer segments than were sent, so the stream position is moved
          // back to resend the unacknowledged ones. For example, with 5 sent (count 6) and ackseq
          // 3, n = 2, so the position goes back 14 bytes. If the buffer is exhausted and its
          // length is not a multiple of 7, the last segment was short, so one fewer full segment
          // is subtracted and the bytes of the short one are added.
          if (ackseq < (m_blockSegmentCount - 1))
          {
            int pos = 0;
            int n = m_blockSegmentCount - 1 - ackseq;

            if (restAppBuffer != 0)
            {
              pos = n * 7;
            }
            else
            {
              pos = (m_appBuffer.Length % 7) == 0 ? n * 7 : (n - 1) * 7 + (int)(m_appBuffer.Length % 7);
            }

            m_appBuffer.Position -= pos;
          }
          // After any rewind, an acknowledgement goes on to send the next block exactly as a start
          // request does.
          goto case 0x03;
        case 0x03:
          // The count is reset before each block so sequence numbers in every block begin at 1.
          m_blockSegmentCount = 1;
          for (int i = 0; i < m_blockSize; ++i)
          {
            // Up to m_blockSize segments are sent back to back without waiting for the client. The
            // loop stops early once the buffer is empty, after which the client must acknowledge.
            if (this.GetRestAppBuffer() > 0)
            {
              this.SetBlockSegmentData();
              this.WriteToCanBus();
              if (this.GetRestAppBuffer() == 0)
              {
                break;
              }
            }
            else
            {
              // Reached only on an acknowledgement that arrives after all data was sent. n is the
              // unused bytes of the final segment; for example, 3 valid bytes give n=4.
              byte n = (byte)(7 - m_validBytesInLastSegmentInLastBlock);
              ushort crc = 0;

              // The CRC is computed over the whole buffer, and only when both sides agreed to it;
              // otherwise 0 is sent.
              if (m_crcRequested && m_crcSupported)
              {
                crc = SDO.CalculateCRC(0, m_appBuffer);
              }

              this.SetClientCommandSpecifierEndBlockUploadRequest(n, crc);
              this.WriteToCanBus();
              SetState(SDOServerSdoState.WAIT_END_BLOCK_UPLOAD_RESPONSE, false);

              return CANOpenStatus.CANOPEN_OK;
            }
          }

          // A full block was sent and more data remains, so the server waits for the client's
          // acknowledgement.
          SetState(SDOServerSdoState.WAIT_UPLOAD_BLOCK_RESPONSE, false);

          return CANOpenStatus.CANOPEN_OK;
        default:
          SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
          WriteToCanBus();
          SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

          return status;
      }
    }

    /// <summary>
    /// Receives the client's final confirmation of a block upload; on success the transfer result
    /// is set and the server becomes idle.
    /// </summary>
    private CANOpenStatus HandleEndBlockUploadResponse()
    {
      CANOpenStatus status = GetServerCommandSpecifierEndBlockUploadResponse();

      if (status != CANOpenStatus.CANOPEN_OK)
      {
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return status;
      }

      m_transferResult = CANOpenStatus.CANOPEN_OK;
      SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

      return status;
    }

    /// <summary>
    /// Handles an upload initiation: checks access, reads the object into the buffer, and leaves
    /// the choice between expedited and segmented to HandleUploadResponseMessage.
    /// </summary>
    private CANOpenStatus HandleInitialUploadRequest()
    {
      CANOpenStatus status = CANOpenStatus.CANOPEN_ERROR;
      CANErrorCodes errorCode = CANErrorCodes.GENERAL_ERROR;

      status = GetClientCommandSpecifierInitialUploadRequest();
      if (status != CANOpenStatus.CANOPEN_OK)
      {
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return status;
      }
      GetMultiplexor(out m_appIndex, out m_appSubIndex);

      Access flags;
      status = HandleObjectAttribute(m_appIndex, m_appSubIndex, out flags, out errorCode);
      if (status != CANOpenStatus.CANOPEN_OK)
      {
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, errorCode);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return status;
      }

      // A write-only object gets the specific write-only code; an object with neither flag gets
      // the generic code.
      if (!flags.HasFlag(Access.READ))
      {
        errorCode = flags.HasFlag(Access.WRITE) ? CANErrorCodes.ATTEMPT_TO_READ_A_WRITE_ONLY_OBJ : CANErrorCodes.UNSUPPORTED_ACCESS_TO_AN_OBJECT;
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, errorCode);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return CANOpenStatus.CANOPEN_OBJECT_MISSMATCH;
      }

      byte[] buffer_data;
      status = HandleObjectRead(m_appIndex, m_appSubIndex, out buffer_data, out errorCode);
      if (status != CANOpenStatus.CANOPEN_OK)
      {
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, errorCode);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return status;
      }

      m_appBuffer.Write(buffer_data, 0, buffer_data.Length);
      m_appBuffer.Seek(0, SeekOrigin.Begin);

      return this.HandleUploadResponseMessage(ref buffer_data);
    }

    /// <summary>
    /// Sends the next upload segment after checking the client's toggle. Each segment carries up to
    /// 7 bytes from the buffer, and the remaining count decides whether it is the last one.
    /// </summary>
    private CANOpenStatus HandleUploadSegmentRequest()
    {
      CANOpenStatus status = CANOpenStatus.CANOPEN_ERROR;
      bool toggle;

      status = GetClientCommandSpecifierUploadSegmentRequest(out toggle);
      if (status != CANOpenStatus.CANOPEN_OK)
      {
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.COMMAND_SPECIFIER_UNKNOWN);
        WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return status;
      }

      if (toggle != m_toggle)
      {
        SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.TOGGLE_BIT_NOT_ALTERED);
        status = WriteToCanBus();
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);

        return CANOpenStatus.CANOPEN_TOGGLE;
      }

      long restBytes = GetRestAppBuffer();
      byte valid = 0;
      bool endOfSegments = false;

      // Example: 10 bytes remaining go out as 7 bytes with the end flag clear, then 3 bytes with
      // the end flag set and 4 unused bytes.
      if (restBytes > 7)
      {
        valid = 7;
        endOfSegments = false;
      }
      else
      {
        valid = (byte)restBytes;
        endOfSegments = true;
        // The final segment ends the transfer, so the state returns to idle before the reply is
        // sent.
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);
      }

      SetServerCommandSpecifierUploadSegmentResponse(toggle, valid, endOfSegments);
      SetSegmentData(valid);
      // Flipped after every segment so the client's next request must carry the other toggle
      // value.
      Toggle();
      if (!endOfSegments)
      {
        SetState(SDOServerSdoState.WAIT_UPLOAD_SEGMENT_REQUEST, false);
      }

      return WriteToCanBus();
    }

    /// <summary>
    /// Finds the access flags in three steps: the AttributeRequested handler, then an existing
    /// dictionary entry, then CanUpdate, which grants READ_WRITE for a sub-index that may be
    /// created. Without a handler the status stays NOT_IMPLEMENTED; a refusing handler makes it
    /// OBJECT_MISSMATCH.
    /// </summary>
    private CANOpenStatus HandleObjectAttribute(ushort index, byte subIndex, out Access flags, out CANErrorCodes errorCode)
    {
      CANOpenStatus status = CANOpenStatus.CANOPEN_ERROR_NOT_IMPLEMENTED;
      errorCode = CANErrorCodes.UNSUPPORTED_ACCESS_TO_AN_OBJECT;
      ObjectDictionary od = ConnectionOptions.ObjectDictionary;

      // No flags on failure, so callers cannot read a stale access value.
      flags = 0;

      if(AttributeRequested != null)
      {
        SDOServerObjectAttributeRequestedEventArgs args = new SDOServerObjectAttributeRequestedEventArgs(index, subIndex);
        AttributeRequested(this, args);
        errorCode = args.ErrorCode;
        if(errorCode == CANErrorCodes.NO_ERROR)
        {
          flags = args.Flags;

          return CANOpenStatus.CANOPEN_OK;
        }

        status = CANOpenStatus.CANOPEN_OBJECT_MISSMATCH;
      }

      if(od.IsLoaded)
      {
        if (od.ContainsKey(index, subIndex))
        {
          SDOSubElement subElement = od.RetrieveEntry(index, subIndex);
          flags = subElement.Access;

          return CANOpenStatus.CANOPEN_OK;
        }
      }

      if(od.CanUpdate(InternalNodeState, index, subIndex))
      {
        flags = Access.READ_WRITE;
        return CANOpenStatus.CANOPEN_OK;
      }

      // Without a handler, a loaded dictionary tells a missing object from a missing sub-index.
      if (AttributeRequested == null && od.IsLoaded)
      {
        errorCode = od.ContainsKey(index) ? CANErrorCodes.SUBINDEX_DOES_NOT_EXIST : CANErrorCodes.OBJECT_DOES_NOT_EXIST;
      }

      return status;
    }

    /// <summary>
    /// Reads an object's bytes, first from the ReadRequested handler, which is offered int.MaxValue
    /// as the size limit, then from a loaded dictionary entry. data starts as an empty array, so
    /// the dictionary-miss path returns no bytes.
    /// </summary>
    private CANOpenStatus HandleObjectRead(ushort index, byte subIndex, out byte[] data, out CANErrorCodes errorCode)
    {
      CANOpenStatus status      = CANOpenStatus.CANOPEN_ERROR_NOT_IMPLEMENTED;
      errorCode                 = CANErrorCodes.UNSUPPORTED_ACCESS_TO_AN_OBJECT;
      ObjectDictionary od         = ConnectionOptions.ObjectDictionary;
      data                      = new byte[0];

      if (ReadRequested != null)
      {
        SDOServerReadRequestedEventArgs args = new SDOServerReadRequestedEventArgs(index, subIndex, int.MaxValue);
        ReadRequested(this, args);
        errorCode = args.ErrorCode;
        if (errorCode == CANErrorCodes.NO_ERROR)
        {
          data = args.Data;

          return CANOpenStatus.CANOPEN_OK;
        }

        status = CANOpenStatus.CANOPEN_OBJECT_MISSMATCH;
      }

      if (od.IsLoaded)
      {
        if(od.ContainsKey(index, subIndex))
        {
          // The dictionary entry's Serialize call sets both the bytes and the returned status.
          return od.RetrieveEntry(index, subIndex).Serialize(out data);
        }
      }

      return status;
    }

    /// <summary>
    /// Writes to the current m_appIndex and m_appSubIndex fields, not to parameters, so
    /// GetMultiplexor must have run for this transfer beforehand.
    /// </summary>
    private CANOpenStatus HandleObjectWrite(byte[] buffer_data, out CANErrorCodes errorCode)
    {
      CANOpenStatus status     = CANOpenStatus.CANOPEN_ERROR_NOT_IMPLEMENTED;
      errorCode                = CANErrorCodes.UNSUPPORTED_ACCESS_TO_AN_OBJECT;
      ObjectDictionary od        = ConnectionOptions.ObjectDictionary;
      ISDOElement subObjects     = null;

      if (WriteRequested != null)
      {
        SDOServerWriteRequestedEventArgs args = new SDOServerWriteRequestedEventArgs(m_appIndex, m_appSubIndex, buffer_data);
        WriteRequested(this, args);
        errorCode = args.ErrorCode;
        if (errorCode == CANErrorCodes.NO_ERROR)
        {
          return CANOpenStatus.CANOPEN_OK;
        }

        status = CANOpenStatus.CANOPEN_OBJECT_MISSMATCH;
      }

      if(od.IsLoaded)
      {
        if (od.ContainsKey(m_appIndex, m_appSubIndex))
        {
          SDOSubElement subElement = od.RetrieveEntry(m_appIndex, m_appSubIndex);
          // The entry's Deserialize returns the error code sent in the abort, such as a
          // data-length mismatch.
          errorCode = subElement.Deserialize(buffer_data);
          if(errorCode == CANErrorCodes.NO_ERROR)
          {
            return CANOpenStatus.CANOPEN_OK;
          }
          status = CANOpenStatus.CANOPEN_OBJECT_MISSMATCH;
        }
        else if(od.CanUpdate(InternalNodeState, m_appIndex, m_appSubIndex))
        {
          subObjects = od[m_appIndex];
          SDOSubElement subElement = new SDOSubElement(m_appSubIndex.ToString(), 
                                                       m_appSubIndex, 
                                                       subObjects.Category, 
                                                       subObjects.ObjectCode, 
                                                       subObjects.DataType, 
                                                       Access.READ_WRITE, 
                                                       PDOMappingOption.OPTIONAL);
          errorCode = subElement.Deserialize(buffer_data);
          if (errorCode == CANErrorCodes.NO_ERROR)
          {
            return subObjects.Add(subElement);
          }
          status = CANOpenStatus.CANOPEN_OBJECT_MISSMATCH;
        }
      }

      return status;
    }

    private CANOpenStatus HandleUploadResponseMessage(ref byte[] dataBuffer)
    {
      bool expedited;
      byte validBytes = 0;
      // Each upload starts with toggle 0, whichever way the last transfer ended.
      m_toggle        = false;
      uint data;

      // A value of 1 to 4 bytes goes out expedited, inside this single frame. Anything else
      // sends its length instead, and the client then reads it in 7-byte segments.
      if (dataBuffer.Length > 0 && dataBuffer.Length <= 4)
      {
        expedited = true;
        validBytes = (byte)dataBuffer.Length;
        data = (uint) SerializationHelper.ConvertByteArrayToUValue(dataBuffer, 0, validBytes);
        SetState(SDOServerSdoState.WAIT_ANY_CMD, false);
      }
      else
      {
        expedited = false;
        validBytes = 4;
        data = (uint)dataBuffer.Length;
        SetState(SDOServerSdoState.WAIT_UPLOAD_SEGMENT_REQUEST, false);
      }

      // Size-included is always set. For example, 2 bytes give 0x4B and carry the value, while 10
      // bytes give 0x41 and carry the length 10.
      SetServerCommandSpecifierInitialUploadResponse(validBytes, expedited, true);
      SetMultiplexor(m_appIndex, m_appSubIndex);
      SetData(data, validBytes);

      return WriteToCanBus();
    }
    #endregion

    /// <summary>
    /// Runs when the timer entry ticks during a waiting state: it returns the server to idle, sends
    /// a timeout abort for the current index, and reports the abort to the state relay.
    /// </summary>
    private void NodeResponseTimeout(object sender, TickEventArgs e)
    {
      // Setting idle first sets the entry's interval to 0. Without override, a CANCELLED server
      // stays cancelled but still sends the abort.
      SetState(SDOServerSdoState.WAIT_ANY_CMD);

      SetClientServerAbortTransfer(m_appIndex, m_appSubIndex, CANErrorCodes.SDO_PROTOCOL_TIMED_OUT);
      WriteToCanBus();

      CANStateRelay.Instance.AddMessage(this
                                        , string.Format("Operation aborted due to response delay. Index ({0:X04}), SubIndex ({1:X02}), State ({2})."
                                                        , m_appIndex
                                                        , m_appSubIndex
                                                        , m_state)
                                                        , MonitorMessageLevel.Error);
    }

    /// <summary>
    /// CANCELLED can be left only with override. Idle and cancelled states set the timer interval
    /// to 0, and every waiting state sets it to m_responseTimeout. As a result, each handled frame
    /// that moves to a waiting state resets the timeout window.
    /// </summary>
    private void SetState(SDOServerSdoState state, bool @override = false)
    {
      if (m_state != SDOServerSdoState.CANCELLED || @override)
      {
        m_state = state;
        if (state == SDOServerSdoState.CANCELLED || state == SDOServerSdoState.WAIT_ANY_CMD)
        {
          m_timer.Update(m_uniqueTimerToken, 0);
        }
        else
        {
          m_timer.Update(m_uniqueTimerToken, m_responseTimeout);
        }
      }
    }
    #endregion
  }
}
