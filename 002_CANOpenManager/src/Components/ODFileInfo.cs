using System;
using System.Collections.Generic;

namespace CANOpenManager.Components
{
    /// <summary>
    /// Represents file info Object Dictionary.
    /// </summary>
    public sealed class ODFileInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ODFileInfo"/> class.
        /// </summary>
        internal ODFileInfo()
        {
            // DateTime.MinValue marks a time never set. Save still writes CreationTime as it is,
            // giving a timestamp in year 1.
            FileName = "Unknown";
            EdsVersion = "4";
            Description = string.Empty;
            CreatedBy = "Unknown";
            ModifiedBy = "Unknown";
            CreationTime = DateTime.MinValue;
            LastModified = DateTime.MinValue;
        }

        /// <summary>
        /// Gets or sets the name of file.
        /// </summary>
        /// <value>The name of file.</value>
        public string FileName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the file version.
        /// </summary>
        /// <value>The file version.</value>
        public Byte FileVersion
        {
            // Range 0 to 255, as byte.Parse enforces on load.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the file revision.
        /// </summary>
        /// <value>The file revision.</value>
        public Byte FileRevision
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the eds version.
        /// </summary>
        /// <value>The eds version.</value>
        public string EdsVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the creation time.
        /// </summary>
        /// <value>The creation time.</value>
        public DateTime CreationTime
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the file author.
        /// </summary>
        /// <value>The file author.</value>
        public string CreatedBy
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the last modified.
        /// </summary>
        /// <value>The last modified.</value>
        public DateTime LastModified
        {
            // Filled by Load, but Save writes the current time instead of this value.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the file last editor.
        /// </summary>
        /// <value>The file last editor.</value>
        public string ModifiedBy
        {
            // Filled by Load, but Save writes Environment.UserName instead of this value.
            get;
            set;
        }
    }
}
