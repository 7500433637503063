using System;
using System.Collections.Generic;
using System.Linq;

namespace CANOpenManager.Components
{
    /// <summary>
    /// Represents device info from Object Dictionary.
    /// </summary>
    public sealed class ODDeviceInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ODDeviceInfo"/> class.
        /// </summary>
        internal ODDeviceInfo()
        {
            // Numeric values start at 0 and flags at false. Load overwrites every property when
            // the DeviceInfo section is present, so these defaults remain only when that section
            // is absent.
            VendorName = "Unknown";
            ProductName = "Unknown";
            OrderCode = string.Empty;
            BaudRates = BaudRateAvailability.None;
        }

        /// <summary>
        /// Gets or sets the name of the vendor.
        /// </summary>
        /// <value>Name of the vendor.</value>
        public string VendorName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the vendor number.
        /// </summary>
        /// <value>The vendor number.</value>
        public UInt32 VendorNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the product.
        /// </summary>
        /// <value>The name of the product.</value>
        public string ProductName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the product number.
        /// </summary>
        /// <value>The product number.</value>
        public UInt32 ProductNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the revision number.
        /// </summary>
        /// <value>The revision number.</value>
        public UInt32 RevisionNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the order code.
        /// </summary>
        /// <value>The order code.</value>
        public string OrderCode
        {
            get;
            set;
        }

        /// <summary>
        /// Defines the available communication rates of the device.
        /// </summary>
        public BaudRateAvailability BaudRates
        {
            // Save writes this as its value cast to byte.
            get;
            set;
        }

        /// <summary>
        /// Specifies if the device is a BootUp master.
        /// </summary>
        public Boolean SimpleBootUpMaster
        {
            get;
            set;
        }

        /// <summary>
        /// Specifies if the device is a BootUp slave.
        /// </summary>
        public Boolean SimpleBootUpSlave
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Granularity value.
        /// </summary>
        /// <value>The granularity.</value>
        public Byte Granularity
        {
            // Range 0 to 255; a larger value in the XML makes Load throw.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of dynamically creatable PDO channels.
        /// </summary>
        /// <value>The number of dynamically creatable PDO channels.</value>
        public Int32 DynamicChannelsSupported
        {
            // Signed, unlike the other counts; Load accepts negative values here.
            get;
            set;
        }

        /// <summary>
        /// Specifies if group messages can be linked to PDO transmission.
        /// </summary>
        public Boolean GroupMessaging
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of RPDO.
        /// </summary>
        /// <value>The number of RPDO.</value>
        public UInt16 NumberOfRxPdo
        {
            // Range 0 to 65535, as for NumberOfTxPdo.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of TPDO.
        /// </summary>
        /// <value>The number of TPDO.</value>
        public UInt16 NumberOfTxPdo
        {
            get;
            set;
        }

        /// <summary>
        /// Specifies if LSS is supported by the device.
        /// </summary>
        public Boolean LssSupported
        {
            get;
            set;
        }
    }
}
