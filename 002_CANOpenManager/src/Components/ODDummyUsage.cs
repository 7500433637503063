using System;
namespace CANOpenManager.Components
{
    /// <summary>
    /// Represents dummy usage info from Object Dictionary.
    /// </summary>
    public sealed class ODDummyUsage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ODDummyUsage"/> class.
        /// </summary>
        internal ODDummyUsage()
        {
        }

        /// <summary>
        /// Dummy application profile specific unsigned8.
        /// </summary>
        public Boolean Dummy0001
        {
            // All seven flags default to false. Load sets them only when the DummyUsage section is
            // present and then needs every one of them; Save always writes all seven.
            get;
            set;
        }

        /// <summary>
        /// Dummy application profile specific unsigned16.
        /// </summary>
        public Boolean Dummy0002
        {
            get;
            set;
        }

        /// <summary>
        /// Dummy application profile specific unsigned32.
        /// </summary>
        public Boolean Dummy0003
        {
            get;
            set;
        }

        /// <summary>
        /// Dummy application profile specific integer8.
        /// </summary>
        public Boolean Dummy0004
        {
            get;
            set;
        }

        /// <summary>
        /// Dummy application profile specific integer16.
        /// </summary>
        public Boolean Dummy0005
        {
            get;
            set;
        }

        /// <summary>
        /// Dummy application profile specific integer32.
        /// </summary>
        public Boolean Dummy0006
        {
            get;
            set;
        }

        /// <summary>
        /// Dummy application profile specific real32.
        /// </summary>
        public Boolean Dummy0007
        {
            get;
            set;
        }
    }
}
