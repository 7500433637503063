namespace CommonToolLibrary.CommandLineParser
{
    using System;

    /// <summary>
    /// <para><see cref="ApplicationDescriptionAttribute"/> This applies meta-data for a command line application.</para>
    /// <para>Applying this attribute will drive the help display on the Console.</para>
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ApplicationDescriptionAttribute : System.Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationDescriptionAttribute"/> class.
        /// </summary>
        //------------------------------------------------------------------------------------
        public ApplicationDescriptionAttribute()
        //------------------------------------------------------------------------------------
        {
            // These defaults apply only when the attribute is present but a property is left
            // unset; ArgumentMapManager supplies its own text when the attribute is absent.
            this.Title = "Application Title not available.";
            this.Description = "Application Description not available.";
            // Inherited is plain data read back by ArgumentMapManager.IsInherited; it has no
            // effect on how reflection looks the attribute up.
            this.Inherited = false;
        } // end of constructor

        /// <summary>
        /// Gets or sets the application title for the help display.
        /// </summary>
        /// <value>The application title.</value>
        //------------------------------------------------------------------------------------
        public string Title
        //------------------------------------------------------------------------------------
        {
            // Title may be set to null or whitespace in the attribute usage; the reader then falls
            // back to its default text.
            get;
            set;
        } // end of property Title

        /// <summary>
        /// Gets or sets the application description for the help display.
        /// </summary>
        /// <value>The application description.</value>
        //------------------------------------------------------------------------------------
        public string Description
        //------------------------------------------------------------------------------------
        {
            get;
            set;
        } // end of property Description

        /// <summary>
        /// Gets or sets a value indicating whether this instance is inherited.
        /// </summary>
        /// <value><c>true</c> if this instance is inherited; otherwise, <c>false</c>.</value>
        //------------------------------------------------------------------------------------
        public bool Inherited
        //------------------------------------------------------------------------------------
        {
            get;
            set;
        } // end of property Inherited
    } // end of class ApplicationDescriptionAttribute
} // end of namespace CommonToolLibrary.CommandLineParser
