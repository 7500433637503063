using System;

namespace CanOpenCSharp
{
   /// <summary>
   /// Indicates the state of each part of the Communication Model.
   /// </summary>
   [Flags]
   public enum ConnectionState : int
   {
      /// <summary>
      /// No connections have been established.
      /// </summary>
      None                 = 0,
      
      /// <summary>
      /// A Client SDO has been successfully created.
      /// </summary>
      ClientSDO            = (1<<0),

      /// <summary>
      /// A Server SDO has been successfully created.
      /// </summary>
      ServerSDO            = (1<<1),

      /// <summary>
      /// An NMT has been started in Master mode.
      /// </summary>
      NMTMaster            = (1<<2),

      /// <summary>
      /// An NMT has been started in Slave mode.
      /// </summary>
      NMTSlave             = (1<<3),

      /// <summary>
      /// A CAN Monitor has been successfully created.
      /// </summary>
      CANMonitor           = (1<<4),

      /// <summary>
      /// A Receive PDO has been started.
      /// </summary>
      ReceivePDO           = (1<<5),
      
      /// <summary>
      /// A Transmit PDO has been successfully created.
      /// </summary>
      TransmitPDO          = (1<<6),

      /// <summary>
      /// The Sync Producer has been successfully created.
      /// </summary>
      SyncProducer         = (1<<7),

      /// <summary>
      /// A client EMCY has been started.
      /// </summary>
      EMCYClient           = (1<<8),

      /// <summary>
      /// A server EMCY has been started.
      /// </summary>
      EMCYServer           = (1<<9),

      /// <summary>
      /// All connections have been established.
      /// </summary>
      AllConnected         = 
      ClientSDO | ServerSDO | NMTMaster | NMTSlave |
      CANMonitor | ReceivePDO | TransmitPDO | SyncProducer | 
      EMCYClient | EMCYServer
   }
}
