/*
 * Exposes metadata about the running program and its host as read-only static string properties,
 * backed by one lookup table built on first use. Every getter first checks whether the table
 * exists, calls GetAssemblyAttribs if it does not, and then reads one fixed key.
 * GetAssemblyAttribs reads attributes and facts from the entry assembly, plus machine and user
 * details from Environment, and stores each one as a string. Because the table is built once,
 * every value reflects the moment of the first property access.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace CommonToolLibrary
{
    //settings class that is cognizant of the assemblyattrib settings
    //and access to application info through the AppSettings class
    public static class AppSettings
    {
        /// <summary>
        /// Null until the first property read, then it holds string values under fixed keys that
        /// the getters must match exactly, since the indexer throws KeyNotFoundException for any
        /// other key.
        /// </summary>
        static Dictionary<string, string> m_assemblyPropertiesLookup;

        public static string AppBuildDate
        {
            get
            {
                // Lazy initialization: the same null check appears in every getter, so whichever
                // property is read first triggers the single build of the table.
                if (m_assemblyPropertiesLookup == null)
                {
                    GetAssemblyAttribs();
                }

                // Holds the file's last write time, not a compile timestamp, so copying or
                // touching the executable can change it.
                return m_assemblyPropertiesLookup["BuildDate"];
            }
        }

        public static string AppProduct
        {
            get
            {
                if (m_assemblyPropertiesLookup == null)
                {
                    GetAssemblyAttribs();
                }

                return m_assemblyPropertiesLookup["Product"];
            }
        }

        public static string AppGUID
        {
            get
            {
                if (m_assemblyPropertiesLookup == null)
                {
                    GetAssemblyAttribs();
                }

                return m_assemblyPropertiesLookup["GUID"];
            }
        }

        public static string AppCompany
        {
            get
            {
                if (m_assemblyPropertiesLookup == null)
                {
                    GetAssemblyAttribs();
                }

                return m_assemblyPropertiesLookup["Company"];
            }
        }

        public static string AppCopyright
        {
            get
            {
                if (m_assemblyPropertiesLookup == null)
                {
                    GetAssemblyAttribs();
                }

                return m_assemblyPropertiesLookup["Copyright"];
            }
        }

        public static string AppDescription
        {
            get
            {
                if (m_assemblyPropertiesLookup == null)
                {
                    GetAssemblyAttribs();
                }

                return m_assemblyPropertiesLookup["Description"];
            }
        }

        public static string AppTitle
        {
            get
            {
                if (m_assemblyPropertiesLookup == null)
                {
                    GetAssemblyAttribs();
                }

                return m_assemblyPropertiesLookup["Title"];
            }
        }

        public static string AppFileName
        {
            get
            {
                if (m_assemblyPropertiesLookup == null)
                {
                    GetAssemblyAttribs();
                }

                return m_assemblyPropertiesLookup["AppName"];
            }
        }

        public static string AppPath
        {
            get
            {
                if (m_assemblyPropertiesLookup == null)
                {
                    GetAssemblyAttribs();
                }

                return m_assemblyPropertiesLookup["CodeBase"];
            }
        }
        public static string AppFullName
        {
            get
            {
                if (m_assemblyPropertiesLookup == null)
                {
                    GetAssemblyAttribs();
                }

                return m_assemblyPropertiesLookup["FullName"];
            }
        }
        public static string AppVersion
        {
            get
            {
                if (m_assemblyPropertiesLookup == null)
                {
                    GetAssemblyAttribs();
                }

                return m_assemblyPropertiesLookup["Version"];
            }
        }

        public static string AppBase
        {
            get
            {
                if (m_assemblyPropertiesLookup == null)
                {
                    GetAssemblyAttribs();
                }

                // The directory is taken from the local path of the CodeBase URI.
                return System.IO.Path.GetDirectoryName(new Uri(m_assemblyPropertiesLookup["CodeBase"]).LocalPath);
            }
        }

        /// <summary>
        /// Holds the OperatingSystem object's ToString() text, which includes both the platform and
        /// the version numbers.
        /// </summary>
        public static string AppOSVersion
        {
            get
            {
                if (m_assemblyPropertiesLookup == null)
                {
                    GetAssemblyAttribs();
                }

                return m_assemblyPropertiesLookup["OSVersion"];
            }
        }

        /// <summary>
        /// MachineName, UserDomainName and UserName are read from Environment once, inside
        /// GetAssemblyAttribs, so later reads return the values captured at first access.
        /// </summary>
        public static string MachineName
        {
            get
            {
                if (m_assemblyPropertiesLookup == null)
                {
                    GetAssemblyAttribs();
                }

                return m_assemblyPropertiesLookup["MachineName"];
            }
        }

        public static string UserDomainName
        {
            get
            {
                if (m_assemblyPropertiesLookup == null)
                {
                    GetAssemblyAttribs();
                }

                return m_assemblyPropertiesLookup["DomainName"];
            }
        }

        public static string UserName
        {
            get
            {
                if (m_assemblyPropertiesLookup == null)
                {
                    GetAssemblyAttribs();
                }

                return m_assemblyPropertiesLookup["UserName"];
            }
        }

        /// <summary>
        /// Builds the whole lookup table in one pass. For every attribute-based key, a missing
        /// attribute and a null or whitespace value both become "unspecified". Keys drawn directly
        /// from the assembly or from Environment are stored without that substitution.
        /// </summary>
        private static void GetAssemblyAttribs()
        {
            //get assembly
            //this provides access to the metadata that is provided in the AssemblyInfo.cs
            object[] attributes = null;
            string attributeValue = null;

            // The field is assigned before any entries are added. If a later step throws, the
            // field stays non-null but only partly filled, so no getter calls this method again. A
            // getter whose key was never added then throws KeyNotFoundException.
            m_assemblyPropertiesLookup = new Dictionary<string, string>();

            // All attribute and location data below come from the process's entry assembly, not
            // from this library's assembly.
            Assembly assem = Assembly.GetEntryAssembly();


            attributes = assem.GetCustomAttributes(typeof(AssemblyTrademarkAttribute), false);

            // The inherit flag passed above is false, and only the first matching attribute is
            // used.
            if (attributes.Length > 0)
            {
                attributeValue = ((AssemblyTrademarkAttribute)attributes[0]).Trademark;
                // Example: [assembly: AssemblyTrademark(" ")] and a missing trademark attribute
                // both store "unspecified" under "Trademark".
                m_assemblyPropertiesLookup.Add("Trademark", string.IsNullOrWhiteSpace(attributeValue) ? "unspecified" : attributeValue);
            }
            else
            {
                m_assemblyPropertiesLookup.Add("Trademark", "unspecified");
            }

            attributes = assem.GetCustomAttributes(typeof(AssemblyProductAttribute), false);

            if (attributes.Length > 0)
            {
                attributeValue = ((AssemblyProductAttribute)attributes[0]).Product;
                m_assemblyPropertiesLookup.Add("Product", string.IsNullOrWhiteSpace(attributeValue) ? "unspecified" : attributeValue);
            }
            else
            {
                m_assemblyPropertiesLookup.Add("Product", "unspecified");
            }

            attributes = assem.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);

            if (attributes.Length > 0)
            {
                attributeValue = ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
                m_assemblyPropertiesLookup.Add("Copyright", string.IsNullOrWhiteSpace(attributeValue) ? "unspecified" : attributeValue);
            }
            else
            {
                m_assemblyPropertiesLookup.Add("Copyright", "unspecified");
            }

            attributes = assem.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);

            if (attributes.Length > 0)
            {
                attributeValue = ((AssemblyCompanyAttribute)attributes[0]).Company;
                m_assemblyPropertiesLookup.Add("Company", string.IsNullOrWhiteSpace(attributeValue) ? "unspecified" : attributeValue);
            }
            else
            {
                m_assemblyPropertiesLookup.Add("Company", "unspecified");
            }

            attributes = assem.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);

            if (attributes.Length > 0)
            {
                attributeValue = ((AssemblyTitleAttribute)attributes[0]).Title;
                m_assemblyPropertiesLookup.Add("Title", string.IsNullOrWhiteSpace(attributeValue) ? "unspecified" : attributeValue);
            }
            else
            {
                m_assemblyPropertiesLookup.Add("Title", "unspecified");
            }


            attributes = assem.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);

            if (attributes.Length > 0)
            {
                attributeValue = ((AssemblyDescriptionAttribute)attributes[0]).Description;
                m_assemblyPropertiesLookup.Add("Description", string.IsNullOrWhiteSpace(attributeValue) ? "unspecified" : attributeValue);
            }
            else
            {
                m_assemblyPropertiesLookup.Add("Description", "unspecified");
            }


            // The GUID comes from the assembly-level GuidAttribute, which is in
            // System.Runtime.InteropServices, and follows the same "unspecified" fallback as the
            // attributes above.
            attributes = assem.GetCustomAttributes(typeof(GuidAttribute), false);

            if (attributes.Length > 0)
            {
                attributeValue = ((GuidAttribute)attributes[0]).Value;
                m_assemblyPropertiesLookup.Add("GUID", string.IsNullOrWhiteSpace(attributeValue) ? "unspecified" : attributeValue);
            }
            else
            {
                m_assemblyPropertiesLookup.Add("GUID", "unspecified");
            }


            // Each key is added exactly once per build, and every build starts with a new
            // dictionary, so Dictionary.Add never meets a duplicate key here.
            m_assemblyPropertiesLookup.Add("CodeBase", assem.CodeBase);
            // Uses Location, a plain file path, rather than CodeBase. The DateTime is local time,
            // formatted with the current culture's default pattern.
            m_assemblyPropertiesLookup.Add("BuildDate", System.IO.File.GetLastWriteTime(assem.Location).ToString());
            m_assemblyPropertiesLookup.Add("AppName", assem.GetName().ToString());
            // GetName() is called again here rather than reusing the earlier result; both calls
            // read the same entry assembly.
            m_assemblyPropertiesLookup.Add("Version", assem.GetName().Version.ToString());
            m_assemblyPropertiesLookup.Add("FullName", assem.FullName);

            // The Environment values below describe the current process's machine and user, not
            // the assembly, and are fixed once cached.
            m_assemblyPropertiesLookup.Add("OSVersion", Environment.OSVersion.ToString());
            m_assemblyPropertiesLookup.Add("MachineName", Environment.MachineName);
            m_assemblyPropertiesLookup.Add("DomainName", Environment.UserDomainName);
            m_assemblyPropertiesLookup.Add("UserName", Environment.UserName);
        }
    }
}
