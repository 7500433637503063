namespace CommonToolLibrary.CommandLineParser
{
    using System;

    /// <summary>
    /// <para>This class defines valid argument specifications for processing command line arguments.</para>
    /// <para>It allows the developer to define Argument Attributes that can be applied to properties in any class.</para>
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ArgumentAttribute : System.Attribute
    {
        /// <summary>
        /// Initializes a new instance of the<see cref="ArgumentAttribute" /> class.
        /// </summary>
        //------------------------------------------------------------------------------------
        public ArgumentAttribute()
        //------------------------------------------------------------------------------------
        {
            // Names start empty instead of null so callers can compare or measure them without
            // null checks.
            this.ShortName = string.Empty;
            this.LongName = string.Empty;
            this.Description = string.Empty;
            // Arguments are optional unless Required is set explicitly in the attribute usage.
            this.Required = false;
        } // end of constructor

        /// <summary>
        /// Gets or sets the short name.
        /// </summary>
        /// <value>The short name.</value>
        //------------------------------------------------------------------------------------
        public string ShortName
        //------------------------------------------------------------------------------------
        {
            // Nothing here checks ShortName against LongName or across properties, so duplicate
            // names are not caught by this class.
            get;
            set;
        } // end of property ShortName

        /// <summary>
        /// Gets or sets the long name.
        /// </summary>
        /// <value>The long name.</value>
        //------------------------------------------------------------------------------------
        public string LongName
        //------------------------------------------------------------------------------------
        {
            get;
            set;
        } // end of property LongName

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        //------------------------------------------------------------------------------------
        public string Description
        //------------------------------------------------------------------------------------
        {
            get;
            set;
        } // end of property Description

        /// <summary>
        /// Gets or sets a value indicating whether this instance is required.
        /// </summary>
        /// <value><c>true</c> if this instance is required; otherwise, <c>false</c>.</value>
        //------------------------------------------------------------------------------------
        public bool Required
        //------------------------------------------------------------------------------------
        {
            get;
            set;
        } // end of property Required
    } // end of class ArgumentAttribute
} // end of namespace CommonToolLibrary.CommandLineParser
